/*
 * Holds the runtime state of a note validator reached through the ITLlib SSP classes, and sends it
 * single-byte commands. The constructor shares one SSPComms instance and a working directory
 * through ValidatorHelpers. It then loads two note lists and two integers from registry values,
 * and falls back to fixed defaults and a log entry when a read or parse fails. Most members are
 * plain property wrappers that the rest of the class reads and sets. Each command method sends one
 * byte through SendCommand and returns false, after logging, on a null reply or a rejected
 * CheckResponse; of these, only the enable and disable methods change state flags.
 */
using System;
namespace App.BillValidation
{
	internal partial class BillValidator
	{
		/// <summary>
		/// Built by the constructor from a comma-separated list of colon-separated integer pairs,
		/// or from six fixed pairs when that list cannot be read or parsed.
		/// </summary>
		private global::System.Collections.Generic.List<Bill> defaultNotes;
		/// <summary>
		/// Filled from the same kind of pair list as defaultNotes, but as a separate list, so
		/// changing one does not change the other.
		/// </summary>
		private global::System.Collections.Generic.List<Bill> baseDumpNotes;
		private int amountDump;
		/// <summary>
		/// Starts at 1, and the constructor sets it again from the registry, with 1 as the
		/// fallback.
		/// </summary>
		private int selectedChannel = 1;
		private global::ITLlib.SSP_COMMAND commandStructure;
		private global::ITLlib.SSP_KEYS keysStructure;
		private global::ITLlib.SSP_FULL_KEY fullKeyStructure;
		private global::ITLlib.SSP_COMMAND_INFO commandInfo;
		private bool isReady = false;
		private bool validatorEnabled = false;
		private bool acceptingNotes = false;
		/// <summary>
		/// The response buffer and the command buffer are each sized at 255 bytes when the object
		/// is created.
		/// </summary>
		private byte[] responseBuffer = new byte[255];
		private byte[] commandBuffer = new byte[255];
		private int receivedLength;
		private int failureCount;
		private int pollInterval;
		private int timeoutTicks;
		private int errorCount;
		/// <summary>
		/// Starts at -1 rather than at any status read from the device.
		/// </summary>
		private int lastStatus = (-1);
		private byte currentChannel;
		/// <summary>
		/// Both bit arrays hold 9 flags that all start false.
		/// </summary>
		private global::System.Collections.BitArray channelEnabledBits = new global::System.Collections.BitArray(9, false);
		private global::System.Collections.BitArray channelSecureBits = new global::System.Collections.BitArray(9, false);
		private string countryCodeValue;
		private int numberOfChannels = 0;
		private char unitTypeCode;
		private int multiplier = 1;
		private int totalAdded = 0;
		private bool busy = false;
		private bool emptying = false;
		private bool cassetteFull = false;
		private bool cashboxRemoved = false;
		private bool jammed = false;
		private bool fraudDetected = false;
		private bool validatorFault = false;
		private bool unitConnected = false;
		private bool documentAccepted = false;
		private bool channelsSetUp = false;
		private bool isInserting = false;
		private bool sensorBlocked = false;
		private bool isBusy = false;
		private bool stackerOpen = false;
		private bool readyToDispense = false;
		private bool isStacking = false;
		private bool isRejecting = false;
		private int retryCount = 0;
		private int dispenseCount = 0;
		private int noteCount = 0;
		private global::System.Collections.Generic.List<Bill> channels;
		private global::System.Collections.Generic.List<Bill> preTransactionNotes;
		private global::System.Collections.Generic.List<Bill> pollChannels;
		private global::System.Collections.Generic.Dictionary<int, int> acceptCounts;
		private global::System.Collections.Generic.Dictionary<int, int> dispensedByChannel;
		private bool endFuncDispense = false;
		private bool retDispense = false;
		private bool dispensed = false;
		private bool timedOut = false;
		private bool errorEmptying = false;
		private global::com.SydaRo.Lib.MitaTia payLib;
		private int stateFraud = 0;
		private static global::System.Comparison<Bill> unitComparer;
		/// <summary>
		/// Shared setup runs first: the static validator and the working directory. Then lists,
		/// counters and flags are reset, and the registry-backed values are loaded, each behind its
		/// own try/catch so one bad value never stops the others from loading.
		/// </summary>
		internal BillValidator(global::com.SydaRo.Lib.MitaTia lib)
		{
			{
				this.payLib = lib;
				this.commandStructure = new global::ITLlib.SSP_COMMAND();
				this.keysStructure = new global::ITLlib.SSP_KEYS();
				this.fullKeyStructure = new global::ITLlib.SSP_FULL_KEY();
				this.commandInfo = new global::ITLlib.SSP_COMMAND_INFO();
				// The SSPComms instance is static in ValidatorHelpers, so it is created only once,
				// and every later BillValidator reuses the same one.
				if (global::App.BillValidation.ValidatorHelpers.Validator == null)
				{
					global::App.BillValidation.ValidatorHelpers.Validator = new global::ITLlib.SSPComms();
				}
				// The working directory is resolved only while it is still empty, so the first
				// instance decides it for the whole process.
				if (global::App.BillValidation.ValidatorHelpers.WorkingDirectory.Length == 0)
				{
					string configuredPath = global::App.BillValidation.ValidatorHelpers.ReadRegistryString(global::StringDecoder.Decode("EmxHaJhtSGzQtSt+"));
					if (configuredPath.Length == 0)
					{
						// With no configured path, the process's current directory is used, with a
						// trailing backslash so file names can be appended directly.
						global::App.BillValidation.ValidatorHelpers.WorkingDirectory = global::System.IO.Directory.GetCurrentDirectory() + "\\";
					}
					else
					{
						global::App.BillValidation.ValidatorHelpers.WorkingDirectory = configuredPath + "\\";
					}
					// The directory is created when missing, so later writes into it have a folder
					// to land in.
					if (!global::System.IO.Directory.Exists(global::App.BillValidation.ValidatorHelpers.WorkingDirectory))
					{
						global::System.IO.Directory.CreateDirectory(global::App.BillValidation.ValidatorHelpers.WorkingDirectory);
					}
				}
				this.NumberOfChannels = 0;
				this.Multiplier = 1;
				this.channels = new global::System.Collections.Generic.List<global::App.BillValidation.Bill>();
				this.preTransactionNotes = new global::System.Collections.Generic.List<global::App.BillValidation.Bill>();
				this.pollChannels = new global::System.Collections.Generic.List<global::App.BillValidation.Bill>();
				this.acceptCounts = new global::System.Collections.Generic.Dictionary<int, int>();
				this.dispensedByChannel = new global::System.Collections.Generic.Dictionary<int, int>();
				this.countryCodeValue = "";
				string[] entries;
				this.isReady = false;
				this.totalAdded = 0;
				this.endFuncDispense = false;
				this.retDispense = false;
				this.defaultNotes = new global::System.Collections.Generic.List<Bill>();
				try
				{
					// A failed registry read falls through to six fixed "n:0" pairs and logs
					// "mbase" instead of leaving entries unset.
					entries = global::App.BillValidation.ValidatorHelpers.ReadRegistryValue(global::StringDecoder.Decode("8bcW6QKnjX0FCPJBbgD3tYLLXkMT0Jd24w==")).Split(new char[] { ',' });
				}
				catch (global::System.Exception)
				{
					entries = "1:0,2:0,3:0,4:0,5:0,6:0".Split(new char[] { ',' });
					global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "mbase" });
				}
				try
				{
					// Each entry is trimmed and split on ':'. The first part is parsed as Int32,
					// and the second is parsed as Int16 and then cast to byte, which keeps only
					// the low 8 bits in an unchecked context; for example "5:300" gives 5 and 44.
					foreach (string entry in entries)
					{
						string[] parts = entry.Trim().Split(new char[] { ':' });
						this.defaultNotes.Add(new global::App.BillValidation.Bill((int)global::System.Int32.Parse(parts[0]), (byte)0, global::App.BillValidation.ValidatorHelpers.DefaultCountryCode.ToCharArray(), (int)((byte)global::System.Int16.Parse(parts[1])), true));
					}
				}
				catch (global::System.Exception)
				{
					global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "mbase" });
					entries = "1:0,2:0,3:0,4:0,5:0,6:0".Split(new char[] { ',' });
					this.defaultNotes.Clear();
					foreach (string fallbackEntry in entries)
					{
						string[] fallbackParts = fallbackEntry.Split(new char[] { ':' });
						// In the fallback, each entry is guarded on its own, so one failed pair is
						// skipped instead of stopping the rest.
						try
						{
							this.defaultNotes.Add(new global::App.BillValidation.Bill((int)global::System.Int32.Parse(fallbackParts[0]), (byte)0, global::App.BillValidation.ValidatorHelpers.DefaultCountryCode.ToCharArray(), (int)((byte)global::System.Int16.Parse(fallbackParts[1])), true));
						}
						catch (global::System.Exception)
						{
						}
					}
				}
				this.baseDumpNotes = new global::System.Collections.Generic.List<Bill>();
				try
				{
					// The read and parse repeat for baseDumpNotes with the same fallbacks; entries
					// are not trimmed here, but Int32/Int16 parsing with default styles accepts
					// surrounding whitespace anyway.
					entries = global::App.BillValidation.ValidatorHelpers.ReadRegistryValue(global::StringDecoder.Decode("8bcW6QKnjX0FCPJBbgD3tYLLXkMT0Jd24w==")).Split(new char[] { ',' });
				}
				catch (global::System.Exception)
				{
					entries = "1:0,2:0,3:0,4:0,5:0,6:0".Split(new char[] { ',' });
					global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "mbase" });
				}
				try
				{
					foreach (string dumpEntry in entries)
					{
						string[] dumpParts = dumpEntry.Split(new char[] { ':' });
						this.baseDumpNotes.Add(new global::App.BillValidation.Bill((int)global::System.Int32.Parse(dumpParts[0]), (byte)0, global::App.BillValidation.ValidatorHelpers.DefaultCountryCode.ToCharArray(), (int)((byte)global::System.Int16.Parse(dumpParts[1])), true));
					}
				}
				catch (global::System.Exception)
				{
					entries = "1:0,2:0,3:0,4:0,5:0,6:0".Split(new char[] { ',' });
					global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "mbase" });
					this.baseDumpNotes.Clear();
					foreach (string fallbackDumpEntry in entries)
					{
						string[] fallbackDumpParts = fallbackDumpEntry.Split(new char[] { ':' });
						try
						{
							this.baseDumpNotes.Add(new global::App.BillValidation.Bill((int)global::System.Int32.Parse(fallbackDumpParts[0]), (byte)0, global::App.BillValidation.ValidatorHelpers.DefaultCountryCode.ToCharArray(), (int)((byte)global::System.Int16.Parse(fallbackDumpParts[1])), true));
						}
						catch (global::System.Exception)
						{
						}
					}
				}
				try
				{
					// amountDump becomes 0 when the value is missing or not a whole number, and
					// "bdef" is logged.
					this.amountDump = global::System.Int32.Parse(global::App.BillValidation.ValidatorHelpers.ReadRegistryValue(global::StringDecoder.Decode("vNxmkNc8OEpuo4ZJeA==")));
				}
				catch (global::System.Exception)
				{
					this.amountDump = 0;
					global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "bdef" });
				}
				try
				{
					// Any read or parse exception leaves selectedChannel at 1 and logs "mbase".
					this.selectedChannel = global::System.Int32.Parse(global::App.BillValidation.ValidatorHelpers.ReadRegistryValue(global::StringDecoder.Decode("8bcW6QKnjX0FCPJBbgD3tYLLXkMT0Jd24w==")));
				}
				catch (global::System.Exception)
				{
					this.selectedChannel = 1;
					global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "mbase" });
				}
				// All device state flags and counters start cleared, so nothing reports a jam,
				// fault or connection until the device reports one.
				this.acceptingNotes = false;
				this.validatorEnabled = false;
				this.cashboxRemoved = false;
				this.cassetteFull = false;
				this.jammed = false;
				this.fraudDetected = false;
				this.validatorFault = false;
				this.unitConnected = false;
				this.documentAccepted = false;
				this.channelsSetUp = false;
				this.retryCount = 0;
				this.dispenseCount = 0;
				this.noteCount = 0;
				// Logs the FileVersion of the executing assembly's file, read from its on-disk
				// location.
				global::System.Reflection.Assembly assembly = global::System.Reflection.Assembly.GetExecutingAssembly();
				global::System.Diagnostics.FileVersionInfo versionInfo = global::System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
				this.WriteLog(global::StringDecoder.Decode("TXkgZmlsZSB2ZXJzaW9ucyAg"), global::StringDecoder.Decode("TXkgYXBwbGljYXRpb24gdmVyc2lvbiAg") + versionInfo.FileVersion + " ");
			}
		}

		internal int StateFraud
		{
			get
			{
				return this.stateFraud;
			}
			set
			{
				this.stateFraud = value;
			}
		}

		internal int AmountDump
		{
			get
			{
				return this.amountDump;
			}
		}

		internal global::System.Collections.Generic.List<Bill> DefaultNotes
		{
			get
			{
				return this.defaultNotes;
			}
		}

		internal global::System.Collections.Generic.List<Bill> BaseDump
		{
			get
			{
				return this.baseDumpNotes;
			}
		}

		private bool Inserting
		{
			get
			{
				return this.isInserting;
			}
			set
			{
				this.isInserting = value;
			}
		}

		/// <summary>
		/// Reports true while a note is being rejected, stacked or inserted; any one of the three
		/// is enough.
		/// </summary>
		internal bool Busy
		{
			get
			{
				if (this.isRejecting || this.isStacking)
				{
					return true;
				}
				return this.isInserting;
			}
		}

		private bool Rejecting
		{
			get
			{
				return this.isRejecting;
			}
			set
			{
				this.isRejecting = value;
			}
		}

		private bool Stacking
		{
			get
			{
				return this.isStacking;
			}
			set
			{
				this.isStacking = value;
			}
		}

		internal bool Emptying
		{
			get
			{
				return this.emptying;
			}
			set
			{
				this.emptying = value;
			}
		}

		private bool Enable_Validator
		{
			get
			{
				return this.validatorEnabled;
			}
			set
			{
				this.validatorEnabled = value;
			}
		}

		internal bool ErrorEmptying
		{
			get
			{
				return this.errorEmptying;
			}
			set
			{
				this.errorEmptying = value;
			}
		}

		/// <summary>
		/// Exposes the busy field, which the Busy property does not read; the two report separate
		/// things.
		/// </summary>
		internal bool Floating
		{
			get
			{
				return this.busy;
			}
			set
			{
				this.busy = value;
			}
		}

		private bool RetDispenseNotes
		{
			get
			{
				return this.retDispense;
			}
			set
			{
				this.retDispense = value;
			}
		}

		private bool EndFuncDispenseNotes
		{
			get
			{
				return this.endFuncDispense;
			}
			set
			{
				this.endFuncDispense = value;
			}
		}

		internal bool Dispensed
		{
			get
			{
				return this.dispensed;
			}
			set
			{
				this.dispensed = value;
			}
		}

		internal bool Timeout
		{
			get
			{
				return this.timedOut;
			}
			set
			{
				this.timedOut = value;
			}
		}

		/// <summary>
		/// The setter swaps the whole dictionary, so code still holding the old instance keeps
		/// seeing the old counts.
		/// </summary>
		internal global::System.Collections.Generic.Dictionary<int, int> m_Inserted
		{
			get
			{
				return this.acceptCounts;
			}
			set
			{
				this.acceptCounts = value;
			}
		}

		/// <summary>
		/// Same replace-on-set behaviour as m_Inserted, for the per-channel dispensed counts.
		/// </summary>
		internal global::System.Collections.Generic.Dictionary<int, int> m_Dispensed
		{
			get
			{
				return this.dispensedByChannel;
			}
			set
			{
				this.dispensedByChannel = value;
			}
		}

		internal string CountryCode
		{
			get
			{
				return this.countryCodeValue;
			}
		}

		private global::System.Collections.Generic.List<Bill> PreTransaction
		{
			get
			{
				return this.preTransactionNotes;
			}
			set
			{
				this.preTransactionNotes = value;
			}
		}

		/// <summary>
		/// Transaction reads and writes the pollChannels list, not preTransactionNotes.
		/// </summary>
		internal global::System.Collections.Generic.List<Bill> Transaction
		{
			get
			{
				return this.pollChannels;
			}
			set
			{
				this.pollChannels = value;
			}
		}

		internal int TotalAdded
		{
			get
			{
				return this.totalAdded;
			}
			set
			{
				this.totalAdded = value;
			}
		}

		internal global::ITLlib.SSP_COMMAND CommandStructure
		{
			get
			{
				return this.commandStructure;
			}
			set
			{
				this.commandStructure = value;
			}
		}

		private global::ITLlib.SSP_COMMAND_INFO InfoStructure
		{
			get
			{
				return this.commandInfo;
			}
			set
			{
				this.commandInfo = value;
			}
		}

		/// <summary>
		/// The constructor sets this to 0; nothing shown here sets it to any other value.
		/// </summary>
		private int NumberOfChannels
		{
			get
			{
				return this.numberOfChannels;
			}
			set
			{
				this.numberOfChannels = value;
			}
		}

		private int Multiplier
		{
			get
			{
				return this.multiplier;
			}
			set
			{
				this.multiplier = value;
			}
		}

		internal global::System.Collections.Generic.List<Bill> UnitDataList
		{
			get
			{
				return this.channels;
			}
		}

		internal char UnitType
		{
			get
			{
				return this.unitTypeCode;
			}
		}

		/// <summary>
		/// Clears only retryCount; the other counters and flags are left as they are.
		/// </summary>
		internal void ResetRetryCount()
		{
			this.retryCount = 0;
		}

		/// <summary>
		/// Sends byte 10. It returns true, and marks the device as accepting notes and enabled,
		/// only when a reply arrives and CheckResponse accepts it.
		/// </summary>
		internal bool EnableValidatorDevice()
		{
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			// totalAdded is zeroed before the command is sent, so it is zero even when enabling
			// fails.
			this.totalAdded = 0;
			global::ITLlib.SSP_COMMAND response = this.SendCommand(new byte[] { (byte)10 }, 1, null);
			// This loop works as a null check: its body always returns, so it runs at most once,
			// and a missing reply ends the method with false.
			for (; response == null; )
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "stIF0" });
				return false;
			}
			if (this.CheckResponse(response))
			{
				this.acceptingNotes = true;
				this.validatorEnabled = true;
			}
			else
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "stIF0" });
				return false;
			}
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			return true;
		}

		/// <summary>
		/// Sends byte 9. On an accepted reply it clears acceptingNotes only; validatorEnabled keeps
		/// whatever value it had.
		/// </summary>
		internal bool DisableValidatorDevice()
		{
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			global::ITLlib.SSP_COMMAND response = this.SendCommand(new byte[] { (byte)9 }, 1, null);
			for (; response == null; )
			{
				// A null reply logs a different message here than the "stIF0" used when
				// CheckResponse rejects the reply.
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { global::StringDecoder.Decode("1kW8iakrQdwNX1II752s") });
				return false;
			}
			if (this.CheckResponse(response))
			{
				this.acceptingNotes = false;
			}
			else
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "stIF0" });
				return false;
			}
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			return true;
		}

		/// <summary>
		/// Sends byte 92 with the same null and CheckResponse checks as the other commands, but
		/// changes no fields; the bool result is the only outcome.
		/// </summary>
		internal bool SendCommand92()
		{
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			global::ITLlib.SSP_COMMAND response = this.SendCommand(new byte[] { (byte)92 }, 1, null);
			for (; response == null; )
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { global::StringDecoder.Decode("1kW8iakrQdwNX1II752s") });
				return false;
			}
			if (this.CheckResponse(response))
			{
			}
			else
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "stIF0" });
				return false;
			}
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			return true;
		}

		/// <summary>
		/// Private one-byte command (89) that follows the same pattern: true only for a non-null
		/// reply that CheckResponse accepts.
		/// </summary>
		private bool SendCommand89()
		{
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			global::ITLlib.SSP_COMMAND response = this.SendCommand(new byte[] { (byte)89 }, 1, null);
			for (; response == null; )
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { global::StringDecoder.Decode("1kW8iakrQdwNX1II752s") });
				return false;
			}
			if (this.CheckResponse(response))
			{
			}
			else
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "stIF0" });
				return false;
			}
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			return true;
		}

		/// <summary>
		/// Private one-byte command (91) with the same checks and logging, and no state change.
		/// </summary>
		private bool SendCommand91()
		{
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			global::ITLlib.SSP_COMMAND response = this.SendCommand(new byte[] { (byte)91 }, 1, null);
			for (; response == null; )
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { global::StringDecoder.Decode("1kW8iakrQdwNX1II752s") });
				return false;
			}
			if (this.CheckResponse(response))
			{
			}
			else
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "stIF0" });
				return false;
			}
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			return true;
		}

		/// <summary>
		/// Sends byte 63 and reports success exactly as SendCommand92 does, with no fields touched.
		/// </summary>
		internal bool SendCommand63()
		{
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			global::ITLlib.SSP_COMMAND response = this.SendCommand(new byte[] { (byte)63 }, 1, null);
			for (; response == null; )
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { global::StringDecoder.Decode("1kW8iakrQdwNX1II752s") });
				return false;
			}
			if (this.CheckResponse(response))
			{
			}
			else
			{
				global::com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { "stIF0" });
				return false;
			}
			global::com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { "olds" });
			return true;
		}
	}
}

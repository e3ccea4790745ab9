/*
 * Controls two cash devices over one serial port: a payout unit held in cmdPayout (address 16) and
 * a note validator held in cmd (address 0), each exposed to the host through public methods that
 * return an int result code. The constructor reads the working directory, log level, country code,
 * port name and denominations from the registry. ProtocolStart must then bring both devices up: it
 * negotiates encryption keys and a protocol version with each and starts one polling thread per
 * device. BeginDeposit, GetDeposit and EndDeposit run a deposit cycle over shared state:
 * TotalAdded counters, inserted and dispensed maps, and the portIsOpen and running flags that
 * together form Running. Events raised before RegisterEventHandler are queued and replayed to the
 * listener in order once it is registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using App.BillValidation;
using com.CyteviaPay.Lib;


namespace com.SydaRo.Lib
{
    public partial class MitaTia
    {
        /// <summary>
        /// Payout polling thread started by OpenPayout. A still-running earlier thread gets 300 ms
        /// to finish and is then aborted before a new one replaces it.
        /// </summary>
        private Thread thrPayoutProcess;
        /// <summary>
        /// Validator polling thread that runs DepositProcessThread. OpenValidator gives an earlier
        /// instance 100 ms to finish before aborting it.
        /// </summary>
        private Thread thrCashAcceptanceProcess;
        /// <summary>
        /// Static, so it is shared by every instance, and each construction replaces it. It holds
        /// the registry denominations, parsed and sorted ascending.
        /// </summary>
        internal static List<int> denominations;

        /// <summary>
        /// Created only in OpenPayout. Most public operations dereference it, so ProtocolStart has
        /// to have run before them.
        /// </summary>
        private BillValidatorController cmdPayout;

        /// <summary>
        /// Created only in OpenValidator. Like cmdPayout, it must exist before any deposit,
        /// inventory or reset call.
        /// </summary>
        private BillValidator cmd;

        /// <summary>
        /// Set true on entry to OpenPayout while the controller is rebuilt. It is cleared just
        /// before the new payout polling thread starts.
        /// </summary>
        private bool bProcessPayoutCommands;

        /// <summary>
        /// Gates delivery of dispense-amount events. endDeposit clears it for its duration and
        /// restores it on both of its exit paths.
        /// </summary>
        private bool bCashAccepting = true;

        /// <summary>
        /// DepositProcessThread keeps looping while this is false. OpenValidator sets it true to
        /// end the current loop, then clears it before starting the replacement thread.
        /// </summary>
        private bool bProcessDepositing;

        /// <summary>
        /// Until true, every event method queues its message instead of calling the listener.
        /// ProcessEventLoop sets it after draining the queue.
        /// </summary>
        private bool handlerRegistered;

        /// <summary>
        /// False until the first successful payout negotiation. That first success zeroes
        /// TotalAdded; later renegotiations keep the running total.
        /// </summary>
        private bool payoutInitialized;

        /// <summary>
        /// Plays the same role for the validator as payoutInitialized does for the payout unit.
        /// </summary>
        private bool validatorInitialized;

        /// <summary>
        /// True from a successful beginDeposit until getDeposit disables acceptance. The
        /// negotiation methods read it to re-enable acceptance after reconnecting mid-deposit.
        /// </summary>
        private bool depositActive;

        /// <summary>
        /// Receives interface log lines only after LogCallback has set debug to a non-negative
        /// value.
        /// </summary>
        private MitaTiaLogger logger;

        /// <summary>
        /// Target of all delivered events, set by RegisterEventHandler. Delivery also depends on
        /// the matching bit in flags.
        /// </summary>
        private MitaTiaListener listener;

        /// <summary>
        /// Set only by a successful NegotiatePayout. It is one of the two conditions behind
        /// Running.
        /// </summary>
        private bool portIsOpen;

        /// <summary>
        /// Set by a successful NegotiateValidator and cleared when DepositProcessThread exits.
        /// </summary>
        private bool running;

        /// <summary>
        /// FIFO of events raised before a handler was registered. ProcessEventLoop replays them in
        /// arrival order.
        /// </summary>
        private Queue<EventMessage> queue = new Queue<EventMessage>();

        /// <summary>
        /// Bit n enables the event with id n. BitConverter gives four bytes, so there are 32 bits,
        /// bit 0 being the lowest bit of the flag on little-endian hosts. For example, flag 12
        /// (binary 1100) enables ids 2 and 3. The initial mask has every bit clear, so no event
        /// reaches the listener until RegisterEventHandler supplies one.
        /// </summary>
        private BitArray flags = new BitArray(BitConverter.GetBytes(0).ToArray());

        /// <summary>
        /// Stays -1 until LogCallback. logStatement forwards to logger only when this value is at
        /// least 0.
        /// </summary>
        private short debug = -1;

        /// <summary>
        /// Built by the payout planning methods, one zero-count clone per payoutStock entry, so
        /// index i of the plan matches index i of the stock.
        /// </summary>
        private List<Bill> payoutPlan = new List<Bill>();

        /// <summary>
        /// Input to the payout planning methods. Its Value and Count per entry drive the greedy
        /// split.
        /// </summary>
        private List<Bill> payoutStock = new List<Bill>();

        /// <summary>
        /// Built by PlanValidatorUnits in step with validatorStock, index for index.
        /// </summary>
        private List<Bill> validatorPlan = new List<Bill>();

        /// <summary>
        /// Input to PlanValidatorUnits.
        /// </summary>
        private List<Bill> validatorStock = new List<Bill>();

        private List<Bill> floatList = new List<Bill>();

        private byte[] transactionData;

        private byte[] transactionDataPayout;

        /// <summary>
        /// Set by the payout planning methods whenever an entry receives a positive planned count.
        /// </summary>
        private bool transactionDataModified;

        /// <summary>
        /// Set by PlanValidatorUnits whenever a validator entry receives a positive planned count.
        /// </summary>
        private bool transactionDataModifiedPayout;

        private int transactionTotalPayout;

        private int transactionTotal;

        private int curQuantity;

        private byte payoutPlanCount;

        private byte payoutPlanLength;

        private byte validatorPlanCount;

        private byte validatorPlanLength;

        /// <summary>
        /// Suffix for payout thread names, incremented per start, giving "P0", "P1" and so on.
        /// </summary>
        private int payoutThreadNumber;

        /// <summary>
        /// Suffix for validator thread names, giving "CA0", "CA1" and so on.
        /// </summary>
        private int acceptanceThreadNumber;

        /// <summary>
        /// Called at the start of beginDeposit so that a new deposit counts from zero on both
        /// devices.
        /// </summary>
        private void resetTotalAdded()
        {
            cmdPayout.TotalAdded = 0;
            cmd.TotalAdded = 0;
        }

        /// <summary>
        /// Sum of both devices' running totals. This is the amount reported by
        /// sendHandleDepositAmount.
        /// </summary>
        private int totalAdded
        {
            get
            {
                return cmdPayout.TotalAdded + cmd.TotalAdded;
            }
        }

        /// <summary>
        /// True only when both the payout unit and the validator have negotiated. Most public
        /// operations return -99 when it is false.
        /// </summary>
        private bool Running
        {
            get
            {
                return portIsOpen && running;
            }
        }

        /// <summary>
        /// Measures the hours since StartTime and processes the log folder once more than one hour
        /// has passed. It then restarts the interval. For example, a start at 10:00 and a call at
        /// 11:05 give 1.08 hours, so the folder is processed and StartTime becomes 11:05.
        /// </summary>
        private void RotateLogsHourly()
        {
            double hours = DateTime.Now.Subtract(ValidatorHelpers.StartTime).TotalHours;
            double num = 1.0;
            if (hours > num)
            {
                LogFileManager.ProcessLogFolder(ValidatorHelpers.WorkingDirectory);
                ValidatorHelpers.StartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Each pass polls the validator. A good response clears the offline flag. A failed one
        /// triggers up to ten renegotiation attempts, and a successful renegotiation is followed by
        /// ScreenFull. If renegotiation also fails, the thread sleeps 300 ms and marks the unit
        /// offline. Passes are spaced 20 ms apart.
        /// </summary>
        private void DepositProcessThread()
        {
            WriteLog(1, StringDecoder.Decode("") + Thread.CurrentThread.Name + StringDecoder.Decode(""));
            while (!bProcessDepositing)
            {
                if (cmd.ProcessResponse())
                {
                    ValidatorHelpers.NoteUnitOffline = false;
                }
                else if (NegotiateValidator(10, 3))
                {
                    ScreenFull();
                }
                else
                {
                    // The offline flag is set only after this check, so a run of consecutive
                    // failures is logged once, at its first failure.
                    if (!ValidatorHelpers.NoteUnitOffline)
                    {
                        WriteLog(1, StringDecoder.Decode("") + Thread.CurrentThread.Name + StringDecoder.Decode(""));
                    }
                    Thread.Sleep(300);
                    ValidatorHelpers.NoteUnitOffline = true;
                }
                Thread.Sleep(20);
            }
            // Makes Running false until the next successful NegotiateValidator.
            running = false;
            WriteLog(1, StringDecoder.Decode("") + Thread.CurrentThread.Name + StringDecoder.Decode(""));
        }

        /// <summary>
        /// Dequeues each buffered event and dispatches it by id, passing initCalled true so the
        /// event methods deliver it instead of queueing it again. If a listener call throws, the
        /// dequeued message is lost and the drain stops, leaving the rest queued.
        /// </summary>
        private void ProcessEventLoop()
        {
            try
            {
                while (queue.Count > 0)
                {
                    EventMessage message = queue.Dequeue();
                    // Event ids match the bit positions in flags: 1 device status, 2 deposit
                    // amount, 3 dispense amount, 4 inventory list, 5 urgent message, 6 dispensing
                    // amount, 7 info.
                    switch (message.EventId)
                    {
                        case 2:
                            eventDepositAmount(message.Integer, true);
                            break;
                        case 3:
                            eventDispenseAmount(message.Integer, true);
                            break;
                        case 6:
                            // EventMessage carries a single integer, so a replayed dispensing
                            // event is sent with 0 for both extra values.
                            eventDispensingtAmount(message.Integer, true, 0, 0);
                            break;
                        case 1:
                            eventDeviceStatus(message.Integer, true);
                            break;
                        case 7:
                            eventInfo(message.Str, true);
                            break;
                        case 4:
                            eventInventoryList(message.Str, true);
                            break;
                        case 5:
                            eventUrgentMessage(message.Str, true);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            // From here on, the event methods call the listener directly instead of queueing.
            handlerRegistered = true;
        }

        /// <summary>
        /// Tests that the configured port can be opened by opening and closing it at once. Any
        /// exception is logged with its details, and the method returns false.
        /// </summary>
        private bool CheckPortExits()
        {
            SerialPort port;
            try
            {
                if (!ValidatorHelpers.CoinUnitOffline)
                {
                    WriteLog(-1, StringDecoder.Decode("") + ValidatorHelpers.ComPortName);
                }
                port = new SerialPort(ValidatorHelpers.ComPortName);
                port = new SerialPort(ValidatorHelpers.ComPortName);
                port.Open();
                port.Close();
                if (!ValidatorHelpers.CoinUnitOffline)
                {
                    WriteLog(-1, StringDecoder.Decode("") + ValidatorHelpers.ComPortName + StringDecoder.Decode(""));
                }
            }
            catch (Exception ex)
            {
                WriteLog(-1, StringDecoder.Decode("") + ValidatorHelpers.ComPortName + StringDecoder.Decode("") + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compiles the pattern and returns true only for a successful match. Any exception from
        /// construction or matching yields false. Callers read match only after a true result.
        /// </summary>
        private bool TryMatch(string pattern, string input, out Match match)
        {
            match = null;
            try
            {
                Regex regex = new Regex(pattern);
                match = regex.Match(input);
                if (match.Success)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Skips the search when a port name is already known and neither unit is flagged offline.
        /// Otherwise it tries a registry value first, then a WMI query. The first value matching
        /// the pattern supplies the port name.
        /// </summary>
        private bool ValidateCommPort()
        {
            if (ValidatorHelpers.ComPortName.Length != 0 && !ValidatorHelpers.CoinUnitOffline && !ValidatorHelpers.NoteUnitOffline)
            {
                return true;
            }
            string value = ValidatorHelpers.ReadRegistryValue(StringDecoder.Decode(""));
            Match match;
            if (value != null && TryMatch(StringDecoder.Decode(""), value, out match))
            {
                // Group 0 is the whole match, so only the matched part of the registry value
                // becomes the port name.
                ValidatorHelpers.ComPortName = match.Groups[0].ToString();
                return true;
            }
            // The default ManagementScope targets the local machine's default WMI namespace.
            ManagementScope scope = new ManagementScope();
            SelectQuery query = new SelectQuery(StringDecoder.Decode(""));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    // Reads one property of each query result as text and tests it against the
                    // port pattern. The first match ends the search.
                    string caption = managementObject[StringDecoder.Decode("JŢɯͤ")].ToString();
                    WriteLog(5, StringDecoder.Decode("") + caption);
                    if (TryMatch(StringDecoder.Decode(""), caption, out match))
                    {
                        ValidatorHelpers.ComPortName = match.Groups[0].ToString();
                        WriteLog(-1, StringDecoder.Decode("") + ValidatorHelpers.ComPortName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(-1, StringDecoder.Decode("") + ex.ToString());
            }
            // Failure is logged only while both units are considered online, so repeated reconnect
            // attempts do not flood the log.
            if (!ValidatorHelpers.CoinUnitOffline && !ValidatorHelpers.NoteUnitOffline)
            {
                WriteLog(-1, StringDecoder.Decode(""));
            }
            return false;
        }

        /// <summary>
        /// Starts from a built-in default and replaces it with the registry value when the read
        /// succeeds. A null read leaves LogLevel unchanged. Negative values are clamped to -1 and
        /// unparsable text gives 0. For example, "-5" gives -1, "abc" gives 0 and "10" gives 10.
        /// </summary>
        private void loadLogLevel()
        {
            string value = StringDecoder.Decode("3ı");
            try
            {
                value = ValidatorHelpers.ReadRegistryValue(StringDecoder.Decode(""));
            }
            catch (Exception)
            {
            }
            if (value != null)
            {
                try
                {
                    ValidatorHelpers.LogLevel = int.Parse(value);
                    if (ValidatorHelpers.LogLevel < 0)
                    {
                        ValidatorHelpers.LogLevel = -1;
                    }
                }
                catch (Exception)
                {
                    ValidatorHelpers.LogLevel = 0;
                }
            }
        }

        /// <summary>
        /// Builds the same path as WriteLog, so it returns the last line of the file WriteLog is
        /// currently appending to.
        /// </summary>
        private string getLogged()
        {
            return LogFileManager.ReadLastLine(ValidatorHelpers.WorkingDirectory + StringDecoder.Decode("") + DateTime.Now.ToString(StringDecoder.Decode("")) + StringDecoder.Decode("*ůɭͦ"));
        }

        /// <summary>
        /// Writes only when the configured LogLevel is at least the message level. With LogLevel 5,
        /// levels -1, 1 and 5 are written and level 10 is dropped. Returns false when filtered,
        /// otherwise the LogFileManager result.
        /// </summary>
        internal static bool WriteLog(int level, params string[] messages)
        {
            if (ValidatorHelpers.LogLevel < level)
            {
                return false;
            }
            return LogFileManager.WriteLog(ValidatorHelpers.WorkingDirectory + StringDecoder.Decode("") + DateTime.Now.ToString(StringDecoder.Decode("")) + StringDecoder.Decode("*ůɭͦ"), messages);
        }

        /// <summary>
        /// Runs its work only once per process, because a non-empty WorkingDirectory returns
        /// immediately. A registry path is preferred, with the current directory as fallback, and a
        /// fixed suffix is appended in both cases. The directory is created if missing.
        /// </summary>
        private void createWorkingDirectory()
        {
            if (ValidatorHelpers.WorkingDirectory.Length != 0)
            {
                return;
            }
            string path = ValidatorHelpers.ReadRegistryString(StringDecoder.Decode(""));
            if (path.Length != 0)
            {
                ValidatorHelpers.WorkingDirectory = path + StringDecoder.Decode("");
            }
            else
            {
                ValidatorHelpers.WorkingDirectory = Directory.GetCurrentDirectory() + StringDecoder.Decode("");
            }
            if (!Directory.Exists(ValidatorHelpers.WorkingDirectory))
            {
                Directory.CreateDirectory(ValidatorHelpers.WorkingDirectory);
            }
        }

        /// <summary>
        /// The working directory is set up first because every log call builds its path from it.
        /// The log level is loaded next so that the following writes are filtered.
        /// </summary>
        public MitaTia()
        {
            createWorkingDirectory();
            loadLogLevel();
            var assembly = Assembly.GetExecutingAssembly();
            var fvi = FileVersionInfo.GetVersionInfo(assembly.Location);  
            string logged = getLogged();
            // The file version is wrapped between two copies of Name.CurVersion. The result is the
            // marker searched for in the last log line.
            string version = Name.CurVersion + fvi.FileVersion + Name.CurVersion;
            // Writes the version line only if the log's last line does not already contain it,
            // which avoids repeating it on back-to-back constructions.
            if (!logged.Contains(version))
            {
                WriteLog(-1, version);
            }
            try
            {
                // If the registry read throws, a built-in country code is used instead and the
                // failure is logged.
                ValidatorHelpers.DefaultCountryCode = ValidatorHelpers.ReadRegistryValue(StringDecoder.Decode(""));
            } 
            catch(Exception)
            { 
                ValidatorHelpers.DefaultCountryCode = StringDecoder.Decode("Fŗɓ");
                WriteLog(-1, Name.SecLoggerId);
            }
            // The open test runs only when a port name was found. A failed open is only logged,
            // and construction continues.
            if (ValidateCommPort() && !CheckPortExits())
            {
                WriteLog(-1, Name.SecConnectedPort);
            }
            // A comma-separated registry value such as "500, 100,abc,1000" yields 100, 500 and
            // 1000 after trimming, skipping the unparsable entry and sorting. If the read or split
            // throws, the list stays empty.
            denominations = new List<int>();
            try
            {
                string str = ValidatorHelpers.ReadRegistryValue(Name.KeyCashIn);
                char[] separator = new char[1] { ',' };
                string[] array = str.Split(separator);
                string text;
                string[] array2 = array;
                for (int i = 0; i < array2.Length; i++)
                {
                    text = array2[i];
                    try
                    {
                        denominations.Add(int.Parse(text.Trim()));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            denominations.Sort((int x, int y) => x.CompareTo(y));
        }

        private byte GetChannelMask()
        {
            byte mask = 31;
            return mask;
        }

        /// <summary>
        /// Each attempt starts unencrypted and negotiates keys before switching encryption on. Key
        /// or bill-table failures move on to the next attempt. A protocol version below 6 or a
        /// wrong unit type abandons all remaining attempts at once. On success the device is
        /// configured, its denominations and levels are refreshed, and portIsOpen is set.
        /// </summary>
        private bool NegotiatePayout(int retries, int retryLevel)
        {
            for (int i = 0; i < retries; i++)
            {
                cmdPayout.CommandStructure.EncryptionStatus = false;
                if (!cmdPayout.NegotiateEncryptionKeys())
                {
                    continue;
                }
                cmdPayout.CommandStructure.EncryptionStatus = true;
                byte protocolVersion = FindProtocolVersion(1);
                // FindProtocolVersion returns 0 when every probe is refused, so this branch also
                // covers a device that accepts no version.
                if (protocolVersion < 6)
                {
                    if (!ValidatorHelpers.CoinUnitOffline)
                    {
                        WriteLog(-1, StringDecoder.Decode(""), StringDecoder.Decode("@Ŗɑ͍ѓ"));
                    }
                    return false;
                }
                // The version is sent again because the probe loop ends by trying 8, which the
                // device may have refused.
                cmdPayout.SetProtocolVersion(protocolVersion);
                if (!cmdPayout.ParseBillTable())
                {
                    continue;
                }
                cmdPayout.HandleStatusCode(0);
                cmdPayout.HandleStatusCode(1);
                if (!CheckUnitType(cmdPayout.UnitType, 1))
                {
                    if (!ValidatorHelpers.CoinUnitOffline)
                    {
                        WriteLog(-1, StringDecoder.Decode(""));
                    }
                    return false;
                }
                cmdPayout.RemoveUnknownBills();
                cmdPayout.EnableDevice();
                cmdPayout.SetChannelEnable(7);
                cmdPayout.ReadEnabledChannels();
                cmdPayout.RequestStatus32();
                cmdPayout.RequestStatus33();
                cmdPayout.ReadDataBytes();
                // Each entry not marked Stacked gets its denomination set through
                // RoutePayoutDenomination.
                cmdPayout.UnitDataList.ForEach(RoutePayoutDenomination);
                cmdPayout.UpdateLevels();
                // The first success zeroes the payout total. A later reconnect keeps the total
                // and, during an active deposit, re-enables acceptance so the deposit can
                // continue.
                if (!payoutInitialized)
                {
                    cmdPayout.TotalAdded = 0;
                }
                else if (depositActive)
                {
                    cmdPayout.EnableAcceptance();
                }
                payoutInitialized = true;
                portIsOpen = true;
                WriteLog(-1, StringDecoder.Decode(""));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same sequence as NegotiatePayout, applied to the validator. The differences are a
        /// minimum protocol version of 7, ReadSetup in place of the bill table, and a validator
        /// unit type. Success sets running.
        /// </summary>
        private bool NegotiateValidator(int retries, int retryLevel)
        {
            for (int i = 0; i < retries; i++)
            {
                cmd.CommandStructure.EncryptionStatus = false;
                if (!cmd.NegotiateEncryptionKeys())
                {
                    continue;
                }
                cmd.CommandStructure.EncryptionStatus = true;
                byte protocolVersion = FindProtocolVersion(2);
                // The probe range is 6 to 8, so the validator works only at version 7 or 8.
                if (protocolVersion < 7)
                {
                    if (!ValidatorHelpers.NoteUnitOffline)
                    {
                        WriteLog(-1, StringDecoder.Decode(""), StringDecoder.Decode("@Ŗɑ͍ѓ"));
                    }
                    return false;
                }
                cmd.SetProtocolVersion(protocolVersion);
                if (!cmd.ReadSetup())
                {
                    continue;
                }
                cmd.SendOptionByte(0);
                cmd.SendOptionByte(1);
                cmd.SetInhibits();
                cmd.RequestSerialNumber();
                cmd.RequestDatasetVersion();
                if (!CheckUnitType(cmd.UnitType, 2))
                {
                    if (!ValidatorHelpers.NoteUnitOffline)
                    {
                        WriteLog(-1, StringDecoder.Decode(""));
                    }
                    return false;
                }
                cmd.EnableHigherProtocolEvents();
                cmd.SendCommand92();
                cmd.UnitDataList.ForEach(RouteValidatorDenomination);
                cmd.EvaluateStacking();
                cmd.UpdateChannelValues();
                // A reconnect during an active deposit turns the indicator green and re-enables
                // the validator. Only the first success zeroes its total.
                if (!validatorInitialized)
                {
                    cmd.TotalAdded = 0;
                }
                else if (depositActive)
                {
                    cmd.ShowGreen();
                    cmd.EnableValidatorDevice();
                }
                validatorInitialized = true;
                running = true;
                WriteLog(-1, StringDecoder.Decode(""));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries versions 6, 7 and 8 in turn on the selected device (1 is the payout unit, any
        /// other value the validator) and keeps the last one accepted. Accepting 6 and 7 but
        /// refusing 8 gives 7. Refusing all gives 0.
        /// </summary>
        private byte FindProtocolVersion(short device)
        {
            byte result = 0;
            for (byte version = 6; version < 9; version++)
            {
                if (device == 1)
                {
                    if (cmdPayout.SetProtocolVersion(version))
                    {
                        result = version;
                    }
                }
                else if (cmd.SetProtocolVersion(version))
                {
                    result = version;
                }
            }
            return result;
        }

        /// <summary>
        /// Accepts only the tab character code (9) reported by device 1 or code 6 reported by
        /// device 2. Any other pairing, including other device numbers, fails.
        /// </summary>
        private bool CheckUnitType(char unitType, short device)
        {
            if (device == 1 && unitType == '\t')
            {
                return true;
            }
            if (device == 2 && unitType == 6)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when either device reports a positive fraud state count.
        /// </summary>
        private bool FraudReported()
        {
            if (cmdPayout.StateFraud > 0)
            {
                return true;
            }
            if (cmd.StateFraud > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Precondition: payoutPlan must be empty, since entries are appended and then indexed by
        /// i. Each stock entry above CoinReserve gets a greedy count of amount divided by value,
        /// capped so CoinReserve units stay behind. When stock exceeds 100, the method may swap
        /// units of an earlier entry for more units of this one. The traded total is unchanged, so
        /// amount is not adjusted.
        /// </summary>
        private void PlanPayoutUnits(ref int amount)
        {
            Bill bill;
            bool done = false;
            int count;
            int step;
            int multiple;
            int lastIndex = -1;
            float ratio;
            for (int i = 0; i < payoutStock.Count; i++)
            {
                // Once an entry has finished the amount, the next pass returns here, so payoutPlan
                // can end shorter than payoutStock.
                if (done && amount == 0)
                {
                    return;
                }
                bill = (Bill)payoutStock[i].Clone();
                bill.Count = 0;
                payoutPlan.Add(bill);
                if (payoutStock[i].Count <= ValidatorHelpers.CoinReserve)
                {
                    continue;
                }
                count = amount / payoutStock[i].Value;
                // Cap example: stock 12, reserve 5 and a greedy count of 10 gives 12-10=2, which
                // is below 5, so the count becomes 7.
                if (payoutStock[i].Count - count < ValidatorHelpers.CoinReserve)
                {
                    count = payoutStock[i].Count - ValidatorHelpers.CoinReserve;
                }
                amount -= count * payoutStock[i].Value;
                payoutPlan[i].Count = count;
                if (count > 0)
                {
                    transactionDataModified = true;
                }
                if (i - 1 < 0 || payoutStock[i].Count <= 100 || done)
                {
                    continue;
                }
                if (payoutPlan[i].Count > 0 && amount == 0)
                {
                    done = true;
                }
                // Trades from the immediately preceding entry unless that entry already received a
                // trade (lastIndex). Step 1 means the previous value is a multiple of this one.
                // Step 2 means only twice the previous value is. Any other case skips this entry.
                if (i - 1 > lastIndex && payoutPlan[i - 1].Count > 0)
                {
                    step = payoutPlan[i - 1].Value % payoutPlan[i].Value;
                    multiple = 1;
                    if (step == 0)
                    {
                        step = 1;
                    }
                    else
                    {
                        step = payoutPlan[i - 1].Value * 2 % payoutPlan[i].Value;
                        if (step != 0)
                        {
                            continue;
                        }
                        step = 2;
                    }
                    ratio = (float)payoutPlan[i - 1].Value / (float)payoutPlan[i].Value;
                    // Worked case: previous 500 with count 2 and current 200 give step 2 and ratio
                    // 2.5. Since 2.5×2 = 5 < 6, multiple becomes 2, and 2×500 becomes 5×200.
                    // Otherwise, a ratio of 10 or more, or step 2 with a single unit, skips the
                    // swap.
                    if (ratio * step < 6f && payoutPlan[i - 1].Count > 1)
                    {
                        multiple = 2;
                    }
                    else if (ratio >= 10f || step == 2)
                    {
                        continue;
                    }
                    // Swaps are made only when ratio × multiple is a whole number, so the traded
                    // units add up exactly.
                    if (Math.Ceiling((double)(ratio * multiple)) != Math.Floor((double)(ratio * multiple)))
                    {
                        continue;
                    }
                    payoutPlan[i - 1].Count -= multiple;
                    payoutPlan[i].Count += Convert.ToInt32(ratio * multiple);
                    lastIndex = i;
                    continue;
                }
                // Tried only when the previous entry had nothing to give. It applies the same test
                // against two entries back, with a tighter threshold of 5 for swapping two units.
                if (i - 2 > lastIndex && payoutPlan[i - 2].Count > 0)
                {
                    step = payoutPlan[i - 2].Value % payoutPlan[i].Value;
                    multiple = 1;
                    if (step == 0)
                    {
                        step = 1;
                    }
                    else
                    {
                        step = payoutPlan[i - 2].Value * 2 % payoutPlan[i].Value;
                        if (step != 0)
                        {
                            continue;
                        }
                        step = 2;
                    }
                    ratio = (float)payoutPlan[i - 2].Value / (float)payoutPlan[i].Value;
                    if (ratio * step < 5f && payoutPlan[i - 2].Count > 1)
                    {
                        multiple = 2;
                    }
                    else if (ratio >= 10f || step == 2)
                    {
                        continue;
                    }
                    if (Math.Ceiling((double)(ratio * multiple)) != Math.Floor((double)(ratio * multiple)))
                    {
                        continue;
                    }
                    payoutPlan[i - 2].Count -= multiple;
                    payoutPlan[i].Count += Convert.ToInt32(ratio * multiple);
                    lastIndex = i;
                }
            }
        }

        /// <summary>
        /// Same greedy split and precondition as PlanPayoutUnits, but swaps also weigh relative
        /// stock levels. Swaps need this entry's stock above CountC and CountD above 100. They also
        /// need the donor's stock to be under 75 percent of this entry's. Step -100 marks "no swap"
        /// so the two-back attempt can follow. The final plan is logged at level 10.
        /// </summary>
        private void PlanBalancedPayoutUnits(ref int amount)
        {
            Bill bill;
            bool done = false;
            int count;
            int step = -100;
            int multiple;
            int lastIndex = -1;
            float ratio;
            WriteLog(-1, StringDecoder.Decode(""));
            for (int i = 0; i < payoutStock.Count; i++)
            {
                WriteLog(-1, StringDecoder.Decode("") + payoutStock[i].Count + StringDecoder.Decode("") + payoutStock[i].Value / 100d);
                if (done && amount == 0)
                {
                    break;
                }
                bill = (Bill)payoutStock[i].Clone();
                bill.Count = 0;
                payoutPlan.Add(bill);
                if (payoutStock[i].Count <= ValidatorHelpers.CoinReserve)
                {
                    continue;
                }
                count = amount / payoutStock[i].Value;
                if (payoutStock[i].Count - count < ValidatorHelpers.CoinReserve)
                {
                    count = payoutStock[i].Count - ValidatorHelpers.CoinReserve;
                }
                amount -= count * payoutStock[i].Value;
                payoutPlan[i].Count = count;
                if (count > 0)
                {
                    transactionDataModified = true;
                }
                if (i - 1 < 0 || payoutStock[i].Count <= ValidatorHelpers.CountC || ValidatorHelpers.CountD <= 100)
                {
                    continue;
                }
                step = -100;
                // Stock ratio uses integer percent: donor 30 over current 100 gives 30. Between 40
                // and 75, a donor can only trade one unit, and only when ratio × multiple is at
                // most 5.
                if (i > lastIndex && payoutPlan[i - 1].Count > 0 && payoutStock[i - 1].Count * 100 / payoutStock[i].Count < 75)
                {
                    step = payoutPlan[i - 1].Value % payoutPlan[i].Value;
                    multiple = 1;
                    if (step == 0)
                    {
                        step = 1;
                    }
                    else
                    {
                        step = payoutPlan[i - 1].Value * 2 % payoutPlan[i].Value;
                        if (step != 0)
                        {
                            step = -100;
                        }
                        else
                        {
                            step = 2;
                        }
                    }
                    if (step != -100)
                    {
                        ratio = (float)payoutPlan[i - 1].Value / (float)payoutPlan[i].Value;
                        // Swapping two units also requires the donor's stock to be below 40
                        // percent of this entry's. For example, 39.9 percent truncates to 39 and
                        // qualifies.
                        if (ratio * step < 6f && payoutPlan[i - 1].Count > 1 && payoutStock[i - 1].Count * 100 / payoutStock[i].Count < 40)
                        {
                            multiple = 2;
                        }
                        else if (step * ratio >= 10f)
                        {
                            step = -100;
                        }
                        if (Math.Ceiling((double)(ratio * multiple)) != Math.Floor((double)(ratio * multiple))
                            || (payoutStock[i - 1].Count * 100 / payoutStock[i].Count > 40 && ratio * multiple > 5f))
                        {
                            step = -100;
                        }
                        if (step != -100)
                        {
                            payoutPlan[i - 1].Count -= multiple;
                            payoutPlan[i].Count += Convert.ToInt32(ratio * multiple);
                            lastIndex = i;
                            WriteLog(10, StringDecoder.Decode("") + Convert.ToInt32(ratio * multiple) + StringDecoder.Decode("\"ĩ") + payoutPlan[i].Value + StringDecoder.Decode("") + multiple + StringDecoder.Decode("\"ĩ") + payoutPlan[i - 1].Value + StringDecoder.Decode("("));
                        }
                    }
                }
                // A completed swap from the preceding entry skips the two-back attempt. So does a
                // skipped check, since step keeps the reset value of -100 only when no swap was
                // tried or one was rejected.
                if (step != -100)
                {
                    continue;
                }
                // The two-back swap needs a third entry to exist, no trade into the preceding
                // position, a positive donor plan and a donor stock under 75 percent.
                if (i - 2 < 0 || i - 1 <= lastIndex || payoutPlan[i - 2].Count <= 0 || payoutStock[i - 2].Count * 100 / payoutStock[i].Count >= 75)
                {
                    continue;
                }
                step = payoutPlan[i - 2].Value % payoutPlan[i].Value;
                multiple = 1;
                if (step == 0)
                {
                    step = 1;
                }
                else
                {
                    step = payoutPlan[i - 2].Value * 2 % payoutPlan[i].Value;
                    if (step != 0)
                    {
                        step = -100;
                    }
                    else
                    {
                        step = 2;
                    }
                }
                if (step == -100)
                {
                    continue;
                }
                ratio = (float)payoutPlan[i - 2].Value / (float)payoutPlan[i].Value;
                if (ratio * step < 6f && payoutPlan[i - 2].Count > 1 && payoutStock[i - 2].Count * 100 / payoutStock[i].Count < 40)
                {
                    multiple = 2;
                }
                else if (step * ratio >= 10f)
                {
                    step = -100;
                }
                if (Math.Ceiling((double)(ratio * multiple)) != Math.Floor((double)(ratio * multiple))
                    || (payoutStock[i - 2].Count * 100 / payoutStock[i].Count > 40 && ratio * multiple > 5f))
                {
                    step = -100;
                }
                if (step == -100)
                {
                    continue;
                }
                payoutPlan[i - 2].Count -= multiple;
                payoutPlan[i].Count += Convert.ToInt32(ratio * multiple);
                lastIndex = i;
                WriteLog(10, StringDecoder.Decode("") + Convert.ToInt32(ratio * multiple) + StringDecoder.Decode("\"ĩ") + payoutPlan[i].Value / 100d + StringDecoder.Decode("") + multiple + StringDecoder.Decode("\"ĩ") + payoutPlan[i - 1].Value / 100d + StringDecoder.Decode("("));
            }
            WriteLog(10, StringDecoder.Decode(""));
            // Logs each planned denomination with a nonzero count.
            for (int j = 0; j < payoutPlan.Count; j++)
            {
                if (payoutPlan[j].Count != 0)
                {
                    WriteLog(10, StringDecoder.Decode("") + payoutPlan[j].Count + StringDecoder.Decode("") + payoutPlan[j].Value);
                }
            }
        }

        /// <summary>
        /// Precondition: validatorPlan must be empty. Greedy split with no reserve, where a count
        /// that would use all stock or more is capped at the full stock. For example, amount 2500
        /// with stock 1000×2 and 500×10 plans 2 and then 1, leaving 0. Any amount the stock cannot
        /// cover stays in amount.
        /// </summary>
        private void PlanValidatorUnits(ref int amount)
        {
            Bill bill;
            int count;
            for (int i = 0; i < validatorStock.Count; i++)
            {
                bill = (Bill)validatorStock[i].Clone();
                bill.Count = 0;
                validatorPlan.Add(bill);
                if (validatorStock[i].Count <= 0)
                {
                    continue;
                }
                count = amount / validatorStock[i].Value;
                if (validatorStock[i].Count - count <= 0)
                {
                    count = validatorStock[i].Count;
                }
                amount -= count * validatorStock[i].Value;
                validatorPlan[i].Count = count;
                if (count > 0)
                {
                    transactionDataModifiedPayout = true;
                }
            }
        }

        /// <summary>
        /// Delegates to the payout unit and returns its code. setupReq is only logged.
        /// </summary>
        public int ResetLevels(int setupReq)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "SetupRequest:" + setupReq);
            int num = cmdPayout.ResetLevels();
            logStatement(Name.ResetLevels + setupReq + StringDecoder.Decode("-ģȿ̡") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }
        public int Reset()
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "Entry");
            int num = reset();
            logStatement(Name.Reset + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Waits for the validator to go idle before resetting the payout unit, and returns the sum
        /// of both codes.
        /// </summary>
        private int reset()
        {
            int num = 0;
            int num2 = 0;
            num2 = cmd.WaitForIdle();
            num = cmdPayout.ResetDevice();
            return num + num2;
        }
        /// <summary>
        /// Runs SimulateDispensing with no cash-to-dispense value and its last argument true.
        /// Dispense runs the same routine with false.
        /// </summary>
        public int SimulateDispense(ref int Amount, StringBuilder strUnitsDispensed, StringBuilder strUnitsRemainingInCashBox)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint: Amount: " + Amount + Name.strDispensed + strUnitsDispensed.ToString() + Name.strRemain + strUnitsRemainingInCashBox.ToString());
            int num = SimulateDispensing(ref Amount, 0, strUnitsDispensed, strUnitsRemainingInCashBox, true);
            WriteLog(10, "EntryPoint: Amount: " + Amount + Name.strDispensed + strUnitsDispensed.ToString() + Name.strRemain + strUnitsRemainingInCashBox.ToString() + "return=" + num);
            logStatement((Name.simulateDispens + Amount + StringDecoder.Decode("/Ģȣ") + strUnitsDispensed.ToString() + StringDecoder.Decode("&įȢ̣") + strUnitsRemainingInCashBox + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ")));
            return num;
        }

        /// <summary>
        /// Passes the caller's cashToBeDispensed through. amount is updated by reference by
        /// SimulateDispensing.
        /// </summary>
        public int Dispense(ref int amount, byte cashToBeDispensed, StringBuilder strUnitsDispensed, StringBuilder strUnitsRemainingInCashBox)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "Amount: " + amount + Name.CashToBeDispensed + cashToBeDispensed + Name.UnitDispensed + strUnitsDispensed.ToString() + Name.UnitRemain + strUnitsRemainingInCashBox.ToString());
            int num = SimulateDispensing(ref amount, cashToBeDispensed, strUnitsDispensed, strUnitsRemainingInCashBox, false);
            logStatement(Name.dispense + amount + StringDecoder.Decode(".ġ") + cashToBeDispensed + StringDecoder.Decode("/Ģȣ") + strUnitsDispensed.ToString() + StringDecoder.Decode("&įȢ̣") + strUnitsRemainingInCashBox + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        public int GetInventoryList(StringBuilder strInventory)
        {
            DateTime now = DateTime.Now;
            int num = GetInventory(strInventory);
            logStatement(Name.GetStatement + strInventory.ToString() + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Returns -99 when not Running. Otherwise it appends the payout report and then the
        /// validator channel summary to one builder, and clears it if the summed code is nonzero,
        /// so partial text is not returned.
        /// </summary>
        private int GetInventory(StringBuilder strInventory)
        {
            WriteLog(10, "Entry");
            int num;
            if (Running)
            {
                num = cmdPayout.AppendReport(strInventory) + cmd.AppendChannelSummary(strInventory);
                if (num != 0)
                {
                    strInventory.Clear();
                }
                return num;
            }
            num = -99;
            return num;
        }

        public int NoteTransfer(Int16 action)
        {
            DateTime now = DateTime.Now;
            int result = noteTransfer(action);
            logStatement(Name.NoteTransfer + action + StringDecoder.Decode("-ģȿ̡") + result + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return result;
        }

        public int Deposit(out int amount, StringBuilder strUnitsInserted, StringBuilder strUnitsRemainingInCashBox)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = deposit(out amount, strUnitsInserted, strUnitsRemainingInCashBox);
            logStatement(Name.deposit + amount + StringDecoder.Decode("/Ģȣ") + strUnitsInserted.ToString() + StringDecoder.Decode("!Įȣ") + strUnitsRemainingInCashBox + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Reads the combined total before formatting. It writes the inserted maps into
        /// strUnitsInserted and the payout country code into the second builder. A failure in
        /// either step returns -4.
        /// </summary>
        private int deposit(out int amount, StringBuilder strUnitsInserted, StringBuilder strUnitsRemainingInCashBox)
        {
            amount = cmdPayout.TotalAdded + cmd.TotalAdded;
            switch (concatCashBox(strUnitsInserted, true))
            {
                case 0:
                    switch (rejectResultNote(strUnitsRemainingInCashBox))
                    {
                        case 0:
                            return 0;
                        default:
                            return -4;
                    }
                default:
                    return -4;
            }
        }

        public int BeginDeposit(string countryCode, bool AcceptsCash)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = beginDeposit(countryCode, AcceptsCash);
            logStatement(Name.BeginDeposit + countryCode + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Returns -99 when not Running. It returns -2 only when the code matches neither device.
        /// Totals and inserted maps are reset before enabling. If either device fails to enable,
        /// both are disabled and -1 is returned. With &amp;&amp; the validator is not enabled when
        /// the payout unit fails.
        /// </summary>
        private int beginDeposit(string countryCode, bool acceptsCash)
        {
            if (!Running)
            {
                WriteLog(-1, Name.NOT_Open);
                return -99;
            }
            if (countryCode != cmdPayout.CountryCode && countryCode != cmd.CountryCode)
            {
                WriteLog(-1, StringDecoder.Decode(""));
                return -2;
            }
            resetTotalAdded();
            ClearInsertedList();
            cmd.SetChannelSettings(acceptsCash);
            // Snapshots are taken and the deposit event fires only after both devices accept. The
            // event reports 0 here because totals were just reset.
            if (cmdPayout.EnableAcceptance() && cmd.EnableValidatorDevice())
            {
                cmd.ShowGreen();
                BeginDepositProcess();
                sendHandleDepositAmount();
                depositActive = true;
                return 0;
            }
            cmdPayout.DisableAcceptance();
            cmd.DisableValidatorDevice();
            return -1;
        }

        public int GetDeposit(out int amount, byte cashToBeDispensed, StringBuilder strUnitsDispensed, StringBuilder strUnitsRemainingInCashBox)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = getDeposit(out amount, cashToBeDispensed, strUnitsDispensed, strUnitsRemainingInCashBox);
            logStatement(Name.getDepositStr + amount + StringDecoder.Decode(".ġ") + cashToBeDispensed + StringDecoder.Decode("/Ģȣ") + strUnitsDispensed.ToString() + StringDecoder.Decode("&įȢ̣") + strUnitsRemainingInCashBox + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Reads the amount first so even the -99 path reports it. It disables both devices, waits
        /// for in-flight cash to settle, and re-reads totals. It then formats unit differences and
        /// poll channels (-4 on failure) and the country code (-5 on failure).
        /// </summary>
        private int getDeposit(out int amount, byte cashToBeDispensed, StringBuilder strUnitsDispensed, StringBuilder strUnitsRemainingInCashBox)
        {
            int num = 0;
            amount = cmdPayout.TotalAdded;
            amount += cmd.TotalAdded;
            if (!Running)
            {
                WriteLog(-1, Name.NOT_Open);
                return -99;
            }
            // With || the validator is not disabled when the payout unit fails. Either failure
            // returns -1 and leaves depositActive set.
            if (!cmdPayout.DisableAcceptance() || !cmd.DisableValidatorDevice())
            {
                return -1;
            }
            depositActive = false;
            // One counter serves both conditions, polled every 100 ms. The coin clause stops
            // holding after 20 polls (2 s) and the busy clause after 600 (60 s). A coin mechanism
            // enabled for 25 polls keeps the loop alive past 20 only while the validator is busy.
            while ((cmdPayout.CoinMechEnabled && num < 20) || (cmd.Busy && num < 600))
            {
                num++;
                Thread.Sleep(100);
            }
            // Reaching 600 means the validator was still busy after 60 s. This is logged, and
            // collection continues anyway.
            if (num > 599)
            {
                WriteLog(-1, StringDecoder.Decode(""));
            }
            amount = cmdPayout.TotalAdded;
            amount += cmd.TotalAdded;
            if (concatCashBox(strUnitsDispensed, cmdPayout.GetUnitDifferences(), cmd.GetPollChannels(false), false, false) != 0)
            {
                return -4;
            }
            if (rejectResultNote(strUnitsRemainingInCashBox) != 0)
            {
                return -5;
            }
            amount = cmdPayout.TotalAdded;
            amount += cmd.TotalAdded;
            return 0;
        }

        public int EndDeposit()
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "Entry");
            int num = endDeposit();
            logStatement(Name.endDeposit + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Suppresses dispense-amount events, collects the deposit and then runs SimulateDispensing
        /// with the collected amount. A -9 result gets one retry with a cleared builder. Any
        /// nonzero getDeposit code is reported as -1.
        /// </summary>
        private int endDeposit()
        {
            bCashAccepting = false;
            int amount = 0;
            StringBuilder strUnitsDispensed = new StringBuilder(1500);
            // A capacity of 3 passes rejectResultNote's capacity-above-2 test, so the country code
            // can be written.
            StringBuilder strUnitsRemainingInCashBox = new StringBuilder( 3);
            int num = getDeposit(out amount, 0, strUnitsDispensed, strUnitsRemainingInCashBox);
            if (num == 0)
            {
                WriteLog(10, "state=" + amount + Name.strCashRemain + strUnitsDispensed.ToString());
                int num2 = num = SimulateDispensing(ref amount, 0, strUnitsDispensed, strUnitsRemainingInCashBox, false);
                int num3 = num2;
                if (num3 == -9)
                {
                    WriteLog(10, Name.EndDepositFlag + amount + Name.strCashRemain + strUnitsDispensed.ToString());
                    strUnitsDispensed.Clear();
                    num = SimulateDispensing(ref amount, 0, strUnitsDispensed, strUnitsRemainingInCashBox, false);
                }
                WriteLog(10, Name.EndDepositFlag1 + amount + Name.strCashRemain + strUnitsDispensed.ToString());
                bCashAccepting = true;
                return num;
            }
            bCashAccepting = true;
            return -1;
        }

        /// <summary>
        /// Returns 0 without contacting either device. Only the timing line is logged.
        /// </summary>
        public int Check()
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = 0;
            logStatement(Name.check + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        public int Close()
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = 0;
            logStatement(Name.close + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Reports state 0 and result 0 without querying hardware.
        /// </summary>
        public int EmptyStatus(out int state)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = 0;
            state = 0;
            logStatement(Name.emptyStatus + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        public int ForceNoteAs(uint NumberOfNotesToPut)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = 0;
            logStatement(Name.forceNoteAs + NumberOfNotesToPut + StringDecoder.Decode("-ģȿ̡") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        public int FullStatus(out int state)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = 0;
            state = 0;
            logStatement(Name.fullStatus + state + StringDecoder.Decode("-ģȿ̡") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        public int GetCashCount(string Country, StringBuilder strCashBox)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint=>" + Country + Name.strBox + strCashBox.ToString());
            int num = getCashCount(Country, strCashBox);
            logStatement(Name.getCashCount + Country + StringDecoder.Decode("&įȢ̣") + strCashBox.ToString() + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Unlike beginDeposit, it requires the code to match both devices. Levels are refreshed
        /// first. Zero-count entries are kept, and payout counts are reported less the reserve.
        /// </summary>
        private int getCashCount(string CountryCode, StringBuilder strCashBox)
        {
            if (checkCountryCode(CountryCode))
            {
                updateInventory();
                return concatCashBox(strCashBox, cmdPayout.UnitDataList, cmd.UnitDataList, true, true);
            }
            return -2;
        }

        private void updateInventory()
        {
            cmdPayout.UpdateLevels();
            cmd.UpdateChannelValues();
        }

        public int GetCurrencyInfo(StringBuilder acceptCurrency, StringBuilder payoutCurrency)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint=>" + acceptCurrency.ToString() + Name.StrPayout + payoutCurrency.ToString());
            int num = 0;
            logStatement(Name.getCurrencyInfo + acceptCurrency.ToString() + StringDecoder.Decode("&įȢ̣") + payoutCurrency.ToString() + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        public int GetCurrencyUnitInfo(StringBuilder strDenomination, StringBuilder strBankOut, StringBuilder strCoinOut)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint=>" + strDenomination.ToString() + ";" + strBankOut.ToString() + ";" + strCoinOut.ToString());
            int num = 0;
            logStatement(Name.getCurrencyUnitInfo + strDenomination.ToString() + StringDecoder.Decode("&įȢ̣") + strBankOut.ToString() + StringDecoder.Decode("&įȢ̣") + strCoinOut.ToString() + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }
        public int Message(StringBuilder strMessage)
        {
            DateTime now = DateTime.Now;
            int num = 0;
            logStatement(Name.message + strMessage.ToString() + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Reports 0 when ProtocolStart has already brought both units up and -1 otherwise. Its
        /// arguments only appear in the logs.
        /// </summary>
        public int Open(string comPort, string countryCode)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint:comPort=" + comPort + Name.strCountry + countryCode);
            int num = open(comPort, countryCode);
            logStatement(Name.open + comPort.ToString() + StringDecoder.Decode("!Įȣ") + countryCode.ToString() + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        private int open(string comPort, string countryCode)
        {
            if (Running)
            {
                return 0;
            }
            return -1;
        }

        public int OpenCover(byte number)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "number" + number);
            int num = 0;
            logStatement(Name.openCover + number + StringDecoder.Decode("-ģȿ̡") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }
        public int ReleaseCassette(byte number)
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "number" + number);
            int num = 0;
            logStatement(Name.releaseCassette + number + StringDecoder.Decode("-ģȿ̡") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }
        public int Status(out int state)
        {
            DateTime now = DateTime.Now;
            int num = 0;
            state = 0;
            logStatement(Name.status + state + StringDecoder.Decode("-ģȿ̡") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Returns -1 when no port name can be found. It builds a fresh payout controller (address
        /// 16, 1000 ms timeout, retry level 3) and negotiates up to ten times. After a successful
        /// negotiation it replaces the polling thread. The result reflects portIsOpen.
        /// </summary>
        private int OpenPayout()
        {
            bProcessPayoutCommands = true;
            if (!ValidateCommPort())
            {
                return -1;
            }
            cmdPayout = new BillValidatorController(this);
            cmdPayout.CommandStructure.ComPort = ValidatorHelpers.ComPortName;
            cmdPayout.CommandStructure.SSPAddress = 16;
            cmdPayout.CommandStructure.Timeout = 1000u;
            cmdPayout.CommandStructure.RetryLevel = 3;
            if (NegotiatePayout(10, 3))
            {
                try
                {
                    if (thrPayoutProcess != null && thrPayoutProcess.IsAlive && !thrPayoutProcess.Join(300))
                    {
                        thrPayoutProcess.Abort();
                    }
                    bProcessPayoutCommands = false;
                    // A foreground thread, so the process does not end while it runs.
                    thrPayoutProcess = new Thread(PayoutProcessThread)
                    {
                        Name = "P" + payoutThreadNumber++,
                        IsBackground = false
                    };
                    thrPayoutProcess.Start();
                }
                catch (Exception ex)
                {
                    WriteLog(-1, "fatal:" + ex.Message);
                }
            }
            if (!portIsOpen)
            {
                return -1;
            }
            return 1;
        }


        /// <summary>
        /// Setting the flag first makes any running DepositProcessThread leave its loop. It returns
        /// 0 whenever a port name is found, whether or not negotiation succeeded, so callers learn
        /// the outcome from Running.
        /// </summary>
        private int OpenValidator()
        {
            bProcessDepositing = true;
            if (!ValidateCommPort())
            {
                return -1;
            }

            cmd = new BillValidator(this);
            cmd.CommandStructure.ComPort = ValidatorHelpers.ComPortName;
            cmd.CommandStructure.SSPAddress = 0;
            cmd.CommandStructure.Timeout = 1000u;
            cmd.CommandStructure.RetryLevel = 3;
            if (NegotiateValidator(10, 3))
            {
                try
                {
                    if (thrCashAcceptanceProcess != null && thrCashAcceptanceProcess.IsAlive && !thrCashAcceptanceProcess.Join(100))
                    {
                        thrCashAcceptanceProcess.Abort();
                    }

                    bProcessDepositing = false;
                    thrCashAcceptanceProcess = new Thread(DepositProcessThread)
                    {
                        Name = "CA" + acceptanceThreadNumber++,
                        IsBackground = false
                    };
                    thrCashAcceptanceProcess.Start();
                }
                catch (Exception ex)
                {
                    WriteLog(-1, "fatal:" + ex.Message);
                }
            }

            return 0;
        }
        /// <summary>
        /// Logs only while neither unit is flagged offline, which keeps repeated reconnect attempts
        /// out of the interface log.
        /// </summary>
        public int ProtocolStart()
        {
            DateTime now = DateTime.Now;
            if (!ValidatorHelpers.CoinUnitOffline && !ValidatorHelpers.NoteUnitOffline)
            {
                WriteLog(10, "wait protocol to stop");
            }
            int num = thread_startPayoutProcess();
            if (!ValidatorHelpers.CoinUnitOffline && !ValidatorHelpers.NoteUnitOffline)
            {
                logStatement(Name.protocolStart + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            }
            return num;
        }

        /// <summary>
        /// Opens the payout unit first and, if that fails, marks it offline and returns -1 without
        /// trying the validator. Units already up are skipped. The final Running check turns a
        /// validator negotiation failure into -1, since OpenValidator returns 0 in that case.
        /// </summary>
        private int thread_startPayoutProcess()
        {
            if (!portIsOpen)
            {
                Thread.Sleep(50);
                if (!ValidatorHelpers.CoinUnitOffline)
                {
                    WriteLog(10, StringDecoder.Decode(""));
                }
                int num = OpenPayout();
                if (num < 0)
                {
                    ValidatorHelpers.CoinUnitOffline = true;
                    return -1;
                }
                ValidatorHelpers.CoinUnitOffline = false;
            }
            if (!running)
            {
                Thread.Sleep(50);
                if (!ValidatorHelpers.NoteUnitOffline)
                {
                    WriteLog(10, StringDecoder.Decode(""));
                }
                int num2 = OpenValidator();
                if (num2 < 0)
                {
                    ValidatorHelpers.NoteUnitOffline = true;
                    return -1;
                }
                ValidatorHelpers.NoteUnitOffline = false;
                // Pause after starting the validator thread, before Running is checked.
                Thread.Sleep(500);
            }
            if (!Running)
            {
                return -1;
            }
            return 1;
        }

        public int ProtocolSelect(string protocolVersion)
        {
            DateTime now = DateTime.Now;
            int num = 0;
            if (!ValidatorHelpers.CoinUnitOffline && !ValidatorHelpers.NoteUnitOffline)
            {
                logStatement(Name.protocolSelect + protocolVersion + StringDecoder.Decode("'ĭȣ̿С") + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            }
            return num;
        }

        public int ProtocolStop()
        {
            DateTime now = DateTime.Now;
            int num = 0;
            logStatement(Name.protocolStop + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }

        /// <summary>
        /// Forwards to the validator's Dispense and returns its code.
        /// </summary>
        public int Idle()
        {
            DateTime now = DateTime.Now;
            WriteLog(10, "EntryPoint");
            int num = cmd.Dispense();
            logStatement(Name.IDLE + num + StringDecoder.Decode("z") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return num;
        }


        /// <summary>
        /// A byte is never negative, so any call enables forwarding to the given logger. logger
        /// must be non-null from then on because logStatement calls it unconditionally. The timing
        /// line below already goes to it.
        /// </summary>
        public void LogCallback(byte logLevel, MitaTiaLogger logger)
        {
            DateTime now = DateTime.Now;
            debug = logLevel;
            this.logger = logger;
            logStatement(Name.logCallback + logLevel + Name.stat + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
        }

        /// <summary>
        /// Installs the event mask and listener before replaying queued events, so the replay obeys
        /// the new flags.
        /// </summary>
        public int RegisterEventHandler(MitaTiaListener listener, int flag)
        {
            DateTime now = DateTime.Now;
            int result = 0;
            flags = new BitArray(BitConverter.GetBytes(flag).ToArray());
            this.listener = listener;
            ProcessEventLoop();
            logStatement(Name.registerEventHandler + flag + StringDecoder.Decode("*Ģɺ") + DateTime.Now.Subtract(now).Milliseconds + StringDecoder.Decode("$Ůɱͼ"));
            return result;
        }

        /// <summary>
        /// Always writes at level 10. It also forwards to the host logger once LogCallback has run.
        /// </summary>
        private void logStatement(string statement)
        {
            WriteLog(10, "InterfaceToString=>" + statement);
            if (debug >= 0)
            {
                logger.handleLog(statement);
            }
        }

        /// <summary>
        /// All event methods share this pattern. Before a handler is registered, events are queued
        /// unless initCalled marks a replay. Afterwards, an event reaches the listener only if its
        /// flag bit is set, and is dropped otherwise.
        /// </summary>
        public void eventDispensingtAmount(int remainingAmount, bool initCalled, int cdm = 0, int rm = 0)
        {
            WriteLog(10, Name.RemainingAmount + remainingAmount);
            if (!handlerRegistered && !initCalled)
            {
                queue.Enqueue(new EventMessage(6, remainingAmount));
            }
            else if (flags[6])
            {
                listener.handleDispensingAmount(remainingAmount, cdm,rm);
                logStatement(Name.InterFace.ToString() + 6 + StringDecoder.Decode("("));
            }
        }

        /// <summary>
        /// Id and flag bit 7. initCalled defaults to false, so ordinary calls are queued until a
        /// handler exists.
        /// </summary>
        public void eventInfo(string infoStr, bool initCalled = false)
        {
            WriteLog(10, Name.Informations + infoStr);
            if (!handlerRegistered && !initCalled)
            {
                queue.Enqueue(new EventMessage(7, infoStr));
            }
            else if (flags[7])
            {
                listener.handleInfo(infoStr);
                logStatement(Name.InterFace.ToString() + 7 + StringDecoder.Decode("("));
            }
        }

        /// <summary>
        /// Id and flag bit 2, used for the running deposited total.
        /// </summary>
        public void eventDepositAmount(int amount, bool initCalled = false)
        {
            WriteLog(10, Name.Amount_1 + amount);
            if (!handlerRegistered && !initCalled)
            {
                queue.Enqueue(new EventMessage(2, amount));
            }
            else if (flags[2])
            {
                listener.handleDepositAmount(amount);
                logStatement(Name.InterFace.ToString() + 2 + StringDecoder.Decode("("));
            }
        }

        /// <summary>
        /// Id and flag bit 1.
        /// </summary>
        public void eventDeviceStatus(int state, bool initCalled = false)
        {
            WriteLog(10, Name.State + state);
            if (!handlerRegistered && !initCalled)
            {
                queue.Enqueue(new EventMessage(1, state));
            }
            else if (flags[1])
            {
                listener.handleDeviceStatus(state);
                logStatement(Name.InterFace.ToString() + 1 + StringDecoder.Decode("("));
            }
        }

        /// <summary>
        /// Beyond flag bit 3, delivery also needs bCashAccepting. Events raised during endDeposit
        /// are dropped, not queued.
        /// </summary>
        public void eventDispenseAmount(int amount, bool initCalled = false)
        {
            WriteLog(10, Name.DispenseAmount + amount);
            if (!handlerRegistered && !initCalled)
            {
                queue.Enqueue(new EventMessage(3, amount));
            }
            else if (flags[3] && bCashAccepting)
            {
                listener.handleDispenseAmount(amount);
                logStatement(Name.InterFace.ToString() + 3 + StringDecoder.Decode("("));
            }
        }

        /// <summary>
        /// Id and flag bit 4.
        /// </summary>
        public void eventInventoryList(string strInventory, bool initCalled = false)
        {
            WriteLog(10, Name.Inventory + strInventory);
            if (!handlerRegistered && !initCalled)
            {
                queue.Enqueue(new EventMessage(4, strInventory));
            }
            else if (flags[4])
            {
                listener.handleInventoryList(strInventory);
                logStatement(Name.InterFace.ToString() + 4 + StringDecoder.Decode("("));
            }
        }

        /// <summary>
        /// Id and flag bit 5.
        /// </summary>
        public void eventUrgentMessage(string message, bool initCalled = false)
        {
            WriteLog(10, Name.Messaging + message);
            if (!handlerRegistered && !initCalled)
            {
                queue.Enqueue(new EventMessage(5, message));
            }
            else if (flags[5])
            {
                listener.handleUrgentMessage(message);
                logStatement(Name.InterFace.ToString() + 5 + StringDecoder.Decode("("));
            }
        }

        /// <summary>
        /// Tests capacity, not length, so an empty builder created with capacity 3, or with the
        /// default capacity of 16, passes. The contents are replaced by the payout unit's country
        /// code. A capacity of 2 or less returns -1.
        /// </summary>
        private int rejectResultNote(StringBuilder strCountry)
        {
            if (strCountry.Capacity > 2)
            {
                strCountry.Remove(0, strCountry.Length);
                strCountry.Append(cmdPayout.CountryCode);
                return 0;
            }
            WriteLog(10, Name.TransactionEmpty);
            return -1;
        }

        /// <summary>
        /// Appends without clearing the builder. It writes payout pairs of key and count joined by
        /// an entry separator, then validator pairs. A section separator comes before the first
        /// validator pair only if that map is non-empty. An exception clears the builder and
        /// returns -1.
        /// </summary>
        private int concatCashBox(StringBuilder strCashBox, bool concatInserted)
        {
            bool flag = true;
            Dictionary<int, int> level;
            Dictionary<int, int> levels;
            if (concatInserted)
            {
                level = cmdPayout.m_Inserted;
                levels = cmd.m_Inserted;
            }
            else
            {
                level = cmdPayout.m_Dispensed;
                levels = cmd.m_Dispensed;
            }
            KeyValuePair<int, int> keyValuePair;
            KeyValuePair<int, int> keyValuePair2;
            try
            {
                using (Dictionary<int, int>.Enumerator enumerator = level.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        keyValuePair = enumerator.Current;
                        if (flag)
                        {
                            flag = false;
                        }
                        else
                        {
                            strCashBox.Append(StringDecoder.Decode("-"));
                        }
                        strCashBox.Append(keyValuePair.Key + StringDecoder.Decode(";") + keyValuePair.Value);
                    }
                }
                flag = true;
                using (Dictionary<int, int>.Enumerator enumerator2 = levels.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        keyValuePair2 = enumerator2.Current;
                        if (flag)
                        {
                            flag = false;
                            strCashBox.Append(StringDecoder.Decode(":"));
                        }
                        else
                        {
                            strCashBox.Append(StringDecoder.Decode("-"));
                        }
                        strCashBox.Append(keyValuePair2.Key + StringDecoder.Decode(";") + keyValuePair2.Value);
                    }
                }
            }
            catch (Exception)
            {
                strCashBox.Clear();
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Clears the builder first and skips null lists. Zero-count entries are left out unless
        /// concatInserted is set. The cent flag affects only the first list. An exception returns
        /// -1 with whatever was appended so far.
        /// </summary>
        private int concatCashBox(StringBuilder strCashBox, List<Bill> insert, List<Bill> dump, bool concatInserted, bool cent)
        {
            bool flag = true;
            int stored;
            Bill bill;
             try
            {
                strCashBox.Clear();
                if (insert != null)
                {
                    using (List<Bill>.Enumerator enumerator = insert.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            bill = enumerator.Current;
                            if (bill.Count == 0 && !concatInserted)
                            {
                                continue;
                            }
                            if (flag)
                            {
                                flag = false;
                            }
                            else
                            {
                                strCashBox.Append(StringDecoder.Decode("-"));
                            }
                            if (cent)
                            {
                                // Reports units above the reserve, floored at zero: count 12 with
                                // reserve 5 gives 7, and count 3 gives 0.
                                int num = bill.Count - ValidatorHelpers.CoinReserve;
                                if (num > 0)
                                {
                                    stored = bill.Count - ValidatorHelpers.CoinReserve;
                                }
                                else
                                {
                                    stored = 0;
                                }
                                strCashBox.Append(bill.Value + StringDecoder.Decode(";") + stored);
                            }
                            else
                            {
                                strCashBox.Append(bill.Value + StringDecoder.Decode(";") + bill.Count);
                            }
                        }
                    }
                }
                flag = true;
                if (dump != null)
                {
                    using (List<Bill>.Enumerator enumerator2 = dump.GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            Bill bill2 = enumerator2.Current;
                            if (bill2.Count == 0 && !concatInserted)
                            {
                                continue;
                            }
                            if (flag)
                            {
                                flag = false;
                                strCashBox.Append(StringDecoder.Decode(":"));
                            }
                            else
                            {
                                strCashBox.Append(StringDecoder.Decode("-"));
                            }
                            // The second list always reports raw counts, whatever the cent flag
                            // says.
                            strCashBox.Append(bill2.Value + StringDecoder.Decode(";") + bill2.Count);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Fresh dictionaries give each deposit an empty inserted record for concatCashBox to
        /// report.
        /// </summary>
        private void ClearInsertedList()
        {
            cmdPayout.m_Inserted = new Dictionary<int, int>();
            cmd.m_Inserted = new Dictionary<int, int>();
        }

        /// <summary>
        /// Resets both dispensed maps read by concatCashBox when concatInserted is false.
        /// </summary>
        private void ClearDumpedList()
        {
            cmdPayout.m_Dispensed = new Dictionary<int, int>();
            cmd.m_Dispensed = new Dictionary<int, int>();
        }

        /// <summary>
        /// Refreshes payout levels and then stores Bill.Clone copies as the pre-transaction
        /// snapshot.
        /// </summary>
        private void NoteAcceptanceList()
        {
            cmdPayout.UpdateLevels();
            cmdPayout.PreTransaction = new List<Bill>();
            cmdPayout.UnitDataList.ForEach(delegate (Bill p)
            {
                cmdPayout.PreTransaction.Add((Bill)p.Clone());
            });
        }


        /// <summary>
        /// Refreshes validator channels and rebuilds Transaction with one zero-count entry per
        /// channel.
        /// </summary>
        private void PreResultProcess()
        {
            cmd.UpdateChannelValues();
            cmd.Transaction.Clear();
            cmd.UnitDataList.ForEach(delegate (Bill p)
            {
                cmd.Transaction.Add(new Bill(p.Value, p.Channel, p.Currency, 0, true));
            });
        }

        /// <summary>
        /// Combines both snapshots: payout levels copied by clone and a zero-count validator entry
        /// per channel, both taken after refreshing.
        /// </summary>
        private void BeginDepositProcess()
        {
            cmdPayout.UpdateLevels();
            cmd.UpdateChannelValues();
            cmdPayout.PreTransaction = new List<Bill>();
            cmdPayout.UnitDataList.ForEach(delegate (Bill p)
            {
                cmdPayout.PreTransaction.Add((Bill)p.Clone());
            });
            cmd.Transaction.Clear();
            cmd.UnitDataList.ForEach(delegate (Bill p)
            {
                cmd.Transaction.Add(new Bill(p.Value, p.Channel, p.Currency, 0, true));
            });
        }

        /// <summary>
        /// Raises the deposit event with both devices' combined total. It is queued if no handler
        /// is registered yet.
        /// </summary>
        public void sendHandleDepositAmount()
        {
            eventDepositAmount(totalAdded);
        }

        public void sendHandleInfo(string infoStr)
        {
            eventInfo(infoStr);
        }

        /// <summary>
        /// Sends an info event only when both units are up. DepositProcessThread calls it after a
        /// successful validator renegotiation.
        /// </summary>
        private void ScreenFull()
        {
            if (Running)
            {
                string infoStr = StringDecoder.Decode("");
                sendHandleInfo(infoStr);
            }
        }

        /// <summary>
        /// string.Compare without options is culture-sensitive and case-sensitive. The code must
        /// equal both devices' codes.
        /// </summary>
        private bool checkCountryCode(string inputCountryCode)
        {
            if (string.Compare(inputCountryCode, cmdPayout.CountryCode) == 0 && string.Compare(inputCountryCode, cmd.CountryCode) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delegates to RotateLogsHourly.
        /// </summary>
        private void UpdateLogTimestamp()
        {
            RotateLogsHourly();
        }

        /// <summary>
        /// Entries marked Stacked are skipped. Every other entry has its denomination set with
        /// false.
        /// </summary>
        private void RoutePayoutDenomination(Bill p)
        {
            if (!p.Stacked)
            {
                cmdPayout.SetDenomination(p.Value, p.Currency, false);
            }
        }

        /// <summary>
        /// Unlike the payout routing, every validator entry gets its denomination set.
        /// </summary>
        private void RouteValidatorDenomination(Bill p)
        {
            cmd.SetDenomination(p.Value, p.Currency, false);
        }
    }
}

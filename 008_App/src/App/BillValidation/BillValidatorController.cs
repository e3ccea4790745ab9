/*
 * Drives a bill validator through the ITLlib SSP classes. Each device method builds a small byte
 * array whose first byte is the command code and passes it with its length to SendCommand. A null
 * result is logged as a failure, as is a reply that fails CheckResponseStatus, and each outcome
 * gets a log entry. The constructor prepares the command structures, a shared SSPComms instance
 * and a shared working directory, then resets the counters and lists. Units holds the bill table
 * that FindUnitValue searches by channel and ProcessUnitDataList walks after a successful request,
 * while the properties are plain accessors over the private fields with no checks.
 */
using ITLlib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using com.SydaRo.Lib;
namespace App.BillValidation
{
internal partial class BillValidatorController
{
private SSP_COMMAND sspCommand;

private SSP_KEYS sspKeys;

private SSP_FULL_KEY sspFullKey;

private SSP_COMMAND_INFO CommandInfo;

private byte[] LastResponseData = new byte[255];

private byte[] SentCommandData = new byte[255];

private bool isInitialised;

private int Sequence;

private int errorCount;

private int ResponseLength;

private byte LastCommandLength;

/// <summary>
/// Nine-bit channel masks, all bits clear at construction.
/// </summary>
private BitArray channelEnabledBits = new BitArray(9, false);

private BitArray channelInhibitBits = new BitArray(9, false);

private int sequenceNumber;

private int MaxChannel;

private bool coinMechActive;

private bool validatorEnabled;

private string countryIso;

private int totalAmount;

private char unitTypeCode;

private byte[] channelBuffer;

private List<Bill> Units;

private List<Bill> preTransactionUnits;

private Dictionary<int, int> insertedCounts;

private Dictionary<int, int> dispensedCounts;

private bool isPolling;

private bool dispenseFlag;

private bool isCashing;

private bool isStacking;

private bool isEscrowed;

private bool timedOut;

private DateTime lastActivityTime = DateTime.Now;

private bool isFraudDetected;

private bool isReadyToPoll;

private int fraudState;

private int calibrationState;

private string logFileName = StringDecoder.Decode("");

private MitaTia mitaTia;

/// <summary>
/// Static, so the delegate built on first use in ProcessUnitDataList is shared by every instance.
/// </summary>
private static Action<Bill> forEachUnitAction;

private static Comparison<Bill> sortByValue;

private static Comparison<Bill> ValueComparison;

private static Comparison<Bill> SortedComparison;
internal bool Timeout
{
get
{
return timedOut;
}
set
{
timedOut = value;
}
}
public int StateCalibrationError
{
get
{
return calibrationState;
}
set
{
calibrationState = value;
}
}
internal int StateFraud
{
get
{
return fraudState;
}
set
{
fraudState = value;
}
}
internal bool Dispensed
{
get
{
return dispenseFlag;
}
set
{
dispenseFlag = value;
}
}
internal bool CoinMechEnabled
{
get
{
return coinMechActive;
}
set
{
coinMechActive = value;
}
}
/// <summary>
/// The setter swaps the whole dictionary, so anyone holding the old reference keeps seeing the old
/// counts.
/// </summary>
internal Dictionary<int, int> m_Inserted
{
get
{
return insertedCounts;
}
set
{
insertedCounts = value;
}
}
internal Dictionary<int, int> m_Dispensed
{
get
{
return dispensedCounts;
}
set
{
dispensedCounts = value;
}
}
internal int TotalAdded
{
get
{
return totalAmount;
}
set
{
totalAmount = value;
}
}
internal string CountryCode
{
get
{
return countryIso;
}
}
internal SSP_COMMAND CommandStructure
{
get
{
return sspCommand;
}
set
{
sspCommand = value;
}
}
internal char UnitType
{
get
{
return unitTypeCode;
}
}
/// <summary>
/// Returns the live list rather than a copy, so changes made by callers also affect FindUnitValue.
/// </summary>
internal List<Bill> UnitDataList
{
get
{
return Units;
}
}
internal List<Bill> PreTransaction
{
get
{
return preTransactionUnits;
}
set
{
preTransactionUnits = value;
}
}
internal BillValidatorController(MitaTia owner)
{
mitaTia = owner;
sspCommand = new SSP_COMMAND();
sspKeys = new SSP_KEYS();
sspFullKey = new SSP_FULL_KEY();
CommandInfo = new SSP_COMMAND_INFO();
// The SSPComms object lives in ValidatorHelpers, so it is created once and reused by every later
// controller.
if (ValidatorHelpers.Validator == null)
{
ValidatorHelpers.Validator = new SSPComms();
}
// The working directory is resolved only while it is still empty, so the first controller fixes it
// for the process. It uses the registry value when there is one and otherwise the current
// directory, each with a fixed suffix appended.
if (ValidatorHelpers.WorkingDirectory.Length == 0)
{
string registryValue = ValidatorHelpers.ReadRegistryString(StringDecoder.Decode(""));
string basePath = registryValue;
if (basePath.Length == 0)
{
string currentPath = Directory.GetCurrentDirectory() + StringDecoder.Decode("");
ValidatorHelpers.WorkingDirectory = currentPath;
}
else
{
ValidatorHelpers.WorkingDirectory = registryValue + StringDecoder.Decode("");
}
// The folder is created before ProcessLogFolder runs, so the log folder can be handled even on a
// first start.
if (!Directory.Exists(ValidatorHelpers.WorkingDirectory))
{
Directory.CreateDirectory(ValidatorHelpers.WorkingDirectory);
}
LogFileManager.ProcessLogFolder(ValidatorHelpers.WorkingDirectory);
}
// Starting state: no channels known, validator disabled, empty bill table and zeroed totals.
MaxChannel = 0;
sequenceNumber = 0;
validatorEnabled = false;
coinMechActive = false;
countryIso = StringDecoder.Decode("");
Units = new List<Bill>();
preTransactionUnits = new List<Bill>();
channelBuffer = new byte[10];
insertedCounts = new Dictionary<int, int>();
dispensedCounts = new Dictionary<int, int>();
isInitialised = false;
totalAmount = 0;
isCashing = false;
isStacking = false;
isEscrowed = false;
// Logs the file version of the running assembly, read from its file on disk.
Assembly assembly = Assembly.GetExecutingAssembly();
FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + versionInfo.FileVersion + StringDecoder.Decode(""));
}
/// <summary>
/// Returns the Value of the first Bill in Units whose Channel matches, or -1 when the channel is
/// zero or negative, above MaxChannel, or not in the list. While MaxChannel stays 0, as the
/// constructor leaves it, every lookup returns -1.
/// </summary>
private int FindUnitValue(int channel)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] {
StringDecoder.Decode("") + channel
});
if (channel <= 0)
{
return -1;
}
if (channel > MaxChannel)
{
return -1;
}
foreach (Bill current in Units)
{
if (current.Channel != channel)
{
continue;
}
return current.Value;
}
return -1;
}
private bool ReadSerialNumber()
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] {
StringDecoder.Decode("")
});
byte[] command = new byte[1];
command[0] = 17;
// A null result means no reply at all, which is kept apart from a reply that CheckResponseStatus
// rejects.
SSP_COMMAND response = SendCommand(command, 1, null);
if (response == null)
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return false;
}
if (!CheckResponseStatus(response))
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return false;
}
// The reply data is not read here; true only means the status check passed.
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return true;
}
internal bool EnableDevice()
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] {
StringDecoder.Decode("")
});
byte[] command = new byte[1];
command[0] = 10;
SSP_COMMAND response = SendCommand(command, 1, null);
if (response == null)
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return false;
}
if (!CheckResponseStatus(response))
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return false;
}
com.SydaRo.Lib.MitaTia.WriteLog(5, new string[]
{
StringDecoder.Decode("")
});
return true;
}
/// <summary>
/// The channel byte is sent as given, and failures are only logged, so callers cannot tell whether
/// the inhibit took effect.
/// </summary>
private void SetInhibit(byte channels)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] {
StringDecoder.Decode("") + channels
});
byte[] command = new byte[2];
command[0] = 90;
command[1] = channels;
SSP_COMMAND response = SendCommand(command, 2, null);
if (response == null)
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return;
}
if (!CheckResponseStatus(response))
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
}
}
internal void SetChannelEnable(byte channels)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] {
StringDecoder.Decode("") + channels
});
byte[] command = new byte[3];
command[0] = 80;
command[1] = channels;
// The third byte is always zero, so only the channels in the second byte vary between calls.
command[2] = 0;
SSP_COMMAND response = SendCommand(command, 3, null);
if (response == null)
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return;
}
if (!CheckResponseStatus(response))
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
}
}
internal void ReadEnabledChannels()
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] {
StringDecoder.Decode("")
});
byte[] command = new byte[1];
command[0] = 81;
SSP_COMMAND response = SendCommand(command, 1, null);
if (response == null)
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return;
}
if (!CheckResponseStatus(response))
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return;
}
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
// Byte 1 of the reply is read as a bit field, and bits 1, 2, 4 and 8 each choose between two log
// entries. For example, a value of 5 takes the set branch for 1 and 4 and the clear branch for 2
// and 8.
if ((response.ResponseData[1] & 1) == 1)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
else
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
if ((response.ResponseData[1] & 2) == 2)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
else
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
if ((response.ResponseData[1] & 4) == 4)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
else
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
if ((response.ResponseData[1] & 8) == 8)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
else
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
// Bit 32 decides the last entry, and bit 16 and the bits above 32 are not examined.
if ((response.ResponseData[1] & 32) != 32)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
return;
}
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
}
internal void ProcessUnitDataList()
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] {
StringDecoder.Decode("")
});
byte[] command = new byte[1];
command[0] = 63;
SSP_COMMAND response = SendCommand(command, 1, null);
if (response == null)
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return;
}
if (!CheckResponseStatus(response))
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return;
}
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("")
});
// ClearQuantity is applied to every Bill only after the status check passes, so a failed request
// leaves quantities untouched.
if (forEachUnitAction == null)
{
forEachUnitAction = new Action<Bill>(ClearQuantity);
}
Units.ForEach(forEachUnitAction);
}
internal bool SetDenomination(int value, char[] currency, bool route)
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("") + DeviceHelpers.FormatAmount(value) + StringDecoder.Decode("") + new string(currency) + ((!route) ? StringDecoder.Decode("") : StringDecoder.Decode(""))
});
// The frame is nine bytes: command code, route flag as 1 or 0, the value in four bytes, then three
// currency characters.
byte[] command = new byte[9];
command[0] = 59;
if (route)
{
command[1] = 1;
}
else
{
command[1] = 0;
}
// BitConverter uses the machine's byte order; on a little-endian host a value of 500 becomes F4 01
// 00 00, lowest byte first.
byte[] bytes = BitConverter.GetBytes(value);
command[2] = bytes[0];
command[3] = bytes[1];
command[4] = bytes[2];
command[5] = bytes[3];
// The currency array needs at least three elements or this throws IndexOutOfRangeException, and
// characters above 255 lose their high bits in the byte cast.
command[6] = (byte)currency[0];
command[7] = (byte)currency[1];
command[8] = (byte)currency[2];
SSP_COMMAND response = SendCommand(command, 9, null);
if (response == null)
{
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("")
});
return false;
}
// Returns true only when a reply arrived and passed the status check; both failure paths return
// false after logging.
if (CheckResponseStatus(response))
{
com.SydaRo.Lib.MitaTia.WriteLog(10, new string[]
{
StringDecoder.Decode("") + DeviceHelpers.FormatAmount(value) + StringDecoder.Decode("") + new string(currency) + StringDecoder.Decode("") + ((!route) ? StringDecoder.Decode("") : StringDecoder.Decode(""))
});
return true;
}
com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[]
{
StringDecoder.Decode("") + DeviceHelpers.FormatAmount(value) + StringDecoder.Decode("") + new string(currency) + StringDecoder.Decode("") + ((!route) ? StringDecoder.Decode("") : StringDecoder.Decode(""))
});
return false;
}
}
}

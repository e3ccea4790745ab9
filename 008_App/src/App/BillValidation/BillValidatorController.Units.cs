/*
 * Sends commands to the bill validator under a shared port lock and reads the controller's
 * per-channel unit list. SendCommand takes ValidatorHelpers.PortLock, copies the request into the
 * shared sspCommand buffer and retries one specific two-byte reply. For commands starting with
 * 0x07 it folds repeated identical replies into a counted run, kept in Sequence, SentCommandData,
 * LastResponseData and ResponseLength and written to the log only when the run ends or grows long.
 * The lookup and report methods search Units by channel or by value. AppendReport,
 * GetUnitDifferences and GetTotalValue call UpdateLevels first, so counts are refreshed before
 * they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ITLlib;
using com.SydaRo.Lib;

namespace App.BillValidation
{
    internal partial class BillValidatorController
    {
        #region LOG

        /// <summary>
        /// Builds the log line from the working directory, the prefix and a 12-hour timestamp
        /// ("hh", so 13:05 prints as 01:05), then passes value as the single argument to
        /// LogFileManager.
        /// </summary>
        private void WriteLog(string prefix, string value)
        {
            string message = ValidatorHelpers.WorkingDirectory + StringDecoder.Decode("") + prefix + DateTime.Now.ToString("[hh:mm:ss.FFF]") + StringDecoder.Decode("");

            LogFileManager.WriteLog(message, new string[] { value });
        }

        /// <summary>
        /// Returns null when the send call fails; otherwise returns a copy of the device's reply.
        /// When fixedCmd is given it replaces the request, but the log lines still print cmd and
        /// cmdLenght.
        /// </summary>
        private SSP_COMMAND SendCommand(byte[] cmd, int cmdLenght, SSP_COMMAND fixedCmd = null)
        {
            SSP_COMMAND retStruct = new SSP_COMMAND();
            bool isVerbose = true;
            bool isOK = false;
            int attempts = 0;

            // isOK is set only after a full exchange, so the outer loop repeats only while the
            // port lock cannot be taken.
            while (isOK == false)
            {
                // Polls with TryEnter and sleeps 20 ms between tries rather than blocking, so this
                // can wait indefinitely while another thread holds the port.
                if (Monitor.TryEnter(ValidatorHelpers.PortLock) == false)
                {
                    Thread.Sleep(20);
                    continue;
                }

                if (fixedCmd == null)
                {
                    cmd.CopyTo(sspCommand.CommandData, 0);
                    sspCommand.CommandDataLength = (byte)cmdLenght;
                }
                else
                {
                    // This stores the caller's object in the sspCommand field, so the writes below
                    // and the send call act on fixedCmd itself.
                    sspCommand = fixedCmd;
                }

                // Commands starting with 0x07 are not logged before sending, and their replies go
                // through the repeat-counting branch further down.
                if (sspCommand.CommandData[0] == 0x07)
                {
                    isVerbose = false;
                }
                else
                {
                    // Before logging any other command, any pending run of repeated replies is
                    // flushed to the log with its count, so the log stays in order.
                    if (Sequence > 0)
                    {
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(SentCommandData, 0, LastCommandLength) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(LastResponseData, 0, ResponseLength) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        Sequence = 0;
                    }

                    WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(sspCommand.CommandData, 0, sspCommand.CommandDataLength));
                }

                // Retries restore the request bytes and length from these copies.
                sspCommand.CommandData.CopyTo(SentCommandData, 0);
                LastCommandLength = sspCommand.CommandDataLength;

                while (true)
                {
                    attempts++;

                    if (attempts > 1)
                    {
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + attempts + StringDecoder.Decode("") + BitConverter.ToString(cmd, 0, cmdLenght));
                        SentCommandData.CopyTo(sspCommand.CommandData, 0);
                        sspCommand.CommandDataLength = LastCommandLength;
                        retStruct = new SSP_COMMAND();
                    }

                    // A failed send is not retried. It is logged unless CoinUnitOffline is set,
                    // then the lock is released before returning null.
                    if (ValidatorHelpers.Validator.SSPSendCommand(sspCommand, CommandInfo) == false)
                    {
                        if (ValidatorHelpers.CoinUnitOffline == false)
                        {
                            if (isVerbose == false)
                            {
                                WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(cmd, 0, cmdLenght));
                            }

                            WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + sspCommand.ResponseStatus.ToString());
                        }

                        Monitor.Exit(ValidatorHelpers.PortLock);
                        return null;
                    }

                    ValidatorHelpers.CopyCommand(sspCommand, ref retStruct);

                    // A two-byte reply of 245,3 triggers a resend while attempts is below 5, so
                    // there are at most five sends. Attempts 1 to 4 continue, and the fifth such
                    // reply is returned as is.
                    if (attempts < 5 && retStruct.ResponseDataLength == 2 && retStruct.ResponseData[0] == 245 && retStruct.ResponseData[1] == 3)
                    {
                        continue;
                    }

                    break;
                }

                // Verbose replies are logged directly. Setting ResponseLength to 0 stops a later
                // non-verbose reply of nonzero length from matching the stored baseline.
                if (isVerbose)
                {
                    WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(retStruct.ResponseData, 0, retStruct.ResponseDataLength));
                    ResponseLength = 0;
                }
                else if (retStruct.ResponseData.SequenceEqual(LastResponseData) && retStruct.ResponseDataLength == ResponseLength)
                {
                    // An identical repeat only increments Sequence. The run is logged and reset
                    // once the count passes 9999, or passes 149 when the reply starts with 240 and
                    // is longer than one byte. For example, after 150 repeats the next such 240
                    // reply is logged.
                    if (Sequence > 9999)
                    {
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(cmd, 0, (byte)cmdLenght) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(retStruct.ResponseData, 0, retStruct.ResponseDataLength) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        Sequence = 0;
                    }
                    else if (Sequence > 149 && retStruct.ResponseData[0] == 240 && retStruct.ResponseDataLength != 1)
                    {
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(cmd, 0, (byte)cmdLenght) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(retStruct.ResponseData, 0, retStruct.ResponseDataLength) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        Sequence = 0;
                    }
                    else
                    {
                        Sequence++;
                    }
                }
                else
                {
                    // A new reply flushes any pending run. It then becomes the comparison baseline
                    // and is logged with its command.
                    if (Sequence > 0)
                    {
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(SentCommandData, 0, LastCommandLength) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(LastResponseData, 0, ResponseLength) + StringDecoder.Decode("") + Sequence + StringDecoder.Decode(""));
                        Sequence = 0;
                    }

                    Sequence = 0;
                    // Copies a fixed 255 bytes, so both arrays must hold at least 255 elements.
                    Array.Copy(retStruct.ResponseData, LastResponseData, 255);
                    ResponseLength = retStruct.ResponseDataLength;

                    WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(cmd, 0, (byte)cmdLenght));
                    WriteLog(StringDecoder.Decode(""), StringDecoder.Decode("") + BitConverter.ToString(retStruct.ResponseData, 0, retStruct.ResponseDataLength));
                }

                // The lock is released only here or on the failure return, and each path takes it
                // exactly once.
                Monitor.Exit(ValidatorHelpers.PortLock);
                isOK = true;
            }

            return retStruct;
        }
        #endregion

        /// <summary>
        /// Returns the currency characters of the first unit whose Channel equals value. It returns
        /// null for values outside 1..MaxChannel or when no unit matches.
        /// </summary>
        private char[] GetUnitData(int value)
        {
            MitaTia.WriteLog(10, new string[] { ": DispenseValueHopperGetCurrency()=>" + value });

            if (value <= 0 || value > MaxChannel)
            {
                return null;
            }

            foreach (Bill chn in Units)
            {
                if (chn.Channel == value)
                {
                    return chn.Currency;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as GetUnitData, but returns Count, with -1 meaning out of range or not
        /// found.
        /// </summary>
        private int GetUnitQuantity(int value)
        {
            MitaTia.WriteLog(10, new string[] { ": DispenseValueHopperGetLevel()=>" + value });

            if (value <= 0 || value > MaxChannel)
            {
                return -1;
            }

            foreach (Bill chn in Units)
            {
                if (chn.Channel == value)
                {
                    return chn.Count;
                }
            }
            return -1;
        }

        /// <summary>
        /// The ForEach delegate is a method on reportState, so the report text builds up in that
        /// instance across every unit.
        /// </summary>
        private string DescribeUnits()
        {
            InventoryReportState reportState = new InventoryReportState();
            MitaTia.WriteLog(10, new string[] { ": GetHopperCurrency()" });

            reportState.Report = "";

            Units.ForEach(reportState.AppendUnitSummary);

            return reportState.Report;
        }

        private sealed class InventoryReportState
        {
            public string Report;

            public void AppendUnitSummary(Bill chn)
            {
                // Reads the first three Currency characters, so each unit's Currency needs at
                // least three. The last field is Count*Value/100 as a float; for example, count 3
                // and value 500 give 15.
                Report = Report + DeviceHelpers.FormatAmount(chn.Value) + StringDecoder.Decode("") + chn.Currency[0] + chn.Currency[1] + chn.Currency[2];
                Report = Report + StringDecoder.Decode("") + chn.Count + StringDecoder.Decode("") + (chn.Count * chn.Value / 100f).ToString();
                Report = Report + StringDecoder.Decode("") + chn.Currency[0] + chn.Currency[1] + chn.Currency[2] + StringDecoder.Decode("");
            }
        }

        /// <summary>
        /// Returns the channel of the first unit whose Value matches, or -1. With duplicate values
        /// the winner depends on list order, which GetUnitDifferences changes by sorting Units.
        /// </summary>
        private int FindChannelByValue(int value)
        {
            MitaTia.WriteLog(10, new string[] { ": GetHopperCoinSpace()=>" + value });

            foreach (Bill chn in Units)
            {
                if (chn.Value == value)
                {
                    return chn.Channel;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns true only when the first reply byte is 240. Otherwise it logs a general line,
        /// then a line for the specific code, and returns false. The 245 case also reads the second
        /// byte, and codes 247, 249 and any unlisted code share the default message.
        /// </summary>
        private bool CheckResponseStatus(SSP_COMMAND command)
        {
            if (command.ResponseData[0] == 240)
            {
                return true;
            }

            MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });

            switch (command.ResponseData[0])
            {
                case 245:
                    if (command.ResponseData[1] == 3)
                    {
                        MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    }
                    else
                    {
                        MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + BitConverter.ToString(command.ResponseData, 1, 1) + StringDecoder.Decode("") });
                    }
                    return false;
                case 248:
                    MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    return false;
                case 250:
                    MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    return false;
                case 244:
                    MitaTia.WriteLog(-1, new string[] { "Command Not OK" });
                    return false;
                case 246:
                    MitaTia.WriteLog(-1, new string[] { "Packet Error" });
                    return false;
                case 242:
                    MitaTia.WriteLog(-1, new string[] { "General Failure" });
                    return false;
                case 243:
                    MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    return false;
                case 247:
                case 249:
                default:
                    MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    return false;
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 if an exception occurs while appending. Text appended before
        /// the exception stays in the builder. Only units with a positive Count are listed.
        /// </summary>
        internal int AppendReport(StringBuilder inventory)
        {
            MitaTia.WriteLog(10, new string[] { ": InventoryInfo()" });
            int ret = 0;
            UpdateLevels();
            try
            {
                inventory.Append(StringDecoder.Decode(""));
                inventory.Append(StringDecoder.Decode(""));

                Units.ForEach(delegate (Bill chn)
                {
                    if (chn.Count > 0)
                    {
                        inventory.Append(StringDecoder.Decode("") + chn.Value + StringDecoder.Decode("") + chn.Count);
                    }
                });
            }
            catch (Exception ex)
            {
                MitaTia.WriteLog(10, new string[] { ": " + ex });
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// When the key is missing, TryGetValue sets c to 0, overriding the -1, so the first call
        /// stores 1 and each later call adds one.
        /// </summary>
        private void CountInserted(int coinPos)
        {
            int c = -1;
            insertedCounts.TryGetValue(coinPos, out c);
            insertedCounts[coinPos] = ++c;
        }

        private void CountDispensed(int DispenseChannelNo)
        {
            int c = -1;
            dispensedCounts.TryGetValue(DispenseChannelNo, out c);
            dispensedCounts[DispenseChannelNo] = ++c;
        }

        /// <summary>
        /// Sorts Units and preTransactionUnits by Value and pairs them by index for
        /// preTransactionUnits.Count entries. Units must therefore hold at least that many
        /// elements, or ElementAt throws. The comparison delegates are created once and cached.
        /// </summary>
        internal List<Bill> GetUnitDifferences()
        {
            MitaTia.WriteLog(10, new string[] { ": SynchronizeDeviceList()" });
            UpdateLevels();

            if (ValueComparison == null)
            {
                ValueComparison = new Comparison<Bill>(CompareByValueFirst);
            }
            Units.Sort(ValueComparison);

            if (SortedComparison == null)
            {
                SortedComparison = new Comparison<Bill>(CompareByValueSecond);
            }
            preTransactionUnits.Sort(SortedComparison);

            List<Bill> updatedDevices = new List<Bill>();

            int n = preTransactionUnits.Count;
            for (int i = 0; i < n; ++i)
            {
                Bill unit = Units.ElementAt(i);
                Bill unitAfter = preTransactionUnits.ElementAt(i);

                // Replaces Count with the absolute difference, so a unit that went from 10 to 7
                // reports 3 and the direction of change is lost.
                unit.Count = Math.Abs(unit.Count - unitAfter.Count);

                updatedDevices.Add(unit);
            }

            return updatedDevices;
        }

        internal int GetTotalValue()
        {
            MitaTia.WriteLog(10, new string[] { ": GetCoinBalance()" });

            int Total = 0;
            UpdateLevels();

            // Sums over UnitDataList rather than Units. The int arithmetic is unchecked, so a very
            // large total wraps instead of throwing.
            UnitDataList.ForEach(delegate (Bill a) { Total += (int)a.Count * a.Value; });

            return Total;
        }

        private static void ClearQuantity(Bill a)
        {
            a.Count = 0;
        }

        /// <summary>
        /// All three comparers order ascending by Value. List.Sort is unstable, so units with equal
        /// values may end up in any relative order.
        /// </summary>
        private static int CompareByValue(Bill a, Bill b)
        {
            return a.Value.CompareTo(b.Value);
        }

        private static int CompareByValueFirst(Bill a, Bill b)
        {
            return a.Value.CompareTo(b.Value);
        }

        private static int CompareByValueSecond(Bill a, Bill b)
        {
            return a.Value.CompareTo(b.Value);
        }
    }
}

/*
 * Sends one poll request to the bill validator through ITLlib's SSP command wrapper, walks the
 * event codes in the reply and turns each into log entries, state-flag changes, device restarts or
 * notifications through sendHandleInfo. Byte 0 of the reply is a status byte, and events start at
 * byte 1. Each event is a one-byte code, optionally followed by a count byte and fixed-size
 * entries. The parse loop shares fields with the rest of the controller: totalAmount, the fraud
 * and calibration counters, and flags such as isCashing, isStacking and isEscrowed, all of which
 * persist between polls. After parsing, two BitArrays are compared so that notifications for
 * channels 2 and 7 fire only when a flag changes from one poll to the next.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using ITLlib;
namespace App.BillValidation
{
    internal partial class BillValidatorController
    {
        #region

        /// <summary>
        /// Returns false when SendCommand yields no reply or the status byte is 0xFA, and true in
        /// every other case, including when the reply carries unknown event codes. It is meant to
        /// be called repeatedly, because several branches depend on what earlier polls left in the
        /// fields.
        /// </summary>
        internal bool ProcessPollResponse()
        {
            ITLlib.SSP_COMMAND cmd;
            // A one-byte request holding 0x07; SendCommand is given length 1 and null as its third
            // argument.
            byte[] pollCommand = new byte[1];
            pollCommand[0] = 0x07;
            cmd = SendCommand(pollCommand, 1, null);
            // A missing reply is logged only while ValidatorHelpers.CoinUnitOffline is false, so
            // an offline unit does not fill the log on every poll.
            if (cmd == null)
            {
                if (!ValidatorHelpers.CoinUnitOffline)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                }
                return false;
            }
            // The status byte is checked before any event parsing, so a 0xFA reply leaves every
            // state field untouched.
            if (cmd.ResponseData[0] == 0xFA)
            {
                com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return false;
            }

            // The reply is copied into a fixed 256-byte buffer, and all parsing below indexes this
            // copy. Because responseLength is a byte, the loop index never passes 254, which keeps
            // buffer[i + 1] inside the buffer.
            byte[] buffer = new byte[256];
            byte responseLength = cmd.ResponseDataLength;
            cmd.ResponseData.CopyTo(buffer, 0);
            int t = 0;
            // coinCurrency is declared once for the whole reply. Most cases reset it before
            // appending three characters, so it carries a value from one event to the next only
            // where a case does not reset it.
            string coinCurrency = "";
            int j;
            int paidValue;
            int requestedValue;

            byte i;
            // Parsing starts at 1 because byte 0 is the status byte already tested above.
            i = 1;
            while (i < responseLength)
            {
                switch (buffer[i])
                {
                    // Marks a fraud as detected and clears escrow. If a fraud or calibration run
                    // is still being counted, it ends that run with a notification and resets the
                    // counter, so the next 0xE6 or 0x83 is again treated as a first occurrence.
                    case 0xF1:
                        isFraudDetected = true;
                        isEscrowed = false;
                        if (fraudState > 0)
                        {
                            fraudState = 0;
                            mitaTia.sendHandleInfo(StringDecoder.Decode(""));
                        }
                        if (calibrationState > 0)
                        {
                            calibrationState = 0;
                            mitaTia.sendHandleInfo("P" + (short)12 + "A" + DeviceHelpers.CoinUnitId + StringDecoder.Decode(""));
                        }
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        // Re-enabling depends on validatorEnabled, so a validator that the
                        // application switched off stays off.
                        if (validatorEnabled)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                            EnableValidator();
                        }
                        break;

                    // Always restarts the device through EnableDevice, and also calls
                    // EnableValidator when validatorEnabled is set.
                    case 0xE8:
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                        EnableDevice();
                        if (validatorEnabled)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                            EnableValidator();
                        }
                        break;

                    case 0xE6:
                        // fraudState counts consecutive 0xE6 events. Only the first one logs and
                        // notifies. The counter wraps to 1 after passing 9999, and that wrap is
                        // logged with the count; for example, at 10000 the next event logs 10000
                        // and resets the counter to 1. Only an 0xF1 event sets it back to zero.
                        if (fraudState == 0)
                        {
                            mitaTia.sendHandleInfo(StringDecoder.Decode(""));
                            com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                            fraudState++;
                        }
                        else if (fraudState > 9999)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + fraudState + StringDecoder.Decode("") });
                            fraudState = 1;
                        }
                        else
                        {
                            fraudState++;
                        }
                        // The count byte is followed by that many 7-byte entries. With a count of
                        // 2 at i = 1, i becomes 1 + 15 = 16, and the i++ at the end of the loop
                        // moves it to 17, the first byte after the 14 entry bytes.
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    case 0x83:
                        // calibrationState has the same first-notify, wrap-after-9999 and
                        // reset-by-0xF1 counting as fraudState, and its notification is built from
                        // short 12 and DeviceHelpers.CoinUnitId.
                        if (calibrationState == 0)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                            mitaTia.sendHandleInfo("P" + (short)12 + "A" + DeviceHelpers.CoinUnitId + StringDecoder.Decode(""));
                            calibrationState++;
                        }
                        else if (calibrationState > 9999)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + calibrationState + StringDecoder.Decode("") });
                            calibrationState = 1;
                        }
                        else
                        {
                            calibrationState++;
                        }
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    case 0xDA:
                        // isCashing makes this log entry appear once per run of 0xDA events. The
                        // flag is cleared only by 0xD2.
                        if (!isCashing)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                            isCashing = true;
                        }
                        // Each 7-byte entry holds the value DeviceHelpers.ToInt32 reads at entry
                        // offset 0, followed by three currency characters at offsets 4 to 6. The
                        // entry offset is i + 2 + j, because i + 1 is the count byte.
                        for (j = 0; j < buffer[i + 1] * 7; j += 7)
                        {
                            t = DeviceHelpers.ToInt32(buffer, i + j + 2);
                            coinCurrency = "";
                            coinCurrency += (char)buffer[i + j + 6];
                            coinCurrency += (char)buffer[i + j + 7];
                            coinCurrency += (char)buffer[i + j + 8];
                            // A value is logged only when it differs from totalAmount, so repeated
                            // events carrying the same amount produce one log line.
                            if (t != totalAmount)
                            {
                                totalAmount = t;
                                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(t) + StringDecoder.Decode("") + coinCurrency + StringDecoder.Decode("") });
                            }
                        }
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    // Unlike 0xDA, each entry's value is written to totalAmount and logged without
                    // comparison. The device is then restarted, dispenseFlag is set and isCashing
                    // is cleared, so the next 0xDA logs its start again.
                    case 0xD2:
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                        for (j = 0; j < buffer[i + 1] * 7; j += 7)
                        {
                            t = DeviceHelpers.ToInt32(buffer, i + j + 2);
                            totalAmount = t;
                            coinCurrency = "";
                            coinCurrency += (char)buffer[i + j + 6];
                            coinCurrency += (char)buffer[i + j + 7];
                            coinCurrency += (char)buffer[i + j + 8];
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(t) + StringDecoder.Decode("") + coinCurrency + StringDecoder.Decode("") });
                        }
                        DisableDevice();
                        EnableDevice();
                        dispenseFlag = true;
                        isCashing = false;
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    case 0xD5:
                        // The header and per-entry log lines appear only until isReadyToPoll is
                        // first set, which this case does on every occurrence. After the loop,
                        // errorCount holds the value of the last entry.
                        if (!isReadyToPoll)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        }
                        for (j = 0; j < buffer[i + 1] * 7; j += 7)
                        {
                            errorCount = DeviceHelpers.ToInt32(buffer, i + j + 2);
                            totalAmount = errorCount;
                            coinCurrency = "";
                            coinCurrency += (char)buffer[i + j + 6];
                            coinCurrency += (char)buffer[i + j + 7];
                            coinCurrency += (char)buffer[i + j + 8];
                            if (!isReadyToPoll)
                            {
                                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(errorCount) + StringDecoder.Decode("") + coinCurrency + StringDecoder.Decode("") });
                            }
                        }
                        isReadyToPoll = true;
                        // Bit 2 records that this event occurred in the current poll. The channel
                        // comparison after the loop reports when that changes between polls.
                        channelEnabledBits[2] = true;
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    case 0xD6:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    case 0xD7:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    // Restarts the device and sets totalAmount to zero after skipping the event's
                    // entries.
                    case 0xD8:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        DisableDevice();
                        EnableDevice();
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        totalAmount = 0;
                        break;

                    // Logs each entry, leaves totalAmount at the last entry's value and sets
                    // timedOut.
                    case 0xD9:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        for (j = 0; j < buffer[i + 1] * 7; j += 7)
                        {
                            t = DeviceHelpers.ToInt32(buffer, i + j + 2);
                            totalAmount = t;
                            coinCurrency = "";
                            coinCurrency += (char)buffer[i + j + 6];
                            coinCurrency += (char)buffer[i + j + 7];
                            coinCurrency += (char)buffer[i + j + 8];
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(t) + StringDecoder.Decode("") + coinCurrency + StringDecoder.Decode("") });
                        }
                        timedOut = true;
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    // Uses 11-byte entries: two values that DeviceHelpers.ToInt32 reads at entry
                    // offsets 0 and 4, then three currency characters at offsets 8 to 10.
                    case 0xDC:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        // These start at zero so that a count of zero sends zeros in the
                        // notification. With several entries, the notification carries only the
                        // last entry's values.
                        paidValue = 0;
                        requestedValue = 0;
                        for (j = 0; j < buffer[i + 1] * 11; j += 11)
                        {
                            paidValue = DeviceHelpers.ToInt32(buffer, i + j + 2);
                            requestedValue = DeviceHelpers.ToInt32(buffer, i + j + 6);
                            totalAmount = paidValue;
                            coinCurrency = "";
                            coinCurrency += (char)buffer[i + j + 10];
                            coinCurrency += (char)buffer[i + j + 11];
                            coinCurrency += (char)buffer[i + j + 12];
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(paidValue) + StringDecoder.Decode("") + coinCurrency + StringDecoder.Decode("") + DeviceHelpers.FormatAmount(requestedValue) + StringDecoder.Decode("") + coinCurrency + StringDecoder.Decode("") });
                        }
                        mitaTia.sendHandleInfo(StringDecoder.Decode("") + requestedValue + StringDecoder.Decode("") + paidValue + StringDecoder.Decode(""));
                        // The skip uses 11 bytes per entry to match the loop above; with a count
                        // of 1, i advances by 12 before the loop's own increment.
                        i += (byte)(buffer[i + 1] * 11 + 1);
                        break;

                    // Logs and skips the 11-byte entries without reading them.
                    case 0xDD:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        i += (byte)(buffer[i + 1] * 11 + 1);
                        break;

                    // Reads a value and three currency characters at fixed offsets but uses
                    // neither. It then skips by the count at i + 1, like the 7-byte-entry events.
                    case 0xDE:
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                        t = DeviceHelpers.ToInt16(buffer, i + 1);
                        coinCurrency += (char)buffer[i + 5];
                        coinCurrency += (char)buffer[i + 6];
                        coinCurrency += (char)buffer[i + 7];
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    // The inserted value is added to totalAmount rather than replacing it, and it
                    // is passed to CountInserted. Clearing isStacking lets the next 0xC1 log again
                    // at once. Setting isInitialised arms the block after the loop, which disables
                    // the device at the first later poll whose reply has no events.
                    case 0xDF:
                        isStacking = false;
                        t = DeviceHelpers.ToInt16(buffer, i + 1);
                        totalAmount += t;
                        coinCurrency = "";
                        coinCurrency += (char)buffer[i + 5];
                        coinCurrency += (char)buffer[i + 6];
                        coinCurrency += (char)buffer[i + 7];
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(t) + StringDecoder.Decode("") + coinCurrency + StringDecoder.Decode("") });
                        isInitialised = true;
                        mitaTia.sendHandleDepositAmount();
                        CountInserted(t);
                        // This event has a fixed 7-byte payload and no count byte; with the loop's
                        // i++, parsing resumes 8 bytes after the code.
                        i += 7;
                        break;

                    // A one-byte event with no payload, so i is not advanced here. It sets bit 7
                    // for the channel comparison.
                    case 0xC4:
                        channelEnabledBits[7] = true;
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        break;

                    case 0xC5:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        break;

                    case 0xC2:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        break;

                    // Restarts the device and sets totalAmount to zero with no payload to skip.
                    case 0xC3:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        DisableDevice();
                        EnableDevice();
                        totalAmount = 0;
                        break;

                    case 0xB3:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        break;

                    case 0xB4:
                        // Clears the stored notes before the device restart, and also sets
                        // totalAmount to zero.
                        ClearStoredNotes();
                        DisableDevice();
                        EnableDevice();
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        i += (byte)(buffer[i + 1] * 7 + 1);
                        totalAmount = 0;
                        break;

                    // coinMechActive is set here and cleared by 0xBD only when validatorEnabled is
                    // false.
                    case 0xBE:
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                        coinMechActive = true;
                        break;

                    case 0xBD:
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                        if (validatorEnabled)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                            EnableValidator();
                        }
                        else
                        {
                            coinMechActive = false;
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                        }
                        break;

                    case 0xC1:
                        // Logs at the start of a stacking run, and again if more than 15 seconds
                        // have passed since the last such log. lastActivityTime changes only when
                        // the log is written. For example, with this event on every poll, you get
                        // a line at 0 s, none at 10 s, and a new one at 16 s.
                        if (!isStacking || DateTime.Now.Subtract(lastActivityTime).TotalSeconds > 15d)
                        {
                            isStacking = true;
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                            lastActivityTime = DateTime.Now;
                        }
                        break;

                    case 0xB7:
                        // Logs once until isEscrowed is cleared, which 0xF1 does.
                        if (!isEscrowed)
                        {
                            isEscrowed = true;
                            com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        }
                        break;

                    case 0xCF:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        break;

                    case 0xB6:
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                        break;

                    // An unrecognised code is logged as an integer and treated as a single byte,
                    // so any payload it has is read as further event codes.
                    default:
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + (int)buffer[i] + StringDecoder.Decode("") });
                        break;
                }
                // Each case has already moved i to the last byte of its event, so this step lands
                // on the next event code.
                i++;
            }

            // Compares this poll's flags in channelEnabledBits with the previous poll's in
            // channelInhibitBits. Both must hold at least 9 bits. Only indices 2 and 7 produce
            // notifications, and only when the flag differs from the previous poll. Channel 2's
            // notification includes errorCount.
            for (int ch = 0; ch < 9; ch++)
            {
                if (channelEnabledBits[ch] == channelInhibitBits[ch])
                {
                    continue;
                }
                if (ch == 2)
                {
                    if (channelEnabledBits[ch])
                    {
                        mitaTia.sendHandleInfo(StringDecoder.Decode("") + (short)4 + StringDecoder.Decode("") + DeviceHelpers.CoinUnitId + StringDecoder.Decode("") + errorCount + StringDecoder.Decode(""));
                    }
                    else
                    {
                        mitaTia.sendHandleInfo(StringDecoder.Decode("") + (short)4 + StringDecoder.Decode("") + DeviceHelpers.CoinUnitId + StringDecoder.Decode("") + errorCount + StringDecoder.Decode(""));
                    }
                }
                else if (ch == 7)
                {
                    if (channelEnabledBits[ch])
                    {
                        mitaTia.sendHandleInfo(StringDecoder.Decode("") + (short)10 + StringDecoder.Decode("") + DeviceHelpers.CoinUnitId + StringDecoder.Decode(""));
                    }
                    else
                    {
                        mitaTia.sendHandleInfo(StringDecoder.Decode("") + (short)10 + StringDecoder.Decode("") + DeviceHelpers.CoinUnitId + StringDecoder.Decode(""));
                    }
                }
            }
            // The current flags become the baseline for the next poll, and the working set is
            // cleared. An event that occurs on every poll therefore notifies only when it first
            // appears and again when it stops.
            channelInhibitBits = (BitArray)channelEnabledBits.Clone();
            channelEnabledBits.SetAll(false);

            // A reply of only the 0xF0 status byte has no events. After a poll that set
            // isInitialised through 0xDF, the first such reply disables the device and clears the
            // flag, so it does not repeat.
            if (cmd.ResponseDataLength == 1 && cmd.ResponseData[0] == 0xF0 && isInitialised)
            {
                DisableDevice();
                isInitialised = false;
            }
            // Unknown codes and state changes still count as a successful poll. Only a missing
            // reply or a 0xFA status returns false.
            return true;
        }

        #endregion
    }
}

/*
 * Polls the device once and turns the reply into state changes, log entries and payLib
 * notifications. It sends a one-byte poll command and gives up with false when no reply arrives or
 * the reply starts with 0xFA; otherwise it walks the reply from index 1, treating each byte as an
 * event code and skipping the data bytes each code carries. Events set latch flags, counters,
 * running totals and bits in channelEnabledBits. After the walk, those bits are compared with the
 * snapshot in channelSecureBits, and a notification goes out for each changed bit. The bits are
 * then snapshotted and cleared for the next poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.SydaRo.Lib;
using ITLlib;

namespace App.BillValidation
{
    partial class BillValidator
    {
        internal bool ProcessResponse()
        {
            // The scan index is a byte, like ResponseDataLength, and every skip below is cast to
            // byte before being added.
            byte i;
            byte[] pollCommand = { 0x07 };
            // The reply is checked for null before any field is read.
            SSP_COMMAND pollReply = SendCommand(pollCommand, pollCommand.Count(), null);
            while (pollReply == null)
            {
                // When no reply arrives, it is logged only while the unit is not already flagged
                // offline. Returning false leaves every flag and bit array untouched for this
                // poll.
                if (!ValidatorHelpers.NoteUnitOffline)
                    MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                return false;
            }
            // A reply whose first byte is 0xFA is logged and treated as a failed poll, and none of
            // its later bytes are parsed.
            while (pollReply.ResponseData[0] == 0xFA)
            {
                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                return false;
            }

            // Most cases read from this 255-byte copy of the reply; a few read
            // pollReply.ResponseData directly at the same offsets, which hold the same bytes.
            byte[] b = new byte[255];
            pollReply.ResponseData.CopyTo(b, 0);
            byte responseLength = pollReply.ResponseDataLength;
            // One Bill is shared by every event in the reply; FindChannel overwrites it for each
            // event that carries a channel byte.
            Bill data = new Bill();
            // Byte 0 is the reply status already checked above, so events start at index 1. Each
            // case leaves i on the last byte it consumed, and the loop's i++ moves to the next
            // event code.
            for (i = 1; i < responseLength; i++)
            {
                switch (b[i])
                {
                    case 0x83:
                        {
                            MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            // Skips a count byte followed by that many 7-byte entries. With b[i +
                            // 1] = 2, i grows by 15, and the loop's i++ lands 16 bytes past the
                            // code.
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    case 0xF1:
                        MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                        // Resetting stateFraud to 0 makes the next 0xE6 event send its
                        // notification again.
                        isBusy = true;
                        stateFraud = 0;
                        UpdateChannelValues();
                        payLib.sendHandleInfo(StringDecoder.Decode(""));
                        break;
                    case 0xB5:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                        }
                        break;
                    case 0xE8:
                        {
                            // When notes are being accepted, the device is set up and enabled
                            // again and the green indicator is shown, in that order. Otherwise
                            // only validatorEnabled is cleared.
                            if (acceptingNotes)
                            {
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                                SendCommand92();
                                EnableValidatorDevice();
                                ShowGreen();
                            }
                            else
                            {
                                validatorEnabled = false;
                            }
                        }
                        break;
                    case 0xEF:
                        {
                            // A nonzero data byte is a channel number resolved by FindChannel. A
                            // zero byte marks a note being inserted, and validatorFault latches so
                            // the zero case is logged once until a nonzero byte clears it.
                            if (pollReply.ResponseData[i + 1] > 0)
                            {
                                validatorFault = false;
                                FindChannel(b[i + 1], ref data);
                                MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(data.Value));
                            }
                            else
                            {
                                isInserting = true;
                                if (!validatorFault)
                                {
                                    validatorFault = true;
                                    MitaTia.WriteLog(10, StringDecoder.Decode(""));

                                }
                            }

                            isStacking = false;
                            isRejecting = false;
                            // Consumes the one data byte that follows this code.
                            i++;
                        }
                        break;
                    case 0xEE:
                        {
                            // The channel byte is resolved to a value, which is added to
                            // totalAdded, reported to payLib and CountAccepted, and counted on the
                            // first pollChannels entry with the same value.
                            FindChannel(b[i + 1], ref data);
                            MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(data.Value));
                            totalAdded += data.Value;
                            payLib.sendHandleDepositAmount();
                            CountAccepted(data.Value);
                            foreach (Bill c in pollChannels)
                            {
                                if (c.Value == data.Value)
                                {
                                    c.Count++;
                                    break;
                                }
                            }
                            // isReady makes a later reply that holds only 0xF0 refresh the channel
                            // values once.
                            isReady = true;
                            i++;
                        }
                        break;
                    case 0xED:
                        {
                            // documentAccepted latches so this event is logged once; 0xEC clears
                            // it.
                            if (!documentAccepted)
                            {
                                documentAccepted = true;
                                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            }
                            isInserting = false;
                            isRejecting = true;
                        }
                        break;
                    case 0xEC:
                        {
                            MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            documentAccepted = false;
                            // OnNoteRejected runs after the latch is cleared and before the insert
                            // and reject flags are reset.
                            OnNoteRejected();
                            isInserting = false;
                            isRejecting = false;
                        }
                        break;
                    case 0xCC:
                        {
                            // cassetteFull is logged once per episode and cleared by 0xEB or 0xDB.
                            // isStacking is set on every occurrence.
                            if (!cassetteFull)
                            {
                                cassetteFull = true;
                                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            }
                            isStacking = true;
                        }
                        break;
                    case 0xD7:
                        {
                            // fraudDetected latches the log message; 0xD8 clears it.
                            if (!fraudDetected)
                            {
                                fraudDetected = true;
                                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            }
                            int x, j = 0;
                            // Each 7-byte entry holds an integer at offset 0 and three characters
                            // at offsets 4 to 6. With b[i + 1] = 1, the integer is read at i + 2
                            // and the characters at i + 6, i + 7 and i + 8.
                            for (; j < b[i + 1] * 7; j += 7)
                            {
                                x = DeviceHelpers.ToInt32(b, i + j + 2);
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j + 6] + (char)b[i + j + 7] + (char)b[i + j + 8];
                                // Only a value that differs from noteCount is stored and logged,
                                // so repeats of the same entry in later polls stay quiet. The
                                // value replaces totalAdded instead of adding to it.
                                if (x != noteCount)
                                {
                                    noteCount = x;
                                    totalAdded = x;
                                    MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(x) + StringDecoder.Decode("") + s);
                                }

                            }
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    // Both codes take the same path: they clear cassetteFull, call
                    // EvaluateStacking and reset the insert and stack flags.
                    case 0xEB:
                    case 0xDB:
                        {
                            cassetteFull = false;
                            MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            EvaluateStacking();
                            isInserting = false;
                            isStacking = false;
                        }
                        break;
                    case 0xD8:
                        {
                            // Clears the latch set by 0xD7, logs every entry without a change
                            // check, clears busy and refreshes the channel values.
                            fraudDetected = false;
                            int r1, j1 = 0;
                            for (; j1 < b[i + 1] * 7; j1 += 7)
                            {
                                r1 = DeviceHelpers.ToInt32(b, i + j1 + 2);
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j1 + 6] + (char)b[i + j1 + 7] + (char)b[i + j1 + 8];
                                MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(r1) + StringDecoder.Decode("") + s);
                            }
                            busy = false;
                            UpdateChannelValues();
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    case 0xEA:
                        {
                            // Each bit set during parsing feeds the change check after the loop:
                            // this code sets bit 5, and 0xE9 sets bit 4.
                            channelEnabledBits[5] = true;
                            isInserting = false;
                            isStacking = false;
                            isRejecting = false;
                        }
                        break;
                    case 0xE9:
                        {
                            channelEnabledBits[4] = true;
                            isInserting = false;
                            isStacking = false;
                            isRejecting = false;
                        }
                        break;
                    case 0xB1:
                        {
                            // The entries are read from pollReply.ResponseData. errorCount keeps
                            // the last entry's value, and the bit 6 notification reports it.
                            int j3 = 0;
                            for (; j3 < b[i + 1] * 7; j3 += 7)
                            {
                                errorCount = DeviceHelpers.ToInt32(pollReply.ResponseData, i + j3 + 2);
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j3 + 6] + (char)b[i + j3 + 7] + (char)b[i + j3 + 8];
                                MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(errorCount) + StringDecoder.Decode("") + s + StringDecoder.Decode(""));
                            }
                            channelEnabledBits[6] = true;
                            // One status byte follows the entries. With b[i + 1] = 1 it sits at i
                            // + 9, and the skip of count * 7 + 2 consumes it.
                            lastStatus = b[i + b[i + 1] * 7 + 2];
                            string state = StringDecoder.Decode("");
                            // Status values 0 to 4 each pick their own text. Any other value is
                            // written into the text as a number.
                            switch (lastStatus)
                            {
                                case 0x00:
                                    state = StringDecoder.Decode("");
                                    break;
                                case 0x01:
                                    state = StringDecoder.Decode("");
                                    break;
                                case 0x02:
                                    state = StringDecoder.Decode("");
                                    break;
                                case 0x03:
                                    state = StringDecoder.Decode("");
                                    break;
                                case 0x04:
                                    state = StringDecoder.Decode("");
                                    break;
                                default:
                                    state = StringDecoder.Decode("") + lastStatus + StringDecoder.Decode("");
                                    break;
                            }
                            MitaTia.WriteLog(10, StringDecoder.Decode("") + state + StringDecoder.Decode(""));
                            i += (byte)(b[i + 1] * 7 + 2);
                            // dispensed and errorEmptying are set on every occurrence, whether or
                            // not entries were present.
                            dispensed = true;
                            errorEmptying = true;
                        }
                        break;
                    case 0xE6:
                        {
                            // The first occurrence after a reset sends a notification and moves
                            // stateFraud to 1. Later ones only count: when the count passes 999 it
                            // is logged and restarts at 1, so after 0xF1 resets it to 0 only the
                            // next 0xE6 is notified.
                            if (stateFraud == 0)
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode(""));
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));

                                stateFraud++;
                            }
                            else
                            {
                                if (stateFraud > 999)
                                {
                                    MitaTia.WriteLog(-1, StringDecoder.Decode("") + stateFraud + StringDecoder.Decode(""));
                                    stateFraud = 1;
                                }
                                else
                                    stateFraud++;
                            }
                            // Like the other counted events, this one skips a count byte and count
                            // * 7 bytes of entries.
                            i += (byte)(b[i + 1] * 7 + 1);
                            isInserting = false;
                            isStacking = false;
                            isRejecting = false;
                        }
                        break;
                    case 0xE7:
                        {
                            // readyToDispense latches the log message. The change check clears it
                            // when bit 1, 2, 3, 4 or 5 drops.
                            if (!readyToDispense)
                            {
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                                readyToDispense = true;
                            }
                            channelEnabledBits[1] = true;
                        }
                        break;
                    case 0xE0:
                        {
                            // Sets bit 3 and consumes one data byte, which is not read.
                            channelEnabledBits[3] = true;
                            i++;
                        }
                        break;
                    case 0xE1:
                        {
                            // The index moves onto the data byte first so that its value can be
                            // logged. The event also clears sensorBlocked, which restores the
                            // logging in 0xD5.
                            i++;
                            MitaTia.WriteLog(-1, StringDecoder.Decode("") + b[i]);
                            isInserting = false;
                            sensorBlocked = false;
                        }
                        break;
                    case 0xE2:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                            i++;
                        }
                        break;
                    case 0xCB:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                            // These codes carry 7 fixed data bytes that are logged past without
                            // being read.
                            i += 7;
                        }
                        break;
                    case 0xCA:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                            i += 7;
                        }
                        break;
                    case 0xE3:
                        {
                            // unitConnected makes the connect notification fire once, and 0xE4
                            // clears it. The disconnect notification is sent on every 0xE4, even
                            // when the flag was already clear.
                            if (!unitConnected)
                            {
                                unitConnected = true;
                                MitaTia.WriteLog(1, StringDecoder.Decode(""));
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 5 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                            }
                        }
                        break;
                    case 0xE4:
                        {
                            MitaTia.WriteLog(1, StringDecoder.Decode(""));
                            payLib.sendHandleInfo(StringDecoder.Decode("") + 5 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                            unitConnected = false;
                        }
                        break;
                    case 0xDA:
                        {
                            // The channelsSetUp latch is set here and cleared by 0xD2.
                            if (!channelsSetUp)
                            {
                                channelsSetUp = true;
                                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            }
                            sensorBlocked = false;
                            int x, j5 = 0;
                            for (; j5 < b[i + 1] * 7; j5 += 7)
                            {
                                x = DeviceHelpers.ToInt32(b, i + j5 + 2);
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j5 + 6] + (char)b[i + j5 + 7] + (char)b[i + j5 + 8];
                                // A value is stored in retryCount and totalAdded, and logged, only
                                // when it differs from the last stored retryCount.
                                if (x != retryCount)
                                {
                                    totalAdded = x;
                                    retryCount = x;
                                    MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(x) + StringDecoder.Decode("") + s);
                                }
                            }
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    case 0xD2:
                        {
                            // Every entry overwrites totalAdded, so the last entry's value is
                            // kept. The channel values are then refreshed and sensorBlocked is
                            // cleared.
                            channelsSetUp = false;
                            int j9 = 0;
                            for (; j9 < b[i + 1] * 7; j9 += 7)
                            {
                                int x = DeviceHelpers.ToInt32(b, i + j9 + 2);
                                totalAdded = x;
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j9 + 6] + (char)b[i + j9 + 7] + (char)b[i + j9 + 8];
                                MitaTia.WriteLog(10, DeviceHelpers.FormatAmount(x) + StringDecoder.Decode("") + s + StringDecoder.Decode(""));
                            }
                            UpdateChannelValues();
                            dispensed = true;
                            sensorBlocked = false;
                            i += (byte)(b[i + 1] * 7 + 1);

                        }
                        break;
                    case 0xC2:
                        {
                            // cashboxRemoved latches the log message; 0xC3 clears it along with
                            // emptying and refreshes the channel values.
                            if (!cashboxRemoved)
                            {
                                cashboxRemoved = true;
                                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            }
                        }
                        break;
                    case 0xC3:
                        {
                            MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            cashboxRemoved = false;
                            emptying = false;
                            UpdateChannelValues();
                        }
                        break;
                    case 0xB3:
                        {
                            // The jammed latch is set here and cleared by 0xB4. Entries are logged
                            // only when their value differs from dispenseCount; this case does not
                            // touch totalAdded.
                            if (!jammed)
                            {
                                jammed = true;
                                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            }
                            int x, j7 = 0;
                            for (; j7 < b[i + 1] * 7; j7 += 7)
                            {
                                x = DeviceHelpers.ToInt32(b, i + j7 + 2);
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j7 + 6] + (char)b[i + j7 + 7] + (char)b[i + j7 + 8];
                                if (x != dispenseCount)
                                {
                                    dispenseCount = x;
                                    MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(x) + StringDecoder.Decode("") + s);
                                }
                            }
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    case 0xB4:
                        {
                            // Clears the latch, logs every entry, refreshes the channel values and
                            // then calls OnEmptied.
                            jammed = false;
                            MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            int x, j8 = 0;
                            for (; j8 < b[i + 1] * 7; j8 += 7)
                            {
                                x = DeviceHelpers.ToInt32(b, i + j8 + 2);
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j8 + 6] + (char)b[i + j8 + 7] + (char)b[i + j8 + 8];
                                MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(x) + StringDecoder.Decode("") + s);
                            }
                            UpdateChannelValues();
                            OnEmptied();
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    case 0xB0:
                        {
                            // Bit 8 only produces a notification when it rises.
                            channelEnabledBits[8] = true;
                        }
                        break;
                    case 0xD5:
                        {
                            // The log messages are written only if sensorBlocked was clear before
                            // this event, so a repeat is not logged again until 0xE1, 0xDA or 0xD2
                            // clears the flag. timeoutTicks and totalAdded are still updated from
                            // every entry.
                            if (!sensorBlocked)
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                            int j2 = 0;
                            for (; j2 < b[i + 1] * 7; j2 += 7)
                            {
                                timeoutTicks = DeviceHelpers.ToInt32(pollReply.ResponseData, i + j2 + 2);
                                totalAdded = timeoutTicks;
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j2 + 6] + (char)b[i + j2 + 7] + (char)b[i + j2 + 8];
                                if (!sensorBlocked)
                                    MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(timeoutTicks) + StringDecoder.Decode("") + s + StringDecoder.Decode(""));
                            }
                            sensorBlocked = true;
                            // The timeoutTicks stored here is sent with the bit 2 notification
                            // after the loop.
                            channelEnabledBits[2] = true;
                            i += (byte)(b[i + 1] * 7 + 1);
                            isInserting = false;
                            isStacking = false;
                            isRejecting = false;
                        }
                        break;
                    case 0xD6:
                        {
                            MitaTia.WriteLog(10, StringDecoder.Decode(""));
                            // Entries are skipped without being read.
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    case 0xDC:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                            int v = 0, v1 = 0, j6 = 0;
                            // Entries here are 11 bytes long: an integer at offset 0, another at
                            // offset 4 and three characters at offsets 8 to 10. The skip below is
                            // count * 11 + 1.
                            for (; j6 < b[i + 1] * 11; j6 += 11)
                            {
                                v = DeviceHelpers.ToInt32(pollReply.ResponseData, i + j6 + 2);
                                v1 = DeviceHelpers.ToInt32(pollReply.ResponseData, i + j6 + 6);
                                totalAdded = v;
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j6 + 10] + (char)b[i + j6 + 11] + (char)b[i + j6 + 12];
                                MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.FormatAmount(v) + StringDecoder.Decode("") + s
                                    + StringDecoder.Decode("") + DeviceHelpers.FormatAmount(v1) + StringDecoder.Decode("") + s + StringDecoder.Decode(""));
                            }
                            // The notification carries the values from the last entry only. With a
                            // count of zero, v and v1 keep their starting value of 0.
                            payLib.sendHandleInfo(StringDecoder.Decode("") + 1 + StringDecoder.Decode("") + v1 + StringDecoder.Decode("") + v + StringDecoder.Decode(""));
                            i += (byte)(b[i + 1] * 11 + 1);
                        }
                        break;
                    case 0xDD:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                            i += (byte)(b[i + 1] * 11 + 1);
                        }
                        break;
                    case 0xC9:
                        {
                            // The code carries 7 fixed bytes: an integer at i + 1 and characters
                            // at i + 5 to i + 7. The logged amount uses integer division, so 250
                            // is logged as 2.
                            int v1 = DeviceHelpers.ToInt32(b, i + 1);
                            string s1 = StringDecoder.Decode("");
                            s1 = s1 + (char)b[i + 5] + (char)b[i + 6] + (char)b[i + 7];
                            MitaTia.WriteLog(10, StringDecoder.Decode("") + v1 / 100 + StringDecoder.Decode("") + s1);
                            isInserting = false;
                            i += 7;
                        }
                        break;
                    case 0xCD:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                        }
                        break;
                    case 0xCE:
                        {
                            // pollInterval is read from the integer that follows the code and is
                            // also sent with the bit 0 notification.
                            pollInterval = DeviceHelpers.ToInt32(pollReply.ResponseData, i + 1);
                            // The matching channel count goes up once per episode: stackerOpen
                            // stays set until the change check sees bit 0 drop, so the event
                            // repeating over several polls counts only once.
                            if (!stackerOpen)
                            {
                                foreach (Bill c in pollChannels)
                                {
                                    if (c.Value == pollInterval)
                                    {
                                        c.Count++;
                                        break;
                                    }
                                }
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                                stackerOpen = true;
                            }
                            channelEnabledBits[0] = true;
                            i += 7;
                        }
                        break;
                    case 0xC6:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                        }
                        break;
                    case 0xD9:
                        {
                            MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                            int j4 = 0;
                            for (; j4 < b[i + 1] * 7; j4 += 7)
                            {
                                int x = DeviceHelpers.ToInt32(b, i + j4 + 2);
                                totalAdded = x;
                                string s = StringDecoder.Decode("");
                                s = s + (char)b[i + j4 + 6] + (char)b[i + j4 + 7] + (char)b[i + j4 + 8];
                                MitaTia.WriteLog(10, DeviceHelpers.FormatAmount(x) + StringDecoder.Decode("") + s + StringDecoder.Decode(""));
                            }
                            // timedOut is set here and is not cleared anywhere in this method.
                            timedOut = true;
                            i += (byte)(b[i + 1] * 7 + 1);
                        }
                        break;
                    default:
                        // An unknown code is logged with its value and treated as a single byte,
                        // so the next byte is parsed as an event code.
                        MitaTia.WriteLog(-1, StringDecoder.Decode("") + pollReply.ResponseData[i] + StringDecoder.Decode(""));
                        break;
                }
            }
            // The bits hold the events seen in this reply, and channelSecureBits holds the
            // previous poll's bits. A mismatch means the condition started or ended, so a
            // condition reported in several polls in a row is notified once when it appears and
            // once when it goes away.
            for (int j = 0; j < 9; j++)
            {
                if (channelEnabledBits[j] != channelSecureBits[j])
                {
                    switch (j)
                    {
                        case 0:
                            if (channelEnabledBits[j] == true)
                            {
                                // The rise and fall notifications for bits 0 to 5 are both built
                                // with the same number. A fall also clears the latch that the
                                // matching event set.
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 2 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode("") + pollInterval + StringDecoder.Decode(""));
                            }
                            else
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 2 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode("") + pollInterval + StringDecoder.Decode(""));
                                stackerOpen = false;
                            }
                            break;
                        case 1:
                            if (channelEnabledBits[j] == true)
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 3 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                            }
                            else
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 3 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                                readyToDispense = false;
                            }
                            break;
                        case 2:
                            if (channelEnabledBits[j] == true)
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 4 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode("") + timeoutTicks + StringDecoder.Decode(""));
                            else
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 4 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode("") + timeoutTicks + StringDecoder.Decode(""));
                                readyToDispense = false;
                            }
                            break;
                        case 3:
                            if (channelEnabledBits[j] == true)
                            {
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 6 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                            }
                            else
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 6 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                                readyToDispense = false;
                            }
                            break;
                        case 4:
                            if (channelEnabledBits[j] == true)
                            {
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 7 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                            }
                            else
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 7 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                                readyToDispense = false;
                            }
                            break;
                        case 5:
                            if (channelEnabledBits[j] == true)
                            {
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));

                                payLib.sendHandleInfo(StringDecoder.Decode("") + 8 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                            }
                            else
                            {
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 8 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                                readyToDispense = false;
                            }
                            break;
                        // Bits 6 and 8 notify only when they rise; a fall changes nothing. Bit 6
                        // carries errorCount and lastStatus from the latest 0xB1 event.
                        case 6:
                            if (channelEnabledBits[j] == true)
                            {
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));

                                payLib.sendHandleInfo(StringDecoder.Decode("") + 9 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode("") + errorCount + StringDecoder.Decode("") + lastStatus + StringDecoder.Decode(""));
                            }
                            break;
                        case 8:
                            if (channelEnabledBits[j] == true)
                            {
                                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                                payLib.sendHandleInfo(StringDecoder.Decode("") + 11 + StringDecoder.Decode("") + DeviceHelpers.NoteUnitId + StringDecoder.Decode(""));
                            }
                            break;
                    }
                }
            }
            // The clone makes the snapshot a separate copy. Plain assignment would share one
            // BitArray, and SetAll would then clear the snapshot as well.
            channelSecureBits = (BitArray)channelEnabledBits.Clone();
            channelEnabledBits.SetAll(false);
            // Applies only when the reply is exactly one 0xF0 byte with no events and isReady was
            // set by a 0xEE event in this or an earlier poll. For example, a poll that credits a
            // note is followed by a bare 0xF0 reply that refreshes the channel values once.
            if (pollReply.ResponseDataLength == 1 && pollReply.ResponseData[0] == 0xF0 && isReady)
            {
                UpdateChannelValues();
                isReady = false;
            }

            return true;
        }
    }
}

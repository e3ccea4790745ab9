/*
 * Talks to the note validator through ITLlib's SSP command structure and keeps the local channel
 * list (denomination, currency, stored count) in step with it. SendCommand is the single path to
 * the device: every query in this file builds a one-byte command, sends it through SendCommand,
 * then passes the reply to CheckResponse before reading fields out of ResponseData. Counts read
 * back from the device are written into the shared channels list, which the report, summary and
 * level lookups then read. SendCommand also owns the port lock, the retry on a busy reply, and the
 * logging that collapses repeated identical replies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using ITLlib;
using com.SydaRo.Lib;

namespace App.BillValidation
{
    internal partial class BillValidator
    {
        /// <summary>
        /// Produces one entry per channel: face value and stored total are both divided by 100 as
        /// floats, each followed by the three currency characters. For Value 500 and Count 3 this
        /// gives 5 and 15. The total multiplies Count by Value as integers before the float
        /// division.
        /// </summary>
        private string BuildChannelReport()
        {
            MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("")});
            string text = StringDecoder.Decode("");
            foreach (var item in channels)
            {
                text = string.Concat(new object[]
                {
                    text,
                    item.Value / 100f,
                    StringDecoder.Decode("!"),
                    item.Currency[0],
                    item.Currency[1],
                    item.Currency[2],
                    StringDecoder.Decode("\"Ś"),
                    item.Count,
                    StringDecoder.Decode("Yģȿ̡"),
                    (item.Count * item.Value / 100f),
                    StringDecoder.Decode("!"),
                    item.Currency[0],
                    item.Currency[1],
                    item.Currency[2],
                    StringDecoder.Decode("\u000b")

                });
            }
            return text;
        }

        /// <summary>
        /// Sends the single-byte command 88 and, on a valid reply, only logs its contents: byte 1,
        /// then five 32-bit integers read at offsets 2, 6, 10, 14 and 18. No field of this object
        /// is changed, so the return value just says whether the reply arrived and passed
        /// CheckResponse.
        /// </summary>
        private bool ReadSetupInfo()
        {
            MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("")});
            byte[] command = new byte[1];
            command[0] = 88;
            SSP_COMMAND response = SendCommand(command, 1, null);
            if (response == null)
            {
                MitaTia.WriteLog(-1, new string[]{StringDecoder.Decode("")});
                return false;
            }
            bool valid = CheckResponse(response);
            if (valid)
            {
                MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("") + response.ResponseData[1]});
                MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("") + DeviceHelpers.ToInt32(response.ResponseData, 2)});
                MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("") + DeviceHelpers.ToInt32(response.ResponseData, 6)});
                MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("") + DeviceHelpers.ToInt32(response.ResponseData, 10)});
                MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("") + DeviceHelpers.ToInt32(response.ResponseData, 14)});
                MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("") + DeviceHelpers.ToInt32(response.ResponseData, 18)});
                MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("")});
                return true;
            }
            MitaTia.WriteLog(-1, new string[]{StringDecoder.Decode("")});
            return false;
        }

        /// <summary>
        /// Sends command 34 and copies the stored level of each reported denomination into the
        /// matching entry of channels.
        /// </summary>
        internal bool UpdateChannelValues()
        {
            MitaTia.WriteLog(10, new string[]{StringDecoder.Decode("")});
            byte[] command = new byte[1];
            command[0] = 34;
            SSP_COMMAND response = SendCommand(command, 1, null);
            if (response == null)
            {
                MitaTia.WriteLog(-1, new string[]{StringDecoder.Decode("")});
                return false;
            }
            bool valid = CheckResponse(response);
            if (!valid)
            {
                MitaTia.WriteLog(-1, new string[]{StringDecoder.Decode("")});
                return false;
            }
            // Byte 1 is the number of entries. Each entry is 9 bytes starting at offset 2: a
            // 16-bit level at its start and a 32-bit value two bytes later. The remaining bytes of
            // each entry are not read here. For i = 1 the level is at offset 11 and the value at
            // offset 13.
            int count = (int)response.ResponseData[1];
            for (int i = 0; i < count; i++)
            {
                short level = DeviceHelpers.ToInt16(response.ResponseData, i * 9 + 2);
                int value = DeviceHelpers.ToInt32(response.ResponseData, i * 9 + 4);
                // Matching is by face value, and only the first channel with that value is
                // updated. A reported value that has no channel is ignored, and channels not
                // reported keep their old Count.
                foreach (var current in channels)
                {
                    if (current.Value == value)
                    {
                        current.Count = (int)level;
                        break;
                    }
                }
            }
            MitaTia.WriteLog(10, new string[]
			{
				StringDecoder.Decode("")
			});
            return true;
        }

        /// <summary>
        /// Replaces bill with the first channel whose Channel number matches. If nothing matches,
        /// the caller's bill is left as it was, so callers must check for that themselves.
        /// </summary>
        private void FindChannel(int channel, ref Bill bill)
        {
            MitaTia.WriteLog(10, new string[]
			{
				StringDecoder.Decode("")
			});
            foreach (var current in channels)
            {
                if (current.Channel == channel)
                {
                    bill = current;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true only when the first reply byte is 240. Every other code is logged and gives
        /// false, so callers see one failure result whatever the code.
        /// </summary>
        private bool CheckResponse(SSP_COMMAND response)
        {
            if (response.ResponseData[0] == 240)
            {
                return true;
            }
            MitaTia.WriteLog(-1, new string[]
			{
				StringDecoder.Decode("")
			});
            switch (response.ResponseData[0])
            {
                // For code 245 the second byte is also examined. Value 3 gets its own log line,
                // which is the same reply that SendCommand retries.
                case 245:
                    if (response.ResponseData[1] != 3)
                    {
                        MitaTia.WriteLog(10, new string[]
					    {
						    StringDecoder.Decode("") + BitConverter.ToString(response.ResponseData, 1, 1) + StringDecoder.Decode("\u000b")
					    });
                    }
                    else
                    {
                        MitaTia.WriteLog(10, new string[]
				        {
					        StringDecoder.Decode("")
				        });
                    }
                    break;
                case 248:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
                case 249:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
                case 250:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
                case 244:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
                case 246:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
                case 242:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
                case 243:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
                // Code 247 has no branch of its own and is logged the same way as any unlisted
                // code.
                case 247:
                default:
                    MitaTia.WriteLog(10, new string[]
					{
						StringDecoder.Decode("")
					});
                    break;
            }
            return false;
        }

        /// <summary>
        /// Sends either the raw bytes in data (with length) or a ready-made command, and returns a
        /// copy of the reply. It returns null when the send itself fails. The port lock is held for
        /// the whole exchange and released on both exit paths.
        /// </summary>
        private SSP_COMMAND SendCommand(byte[] data, int length, SSP_COMMAND command = null)
        {
            SSP_COMMAND response = new SSP_COMMAND();
            bool verbose = true;
            bool done = false;
            int attempts = 0;
            while (!done)
            {
                // Polls the shared port lock every 20 ms rather than blocking, so concurrent
                // callers take turns on the port. Whoever enters must reach one of the
                // Monitor.Exit calls below.
                if (!Monitor.TryEnter(ValidatorHelpers.PortLock))
                {
                    System.Threading.Thread.Sleep(20);
                }
                else
                {
                    // When a command object is passed in, it becomes commandStructure and data is
                    // not copied in. Otherwise data is copied into the existing structure.
                    if (command != null)
                    {
                        this.commandStructure = command;
                    }
                    else
                    {
                        data.CopyTo(this.commandStructure.CommandData, 0);
                        this.commandStructure.CommandDataLength = (byte)length;
                    }
                    // Commands starting with byte 7 run quietly, so their command is not logged
                    // here. For any other command, a pending count of suppressed quiet repeats is
                    // written out and cleared first, and then the command is logged.
                    if (this.commandStructure.CommandData[0] != 7)
                    {
                        if (this.failureCount > 0)
                        {
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(this.commandBuffer, 0, (int)this.currentChannel) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(this.responseBuffer, 0, this.receivedLength) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                            this.failureCount = 0;
                        }
                        this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(this.commandStructure.CommandData, 0, (int)this.commandStructure.CommandDataLength));
                    }
                    else
                    {
                        verbose = false;
                    }
                    // Takes a snapshot of the command bytes into commandBuffer and its length into
                    // currentChannel. The retry path restores from this snapshot, and the repeat
                    // summaries log from it.
                    this.commandStructure.CommandData.CopyTo(this.commandBuffer, 0);
                    this.currentChannel = this.commandStructure.CommandDataLength;
                    bool retry;
                    // Resends while the reply is exactly two bytes of 245 followed by 3. The check
                    // requires attempts < 5 after attempts has been incremented, so the fifth send
                    // is the last: attempts 1 to 4 may retry, and attempt 5 never does.
                    do
                    {
                        retry = false;
                        attempts++;
                        if (attempts > 1)
                        {
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + attempts + StringDecoder.Decode("8ġ") + BitConverter.ToString(data, 0, length));
                            this.commandBuffer.CopyTo(this.commandStructure.CommandData, 0);
                            this.commandStructure.CommandDataLength = this.currentChannel;
                            response = new SSP_COMMAND();
                        }
                        // A failed send is logged unless the unit is flagged offline. In quiet
                        // mode the command is logged as well, since it was not logged earlier. The
                        // lock is released before the null return.
                        if (!ValidatorHelpers.Validator.SSPSendCommand(this.commandStructure, this.commandInfo))
                        {
                            if (!ValidatorHelpers.NoteUnitOffline)
                            {
                                if (!verbose)
                                {
                                    this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(data, 0, (int)(byte)length));
                                }
                                this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + this.commandStructure.ResponseStatus.ToString() + StringDecoder.Decode("\u000b"));
                            }
                            Monitor.Exit(ValidatorHelpers.PortLock);
                            return null;
                        }
                        ValidatorHelpers.CopyCommand(this.commandStructure, ref response);
                        if (attempts < 5 && this.commandStructure.ResponseDataLength == 2 && this.commandStructure.ResponseData[0] == 245 && response.ResponseData[1] == 3)
                        {
                            retry = true;
                        }
                    }
                    while (retry);
                    // Non-quiet replies are always logged, and receivedLength is set to 0 so the
                    // next quiet reply counts as new.
                    if (verbose)
                    {
                        this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(response.ResponseData, 0, (int)response.ResponseDataLength));
                        this.receivedLength = 0;
                    }
                    else if (Enumerable.SequenceEqual(response.ResponseData, this.responseBuffer) && this.receivedLength == (int)response.ResponseDataLength)
                    {
                        if (this.failureCount > 9999)
                        {
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(data, 0, (int)(byte)length) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(response.ResponseData, 0, (int)response.ResponseDataLength) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                            this.failureCount = 0;
                        }
                        else if (this.failureCount > 149 && response.ResponseData[0] == 240 && !(response.ResponseDataLength == 2 && response.ResponseData[1] == 232))
                        {
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(data, 0, (int)(byte)length) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(response.ResponseData, 0, (int)response.ResponseDataLength) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                            this.failureCount = 0;
                        }
                        else
                        {
                            this.failureCount++;
                        }
                    }
                    else
                    {
                        // A quiet reply that differs from the stored one first writes out any
                        // pending repeat summary. It then becomes the new stored reply (all 255
                        // bytes copied) and is logged together with its command.
                        if (this.failureCount > 0)
                        {
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(this.commandBuffer, 0, (int)this.currentChannel) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                            this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(this.responseBuffer, 0, this.receivedLength) + StringDecoder.Decode("") + this.failureCount + StringDecoder.Decode(""));
                        }
                        this.failureCount = 0;
                        Array.Copy(response.ResponseData, this.responseBuffer, 255);
                        this.receivedLength = (int)response.ResponseDataLength;
                        this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(data, 0, (int)(byte)length));
                        this.WriteLog(StringDecoder.Decode("Kūɷͧї"), StringDecoder.Decode("") + BitConverter.ToString(response.ResponseData, 0, (int)response.ResponseDataLength));
                    }
                    Monitor.Exit(ValidatorHelpers.PortLock);
                    done = true;
                }
            }
            return response;
        }

        /// <summary>
        /// Appends message to a log file whose path is built from the working directory, the
        /// prefix, and the current time formatted with a decoded pattern. The time therefore
        /// decides which file receives each entry.
        /// </summary>
        private void WriteLog(string prefix, string message)
        {
            string value = ((ValidatorHelpers.WorkingDirectory) + (StringDecoder.Decode("]")) + (prefix) + (DateTime.Now.ToString(StringDecoder.Decode(""))) + (StringDecoder.Decode("*ůɭͦ")));
            LogFileManager.WriteLog(value, new string[]
			{
				message
			});
        }

        /// <summary>
        /// Returns the pollChannels list itself, not a copy, and ignores all. Changes made by the
        /// caller change this object's list.
        /// </summary>
        internal List<Bill> GetPollChannels(bool all)
        {
            return this.pollChannels;
        }

        /// <summary>
        /// Refreshes channel counts from the device first but ignores whether that worked, so after
        /// a failed refresh the summary is built from the previous counts. It appends a value-count
        /// pair for each channel holding notes, then a terminator. It returns 0, or -10 on an
        /// exception, in which case builder may already hold part of the text.
        /// </summary>
        internal int AppendChannelSummary(System.Text.StringBuilder builder)
        {
            MitaTia.WriteLog(10, new string[]
			{
				StringDecoder.Decode("")
			});
            this.UpdateChannelValues();
            try
            {
                foreach (var current in channels)
                {
                    if (current.Count>0)
                    {
                        int value = current.Value;
                        int count = current.Count;
                        builder.Append(StringDecoder.Decode(";") + value.ToString() + StringDecoder.Decode("-") + count.ToString());
                    }
                }
                builder.Append(StringDecoder.Decode("\u000b"));
            }
            catch (Exception)
            {
                return -10;
            }
            return 0;
        }

        /// <summary>
        /// TryGetValue overwrites the -1 with 0 when the key is missing, so the first call for a
        /// value stores 1 and each later call adds one.
        /// </summary>
        private void CountAccepted(int value)
        {
            int count = -1;
            this.acceptCounts.TryGetValue(value, out count);
            this.acceptCounts[value] = ++count;
        }

        /// <summary>
        /// Same counting scheme as CountAccepted, but it increments the entry for value in
        /// dispensedByChannel.
        /// </summary>
        private void CountRejected(int value)
        {
            int count = -1;
            this.dispensedByChannel.TryGetValue(value, out count);
            this.dispensedByChannel[value] = ++count;
        }

        /// <summary>
        /// Gives the Count of the first channel with this face value, or -1 when no channel has it,
        /// so a result of 0 means a known denomination that is empty.
        /// </summary>
        internal int GetChannelLevel(int value)
        {
            foreach (Bill current in this.channels)
            {
                if (current.Value == value)
                {
                    return current.Count;
                }
            }
            return -1;
        }
    }
}

/*
 * Builds byte commands for the note validator, sends each through SendCommand and judges the reply
 * with CheckResponse, logging both outcomes. In each method the first buffer byte is the command
 * code and the rest are parameters, and the buffer's length is passed alongside it. A null from
 * SendCommand means no reply came, and a non-null reply still fails unless CheckResponse accepts
 * it. Replies feed shared state: counter values go into ValidatorHelpers, accepted denomination
 * changes mark entries in channels, and WaitForIdle polls the isBusy flag, which only other code
 * sets to true.
 */
namespace App.BillValidation
{
    using com.SydaRo.Lib;
    using ITLlib;
    using System;
    using System.Threading;

    internal partial class BillValidator
    {
        /// <summary>
        /// Sends command 12 with option b as its one parameter. Options 0 and 1 store the four-byte
        /// reply value as NoteCashboxAmount or NotePayoutAmount, option 2 only logs it, and any
        /// other value is sent with the default log label. All logging is skipped while
        /// ValidatorHelpers.NoteUnitOffline is set.
        /// </summary>
        internal void SendOptionByte(byte b)
        {
            string str = StringDecoder.Decode("");
            switch (b)
            {
                case 0:
                    str = StringDecoder.Decode("");
                    break;

                case 1:
                    str = StringDecoder.Decode("");
                    break;

                case 2:
                    str = StringDecoder.Decode("");
                    break;
            }
            byte[] buffer = new byte[] { 12, b };
            if (!ValidatorHelpers.NoteUnitOffline)
            {
                MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + str + StringDecoder.Decode("") });
            }
            SSP_COMMAND ssp_command = this.SendCommand(buffer, 2, null);
            if (ssp_command == null)
            {
                if (!ValidatorHelpers.NoteUnitOffline)
                {
                    MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + str + StringDecoder.Decode("") });
                }
            }
            else if (this.CheckResponse(ssp_command))
            {
                uint num;
                // Reverses reply bytes 1 to 4 in place, leaving byte 0 alone, so the device's
                // most-significant-first bytes read correctly on a little-endian machine. For
                // example, 00 00 01 F4 becomes F4 01 00 00, and ToUInt32 then gives 500. The later
                // reads depend on this reversal having run exactly once.
                Array.Reverse(ssp_command.ResponseData, 1, 4);
                if (!ValidatorHelpers.NoteUnitOffline)
                {
                    MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + str + StringDecoder.Decode("") + BitConverter.ToUInt32(ssp_command.ResponseData, 1).ToString() });
                }
                switch (b)
                {
                    case 0:
                        num = BitConverter.ToUInt32(ssp_command.ResponseData, 1);
                        ValidatorHelpers.NoteCashboxAmount = num.ToString();
                        break;

                    case 1:
                        num = BitConverter.ToUInt32(ssp_command.ResponseData, 1);
                        ValidatorHelpers.NotePayoutAmount = num.ToString();
                        break;
                }
            }
            else
            {
                if (!ValidatorHelpers.NoteUnitOffline)
                {
                    MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                }
            }
        }

        /// <summary>
        /// Sends a fixed six-byte frame whose last byte is 1 when b is true and 0 otherwise.
        /// Returns true only when the device replies and CheckResponse accepts the reply.
        /// </summary>
        internal bool SetChannelSettings(bool b)
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + (b ? StringDecoder.Decode("") : StringDecoder.Decode("")) });
            byte[] buffer = new byte[] { 0x30, 5, 0x81, 0x10, 0x11, b ? (byte) 1 : (byte) 0 };
            SSP_COMMAND ssp_command = this.SendCommand(buffer, 6, null);
            if (ssp_command == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return false;
            }
            if (this.CheckResponse(ssp_command))
            {
                MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + (b ? StringDecoder.Decode("") : StringDecoder.Decode("")) });
                return true;
            }
            MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
            return false;
        }

        /// <summary>
        /// Returns the byte at ResponseData[1], which lies in 0..255, or -1 on no reply or a
        /// rejected reply. Because -1 is outside the byte range, callers can tell failure apart
        /// from any real value.
        /// </summary>
        private int ReadChannelValue()
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            byte[] buffer = new byte[] { 0x30, 5, 0x81, 0x10, 1 };
            SSP_COMMAND ssp_command = this.SendCommand(buffer, 5, null);
            if (ssp_command == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return -1;
            }
            if (this.CheckResponse(ssp_command))
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + ssp_command.ResponseData[1] });
                return ssp_command.ResponseData[1];
            }
            MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
            return -1;
        }

        /// <summary>
        /// Sends command 0x3b to set note value b with the three-character code c, where d sets the
        /// stack flag. c needs at least three elements, or indexing throws before anything is sent,
        /// and each char is cast to byte, keeping only its low 8 bits.
        /// </summary>
        internal bool SetDenomination(int b, char[] c, bool d)
        {
            NoteRequest request = new NoteRequest();
            request.note = b;
            request.stack = d;
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(request.note) + StringDecoder.Decode("") + new string(c) + (request.stack ? StringDecoder.Decode("") : StringDecoder.Decode("")) });
            byte[] buffer = new byte[9];
            buffer[0] = 0x3b;
            buffer[1] = request.stack ? (byte) 1 : (byte) 0;
            // BitConverter.GetBytes uses the machine's byte order, so on little-endian hardware a
            // note of 500 goes out as F4 01 00 00.
            byte[] bytes = BitConverter.GetBytes(request.note);
            buffer[2] = bytes[0];
            buffer[3] = bytes[1];
            buffer[4] = bytes[2];
            buffer[5] = bytes[3];
            buffer[6] = (byte) c[0];
            buffer[7] = (byte) c[1];
            buffer[8] = (byte) c[2];

            SSP_COMMAND ssp_command = this.SendCommand(buffer, 9, null);
            if (ssp_command == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return false;
            }
            if (this.CheckResponse(ssp_command))
            {
                // Each Bill in channels is passed to request.MarkMatching only after the device
                // accepts, so local channel state changes only on success.
                this.channels.ForEach(new Action<Bill>(request.MarkMatching));

                MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(request.note) + StringDecoder.Decode("") + new string(c) + (request.stack ? StringDecoder.Decode("") : StringDecoder.Decode("")) });
                return true;
            }
            MitaTia.WriteLog(-1, new string[] { string.Concat(new object[] { StringDecoder.Decode(""), DeviceHelpers.FormatAmount(request.note), StringDecoder.Decode(""), new string(c), request.stack ? StringDecoder.Decode("") : StringDecoder.Decode("") }) });
            return false;
        }

        /// <summary>
        /// Sends command 1 and then waits for isBusy to become true. It returns 0 and clears the
        /// flag if that happens, and -1 on no reply or timeout.
        /// </summary>
        internal int WaitForIdle()
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            byte[] buffer = new byte[1];
            buffer[0] = 1;
            // Clears the flag before sending, so a value left over from an earlier exchange cannot
            // end the wait at once.
            this.isBusy = false;
            SSP_COMMAND ssp_command = this.SendCommand(buffer, 1, null);
            if (ssp_command == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return -1;
            }
            // 150 checks at 200 ms each gives a wait of about 30 seconds before giving up.
            int num = 150;
            int i = 0;
            do
            {
                i++;
                Thread.Sleep(200);
            }
            while ((i < num) && !this.isBusy);
            if (this.isBusy)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                this.isBusy = false;
                return 0;
            }
            MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
            return -1;
        }

        /// <summary>
        /// Sends the single-byte command 0x11 and reports true only for an accepted reply.
        /// </summary>
        private bool EnableDevice()
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            byte[] buffer = new byte[] { 0x11 };
            SSP_COMMAND ssp_command = this.SendCommand(buffer, 1, null);
            if (ssp_command == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return false;
            }
            if (this.CheckResponse(ssp_command))
            {
                MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                return true;
            }
            MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
            return false;
        }

        /// <summary>
        /// Sends command 6 with version b. The return value depends only on the reply, while
        /// NoteUnitOffline only suppresses the logging.
        /// </summary>
        internal bool SetProtocolVersion(byte b)
        {
            if (!ValidatorHelpers.NoteUnitOffline)
            {
                MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + b + StringDecoder.Decode("") });
            }
            byte[] buffer = new byte[] { 6, b };
            SSP_COMMAND ssp_command = this.SendCommand(buffer, 2, null);
            if (ssp_command == null)
            {
                if (!ValidatorHelpers.NoteUnitOffline)
                {
                    MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                }
                return false;
            }
            if (this.CheckResponse(ssp_command))
            {
                if (!ValidatorHelpers.NoteUnitOffline)
                {
                    MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                }
                return true;
            }
            if (!ValidatorHelpers.NoteUnitOffline)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
            }
            return false;
        }

        /// <summary>
        /// Builds a nine-byte frame: the code 0x33, four value bytes from
        /// DeviceHelpers.GetIntBytes, three bytes from c, and a final byte of 0x19 when d is true
        /// and 0x58 otherwise. c must hold at least three chars.
        /// </summary>
        private bool RouteNote(int b, char[] c, bool d)
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            byte[] buffer = new byte[9];
            buffer[0] = 0x33;
            byte[] bytes = DeviceHelpers.GetIntBytes(b);
            buffer[1] = bytes[0];
            buffer[2] = bytes[1];
            buffer[3] = bytes[2];
            buffer[4] = bytes[3];
            buffer[5] = (byte) c[0];
            buffer[6] = (byte) c[1];
            buffer[7] = (byte) c[2];
            buffer[8] = d ? ((byte) 0x19) : ((byte) 0x58);
            SSP_COMMAND ssp_command = this.SendCommand(buffer, 9, null);
            if (ssp_command == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return false;
            }
            if (this.CheckResponse(ssp_command))
            {
                MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(b) + StringDecoder.Decode("") + new string(c) + StringDecoder.Decode("") });
                return true;
            }
            MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
            return false;
        }

        /// <summary>
        /// ShowRed, ShowGreen and ShowBlue each pass 0xff in one of the three SetBezelColour
        /// arguments and 0 in the other two.
        /// </summary>
        private void ShowRed()
        {
            this.SetBezelColour(0xff, 0, 0);
        }

        internal void ShowGreen()
        {
            this.SetBezelColour(0, 0xff, 0);
        }

        internal void ShowBlue()
        {
            this.SetBezelColour(0, 0, 0xff);
        }

        /// <summary>
        /// Sends a frame of d + 3 bytes: 70, then b, then the first d bytes of c, then 0x19 when n
        /// is true and 0x58 otherwise. c must hold at least d bytes. For example, d = 4 gives seven
        /// bytes with the trailing byte at index 6. Because d is a byte, the frame is at most 258
        /// bytes.
        /// </summary>
        internal bool SendFramedCommand(byte b, byte[] c, byte d, bool n)
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            // Sets the bezel before the frame is sent, whatever the outcome, and nothing in this
            // method sets it back.
            this.ShowRed();
            byte[] buffer = new byte[d + 3];
            buffer[0] = 70;
            buffer[1] = b;
            int index = 2;
            for (int i = 0; i < d; i++)
            {
                buffer[index++] = c[i];
            }
            if (n)
            {
                buffer[index++] = 0x19;
            }
            else
            {
                buffer[index++] = 0x58;
            }
            SSP_COMMAND ssp_command = this.SendCommand(buffer, d + 3, null);
            if (ssp_command == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return false;
            }
            if (this.CheckResponse(ssp_command))
            {
                MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                return true;
            }
            MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
            return false;
        }
    }
}

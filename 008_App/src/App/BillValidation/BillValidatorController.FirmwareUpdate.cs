/*
 * Drives a firmware upgrade of the validator and supplies small command helpers for it. update
 * fetches a text listing, downloads the file named on its second line and checks the file's
 * header. It then talks to the device first through SendCommand over the shared sspCommand link,
 * and afterwards through a raw SerialPort at 38400 baud, streaming a RAM section and then code
 * blocks with XOR checksums. After closing the raw port it reopens the command link and polls
 * RequestStatus until the device answers. SetProtocolVersion, SetBaudRate and RequestStatus each
 * send one command and judge success with CheckResponseStatus, while CloseSerialPort closes the
 * validator's port and logs any error.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.IO;
using ITLlib;

using com.SydaRo.Lib;

namespace App.BillValidation
{
    /// <summary>
    /// 升级程序，负责执行升级动作
    /// </summary>
    internal partial class BillValidatorController
    {
        /// <summary>
        /// 升级程序
        /// 失败时返回负值
        /// 成功返回0
        /// </summary>
        /// <returns></returns>
        public int update()
        {
            // The return code r starts at -1 and is decremented after each passed check, so each
            // early exit gives a distinct negative value: a bad version line returns -1, a failed
            // download -2, a bad header -3, and so on; inside the code-block loop the value also
            // depends on which block was reached.
            MitaTia.WriteLog(10, "正在验证升级文件...");
            MitaTia.WriteLog(10, "开始验证升级文件：" + ValidatorHelpers.LowestCoinValue.ToString(StringDecoder.Decode("2ı")) + StringDecoder.Decode("*ŷɺ͵"));

            string listing = ValidatorHelpers.DownloadText(StringDecoder.Decode("") + ValidatorHelpers.LowestCoinValue.ToString(StringDecoder.Decode("2ı")) + StringDecoder.Decode("*ŷɺ͵"));
            string[] lines = listing.Split('\n');
            int r = -1;
            float version;
            // Parsing uses the invariant culture so the decimal point reads the same under any
            // machine locale.
            if (!float.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out version))
            {
                MitaTia.WriteLog(0, StringDecoder.Decode(""));
                return r;
            }
            r--;

            string fn = lines[1];
            // The same name serves as the local path, so the file is read back from the working
            // directory below.
            if (!ValidatorHelpers.DownloadFileIfMissing(StringDecoder.Decode("") + fn, fn))
            {
                MitaTia.WriteLog(0, StringDecoder.Decode("") + fn + StringDecoder.Decode(""));
                return r;
            }
            r--;

            MitaTia.WriteLog(10, StringDecoder.Decode(""));
            byte[] file = File.ReadAllBytes(lines[1]);
            // The first three bytes of the file must match fixed values before anything is sent to
            // the device.
            if (file[0] != 73 || file[1] != 84 || file[2] != 76)
            {
                MitaTia.WriteLog(0, StringDecoder.Decode("") + lines[1] + StringDecoder.Decode(""));
                return r;
            }
            r--;

            // The command link is opened only when IsPortReady reports that it is not already
            // open.
            if (!ValidatorHelpers.IsPortReady && !ValidatorHelpers.OpenSspPort(sspCommand, true))
            {
                MitaTia.WriteLog(0, StringDecoder.Decode(""));
                return r;
            }
            r--;

            MitaTia.WriteLog(10, StringDecoder.Decode(""));
            if (!ReadSerialNumber())
            {
                MitaTia.WriteLog(0, StringDecoder.Decode(""));
                return r;
            }
            r--;

            MitaTia.WriteLog(10, StringDecoder.Decode(""));
            // The reply to this two-byte command carries the block size used later for the code
            // stage.
            byte[] commandBytes = new byte[2];
            commandBytes[0] = 11;
            commandBytes[1] = 3;
            ITLlib.SSP_COMMAND response = SendCommand(commandBytes, 2, null);
            if (!CheckResponseStatus(response))
            {
                MitaTia.WriteLog(0, StringDecoder.Decode(""));
                return r;
            }
            r--;

            // Block size is little-endian in reply bytes 1 and 2: bytes 0x00 and 0x08 give 0x0800
            // = 2048.
            short blockSize = response.ResponseData[1];
            blockSize += (short)(response.ResponseData[2] << 8);
            MitaTia.WriteLog(10, StringDecoder.Decode(""));

            // The first 128 bytes of the file, its header, go out as one command; the same header
            // is sent again over the raw port later.
            commandBytes = new byte[128];
            for (int i = 0; i < 128; i++)
            {
                commandBytes[i] = file[i];
            }
            response = SendCommand(commandBytes, 128, null);
            if (!CheckResponseStatus(response))
            {
                MitaTia.WriteLog(0, StringDecoder.Decode(""));
                return r;
            }
            r--;

            Thread.Sleep(50);
            MitaTia.WriteLog(10, StringDecoder.Decode(""));
            // The RAM section length is read big-endian from header bytes 7 to 10: bytes 00 00 01
            // 90 give 400.
            int ramLength = 0;
            ramLength += file[7] << 24;
            ramLength += file[8] << 16;
            ramLength += file[9] << 8;
            ramLength += file[10];
            MitaTia.WriteLog(10, StringDecoder.Decode(""));

            // From here the device is driven over a separate SerialPort on the same port name at
            // 38400 baud; if opening fails the method returns before the try/finally, so no close
            // is attempted.
            ValidatorHelpers.TryLockComPort(true, false);
            SerialPort port = new SerialPort(ValidatorHelpers.ComPortName);
            port.BaudRate = 38400;
            try
            {
                if (!port.IsOpen)
                {
                    port.Open();
                }
            }
            catch (Exception ex)
            {
                MitaTia.WriteLog(-1, StringDecoder.Decode("") + ex.Message + StringDecoder.Decode(""));
                return r;
            }
            int attempt;
            try
            {
                r--;

                Thread.Sleep(20);
                // The RAM section starts at offset 128, right after the header; 400 RAM bytes give
                // 3 full 128-byte writes plus a 16-byte remainder.
                short ramBlocks = (short)(ramLength / 128);
                short ramRemainder = (byte)(ramLength % 128);
                byte[] buffer = new byte[128];
                // checksum is the XOR of every RAM byte sent, across full blocks and the
                // remainder, and must equal the first byte the device replies with.
                byte checksum = 0;
                int block = 0;
                try
                {
                    MitaTia.WriteLog(10, StringDecoder.Decode(""));
                    for (block = 0; block < ramBlocks; block++)
                    {
                        for (int j = 0; j < 128; j++)
                        {
                            buffer[j] = file[128 + block * 128 + j];
                            checksum ^= buffer[j];
                        }
                        // Progress uses integer division, so block 1 of 3 logs 33.
                        MitaTia.WriteLog(10, StringDecoder.Decode("") + block + StringDecoder.Decode(".") + ramBlocks + StringDecoder.Decode(")") + (block * 100 / ramBlocks) + StringDecoder.Decode("'Ĩ"));
                        port.Write(buffer, 0, 128);
                        Thread.Sleep(5);
                    }
                    if (ramRemainder != 0)
                    {
                        // block equals ramBlocks after the loop, so the remainder continues from
                        // the next offset; only the first ramRemainder bytes of the reused buffer
                        // are refreshed and written.
                        for (int j = 0; j < ramRemainder; j++)
                        {
                            buffer[j] = file[128 + block * 128 + j];
                            checksum ^= buffer[j];
                        }
                        MitaTia.WriteLog(10, StringDecoder.Decode("") + block + StringDecoder.Decode(""));
                        port.Write(buffer, 0, ramRemainder);
                    }
                }
                catch (Exception ex)
                {
                    MitaTia.WriteLog(-1, StringDecoder.Decode("") + ex.Message + StringDecoder.Decode(""));
                    return r;
                }
                r--;

                // When ReadResponse returns null, the method exits with the current code.
                byte[] reply = ReadResponse(port, 2, StringDecoder.Decode(""));
                if (reply == null)
                {
                    return r;
                }
                r--;
                if (reply[0] != checksum)
                {
                    MitaTia.WriteLog(-1, StringDecoder.Decode("") + reply[0].ToString(StringDecoder.Decode("Y")) + StringDecoder.Decode("#ļ") + checksum.ToString(StringDecoder.Decode("Y")) + StringDecoder.Decode("*Ĉȋ"));
                    return r;
                }
                r--;

                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                // After a 2.5 s pause up to 100 bytes are read, and that result is discarded
                // because reply is overwritten by the next read.
                Thread.Sleep(2500);
                reply = ReadResponse(port, 100, StringDecoder.Decode(""));
                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                // Header byte 6 is sent alone, and the device must answer with the byte 50 before
                // the full header is resent.
                buffer[0] = file[6];
                port.Write(buffer, 0, 1);
                reply = ReadResponse(port, 1, StringDecoder.Decode(""));
                if (reply == null)
                {
                    return r;
                }
                r--;
                if (reply[0] != 50)
                {
                    MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                    return r;
                }
                r--;

                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                port.Write(file, 0, 128);
                reply = ReadResponse(port, 1, StringDecoder.Decode(""));
                if (reply == null)
                {
                    return r;
                }
                r--;
                if (reply[0] != 50)
                {
                    MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                    return r;
                }
                r--;

                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                // Code starts at offset 128 + ramLength and is sent in blockSize chunks; the count
                // uses integer division, so 10000 code bytes with a blockSize of 2048 give 4
                // blocks.
                int codeLength = file.Length - ramLength - 128;
                short blockCount = (short)(codeLength / blockSize);
                MitaTia.WriteLog(10, StringDecoder.Decode("") + blockCount);
                MitaTia.WriteLog(10, StringDecoder.Decode(""));
                attempt = 10;
                for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
                {
                    MitaTia.WriteLog(10, StringDecoder.Decode("") + blockIndex + StringDecoder.Decode(".") + blockCount + StringDecoder.Decode("\"ĩ") + Math.Floor(blockIndex * 100d / blockCount) + StringDecoder.Decode("'Ĩ"));
                    // Each block's checksum restarts at zero and covers blockSize / 128 packets of
                    // 128 bytes; a blockSize of 2048 gives 16 packets.
                    checksum = 0;
                    int packets = blockSize / 128;
                    for (int packet = 0; packet < packets; packet++)
                    {
                        for (int j = 0; j < 128; j++)
                        {
                            buffer[j] = file[128 + ramLength + blockIndex * blockSize + j + packet * 128];
                            checksum ^= buffer[j];
                        }
                        port.Write(buffer, 0, 128);
                        Thread.Sleep(5);
                    }
                    // The block's XOR checksum goes out as a single byte in buffer[0], and the
                    // device must echo the same value before the next block is sent.
                    buffer[0] = checksum;
                    port.Write(buffer, 0, 1);
                    reply = ReadResponse(port, 1, StringDecoder.Decode(""));
                    if (reply == null)
                    {
                        return r;
                    }
                    r--;
                    if (reply[0] != checksum)
                    {
                        MitaTia.WriteLog(-1, StringDecoder.Decode("") + attempt + StringDecoder.Decode(""));
                        return r;
                    }
                    r--;
                }
            }
            finally
            {
                // The raw port is closed on every path that leaves the try, including the early
                // returns inside it.
                port.Close();
            }
            MitaTia.WriteLog(10, "软件更新成功");

            //--升级结束--
            bool ok = true;
            attempt = 0;
            // The command link is reopened and status is polled up to 20 times, 500 ms apart,
            // about 10 s in all; 0 is returned on the first good status, otherwise the last error
            // code.
            ValidatorHelpers.OpenSspPort(sspCommand, true);
            while (ok && attempt < 20)
            {
                if (RequestStatus())
                {
                    return 0;
                }
                attempt++;
                Thread.Sleep(500);//循环检测直到设备正常返回，完成升级。
            }
            return r;
        }

        //--检验指令--
        internal bool SetProtocolVersion(byte cmd)
        {
            // The logs around the send are skipped while CoinUnitOffline is set, but the success
            // log at the end is always written.
            if (!ValidatorHelpers.CoinUnitOffline)
            {
                MitaTia.WriteLog(10, "SSP command to send:" + cmd);
            }

            // The command is two bytes, 0x06 followed by cmd; the result is false when no reply
            // arrives or its status fails.
            byte[] commandBytes = { 0x06, cmd };

            ITLlib.SSP_COMMAND command = SendCommand(commandBytes, 2, null);
            if (command == null)
            {
                if (!ValidatorHelpers.CoinUnitOffline)
                {
                    MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                }
                return false;
            }
            if (CheckResponseStatus(command) == false)
            {
                if (!ValidatorHelpers.CoinUnitOffline)
                {
                    MitaTia.WriteLog(-1, "错误的指令");
                }
                return false;
            }
            MitaTia.WriteLog(10, "指令正确.." + cmd);
            return true;
        }

        //--关闭串口方法--
        private void CloseSerialPort()
        {
            // Any exception from closing is logged and caught, so it does not propagate from this
            // method.
            try
            {
                MitaTia.WriteLog(10, "close comport...");
                ValidatorHelpers.Validator.CloseComPort();
            }
            catch (Exception ex)
            {
                MitaTia.WriteLog(10, "close comport meets exception ... msg= " + ex.Message);
            }
        }

        /// <summary>
        /// Sends 0x4d, rate, 0x1 and, on success, records the host baud rate in
        /// ValidatorHelpers.BaudRate: rate 0 maps to 9600 and any other value to 38400, then it
        /// waits 100 ms.
        /// </summary>
        private bool SetBaudRate(byte rate)
        {
            MitaTia.WriteLog(10, " Start to check baudrate... ");
            byte[] commandBytes = new byte[3];
            commandBytes[0] = 0x4d;
            commandBytes[1] = rate;
            commandBytes[2] = 0x1;
            ITLlib.SSP_COMMAND command = SendCommand(commandBytes, 3, null);
            if (command == null)
            {
                MitaTia.WriteLog(-1, "中括号错误");
                return false;
            }

            if (CheckResponseStatus(command) == false)
            {
                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                return false;
            }
            if (rate == 0x0)
            {
                ValidatorHelpers.BaudRate = 9600;
            }
            else
            {
                ValidatorHelpers.BaudRate = 38400;
            }
            MitaTia.WriteLog(10, " grain. checkbaudrate with baudrate = " + ValidatorHelpers.BaudRate + StringDecoder.Decode(")") + rate + StringDecoder.Decode("("));
            Thread.Sleep(100);
            return true;
        }

        private bool RequestStatus()
        {
            // The one-byte 0x11 command is written into the shared sspCommand object, overwriting
            // its previous data, and passed as the command object instead of a byte array; true
            // only when a reply arrives with a passing status.
            sspCommand.CommandData[0x0] = 0x11;
            sspCommand.CommandDataLength = 0x1;
            ITLlib.SSP_COMMAND response = SendCommand(null, 0x0, sspCommand);
            if (response == null)
            {
                return false;
            }

            if (CheckResponseStatus(response) == false)
            {
                return false;
            }
            return true;
        }
    }
}

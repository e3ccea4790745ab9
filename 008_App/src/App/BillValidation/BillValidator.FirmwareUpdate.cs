/*
 * Downloads a text manifest and, if it lists a firmware version newer than the validator's current
 * one, downloads the named file and loads it into the note validator. Preparation goes through the
 * SSP command path: `EnableDevice`, `SendCommand` and `CheckResponse`. The file itself is streamed
 * over a raw `SerialPort` opened on the same port name, in 128-byte blocks with XOR checksums.
 * After each write, a `SerialReader` thread fills the shared `reader.response` buffer, and the
 * main thread polls it with a bounded wait. The result is 0 when `sspEnd` finally succeeds,
 * otherwise a negative counter that records how far the sequence got.
 */
using System;
using System.Globalization;

using System.Threading;
using System.IO;

using System.IO.Ports;
using ITLlib;

namespace App.BillValidation
{
    partial class BillValidator
    {

        #region Atualiza Software Noteiro

        /// <summary>
        /// Builds an 8-byte command: a fixed lead byte, the four bytes `DeviceHelpers.GetIntBytes`
        /// returns for `_total`, then the first three chars of `comandos` cut to bytes. `comandos`
        /// must therefore hold at least three chars. It returns `ResponseData[1]` of the reply, or
        /// 0 when sending fails or `CheckResponse` rejects the reply, so a genuine reply value of 0
        /// cannot be told apart from failure.
        /// </summary>
        private int SendQuery(int _total, char[] comandos)
        {
            byte[] v;
            byte[] totalBytes;
            int valueI;
            SSP_COMMAND sspC = null;

            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });

            v = new byte[8];
            v[0] = 0x35;
            totalBytes = DeviceHelpers.GetIntBytes(_total);

            v[1] = totalBytes[0];
            v[2] = totalBytes[1];
            v[3] = totalBytes[2];
            v[4] = totalBytes[3];
            // Each char is cast straight to a byte, so only its low 8 bits are sent.
            v[5] = (byte)comandos[0];
            v[6] = (byte)comandos[1];
            v[7] = (byte)comandos[2];
            if ((sspC = SendCommand(v, 8, null)) == null)
            {
                com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return 0;
            }
            if (!CheckResponse(sspC))
            {
                com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return 0;
            }
            valueI = sspC.ResponseData[1];

            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            return valueI;
        }


        /// <summary>
        /// Runs the whole update, and its return value encodes progress. `tot` starts at -1 and is
        /// decremented after each step that passes, so an early exit returns the value reached so
        /// far. For example, an unparsable version line returns -1, a version that is not newer
        /// returns -2, and a failed file download returns -3. 0 is returned only when `sspEnd`
        /// succeeds at the end.
        /// </summary>
        private int RunFirmwareUpdate()
        {
            SerialReader reader = new SerialReader();

            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            string[] input = ValidatorHelpers.DownloadText(StringDecoder.Decode("")).Split('\n');


            int tot = -1;

            //Verifica versão nova
            float res;
            if (!float.TryParse(input[0], NumberStyles.Float, CultureInfo.InvariantCulture, out res))
            {
                com.SydaRo.Lib.MitaTia.WriteLog(0, new string[] { StringDecoder.Decode("") });
                return tot;
            }
            tot--;

            // An equal version counts as not newer, so the update runs only when the manifest
            // version is strictly greater.
            if (res <= ValidatorHelpers.NoteFirmwareVersion)
            {
                com.SydaRo.Lib.MitaTia.WriteLog(0, new string[] { StringDecoder.Decode("") + ValidatorHelpers.NoteFirmwareVersion + StringDecoder.Decode("") + res + StringDecoder.Decode("") });
                return tot;
            }
            tot--;

            string firm = input[1];

            // The file is looked up under the manifest name as a local path. The same name is
            // later passed to `File.ReadAllBytes`.
            if (!ValidatorHelpers.DownloadFileIfMissing(StringDecoder.Decode("") + firm, firm))
            {
                com.SydaRo.Lib.MitaTia.WriteLog(0, new string[] { StringDecoder.Decode("") + firm + StringDecoder.Decode("") });
                return tot;
            }
            tot--;
            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            if (!EnableDevice())
            {
                com.SydaRo.Lib.MitaTia.WriteLog(0, new string[] { StringDecoder.Decode("") });
                return tot;
            }
            tot--;
            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });



            // File layout as used below: a 128-byte header, then `firmware_length` bytes of the
            // first section, then the remaining bytes sent in fixed-size packets.
            byte[] fullPacket = File.ReadAllBytes(input[1]);


            // The file is rejected unless its first three bytes are the characters 'I', 'T', 'L'.
            if (fullPacket[0] != 'I' || fullPacket[1] != 'T' || fullPacket[2] != 'L')
            {
                com.SydaRo.Lib.MitaTia.WriteLog(0, new string[] { StringDecoder.Decode("") + input[1] + StringDecoder.Decode("") });
                return tot;
            }
            tot--;
            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });

            // Envia comando
            byte[] x = { (byte)(11), (byte)(3) };



            // The reply to this two-byte command supplies the packet size used in the final phase.
            SSP_COMMAND sspC = SendCommand(x, 2, null);

            if (!CheckResponse(sspC))
            {
                com.SydaRo.Lib.MitaTia.WriteLog(0, new string[] { StringDecoder.Decode("") });
                return tot;
            }
            tot--;
            Int16 total_packets;
            // The packet size is read little-endian from `ResponseData[1]` (low byte) and
            // `ResponseData[2]` (high byte). For example, bytes 0x00, 0x04 give 1024.
            total_packets = (Int16)(sspC.ResponseData[1] + (sspC.ResponseData[2] << 8));
            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });

            // The 128-byte file header is sent first as a single SSP command.
            x = new byte[128];
            for (int i = 0; i < 128; i++)
                x[i] = fullPacket[i];


            sspC = SendCommand(x, 128, null);


            if (!CheckResponse(sspC))
            {
                com.SydaRo.Lib.MitaTia.WriteLog(0, new string[] { StringDecoder.Decode("") });
                return tot;
            }
            tot--;
            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });


            int firmware_length = 0;

            // `firmware_length` is read big-endian from header bytes 7 to 10. For example, bytes
            // 00 00 03 E8 give 1000.
            firmware_length = fullPacket[7] << 24;
            firmware_length += fullPacket[8] << 16;
            firmware_length += fullPacket[9] << 8;
            firmware_length += (int)fullPacket[10];
            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });


            //Pacotes de 128 bytes

            ValidatorHelpers.TryLockComPort(false, false);
            // `ValidatorHelpers.TryLockComPort` is called first; from this point the file is
            // written to the raw port with the default `SerialPort` settings rather than through
            // `SendCommand`.
            reader.sport = new SerialPort(ValidatorHelpers.ComPortName);
            try
            {
                reader.sport.Open();
            }
            catch (Exception e)
            {
                com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + e.Message + StringDecoder.Decode("") });
                return tot;
            }


            // The `finally` block closes the raw port on every path once it has opened, including
            // each early return inside.
            try
            {
                tot--;

                // The first section goes out as whole 128-byte blocks from offset 128. For
                // `firmware_length` 1000, that is 7 blocks (896 bytes) here and 104 leftover bytes
                // below.
                Int16 total = (Int16)(firmware_length / 128);
                byte[] bResponse = new byte[128];
                byte checksum = 0;


                try
                {
                    for (int j = 0; j < total; j++)
                    {

                        for (int i = 0; i < 128; i++)
                        {
                            bResponse[i] = fullPacket[128 + j * 128 + i];
                            // `checksum` is an XOR over every first-section byte sent, whole
                            // blocks and leftover alike. It is compared with the device's reply
                            // further down.
                            checksum ^= bResponse[i];
                        }

                        reader.sport.Write(bResponse, 0, 128);
                    }
                }
                catch (Exception err)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + err.Message + StringDecoder.Decode("") });
                    return tot;
                }


                tot--;

                // The remainder is always 0 to 127, so the byte cast cannot truncate. Only the
                // first `leftOver` bytes of the reused buffer are written.
                byte leftOver = (byte)(firmware_length % 128);
                if (leftOver > 0)
                {
                    for (int i = 0; i < leftOver; i++)
                    {
                        bResponse[i] = fullPacket[128 + total * 128 + i];
                        checksum ^= bResponse[i];
                    }
                    try
                    {
                        reader.sport.Write(bResponse, 0, (int)leftOver);
                    }
                    catch (Exception er)
                    {
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + er.Message + StringDecoder.Decode("") });
                        return tot;
                    }
                    tot--;
                }

                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                //Espera X segundos ou até o fim da atualização
                reader.response = new byte[128];
                Thread t = new Thread(reader.ReadAck);
                t.Name = "sspLoadFirmware_spot1_first";
                t.Start();

                // Each wait polls 20 times at 50 ms, allowing about one second. A reader thread
                // still alive after that is aborted and the update stops.
                for (int i = 0; t.IsAlive && i < 20; i++)
                    Thread.Sleep(50);

                if (t.IsAlive)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    try
                    {
                        t.Abort();
                    }
                    catch (Exception e)
                    {
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + e.Message + StringDecoder.Decode("") });
                    }
                    return tot;
                }
                tot--;


                // The device must echo the XOR of the first section as its first reply byte.
                if (reader.response[0] != checksum)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + reader.response[0].ToString(StringDecoder.Decode("")) + StringDecoder.Decode("") + checksum.ToString(StringDecoder.Decode("")) + StringDecoder.Decode("") });
                    return tot;
                }
                tot--;

                // After a fixed 2.5 s pause, header byte 6 is sent alone as a one-byte write from
                // the reused buffer.
                Thread.Sleep(2500);
                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                bResponse[0] = fullPacket[6];
                reader.sport.Write(bResponse, 0, 1);
                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });

                t = new Thread(reader.ReadStatus);
                t.Name = "sspLoadFirmware_spot1_second";
                t.Start();

                for (int i = 0; t.IsAlive && i < 20; i++)
                    Thread.Sleep(50);

                if (t.IsAlive)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    try
                    {
                        t.Abort();
                    }
                    catch (Exception e)
                    {
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + e.Message + StringDecoder.Decode("") });
                    }
                    return tot;
                }
                tot--;


                // The status reply must be 0x32 before the header is resent over the raw port.
                if (reader.response[0] != 0x32)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    return tot;
                }
                tot--;

                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                reader.sport.Write(fullPacket, 0, 128);
                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });

                t = new Thread(reader.ReadLength);
                t.Name = "sspLoadFirmware_spot2_first";
                t.Start();

                for (int i = 0; t.IsAlive && i < 20; i++)
                    Thread.Sleep(50);

                if (t.IsAlive)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    try
                    {
                        t.Abort();
                    }
                    catch (Exception e)
                    {
                        com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + e.Message + StringDecoder.Decode("") });
                    }
                    return tot;
                }
                tot--;

                if (reader.response[0] != 0x32)
                {
                    com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                    return tot;
                }
                tot--;
                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                // The size of the second section is everything after the header and the first
                // section.
                int size = fullPacket.Length - firmware_length - 128;

                // For example, a 10240-byte second section with a packet size of 1024 gives 10
                // packets. Any remainder from the division is not sent.
                Int16 packet_total = (Int16)(size / total_packets);
                com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                int tries = 10;
                byte local_checksum;
                int local_leftover;

                for (int packet_count = 0; packet_count < packet_total; packet_count++)
                {
                    local_checksum = 0;
                    // Each packet is split into whole 128-byte blocks; a packet size of 1024 gives
                    // 8 blocks. The checksum is reset per packet so each one is verified on its
                    // own.
                    local_leftover = total_packets / 128;
                    for (int i = 0; i < local_leftover; i++)
                    {
                        for (int j = 0; j < 128; j++)
                        {
                            // The offset skips the header and the first section, then moves by
                            // `total_packets` per packet and by 128 per block.
                            bResponse[j] = fullPacket[128 + firmware_length + packet_count * total_packets + j + i * 128];
                            local_checksum ^= bResponse[j];
                        }
                        reader.sport.Write(bResponse, 0, 128);
                    }

                    // After each packet its XOR checksum is sent as one byte. The device must echo
                    // it within the one-second wait, or the update stops at that packet.
                    bResponse[0] = local_checksum;
                    reader.sport.Write(bResponse, 0, 1);
                    Thread t2 = new Thread(reader.ReadChecksum);
                    t2.Name = "sspLoadFirmware_loop" + tries;
                    t2.Start();

                    for (int j = 0; t2.IsAlive && j < 20; j++)
                        Thread.Sleep(50);

                    if (t2.IsAlive)
                    {
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                        try
                        {
                            t2.Abort();
                        }
                        catch (Exception e)
                        {
                            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + tries + StringDecoder.Decode("") + e.Message + StringDecoder.Decode("") });
                        }

                        return tot;
                    }
                    tot--;

                    if (reader.response[0] != local_checksum)
                    {
                        com.SydaRo.Lib.MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") + tries + StringDecoder.Decode("") });
                        return tot;
                    }
                    tot--;

                }
            }
            finally
            {
                reader.sport.Close();
            }
            com.SydaRo.Lib.MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });

            // `sspEnd` is tried up to 20 times, 500 ms apart, about ten seconds in all. The first
            // success returns 0.
            bool conseguiu = true;
            for (int i = 0; conseguiu && i < 20; i++)
            {
                if (this.sspEnd())
                {
                    return 0;
                }
                Thread.Sleep(500);
            }


            // Reached only when every `sspEnd` attempt failed, so the caller gets the negative
            // progress count instead of 0.
            return tot;
        }

        #endregion
    }
}

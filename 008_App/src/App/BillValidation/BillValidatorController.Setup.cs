/*
 * Brings a cash validator on an SSP serial link into service: it finds a working port speed, runs
 * the key exchange that sets up command encryption, reads the unit's setup reply into the channel
 * list and firmware fields, and sets per-value security and routing. NegotiateEncryptionKeys calls
 * SetupBaudRate first, and the key pair it stores on sspCommand exists only once every exchange
 * step has succeeded. ParseBillTable fills Units, which RemoveUnknownBills then walks and prunes
 * through SetupSecurity. All methods share one sspCommand buffer, overwriting CommandData and
 * CommandDataLength for each request, and publish results into static ValidatorHelpers fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO.Ports;
using ITLlib;
using com.SydaRo.Lib;
 
namespace App.BillValidation
{
    internal partial class BillValidatorController
    {
        /// <summary>
        /// Returns -1 when the device answers at neither speed or the port cannot be reopened, 0
        /// when it answers at 9600 but refuses the switch, and 1 when the link ends at 38400.
        /// </summary>
        private int SetupBaudRate()
        {
            // The faster rate is tried first, so a device already at 38400 needs only one status
            // request.
            sspCommand.BaudRate = 38400;
            ValidatorHelpers.OpenSspPort(sspCommand, true);
            if (!RequestStatus())
            {
                // Reached only when the status request at 38400 failed; the port is reopened at
                // the slower rate before asking again.
                sspCommand.BaudRate = 9600;
                ValidatorHelpers.OpenSspPort(sspCommand, true);

                if (!RequestStatus())
                {
                    // Zero marks the link as having no known speed for later readers of
                    // ValidatorHelpers.BaudRate.
                    ValidatorHelpers.BaudRate = 0;
                    if (!ValidatorHelpers.CoinUnitOffline)
                        MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                    return -1;
                }

                ValidatorHelpers.BaudRate = 9600;
                MitaTia.WriteLog(10, new string[] { "Baud Rate Changed to 38400" });

                // On refusal the port stays open at 9600 and BaudRate keeps 9600, so the caller
                // can go on at the slower speed; NegotiateEncryptionKeys stops only on a negative
                // result.
                if (!SetBaudRate(1))
                {
                    return 0;
                }

                // The host port must follow the device to the new speed and be reopened, or later
                // frames would be sent at the old rate.
                sspCommand.BaudRate = 38400;
                MitaTia.WriteLog(10, new string[] { "Baud Rate Changed" });

                if (!ValidatorHelpers.OpenSspPort(sspCommand, true))
                    return -1;

                ValidatorHelpers.BaudRate = 38400;
                return 1;
            }
            else
            {
                ValidatorHelpers.BaudRate = 38400;
                MitaTia.WriteLog(10, new string[] { "Baud Rate Already 38400" });
                return 1;
            }
        }
        
        internal bool NegotiateEncryptionKeys()
        {
            //First Open the port
            if (!ValidatorHelpers.CoinUnitOffline)
                MitaTia.WriteLog(10, new string[] { "OpenSSPPort:---------------" });

            // A result of 0 still lets negotiation go ahead at 9600; only -1 aborts it.
            int calc = SetupBaudRate();

            if (calc < 0)
                return false;

            if (!ValidatorHelpers.CoinUnitOffline)
                MitaTia.WriteLog(1, new string[] { "Reset device" + LogFileManager.RotationCount++ });
            // This one-byte command runs before the key steps, so the exchange starts from a
            // device that has answered cleanly.
            sspCommand.CommandData[0] = 0x11;
            sspCommand.CommandDataLength = 1;
            SSP_COMMAND response = SendCommand(null, 0, sspCommand);
            if (response == null || !CheckResponseStatus(response))
            {
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
                return false;
            }

            //Setup to negotiate key exchange for all communications
            if (!ValidatorHelpers.Validator.InitiateSSPHostKeys(sspKeys, sspCommand))
            {
                MitaTia.WriteLog(1, new string[] { "SetupRequest Fail - InitiateSSPHostKeys" });
                return false;
            }

            //Send generator
            sspCommand.CommandData[0] = 0x4A;
            // Each key step uses nine bytes: the command byte, then the eight bytes of a 64-bit
            // value copied into CommandData[1] to CommandData[8].
            sspCommand.CommandDataLength = 9;
            if (!ValidatorHelpers.CoinUnitOffline)
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
            //Send GENERATOR LSB first
            Array.Copy(BitConverter.GetBytes(sspKeys.Generator), 0, sspCommand.CommandData, 1, 8);
            // The generator, modulus and key steps must run in this order, and any failure returns
            // false before sspCommand.Key is changed.
            response = SendCommand(null, 0, sspCommand);
            if (response == null || !CheckResponseStatus(response))
            {
                if (!ValidatorHelpers.CoinUnitOffline)
                    MitaTia.WriteLog(-1, new string[] { "Generator Fail, resetting..." });
                return false;
            }

            //Send Modulus
            byte[] bytes;
            sspCommand.CommandData[0] = 0x4B;
            sspCommand.CommandDataLength = 9;
            if (!ValidatorHelpers.CoinUnitOffline)
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
            //Send modulus LSB first
            bytes = BitConverter.GetBytes(sspKeys.Modulus);
            Array.Copy(bytes, 0, sspCommand.CommandData, 1, 8);
            response = SendCommand(null, 0, sspCommand);
            if (response == null || !CheckResponseStatus(response))
            {
                MitaTia.WriteLog(-1, new string[] { "Modulus Fail, resetting..." + BitConverter.ToInt64(bytes, 0).ToString(StringDecoder.Decode("")) });
                return false;
            }

            //Send Key
            sspCommand.CommandData[0] = 0x4C;
            sspCommand.CommandDataLength = 9;
            if (!ValidatorHelpers.CoinUnitOffline)
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
            //Send keyExchange LSB first
            Array.Copy(BitConverter.GetBytes(sspKeys.HostInter), 0, sspCommand.CommandData, 1, 8);
            response = SendCommand(null, 0, sspCommand);
            if (response == null || !CheckResponseStatus(response))
            {
                if (!ValidatorHelpers.CoinUnitOffline)
                    MitaTia.WriteLog(-1, new string[] { "Key Fail, resetting..." });
                return false;
            }

            // The device's reply to the key step carries its own 64-bit value in ResponseData
            // bytes 1 to 8, read here from the shared sspCommand rather than from response.
            sspKeys.SlaveInterKey = BitConverter.ToUInt64(sspCommand.ResponseData, 1);

            // The host key is derived from sspKeys, which by now holds both the host values and
            // the device value just read.
            ValidatorHelpers.Validator.CreateSSPHostEncryptionKey(sspKeys);

            //Now ready to encrypt data
            sspCommand.Key.FixedKey = 0x0123456701234567UL;
            // Every later encrypted command uses this fixed key together with the negotiated
            // variable key.
            sspCommand.Key.VariableKey = sspKeys.KeyHost;
            MitaTia.WriteLog(1, new string[] { System.Reflection.MethodBase.GetCurrentMethod().Name });
            return true;
        }

        ///<summary>Device Setup Information</summary>
        ///<returns>bool - True for success, false for failure</returns>
        internal bool ParseBillTable()
        {
            int index;
            System.Text.StringBuilder dataString;
            byte[] commandParameters = new byte[1];
            SSP_COMMAND displayOff;
            
            MitaTia.WriteLog(10, new string[] { "DisplayOff" });
            dataString = new System.Text.StringBuilder(1000);

            commandParameters[0] = 0x05;
            displayOff = SendCommand(commandParameters, 1, null);
            if (displayOff == null || !CheckResponseStatus(displayOff))
            {
                MitaTia.WriteLog(-1, new string[] { "FAILED" });
                return false;
            }
            if (!CheckResponseStatus(displayOff))
            {
                MitaTia.WriteLog(-1, new string[] { "FAILED" });
                return false;
            }

            // Byte 0 of the reply is the status, so parsing starts at byte 1, and index advances
            // through fixed fields before the channel tables.
            index = 1;

            //Output firmware info
            dataString.Append("Firmware Version:");
            // Byte 1 is stored as unitTypeCode; codes 3, 6, 7 and 9 get names, zero gets its own
            // text and any other code gets the default text.
            this.unitTypeCode = (char)displayOff.ResponseData[index++];
            if (this.unitTypeCode == (char)0)
            {
                dataString.Append(StringDecoder.Decode(""));
            }
            else
            {
                switch ((int)this.unitTypeCode)
                {
                    case 3:
                        {
                            dataString.Append("TWO_POINTS");
                            break;
                        }
                    case 6:
                        {
                            dataString.Append("THREE_POINTS");
                            break;
                        }
                    case 7:
                        {
                            dataString.Append("FOUR_POINTS");
                            break;
                        }
                    case 9:
                        {
                            dataString.Append("SIX_POINTS");
                            break;
                        }
                    default:
                        {
                            dataString.Append("НЕТ");
                            break;
                        }
                }
            }

            dataString.AppendLine();
            dataString.Append(StringDecoder.Decode(""));

            string firmwaredecimal = "";
            // Bytes 2 to 5 become the firmware text with a dot after the first two characters, for
            // example '0','1','2','0' gives "01.20", which parses as 1.2; if parsing fails,
            // TryParse leaves CoinFirmwareVersion at 0.
            while (index <= 5)
            {
                firmwaredecimal += (char)displayOff.ResponseData[index++];
                if (index == 4)
                    firmwaredecimal += ".";
            }
            dataString.Append(firmwaredecimal);
            float.TryParse(firmwaredecimal, NumberStyles.Float, CultureInfo.InvariantCulture, out ValidatorHelpers.CoinFirmwareVersion);

            dataString.AppendLine();
            // Bytes 6 to 8 are appended as the country code; when Units ends up non-empty this
            // value is later replaced by a channel currency.
            this.countryIso = "COUNTRY_CODE";
            this.countryIso += (char)displayOff.ResponseData[index++];
            this.countryIso += (char)displayOff.ResponseData[index++];
            this.countryIso += (char)displayOff.ResponseData[index++];
            dataString.Append("COIN");

            // Byte 9 is the protocol version and byte 10 the channel count, so index is 11 when
            // the channel tables begin.
            this.protocolVersion = displayOff.ResponseData[index++];
            dataString.Append(this.protocolVersion);
            dataString.AppendLine();

            ValidatorHelpers.CoinChannelCount = displayOff.ResponseData[index++];
            dataString.Append("CC_BASE_UNIT" + ValidatorHelpers.CoinChannelCount);
            this.MaxChannel = ValidatorHelpers.CoinChannelCount;
            dataString.AppendLine();

            //Update coin channel data
            dataString.Append("CC_DATA_INFO");
            this.Units.Clear();
            // The reply holds all channel values first, two bytes each, then all currencies, three
            // bytes each; with three channels, values sit at 11, 13 and 15 and currencies at 17,
            // 20 and 23.
            for (byte ct = 0; ct < this.MaxChannel; ct++)
            {
                dataString.AppendLine();
                Bill channelData = new Bill();
                channelData.Channel = (byte)(ct + 1);
                // BitConverter reads the two value bytes in host byte order, low byte first on
                // little-endian hosts.
                channelData.Value = BitConverter.ToInt16(displayOff.ResponseData, index + ct * 2);
                channelData.Currency[0] = (char)displayOff.ResponseData[index + (2 * this.MaxChannel + ct * 3)];
                channelData.Currency[1] = (char)displayOff.ResponseData[index + 1 + (2 * this.MaxChannel + ct * 3)];
                
                channelData.Currency[2] = (char)displayOff.ResponseData[index + 2 + (2 * this.MaxChannel + ct * 3)];
                // Each channel is queried separately for its count and route, so one device round
                // trip per channel happens inside this loop.
                channelData.Count = SendQuery(channelData.Value, channelData.Currency);
                GetDenominationRoute(channelData.Value, channelData.Currency, ref channelData.Stacked);
                this.Units.Add(channelData);
                dataString.Append("CHANNEL");
                dataString.Append(channelData.Channel);
                dataString.Append(" ");
                // Values are logged divided by 100, so 500 is shown as 5.
                dataString.Append(channelData.Value / 100f);
                dataString.Append(" ");
                dataString.Append(channelData.Currency);
                // Zero means no lowest value is known yet; the field is never reset here, so a
                // lower value from an earlier call is kept.
                if (ValidatorHelpers.LowestCoinValue == 0)
                {
                    ValidatorHelpers.LowestCoinValue = channelData.Value;
                }
                else
                {
                    if (channelData.Value < ValidatorHelpers.LowestCoinValue)
                    {
                        ValidatorHelpers.LowestCoinValue = channelData.Value;
                    }
                }
            }
            // The comparison delegate is created on first use and cached in sortByValue for later
            // calls.
            this.Units.Sort(sortByValue ?? (sortByValue = new Comparison<Bill>(CompareByValue)));
            int count = this.Units.Count;
            if (count > 0)
            {
                // Taken from the first unit after sorting, so the currency of the first channel in
                // sort order wins.
                this.countryIso = new string(System.Linq.Enumerable.First<Bill>(this.Units).Currency);
            }
            MitaTia.WriteLog(10, new string[] { dataString.ToString() });
            return true;
        }

        /// <summary>
        /// Runs on the Units list built by ParseBillTable, so calling it before that leaves nothing
        /// to process.
        /// </summary>
        internal void RemoveUnknownBills()
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            // Walking backwards lets RemoveAt delete the current entry without shifting the
            // entries still to be visited.
            for (int ct = this.Units.Count - 1; ct >= 0; ct--)
            {
                // Values found in MitaTia.denominations get the flag set to true and leave Units
                // only when the device accepts the command; all other values get the flag set to
                // false and stay in the list.
                if (MitaTia.denominations.Contains(this.Units[ct].Value))
                {
                    Bill cd = this.Units[ct];
                    bool sendCommand = this.SetupSecurity(cd.Value, this.Units[ct].Currency, true);

                    if (sendCommand == true)
                    {
                        this.Units.RemoveAt(ct);
                    }
                }
                else
                {
                    this.SetupSecurity(this.Units[ct].Value, this.Units[ct].Currency, false);
                }
            }
        }
       
        /// <summary>
        /// Returns true only when a response arrives and its status check passes; a missing
        /// response and a failed status both return false.
        /// </summary>
        private bool SetupSecurity(int chanel, char[] sClass, bool sFlag)
        {
            MitaTia.WriteLog(10, new string[] { "SetupSecurity:---------------" + "<>" + sFlag });
            //Set up the channel security data
            this.sspCommand.CommandData[0] = 0x40;
            // A true flag sends 0x00 as the second byte and a false flag sends 0x01.
            if (sFlag)
            {
                this.sspCommand.CommandData[1] = 0x00;
            }
            else
            {
                this.sspCommand.CommandData[1] = 0x01;
            }
            // The value is cast to short, so values above 32767 wrap before being split into two
            // bytes.
            byte[] bytes = DeviceHelpers.GetShortBytes((short)chanel);
            sspCommand.CommandData[2] = bytes[0];
            sspCommand.CommandData[3] = bytes[1];
            sspCommand.CommandData[4] = (byte)sClass[0];
            sspCommand.CommandData[5] = (byte)sClass[1];
            sspCommand.CommandData[6] = (byte)sClass[2];
            this.sspCommand.CommandDataLength = 7;
            // The frame is seven bytes: command byte, flag byte, two value bytes and three
            // currency characters.
            SSP_COMMAND channelData = this.SendCommand(null, 0, this.sspCommand);
            if (channelData == null)
            {
                MitaTia.WriteLog(-1, new string[] { StringDecoder.Decode("") });
                return false;
            }
            if (this.CheckResponseStatus(channelData))
            {
                if (sFlag)
                {
                    MitaTia.WriteLog(-1, new string[] { "SECURE" + DeviceHelpers.FormatAmount(chanel) + " : ---- HIGH" });
                }
                else
                {
                    MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + DeviceHelpers.FormatAmount(chanel) + StringDecoder.Decode("") });
                }
                return true;
            }
            MitaTia.WriteLog(-1, new string[] { "ResponseStatus is Failure" });
            return false;
        }

        /// <summary>
        /// The byte passed in is sent as the routing parameter; 0 is logged as the cashbox and 1 as
        /// payout, while any other value is still sent, with an empty route name.
        /// </summary>
        internal void HandleStatusCode(byte i)
        {
            string route = "";
            byte b = i;

            switch (b)
            {
                case 0:
                {
                    route = "CASHBOX";
                    break;
                }
                case 1:
                {
                    route = "PAYOUT";
                    break;
                }
            }
            MitaTia.WriteLog(10, new string[] { "Set Coin Routing:" + route + StringDecoder.Decode("") });
            SSP_COMMAND channelData = SendCommand(new byte[] { 0x0C, i }, 2, null);

            if (channelData == null)
            {
                MitaTia.WriteLog(-1, new string[] { "Set Coin Routing:" + route + "FAILED" });
                return;
            }

            if (!CheckResponseStatus(channelData))
            {
                MitaTia.WriteLog(-1, new string[] { "Set Coin Routing:" + route + "FAILED" + channelData.ResponseStatus });
                return;
            }

            // Reversing bytes 1 to 4 in place lets BitConverter read them most significant first
            // on a little-endian host, for example 00 00 01 F4 becomes F4 01 00 00 and reads as
            // 500; ResponseData stays reversed afterwards.
            Array.Reverse(channelData.ResponseData, 1, 4);
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + route + " Amount : " + BitConverter.ToUInt32(channelData.ResponseData, 1).ToString() });

            // Only codes 0 and 1 store the amount, as a decimal string; other codes are logged but
            // stored nowhere.
            if (b == 0)
            {
                ValidatorHelpers.CoinCashboxAmount = BitConverter.ToUInt32(channelData.ResponseData, 1).ToString();
            }
            else if (b == 1)
            {
                ValidatorHelpers.CoinPayoutAmount = BitConverter.ToUInt32(channelData.ResponseData, 1).ToString();
            }
        }
    }
}

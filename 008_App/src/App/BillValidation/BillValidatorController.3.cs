using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using ITLlib;
using com.SydaRo.Lib;
 
namespace App.BillValidation
{
    internal partial class BillValidatorController
    {
        private int SetupBaudRate()
        {
            go.BaudRate = 38400;
            ValidatorHelpers.OpenSspPort(go, true);
            if (!RequestStatus())
            {
                go.BaudRate = 9600;
                ValidatorHelpers.OpenSspPort(go, true);

                if (!RequestStatus())
                {
                    ValidatorHelpers.BaudRate = 0;
                    if (!ValidatorHelpers.IsBusy)
                        MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
                    return -1;
                }

                ValidatorHelpers.BaudRate = 9600;
                MitaTia.WriteLog(10, new string[] { "Baud Rate Changed to 38400" });

                if (!SetBaudRate(1))
                {
                    return 0;
                }

                go.BaudRate = 38400;
                MitaTia.WriteLog(10, new string[] { "Baud Rate Changed" });

                if (!ValidatorHelpers.OpenSspPort(go, true))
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
            if (!ValidatorHelpers.IsBusy)
                MitaTia.WriteLog(10, new string[] { "OpenSSPPort:---------------" });

            int calc = SetupBaudRate();

            if (calc < 0)
                return false;

            if (!ValidatorHelpers.IsBusy)
                MitaTia.WriteLog(1, new string[] { "Reset device" + LogFileManager.RotationCount++ });
            go.CommandData[0] = 0x11;
            go.CommandDataLength = 1;
            SSP_COMMAND response = SendCommand(null, 0, go);
            if (response == null || !CheckResponseStatus(response))
            {
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
                return false;
            }

            //Setup to negotiate key exchange for all communications
            if (!ValidatorHelpers.Validator.InitiateSSPHostKeys(gp, go))
            {
                MitaTia.WriteLog(1, new string[] { "SetupRequest Fail - InitiateSSPHostKeys" });
                return false;
            }

            //Send generator
            go.CommandData[0] = 0x4A;
            go.CommandDataLength = 9;
            if (!ValidatorHelpers.IsBusy)
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
            //Send GENERATOR LSB first
            Array.Copy(BitConverter.GetBytes(gp.Generator), 0, go.CommandData, 1, 8);
            response = SendCommand(null, 0, go);
            if (response == null || !CheckResponseStatus(response))
            {
                if (!ValidatorHelpers.IsBusy)
                    MitaTia.WriteLog(-1, new string[] { "Generator Fail, resetting..." });
                return false;
            }

            //Send Modulus
            byte[] bytes;
            go.CommandData[0] = 0x4B;
            go.CommandDataLength = 9;
            if (!ValidatorHelpers.IsBusy)
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
            //Send modulus LSB first
            bytes = BitConverter.GetBytes(gp.Modulus);
            Array.Copy(bytes, 0, go.CommandData, 1, 8);
            response = SendCommand(null, 0, go);
            if (response == null || !CheckResponseStatus(response))
            {
                MitaTia.WriteLog(-1, new string[] { "Modulus Fail, resetting..." + BitConverter.ToInt64(bytes, 0).ToString(StringDecoder.Decode("")) });
                return false;
            }

            //Send Key
            go.CommandData[0] = 0x4C;
            go.CommandDataLength = 9;
            if (!ValidatorHelpers.IsBusy)
                MitaTia.WriteLog(1, new string[] { StringDecoder.Decode("") });
            //Send keyExchange LSB first
            Array.Copy(BitConverter.GetBytes(gp.HostInter), 0, go.CommandData, 1, 8);
            response = SendCommand(null, 0, go);
            if (response == null || !CheckResponseStatus(response))
            {
                if (!ValidatorHelpers.IsBusy)
                    MitaTia.WriteLog(-1, new string[] { "Key Fail, resetting..." });
                return false;
            }

            gp.SlaveInterKey = BitConverter.ToUInt64(go.ResponseData, 1);

            ValidatorHelpers.Validator.CreateSSPHostEncryptionKey(gp);

            //Now ready to encrypt data
            go.Key.FixedKey = 0x0123456701234567UL;
            go.Key.VariableKey = gp.KeyHost;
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

            index = 1;

            //Output firmware info
            dataString.Append("Firmware Version:");
            this.hh = (char)displayOff.ResponseData[index++];
            if (this.hh == (char)0)
            {
                dataString.Append(StringDecoder.Decode(""));
            }
            else
            {
                switch ((int)this.hh)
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
            while (index <= 5)
            {
                firmwaredecimal += (char)displayOff.ResponseData[index++];
                if (index == 4)
                    firmwaredecimal += ".";
            }
            dataString.Append(firmwaredecimal);
            float.TryParse(firmwaredecimal, out ValidatorHelpers.Progress);

            dataString.AppendLine();
            this.hf = "COUNTRY_CODE";
            this.hf += (char)displayOff.ResponseData[index++];
            this.hf += (char)displayOff.ResponseData[index++];
            this.hf += (char)displayOff.ResponseData[index++];
            dataString.Append("COIN");

            this.hb = displayOff.ResponseData[index++];
            dataString.Append(this.hb);
            dataString.AppendLine();

            ValidatorHelpers.CountE = displayOff.ResponseData[index++];
            dataString.Append("CC_BASE_UNIT" + ValidatorHelpers.CountE);
            this.hc = ValidatorHelpers.CountE;
            dataString.AppendLine();

            //Update coin channel data
            dataString.Append("CC_DATA_INFO");
            this.hj.Clear();
            for (byte ct = 0; ct < this.hc; ct++)
            {
                dataString.AppendLine();
                Bill channelData = new Bill();
                channelData.Channel = (byte)(ct + 1);
                channelData.Value = BitConverter.ToInt16(displayOff.ResponseData, index + ct * 2);
                channelData.Serial[0] = (char)displayOff.ResponseData[index + (2 * this.hc + ct * 3)];
                channelData.Serial[1] = (char)displayOff.ResponseData[index + 1 + (2 * this.hc + ct * 3)];
                
                channelData.Serial[2] = (char)displayOff.ResponseData[index + 2 + (2 * this.hc + ct * 3)];
                channelData.Count = iy(channelData.Value, channelData.Serial);
                ja(channelData.Value, channelData.Serial, ref channelData.Stacked);
                this.hj.Add(channelData);
                dataString.Append("CHANNEL");
                dataString.Append(channelData.Channel);
                dataString.Append(" ");
                dataString.Append(channelData.Value / 100f);
                dataString.Append(" ");
                dataString.Append(channelData.Serial);
                if (ValidatorHelpers.ActiveChannel == 0)
                {
                    ValidatorHelpers.ActiveChannel = channelData.Value;
                }
                else
                {
                    if (channelData.Value < ValidatorHelpers.ActiveChannel)
                    {
                        ValidatorHelpers.ActiveChannel = channelData.Value;
                    }
                }
            }
            this.hj.Sort(ib ?? (ib = new Comparison<Bill>(CompareByValue)));
            int count = this.hj.Count;
            if (count > 0)
            {
                this.hy = System.Linq.Enumerable.First<Bill>(this.hj).Serial.ToString();
            }
            MitaTia.WriteLog(10, new string[] { dataString.ToString() });
            return true;
        }

        internal void RemoveUnknownBills()
        {
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") });
            for (int ct = this.hj.Count - 1; ct >= 0; ct--)
            {
                if (MitaTia.denominations.Contains(this.hj[ct].Value))
                {
                    Bill cd = this.hj[ct];
                    bool sendCommand = this.SetupSecurity(cd.Value, this.hj[ct].Serial, true);

                    if (sendCommand == true)
                    {
                        this.hj.RemoveAt(ct);
                    }
                }
                else
                {
                    this.SetupSecurity(this.hj[ct].Value, this.hj[ct].Serial, false);
                }
            }
        }
       
        private bool SetupSecurity(int chanel, char[] sClass, bool sFlag)
        {
            MitaTia.WriteLog(10, new string[] { "SetupSecurity:---------------" + "<>" + sFlag });
            //Set up the channel security data
            this.go.CommandData[0] = 0x40;
            if (sFlag)
            {
                this.go.CommandData[1] = 0x00;
            }
            else
            {
                this.go.CommandData[1] = 0x01;
            }
            byte[] bytes = DeviceHelpers.GetShortBytes((short)chanel);
            go.CommandData[2] = bytes[0];
            go.CommandData[3] = bytes[1];
            go.CommandData[4] = (byte)sClass[0];
            go.CommandData[5] = (byte)sClass[1];
            go.CommandData[6] = (byte)sClass[2];
            this.go.CommandDataLength = 7;
            SSP_COMMAND channelData = this.SendCommand(null, 0, this.go);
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

            Array.Reverse(channelData.ResponseData, 1, 4);
            MitaTia.WriteLog(10, new string[] { StringDecoder.Decode("") + route + " Amount : " + BitConverter.ToUInt32(channelData.ResponseData, 1).ToString() });

            if (b == 0)
            {
                ValidatorHelpers.RegistryKeyName = BitConverter.ToUInt32(channelData.ResponseData, 1).ToString();
            }
            else if (b == 1)
            {
                ValidatorHelpers.RegistryValueName = BitConverter.ToUInt32(channelData.ResponseData, 1).ToString();
            }
        }
    }
}

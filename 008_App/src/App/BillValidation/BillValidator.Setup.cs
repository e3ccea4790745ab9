using System;
using ITLlib;
using com.SydaRo.Lib;

namespace App.BillValidation
{
    internal partial class BillValidator
    {
        internal bool NegotiateEncryptionKeys()
        {
            if (!ValidatorHelpers.IsPortReady && !ValidatorHelpers.OpenSspPort(commandStructure, true))
            {
                return false;
            }
            if (!SendSimple(0x11) || !ValidatorHelpers.Validator.InitiateSSPHostKeys(keysStructure, commandStructure))
            {
                return false;
            }
            if (!SendKey(0x4A, keysStructure.Generator) || !SendKey(0x4B, keysStructure.Modulus) || !SendKey(0x4C, keysStructure.HostInter))
            {
                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                return false;
            }
            keysStructure.SlaveInterKey = BitConverter.ToUInt64(commandStructure.ResponseData, 1);
            ValidatorHelpers.Validator.CreateSSPHostEncryptionKey(keysStructure);
            commandStructure.Key.FixedKey = 0x0123456701234567UL;
            commandStructure.Key.VariableKey = keysStructure.KeyHost;
            return true;
        }

        private bool SendKey(byte code, ulong key)
        {
            byte[] buffer = new byte[9];
            buffer[0] = code;
            BitConverter.GetBytes(key).CopyTo(buffer, 1);
            SSP_COMMAND response = SendCommand(buffer, 9, null);
            return response != null && CheckResponse(response);
        }

        private bool SendSimple(params byte[] buffer)
        {
            SSP_COMMAND response = SendCommand(buffer, buffer.Length, null);
            return response != null && CheckResponse(response);
        }

        internal bool ReadSetup()
        {
            SSP_COMMAND response = SendCommand(new byte[] { 0x05 }, 1, null);
            if (response == null || !CheckResponse(response))
            {
                return false;
            }
            byte[] data = response.ResponseData;
            unitTypeCode = (char)data[1];
            countryCodeValue = "" + (char)data[6] + (char)data[7] + (char)data[8];
            NumberOfChannels = data[12];
            int index = 13 + NumberOfChannels * 2;
            Multiplier = data[index] << 16 | data[index + 1] << 8 | data[index + 2];
            index += 4;
            channels.Clear();
            for (int i = 0; i < NumberOfChannels; i++)
            {
                char[] currency = { (char)data[index + i * 3], (char)data[index + i * 3 + 1], (char)data[index + i * 3 + 2] };
                int value = DeviceHelpers.ToInt32(data, index + NumberOfChannels * 3 + i * 4) * Multiplier;
                channels.Add(new Bill(value, (byte)(i + 1), currency, 0, false));
            }
            return true;
        }

        internal bool SetInhibits()
        {
            return SendSimple(0x02, 0xFF, 0xFF);
        }

        internal bool RequestSerialNumber()
        {
            return SendSimple(0x0C);
        }

        internal bool RequestDatasetVersion()
        {
            return SendSimple(0x21);
        }

        internal bool EnableHigherProtocolEvents()
        {
            return SendSimple(0x19);
        }

        internal bool sspEnd()
        {
            return SendSimple(0x11);
        }

        private void SetBezelColour(byte r, byte g, byte b)
        {
            SendSimple(0x54, r, g, b, 1);
        }

        private void OnNoteRejected()
        {
            SSP_COMMAND response = SendCommand(new byte[] { 0x17 }, 1, null);
            if (response != null && CheckResponse(response))
            {
                MitaTia.WriteLog(10, StringDecoder.Decode("") + DeviceHelpers.DescribeStatus(response.ResponseData[1]));
            }
        }

        private void OnEmptied()
        {
            emptying = false;
        }
    }
}

using System;
using System.IO.Ports;
using System.Threading;
using ITLlib;
using com.SydaRo.Lib;

namespace App.BillValidation
{
    internal partial class BillValidatorController
    {
        private byte protocolVersion;

        private bool SendSimple(params byte[] command)
        {
            SSP_COMMAND response = SendCommand(command, command.Length, null);
            return response != null && CheckResponseStatus(response);
        }

        internal bool UpdateLevels()
        {
            SSP_COMMAND response = SendCommand(new byte[] { 0x22 }, 1, null);
            if (response == null || !CheckResponseStatus(response))
            {
                MitaTia.WriteLog(-1, StringDecoder.Decode(""));
                return false;
            }
            for (int i = 0; i < response.ResponseData[1]; i++)
            {
                int value = DeviceHelpers.ToInt32(response.ResponseData, i * 9 + 4);
                Units.ForEach(delegate (Bill unit) { if (unit.Value == value) unit.Count = DeviceHelpers.ToInt16(response.ResponseData, i * 9 + 2); });
            }
            return true;
        }

        internal bool EnableAcceptance()
        {
            validatorEnabled = true;
            return EnableValidator();
        }

        internal bool DisableAcceptance()
        {
            validatorEnabled = false;
            return SendSimple(0x49, 0);
        }

        private bool EnableValidator()
        {
            return SendSimple(0x49, 1);
        }

        private bool DisableDevice()
        {
            return SendSimple(0x09);
        }

        private void ClearStoredNotes()
        {
            Units.ForEach(ClearQuantity);
        }

        internal int ResetLevels()
        {
            ProcessUnitDataList();
            return UpdateLevels() ? 0 : -1;
        }

        internal int ResetDevice()
        {
            return SendSimple(0x01) ? 0 : -1;
        }

        internal bool SendFramedCommand(byte count, byte[] data, byte length, bool test)
        {
            byte[] command = new byte[length + 3];
            command[0] = 0x46;
            command[1] = count;
            Array.Copy(data, 0, command, 2, length);
            command[length + 2] = test ? (byte)0x19 : (byte)0x58;
            return SendSimple(command);
        }

        private byte[] ReadResponse(SerialPort port, int tries, string step)
        {
            for (int i = 0; i < tries; i++)
            {
                if (port.BytesToRead > 0)
                {
                    byte[] reply = new byte[port.BytesToRead];
                    port.Read(reply, 0, reply.Length);
                    return reply;
                }
                Thread.Sleep(50);
            }
            MitaTia.WriteLog(-1, StringDecoder.Decode("") + step);
            return null;
        }

        private void enable_routing()
        {
            Units.ForEach(delegate (Bill unit) { SetDenomination(unit.Value, unit.Currency, false); });
        }

        private int SendQuery(int value, char[] currency)
        {
            SSP_COMMAND response = SendValueCommand(0x35, value, currency);
            if (response == null)
            {
                return 0;
            }
            return response.ResponseData[1];
        }

        private void GetDenominationRoute(int value, char[] currency, ref bool stacked)
        {
            SSP_COMMAND response = SendValueCommand(0x3C, value, currency);
            if (response != null)
            {
                stacked = response.ResponseData[1] == 1;
            }
        }

        // Sends a command carrying a value and its currency; null unless the unit answers OK.
        private SSP_COMMAND SendValueCommand(byte code, int value, char[] currency)
        {
            byte[] command = new byte[8];
            command[0] = code;
            DeviceHelpers.GetIntBytes(value).CopyTo(command, 1);
            command[5] = (byte)currency[0];
            command[6] = (byte)currency[1];
            command[7] = (byte)currency[2];
            SSP_COMMAND response = SendCommand(command, 8, null);
            return response != null && CheckResponseStatus(response) ? response : null;
        }
    }
}

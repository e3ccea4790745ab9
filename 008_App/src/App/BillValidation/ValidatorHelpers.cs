using System;
using System.IO;
using System.Net;
using ITLlib;
using Microsoft.Win32;

namespace App.BillValidation
{
    internal static class ValidatorHelpers
    {
        internal static readonly object PortLock = new object();

        internal static SSPComms Validator;

        internal static string ComPortName = "";

        internal static string WorkingDirectory = "";

        internal static string DefaultCountryCode;

        internal static string CoinCashboxAmount;

        internal static string CoinPayoutAmount;

        internal static string NoteCashboxAmount;

        internal static string NotePayoutAmount;

        internal static DateTime StartTime = DateTime.Now;

        internal static bool CoinUnitOffline;

        internal static bool NoteUnitOffline;

        internal static bool IsPortReady;

        internal static int LogLevel;

        internal static int BaudRate;

        internal static int LowestCoinValue;

        internal static int CoinReserve;

        internal static int CountC;

        internal static int CountD;

        internal static int CoinChannelCount;

        internal static int StoredNoteLimit = 80;

        internal static float NoteFirmwareVersion;

        internal static float CoinFirmwareVersion;

        internal static string ReadRegistryValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cytevia\CyteviaPay"))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        internal static string ReadRegistryString(string name)
        {
            return ReadRegistryValue(name) ?? "";
        }

        internal static bool OpenSspPort(SSP_COMMAND command, bool reopen)
        {
            lock (PortLock)
            {
                if (reopen)
                {
                    Validator.CloseComPort();
                }
                IsPortReady = Validator.OpenSSPComPort(command);
                return IsPortReady;
            }
        }

        internal static void TryLockComPort(bool highSpeed, bool keepOpen)
        {
            BaudRate = highSpeed ? 38400 : 9600;
            if (!keepOpen)
            {
                Validator.CloseComPort();
                IsPortReady = false;
            }
        }

        internal static void CopyCommand(SSP_COMMAND source, ref SSP_COMMAND target)
        {
            Array.Copy(source.ResponseData, target.ResponseData, source.ResponseData.Length);
            target.ResponseDataLength = source.ResponseDataLength;
            target.ResponseStatus = source.ResponseStatus;
        }

        internal static void AppendPacketBytes(ref byte[] data, ref int offset, byte[] count, byte[] value, char[] currency)
        {
            Array.Copy(count, 0, data, offset, 2);
            Array.Copy(value, 0, data, offset + 2, 4);
            for (int i = 0; i < 3; i++)
            {
                data[offset + 6 + i] = (byte)currency[i];
            }
            offset += 9;
        }

        internal static string DownloadText(string url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }

        internal static bool DownloadFileIfMissing(string url, string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, file);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

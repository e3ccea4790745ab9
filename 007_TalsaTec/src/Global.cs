using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using App.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TalsaTec
{
    /// <summary>
    /// Registry settings, the JSON request and reply helpers (those of the client library), and the calls to the web server.
    /// </summary>
    internal static class Global
    {
        private const String keyService = "SOFTWARE\\Cytevia\\CyteviaPayCS";
        private const String keyClient = "SOFTWARE\\Cytevia\\CyteviaPayCS\\Client";
        private const String keySydaRo = "SOFTWARE\\SydaRo";

        /// <summary>
        /// Reads a value under HKLM in the machine's own registry view; null when the key or value
        /// is absent.
        /// </summary>
        private static String readRegistry(String path, String key)
        {
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                return baseKey.OpenSubKey(path).GetValue(key).ToString().Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static String getRegistry(String key)
        {
            return readRegistry(keyService, key);
        }

        internal static String getRegistryClient(String key)
        {
            return readRegistry(keyClient, key);
        }

        internal static String getRegistrySydaRo(String key)
        {
            return readRegistry(keySydaRo, key);
        }

        /// <summary>
        /// First IPv4 address of this host that is not the loopback.
        /// </summary>
        internal static String getPublicIp()
        {
            return Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).ToString();
        }

        /// <summary>
        /// Posts the JSON text to the cash endpoint set in the registry and returns the reply, or
        /// null when it cannot be sent.
        /// </summary>
        internal static String sendWebServer(String json)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return client.UploadString(getRegistrySydaRo("cash_endpoint"), json);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// ISO name of a numeric currency code: EUR for 978, the number itself otherwise.
        /// </summary>
        internal static String getCurrency(int currency)
        {
            return currency == 978 ? "EUR" : currency.ToString();
        }

        internal static JToken newToken(String json)
        {
            return JToken.Parse(json);
        }

        internal static JToken getT2Token(JToken x, String y)
        {
            return PaymentBridge.getT2Token(x, y);
        }

        internal static JArray getT2Array(JToken x, String y)
        {
            return PaymentBridge.getT2StringArray(x, y);
        }

        internal static String getT2String(JToken x, String y)
        {
            return PaymentBridge.getT2String(x, y);
        }

        internal static int getT2Int(JToken x, String y)
        {
            return PaymentBridge.getT2Int(x, y);
        }

        /// <summary>
        /// A date value as yyyy-MM-ddTHH:mm:ss text; the JSON reader turns such text into a date
        /// token, which is written back in that form. Other values are read as text.
        /// </summary>
        internal static String getT2DTString(JToken x, String y)
        {
            JToken t = getT2Token(x, y);
            if (t != null && t.Type == JTokenType.Date)
            {
                return t.Value<DateTime>().ToString("yyyy-MM-ddTHH:mm:ss");
            }
            return getT2String(x, y);
        }

        internal static JToken setStatusOnly(String status)
        {
            return PaymentBridge.setStatusOnly(status);
        }

        internal static JToken setStatusMsg(String status, String msg)
        {
            return PaymentBridge.setStatusMsg(status, msg);
        }

        internal static JToken setStatusErrorInputParam()
        {
            return PaymentBridge.setStatusErrorInputParam();
        }

        internal static JToken setStatusBusy()
        {
            return PaymentBridge.setStatusBusy();
        }
    }
}

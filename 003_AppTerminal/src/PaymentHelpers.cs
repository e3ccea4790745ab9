using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace App.Terminal
{
    /// <summary>
    /// The service's settings (registry), its JSON helpers and its reports to the backend and by e-mail.
    /// </summary>
    internal static class PaymentHelpers
    {
        internal const string RegistryPath = @"SOFTWARE\Cytevia\CyteviaPayCS";

        internal static readonly object SyncRoot = new object();

        internal static string ServiceDirectory = AppDomain.CurrentDomain.BaseDirectory;

        internal static int LogLevel = 10;

        static PaymentHelpers()
        {
            LookupTables.CurrencyCodes = new Dictionary<string, int> { { "EUR", 978 } };
        }

        internal static string ReadRegistryEntry(string name)
        {
            return ReadRegistry(RegistryView.Registry64, name);
        }

        internal static string ReadRegistryEntry32(string name)
        {
            return ReadRegistry(RegistryView.Registry32, name);
        }

        private static string ReadRegistry(RegistryView view, string name)
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(RegistryPath))
                {
                    object value = key == null ? null : key.GetValue(name);
                    return value == null ? "" : value.ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        internal static JToken ParseJson(string text)
        {
            return JToken.Parse(text);
        }

        internal static JToken ParseJsonText(string status)
        {
            return new JObject { { "status", status } };
        }

        internal static JToken BuildJsonText(string status, string msg)
        {
            return new JObject { { "status", status }, { "msg", msg } };
        }

        internal static JToken CreateDefaultJson()
        {
            return ParseJsonText("MSG102");
        }

        internal static JToken CreateFallbackJson()
        {
            return ParseJsonText("MSG100");
        }

        internal static string GetStringValue(JToken x, string key)
        {
            try
            {
                return x.Value<string>(key);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static string GetStringProperty(JToken x, string key)
        {
            return GetStringValue(x, key) ?? "";
        }

        internal static int GetIntValue(JToken x, string key)
        {
            try
            {
                return x.Value<int>(key);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        internal static JToken GetJsonToken(JToken x, string key)
        {
            try
            {
                return x.Value<JToken>(key);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static JArray GetJsonArray(JToken x, string key)
        {
            return x.Value<JArray>(key);
        }

        internal static JToken SetJsonValue(JToken x, string key, JToken value)
        {
            x[key] = value;
            return x;
        }

        internal static int GetCodeForName(string name)
        {
            int code;
            if (int.TryParse(name, out code) || LookupTables.CurrencyCodes.TryGetValue(name ?? "", out code))
                return code;
            return 0;
        }

        internal static string SendPaymentRequest(string json)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return client.UploadString(TerminalService.CurrentTerminal.SaimaPayEndpoint, json);
                }
            }
            catch (Exception e)
            {
                TerminalService.WriteLog(0, new[] { e.Message });
                return "";
            }
        }

        internal static void SendEmailReport(string mac, string to, string[] cc, string subject, string body)
        {
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    message.To.Add(to);
                    foreach (string address in cc)
                        message.CC.Add(address);
                    message.Subject = mac + " " + subject;
                    message.Body = body;
                    client.Send(message);
                }
            }
            catch (Exception e)
            {
                TerminalService.WriteLog(0, new[] { e.Message });
            }
        }
    }
}

using System;
using System.IO;

namespace App.Terminal
{
    /// <summary>
    /// Appends the service's log lines to a file (the same work as the cash library's internal LogFileManager).
    /// </summary>
    internal static class LogFile
    {
        private static readonly object syncRoot = new object();

        internal static int RetryCount = 0;

        internal static bool WriteLog(string file, params string[] messages)
        {
            lock (syncRoot)
            {
                try
                {
                    File.AppendAllLines(file, messages);
                    return true;
                }
                catch (Exception)
                {
                    RetryCount++;
                    return false;
                }
            }
        }
    }
}

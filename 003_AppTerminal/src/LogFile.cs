using App.BillValidation;

namespace App.Terminal
{
    /// <summary>
    /// The service's log file writer: the cash library's LogFileManager.
    /// </summary>
    internal static class LogFile
    {
        internal static int RetryCount = 0;

        internal static bool WriteLog(string file, params string[] messages)
        {
            return LogFileManager.WriteLog(file, messages);
        }
    }
}

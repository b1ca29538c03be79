using System;
using System.Diagnostics;

namespace BusinessIntelligenceTransfer
{
    /// <summary>
    /// One line a call through Trace: time, class, line number, message.
    /// </summary>
    static class BILog
    {
        public static void Log(string className, string message, int line, bool write)
        {
            if (write)
            {
                Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {className}({line}) {message}");
            }
        }

        public static void LogCritical(string className, string message, int line)
        {
            Log(className, "[Critical] " + message, line, true);
        }
    }
}

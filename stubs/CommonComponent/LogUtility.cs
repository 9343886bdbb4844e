// Stand-in for CYSYS.CommonComponent.LogUtility, the maker's shared logging library, which no
// registry serves: it writes each message with its time, level and prefix to the server's log
// output (standard error of the web server process).
using System;

namespace CYSYS.CommonComponent
{
    public class LogUtility
    {
        public enum LogLevel { Debug, Information, Error, Fatal }

        public static void LogMessage(string prefix, string message, LogLevel level)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, prefix, message);
        }

        public static void LogException(string prefix, string message, LogLevel level, Exception ex, object details)
        {
            LogMessage(prefix, message + Environment.NewLine + ex, level);
        }
    }
}

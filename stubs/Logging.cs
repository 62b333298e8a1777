// Stand-in for the host's logging service (Maps.LoggingService): writes to System.Diagnostics.Trace.
using System;

namespace Maps.LoggingService
{
    public static class Log
    {
        public static void Trace(object origin, string message, object detail = null) => Write("TRACE", origin, message, detail);
        public static void Info(object origin, string message, object detail = null) => Write("INFO", origin, message, detail);
        public static void Warning(object origin, string message, object detail = null) => Write("WARN", origin, message, detail);
        public static void Error(object origin, string message, object detail = null) => Write("ERROR", origin, message, detail);

        static void Write(string level, object origin, string message, object detail)
        {
            var source = origin as string ?? origin?.GetType().Name;
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{source}] {message}{(detail == null ? "" : " " + detail)}");
        }
    }
}

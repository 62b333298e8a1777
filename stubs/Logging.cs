// Stand-in for the host's logging service (Maps.LoggingService): writes to System.Diagnostics.Trace.
using System;

namespace Maps.LoggingService
{
    public static class Log
    {
        public static void Trace(object origin, string message, object detail = null, string source = null) => Write("TRACE", origin, message, detail, source);
        public static void Info(object origin, string message, object detail = null, string source = null) => Write("INFO", origin, message, detail, source);
        public static void Warning(object origin, string message, object detail = null, string source = null) => Write("WARN", origin, message, detail, source);
        public static void Error(object origin, string message, object detail = null, string source = null) => Write("ERROR", origin, message, detail, source);

        static void Write(string level, object origin, string message, object detail, string source)
        {
            var name = (origin as string ?? (origin as Type ?? origin?.GetType())?.Name) + (source == null ? "" : "." + source);
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{name}] {message}{(detail == null ? "" : " " + detail)}");
        }
    }
}

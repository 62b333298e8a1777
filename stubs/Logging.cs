// Stand-in for the host's logging service (Maps.LoggingService): writes to System.Diagnostics.Trace.
using System;

namespace Maps.LoggingService
{
    public static class Log
    {
        public static void Trace(object origin, string message, object detail = null, string member = null) => Write("TRACE", origin, message, detail, member);
        public static void Info(object origin, string message, object detail = null, string member = null) => Write("INFO", origin, message, detail, member);
        public static void Warning(object origin, string message, object detail = null, string member = null) => Write("WARN", origin, message, detail, member);
        public static void Error(object origin, string message, object detail = null, string member = null) => Write("ERROR", origin, message, detail, member);

        static void Write(string level, object origin, string message, object detail, string member)
        {
            var source = (origin as string ?? (origin as Type ?? origin?.GetType())?.Name) + (member == null ? "" : "." + member);
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{source}] {message}{(detail == null ? "" : " " + detail)}");
        }
    }
}

/*
 * Times a block of code. Log takes the calling member's name when no operation is passed and
 * returns a private Measurement whose stopwatch starts as it is created. The caller ends the
 * timing by disposing it, for example at the end of a using block, which writes one trace line.
 */
namespace Plugin.SEM.Infrastructure
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using Maps.LoggingService;

    /// <summary>
    /// Measures how long an operation takes: the returned object logs the elapsed time when it is
    /// disposed.
    /// </summary>
    public static class Performance
    {
        public static IDisposable Log([CallerMemberName] string operation = null, params string[] details) => new Measurement(operation, details);

        private sealed class Measurement : IDisposable
        {
            private readonly string operation;
            private readonly string[] details;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public Measurement(string operation, string[] details)
            {
                this.operation = operation;
                this.details = details;
            }

            public void Dispose()
            {
                // For example, Log("Load", "a", "b") disposed after 1.5 s writes "Load(a, b) took
                // 1500 ms"; with no details the parentheses stay empty, and each Dispose call
                // writes another line.
                Maps.LoggingService.Log.Trace(typeof(Performance), $"{operation}({string.Join(", ", details)}) took {stopwatch.ElapsedMilliseconds} ms");
            }
        }
    }
}

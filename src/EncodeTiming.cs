/*
 * Writes optional encoder phase timings to a text log, switched on by a truthy COREJ2K_TIMING
 * value or by any non-blank COREJ2K_TIMING_LOG path. Callers take a start value from Timestamp,
 * run a phase, then pass that value and a phase name to LogPhase. LogPhase formats the elapsed
 * milliseconds and appends one line through Log.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace CoreJ2K
{
    internal static class EncodeTiming
    {
        /// <summary>
        /// Read once when the type initializes, so changing either variable later in the process
        /// has no effect.
        /// </summary>
        public static bool IsEnabled { get; } =
            IsTruthy(Environment.GetEnvironmentVariable("COREJ2K_TIMING")) ||
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("COREJ2K_TIMING_LOG"));

        private const string DefaultLogFileName = "corej2k-encode-timing.log";
        private static readonly object SyncRoot = new object();
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;

        public static long Timestamp()
        {
            // Returns 0 when disabled to skip the clock read; LogPhase then returns before that
            // value is ever used.
            return IsEnabled ? Stopwatch.GetTimestamp() : 0;
        }

        public static double ElapsedMilliseconds(long startTimestamp)
        {
            // Converts stopwatch ticks to milliseconds; e.g. 5,000 ticks at a frequency of
            // 10,000,000 gives 0.5 ms.
            return (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
        }

        public static void LogPhase(string phase, long startTimestamp, string details = null)
        {
            if (!IsEnabled) return;

            // Invariant culture keeps a dot separator and three decimals, e.g. 12.345, whatever
            // the machine's locale.
            string elapsed = ElapsedMilliseconds(startTimestamp).ToString("F3", CultureInfo.InvariantCulture);
            string message = $"phase={phase} elapsedMs={elapsed}";
            if (!string.IsNullOrWhiteSpace(details))
            {
                message += $" {details}";
            }
            Log(message);
        }

        public static void Log(string message)
        {
            if (!IsEnabled) return;

            try
            {
                string path = GetLogPath();
                // Creating the directory first lets a configured path point into a folder that
                // does not exist yet.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The UTC stamp and process id let lines from several processes sharing one file
                // be told apart.
                string line = $"{DateTime.UtcNow:O} pid={ProcessId} {message}{Environment.NewLine}";
                // The lock serializes appends only among threads of this process.
                lock (SyncRoot)
                {
                    File.AppendAllText(path, line);
                }
            }
            catch
            {
                // Timing output must never affect codec behavior.
            }
        }

        private static string GetLogPath()
        {
            var configuredPath = Environment.GetEnvironmentVariable("COREJ2K_TIMING_LOG");
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                return configuredPath;
            }

            return Path.Combine(Path.GetTempPath(), DefaultLogFileName);
        }

        private static bool IsTruthy(string value)
        {
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }
    }
}

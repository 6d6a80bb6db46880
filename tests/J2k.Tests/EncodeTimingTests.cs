/*
 * Checks EncodeTiming's log output by steering it through environment variables. Each test gets
 * its own temp folder, with TMPDIR and the log variables pointed at it, and reads back what was
 * written. Two tests use the copy of EncodeTiming already loaded in the test process. The switch
 * cases load a fresh copy of the assembly per case.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Loader;
using CoreJ2K;
using Xunit;

namespace J2k.Tests
{
    /// <summary>
    /// EncodeTiming reads its switch once, so each test turns timing on before the class is first
    /// touched; the switch itself is checked on fresh loads of the assembly.
    /// </summary>
    public class EncodeTimingTests : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can restore TMPDIR for later tests in the same process.
        /// </summary>
        private readonly string originalTmpDir = Environment.GetEnvironmentVariable("TMPDIR");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "j2k-tests-" + Guid.NewGuid());
        private readonly string logPath;

        public EncodeTimingTests()
        {
            // The "new" folder is never created here, so the first test also expects logging to
            // create missing directories.
            logPath = Path.Combine(folder, "new", "timing.log");
            Directory.CreateDirectory(folder);
            // On Unix, Path.GetTempPath honours TMPDIR, so the default log file lands inside this
            // folder.
            Environment.SetEnvironmentVariable("TMPDIR", folder);
            Environment.SetEnvironmentVariable("COREJ2K_TIMING", "1");
            Environment.SetEnvironmentVariable("COREJ2K_TIMING_LOG", logPath);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", originalTmpDir);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LogPhaseAppendsOneLinePerCallInTheInvariantCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, so the elapsedMs pattern would catch
            // any culture-dependent formatting.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                EncodeTiming.LogPhase("tier1", EncodeTiming.Timestamp(), "rate=1");
                // A whitespace-only detail is expected to add no trailing text, as the second
                // pattern checks.
                EncodeTiming.LogPhase("write", EncodeTiming.Timestamp(), " ");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            string[] lines = File.ReadAllLines(logPath);
            string pid = " pid=" + Environment.ProcessId;
            Assert.Equal(2, lines.Length);
            // The pattern is not anchored at the start, so any prefix before the pid is accepted.
            Assert.Matches(pid + @" phase=tier1 elapsedMs=\d+\.\d{3} rate=1$", lines[0]);
            Assert.Matches(pid + @" phase=write elapsedMs=\d+\.\d{3}$", lines[1]);
        }

        [Fact]
        public void LogWritesToTheTempFolderByDefaultAndIgnoresWriteErrors()
        {
            // A blank log path is expected to fall back to a fixed file name in the temp folder,
            // which relies on the path being read at each call.
            Environment.SetEnvironmentVariable("COREJ2K_TIMING_LOG", " ");
            EncodeTiming.Log("default");
            Assert.EndsWith(" default", File.ReadAllText(Path.Combine(folder, "corej2k-encode-timing.log")).TrimEnd());

            // A directory cannot be opened as a file, so this passes only if Log swallows the
            // write failure.
            Environment.SetEnvironmentVariable("COREJ2K_TIMING_LOG", folder);
            EncodeTiming.Log("unwritable");
        }

        [Theory]
        [InlineData("1", null, true)]
        [InlineData("TRUE", null, true)]
        [InlineData("yes", null, true)]
        [InlineData("On", null, true)]
        [InlineData(null, "timing.log", true)]
        [InlineData("off", null, false)]
        [InlineData(null, null, false)]
        public void TheSwitchIsReadFromTheEnvironmentOnLoad(string timing, string log, bool enabled)
        {
            // The cases expect that setting only a log path enables timing, and that "off" or no
            // variables leave it disabled.
            Environment.SetEnvironmentVariable("COREJ2K_TIMING", timing);
            Environment.SetEnvironmentVariable("COREJ2K_TIMING_LOG", log == null ? null : Path.Combine(folder, log));
            // A collectible context loads a second copy of the assembly, so its static state is
            // built again from the variables just set.
            var context = new AssemblyLoadContext(null, true);
            Type type = context.LoadFromAssemblyPath(typeof(EncodeTiming).Assembly.Location).GetType(typeof(EncodeTiming).FullName);

            Assert.Equal(enabled, type.GetProperty("IsEnabled").GetValue(null));
            long timestamp = (long)type.GetMethod("Timestamp").Invoke(null, null);
            type.GetMethod("Log").Invoke(null, new object[] { "switch" });
            // When disabled, the timestamp is expected to be zero and Log to write nothing,
            // leaving the folder empty.
            Assert.Equal(enabled, timestamp != 0);
            Assert.Equal(enabled, Directory.GetFiles(folder).Length == 1);
            context.Unload();
        }
    }
}

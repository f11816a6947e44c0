/*
 * Exercises SerilogDiagnosticLogger against a scratch data folder: each test builds a logger,
 * writes events, then reads the log files back from disk. The constructor points XDG_DATA_HOME at
 * the temp folder before any logger is built. Dispose restores the earlier value before deleting
 * the folder. Log files are found by wildcard, and ReadLog expects exactly one match in each
 * folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PstViewer.Infrastructure.Storage;
using Xunit;

namespace PstViewer.Tests.Storage
{
    /// <summary>
    /// The global log sits under LocalApplicationData, which .NET takes from XDG_DATA_HOME on Linux. The
    /// tests point that variable at a scratch folder, so they run alone (it is process-wide).
    /// </summary>
    [CollectionDefinition(nameof(DiagnosticLoggerTests), DisableParallelization = true)]
    [Collection(nameof(DiagnosticLoggerTests))]
    public sealed class DiagnosticLoggerTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        /// <summary>
        /// Captured during field initialisation, which runs before the constructor body overwrites
        /// the variable; it may be null, and setting null back removes the variable again.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public DiagnosticLoggerTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp.Path);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            _temp.Dispose();
        }

        [Fact]
        public void WritesGlobalLog_AndTheCaseLogWhileACaseIsSet()
        {
            // The case root is not created here; the assertions later read the case log from its
            // Logs subfolder.
            var caseRoot = Path.Combine(_temp.Path, "case");
            using (var logger = new SerilogDiagnosticLogger())
            {
                // The global log folder is derived from the redirected data home, so it lands
                // inside the scratch folder.
                Assert.Equal(Path.Combine(_temp.Path, "SelnoTo", "PstViewer", "Logs"), logger.DiagnosticLogFolder);
                logger.Info("APP_STARTED", "Start", "before the case");
                // Between SetCase and ClearCase, info events go to the case log only: PST_OPENED
                // is asserted absent from the global log.
                logger.SetCase(caseRoot, "case-1");
                logger.Info("PST_OPENED", "Open", "line one\nline two");
                logger.RecordProcessingFailure("ITEM_FAILED", "Index", new IOException("bad block"));
                logger.ClearCase();
                logger.Warning("APP_IDLE", "Idle", "after the case");
            }

            // Read only after the using block has disposed the logger.
            var global = ReadLog(Path.Combine(_temp.Path, "SelnoTo", "PstViewer", "Logs"), "PstViewer-Diagnostics-*.log");
            var caseLog = ReadLog(Path.Combine(caseRoot, "Logs"), "CaseActivity-*.log");
            Assert.Contains("SUCCESS | APP_STARTED", global);
            Assert.Contains("ERROR   | ITEM_FAILED", global);   // failures always reach the global log
            Assert.Contains("WARNING | APP_IDLE", global);
            Assert.DoesNotContain("PST_OPENED", global);
            Assert.StartsWith("UTC TIMESTAMP", caseLog);
            Assert.Contains("CASE_LOG_STARTED", caseLog);
            Assert.Contains("line one line two", caseLog);    // one event, one row
            Assert.DoesNotContain("APP_IDLE", caseLog);
        }

        [Fact]
        public void ClearStartupDiagnostics_DeletesOldGlobalLogs_AndKeepsLogging()
        {
            using var logger = new SerilogDiagnosticLogger();
            // A file that matches the global log pattern, as if left by an earlier run.
            var old = Path.Combine(logger.DiagnosticLogFolder, "PstViewer-Diagnostics-20000101.log");
            File.WriteAllText(old, "old");

            logger.ClearStartupDiagnostics();
            logger.Info("APP_STARTED", "Start", "fresh");

            Assert.False(File.Exists(old));
            // The Single call inside ReadLog also shows that just one global log file remains
            // after clearing.
            Assert.Contains("APP_STARTED", ReadLog(logger.DiagnosticLogFolder, "PstViewer-Diagnostics-*.log"));
        }

        [Fact]
        public void RowTimestamps_AreUtc_OnAMachineInAnotherZone()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Changing TZ and clearing TimeZoneInfo's cache makes .NET re-read the local zone, so
            // local time runs nine hours ahead of UTC while the row is written.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (var logger = new SerilogDiagnosticLogger())
                    logger.Info("APP_STARTED", "Start", "zone");
            }
            finally
            {
                // Restored in finally so a failed write cannot leave later tests in the shifted
                // zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            var row = ReadLog(Path.Combine(_temp.Path, "SelnoTo", "PstViewer", "Logs"), "PstViewer-Diagnostics-*.log");
            // The first 23 characters hold a timestamp such as 2024-03-10 23:30:00.123; a row
            // written in Tokyo local time would be about nine hours ahead and fall outside the
            // one-minute window.
            var written = DateTime.ParseExact(row.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            Assert.InRange(DateTime.UtcNow - written, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        private static string ReadLog(string folder, string pattern)
        {
            var file = Directory.GetFiles(folder, pattern).Single();
            // FileShare.ReadWrite and Delete let the read succeed even if the log sink still holds
            // the file open.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}

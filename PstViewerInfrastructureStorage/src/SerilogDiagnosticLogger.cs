/*
 * Writes diagnostic rows through Serilog to two loggers: a global one opened at construction, and
 * a per-case one set by SetCase and dropped by ClearCase. Info, Warning and Error go to the case
 * file while a case is open and to the global file otherwise, and are also sent to Trace.
 * RecordProcessingFailure always goes to the global file. _gate guards both logger fields and the
 * current case id. Write, RecordProcessingFailure and ClearStartupDiagnostics swallow their own
 * exceptions.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using PstViewer.Application;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace PstViewer.Infrastructure.Storage
{
    public sealed class SerilogDiagnosticLogger : IDiagnosticLogger, ICaseDiagnosticLogContext,
        IDiagnosticLogLocation, IStartupDiagnosticLogMaintenance, IDisposable
    {
        private Logger _globalLogger;
        private Logger _caseLogger;
        private string _caseId;
        private readonly object _gate = new object();

        public SerilogDiagnosticLogger()
        {
            Directory.CreateDirectory(DiagnosticLogPaths.GlobalFolder);
            _globalLogger = CreateLogger(DiagnosticLogPaths.GlobalFilePath, false);
        }

        public string DiagnosticLogFolder => DiagnosticLogPaths.GlobalFolder;

        /// <summary>
        /// The new case logger is built outside the lock, then swapped in under it, and the
        /// previous one is disposed. The header is written before Serilog opens today's file, so it
        /// comes first. The closing Info call lands in the new case file.
        /// </summary>
        public void SetCase(string caseRoot, string caseId)
        {
            if (string.IsNullOrWhiteSpace(caseRoot)) throw new ArgumentNullException("caseRoot");
            var path = DiagnosticLogPaths.CaseFilePath(caseRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            EnsureCaseActivityHeader(path);
            // Passing shared as true lets more than one process append to the same case log.
            var logger = CreateLogger(path, true);
            lock (_gate)
            {
                _caseLogger?.Dispose();
                _caseLogger = logger;
                _caseId = caseId;
            }
            Info("CASE_LOG_STARTED", "Open case", "Diagnostic logging started for this case.", null, caseId);
        }

        public void ClearCase()
        {
            lock (_gate)
            {
                _caseLogger?.Dispose();
                _caseLogger = null;
                _caseId = null;
            }
        }

        /// <summary>
        /// Deletes all rolled global log files and starts a fresh one, also when a file can't be
        /// deleted. Any failure is swallowed, and if recreating the logger fails, _globalLogger is
        /// left null, so later global writes are silently dropped.
        /// </summary>
        public void ClearStartupDiagnostics()
        {
            try
            {
                lock (_gate)
                {
                    _globalLogger?.Dispose();
                    _globalLogger = null;
                    try
                    {
                        if (Directory.Exists(DiagnosticLogPaths.GlobalFolder))
                        {
                            foreach (var file in Directory.EnumerateFiles(DiagnosticLogPaths.GlobalFolder,
                                DiagnosticLogPaths.GlobalSearchPattern))
                                File.Delete(file);
                        }
                    }
                    finally
                    {
                        _globalLogger = CreateLogger(DiagnosticLogPaths.GlobalFilePath, false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes to the global file even while a case is open. The exception object goes to
        /// Serilog, with its cleaned message as the details.
        /// </summary>
        public void RecordProcessingFailure(string eventCode, string operation, Exception exception,
            string correlationId = null, string caseId = null)
        {
            try
            {
                lock (_gate)
                {
                    WriteTo(_globalLogger, LogEventLevel.Error, exception, eventCode, operation,
                        Clean(exception == null ? null : exception.Message), correlationId, caseId);
                }
            }
            catch
            {
            }
        }

        public void Info(string eventCode, string operation, string details,
            string correlationId = null, string caseId = null)
        {
            Write(LogEventLevel.Information, eventCode, operation, Clean(details), null, correlationId, caseId);
        }

        public void Warning(string eventCode, string operation, string details,
            string correlationId = null, string caseId = null)
        {
            Write(LogEventLevel.Warning, eventCode, operation, Clean(details), null, correlationId, caseId);
        }

        /// <summary>
        /// Only the exception's type name and message are logged, for example "IOException: "
        /// followed by the message.
        /// </summary>
        public void Error(string eventCode, string operation, Exception exception,
            string correlationId = null, string caseId = null)
        {
            Write(LogEventLevel.Error, eventCode, operation, ExceptionSummary(exception), null,
                correlationId, caseId);
        }

        private void Write(LogEventLevel level, string eventCode, string operation, string details,
            Exception exception, string correlationId, string caseId)
        {
            try
            {
                Logger caseLogger;
                string loggerCaseId;
                lock (_gate)
                {
                    caseLogger = _caseLogger;
                    loggerCaseId = _caseId;
                }
                // Logger references are copied under the lock and used outside it. A caseId passed
                // by the caller overrides the id of the open case.
                var effectiveCaseId = caseId ?? loggerCaseId;
                    if (caseLogger == null)
                    {
                        WriteTo(_globalLogger, level, exception, eventCode, operation, details,
                            correlationId, effectiveCaseId);
                    }
                    if (caseLogger != null)
                    {
                        WriteTo(caseLogger, level, exception, eventCode, operation, details,
                            correlationId, effectiveCaseId);
                    }
                // Every row also goes to Trace, with or without an open case.
                Trace.WriteLine(DateTime.UtcNow.ToString("o") + " " + level + " " + Clean(eventCode) + " " + Clean(operation) + " " + details);
            }
            catch
            {
                // Diagnostic logging must never block the user's forensic review workflow.
            }
        }

        private static void WriteTo(ILogger logger, LogEventLevel level, Exception exception,
            string eventCode, string operation, string details, string correlationId, string caseId)
        {
                logger.Write(level, exception, "{Row}", BuildRow(level, eventCode, operation, details));
        }

        private static Logger CreateLogger(string path, bool shared)
        {
            // Files roll daily and also at 10 MB, and the 14 newest files are kept. Timestamps
            // are written in UTC, as their label says.
            return new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(path, LogEventLevel.Verbose,
                    "{UtcTimestamp:yyyy-MM-dd HH:mm:ss.fff} UTC | {Message:lj}{NewLine}",
                    null, 10485760, null, false, shared, null, RollingInterval.Day, true, 14, new UTF8Encoding(false))
                .CreateLogger();
        }

        /// <summary>
        /// Builds today's dated file name the same way Serilog's daily rolling does:
        /// "CaseActivity-.log" becomes "CaseActivity-" plus the local yyyyMMdd date plus ".log".
        /// The column header is written only when that file is missing or empty, and its columns
        /// follow BuildRow's layout.
        /// </summary>
        private static void EnsureCaseActivityHeader(string rollingPath)
        {
            var daily = rollingPath.Replace("-.log", "-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            if (File.Exists(daily) && new FileInfo(daily).Length > 0) return;
            File.WriteAllText(daily,
                "UTC TIMESTAMP             | STATUS  | EVENT                        | OPERATION                | DETAILS" +
                Environment.NewLine + new string('-', 120) + Environment.NewLine,
                new UTF8Encoding(false));
        }

        /// <summary>
        /// Replaces line breaks and tabs with spaces and caps the text at 4000 characters. Null or
        /// empty input gives an empty string.
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var cleaned = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            return cleaned.Length > 4000 ? cleaned.Substring(0, 4000) : cleaned;
        }

        private static string StatusText(LogEventLevel level)
        {
            // Verbose and Debug fall through to DETAIL, but the Information minimum level set in
            // CreateLogger filters them out.
            if (level == LogEventLevel.Information) return "SUCCESS";
            if (level == LogEventLevel.Warning) return "WARNING";
            if (level == LogEventLevel.Error || level == LogEventLevel.Fatal) return "ERROR";
            return "DETAIL";
        }

        /// <summary>
        /// Pads status to 7, event to 28 and operation to 24 characters so rows line up. Longer
        /// values push the later columns to the right.
        /// </summary>
        private static string BuildRow(LogEventLevel level, string eventCode, string operation, string details)
        {
            return StatusText(level).PadRight(7) + " | " +
                Clean(eventCode).PadRight(28) + " | " +
                Clean(operation).PadRight(24) + " | " + Clean(details);
        }

        private static string ExceptionSummary(Exception exception)
        {
            if (exception == null) return "An error was reported without exception details.";
            return Clean(exception.GetType().Name + ": " + exception.Message);
        }

        /// <summary>
        /// Closes the case logger first through ClearCase, then the global logger.
        /// </summary>
        public void Dispose()
        {
            ClearCase();
            _globalLogger?.Dispose();
        }
    }
}

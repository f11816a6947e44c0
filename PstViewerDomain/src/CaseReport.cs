/*
 * Holds the data a case report is built from: the case, its counts, sources, chosen messages,
 * attachments, participants, timeline points and audit events. It also holds an audit event record
 * whose display members are computed on each read from EventCode, Level, RecordHash and
 * TimestampUtc and never stored, and the result of a finished export. The audit record carries a
 * sequence number, the previous record's hash and its own hash as plain settable values; nothing
 * here computes or checks them.
 */
using System;
using System.Collections.Generic;

namespace PstViewer.Domain
{
    /// <summary>
    /// Every reference property starts as null! and has no defaults, so whoever builds a report
    /// must set each one before it is read.
    /// </summary>
    public sealed class CaseReportData
    {
        public CaseRecord Case { get; set; } = null!;
        public CaseStatistics Statistics { get; set; } = null!;
        public IReadOnlyList<PstSourceRecord> Sources { get; set; } = null!;
        public IReadOnlyList<MessageRecord> SelectedMessages { get; set; } = null!;
        public IReadOnlyList<AttachmentRecord> Attachments { get; set; } = null!;
        public IReadOnlyList<ParticipantSummary> Participants { get; set; } = null!;
        public IReadOnlyList<TimelinePoint> Timeline { get; set; } = null!;
        public IReadOnlyList<AuditEventRecord> AuditEvents { get; set; } = null!;
        public string SearchDescription { get; set; } = null!;
        public DateTime GeneratedUtc { get; set; }
    }

    /// <summary>
    /// One audit log record with display helpers for the grid.
    /// </summary>
    public sealed class AuditEventRecord
    {
        public long Id { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string? CaseId { get; set; }
        public string? SourceId { get; set; }
        public string EventCode { get; set; } = null!;
        public string Operation { get; set; } = null!;
        public string? Details { get; set; }
        public string? CorrelationId { get; set; }
        public string Level { get; set; } = null!;
        public long SequenceNumber { get; set; }
        public string PreviousRecordHash { get; set; } = null!;
        public string RecordHash { get; set; } = null!;

        /// <summary>
        /// Shortened form of RecordHash: its first 12 characters followed by "...".
        /// </summary>
        public string RecordHashDisplay => string.IsNullOrWhiteSpace(RecordHash)
            ? string.Empty
            : RecordHash.Substring(0, Math.Min(12, RecordHash.Length)) + "...";

        /// <summary>
        /// Plain settable number, not derived here from Id or SequenceNumber.
        /// </summary>
        public int DisplayNumber { get; set; }

        /// <summary>
        /// Category for display, derived from the prefix or content of EventCode.
        /// </summary>
        public string CategoryDisplay
        {
            get
            {
                // A null EventCode counts as empty, so it passes every test below and ends as
                // "Operation".
                var code = EventCode ?? string.Empty;
                // Prefix tests run first and in this order, ignoring case, so "CASE_EXPORT" shows
                // "Case", not "Export".
                if (code.StartsWith("CASE_", StringComparison.OrdinalIgnoreCase))
                {
                    return "Case";
                }
                if (code.StartsWith("PST_", StringComparison.OrdinalIgnoreCase))
                {
                    return "Evidence";
                }
                if (code.StartsWith("SEARCH_", StringComparison.OrdinalIgnoreCase))
                {
                    return "Search";
                }
                // REVIEW and EXPORT match anywhere in the code and only after the prefix tests, so
                // "BULK_EXPORT" gives "Export" while "PST_EXPORT" stays "Evidence"; a code holding
                // both words gives "Review".
                if (code.IndexOf("REVIEW", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Review";
                }
                if (code.IndexOf("EXPORT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Export";
                }
                return "Operation";
            }
        }

        /// <summary>
        /// Failure outranks every other rule: Level "Error" or a "_FAILED" suffix gives "Failed"
        /// even when the code also contains CANCEL. Level "Warning" only counts when no suffix rule
        /// matched, so "EXPORT_STARTED" at Warning shows "Started". Any other case, including a
        /// null code, is "Completed".
        /// </summary>
        public string OutcomeDisplay
        {
            get
            {
                var code = EventCode ?? string.Empty;
                if (string.Equals(Level, "Error", StringComparison.OrdinalIgnoreCase)
                    || code.EndsWith("_FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    return "Failed";
                }
                // CANCEL matches anywhere in the code, so "EXPORT_CANCELLED" shows "Cancelled".
                if (code.IndexOf("CANCEL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Cancelled";
                }
                if (code.EndsWith("_STARTED", StringComparison.OrdinalIgnoreCase))
                {
                    return "Started";
                }
                if (code.EndsWith("_INCOMPLETE", StringComparison.OrdinalIgnoreCase))
                {
                    return "Incomplete";
                }
                if (string.Equals(Level, "Warning", StringComparison.OrdinalIgnoreCase))
                {
                    return "Warning";
                }
                return "Completed";
            }
        }

        /// <summary>
        /// ToLocalTime treats an Unspecified-kind value as UTC, and the format has no culture
        /// argument, so the month abbreviation follows the current culture.
        /// </summary>
        public string TimestampDisplay => TimestampUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss");

        /// <summary>
        /// UTC date and time of the event, shown alongside the local
        /// <see cref="TimestampDisplay"/>.
        /// </summary>
        public string AuditDateUtcDisplay => TimestampUtc.ToUniversalTime().ToString("yyyy-MM-dd");
        /// <summary>
        /// ToUniversalTime returns a Utc-kind value unchanged but treats a Local or Unspecified one
        /// as local time and shifts it, so these strings equal the stored value only when its Kind
        /// is Utc.
        /// </summary>
        public string AuditTimeUtcDisplay => TimestampUtc.ToUniversalTime().ToString("HH:mm:ss");
    }

    /// <summary>
    /// Describes one written export file: where it went, its SHA-256 as text, its size in bytes and
    /// when it was created.
    /// </summary>
    public sealed class ExportResult
    {
        public string OutputPath { get; set; } = null!;
        public string Sha256 { get; set; } = null!;
        public long SizeBytes { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}

/*
 * Plain records passed between storage and views: recipients, attachments, per-person
 * communication counts, timeline points, case totals, search filters and review edits. The only
 * logic is in computed members. Totals add sent and received counts, and date and size strings are
 * produced on each read through local-time conversion and SizeFormatter.
 */
using System;

namespace PstViewer.Domain
{
    public sealed class RecipientRecord
    {
        public long Id { get; set; }
        public long MessageId { get; set; }
        public string RecipientType { get; set; } = null!;
        public string? DisplayName { get; set; }
        public string? EmailAddress { get; set; }
    }

    public sealed class AttachmentRecord
    {
        public long Id { get; set; }
        public long MessageId { get; set; }
        public string SourceId { get; set; } = null!;
        public string? ParentSubject { get; set; }
        public string? ParentEntryId { get; set; }
        public string FileName { get; set; } = null!;
        public string Extension { get; set; } = null!;
        public long SizeBytes { get; set; }
        public string? Sha256 { get; set; }
        public string? CachePath { get; set; }
        public string? ContentId { get; set; }
        public bool IsInline { get; set; }
        /// <summary>
        /// Stored, not computed from FileName here; FileNamePolicy.IsRiskyExtension is the
        /// extension test shown in this document.
        /// </summary>
        public bool IsRisky { get; set; }
        public string SizeDisplay => SizeFormatter.Format(SizeBytes);
    }

    public sealed class ParticipantSummary
    {
        public string DisplayName { get; set; } = null!;
        public string? EmailAddress { get; set; }
        public int SentCount { get; set; }
        public int ReceivedCount { get; set; }
        /// <summary>
        /// Sent plus received only: 3 sent and 5 received give 8.
        /// </summary>
        public int TotalCount => SentCount + ReceivedCount;
        public DateTime? FirstCommunicationUtc { get; set; }
        public DateTime? LastCommunicationUtc { get; set; }
        /// <summary>
        /// Empty when no date is set; otherwise the machine's local time.
        /// </summary>
        public string FirstCommunicationDisplay => FirstCommunicationUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? string.Empty;
        public string LastCommunicationDisplay => LastCommunicationUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? string.Empty;
    }

    public sealed class TimelinePoint
    {
        public DateTime DateUtc { get; set; }
        public int SentCount { get; set; }
        public int ReceivedCount { get; set; }
        public int AttachmentCount { get; set; }
        /// <summary>
        /// Attachments are not counted: 2 sent, 1 received and 4 attachments give 3.
        /// </summary>
        public int TotalCount => SentCount + ReceivedCount;
        /// <summary>
        /// The shown day is the local day, so west of UTC a value at 00:00 UTC shows the day
        /// before.
        /// </summary>
        public string DateDisplay => DateUtc.ToLocalTime().ToString("dd MMM yyyy");
    }

    public sealed class CaseStatistics
    {
        public int SourceCount { get; set; }
        public int FolderCount { get; set; }
        public int MessageCount { get; set; }
        public int AttachmentCount { get; set; }
        public int ParticipantCount { get; set; }
        public int BookmarkCount { get; set; }
        public long AttachmentBytes { get; set; }
        public string AttachmentSizeDisplay => SizeFormatter.Format(AttachmentBytes);
        public int EmailCount { get; set; }
        public int ContactCount { get; set; }
        public int CalendarCount { get; set; }
        public int TaskCount { get; set; }
        public int NoteCount { get; set; }
        public int JournalCount { get; set; }
    }

    public sealed class SearchCriteria
    {
        public string? Text { get; set; }
        public string? SourceId { get; set; }
        public string? FolderKey { get; set; }
        public string? Category { get; set; }
        public string? FromAddress { get; set; }
        public DateTime? DateFromUtc { get; set; }
        public DateTime? DateToUtc { get; set; }
        public bool? HasAttachments { get; set; }
        /// <summary>
        /// Nullable here, unlike the non-nullable ReviewState on MessageRecord.
        /// </summary>
        public ReviewState? ReviewState { get; set; }
        public bool BookmarkedOnly { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
    }

    /// <summary>
    /// Carries MessageRecord's four review fields, ReviewState, IsBookmarked, Tags and Notes, for
    /// the message named by MessageId.
    /// </summary>
    public sealed class MessageReviewUpdate
    {
        public long MessageId { get; set; }
        public ReviewState ReviewState { get; set; }
        public bool IsBookmarked { get; set; }
        public string? Tags { get; set; }
        public string? Notes { get; set; }
    }
}

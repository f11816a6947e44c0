/*
 * Plain data shapes passed between the host and the PST reader: an indexing request, its summary
 * result, and the folder, message, recipient and attachment records delivered in batches. Strings
 * default to empty and lists to empty lists, so a newly constructed instance holds no null there.
 * Optional values are nullable.
 */
using System;
using System.Collections.Generic;

namespace PstViewer.Contracts
{
    // Wire types between the host and the PST worker process (WorkerProtocol, DataContractJsonSerializer):
    // plain public classes with settable properties.
    public sealed class IndexStoreRequest
    {
        public string CaseId { get; set; } = "";
        public string SourceId { get; set; } = "";
        public string WorkingPstPath { get; set; } = "";
        public string CaseRootPath { get; set; } = "";
        /// <summary>
        /// CaseWorkspaceService sets this to 25; if left unset it stays 0.
        /// </summary>
        public int BatchSize { get; set; }
    }

    /// <summary>
    /// CaseWorkspaceService checks Cancelled before Success, so a cancelled result is handled as a
    /// cancellation whatever Success holds. Its three counts are copied onto the source record.
    /// </summary>
    public sealed class IndexResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public int FolderCount { get; set; }
        public int MessageCount { get; set; }
        public int AttachmentCount { get; set; }
        public int ErrorCount { get; set; }
        public string? Message { get; set; }
    }

    public sealed class FolderDto
    {
        public string SourceId { get; set; } = "";
        public string LocalKey { get; set; } = "";
        public string? ParentLocalKey { get; set; }
        public string? EntryId { get; set; }
        public string Name { get; set; } = "";
        public string FolderPath { get; set; } = "";
        public string FolderType { get; set; } = "";
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// Recipients and attachments travel nested inside each message; the reader interface offers
    /// only folder and message batches.
    /// </summary>
    public sealed class MessageDto
    {
        public string SourceId { get; set; } = "";
        public string FolderKey { get; set; } = "";
        public string FolderPath { get; set; } = "";
        public string? EntryId { get; set; }
        public string? StoreEntryId { get; set; }
        public string ItemClass { get; set; } = "";
        public string Category { get; set; } = "";
        public string? Subject { get; set; }
        public string? FromName { get; set; }
        public string? FromAddress { get; set; }
        public string? ToLine { get; set; }
        public string? CcLine { get; set; }
        public string? BccLine { get; set; }
        /// <summary>
        /// Both dates are nullable, so a message without a sent or received time can still be
        /// carried.
        /// </summary>
        public DateTime? SentUtc { get; set; }
        public DateTime? ReceivedUtc { get; set; }
        public string? BodyText { get; set; }
        public string? BodyTextPath { get; set; }
        public string? BodyHtmlPath { get; set; }
        public string? Headers { get; set; }
        public string? PreservedHash { get; set; }
        public string? MimeContent { get; set; }
        public string? RtfContent { get; set; }
        public string? ItemPropertiesJson { get; set; }
        public string? InternetMessageId { get; set; }
        public string? InReplyTo { get; set; }
        public string? ReferencesHeader { get; set; }
        public string? ConversationTopic { get; set; }
        public string? ConversationIndex { get; set; }
        public int Importance { get; set; }
        public int Sensitivity { get; set; }
        public bool IsRead { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// Start as empty lists, so a message with no recipients or attachments has empty
        /// collections rather than null when constructed.
        /// </summary>
        public List<RecipientDto> Recipients { get; set; } = new List<RecipientDto>();
        public List<AttachmentDto> Attachments { get; set; } = new List<AttachmentDto>();
    }

    public sealed class RecipientDto
    {
        public string RecipientType { get; set; } = "";
        public string? DisplayName { get; set; }
        public string? EmailAddress { get; set; }
    }

    public sealed class AttachmentDto
    {
        public string FileName { get; set; } = "";
        public string Extension { get; set; } = "";
        /// <summary>
        /// Byte sizes are long, so values beyond the int range fit.
        /// </summary>
        public long SizeBytes { get; set; }
        public string? CachePath { get; set; }
        public string? Sha256 { get; set; }
        public string? ContentId { get; set; }
        public bool IsInline { get; set; }
        public bool IsRisky { get; set; }
    }
}

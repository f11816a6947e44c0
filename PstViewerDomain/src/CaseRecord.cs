/*
 * Defines the serializable record of a case with its list of imported PST sources, plus the plain
 * input object used to request a new case.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PstViewer.Domain
{
    /// <summary>
    /// DataContractJsonSerializer writes members in their Order values. When a record is read back,
    /// constructors and property initializers do not run, so a missing SchemaVersion reads as 0 and
    /// a missing Sources list as null, not 1 and an empty list.
    /// </summary>
    [DataContract]
    public sealed class CaseRecord
    {
        [DataMember(Order = 1)] public string Id { get; set; } = null!;
        [DataMember(Order = 2)] public string Reference { get; set; } = null!;
        [DataMember(Order = 3)] public string Name { get; set; } = null!;
        [DataMember(Order = 4)] public string Owner { get; set; } = null!;
        [DataMember(Order = 5)] public string Description { get; set; } = null!;
        [DataMember(Order = 6)] public string RootPath { get; set; } = null!;
        [DataMember(Order = 7)] public DateTime CreatedUtc { get; set; }
        [DataMember(Order = 8)] public DateTime ModifiedUtc { get; set; }
        [DataMember(Order = 9)] public string Status { get; set; } = null!;
        [DataMember(Order = 10)] public int SchemaVersion { get; set; } = 1;
        [DataMember(Order = 11)] public List<PstSourceRecord> Sources { get; set; } = new List<PstSourceRecord>();
    }

    [DataContract]
    public sealed class PstSourceRecord
    {
        [DataMember(Order = 1)] public string Id { get; set; } = null!;
        [DataMember(Order = 2)] public string CaseId { get; set; } = null!;
        [DataMember(Order = 3)] public string OriginalPath { get; set; } = null!;
        [DataMember(Order = 4)] public string WorkingPath { get; set; } = null!;
        [DataMember(Order = 5)] public string DisplayName { get; set; } = null!;
        [DataMember(Order = 6)] public long SizeBytes { get; set; }
        [DataMember(Order = 7)] public string OriginalSha256 { get; set; } = null!;
        [DataMember(Order = 8)] public string WorkingSha256 { get; set; } = null!;
        [DataMember(Order = 9)] public string ClosingSha256 { get; set; } = null!;
        [DataMember(Order = 10)] public bool WorkingCopyChanged { get; set; }
        [DataMember(Order = 11)] public DateTime ImportedUtc { get; set; }
        /// <summary>
        /// Nullable, so an absent index time stays null, whereas ImportedUtc is a plain DateTime
        /// and reads as DateTime.MinValue when unset.
        /// </summary>
        [DataMember(Order = 12)] public DateTime? IndexedUtc { get; set; }
        [DataMember(Order = 13)] public string IndexStatus { get; set; } = null!;
        [DataMember(Order = 14)] public int FolderCount { get; set; }
        [DataMember(Order = 15)] public int MessageCount { get; set; }
        [DataMember(Order = 16)] public int AttachmentCount { get; set; }
    }

    /// <summary>
    /// Carries no DataContract attributes; its strings start as null despite the non-nullable
    /// declarations, so callers must set or check each one.
    /// </summary>
    public sealed class NewCaseRequest
    {
        public string Reference { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string Owner { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string OutputBaseFolder { get; set; } = null!;
    }
}

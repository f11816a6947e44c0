/*
 * Describes a request to divide a source PST into output files, and the result. The request names
 * the case, the source and the output folder, a grouping mode and an output layout, plus optional
 * date, year, folder, category and text filters and a maximum file size. The result counts source
 * items, copied items and warnings, and lists each output file with its group name and item count.
 */
using System;
using System.Collections.Generic;

namespace PstViewer.Domain
{
    public enum PstSplitMode
    {
        None = 0,
        Date = 1,
        Year = 2,
        Folder = 3,
        EmailId = 4,
        Category = 5,
        Sender = 6,
        Subject = 7
    }

    public enum PstSplitOutputMode
    {
        Grouped = 0,
        SinglePst = 1,
        OnePstPerEmail = 2
    }

    public sealed class PstSplitRequest
    {
        public string CaseId { get; set; } = null!;
        public string CaseRootPath { get; set; } = null!;
        public string SourceId { get; set; } = null!;
        public string SourcePath { get; set; } = null!;
        public string SourceDisplayName { get; set; } = null!;
        public string OutputFolder { get; set; } = null!;
        public PstSplitMode Mode { get; set; }
        public PstSplitOutputMode OutputMode { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int? YearFrom { get; set; }
        public int? YearTo { get; set; }
        public long MaxFileSizeBytes { get; set; }
        public string? FolderPath { get; set; }
        public string? Category { get; set; }
        public string? FilterText { get; set; }
    }

    public sealed class PstSplitFile
    {
        public string GroupName { get; set; } = null!;
        public string Path { get; set; } = null!;
        public int ItemCount { get; set; }
    }

    public sealed class PstSplitResult
    {
        public int SourceItems { get; set; }
        public int CopiedItems { get; set; }
        public int WarningCount { get; set; }
        /// <summary>
        /// Get-only and starts empty, so callers add files to this list rather than replace it.
        /// </summary>
        public List<PstSplitFile> Files { get; } = new List<PstSplitFile>();
    }
}

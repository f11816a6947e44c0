/*
 * Declares the seams CaseWorkspaceService depends on: case folder storage, the per-case index
 * repository and its factory, report and export writers, the PST reader and splitter, and
 * diagnostic logging. It also declares the progress and reader-status types they share. Indexing
 * flows from IMailStoreReader through its batch callbacks into ICaseRepository. ICaseFileStore
 * keeps manifests, working copies, hashes and the audit file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Contracts;
using PstViewer.Domain;

namespace PstViewer.Application
{
    public interface IDiagnosticLogger
    {
        void Info(string eventCode, string operation, string details, string? correlationId = null, string? caseId = null);
        void Warning(string eventCode, string operation, string details, string? correlationId = null, string? caseId = null);
        void Error(string eventCode, string operation, Exception exception, string? correlationId = null, string? caseId = null);
    }

    /// <summary>
    /// Optional capability: CaseWorkspaceService casts its logger to this and skips the calls when
    /// the logger does not implement it.
    /// </summary>
    public interface ICaseDiagnosticLogContext
    {
        void SetCase(string caseRoot, string caseId);
        void ClearCase();
    }

    public interface IDiagnosticLogLocation
    {
        string DiagnosticLogFolder { get; }
    }

    public interface IStartupDiagnosticLogMaintenance
    {
        void ClearStartupDiagnostics();
    }

    /// <summary>
    /// Holds everything on disk for a case outside the index. CaseWorkspaceService calls
    /// AppendAuditFile before the repository's AppendAudit, because the file fills in the sequence
    /// number and hash chain on the record.
    /// </summary>
    public interface ICaseFileStore
    {
        string DefaultOutputBaseFolder { get; }
        CaseRecord CreateCase(NewCaseRequest request);
        CaseRecord LoadManifest(string caseRoot);
        void SaveManifest(CaseRecord caseRecord);
        Task<PstSourceRecord> CreateVerifiedWorkingCopyAsync(CaseRecord caseRecord, string sourcePstPath,
            IProgress<IndexProgress>? progress, CancellationToken cancellationToken);
        /// <summary>
        /// CaseWorkspaceService compares the returned hashes case-insensitively.
        /// </summary>
        string ComputeSha256(string path);
        void SaveSourceManifest(CaseRecord caseRecord);
        void AppendAuditFile(string caseRoot, AuditEventRecord record);
        void DeleteCase(string caseRoot);
    }

    /// <summary>
    /// CaseWorkspaceService calls Initialize before anything else on a new instance and disposes
    /// the instance when its case is released.
    /// </summary>
    public interface ICaseRepository : IDisposable
    {
        bool FullTextSearchAvailable { get; }
        void Initialize();
        void SaveCase(CaseRecord item);
        void SaveSource(PstSourceRecord item);
        IReadOnlyList<PstSourceRecord> GetSources();
        /// <summary>
        /// Both batch inserts are called synchronously from the reader's callbacks during indexing.
        /// </summary>
        void InsertFolderBatch(IReadOnlyList<FolderDto> folders);
        void InsertMessageBatch(IReadOnlyList<MessageDto> messages);
        IReadOnlyList<FolderRecord> GetFolders(string? sourceId = null);
        IReadOnlyList<MessageRecord> GetMessages(string? sourceId = null);
        IReadOnlyList<MessageRecord> SearchMessages(SearchCriteria criteria);
        MessageRecord? GetMessage(long messageId);
        IReadOnlyList<RecipientRecord> GetRecipients(long messageId);
        IReadOnlyList<AttachmentRecord> GetAttachments(long? messageId = null);
        IReadOnlyList<ParticipantSummary> GetParticipants(int limit = 500);
        IReadOnlyList<TimelinePoint> GetTimeline();
        CaseStatistics GetStatistics();
        void UpdateReview(MessageReviewUpdate update);
        void AppendAudit(AuditEventRecord record);
        IReadOnlyList<AuditEventRecord> GetAuditEvents(int limit = 1000, string? sourceId = null);
        /// <summary>
        /// Called before re-indexing a source so that its old rows are removed first.
        /// </summary>
        void ClearSourceIndex(string sourceId);
    }

    public interface ICaseRepositoryFactory
    {
        ICaseRepository Create(string caseRoot);
    }

    public interface ICaseReportService
    {
        ExportResult GeneratePdf(string outputPath, CaseReportData data);
        ExportResult GenerateHtml(string outputPath, CaseReportData data);
        ExportResult GenerateCsv(string outputPath, IReadOnlyList<MessageRecord> messages);
    }

    public interface IComprehensiveExportService
    {
        Task<ExportSummaryResult> ExecuteExportAsync(ExportRequest request, IReadOnlyList<MessageRecord> messages,
            IReadOnlyList<AttachmentRecord> attachments, CaseRecord? caseRecord,
            IProgress<ExportProgressInfo>? progress, CancellationToken cancellationToken);
    }

    public interface IMailStoreReader
    {
        ReaderEnvironmentStatus DetectEnvironment();
        /// <summary>
        /// Each batch is handed to a task-returning callback; the callbacks CaseWorkspaceService
        /// passes finish synchronously and return a completed task. The pause gate and cancellation
        /// token come from the caller.
        /// </summary>
        Task<IndexResult> IndexStoreAsync(IndexStoreRequest request,
            Func<IReadOnlyList<FolderDto>, Task> folderBatch,
            Func<IReadOnlyList<MessageDto>, Task> messageBatch,
            IProgress<IndexProgress>? progress,
            ManualResetEventSlim? pauseGate,
            CancellationToken cancellationToken);
    }

    public interface IPstSplitService
    {
        Task<PstSplitResult> SplitAsync(PstSplitRequest request, IProgress<IndexProgress>? progress,
            ManualResetEventSlim? pauseGate, CancellationToken token);
    }

    /// <summary>
    /// Working-copy creation, indexing and splitting all report through this one progress type.
    /// </summary>
    public sealed class IndexProgress
    {
        public string? Phase { get; set; }
        public int Percent { get; set; }
        public string? Message { get; set; }
        public string? CurrentFolder { get; set; }
        public string? CurrentItem { get; set; }
        public int FoldersProcessed { get; set; }
        public int ItemsProcessed { get; set; }
        public int TotalItems { get; set; }
        public int AttachmentsProcessed { get; set; }
        public int Errors { get; set; }
    }

    /// <summary>
    /// When detection throws, CaseWorkspaceService fills only IsAvailable and Message.
    /// </summary>
    public sealed class ReaderEnvironmentStatus
    {
        public bool IsAvailable { get; set; }
        public string? Bitness { get; set; }
        public string? Version { get; set; }
        public string? Message { get; set; }
    }
}

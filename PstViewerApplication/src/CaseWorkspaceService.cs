/*
 * Holds at most one open case at a time and routes every case operation through it: opening or
 * creating a case builds a repository on the case root, loads the manifest's case and source
 * records into it and points the diagnostic logger at the case. An import copies a PST into a
 * verified working copy, adds it to the manifest, then streams the reader's folder and message
 * batches into the repository and writes status and counts back to both manifest and index. _gate
 * guards the current case and repository. Audit writes each event to the case audit file and then
 * to the index, and does nothing while no case is open, so each audited step must run while its
 * case is still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Contracts;
using PstViewer.Domain;

namespace PstViewer.Application
{
    /// <summary>
    /// The one orchestrator both front-ends reach everything through. It owns the open case: its
    /// manifest record, one repository on the case index and the case diagnostic log. Case, index,
    /// review, report, split and export steps are written to the hash-chained case audit file and
    /// to the index.
    /// </summary>
    public sealed class CaseWorkspaceService : IDisposable
    {
        /// <summary>
        /// Passed to the reader as IndexStoreRequest.BatchSize for each indexing run, both on
        /// import and on repair.
        /// </summary>
        private const int IndexBatchSize = 25;
        private readonly ICaseFileStore _caseStore;
        private readonly ICaseRepositoryFactory _repositoryFactory;
        private readonly IMailStoreReader _reader;
        private readonly ICaseReportService _reportService;
        private readonly IDiagnosticLogger _logger;
        private readonly IPstSplitService _splitService;
        /// <summary>
        /// Guards _currentCase and _repository. Monitor locks are reentrant, so Open and Dispose
        /// can call CloseCase, which takes the same lock, while already holding it.
        /// </summary>
        private readonly object _gate = new object();
        private CaseRecord? _currentCase;
        private ICaseRepository? _repository;

        public CaseWorkspaceService(
            ICaseFileStore caseStore,
            ICaseRepositoryFactory repositoryFactory,
            IMailStoreReader reader,
            ICaseReportService reportService,
            IDiagnosticLogger logger,
            IPstSplitService splitService,
            IComprehensiveExportService exportService,
            IDriveScanService? driveScanService = null)
        {
            _caseStore = caseStore ?? throw new ArgumentNullException(nameof(caseStore));
            _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _reportService = reportService ?? throw new ArgumentNullException(nameof(reportService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _splitService = splitService ?? throw new ArgumentNullException(nameof(splitService));
            // A given export service is wrapped so that each export is also audited; a null one
            // leaves ComprehensiveExportService null. The drive scan service is exposed as given,
            // without auditing.
            ComprehensiveExportService = exportService == null ? null : new AuditedExportService(this, exportService);
            DriveScanService = driveScanService;
        }

        public CaseRecord? CurrentCase { get { lock (_gate) return _currentCase; } }
        public string DefaultOutputBaseFolder => _caseStore.DefaultOutputBaseFolder;
        /// <summary>
        /// Reads the repository without the lock and reports false while no case is open.
        /// </summary>
        public bool FullTextSearchAvailable => _repository?.FullTextSearchAvailable ?? false;
        public IComprehensiveExportService? ComprehensiveExportService { get; }
        public IDriveScanService? DriveScanService { get; }

        public ReaderEnvironmentStatus DetectReader()
        {
            // Any exception from the reader's environment check becomes an unavailable status
            // carrying the exception message, so callers only need to inspect the result.
            try { return _reader.DetectEnvironment(); }
            catch (Exception ex) { return new ReaderEnvironmentStatus { IsAvailable = false, Message = ex.Message }; }
        }

        public CaseRecord CreateCase(NewCaseRequest request)
        {
            var record = _caseStore.CreateCase(request);
            Open(record, "CASE_CREATED", "Case created at " + record.RootPath);
            return record;
        }

        public CaseRecord OpenCase(string caseRoot)
        {
            var record = _caseStore.LoadManifest(caseRoot);
            Open(record, "CASE_OPENED", "Case opened from " + record.RootPath);
            return record;
        }

        /// <summary>
        /// The previous case is closed first, inside the same lock, so its closing hashes and
        /// CASE_CLOSED event are written against the old case before the fields are replaced. If
        /// initializing or seeding the new repository throws, it is disposed and the exception
        /// rethrown; the old case has already been released by then, so no case is left open.
        /// </summary>
        private void Open(CaseRecord record, string eventCode, string details)
        {
            lock (_gate)
            {
                CloseQuietly();
                var repository = _repositoryFactory.Create(record.RootPath);
                try
                {
                    repository.Initialize();
                    repository.SaveCase(record);
                    // The manifest is the source of truth for the sources; a rebuilt index gets them
                    // back here, which is what HasMissingSourceIndexes compares against.
                    foreach (var source in record.Sources) repository.SaveSource(source);
                }
                catch
                {
                    repository.Dispose();
                    throw;
                }
                // The fields are set only after the repository is fully seeded, so a failed open
                // never publishes a half-built repository.
                _repository = repository;
                _currentCase = record;
                (_logger as ICaseDiagnosticLogContext)?.SetCase(record.RootPath, record.Id);
            }
            // Runs after the fields are set, because Audit records nothing while no case is
            // current.
            Audit(eventCode, "OpenCase", details);
        }

        /// <summary>
        /// Hashes each existing working copy again and stores the closing hash along with whether
        /// it differs from the working hash (compared case-insensitively). It then saves both
        /// manifests and audits the close before releasing. Sources with no working path, or whose
        /// file is gone, are skipped. With no case open it does nothing.
        /// </summary>
        public void CloseCase()
        {
            lock (_gate)
            {
                var record = _currentCase;
                var repository = _repository;
                if (record == null || repository == null) return;
                try
                {
                    // The working copies are hashed again at closing, so a changed copy is recorded.
                    foreach (var source in record.Sources)
                    {
                        if (string.IsNullOrWhiteSpace(source.WorkingPath) || !File.Exists(source.WorkingPath)) continue;
                        source.ClosingSha256 = _caseStore.ComputeSha256(source.WorkingPath);
                        source.WorkingCopyChanged = !string.Equals(source.ClosingSha256, source.WorkingSha256, StringComparison.OrdinalIgnoreCase);
                        repository.SaveSource(source);
                    }
                    SaveManifests(record);
                    // Must run before ReleaseCase in the finally block, because once the fields
                    // are cleared Audit records nothing. If hashing or saving throws, the finally
                    // still releases the case and the exception propagates.
                    Audit("CASE_CLOSED", "CloseCase", "Case closed.");
                }
                finally
                {
                    ReleaseCase();
                }
            }
        }

        /// <summary>
        /// Releases the case without the closing steps of CloseCase, so there are no closing
        /// hashes, no manifest save and no CASE_CLOSED event. It then deletes the case folder
        /// outside the lock. The deletion goes to the diagnostic log because the case audit is no
        /// longer reachable by then.
        /// </summary>
        public void DeleteCurrentCase()
        {
            string root;
            lock (_gate)
            {
                if (_currentCase == null) throw new InvalidOperationException("No case is open.");
                root = _currentCase.RootPath;
                ReleaseCase();
            }
            _caseStore.DeleteCase(root);
            _logger.Info("CASE_DELETED", "DeleteCase", "Case workspace deleted: " + root);
        }

        public void Dispose()
        {
            // Disposal does not throw from closing; a close failure is logged instead.
            lock (_gate) CloseQuietly();
        }

        /// <summary>
        /// An exception from CloseCase is logged as CASE_CLOSE_FAILED instead of thrown.
        /// ReleaseCase runs again in finally so the case is released even if CloseCase returned
        /// early or threw; a second call finds null fields and disposes nothing.
        /// </summary>
        private void CloseQuietly()
        {
            try { CloseCase(); }
            catch (Exception ex) { _logger.Error("CASE_CLOSE_FAILED", "CloseCase", ex); }
            finally { ReleaseCase(); }
        }

        /// <summary>
        /// Clears both fields before disposing the repository, so a later read of _repository sees
        /// null rather than a disposed instance. The logger's case context is cleared too, when the
        /// logger supports one.
        /// </summary>
        private void ReleaseCase()
        {
            var repository = _repository;
            _repository = null;
            _currentCase = null;
            repository?.Dispose();
            (_logger as ICaseDiagnosticLogContext)?.ClearCase();
        }

        /// <summary>
        /// Creates the working copy outside the lock, since copying can take long. Under the lock
        /// it then adds the source to the case and saves both manifests and the index record. It
        /// audits the import with the working hash and indexes the copy. A cancelled or failed
        /// index leaves the source in the manifest with status Cancelled or Failed.
        /// </summary>
        public async Task<PstSourceRecord> AddAndIndexPstAsync(string pstPath, IProgress<IndexProgress>? progress,
            ManualResetEventSlim? pauseGate, CancellationToken cancellationToken)
        {
            var record = RequireCase();
            var source = await _caseStore.CreateVerifiedWorkingCopyAsync(record, pstPath, progress, cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                record.Sources.Add(source);
                SaveManifests(record);
                RequireRepository().SaveSource(source);
            }
            Audit("PST_IMPORTED", "AddPst", $"Working copy {source.WorkingPath} of {source.OriginalPath}; SHA-256 {source.WorkingSha256}", source.Id);
            await IndexSourceAsync(record, source, progress, pauseGate, cancellationToken, "PST_INDEXED").ConfigureAwait(false);
            return source;
        }

        /// <summary>
        /// The folder and message callbacks write straight into the repository captured at the
        /// start, so every batch of the run goes to that instance. Cancellation arrives in two
        /// ways. An OperationCanceledException from the reader comes with no counts. A result with
        /// Cancelled set has its partial counts saved. Both end by throwing
        /// OperationCanceledException.
        /// </summary>
        private async Task IndexSourceAsync(CaseRecord record, PstSourceRecord source, IProgress<IndexProgress>? progress,
            ManualResetEventSlim? pauseGate, CancellationToken cancellationToken, string successCode)
        {
            var repository = RequireRepository();
            IndexResult result;
            try
            {
                result = await _reader.IndexStoreAsync(
                    new IndexStoreRequest { CaseId = record.Id, SourceId = source.Id, WorkingPstPath = source.WorkingPath, CaseRootPath = record.RootPath, BatchSize = IndexBatchSize },
                    folders => { repository.InsertFolderBatch(folders); return Task.CompletedTask; },
                    messages => { repository.InsertMessageBatch(messages); return Task.CompletedTask; },
                    progress, pauseGate, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                SaveIndexStatus(source, "Cancelled", null);
                Audit("PST_INDEX_CANCELLED", "IndexPst", "Indexing cancelled by the user.", source.Id);
                throw;
            }
            catch (Exception ex)
            {
                SaveIndexStatus(source, "Failed", null);
                Audit("PST_INDEX_FAILED", "IndexPst", ex.Message, source.Id, "Error");
                throw;
            }
            // The OperationCanceledException thrown here is outside the try, so the catch blocks
            // above do not record the cancellation a second time.
            if (result.Cancelled)
            {
                SaveIndexStatus(source, "Cancelled", result);
                Audit("PST_INDEX_CANCELLED", "IndexPst", "Indexing cancelled by the user.", source.Id);
                throw new OperationCanceledException(cancellationToken);
            }
            // An unsuccessful result is saved as Failed and audited at Error level but does not
            // throw, so callers get a normal return. For example, FolderCount 12, MessageCount
            // 340, AttachmentCount 5 and ErrorCount 0 give the details 12 folder(s), 340
            // message(s), 5 attachment(s), 0 error(s). followed by the reader's message.
            SaveIndexStatus(source, result.Success ? "Indexed" : "Failed", result);
            Audit(result.Success ? successCode : "PST_INDEX_FAILED", "IndexPst",
                $"{result.FolderCount} folder(s), {result.MessageCount} message(s), {result.AttachmentCount} attachment(s), {result.ErrorCount} error(s). {result.Message}",
                source.Id, result.Success ? "Information" : "Error");
        }

        /// <summary>
        /// Writes the case manifest and then the source manifest from the same record.
        /// </summary>
        private void SaveManifests(CaseRecord record)
        {
            _caseStore.SaveManifest(record);
            _caseStore.SaveSourceManifest(record);
        }

        /// <summary>
        /// Updates the source object first, even with no case open. Counts change only when a
        /// result is given, so a thrown cancellation or failure keeps the earlier counts, and
        /// IndexedUtc is stamped only for Indexed. The index and both manifests are written only
        /// while a case is current, and the current case is used rather than the record the run
        /// started with.
        /// </summary>
        private void SaveIndexStatus(PstSourceRecord source, string status, IndexResult? result)
        {
            lock (_gate)
            {
                source.IndexStatus = status;
                if (result != null)
                {
                    source.FolderCount = result.FolderCount;
                    source.MessageCount = result.MessageCount;
                    source.AttachmentCount = result.AttachmentCount;
                }
                if (status == "Indexed") source.IndexedUtc = DateTime.UtcNow;
                if (_currentCase == null || _repository == null) return;
                _repository.SaveSource(source);
                SaveManifests(_currentCase);
            }
        }

        /// <summary>
        /// True when a source of the manifest holds folders or messages but the index has none of
        /// its folders, e.g. after CaseIndex.db was deleted or the case was copied without it.
        /// </summary>
        public bool HasMissingSourceIndexes() => MissingSources().Count > 0;

        /// <summary>
        /// Builds a new list under the lock, so callers can iterate it after the lock is released.
        /// A source qualifies only if the manifest says it had folders or messages. For example,
        /// FolderCount 12 with no folder rows for its Id in the index is listed, while a source
        /// with both counts at 0 never is.
        /// </summary>
        private List<PstSourceRecord> MissingSources()
        {
            lock (_gate)
            {
                if (_currentCase == null || _repository == null) return new List<PstSourceRecord>();
                var repository = _repository;
                return _currentCase.Sources
                    .Where(s => (s.FolderCount > 0 || s.MessageCount > 0) && repository.GetFolders(s.Id).Count == 0)
                    .ToList();
            }
        }

        /// <summary>
        /// Works from a snapshot of the missing sources taken once and checks cancellation before
        /// each one. It stops with FileNotFoundException at the first source whose working copy is
        /// gone, leaving later sources unrepaired. Each source's index rows are cleared before
        /// re-indexing, and no pause gate is passed.
        /// </summary>
        public async Task RepairMissingSourceIndexesAsync(IProgress<IndexProgress>? progress, CancellationToken cancellationToken)
        {
            var record = RequireCase();
            foreach (var source in MissingSources())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(source.WorkingPath))
                    throw new FileNotFoundException("The working copy of " + source.DisplayName + " was not found.", source.WorkingPath);
                RequireRepository().ClearSourceIndex(source.Id);
                await IndexSourceAsync(record, source, progress, null, cancellationToken, "PST_INDEX_REBUILT").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// These readers return the given empty default while no case is open rather than throwing;
        /// GetStatistics differs and requires an open case.
        /// </summary>
        public IReadOnlyList<PstSourceRecord> GetSources() => Query(r => r.GetSources(), Array.Empty<PstSourceRecord>());
        public IReadOnlyList<FolderRecord> GetFolders(string? sourceId = null) => Query(r => r.GetFolders(sourceId), Array.Empty<FolderRecord>());
        public IReadOnlyList<MessageRecord> SearchMessages(SearchCriteria criteria) => Query(r => r.SearchMessages(criteria), Array.Empty<MessageRecord>());
        public IReadOnlyList<MessageRecord>? GetAllMessages(string? sourceId = null) => Query(r => r.GetMessages(sourceId), Array.Empty<MessageRecord>());
        public MessageRecord? GetMessage(long messageId) => Query(r => r.GetMessage(messageId), null);
        public IReadOnlyList<RecipientRecord> GetRecipients(long messageId) => Query(r => r.GetRecipients(messageId), Array.Empty<RecipientRecord>());
        public IReadOnlyList<AttachmentRecord> GetAttachments(long? messageId = null) => Query(r => r.GetAttachments(messageId), Array.Empty<AttachmentRecord>());
        public IReadOnlyList<ParticipantSummary> GetParticipants(int limit = 500) => Query(r => r.GetParticipants(limit), Array.Empty<ParticipantSummary>());
        public IReadOnlyList<TimelinePoint> GetTimeline() => Query(r => r.GetTimeline(), Array.Empty<TimelinePoint>());
        public IReadOnlyList<AuditEventRecord> GetAuditEvents(int limit = 1000, string? sourceId = null) => Query(r => r.GetAuditEvents(limit, sourceId), Array.Empty<AuditEventRecord>());
        public CaseStatistics GetStatistics() => RequireRepository().GetStatistics();

        /// <summary>
        /// The review is written before it is audited, so a failed update leaves no REVIEW_UPDATED
        /// event.
        /// </summary>
        public void UpdateReview(MessageReviewUpdate update)
        {
            RequireRepository().UpdateReview(update);
            Audit("REVIEW_UPDATED", "UpdateReview", $"Message {update.MessageId}: {update.ReviewState}, bookmarked {update.IsBookmarked}, tags '{update.Tags}'.");
        }

        /// <summary>Called from catch blocks, with or without an open case; it never throws.</summary>
        public void RecordFailure(string eventCode, string operation, Exception exception)
        {
            try
            {
                // Goes to the diagnostic log even with no case open. It is audited only while a
                // case is open, and a null exception gives empty details.
                _logger.Error(eventCode, operation, exception, null, CurrentCase?.Id);
                if (CurrentCase != null) Audit(eventCode, operation, exception?.Message ?? string.Empty, null, "Error");
            }
            catch
            {
                // A failure to record a failure must not replace the original error.
            }
        }

        /// <summary>
        /// Reads the length and hashes the file at its full path, so the file must already exist; a
        /// missing file throws before anything is audited.
        /// </summary>
        public void RecordFileExport(string eventCode, string operation, string outputPath)
        {
            var info = new FileInfo(outputPath);
            Audit(eventCode, operation, $"{info.FullName}; {info.Length} bytes; SHA-256 {_caseStore.ComputeSha256(info.FullName)}");
        }

        public void RecordUserSearch(int resultCount, string? sourceId)
        {
            Audit("SEARCH_EXECUTED", "Search", resultCount + " result(s).", sourceId);
        }

        /// <summary>
        /// The start is audited before the split runs. OperationCanceledException is caught ahead
        /// of the general handler because it is itself an Exception. Each outcome is audited and
        /// then rethrown unchanged.
        /// </summary>
        public async Task<PstSplitResult> SplitPstAsync(PstSplitRequest request, IProgress<IndexProgress>? progress,
            ManualResetEventSlim? pauseGate, CancellationToken cancellationToken)
        {
            Audit("PST_SPLIT_STARTED", "SplitPst", $"{request.Mode} / {request.OutputMode} split of {request.SourcePath}", request.SourceId);
            try
            {
                var result = await _splitService.SplitAsync(request, progress, pauseGate, cancellationToken).ConfigureAwait(false);
                Audit("PST_SPLIT_COMPLETED", "SplitPst", $"{result.Files.Count} file(s), {result.CopiedItems} of {result.SourceItems} item(s) copied.", request.SourceId);
                return result;
            }
            catch (OperationCanceledException)
            {
                Audit("PST_SPLIT_CANCELLED", "SplitPst", "Split cancelled by the user.", request.SourceId);
                throw;
            }
            catch (Exception ex)
            {
                Audit("PST_SPLIT_FAILED", "SplitPst", ex.Message, request.SourceId, "Error");
                throw;
            }
        }

        /// <summary>
        /// Only attachments are narrowed to the selection: all attachments are loaded and kept
        /// where MessageId is among the selected ids, so messages 3 and 7 keep only the attachments
        /// of those two. Statistics, sources, participants, timeline and audit events cover the
        /// whole case. Through the interface defaults, participants are limited to 500 and audit
        /// events to 1000.
        /// </summary>
        public CaseReportData BuildReportData(IReadOnlyList<MessageRecord> messages, string searchDescription)
        {
            var repository = RequireRepository();
            var ids = new HashSet<long>(messages.Select(m => m.Id));
            return new CaseReportData
            {
                Case = RequireCase(),
                Statistics = repository.GetStatistics(),
                Sources = repository.GetSources(),
                SelectedMessages = messages,
                Attachments = repository.GetAttachments().Where(a => ids.Contains(a.MessageId)).ToList(),
                Participants = repository.GetParticipants(),
                Timeline = repository.GetTimeline(),
                AuditEvents = repository.GetAuditEvents(),
                SearchDescription = searchDescription,
                GeneratedUtc = DateTime.UtcNow
            };
        }

        public ExportResult ExportPdf(string outputPath, CaseReportData data) =>
            Exported("PDF_REPORT_EXPORTED", "ExportPdf", _reportService.GeneratePdf(outputPath, data));

        public ExportResult ExportHtml(string outputPath, CaseReportData data) =>
            Exported("HTML_REPORT_EXPORTED", "ExportHtml", _reportService.GenerateHtml(outputPath, data));

        public ExportResult ExportCsv(string outputPath, IReadOnlyList<MessageRecord> messages) =>
            Exported("CSV_REPORT_EXPORTED", "ExportCsv", _reportService.GenerateCsv(outputPath, messages));

        /// <summary>
        /// The report service has already written the file by the time this runs, so if generation
        /// throws nothing is audited. The details record the path, size and SHA-256 the service
        /// returned.
        /// </summary>
        private ExportResult Exported(string eventCode, string operation, ExportResult result)
        {
            Audit(eventCode, operation, $"{result.OutputPath}; {result.SizeBytes} bytes; SHA-256 {result.Sha256}");
            return result;
        }

        /// <summary>Hands exports on to the export service and records each one in the case audit.</summary>
        private sealed class AuditedExportService : IComprehensiveExportService
        {
            private readonly CaseWorkspaceService _workspace;
            private readonly IComprehensiveExportService _inner;

            public AuditedExportService(CaseWorkspaceService workspace, IComprehensiveExportService inner)
            {
                _workspace = workspace;
                _inner = inner;
            }

            /// <summary>
            /// Audits both successful and unsuccessful results: the hash on success, the error
            /// message on failure, with the output path falling back to the request folder. An
            /// exception from the inner service propagates without an audit. It can call the outer
            /// Audit because a nested class sees its container's private members.
            /// </summary>
            public async Task<ExportSummaryResult> ExecuteExportAsync(ExportRequest request, IReadOnlyList<MessageRecord> messages,
                IReadOnlyList<AttachmentRecord> attachments, CaseRecord? caseRecord,
                IProgress<ExportProgressInfo>? progress, CancellationToken cancellationToken)
            {
                var result = await _inner.ExecuteExportAsync(request, messages, attachments, caseRecord, progress, cancellationToken).ConfigureAwait(false);
                _workspace.Audit(result.Success ? "EXPORT_COMPLETED" : "EXPORT_FAILED", "Export",
                    $"{request.Format}: {result.TotalExported} item(s) to {result.PrimaryOutputPath ?? request.OutputFolder}; " + (result.Success ? "SHA-256 " + result.Sha256 : result.ErrorMessage),
                    null, result.Success ? "Information" : "Error");
                return result;
            }
        }

        /// <summary>
        /// Writes the file before the index, because the audit file assigns the sequence number and
        /// hash chain that the index then stores. Each event gets a new correlation id. Both writes
        /// happen inside the lock, so events keep the same order in the file and in the index.
        /// </summary>
        private void Audit(string eventCode, string operation, string details, string? sourceId = null, string level = "Information")
        {
            lock (_gate)
            {
                if (_currentCase == null || _repository == null) return;
                var record = new AuditEventRecord
                {
                    TimestampUtc = DateTime.UtcNow,
                    CaseId = _currentCase.Id,
                    SourceId = sourceId,
                    EventCode = eventCode,
                    Operation = operation,
                    Details = details,
                    CorrelationId = Guid.NewGuid().ToString("N"),
                    Level = level
                };
                // The audit file fills the sequence number and the hash chain, which the index then
                // stores as given.
                _caseStore.AppendAuditFile(_currentCase.RootPath, record);
                _repository.AppendAudit(record);
            }
        }

        /// <summary>
        /// Reads the field once without the lock and returns whenClosed when no case is open.
        /// </summary>
        private T Query<T>(Func<ICaseRepository, T> query, T whenClosed)
        {
            var repository = _repository;
            return repository == null ? whenClosed : query(repository);
        }

        /// <summary>
        /// Both guards give the same message; RequireCase takes the lock through CurrentCase, while
        /// RequireRepository reads the field directly.
        /// </summary>
        private CaseRecord RequireCase() => CurrentCase ?? throw new InvalidOperationException("Open or create a case first.");

        private ICaseRepository RequireRepository() => _repository ?? throw new InvalidOperationException("Open or create a case first.");
    }
}

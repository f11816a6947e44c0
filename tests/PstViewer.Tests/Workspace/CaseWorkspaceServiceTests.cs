/*
 * Runs end-to-end scenarios on CaseWorkspaceService wired with real storage, PST reading,
 * reporting, splitting, export and drive scan services, all sharing one diagnostic logger. Most
 * tests start from CreateIndexedCase, which creates a case under the temp folder and indexes a
 * sample PST. The workspace keeps that case as its current case for the later calls. Audit events
 * come back newest first, so assertions look at index 0 for the latest action. Dispose releases
 * the workspace, then the logger, then the folder holding the case files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Reporting;
using PstViewer.Infrastructure.Storage;
using PstViewer.Tests.Pst;
using Xunit;

namespace PstViewer.Tests.Workspace
{
    /// <summary>The workspace built as the front-ends' App builds it, with the real worker, on writer-made PSTs.</summary>
    public sealed class CaseWorkspaceServiceTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly SerilogDiagnosticLogger _logger = new SerilogDiagnosticLogger();
        private readonly CaseWorkspaceService _workspace;

        public CaseWorkspaceServiceTests()
        {
            // The reader is built on the test binaries' base folder, and the same instance also
            // feeds the split service.
            var reader = new WorkerPstReader(_logger, AppContext.BaseDirectory);
            _workspace = new CaseWorkspaceService(new CaseFileStore(), new SqliteCaseRepositoryFactory(_logger), reader,
                new CaseReportService(), _logger, new PstSplitService(reader, _logger), new ComprehensiveExportService(), new DriveScanService());
        }

        public void Dispose()
        {
            _workspace.Dispose();
            _logger.Dispose();
            _temp.Dispose();
        }

        private async Task<CaseRecord> CreateIndexedCase()
        {
            var record = _workspace.CreateCase(new NewCaseRequest { Name = "Audit", Reference = "REF-1", OutputBaseFolder = _temp.Path });
            // The returned source must show Indexed before any test relies on its messages.
            var source = await _workspace.AddAndIndexPstAsync(SamplePst.Create(_temp.Path), null, null, CancellationToken.None);
            Assert.Equal("Indexed", source.IndexStatus);
            return record;
        }

        /// <summary>
        /// Event codes in the order the workspace returns them, newest first.
        /// </summary>
        private string[] AuditCodes() => _workspace.GetAuditEvents().Select(e => e.EventCode).ToArray();

        [Fact]
        public async Task CreateIndexReopenAndAddASecondPst()
        {
            var record = await CreateIndexedCase();
            Assert.True(_workspace.DetectReader().IsAvailable);
            Assert.Equal(4, _workspace.GetStatistics().MessageCount);
            Assert.Contains(_workspace.GetFolders(), f => f.FolderPath.EndsWith(@"Inbox\Projects"));
            // Newest first, so creation, import and indexing appear in reverse.
            Assert.Equal(new[] { "PST_INDEXED", "PST_IMPORTED", "CASE_CREATED" }, AuditCodes());

            _workspace.CloseCase();
            Assert.Null(_workspace.CurrentCase);
            // Reopening from the root path must restore the same case id and report the working
            // copy as unchanged.
            var reopened = _workspace.OpenCase(record.RootPath);
            Assert.Equal(record.Id, reopened.Id);
            Assert.False(reopened.Sources.Single().WorkingCopyChanged);
            Assert.Equal(4, _workspace.GetAllMessages().Count);

            var second = Path.Combine(_temp.Path, "second.pst");
            // A second PST with one Inbox message raises the sources from 1 to 2 and the message
            // count from 4 to 5.
            SamplePst.Write(second, ("Inbox", SamplePst.Message("Second source", "Dan", "dan@example.com", SamplePst.QuarterlySent, "Hi.")));
            await _workspace.AddAndIndexPstAsync(second, null, null, CancellationToken.None);
            Assert.Equal(2, _workspace.GetSources().Count);
            Assert.Equal(5, _workspace.GetStatistics().MessageCount);
        }

        [Fact]
        public async Task SearchReviewMessageDetailsAndAudit()
        {
            await CreateIndexedCase();
            // A limit of 100 is far above the four messages, so no result list is cut short.
            var byText = _workspace.SearchMessages(new SearchCriteria { Text = "kickoff", Limit = 100 });
            Assert.Equal("Project kickoff", Assert.Single(byText).Subject);
            var withAttachments = _workspace.SearchMessages(new SearchCriteria { HasAttachments = true, Limit = 100 });
            var quarterly = Assert.Single(withAttachments);
            // The 2022 range returns two messages; subjects are sorted before comparing because
            // only membership is asserted.
            var in2022 = _workspace.SearchMessages(new SearchCriteria { DateFromUtc = new DateTime(2022, 1, 1), DateToUtc = new DateTime(2022, 12, 31), Limit = 100 });
            Assert.Equal(new[] { "Project kickoff", "Team lunch" }, in2022.Select(m => m.Subject).OrderBy(s => s));
            // The folder of the one message with attachments also holds a second message.
            var inFolder = _workspace.SearchMessages(new SearchCriteria { FolderKey = quarterly.FolderKey, Limit = 100 });
            Assert.Equal(new[] { "Quarterly report", "Team lunch" }, inFolder.Select(m => m.Subject).OrderBy(s => s));
            // Recording the search adds an audit event that becomes the newest.
            _workspace.RecordUserSearch(in2022.Count, null);
            Assert.Equal("SEARCH_EXECUTED", AuditCodes()[0]);

            Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, _workspace.GetRecipients(quarterly.Id).Select(r => r.EmailAddress).OrderBy(a => a));
            var attachment = Assert.Single(_workspace.GetAttachments(quarterly.Id));
            Assert.Equal("report.csv", attachment.FileName);

            _workspace.UpdateReview(new MessageReviewUpdate { MessageId = quarterly.Id, ReviewState = ReviewState.Relevant, IsBookmarked = true, Tags = "key" });
            var reviewed = _workspace.GetMessage(quarterly.Id);
            Assert.Equal((ReviewState.Relevant, true, "key"), (reviewed.ReviewState, reviewed.IsBookmarked, reviewed.Tags));
            Assert.Equal("REVIEW_UPDATED", AuditCodes()[0]);
            // An id that matches no message makes the workspace throw, just as the repository
            // does.
            Assert.Throws<InvalidOperationException>(() => _workspace.UpdateReview(new MessageReviewUpdate { MessageId = 999_999 }));
        }

        [Fact]
        public async Task ReportsSplitAndFileExportAreWrittenAndAudited()
        {
            var record = await CreateIndexedCase();
            var messages = _workspace.GetAllMessages();
            // Report data over all messages gathers one attachment, the single one in the sample.
            var data = _workspace.BuildReportData(messages, "Complete case report.");
            Assert.Single(data.Attachments);
            var reports = CasePaths.Reports(record.RootPath);
            var pdf = _workspace.ExportPdf(Path.Combine(reports, "r.pdf"), data);
            _workspace.ExportHtml(Path.Combine(reports, "r.html"), data);
            var csv = _workspace.ExportCsv(Path.Combine(reports, "r.csv"), messages);
            // A PDF begins with the %PDF signature, checked on its first four characters.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf.OutputPath).Substring(0, 4));
            // One header row plus one row per message.
            Assert.Equal(1 + messages.Count, File.ReadAllLines(csv.OutputPath).Length);
            Assert.Contains("Team lunch", File.ReadAllText(csv.OutputPath));

            // The export dialog's formats run on the records and cached files of the indexed case.
            var eml = await _workspace.ComprehensiveExportService.ExecuteExportAsync(
                new ExportRequest { Format = ExportFormat.Eml, OutputFolder = CasePaths.Exports(record.RootPath), BaseFileName = "x" },
                messages.Where(m => m.HasAttachments).ToList(), _workspace.GetAttachments().ToList(), record, null, CancellationToken.None);
            // The EML written for the single message with attachments is parsed back with MimeKit
            // to check subject, sender and the attached file name.
            var mime = MimeKit.MimeMessage.Load(eml.PrimaryOutputPath);
            Assert.Equal(("Quarterly report", "alice@example.com"), (mime.Subject, mime.From.Mailboxes.Single().Address));
            Assert.Equal("report.csv", Assert.Single(mime.Attachments).ContentDisposition.FileName);

            var source = _workspace.GetSources().Single();
            var split = await _workspace.SplitPstAsync(new PstSplitRequest
            {
                CaseId = record.Id, CaseRootPath = record.RootPath, SourceId = source.Id, SourcePath = source.WorkingPath,
                SourceDisplayName = source.DisplayName, OutputFolder = Path.Combine(_temp.Path, "split"),
                Mode = PstSplitMode.Year, OutputMode = PstSplitOutputMode.Grouped
            }, null, null, CancellationToken.None);
            // Year mode over messages spread across two years gives two output files.
            Assert.Equal(2, split.Files.Count);
            // Audits the first split file; the newest event's details must then carry that file's
            // SHA-256.
            _workspace.RecordFileExport("PST_SPLIT_CREATED", "SplitPst", split.Files[0].Path);

            var audit = _workspace.GetAuditEvents();
            // The seven most recent events, newest first, show each export and the split's start
            // and completion in reverse order of execution.
            Assert.Equal(new[] { "PST_SPLIT_CREATED", "PST_SPLIT_COMPLETED", "PST_SPLIT_STARTED", "EXPORT_COMPLETED", "CSV_REPORT_EXPORTED", "HTML_REPORT_EXPORTED", "PDF_REPORT_EXPORTED" },
                audit.Take(7).Select(e => e.EventCode));
            Assert.Contains(new CaseFileStore().ComputeSha256(split.Files[0].Path), audit[0].Details);
            // The export event's details follow an exact format: format name, item count, output
            // path and hash.
            Assert.Equal($"Eml: 1 item(s) to {eml.PrimaryOutputPath}; SHA-256 {eml.Sha256}", audit[3].Details);
            Assert.Contains(pdf.Sha256, audit[6].Details);
            // Each record of the index carries the hash chain the audit file gave it.
            Assert.Equal(audit[1].RecordHash, audit[0].PreviousRecordHash);
        }

        [Fact]
        public async Task ADeletedIndexIsFoundAndRepaired()
        {
            var record = await CreateIndexedCase();
            _workspace.CloseCase();
            // Deleting the database while the case is closed leaves the case folder in place but
            // removes the index.
            File.Delete(CasePaths.Database(record.RootPath));

            _workspace.OpenCase(record.RootPath);
            // Opening still succeeds and only flags the missing index; repair re-indexes and
            // brings back all four messages.
            Assert.True(_workspace.HasMissingSourceIndexes());
            await _workspace.RepairMissingSourceIndexesAsync(null, CancellationToken.None);

            Assert.False(_workspace.HasMissingSourceIndexes());
            Assert.Equal(4, _workspace.GetStatistics().MessageCount);
            Assert.Equal("PST_INDEX_REBUILT", AuditCodes()[0]);
        }

        [Fact]
        public async Task CancellingDuringIndexingThrowsAndMarksTheSource()
        {
            _workspace.CreateCase(new NewCaseRequest { Name = "Cancel", OutputBaseFolder = _temp.Path });
            using var cts = new CancellationTokenSource();
            // Cancel once the working copy is ready and indexing has begun.
            var progress = new SyncProgress(p => { if (p.Phase == "Working copy ready") cts.Cancel(); });

            // SyncProgress cancels from inside the indexing call itself, so the token is already
            // cancelled at the next check.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                _workspace.AddAndIndexPstAsync(SamplePst.Create(_temp.Path), progress, null, cts.Token));
            // After the exception, the source stays in the case with status Cancelled, and a
            // cancel event is audited.
            Assert.Equal("Cancelled", _workspace.CurrentCase.Sources.Single().IndexStatus);
            Assert.Equal("PST_INDEX_CANCELLED", AuditCodes()[0]);
        }

        [Fact]
        public async Task CloseAndDeleteTheCase()
        {
            var record = await CreateIndexedCase();
            // Deleting removes the whole case folder and clears the current case, after which
            // GetAllMessages returns an empty list instead of throwing.
            _workspace.DeleteCurrentCase();
            Assert.Null(_workspace.CurrentCase);
            Assert.False(Directory.Exists(record.RootPath));
            Assert.Empty(_workspace.GetAllMessages());
        }

        [Fact]
        public async Task WithoutACaseOrManifestTheWorkspaceRefuses()
        {
            // A plain folder without a case manifest cannot be opened.
            var notACase = Directory.CreateDirectory(Path.Combine(_temp.Path, "plain")).FullName;
            Assert.Throws<FileNotFoundException>(() => _workspace.OpenCase(notACase));
            // With no current case, adding a PST and deleting the case both throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _workspace.AddAndIndexPstAsync("x.pst", null, null, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => _workspace.DeleteCurrentCase());
            _workspace.RecordFailure("CASE_OPEN_FAILED", "OpenCase", new IOException("boom"));   // never throws
        }

        /// <summary>
        /// Calls the callback at once on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured context or the thread pool; the cancellation test depends on this.
        /// </summary>
        private sealed class SyncProgress : IProgress<IndexProgress>
        {
            private readonly Action<IndexProgress> _report;
            public SyncProgress(Action<IndexProgress> report) => _report = report;
            public void Report(IndexProgress value) => _report(value);
        }
    }
}

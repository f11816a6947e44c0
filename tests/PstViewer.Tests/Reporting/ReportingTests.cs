/*
 * Checks case reports in PDF and HTML from CaseReportService, and the PDF mail export of
 * ComprehensiveExportService, using a case built by IndexedCase. Every output is reread from disk:
 * PDF text through PdfPig, HTML as plain text. Its SHA-256 is then recomputed and compared with
 * the hash the service returned. ReportData appends one audit event before gathering the
 * repository's contents, so the report has an audit entry to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Domain;
using PstViewer.Infrastructure.Reporting;
using PstViewer.Tests.Storage;
using Xunit;

namespace PstViewer.Tests.Reporting
{
    public class ReportingTests
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so no test sees another
        /// test's service.
        /// </summary>
        private readonly CaseReportService _reports = new CaseReportService();

        [Fact]
        public void CaseReport_AsPdf_IsAPdfInTheExportFolder_WithMatchingHash()
        {
            using var index = new IndexedCase();
            var data = ReportData(index);
            // Non-Latin characters check that the text survives into the PDF as readable text.
            data.SelectedMessages[0].Subject = NonLatinSubject;

            var result = _reports.GeneratePdf(Path.Combine(index.Temp.Path, "report.pdf"), data);

            // The service writes into a "PST Viewer Pro" subfolder of the requested directory,
            // keeping the requested file name.
            Assert.Equal(Path.Combine(index.Temp.Path, "PST Viewer Pro", "report.pdf"), result.OutputPath);
            // Spaces are removed before searching, because PdfText has none.
            Assert.Contains(NonLatinSubject.Replace(" ", ""), PdfText(result.OutputPath));
            AssertHash(result.OutputPath, result.Sha256);
        }

        [Fact]
        public void CaseReport_AsHtml_HoldsCaseAndEncodedMessage_WithMatchingHash()
        {
            using var index = new IndexedCase();
            var data = ReportData(index);
            // The markup in the subject must come out HTML-encoded, not as a live tag.
            data.SelectedMessages[0].Subject = "Budget <script>";

            var result = _reports.GenerateHtml(Path.Combine(index.Temp.Path, "report.html"), data);

            var html = File.ReadAllText(result.OutputPath);
            // "Budget review" comes from the IndexedCase data, not from anything this test sets.
            Assert.Contains("Budget review", html);
            Assert.Contains("Budget &lt;script&gt;", html);
            // CASE_CREATED is the audit event appended by ReportData.
            Assert.Contains("CASE_CREATED", html);
            AssertHash(result.OutputPath, result.Sha256);
        }

        [Fact]
        public void CaseReport_WrittenAgain_ReplacesTheFileAndLeavesNoStagingFiles()
        {
            using var index = new IndexedCase();
            var data = ReportData(index);
            var first = _reports.GenerateHtml(Path.Combine(index.Temp.Path, "report.html"), data);
            data.Case.Name = "Renamed case";

            // The second write goes to the path the first write returned, with the case renamed.
            var second = _reports.GenerateHtml(first.OutputPath, data);

            // Exactly one file is left in the folder: no staging files and no kept copy of the
            // first report.
            Assert.Equal(new[] { first.OutputPath }, Directory.GetFiles(Path.GetDirectoryName(first.OutputPath)));
            Assert.Contains("Renamed case", File.ReadAllText(second.OutputPath));
        }

        [Fact]
        public void CaseReport_WithoutPath_Throws()
        {
            // A whitespace-only path is refused with ArgumentNullException, even with empty report
            // data.
            Assert.Throws<ArgumentNullException>(() => _reports.GenerateHtml(" ", new CaseReportData()));
        }

        [Fact]
        public async Task PdfExport_WritesOnePdfIntoTheCaseExportFolder_WithMatchingHash()
        {
            using var index = new IndexedCase();
            var progress = new List<int>();
            // The base name keeps its upper-case ".PDF" in the output path asserted below.
            var request = new ExportRequest
            {
                Format = ExportFormat.Pdf, BaseFileName = "Mail.PDF",
                PdfOptions = new ExportPdfOptions { IncludeCoverPage = true, EnableBatesStamping = true }
            };

            var messages = index.Repository.GetMessages();
            messages[0].Subject = NonLatinSubject;

            // SyncProgress is used instead of Progress<T>, which posts each callback to the
            // captured context or the thread pool; the list might then still be filling when it is
            // asserted.
            var result = await new ComprehensiveExportService().ExecuteExportAsync(request, messages,
                index.Repository.GetAttachments(), index.Case, new SyncProgress(p => progress.Add(p.CurrentIndex)), CancellationToken.None);

            Assert.True(result.Success, result.ErrorMessage);
            // The export lands in the case's Exports folder, not next to the temp path.
            Assert.Equal(Path.Combine(CasePaths.Exports(index.Case.RootPath), "Mail.PDF"), result.PrimaryOutputPath);
            Assert.Contains(NonLatinSubject.Replace(" ", ""), PdfText(result.PrimaryOutputPath));
            // With Bates stamping on, the stamp numbered 000002 must appear in the PDF text.
            Assert.Contains("BatesStamp:PST-000002", PdfText(result.PrimaryOutputPath));
            AssertHash(result.PrimaryOutputPath, result.Sha256);
            // Progress must report CurrentIndex 1 and then 2, in order, and nothing else.
            Assert.Equal(new[] { 1, 2 }, progress);
        }

        [Fact]
        public async Task Export_OfNoMessages_IsRefused()
        {
            // An empty message list is refused with InvalidOperationException, even with a default
            // request and null for the other arguments.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new ComprehensiveExportService().ExecuteExportAsync(
                new ExportRequest(), Array.Empty<MessageRecord>(), null, null, null, CancellationToken.None));
        }

        /// <summary>
        /// The audit event is appended before GetAuditEvents runs, so it is part of the returned
        /// data.
        /// </summary>
        private static CaseReportData ReportData(IndexedCase index)
        {
            var repository = index.Repository;
            repository.AppendAudit(new AuditEventRecord { TimestampUtc = DateTime.UtcNow, EventCode = "CASE_CREATED", Operation = "Create", Level = "Information" });
            return new CaseReportData
            {
                Case = index.Case, Statistics = repository.GetStatistics(), Sources = repository.GetSources(),
                SelectedMessages = repository.GetMessages(), Attachments = repository.GetAttachments(), Participants = repository.GetParticipants(),
                Timeline = repository.GetTimeline(), AuditEvents = repository.GetAuditEvents(), SearchDescription = "All messages", GeneratedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Accented Latin letters, a symbol and Cyrillic text. Its spaces are stripped before
        /// searching PDF text.
        /// </summary>
        private const string NonLatinSubject = "Grüße ☕ Привет";

        /// <summary>The page text as PdfPig reads it; PDF pages place words apart and carry no spaces.</summary>
        private static string PdfText(string path)
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
            return string.Join("\n", pdf.GetPages().Select(p => p.Text));
        }

        /// <summary>
        /// Case is ignored because Convert.ToHexString gives upper case, whatever case the service
        /// returns.
        /// </summary>
        private static void AssertHash(string path, string sha256) =>
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), sha256, ignoreCase: true);

        /// <summary>
        /// Calls the callback directly on the thread that calls Report, so the values are recorded
        /// before the awaited export returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<ExportProgressInfo>
        {
            private readonly Action<ExportProgressInfo> _report;
            public SyncProgress(Action<ExportProgressInfo> report) { _report = report; }
            public void Report(ExportProgressInfo value) => _report(value);
        }
    }
}

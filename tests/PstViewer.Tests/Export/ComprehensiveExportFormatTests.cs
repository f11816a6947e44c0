/*
 * Runs ComprehensiveExportService over two cached messages in each export format and reads every
 * output back with a separate parser: MimeKit for EML, mbox and the EMLX payload, MsgReader for
 * MSG, DirectPstReader for PST, and plain line reads for CSV. The constructor builds message and
 * attachment records whose body and attachment paths point into a temporary folder, and Dispose
 * removes that folder. Every test goes through the private Export helper, which always writes into
 * the same out subfolder, so repeated exports in one test see each other's files. AssertSummary
 * and AssertMime hold the checks shared across formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using PstViewer.Domain;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Reporting;
using PstViewer.Tests.Pst;
using Xunit;

namespace PstViewer.Tests.Export
{
    /// <summary>Each dialog format through ComprehensiveExportService, read back with another library.</summary>
    public sealed class ComprehensiveExportFormatTests : IDisposable
    {
        /// <summary>
        /// Holds the cached body and attachment files; the records below keep paths into it, so it
        /// must outlive every export in a test.
        /// </summary>
        private readonly TempFolder _temp = new TempFolder();
        private readonly List<MessageRecord> _messages = new List<MessageRecord>();
        /// <summary>
        /// Attachments are tied to messages only by MessageId, so each record here pairs with the
        /// message whose Id matches.
        /// </summary>
        private readonly List<AttachmentRecord> _attachments = new List<AttachmentRecord>();

        public ComprehensiveExportFormatTests()
        {
            // Two messages with cached bodies and one cached attachment each, as a case index holds them.
            for (int i = 1; i <= 2; i++)
            {
                // Message 1 has an Internet message ID and a plain note class; message 2 has no ID
                // and a signed item class, which the CSV test expects to appear as Digitally
                // Signed.
                _messages.Add(new MessageRecord
                {
                    Id = i, Subject = $"Quarterly report {i}", FromName = "Alice Smith", FromAddress = "alice@example.com",
                    ToLine = "Bob Jones <bob@example.com>; carol@example.com", SentUtc = new DateTime(2024, 3, i, 9, 30, 0, DateTimeKind.Utc),
                    BodyTextPath = _temp.File($"body{i}.txt", $"Body text {i}\nFrom the desk of Alice"), BodyHtmlPath = _temp.File($"body{i}.html", $"<p>Body html {i}</p>"),
                    InternetMessageId = i == 1 ? "<m1@example.com>" : null, ItemClass = i == 2 ? "IPM.Note.SMIME.MultipartSigned" : "IPM.Note", Category = "Mail", FolderPath = "Inbox", SizeBytes = 1000 + i, HasAttachments = true, AttachmentCount = 1
                });
                _attachments.Add(new AttachmentRecord { MessageId = i, FileName = $"notes{i}.txt", Extension = ".txt", CachePath = _temp.File($"att{i}.bin", $"attachment {i}") });
            }
        }

        public void Dispose() => _temp.Dispose();

        [Fact]
        public async Task Eml_WritesOneNamedFilePerMessage_AndNeverOverwrites()
        {
            // Exporting twice into the same output folder makes the second run meet the first
            // run's files, which is how the no-overwrite rule is tested.
            var first = await Export(ExportFormat.Eml);
            var second = await Export(ExportFormat.Eml);

            AssertSummary(first, 2);
            // The name is built from sent time, sender name and subject; the second export gets a
            // " (2)" suffix instead of replacing the first file.
            Assert.Equal("2024-03-01_0930_Alice Smith_Quarterly report 1.eml", Path.GetFileName(first.GeneratedFiles[0]));
            Assert.Equal("2024-03-01_0930_Alice Smith_Quarterly report 1 (2).eml", Path.GetFileName(second.GeneratedFiles[0]));
            // Only the first run's files are parsed; GeneratedFiles keeps input order, so index i
            // holds message i + 1.
            for (int i = 0; i < 2; i++) AssertMime(MimeMessage.Load(first.GeneratedFiles[i]), i + 1);
        }

        [Fact]
        public async Task Mbox_HoldsEveryMessageInOneFile()
        {
            var result = await Export(ExportFormat.Mbox);

            AssertSummary(result, 1);
            Assert.Equal("Case-Export.mbox", Path.GetFileName(result.PrimaryOutputPath));
            // The mbox separator line carries the sender address and an asctime-style date with a
            // space-padded day, and ends with a bare LF.
            Assert.StartsWith("From alice@example.com Fri Mar  1 09:30:00 2024\n", File.ReadAllText(result.PrimaryOutputPath));
            using var stream = File.OpenRead(result.PrimaryOutputPath);
            // MimeFormat.Mbox makes the parser split on From separator lines, so each ParseMessage
            // call returns the next message until the stream ends.
            var parser = new MimeParser(stream, MimeFormat.Mbox);
            var read = new List<MimeMessage>();
            while (!parser.IsEndOfStream) read.Add(parser.ParseMessage());
            Assert.Equal(2, read.Count);
            for (int i = 0; i < 2; i++) AssertMime(read[i], i + 1);
        }

        [Fact]
        public async Task Emlx_PrefixesByteCountAndEndsWithPlist()
        {
            var result = await Export(ExportFormat.Emlx);

            AssertSummary(result, 2);
            for (int i = 0; i < 2; i++)
            {
                var bytes = File.ReadAllBytes(result.GeneratedFiles[i]);
                // The first line holds the decimal byte count of the MIME message that follows; a
                // prefix of 1234 then LF means the message is the 1234 bytes right after that LF.
                int newline = Array.IndexOf(bytes, (byte)'\n');
                int length = int.Parse(Encoding.ASCII.GetString(bytes, 0, newline));
                AssertMime(MimeMessage.Load(new MemoryStream(bytes, newline + 1, length)), i + 1);
                // Whatever follows the counted bytes must be the XML property list trailer.
                Assert.StartsWith("<?xml", Encoding.UTF8.GetString(bytes, newline + 1 + length, bytes.Length - newline - 1 - length));
            }
        }

        [Fact]
        public async Task Msg_OpensWithMsgReader()
        {
            var result = await Export(ExportFormat.Msg);

            AssertSummary(result, 2);
            // Only the second message is checked; its subject, text body, sender and single
            // attachment name are read through MsgReader's storage API.
            using var msg = new MsgReader.Outlook.Storage.Message(result.GeneratedFiles[1]);
            Assert.Equal("Quarterly report 2", msg.Subject);
            Assert.Contains("Body text 2", msg.BodyText);
            Assert.Equal("alice@example.com", msg.Sender.Email);
            Assert.Equal("notes2.txt", Assert.Single(msg.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>()).FileName);
        }

        [Fact]
        public async Task Pst_ReadsBackThroughDirectPstReader()
        {
            var result = await Export(ExportFormat.Pst);

            AssertSummary(result, 1);
            Assert.Equal("Case-Export.pst", Path.GetFileName(result.PrimaryOutputPath));
            // The exported PST is indexed into a case folder under the temp folder; only the
            // read-back message list is used.
            var (index, _, read) = await SamplePst.Index(new DirectPstReader(new SamplePst.NullLogger()), SamplePst.Request(result.PrimaryOutputPath, Path.Combine(_temp.Path, "case")));
            Assert.Equal(2, read.Count);
            // Read-back order is not relied on: sorting by subject and deriving n from the subject
            // pairs each message with its source record.
            foreach (var msg in read.OrderBy(m => m.Subject))
            {
                int n = msg.Subject == "Quarterly report 1" ? 1 : 2;
                Assert.Equal($"Quarterly report {n}", msg.Subject);
                // Only the final Inbox segment is checked, so any parent folders in the read-back
                // path are accepted.
                Assert.EndsWith("Inbox", msg.FolderPath);
                Assert.Equal("alice@example.com", msg.FromAddress);
                Assert.Contains("bob@example.com", msg.ToLine);
                Assert.Equal(new DateTime(2024, 3, n, 9, 30, 0, DateTimeKind.Utc), msg.SentUtc);
                Assert.Contains($"Body html {n}", File.ReadAllText(msg.BodyHtmlPath));
                var attachment = Assert.Single(msg.Attachments);
                Assert.Equal($"notes{n}.txt", attachment.FileName);
                Assert.Equal($"attachment {n}", File.ReadAllText(attachment.CachePath));
            }
        }

        [Fact]
        public async Task Csv_HasHeaderAndOneRowPerMessage()
        {
            var result = await Export(ExportFormat.Csv);

            AssertSummary(result, 1);
            var lines = File.ReadAllLines(result.PrimaryOutputPath);
            // One header line plus one row per message gives three lines.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("\"Sent (UTC)\",\"Received (UTC)\",\"From Name\"", lines[0]);
            // The second data row shows every field quoted, an empty received time and two empty
            // columns after the recipients, the attachment count 1, the size 1000 + 2, and the
            // signed item class shown as Digitally Signed.
            Assert.Equal("\"2024-03-02 09:30:00\",\"\",\"Alice Smith\",\"alice@example.com\",\"Bob Jones <bob@example.com>; carol@example.com\",\"\",\"\",\"Quarterly report 2\",\"Inbox\",\"1\",\"1002\",\"Digitally Signed\"", lines[2]);
        }

        [Fact]
        public async Task EmptySelection_IsRejected()
        {
            // An empty message list makes ExecuteExportAsync throw instead of returning a failed
            // summary.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Export(ExportFormat.Eml, new List<MessageRecord>()));
        }

        [Fact]
        public async Task Cancellation_StopsTheExportAndRemovesThePartFile()
        {
            using var cts = new CancellationTokenSource();
            // The progress callback cancels the token on the first report, and SyncProgress runs
            // it inline, so cancellation lands while the mbox file is being written.
            var result = await Export(ExportFormat.Mbox, progress: new SyncProgress(_ => cts.Cancel()), token: cts.Token);

            // Cancellation during the export comes back as a failed summary, and the output folder
            // is left with no file at all, partial or finished.
            Assert.False(result.Success);
            Assert.Contains("cancelled", result.ErrorMessage);
            Assert.Empty(Directory.GetFiles(result.OutputFolder));
            // With the token already cancelled before the call, the export throws instead of
            // returning a summary.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Export(ExportFormat.Csv, token: cts.Token));
        }

        /// <summary>
        /// Builds a fresh service per call, always with the same out folder and Case-Export base
        /// name, and a no-op progress sink when none is given.
        /// </summary>
        private Task<ExportSummaryResult> Export(ExportFormat format, IReadOnlyList<MessageRecord>? messages = null, IProgress<ExportProgressInfo>? progress = null, CancellationToken token = default)
            => new ComprehensiveExportService().ExecuteExportAsync(
                new ExportRequest { Format = format, OutputFolder = Path.Combine(_temp.Path, "out"), BaseFileName = "Case-Export" },
                messages ?? _messages, _attachments, null!, progress ?? new SyncProgress(_ => { }), token);

        /// <summary>
        /// files is 1 for single-file formats and 2 for one-file-per-message formats; the hash is
        /// compared as lowercase hex of the primary file's bytes only.
        /// </summary>
        private static void AssertSummary(ExportSummaryResult result, int files)
        {
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(2, result.TotalExported);
            Assert.Equal(files, result.GeneratedFiles.Count);
            Assert.Equal(result.GeneratedFiles[0], result.PrimaryOutputPath);
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(result.PrimaryOutputPath))), result.Sha256);
        }

        private static void AssertMime(MimeMessage mime, int n)
        {
            Assert.Equal($"Quarterly report {n}", mime.Subject);
            // Only message 1 had an Internet message ID; MimeKit returns it without angle
            // brackets, and message 2 must not gain one.
            Assert.Equal(n == 1 ? "m1@example.com" : null, mime.MessageId);
            Assert.Equal("alice@example.com", mime.From.Mailboxes.Single().Address);
            // The To line mixes a named and a bare address; both must parse into mailboxes, in
            // order.
            Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, mime.To.Mailboxes.Select(m => m.Address));
            Assert.Contains($"Body text {n}", mime.TextBody);
            var attachment = (MimePart)Assert.Single(mime.Attachments);
            Assert.Equal($"notes{n}.txt", attachment.FileName);
            using var content = new MemoryStream();
            // DecodeTo undoes the transfer encoding, so the comparison is on the original
            // attachment bytes.
            attachment.Content.DecodeTo(content);
            Assert.Equal($"attachment {n}", Encoding.UTF8.GetString(content.ToArray()));
        }

        /// <summary>
        /// Reports on the calling thread, unlike Progress&lt;T&gt;, which posts to a captured
        /// context or the thread pool; the cancellation test needs the callback to run before the
        /// export goes on.
        /// </summary>
        private sealed class SyncProgress : IProgress<ExportProgressInfo>
        {
            private readonly Action<ExportProgressInfo> _report;
            public SyncProgress(Action<ExportProgressInfo> report) => _report = report;
            public void Report(ExportProgressInfo value) => _report(value);
        }
    }
}

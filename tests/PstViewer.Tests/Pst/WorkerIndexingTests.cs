using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Contracts;
using Xunit;

namespace PstViewer.Tests.Pst
{
    public sealed class WorkerIndexingTests
    {
        [Fact]
        public async Task Indexes_a_writer_pst_through_the_worker()
        {
            using var temp = new TempFolder();
            string pst = SamplePst.Create(temp.Path);

            var (result, folders, messages) = await SamplePst.Index(SamplePst.Worker(), SamplePst.Request(pst, Path.Combine(temp.Path, "case")));

            Assert.True(result.Success, result.Message);
            Assert.Equal((4, 1, 0), (result.MessageCount, result.AttachmentCount, result.ErrorCount));
            FolderDto inbox = folders.Single(f => f.FolderPath == SamplePst.Top + @"\Inbox");
            FolderDto projects = folders.Single(f => f.FolderPath == SamplePst.Top + @"\Inbox\Projects");
            Assert.Equal(inbox.LocalKey, projects.ParentLocalKey);
            Assert.Equal((2, 1), (inbox.ItemCount, projects.ItemCount));
            Assert.Contains(folders, f => f.FolderPath == SamplePst.Top + @"\Sent Items" && f.ItemCount == 1);

            MessageDto report = messages.Single(m => m.Subject == "Quarterly report");
            Assert.Equal(inbox.LocalKey, report.FolderKey);
            Assert.Equal(("Alice", "alice@example.com"), (report.FromName, report.FromAddress));
            Assert.Equal(new[] { "To Bob bob@example.com", "Cc Carol carol@example.com" },
                report.Recipients.Select(r => r.RecipientType + " " + r.DisplayName + " " + r.EmailAddress));
            Assert.Equal(SamplePst.QuarterlySent, report.SentUtc);
            Assert.Equal(DateTimeKind.Utc, report.SentUtc!.Value.Kind);
            Assert.Equal(SamplePst.QuarterlySent.AddMinutes(5), report.ReceivedUtc);
            Assert.Equal("Numbers attached.", File.ReadAllText(report.BodyTextPath));
            AttachmentDto csv = Assert.Single(report.Attachments);
            Assert.Equal(("report.csv", 8L), (csv.FileName, csv.SizeBytes));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SamplePst.ReportCsv))).ToLowerInvariant(), csv.Sha256);
            Assert.Equal(SamplePst.ReportCsv, File.ReadAllText(csv.CachePath));

            MessageDto lunch = messages.Single(m => m.Subject == "Team lunch");
            Assert.Contains("Pizza <b>at noon</b>", File.ReadAllText(lunch.BodyHtmlPath));
            Assert.Equal("Pizza at noon", lunch.BodyText.Trim());
            // The embedded-message path is not covered: the writer makes file attachments only.
        }

        [Fact]
        public async Task Cancelling_during_indexing_stops_the_worker()
        {
            using var temp = new TempFolder();
            string pst = SamplePst.Write(Path.Combine(temp.Path, "many.pst"), Enumerable.Range(1, 40)
                .Select(i => ("Inbox", SamplePst.Message("Message " + i, "Alice", "alice@example.com", SamplePst.QuarterlySent.AddDays(i), "Body " + i)))
                .ToArray());
            using var cancel = new CancellationTokenSource();
            int received = 0;

            var (result, _, _) = await SamplePst.Index(SamplePst.Worker(), SamplePst.Request(pst, Path.Combine(temp.Path, "case"), batchSize: 1),
                batch => { received += batch.Count; cancel.Cancel(); }, cancel.Token);

            Assert.True(result.Cancelled);
            Assert.False(result.Success);
            Assert.Equal("PST indexing was cancelled and the worker was stopped.", result.Message);
            Assert.InRange(received, 1, 39);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Reads_permute_and_cyclic_encoded_files(byte method)
        {
            using var temp = new TempFolder();
            string plain = SamplePst.Create(temp.Path);
            string encoded = SamplePst.Encode(plain, Path.Combine(temp.Path, "encoded.pst"), method);

            Assert.Equal(SamplePst.ReadBack(plain), SamplePst.ReadBack(encoded));
            Assert.Equal(4, SamplePst.ReadBack(encoded).Count);
        }

        [Theory]
        [InlineData(null, "The PST working copy was not found.")]
        [InlineData("text", "Unknown file header (not a standard PST/OST container)")]
        [InlineData("ansi", "This is an ANSI PST file (Outlook 97-2002 format, version 14)")]
        [InlineData("4k", "This is a 4K-page Unicode PST/OST file")]
        public async Task Unreadable_files_fail_with_the_readers_message(string kind, string message)
        {
            using var temp = new TempFolder();
            string path = Path.Combine(temp.Path, "source.pst");
            if (kind == "text") File.WriteAllText(path, new string('x', 2048));
            if (kind == "ansi" || kind == "4k")
            {
                var header = new byte[0x4400];
                Encoding.ASCII.GetBytes("!BDN").CopyTo(header, 0);
                header[0x0A] = (byte)(kind == "ansi" ? 14 : 36);
                File.WriteAllBytes(path, header);
            }

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                SamplePst.Index(SamplePst.Worker(), SamplePst.Request(path, Path.Combine(temp.Path, "case"))));

            Assert.Contains(message, error.Message);
        }
    }
}

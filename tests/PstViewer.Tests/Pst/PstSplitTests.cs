/*
 * Splits a sample PST with PstSplitService and reads each output part back with DirectPstReader to
 * check which messages landed where. The theory encodes the expected parts as
 * group=subject,subject entries separated by semicolons and compares them as sets keyed by group
 * name. The size test builds a PST of six messages each carrying 300,000 random bytes and checks
 * that a 1 MiB limit gives several parts, none over the limit, that together hold every message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Domain;
using PstViewer.Infrastructure.Pst;
using Xunit;

namespace PstViewer.Tests.Pst
{
    public sealed class PstSplitTests
    {
        private const string Inbox = SamplePst.Top + @"\Inbox";

        /// <summary>
        /// Every split shares the case, source and output folder settings; only the split mode and
        /// output mode vary.
        /// </summary>
        private static PstSplitRequest Request(TempFolder temp, string source, PstSplitMode mode, PstSplitOutputMode output) => new PstSplitRequest
        {
            CaseId = "case-1", CaseRootPath = Path.Combine(temp.Path, "case"), SourceId = "S1", SourcePath = source,
            SourceDisplayName = "Sample", OutputFolder = Path.Combine(temp.Path, "out"), Mode = mode, OutputMode = output
        };

        private static Task<PstSplitResult> Split(PstSplitRequest request) =>
            new PstSplitService(new DirectPstReader(new SamplePst.NullLogger()), new SamplePst.NullLogger()).SplitAsync(request, null, null, CancellationToken.None);

        [Theory]
        [InlineData(PstSplitMode.Folder, PstSplitOutputMode.Grouped,
            Inbox + "=Quarterly report,Team lunch;" + Inbox + @"\Projects=Project kickoff;" + SamplePst.Top + @"\Sent Items=Re: Quarterly report")]
        [InlineData(PstSplitMode.Year, PstSplitOutputMode.Grouped, "2021=Quarterly report,Re: Quarterly report;2022=Team lunch,Project kickoff")]
        [InlineData(PstSplitMode.None, PstSplitOutputMode.OnePstPerEmail,
            "Email 000001 - Quarterly report=Quarterly report;Email 000002 - Team lunch=Team lunch;" +
            "Email 000003 - Project kickoff=Project kickoff;Email 000004 - Re: Quarterly report=Re: Quarterly report")]
        public async Task Splits_into_parts_that_hold_the_expected_messages(PstSplitMode mode, PstSplitOutputMode output, string expected)
        {
            using var temp = new TempFolder();
            var result = await Split(Request(temp, SamplePst.Create(temp.Path), mode, output));

            var parts = result.Files.ToDictionary(f => f.GroupName, f => SamplePst.ReadBack(f.Path));
            // For example "Email 000001 - Quarterly report=Quarterly report" becomes the key
            // "Email 000001 - Quarterly report" with one expected subject.
            var wanted = expected.Split(';').Select(group => group.Split('=')).ToDictionary(g => g[0], g => g[1].Split(','));
            Assert.Equal(wanted.Keys.OrderBy(k => k), parts.Keys.OrderBy(k => k));
            foreach (var (group, subjects) in wanted)
                Assert.Equal(subjects.OrderBy(s => s), parts[group].Select(m => m.Subject).OrderBy(s => s));
            // All four source messages are copied whatever the grouping.
            Assert.Equal((4, 4), (result.SourceItems, result.CopiedItems));
            // The folder chain is re-created in each part.
            if (mode == PstSplitMode.Folder) Assert.All(parts, part => Assert.All(part.Value, m => Assert.Equal(part.Key, m.Folder)));
        }

        [Fact]
        public async Task A_size_limit_spreads_the_messages_over_parts_within_the_limit()
        {
            using var temp = new TempFolder();
            // A fixed seed gives the same attachment bytes on every run, and random bytes do not
            // compress, so each message adds about 300,000 bytes.
            var random = new Random(7);
            var items = Enumerable.Range(1, 6).Select(i =>
            {
                var message = SamplePst.Message("Scan " + i, "Alice", "alice@example.com", SamplePst.QuarterlySent.AddDays(i), "See scan.");
                var bytes = new byte[300_000];
                random.NextBytes(bytes);
                string file = Path.Combine(temp.Path, "scan" + i + ".bin");
                File.WriteAllBytes(file, bytes);
                message.Attachments.Add(PstBuilder.Messaging.AttachmentItem.FromFile(file, "scan" + i + ".bin"));
                return ("Inbox", message);
            }).ToArray();
            var request = Request(temp, SamplePst.Write(Path.Combine(temp.Path, "big.pst"), items), PstSplitMode.None, PstSplitOutputMode.Grouped);
            // Four such attachments already exceed 1 MiB, so a part holds at most three and six
            // messages need at least two parts.
            request.MaxFileSizeBytes = 1024 * 1024;

            var result = await Split(request);

            Assert.True(result.Files.Count >= 2);
            Assert.All(result.Files, f => Assert.True(new FileInfo(f.Path).Length <= request.MaxFileSizeBytes, f.Path));
            Assert.Equal(Enumerable.Range(1, 6).Select(i => "Scan " + i),
                result.Files.SelectMany(f => SamplePst.ReadBack(f.Path)).Select(m => m.Subject).OrderBy(s => s));
            // With no split mode the parts are named as numbered slices of all emails.
            Assert.Equal("All emails (part 1)", result.Files[0].GroupName);
        }
    }
}

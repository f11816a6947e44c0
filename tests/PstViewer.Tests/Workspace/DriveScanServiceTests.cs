/*
 * Runs the drive scan over a scratch folder tree. File extensions match whatever their letter
 * case, and OST files are included only on request. A cancelled scan returns the files found so
 * far instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using Xunit;

namespace PstViewer.Tests.Workspace
{
    public class DriveScanServiceTests
    {
        [Theory]
        [InlineData(false, new[] { "a.pst", "b.PST" })]
        [InlineData(true, new[] { "a.pst", "b.PST", "c.ost" })]
        public async Task FindsPstUnderNestedFoldersAndOstOnlyWhenAsked(bool includeOst, string[] expected)
        {
            using var temp = new TempFolder();
            var nested = Directory.CreateDirectory(Path.Combine(temp.Path, "x", "y")).FullName;
            File.WriteAllText(Path.Combine(temp.Path, "a.pst"), "");
            File.WriteAllText(Path.Combine(nested, "b.PST"), "");
            File.WriteAllText(Path.Combine(nested, "c.ost"), "");
            // A non-mail file that must never appear in the results.
            File.WriteAllText(Path.Combine(nested, "d.txt"), "");

            var found = await new DriveScanService().ScanDrivesAsync(new[] { temp.Path }, includeOst, null, CancellationToken.None);

            // Names are sorted ignoring case so the comparison order is fixed.
            Assert.Equal(expected, found.Select(f => Path.GetFileName(f.FilePath)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }

        [Fact]
        public async Task StopsOnCancelAndReturnsWhatItFound()
        {
            using var temp = new TempFolder();
            File.WriteAllText(Path.Combine(temp.Path, "a.pst"), "");
            // Three subfolders each hold another b.pst, so finding only a.pst shows the walk
            // stopped before entering them.
            for (var i = 0; i < 3; i++) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(temp.Path, "d" + i)).FullName, "b.pst"), "");
            using var cts = new CancellationTokenSource();
            // The first progress report cancels, so the walk finishes the root folder and stops before the next one.
            var progress = new CancelOnReport(cts);
            var found = await new DriveScanService().ScanDrivesAsync(new[] { temp.Path }, false, progress, cts.Token);
            Assert.Equal("a.pst", Assert.Single(found).FileName);
            Assert.Equal(1, progress.Reports);
        }
    
        private sealed class CancelOnReport : IProgress<DriveScanProgress>
        {
            private readonly CancellationTokenSource _cts;
            public CancelOnReport(CancellationTokenSource cts) => _cts = cts;
            public int Reports { get; private set; }
            /// <summary>
            /// Counts reports and cancels on the first one; a count of 1 shows no report came after
            /// cancellation.
            /// </summary>
            public void Report(DriveScanProgress value) { Reports++; _cts.Cancel(); }
        }
    }
}

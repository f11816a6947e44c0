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
            File.WriteAllText(Path.Combine(nested, "d.txt"), "");

            var found = await new DriveScanService().ScanDrivesAsync(new[] { temp.Path }, includeOst, null, CancellationToken.None);

            Assert.Equal(expected, found.Select(f => Path.GetFileName(f.FilePath)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }

        [Fact]
        public async Task StopsOnCancel()
        {
            using var temp = new TempFolder();
            for (var i = 0; i < 3; i++) Directory.CreateDirectory(Path.Combine(temp.Path, "d" + i));
            using var cts = new CancellationTokenSource();
            // The first progress report cancels, so the walk must stop before the next folder.
            var progress = new CancelOnReport(cts);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                new DriveScanService().ScanDrivesAsync(new[] { temp.Path }, false, progress, cts.Token));
            Assert.Equal(1, progress.Reports);
        }
    
        private sealed class CancelOnReport : IProgress<DriveScanProgress>
        {
            private readonly CancellationTokenSource _cts;
            public CancelOnReport(CancellationTokenSource cts) => _cts = cts;
            public int Reports { get; private set; }
            public void Report(DriveScanProgress value) { Reports++; _cts.Cancel(); }
        }
    }
}

/*
 * Searches directory trees on a thread-pool task for .pst files, and for .ost files when asked,
 * returning each match with its size and last write time. The walk is depth-first over an explicit
 * stack. It skips reparse points and folders that raise access or IO errors, and reports progress
 * every 50 folders. Cancellation stops the walk without throwing and returns the partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PstViewer.Application
{
    public interface IDriveScanService
    {
        Task<IReadOnlyList<DiscoveredPstFile>> ScanDrivesAsync(IEnumerable<string> roots, bool includeOstFiles,
            IProgress<DriveScanProgress>? progress, CancellationToken cancellationToken);
    }

    public sealed class DriveScanProgress
    {
        public int DirectoriesScanned { get; set; }
        public string StatusMessage { get; set; } = "";
    }

    public sealed class DiscoveredPstFile
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        public DateTime LastModifiedUtc { get; set; }
    }

    /// <summary>
    /// Walks the given roots for Outlook data files (.pst, and .ost when asked), skipping folders
    /// it may not read. On cancellation the walk stops and returns the files found so far.
    /// </summary>
    public sealed class DriveScanService : IDriveScanService
    {
        public Task<IReadOnlyList<DiscoveredPstFile>> ScanDrivesAsync(IEnumerable<string> roots, bool includeOstFiles,
            IProgress<DriveScanProgress>? progress, CancellationToken cancellationToken)
        {
            return Task.Run<IReadOnlyList<DiscoveredPstFile>>(() =>
            {
                var found = new List<DiscoveredPstFile>();
                var pending = new Stack<string>();
                // Roots that do not exist are dropped without error. A root given twice, or nested
                // inside another root, is walked twice and its files are listed twice.
                foreach (var root in roots) if (Directory.Exists(root)) pending.Push(root);
                var scanned = 0;
                while (pending.Count > 0 && !cancellationToken.IsCancellationRequested)
                {
                    var directory = pending.Pop();
                    scanned++;
                    // Reports on folders 1, 51, 101 and so on, so the first folder is shown at
                    // once.
                    if (scanned % 50 == 1)
                        progress?.Report(new DriveScanProgress { DirectoriesScanned = scanned, StatusMessage = "Scanning " + directory });
                    try
                    {
                        // Each folder is handled in one try. An error on a file or child stops
                        // that folder's remaining entries, but files already added stay in the
                        // result.
                        foreach (var file in Directory.EnumerateFiles(directory))
                        {
                            var extension = Path.GetExtension(file);
                            // The extension comparison ignores case, so .PST and .Ost also match.
                            if (!extension.Equals(".pst", StringComparison.OrdinalIgnoreCase) &&
                                !(includeOstFiles && extension.Equals(".ost", StringComparison.OrdinalIgnoreCase))) continue;
                            var info = new FileInfo(file);
                            found.Add(new DiscoveredPstFile { FilePath = info.FullName, FileName = info.Name, SizeBytes = info.Length, LastModifiedUtc = info.LastWriteTimeUtc });
                        }
                        foreach (var child in Directory.EnumerateDirectories(directory))
                        {
                            // Links and junctions are not followed, so a loop cannot keep the scan going.
                            if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                        }
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                    {
                        // A folder that may not be read is skipped.
                    }
                }
                // The completion report is skipped on cancellation, so the last progress seen is
                // an in-progress one.
                if (!cancellationToken.IsCancellationRequested)
                    progress?.Report(new DriveScanProgress { DirectoriesScanned = scanned, StatusMessage = $"Scan complete: {found.Count} file(s) in {scanned:N0} folder(s)." });
                return found;
            });
        }
    }
}

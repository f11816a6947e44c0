/*
 * Manages case workspaces on disk: CreateCase builds a uniquely named folder tree under a "PST
 * Viewer Pro" parent and writes the case and source manifests, and LoadManifest reopens one.
 * CreateVerifiedWorkingCopyAsync copies a PST into the case and uses SHA-256 to prove that the
 * copy matches the original. Manifests are saved through SerializeAtomic, which writes a temporary
 * file first and keeps the previous version as a .bak file. Audit entries go to one
 * ForensicAuditLogWriter per store, so appends made through the same store are ordered by that
 * writer's lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Storage
{
    public sealed class CaseFileStore : ICaseFileStore
    {
        private readonly ForensicAuditLogWriter _auditWriter = new ForensicAuditLogWriter();

        public CaseFileStore()
        {
            // When a request names no output folder, the base folder is the user's documents
            // folder (SpecialFolder.Personal).
            DefaultOutputBaseFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        public string DefaultOutputBaseFolder { get; }

        public CaseRecord CreateCase(NewCaseRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrWhiteSpace(request.Name))
                throw new InvalidOperationException("A case name is required.");

            var selectedBase = string.IsNullOrWhiteSpace(request.OutputBaseFolder)
                ? DefaultOutputBaseFolder
                : Path.GetFullPath(request.OutputBaseFolder);
            var selectedName = new DirectoryInfo(selectedBase).Name;
            // If the chosen base folder is already named "PST Viewer Pro" it is used as is, so
            // picking that folder again does not nest a second one inside it.
            var parent = string.Equals(selectedName, "PST Viewer Pro", StringComparison.OrdinalIgnoreCase)
                ? selectedBase
                : Path.Combine(selectedBase, "PST Viewer Pro");
            Directory.CreateDirectory(parent);

            // Without a reference, one is built from local time as "CASE-" followed by
            // yyyyMMdd-HHmmss. The reference is sanitized only for the folder name; the record
            // keeps the trimmed text as it was typed.
            var reference = string.IsNullOrWhiteSpace(request.Reference)
                ? "CASE-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                : FileNamePolicy.Sanitize(request.Reference, "CASE");
            var folderName = FileNamePolicy.Sanitize(reference + " - " + request.Name, reference);
            // An existing folder is never reused, because UniqueDirectory returns a name that does
            // not exist yet.
            var root = UniqueDirectory(parent, folderName);
            CreateFolders(root);

            // The created and modified stamps share one UTC instant, but SaveManifest below moves
            // ModifiedUtc forward again when it writes.
            var now = DateTime.UtcNow;
            var caseRecord = new CaseRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Reference = string.IsNullOrWhiteSpace(request.Reference) ? reference : request.Reference.Trim(),
                Name = request.Name.Trim(),
                Owner = request.Owner == null ? null : request.Owner.Trim(),
                Description = request.Description == null ? null : request.Description.Trim(),
                RootPath = root,
                CreatedUtc = now,
                ModifiedUtc = now,
                Status = "Open",
                SchemaVersion = 1,
                Sources = new List<PstSourceRecord>()
            };
            // Both manifests are written at creation, so LoadManifest and DeleteCase recognise the
            // new folder, since both look for the case manifest.
            SaveManifest(caseRecord);
            SaveSourceManifest(caseRecord);
            return caseRecord;
        }

        public CaseRecord LoadManifest(string caseRoot)
        {
            if (string.IsNullOrWhiteSpace(caseRoot)) throw new ArgumentNullException("caseRoot");
            var root = Path.GetFullPath(caseRoot);
            var manifest = CasePaths.Manifest(root);
            if (!File.Exists(manifest))
                throw new FileNotFoundException("CaseManifest.json was not found in the selected case folder.", manifest);

            var record = Deserialize<CaseRecord>(manifest);
            if (record == null) throw new InvalidDataException("The case manifest is empty or invalid.");
            // RootPath is replaced with the folder that was actually opened, so a moved or copied
            // case folder still resolves its subfolders. A missing Sources list becomes empty, and
            // CreateFolders recreates any missing subfolder.
            record.RootPath = root;
            if (record.Sources == null) record.Sources = new List<PstSourceRecord>();
            CreateFolders(root);
            return record;
        }

        public void SaveManifest(CaseRecord caseRecord)
        {
            if (caseRecord == null) throw new ArgumentNullException("caseRecord");
            CreateFolders(caseRecord.RootPath);
            // Every save stamps ModifiedUtc on the record that was passed in, not on a copy.
            caseRecord.ModifiedUtc = DateTime.UtcNow;
            SerializeAtomic(CasePaths.Manifest(caseRecord.RootPath), caseRecord);
        }

        /// <summary>
        /// The work runs on a thread-pool task. The phases fill fixed progress bands: hashing the
        /// original 2–22, copying 23–67, hashing the copy 68–98, then 100. If any step fails or is
        /// cancelled, the partly written copy is deleted and the exception is rethrown.
        /// </summary>
        public async Task<PstSourceRecord> CreateVerifiedWorkingCopyAsync(
            CaseRecord caseRecord, string sourcePstPath, IProgress<IndexProgress> progress, CancellationToken cancellationToken)
        {
            if (caseRecord == null) throw new ArgumentNullException("caseRecord");
            var sourcePath = Path.GetFullPath(sourcePstPath);
            var sourceInfo = new FileInfo(sourcePath);
            if (!sourceInfo.Exists) throw new FileNotFoundException("PST source file was not found.", sourcePath);

            return await Task.Run(() =>
            {
                string destination = null;
                var progressClock = Stopwatch.StartNew();
                var lastProgressPercent = -1;
                var lastProgressPhase = string.Empty;
                // A progress report is dropped only when the phase is unchanged, the value is not
                // 100, it advanced less than 2 points and less than 75 ms has passed since the
                // last report that was sent. For example, 40 then 41 in the same phase within 30
                // ms is dropped, but 42 or 100 gets through.
                Action<IndexProgress> reportProgress = value =>
                {
                    if (progress == null || value == null) return;
                    if (string.Equals(lastProgressPhase, value.Phase, StringComparison.Ordinal) &&
                        value.Percent != 100 && value.Percent - lastProgressPercent < 2 &&
                        progressClock.ElapsedMilliseconds < 75) return;
                    lastProgressPhase = value.Phase;
                    lastProgressPercent = value.Percent;
                    progressClock.Restart();
                    progress.Report(value);
                };
                try
                {
                    reportProgress(new IndexProgress { Phase = "Hashing source", Percent = 2, Message = "Calculating SHA-256 for the original PST..." });
                    var originalHash = ComputeSha256(sourcePath, cancellationToken, (done, total) =>
                        reportProgress(new IndexProgress { Phase = "Hashing source", Percent = Percent(done, total, 2, 22), Message = "Hashing original PST..." }));
                    cancellationToken.ThrowIfCancellationRequested();

                    // UniquePath picks a name not yet present in WorkingCopies. CopyFile opens the
                    // destination with CreateNew, so an existing file is never overwritten; if the
                    // name is taken in the meantime, the open throws instead.
                    destination = FileNamePolicy.UniquePath(CasePaths.WorkingCopies(caseRecord.RootPath), sourceInfo.Name);
                    reportProgress(new IndexProgress { Phase = "Creating working copy", Percent = 23, Message = "Creating verified working copy..." });
                    CopyFile(sourcePath, destination, cancellationToken, (done, total) =>
                        reportProgress(new IndexProgress { Phase = "Creating working copy", Percent = Percent(done, total, 23, 67), Message = "Copying PST into the case workspace..." }));

                    reportProgress(new IndexProgress { Phase = "Verifying working copy", Percent = 68, Message = "Verifying the copied PST..." });
                    var copiedHash = ComputeSha256(destination, cancellationToken, (done, total) =>
                        reportProgress(new IndexProgress { Phase = "Verifying working copy", Percent = Percent(done, total, 68, 98), Message = "Verifying working-copy SHA-256..." }));
                    // A mismatch throws here, and the catch below deletes the copy.
                    if (!string.Equals(originalHash, copiedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The working-copy SHA-256 does not match the original PST.");
                    reportProgress(new IndexProgress { Phase = "Working copy ready", Percent = 100, Message = "Verified working copy created." });

                    return new PstSourceRecord
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        CaseId = caseRecord.Id,
                        OriginalPath = sourcePath,
                        WorkingPath = destination,
                        DisplayName = sourceInfo.Name,
                        SizeBytes = sourceInfo.Length,
                        OriginalSha256 = originalHash,
                        WorkingSha256 = copiedHash,
                        ImportedUtc = DateTime.UtcNow,
                        IndexStatus = "Imported"
                    };
                }
                catch
                {
                    // destination stays null until a name has been chosen, so a failure during the
                    // first hash has nothing to delete.
                    if (!string.IsNullOrWhiteSpace(destination)) TryDelete(destination);
                    throw;
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This overload has no progress reporting and no cancellation. It returns 64 lowercase hex
        /// characters.
        /// </summary>
        public string ComputeSha256(string path)
        {
            return ComputeSha256(path, CancellationToken.None, null);
        }

        public void SaveSourceManifest(CaseRecord caseRecord)
        {
            // A null source list is written as an empty JSON array.
            SerializeAtomic(CasePaths.SourceManifest(caseRecord.RootPath),
                caseRecord.Sources ?? new List<PstSourceRecord>());
        }

        public void AppendAuditFile(string caseRoot, AuditEventRecord record)
        {
            _auditWriter.Append(caseRoot, record);
        }

        public void DeleteCase(string caseRoot)
        {
            // An empty path does nothing. A folder without CaseManifest is refused before the
            // recursive delete runs.
            if (string.IsNullOrWhiteSpace(caseRoot)) return;
            var root = Path.GetFullPath(caseRoot);
            if (!File.Exists(CasePaths.Manifest(root)))
                throw new InvalidOperationException("The selected folder is not a PSTViewer case workspace.");

            Directory.Delete(root, true);
        }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist, so this method also repairs
        /// a partial tree on load or save.
        /// </summary>
        private static void CreateFolders(string root)
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.Combine(root, "Audit"));
            Directory.CreateDirectory(Path.Combine(root, "Index"));
            Directory.CreateDirectory(Path.Combine(root, "Sources"));
            Directory.CreateDirectory(CasePaths.WorkingCopies(root));
            Directory.CreateDirectory(CasePaths.BodyCache(root));
            Directory.CreateDirectory(CasePaths.AttachmentCache(root));
            Directory.CreateDirectory(CasePaths.Reports(root));
            Directory.CreateDirectory(CasePaths.Exports(root));
            Directory.CreateDirectory(CasePaths.Logs(root));
        }

        /// <summary>
        /// Tries the name itself, then "name (2)" up to "name (9999)". If all of these are taken,
        /// it appends a dash and the first 8 hex digits of a new GUID.
        /// </summary>
        private static string UniqueDirectory(string parent, string name)
        {
            var candidate = Path.Combine(parent, name);
            if (!Directory.Exists(candidate)) return candidate;
            for (int i = 2; i < 10000; i++)
            {
                var next = Path.Combine(parent, name + " (" + i + ")");
                if (!Directory.Exists(next)) return next;
            }
            return Path.Combine(parent, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        /// <summary>
        /// Copies in 1 MiB blocks, checking for cancellation after each read and before writing.
        /// Reported byte counts are cumulative, measured against the length read at the start.
        /// Flush(true) forces the data to disk before the copy is hashed.
        /// </summary>
        private static void CopyFile(string source, string destination, CancellationToken token, Action<long, long> report)
        {
            const int bufferSize = 1024 * 1024;
            long total = new FileInfo(source).Length;
            long copied = 0;
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, FileOptions.SequentialScan))
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize, FileOptions.SequentialScan))
            {
                var buffer = new byte[bufferSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    copied += read;
                    if (report != null) report(copied, total);
                }
                output.Flush(true);
            }
        }

        /// <summary>
        /// Hashes in 1 MiB blocks, so a large PST is never loaded whole. TransformFinalBlock with
        /// an empty array completes the hash before Hash is read.
        /// </summary>
        private static string ComputeSha256(string path, CancellationToken token, Action<long, long> report)
        {
            const int bufferSize = 1024 * 1024;
            long total = new FileInfo(path).Length;
            long processed = 0;
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, FileOptions.SequentialScan))
            {
                var buffer = new byte[bufferSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                    processed += read;
                    if (report != null) report(processed, total);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Maps a byte fraction onto a progress band. For example, 50 of 100 bytes in the 23–67
        /// band gives 23 + round(44 × 0.5) = 45. A zero total returns the band end, and Min caps
        /// any overshoot at the end.
        /// </summary>
        private static int Percent(long done, long total, int start, int end)
        {
            if (total <= 0) return end;
            return Math.Min(end, start + (int)Math.Round((end - start) * (done / (double)total)));
        }

        /// <summary>
        /// The JSON is written to path + ".tmp" and flushed to disk before anything touches the
        /// manifest. A first save just moves the temp file into place. Later saves swap it in with
        /// File.Replace, keeping the old manifest as ".bak". If Replace is unsupported or throws an
        /// IOException, copy, delete and move produce the same files. The finally removes any temp
        /// file that is left over.
        /// </summary>
        private static void SerializeAtomic<T>(string path, T value)
        {
            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("A manifest path must include a directory.");
            Directory.CreateDirectory(directory);
            var temp = path + ".tmp";
            var backup = path + ".bak";
            var serializer = new DataContractJsonSerializer(typeof(T));
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.WriteObject(stream, value);
                    stream.Flush(true);
                }
                if (!File.Exists(path))
                {
                    File.Move(temp, path);
                    return;
                }
                try { File.Replace(temp, path, backup, true); return; }
                catch (PlatformNotSupportedException) { File.Copy(path, backup, true); File.Delete(path); File.Move(temp, path); return; }
                catch (IOException) { File.Copy(path, backup, true); File.Delete(path); File.Move(temp, path); return; }
            }
            finally { TryDelete(temp); }
        }

        /// <summary>
        /// The caller checks that the file exists. A null result is turned into an error by
        /// LoadManifest.
        /// </summary>
        private static T Deserialize<T>(string path)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return (T)serializer.ReadObject(stream);
        }

        /// <summary>
        /// Any error is ignored, so a cleanup failure never replaces the exception being handled.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}

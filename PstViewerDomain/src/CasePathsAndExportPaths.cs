/*
 * Resolves where each part of a case folder lives on disk, picks the folder exports are written
 * to, and converts objects to and from JSON text. CasePaths builds each location by joining the
 * case root with fixed subfolder and file names. The exceptions are reports and exports, which
 * both go through ExportPaths.BindExportFolder and so resolve to the same folder. ExportPaths
 * makes every export land inside a folder named PST Viewer Pro. It reuses that folder when it is
 * already the target, and first steps out of one of a fixed list of other export folder names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PstViewer.Domain
{
    public static class CasePaths
    {
        public const string ManifestFileName = "CaseManifest.json";
        public const string OutputContainerName = "PST Viewer Pro";
        public const string ExportContainerName = "PST Viewer Pro";

        public static string Manifest(string root) => Path.Combine(root, ManifestFileName);
        public static string Database(string root) => Path.Combine(root, "Index", "CaseIndex.db");
        public static string AuditLog(string root) => Path.Combine(root, "Audit", "AuditLog.jsonl");
        public static string AuditTrail(string root) => Path.Combine(root, "Audit", "AuditTrail.txt");
        public static string SourceManifest(string root) => Path.Combine(root, "Sources", "SourceManifest.json");
        public static string WorkingCopies(string root) => Path.Combine(root, "WorkingCopies");
        public static string BodyCache(string root) => Path.Combine(root, "Cache", "Bodies");
        public static string AttachmentCache(string root) => Path.Combine(root, "Cache", "Attachments");
        public static string Reports(string root) => ExportPaths.BindExportFolder(root);
        public static string Exports(string root) => ExportPaths.BindExportFolder(root);
        public static string Logs(string root) => Path.Combine(root, "Logs");
    }

    public static class CategorySerializer
    {
        /// <summary>
        /// Returns null both for a null input and when serialization throws, so callers cannot tell
        /// the two apart; otherwise the stream's bytes are decoded as UTF-8.
        /// </summary>
        public static string ToJson<T>(T obj)
        {
            if (obj == null) return null!;
            try
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                    serializer.WriteObject(ms, obj);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch { return null!; }
        }

        /// <summary>
        /// Blank or whitespace input, malformed JSON and JSON that does not produce a T all return
        /// null rather than throwing.
        /// </summary>
        public static T? FromJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                    return serializer.ReadObject(ms) as T;
                }
            }
            catch { return null; }
        }
    }

    public static class ExportPaths
    {
        public const string ParentFolderName = "PST Viewer Pro";
        private static readonly string[] LegacyFolderNames = { "Exports", "Reports", "PSTViewer Exports", "PSTViewer Reports", "SelnoTo PST Viewer" };

        /// <summary>
        /// Example: C:\Cases\Exports ends in a listed name, so it steps up to C:\Cases, which is
        /// not PST Viewer Pro, and returns C:\Cases\PST Viewer Pro. D:\Out\PST Viewer Pro\ is
        /// returned trimmed and unchanged, so calling this again on its own result gives the same
        /// path.
        /// </summary>
        public static string BindExportFolder(string destination)
        {
            if (string.IsNullOrWhiteSpace(destination))
                destination = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // A trailing separator beyond the root is trimmed so DirectoryInfo.Name returns the last
            // folder rather than an empty name; a drive or file system root keeps its separator.
            // GetFullPath throws on invalid paths.
            destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination.Trim()));
            var dirInfo = new DirectoryInfo(destination);

            if (IsExportParentFolder(dirInfo.Name))
                return destination;

            foreach (var legacy in LegacyFolderNames)
            {
                if (string.Equals(dirInfo.Name, legacy, StringComparison.OrdinalIgnoreCase))
                {
                    // Only one level is stepped up, and only for the first matching name; with no
                    // parent the original destination is kept.
                    var parent = dirInfo.Parent?.FullName;
                    if (string.IsNullOrWhiteSpace(parent)) break;

                    destination = parent;
                    dirInfo = new DirectoryInfo(destination);
                    if (IsExportParentFolder(dirInfo.Name))
                        return destination;
                    break;
                }
            }

            return Path.Combine(destination, ParentFolderName);
        }

        /// <summary>
        /// A bare name such as report.pdf has an empty directory part, so it is placed in the PST
        /// Viewer Pro subfolder of the user's Personal special folder.
        /// </summary>
        public static string BindExportFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return filePath;
            var directory = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);
            return Path.Combine(BindExportFolder(directory), fileName);
        }

        private static bool IsExportParentFolder(string folderName)
        {
            return string.Equals(folderName, ParentFolderName, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Cleans arbitrary names into file names the file system accepts, finds a free path in a folder by
 * adding " (n)", and gives a chosen save path the attachment's own extension. It also flags
 * executable-like extensions and reduces a mail subject to a comparison key. UniquePath and
 * PreserveOriginalExtension both pass names through Sanitize first, so they share its
 * 180-character limit and fallback name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PstViewer.Domain
{
    public static class FileNamePolicy
    {
        /// <summary>
        /// Compared after lower-casing, so ".EXE" matches; only the last extension counts, so
        /// "report.exe.txt" is not flagged.
        /// </summary>
        private static readonly string[] RiskyExtensions =
        {
            ".exe", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".scr", ".pif",
            ".msi", ".msp", ".reg", ".hta", ".jar", ".lnk", ".chm", ".cpl"
        };

        /// <summary>
        /// Blank input becomes the fallback; invalid and control characters become '_', and leading
        /// and trailing spaces and dots are trimmed, so "a/b.." becomes "a_b". Runs of whitespace
        /// then collapse to one space.
        /// </summary>
        public static string Sanitize(string? name, string fallback = "item")
        {
            var cleaned = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
            var invalid = Path.GetInvalidFileNameChars();
            cleaned = new string(cleaned.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('.');
            cleaned = Regex.Replace(cleaned, @"\s+", " ");
            // A name of only dots or spaces, such as "...", is empty after trimming and falls back
            // here.
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                cleaned = fallback;
            }
            // Keeps the extension and cuts the stem to 180 minus its length, at least one
            // character: a 200-character stem plus ".pdf" becomes 176 characters plus ".pdf", 180
            // in all.
            if (cleaned.Length > 180)
            {
                var extension = Path.GetExtension(cleaned);
                var stem = Path.GetFileNameWithoutExtension(cleaned);
                var max = Math.Max(1, 180 - extension.Length);
                cleaned = stem.Substring(0, Math.Min(stem.Length, max)) + extension;
            }
            return cleaned;
        }

        /// <summary>
        /// Creates the directory as a side effect, even when the bare name is free.
        /// </summary>
        public static string UniquePath(string directory, string fileName)
        {
            Directory.CreateDirectory(directory);
            var safeName = Sanitize(fileName);
            var fullPath = Path.Combine(directory, safeName);
            if (!File.Exists(fullPath))
            {
                return fullPath;
            }
            var stem = Path.GetFileNameWithoutExtension(safeName);
            var extension = Path.GetExtension(safeName);
            // The bare name counts as the first copy, so if "a.txt" exists the next one tried is
            // "a (2).txt".
            for (int i = 2; i < 100000; i++)
            {
                fullPath = Path.Combine(directory, stem + " (" + i + ")" + extension);
                if (!File.Exists(fullPath))
                {
                    return fullPath;
                }
            }
            // After 99998 taken numbered names, uses a 32-hex-digit GUID with no hyphens as the
            // stem and keeps the extension.
            return Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Makes the selected save path carry the original attachment's own
        /// extension, whatever extension was chosen or typed in the dialog.
        /// The dialog picks the destination directory and the stem, not the
        /// file's format.
        /// </summary>
        public static string PreserveOriginalExtension(string? selectedPath, string? originalFileName)
        {
            // A null or blank path comes back as it was, null included.
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return selectedPath!;
            }

            // The original name is sanitized first with "attachment" as fallback, so a null name
            // yields no extension and the dialog's choice stands.
            var originalExt = Path.GetExtension(Sanitize(originalFileName, "attachment"));
            if (string.IsNullOrWhiteSpace(originalExt))
            {
                // The original attachment has no extension to preserve,
                // so keep the dialog's choice.
                return selectedPath;
            }

            var selectedExt = Path.GetExtension(selectedPath);
            // The test ignores case, so a path ending ".pdf" is kept as it is for an original
            // ".PDF".
            if (string.Equals(selectedExt, originalExt, StringComparison.OrdinalIgnoreCase))
            {
                // Already the original extension.
                return selectedPath;
            }

            // Path.ChangeExtension replaces only the last extension: "scan.jpg" with original
            // ".pdf" becomes "scan.pdf".
            if (!string.IsNullOrWhiteSpace(selectedExt))
            {
                // A different extension was chosen - replace it rather than
                // stacking the original extension on top of it.
                return Path.ChangeExtension(selectedPath, originalExt);
            }

            // No extension at all - append the original one.
            return selectedPath + originalExt;
        }

        /// <summary>
        /// Only the last extension is tested; a name with no extension is never risky.
        /// </summary>
        public static bool IsRiskyExtension(string fileName)
        {
            var ext = (Path.GetExtension(fileName) ?? string.Empty).ToLowerInvariant();
            return RiskyExtensions.Contains(ext);
        }
    }

    /// <summary>
    /// Strips any chain of leading reply or forward markers, collapses whitespace and lower-cases,
    /// so "Re: FW:  Budget  Q1" becomes "budget q1". Markers later in the subject stay, and a blank
    /// subject gives an empty string.
    /// </summary>
    public static class SubjectNormalizer
    {
        private static readonly Regex Prefixes = new Regex(@"^\s*((re|fw|fwd|aw|sv)\s*[:\]\)]\s*)+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public static string Normalize(string? subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
            {
                return string.Empty;
            }
            var value = Prefixes.Replace(subject, string.Empty);
            value = Regex.Replace(value, @"\s+", " ").Trim().ToLowerInvariant();
            return value;
        }
    }
}

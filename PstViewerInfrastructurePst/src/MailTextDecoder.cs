using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Chooses among decodings by counting marker substrings typical of UTF-8 text read as
    /// Windows-1252; lower counts win, and zero means nothing looks garbled.
    /// </summary>
    public static class MailTextDecoder
    {
        //  Character sequences that typically appear when UTF-8 encoded text has been decoded as Windows-1252.
        private static readonly String[] MojibakeMarkers = new String[] { "Â", "Ã", "â€", "â€™", "â€œ", "â€\u009D", "ï»¿", "�" };

        //  Strict-decode with every plausible source encoding, then keep the decode with the fewest
        //  mojibake markers.
        public static String Decode(Byte[] bytes, IEnumerable<Encoding> declaredEncodings, String fallbackText)
        {
            // With no bytes there is nothing to score, so the fallback text is only repaired, and
            // a null fallback is returned as null here.
            if (bytes == null || bytes.Length == 0)
            {
                return RepairIfSafe(fallbackText);
            }

            // Candidates are tried in list order, and ties keep the earlier one, so the order here
            // sets precedence when scores are equal.
            var candidates = new List<Encoding>();

            //  An encoding indicated by a byte-order mark is tried first, ahead of the declared encodings.
            if (HasPrefix(bytes, 0xEF, 0xBB, 0xBF))
            {
                candidates.Add(Encoding.UTF8);
            }
            else if (HasPrefix(bytes, 0xFF, 0xFE))
            {
                candidates.Add(Encoding.Unicode);
            }
            else if (HasPrefix(bytes, 0xFE, 0xFF))
            {
                candidates.Add(Encoding.BigEndianUnicode);
            }

            // A null declared list is treated as empty, so UTF-8 and Windows-1252 are still tried.
            candidates.AddRange(declaredEncodings ?? Enumerable.Empty<Encoding>());
            // UTF-8 is added even if a BOM already added it; the later code page grouping removes
            // the duplicate.
            candidates.Add(Encoding.UTF8);

            //  Windows-1252 is the last-resort fallback for accented text.
            candidates.Add(Encoding.GetEncoding(1252));

            String best = null;
            var bestScore = Int32.MaxValue;
            // Null encodings are skipped and only the first encoding for each code page is kept,
            // so a BOM encoding or earlier declared one takes priority over later duplicates.
            foreach (var encoding in candidates.Where(value => value != null).GroupBy(value => value.CodePage).Select(group => group.First()))
            {
                // A strict decode that fails on invalid bytes drops that candidate instead of
                // producing replacement characters.
                if (!TryDecodeStrict(bytes, encoding, out var decoded))
                {
                    continue;
                }

                // Each candidate is scored after repair, so a wrong decode that repairs cleanly
                // can still win.
                decoded = RepairIfSafe(decoded);
                var score = SuspiciousScore(decoded);
                // Strictly less than: on equal scores the earliest candidate is kept.
                if (score < bestScore)
                {
                    best = decoded;
                    bestScore = score;
                }
            }

            // Reached with best null only when every candidate failed strict decoding; the
            // fallback is then repaired, and an empty string is returned if it is null.
            return best ?? RepairIfSafe(fallbackText) ?? String.Empty;
        }

        /// <summary>
        /// Scans the first 8192 bytes as ASCII plus the decoded hint for a charset declaration;
        /// returns the raw name, or null when none is found.
        /// </summary>
        public static String FindHtmlCharset(Byte[] bytes, String decodedHint)
        {
            var ascii = bytes == null ? String.Empty : Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 8192));
            // The hint is appended after the bytes, so a charset in the bytes is matched first.
            var match = Regex.Match((ascii + " " + (decodedHint ?? String.Empty)), @"charset\s*=\s*[""']?([^""'>;\s]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }

            return match.Groups[1].Value.Trim();
        }

        public static String RepairIfSafe(String value)
        {
            // Null, empty or marker-free text is returned unchanged, so clean text is never
            // re-encoded.
            if (String.IsNullOrEmpty(value) || SuspiciousScore(value) == 0)
            {
                return value;
            }

            //  Round-trip: the wrongly decoded text's chars would be Windows-1252 bytes; re-interpret those bytes as UTF-8 and compare.
            //  Use strict (throwing) encoding for the Windows-1252 step; by default an unrepresentable char is silently mapped to '?', so strict mode is what makes this check meaningful.
            //  Accept the repair only when the result decodes as valid UTF-8 AND has a strictly better mojibake score; otherwise keep the original.
            try
            {
                var throwingWindows1252 = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                var repairedBytes = throwingWindows1252.GetBytes(value);
                var throwingUtf8 = Encoding.GetEncoding(Encoding.UTF8.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                var repaired = throwingUtf8.GetString(repairedBytes);

                // Example: "Ã©" scores one marker; it round-trips to "é", scoring zero, so the
                // repair is taken.
                return SuspiciousScore(repaired) < SuspiciousScore(value) ? repaired : value;
            }
            catch
            {
                // Any text with a char outside Windows-1252, or bytes that are not valid UTF-8,
                // keeps the original value.
                return value;
            }
        }

        public static Boolean LooksMojibaked(String value)
        {
            return SuspiciousScore(value) > 0;
        }

        private static Boolean TryDecodeStrict(Byte[] bytes, Encoding encoding, out String value)
        {
            value = null;
            try
            {
                // A new encoding is built by code page so the caller's fallback settings never
                // mask invalid bytes.
                var strict = Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                value = strict.GetString(bytes);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static Int32 SuspiciousScore(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return 0;
            }

            var score = 0;
            foreach (var marker in MojibakeMarkers)
            {
                score += Count(value, marker);
            }

            return score;
        }

        private static Int32 Count(String value, String marker)
        {
            var count = 0;
            var index = 0;
            // Matches are counted without overlap: the search resumes after each whole match.
            while ((index = value.IndexOf(marker, index, StringComparison.Ordinal)) >= 0)
            {
                count++;
                index += marker.Length;
            }

            return count;
        }

        /// <summary>
        /// Returns false when the array is shorter than the prefix, so short inputs never index out
        /// of range.
        /// </summary>
        private static Boolean HasPrefix(Byte[] bytes, params Byte[] prefix)
        {
            if (bytes.Length < prefix.Length)
            {
                return false;
            }

            for (var i = 0; i < prefix.Length; i++)
            {
                if (bytes[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}

/*
 * Reads a hash string, MIME text and RTF text from an XstReader message's raw properties,
 * returning empty strings rather than null when data is missing. ExtractRtfText prefers
 * XstReader's own RTF body, then decompresses the compressed RTF property through a non-public
 * XstReader method found by reflection, and lastly decodes the raw bytes. FormatHash and Decode
 * are shared helpers that turn property values into strings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using PstViewer.Domain;
using XstReader;

namespace PstViewer.Infrastructure.Pst
{
    internal static class PreservedMessageContent
    {
        private const XstReader.ElementProperties.PropertyCanonicalName PreservedHashProperty = (XstReader.ElementProperties.PropertyCanonicalName)0x8902;
        private const XstReader.ElementProperties.PropertyCanonicalName MimeSkeletonProperty = (XstReader.ElementProperties.PropertyCanonicalName)0x64F0;

        public static string ExtractHash(XstMessage message)
        {
            if (message == null)
            {
                return string.Empty;
            }

            // Fallback order is PreservedHashProperty, then the search key, then the record key.
            // Byte values become uppercase hex without dashes, so {0x0A,0xFF} gives "0AFF". An
            // empty byte array gives "", which is not null and stops the fallback.
            var hash = FormatHash(message.Properties?.Get(PreservedHashProperty));
            if (hash == null)
            {
                hash = FormatHash(message.Properties?.Get(XstReader.ElementProperties.PropertyCanonicalName.PidTagSearchKey))
                    ?? FormatHash(message.Properties?.Get(XstReader.ElementProperties.PropertyCanonicalName.PidTagRecordKey))
                    ?? string.Empty;
            }

            return hash;
        }

        public static string ExtractMimeText(XstMessage message)
        {
            var mime = message?.Properties?.Get(MimeSkeletonProperty);
            if (mime == null)
            {
                return string.Empty;
            }

            if (mime.Value is byte[] bytes)
            {
                // Byte values are decoded with the message's encoding, or UTF-8 when the message
                // has none.
                return Decode(bytes, message.Encoding ?? Encoding.UTF8);
            }

            return Convert.ToString(mime.Value ?? mime.DisplayValue) ?? string.Empty;
        }

        public static string ExtractRtfText(XstMessage message)
        {
            if (message == null)
            {
                return string.Empty;
            }

            var rtf = message.Properties?.Get(XstReader.ElementProperties.PropertyCanonicalName.PidTagRtfCompressed);
            if (rtf == null)
            {
                return string.Empty;
            }

            //  Prefer the body text when XstReader already provides the message body as RTF.
            if (message.Body?.Format == XstMessageBodyFormat.Rtf && !String.IsNullOrEmpty(message.Body.Text))
            {
                return message.Body.Text;
            }

            var rawRtf = rtf.Value as byte[];
            if (rawRtf == null || rawRtf.Length == 0)
            {
                return Convert.ToString(rtf.Value ?? rtf.DisplayValue) ?? string.Empty;
            }

            //  XstReader's RTF decompressor is not public, so it is looked up by name.
            try
            {
                // If the type or method is not found, decompress is null, the cast yields null,
                // and the raw bytes are decoded below instead.
                var decompress = typeof(XstFile).Assembly.GetType("XstReader.Common.RtfDecompressor")?.GetMethod("Decompress", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(byte[]), typeof(bool) }, null);
                using (var decompressed = decompress?.Invoke(null, new object[] { rawRtf, false }) as MemoryStream)
                {
                    if (decompressed != null)
                    {
                        // The decompressed RTF is read as ASCII, and trailing NUL characters are
                        // removed.
                        return Encoding.ASCII.GetString(decompressed.ToArray()).TrimEnd('\0');
                    }
                }
            }
            catch
            {
                //  Fall back to decoding the raw bytes.
            }

            return Decode(rawRtf, Encoding.GetEncoding(1252));
        }

        private static string FormatHash(XstProperty property)
        {
            if (property == null)
            {
                return null;
            }

            if (property.Value is byte[] bytes)
            {
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }

            return Convert.ToString(property.Value ?? property.DisplayValue);
        }

        private static string Decode(byte[] bytes, Encoding preferred)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                // Any exception from the preferred encoding falls back to Windows-1252, and
                // trailing NULs are trimmed either way.
                return preferred.GetString(bytes).TrimEnd('\0');
            }
            catch
            {
                return Encoding.GetEncoding(1252).GetString(bytes).TrimEnd('\0');
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Preview
{
    /// <summary>
    /// Renders a message as plain text blocks: a few header lines, then the cached HTML body with all
    /// markup removed (so nothing runs, navigates or loads from the network), else the record's text
    /// body, else its cached text file.
    /// Files are read afresh on every call; a missing or unreadable file falls back, never throws.
    /// </summary>
    public sealed class SafeHtmlPreviewService : IHtmlPreviewService
    {
        private const int MaxBodyChars = 2_000_000;
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);
        private static readonly Regex DropBlocks = new Regex(
            @"<(script|style|head|title|iframe|object|embed|noscript|template|svg|math)\b[^>]*>.*?</\1\s*>|<!--.*?-->|<!\[CDATA\[.*?\]\]>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, RegexTimeout);
        private static readonly Regex LineBreaks = new Regex(
            @"<br\s*/?>|</?(p|div|tr|li|ul|ol|table|h[1-6]|blockquote|pre|hr|section|article)\b[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
        private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.CultureInvariant, RegexTimeout);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant, RegexTimeout);
        private static readonly Regex Paragraphs = new Regex(@"\n\s*\n", RegexOptions.CultureInvariant, RegexTimeout);

        public FlowDocument CreateDocument(MessageRecord? message)
        {
            var document = new FlowDocument { PagePadding = new Thickness(12) };
            if (message == null) return document;

            var header = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
            AddHeader(header, "From", JoinSender(message.FromName, message.FromAddress));
            AddHeader(header, "To", message.ToLine);
            AddHeader(header, "Cc", message.CcLine);
            var date = message.SentUtc ?? message.ReceivedUtc;
            AddHeader(header, "Date", date.HasValue ? DateTime.SpecifyKind(date.Value, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : null);
            AddHeader(header, "Subject", message.Subject);
            if (header.Inlines.Count > 0) document.Blocks.Add(header);

            string? html = ReadFile(message.BodyHtmlPath);
            string? body = html != null ? HtmlToText(html) : null;
            // The record's text comes before its cached file, so text a caller put there (a decrypted body) is shown.
            if (string.IsNullOrWhiteSpace(body)) body = string.IsNullOrWhiteSpace(message.BodyText) ? ReadFile(message.BodyTextPath) : message.BodyText;
            foreach (var block in Paragraphs.Split(Normalise(body ?? string.Empty)))
            {
                if (block.Trim().Length > 0) document.Blocks.Add(new Paragraph(new Run(block.Trim('\n'))));
            }
            return document;
        }

        private static void AddHeader(Paragraph header, string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (header.Inlines.Count > 0) header.Inlines.Add(new LineBreak());
            header.Inlines.Add(new Bold(new Run(label + ": ")));
            header.Inlines.Add(new Run(value));
        }

        private static string? JoinSender(string? name, string? address)
        {
            if (string.IsNullOrWhiteSpace(address)) return name;
            if (string.IsNullOrWhiteSpace(name) || name == address) return address;
            return name + " <" + address + ">";
        }

        private static string? ReadFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                if (!File.Exists(path)) return null;
                using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var buffer = new char[MaxBodyChars];
                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                return new string(buffer, 0, read);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>Removes every tag and the content of active or invisible elements, keeping text.</summary>
        internal static string HtmlToText(string html)
        {
            try
            {
                // Source line breaks are only whitespace in HTML; block tags make the real ones.
                string text = Spaces.Replace(DropBlocks.Replace(html, string.Empty), " ");
                text = LineBreaks.Replace(text, "\n");
                text = Tags.Replace(text, string.Empty);
                return WebUtility.HtmlDecode(text);
            }
            catch (RegexMatchTimeoutException)
            {
                return string.Empty;
            }
        }

        private static string Normalise(string text)
        {
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ').Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = lines[i].Trim();
            return string.Join("\n", lines);
        }
    }
}

/*
 * Builds a case report from CaseReportData as a PDF through MigraDoc or as self-contained HTML,
 * and writes a per-message CSV list. Each of the three public generators passes a writer delegate
 * to AtomicExport, which has it write to a uniquely named staging file beside the target, swaps
 * that file into place and returns the final path, SHA-256 and size. The PDF and HTML builders
 * walk the same sections in the same order. When the data object or any of its collections is
 * null, they substitute empty values. They also cap long lists and message bodies, with tighter
 * caps for the PDF. Shared helpers strip control characters, collapse runs of blank lines,
 * truncate bodies and split hashes for narrow table cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PstViewer.Application;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Reporting;

/// <summary>
/// Holds no instance state; every helper is static and works only on its arguments, so one instance
/// can serve any number of exports.
/// </summary>
public sealed class CaseReportService : ICaseReportService
{
    /// <summary>
    /// CSS embedded in the HTML report's style block. BuildHtml puts the meta, warning, message and
    /// mono classes on its elements, so renaming a class here means changing it there too.
    /// </summary>
    private const string ReportStyles = "body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#172033}h1,h2{color:#154b8b}table{border-collapse:collapse;width:100%;margin-bottom:24px}th,td{border:1px solid #ccd5e0;padding:7px;text-align:left;vertical-align:top}th{background:#edf3fa}.meta{color:#5d6a78}.warning{padding:10px;background:#fff7db;border:1px solid #e3c45c}.message{border:1px solid #d9e0e8;padding:12px;margin:10px 0}.mono{font-family:Consolas,monospace;font-size:12px}";

    /// <summary>
    /// Builds the whole MigraDoc model first, renders it to pages, then saves the PDF to the
    /// staging path that AtomicExport later moves over outputPath.
    /// </summary>
    public ExportResult GeneratePdf(string outputPath, CaseReportData data)
    {
        return AtomicExport(outputPath, stagingPath =>
        {
            var document = BuildPdfDocument(data);
            // The true argument asks the renderer for Unicode text output, so subjects and names
            // outside Latin-1 can still be drawn.
            var renderer = new PdfDocumentRenderer(true) { Document = document };
            // Rendering must finish before PdfDocument is read; Save writes only the staging file,
            // never the final path.
            renderer.RenderDocument();
            renderer.PdfDocument.Save(stagingPath);
        });
    }

    public ExportResult GenerateHtml(string outputPath, CaseReportData data)
    {
        return AtomicExport(outputPath, stagingPath =>
        {
            // Written without a byte-order mark; the meta charset tag at the top of the HTML
            // declares UTF-8 instead.
            File.WriteAllText(stagingPath, BuildHtml(data), new UTF8Encoding(false));
        });
    }

    /// <summary>
    /// One row per message of the report scope, every field quoted, written the same atomic way as
    /// the PDF and HTML reports.
    /// </summary>
    public ExportResult GenerateCsv(string outputPath, IReadOnlyList<MessageRecord> messages)
    {
        return AtomicExport(outputPath, stagingPath =>
        {
            var sb = new StringBuilder();
            // Columns are positional, so this header order must stay in step with the value order
            // in the CsvRow call inside the loop.
            CsvRow(sb, "Id", "Sent (UTC)", "Received (UTC)", "From", "From address", "To", "Cc", "Bcc", "Subject",
                "Folder", "Item class", "Attachments", "Size (bytes)", "Review state", "Bookmarked", "Tags");
            // A null message list produces a file containing only the header row.
            foreach (var m in messages ?? Array.Empty<MessageRecord>())
            {
                // Counts and ids use the invariant culture so no locale-specific digit grouping
                // ends up in the file. Both dates go through the shared UtcText helper, so the CSV
                // formats them the same way as the comprehensive export.
                CsvRow(sb, m.Id.ToString(CultureInfo.InvariantCulture), ComprehensiveExportService.UtcText(m.SentUtc), ComprehensiveExportService.UtcText(m.ReceivedUtc), m.FromName,
                    m.FromAddress, m.ToLine, m.CcLine, m.BccLine, m.Subject, m.FolderPath, m.ItemClass,
                    m.AttachmentCount.ToString(CultureInfo.InvariantCulture), m.SizeBytes.ToString(CultureInfo.InvariantCulture),
                    m.ReviewState.ToString(), m.IsBookmarked ? "Yes" : "No", m.Tags);
            }
            // A byte-order mark lets spreadsheet programs read the file as UTF-8.
            File.WriteAllText(stagingPath, sb.ToString(), new UTF8Encoding(true));
        });
    }

    private static void CsvRow(StringBuilder sb, params string?[] values)
    {
        // Each value passes through the shared CsvField formatter before the values are joined
        // with commas, and rows end in CRLF on every platform.
        sb.Append(string.Join(",", values.Select(ComprehensiveExportService.CsvField))).Append("\r\n");
    }

    /// <summary>
    /// Lays out the report as summary, statistics, source manifest, search, selected messages,
    /// attachment manifest, participants, timeline and audit events, then adds a page-numbered
    /// footer. If data or a collection is null, that section prints an empty table or a placeholder
    /// instead of throwing.
    /// </summary>
    private static Document BuildPdfDocument(CaseReportData data)
    {
        var document = new Document();
        document.Info.Title = $"PST Viewer Pro Case Report - {data?.Case?.Reference ?? "Case"}";
        document.Info.Author = "PST Viewer Pro";
        // Redefining the built-in Normal, Heading1 and Heading2 styles changes every paragraph
        // that names them, including those added later through AddHeading.
        var style = document.Styles["Normal"];
        style.Font.Name = "Segoe UI";
        style.Font.Size = 9;
        var heading = document.Styles["Heading1"];
        heading.Font.Name = "Segoe UI";
        heading.Font.Size = 20;
        heading.Font.Bold = true;
        var subHeading = document.Styles["Heading2"];
        subHeading.Font.Name = "Segoe UI";
        subHeading.Font.Size = 14;
        subHeading.Font.Bold = true;

        // The whole report lives in one section, so the footer attached to it at the end appears
        // on every page.
        var section = document.AddSection();
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.6);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.6);
        section.AddParagraph("PST Viewer Pro Case Report", "Heading1").Format.SpaceAfter =
            Unit.FromCentimeter(0.3);
        // The timestamp is shown in the time zone of the machine running the export, and the month
        // name follows its current culture.
        section.AddParagraph($"Generated locally on {(data?.GeneratedUtc ?? DateTime.UtcNow).ToLocalTime():dd MMMM yyyy HH:mm:ss}");
        section.AddParagraph("Offline report generated from the PST Viewer Pro case index. " +
            "This report is not a forensic certification.");

        AddHeading(section, "Case Summary");
        AddKeyValueTable(section,
            Pair("Reference", data?.Case?.Reference),
            Pair("Case name", data?.Case?.Name),
            Pair("Owner", data?.Case?.Owner),
            Pair("Description", data?.Case?.Description),
            Pair("Created", data?.Case?.CreatedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm")),
            Pair("Case folder", data?.Case?.RootPath));

        AddHeading(section, "Statistics");
        // Missing statistics fall back to a fresh CaseStatistics so the table still prints, using
        // whatever defaults that type carries.
        var stats = data?.Statistics ?? new CaseStatistics();
        AddKeyValueTable(section,
            Pair("PST sources", stats.SourceCount.ToString()),
            Pair("Folders", stats.FolderCount.ToString()),
            Pair("Messages/items", stats.MessageCount.ToString()),
            Pair("Attachments", stats.AttachmentCount.ToString()),
            Pair("Participants", stats.ParticipantCount.ToString()),
            Pair("Bookmarks", stats.BookmarkCount.ToString()),
            Pair("Attachment volume", stats.AttachmentSizeDisplay));

        AddHeading(section, "Source Manifest");
        // The five widths pair with the five headers. NewTable fills header cells by index, so
        // headers must never outnumber widths.
        var sources = NewTable(section, ["Source", "Original SHA-256", "Working SHA-256", "Status", "Items"],
            [2.8, 5.0, 5.0, 2.0, 1.2]);
        foreach (var source in data?.Sources ?? Array.Empty<PstSourceRecord>())
        {
            // A 64-character SHA-256 is split into four 16-character lines so it wraps cleanly
            // inside the 5 cm column.
            AddRow(sources, source.DisplayName, BreakHash(source.OriginalSha256),
                BreakHash(source.WorkingSha256), source.IndexStatus, source.MessageCount.ToString());
        }

        AddHeading(section, "Search / Selection");
        section.AddParagraph(string.IsNullOrWhiteSpace(data?.SearchDescription)
            ? "No specific search description was supplied." : data.SearchDescription);
        AddHeading(section, "Selected Messages");
        var messages = data?.SelectedMessages ?? Array.Empty<MessageRecord>();
        section.AddParagraph(messages.Count.ToString(CultureInfo.InvariantCulture) + " selected message(s) included.");
        // Each message becomes one paragraph with line breaks rather than several paragraphs, so a
        // single 8 pt gap separates messages.
        foreach (var message in messages)
        {
            var paragraph = section.AddParagraph();
            paragraph.Format.SpaceBefore = Unit.FromPoint(8);
            paragraph.AddFormattedText(message.Subject ?? "(No subject)", TextFormat.Bold);
            paragraph.AddLineBreak();
            // The address is used whenever it is non-null, even if empty; the display name appears
            // only when the address is null.
            paragraph.AddText($"Date: {message.DateDisplay} | From: {message.FromAddress ?? message.FromName} | Folder: {message.FolderPath}");
            paragraph.AddLineBreak();
            paragraph.AddText($"To: {message.ToLine} | Review: {message.ReviewState}" +
                (message.IsBookmarked ? " | Bookmarked" : string.Empty));
            if (!string.IsNullOrWhiteSpace(message.Tags))
            {
                paragraph.AddLineBreak();
                paragraph.AddText($"Tags: {message.Tags}");
            }
            if (!string.IsNullOrWhiteSpace(message.Notes))
            {
                paragraph.AddLineBreak();
                paragraph.AddText($"Notes: {message.Notes}");
            }
            // Cleaning runs before truncation, so the 1600-character limit counts text after
            // control characters and blank runs are removed. For example, a 5000-character cleaned
            // body becomes its first 1600 characters, a newline and the truncation notice.
            var body = LimitReportText(CleanReportText(message.BodyText), 1600);
            if (body.Length > 4000) body = body.Substring(0, 4000) + "…";
            if (!string.IsNullOrWhiteSpace(body))
            {
                paragraph.AddLineBreak();
                paragraph.AddText(body);
            }
        }

        AddHeading(section, "Attachment Manifest");
        var attachments = NewTable(section, ["File", "Size", "SHA-256", "Parent subject"],
            [4.0, 1.7, 6.0, 5.0]);
        // The PDF lists at most 1000 attachments, 100 participants and 500 audit events, taken in
        // the order the caller supplied. The "Top" ordering therefore depends on how the caller
        // sorted the participants.
        foreach (var attachment in (data?.Attachments ?? Array.Empty<AttachmentRecord>()).Take(1000))
        {
            AddRow(attachments, attachment.FileName, attachment.SizeDisplay,
                BreakHash(attachment.Sha256), attachment.ParentSubject);
        }

        AddHeading(section, "Top Participants");
        var participants = NewTable(section, ["Address", "Occurrences", "First", "Last"],
            [7.0, 2.0, 3.0, 3.0]);
        foreach (var participant in (data?.Participants ?? Array.Empty<ParticipantSummary>()).Take(100))
        {
            AddRow(participants, participant.EmailAddress, participant.TotalCount.ToString(),
                participant.FirstCommunicationDisplay, participant.LastCommunicationDisplay);
        }

        AddHeading(section, "Communication Timeline");
        var timeline = NewTable(section, ["Date", "Sent", "Received", "Attachments"],
            [5.0, 3.0, 3.0, 3.0]);
        // The timeline has no cap; each supplied point becomes one row.
        foreach (var point in data?.Timeline ?? Array.Empty<TimelinePoint>())
        {
            AddRow(timeline, point.DateDisplay, point.SentCount.ToString(), point.ReceivedCount.ToString(),
                point.AttachmentCount.ToString());
        }

        AddHeading(section, "Audit Events");
        foreach (var entry in (data?.AuditEvents ?? Array.Empty<AuditEventRecord>()).Take(500))
        {
            section.AddParagraph($"{entry.TimestampDisplay} | {entry.EventCode} | {entry.Operation} | {entry.Details}");
        }
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Center;
        footer.AddText("PST Viewer Pro - local offline case report | Page ");
        // The page field is filled in per page at render time, so each footer shows its own page
        // number.
        footer.AddPageField();
        return document;
    }

    private static void AddHeading(Section section, string text)
    {
        // Uses the Heading2 style configured in BuildPdfDocument, with 0.4 cm before and 0.15 cm
        // after to separate sections.
        var paragraph = section.AddParagraph(text, "Heading2");
        paragraph.Format.SpaceBefore = Unit.FromCentimeter(0.4);
        paragraph.Format.SpaceAfter = Unit.FromCentimeter(0.15);
    }

    private static void AddKeyValueTable(Section section, params KeyValuePair<string, string>[] values)
    {
        // Fixed two-column layout, 4 cm for labels and 12 cm for values. One row is added per
        // pair, in argument order.
        var table = NewTable(section, ["Field", "Value"], [4.0, 12.0]);
        foreach (var pair in values)
        {
            AddRow(table, pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// The widths array defines the columns, and the header row reads cells by index. HeadingFormat
    /// makes MigraDoc repeat the shaded, bold header row at the top of every page the table spans.
    /// </summary>
    private static Table NewTable(Section section, string[] headers, double[] widthsCm)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.3;
        table.Format.Font.Size = 8;
        for (var index = 0; index < widthsCm.Length; index++)
        {
            table.AddColumn(Unit.FromCentimeter(widthsCm[index]));
        }
        var row = table.AddRow();
        row.HeadingFormat = true;
        row.Shading.Color = Colors.LightGray;
        for (var index = 0; index < headers.Length; index++)
        {
            row.Cells[index].AddParagraph(headers[index]).Format.Font.Bold = true;
        }
        return table;
    }

    private static void AddRow(Table table, params string[] values)
    {
        var row = table.AddRow();
        // The loop stops at the shorter of the column count and the value count. Extra values are
        // dropped, missing ones leave empty cells, and a null value becomes an empty paragraph.
        for (var index = 0; index < table.Columns.Count && index < values.Length; index++)
        {
            row.Cells[index].AddParagraph(values[index] ?? string.Empty);
        }
    }

    private static KeyValuePair<string, string> Pair(string key, string? value)
        => new(key, value ?? string.Empty);

    /// <summary>
    /// Emits one complete HTML string in the same section order as the PDF. Text values go through
    /// ToHtml for escaping, while numeric counts are appended directly. The HTML limits are looser:
    /// 20000-character bodies, 5000 attachments, 1000 participants and 5000 audit events.
    /// </summary>
    private static string BuildHtml(CaseReportData data)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>PST Viewer Pro Case Report</title>");
        sb.Append("<style>").Append(ReportStyles).Append("</style></head><body>");
        sb.Append("<h1>PST Viewer Pro Case Report</h1><p class='meta'>Generated locally: ")
            .Append(ToHtml((data?.GeneratedUtc ?? DateTime.UtcNow).ToLocalTime().ToString("dd MMMM yyyy HH:mm:ss"))).Append("</p>");
        sb.Append("<p class='warning'>This evidence-aware report improves traceability but is not a forensic certification.</p>");
        sb.Append("<h2>Case Summary</h2><table>");
        HtmlRow(sb, "Reference", data?.Case?.Reference);
        HtmlRow(sb, "Case name", data?.Case?.Name);
        HtmlRow(sb, "Owner", data?.Case?.Owner);
        HtmlRow(sb, "Description", data?.Case?.Description);
        HtmlRow(sb, "Case folder", data?.Case?.RootPath);
        sb.Append("</table>");
        var stats = data?.Statistics ?? new CaseStatistics();
        sb.Append("<h2>Statistics</h2><table>");
        HtmlRow(sb, "Sources", stats.SourceCount.ToString());
        HtmlRow(sb, "Folders", stats.FolderCount.ToString());
        HtmlRow(sb, "Messages/items", stats.MessageCount.ToString());
        HtmlRow(sb, "Attachments", stats.AttachmentCount.ToString());
        HtmlRow(sb, "Participants", stats.ParticipantCount.ToString());
        HtmlRow(sb, "Bookmarks", stats.BookmarkCount.ToString());
        sb.Append("</table>");
        sb.Append("<h2>Source Manifest</h2><table><tr><th>Source</th><th>Original SHA-256</th><th>Working SHA-256</th><th>Status</th><th>Items</th></tr>");
        foreach (var source in data?.Sources ?? Array.Empty<PstSourceRecord>())
        {
            sb.Append("<tr><td>").Append(ToHtml(source.DisplayName)).Append("</td><td class='mono'>")
                .Append(ToHtml(source.OriginalSha256)).Append("</td><td class='mono'>").Append(ToHtml(source.WorkingSha256))
                .Append("</td><td>").Append(ToHtml(source.IndexStatus)).Append("</td><td>").Append(source.MessageCount)
                .Append("</td></tr>");
        }
        var messages = data?.SelectedMessages ?? Array.Empty<MessageRecord>();
        sb.Append("</table><h2>Search / Selection</h2><p>").Append(ToHtml(data?.SearchDescription))
            .Append("</p><h2>Selected Messages</h2><p>").Append(messages.Count).Append(" selected message(s) included.</p>");
        foreach (var message in messages)
        {
            sb.Append("<div class='message'><strong>").Append(ToHtml(message.Subject ?? "(No subject)")).Append("</strong><br>")
                .Append("<span class='meta'>").Append(ToHtml(message.DateDisplay)).Append(" | ").Append(ToHtml(message.FromAddress ?? message.FromName))
                .Append(" | ").Append(ToHtml(message.FolderPath)).Append("</span><br>")
                .Append("<span class='meta'>To: ").Append(ToHtml(message.ToLine)).Append(" | Review: ")
                .Append(ToHtml(message.ReviewState.ToString())).Append(message.IsBookmarked ? " | Bookmarked" : string.Empty)
                .Append("</span>");
            if (!string.IsNullOrWhiteSpace(message.Tags)) sb.Append("<br><span class='meta'>Tags: ").Append(ToHtml(message.Tags)).Append("</span>");
            if (!string.IsNullOrWhiteSpace(message.Notes)) sb.Append("<br><span class='meta'>Notes: ").Append(ToHtml(message.Notes)).Append("</span>");
            // Cleaning, then truncation to 20000 characters, then encoding, so the notice's
            // newline is turned into a <br> like any other line break.
            sb.Append("<p>").Append(ToHtml(LimitReportText(CleanReportText(message.BodyText), 20000))).Append("</p></div>");
        }
        sb.Append("<h2>Attachment Manifest</h2><table><tr><th>File</th><th>Size</th><th>SHA-256</th><th>Parent</th></tr>");
        foreach (var attachment in (data?.Attachments ?? Array.Empty<AttachmentRecord>()).Take(5_000))
        {
            sb.Append("<tr><td>").Append(ToHtml(attachment.FileName)).Append("</td><td>").Append(ToHtml(attachment.SizeDisplay))
                .Append("</td><td class='mono'>").Append(ToHtml(attachment.Sha256)).Append("</td><td>")
                .Append(ToHtml(attachment.ParentSubject)).Append("</td></tr>");
        }
        sb.Append("</table><h2>Top Participants</h2><table><tr><th>Email</th><th>Occurrences</th><th>First</th><th>Last</th></tr>");
        foreach (var participant in (data?.Participants ?? Array.Empty<ParticipantSummary>()).Take(1_000))
        {
            sb.Append("<tr><td>").Append(ToHtml(participant.EmailAddress)).Append("</td><td>")
                .Append(participant.TotalCount).Append("</td><td>").Append(ToHtml(participant.FirstCommunicationDisplay))
                .Append("</td><td>").Append(ToHtml(participant.LastCommunicationDisplay)).Append("</td></tr>");
        }
        sb.Append("</table><h2>Communication Timeline</h2><table><tr><th>Date</th><th>Sent</th><th>Received</th><th>Attachments</th></tr>");
        foreach (var point in data?.Timeline ?? Array.Empty<TimelinePoint>())
        {
            sb.Append("<tr><td>").Append(ToHtml(point.DateDisplay)).Append("</td><td>")
                .Append(point.SentCount).Append("</td><td>").Append(point.ReceivedCount).Append("</td><td>")
                .Append(point.AttachmentCount).Append("</td></tr>");
        }
        sb.Append("</table><h2>Audit Events</h2><table><tr><th>Time</th><th>Code</th><th>Operation</th><th>Details</th></tr>");
        foreach (var entry in (data?.AuditEvents ?? Array.Empty<AuditEventRecord>()).Take(5_000))
        {
            sb.Append("<tr><td>").Append(ToHtml(entry.TimestampDisplay)).Append("</td><td>").Append(ToHtml(entry.EventCode))
                .Append("</td><td>").Append(ToHtml(entry.Operation)).Append("</td><td>").Append(ToHtml(entry.Details)).Append("</td></tr>");
        }
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    private static void HtmlRow(StringBuilder sb, string key, string? value)
        => sb.Append("<tr><th>").Append(ToHtml(key)).Append("</th><td>").Append(ToHtml(value)).Append("</td></tr>");

    /// <summary>
    /// Returns null or empty input unchanged, and text at or under the limit as is. Longer text
    /// keeps exactly maximumCharacters characters, then a newline and a fixed notice, so the result
    /// can exceed the limit by the notice's length.
    /// </summary>
    private static string? LimitReportText(string? value, int maximumCharacters)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maximumCharacters)
        {
            return value;
        }
        return value.Substring(0, maximumCharacters) + Environment.NewLine +
            "[Body text truncated in this report; the complete message remains in the case index.]";
    }

    /// <summary>
    /// Splits a string into 16-character lines, with the last line holding the remainder. Blank
    /// input yields an empty string. A 64-character hash gives (64+15)/16 = 4 lines; a 20-character
    /// value gives 2 lines of 16 and 4.
    /// </summary>
    private static string BreakHash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return string.Join(Environment.NewLine,
            Enumerable.Range(0, (value.Length + 15) / 16)
                .Select(index => value.Substring(index * 16, Math.Min(16, value.Length - index * 16))));
    }

    private static string CleanReportText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Keeps carriage returns, line feeds and tabs but drops every other control character,
        // such as NUL or form feed, before layout.
        var cleaned = new string(value.Where(ch => ch is '\r' or '\n' or '\t' || !char.IsControl(ch)).ToArray());
        // Three or more line breaks, with only spaces or tabs between them, collapse to a single
        // blank line, while one or two breaks are left alone. For example, "a\n\n\n\nb" becomes
        // "a", two platform newlines and "b", and the result is then trimmed.
        return Regex.Replace(
            cleaned,
            @"(?:\r?\n)[\t ]*(?:\r?\n)[\t ]*(?:\r?\n)+",
            Environment.NewLine + Environment.NewLine).Trim();
    }

    private static string ToHtml(string? value)
        => WebUtility.HtmlEncode(value ?? string.Empty).Replace("\r\n", "<br>").Replace("\n", "<br>");

    /// <summary>
    /// The writer receives only the staging path. The target file is replaced only after the writer
    /// returns without throwing.
    /// </summary>
    private static ExportResult AtomicExport(string outputPath, Action<string> writer)
    {
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentNullException(nameof(outputPath));
        // The path returned by ExportPaths.BindExportFile is the one resolved, written and
        // reported.
        outputPath = ExportPaths.BindExportFile(outputPath);
        var fullPath = Path.GetFullPath(outputPath);
        // Creates the target folder if needed. The staging file sits in that same folder, so the
        // final move stays on one volume.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The GUID in N format adds 32 hex digits, so two exports aimed at the same target use
        // different staging files.
        var stagingPath = fullPath + ".staging-" + Guid.NewGuid().ToString("N");
        try
        {
            writer(stagingPath);
            if (File.Exists(fullPath))
            {
                var previousPath = fullPath + ".previous";
                try
                {
                    // A stale .previous file is removed first so File.Replace can create its
                    // backup there.
                    if (File.Exists(previousPath)) File.Delete(previousPath);
                    // Swaps the staging file into the target and keeps the old content as
                    // .previous until the swap succeeds. The true argument ignores metadata merge
                    // errors; the backup is then deleted.
                    File.Replace(stagingPath, fullPath, previousPath, true);
                    if (File.Exists(previousPath)) File.Delete(previousPath);
                }
                catch (PlatformNotSupportedException)
                {
                    // Fallback when File.Replace is not supported: copy the old file aside, delete
                    // it, move the staging file into place, then drop the copy.
                    File.Copy(fullPath, previousPath, true);
                    File.Delete(fullPath);
                    File.Move(stagingPath, fullPath);
                    if (File.Exists(previousPath)) File.Delete(previousPath);
                }
            }
            else File.Move(stagingPath, fullPath);
            // Hash and size are read back from the final file, so they describe the bytes actually
            // on disk.
            return new ExportResult { OutputPath = fullPath, Sha256 = Hash(fullPath), SizeBytes = new FileInfo(fullPath).Length, CreatedUtc = DateTime.UtcNow };
        }
        catch
        {
            // Cleanup errors are swallowed so the bare throw rethrows the writer's or mover's
            // original exception with its stack trace.
            try { if (File.Exists(stagingPath)) File.Delete(stagingPath); } catch { }
            throw;
        }
    }

    private static string Hash(string path)
    {
        // Streams the file rather than loading it whole. Each byte becomes two lowercase hex
        // digits, giving a 64-character string.
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        return string.Concat(sha256.ComputeHash(stream).Select(b => b.ToString("x2")));
    }
}

/*
 * Splits one source PST into several PST files by reading its messages, filtering them, grouping
 * them by key and writing each group through its own export session. In SplitAsync, the reader
 * delivers messages in batches to a callback. The callback filters each message with
 * MatchesFilter, trims its cached content and files it under every key from GetOutputGroupKeys.
 * Once reading ends, the groups are written in key order, and each message is converted by
 * BuildMessage. A shared pause gate and cancellation token are checked in both phases.
 * RecipientText separately extracts and formats email addresses using one regular expression.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstBuilder.Messaging;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;
using System.Text;
using System.Text.RegularExpressions;

namespace PstViewer.Infrastructure.Pst;

/// <summary>Creates ordered PST outputs from one source PST without requiring Outlook.</summary>
public sealed class PstSplitService : IPstSplitService
{
    private readonly IMailStoreReader _reader;

    private readonly IDiagnosticLogger _logger;

    public PstSplitService(IMailStoreReader reader, IDiagnosticLogger logger)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<PstSplitResult> SplitAsync(PstSplitRequest request, IProgress<IndexProgress> progress, System.Threading.ManualResetEventSlim pauseGate, CancellationToken token)
    {
        // A null request is passed through unchanged so that Validate raises the
        // ArgumentNullException.
        if (request is not null) request.OutputFolder = ExportPaths.BindExportFolder(request.OutputFolder);
        Validate(request);
        Directory.CreateDirectory(request.OutputFolder);

        // Keys compare case-insensitively, so keys differing only in case share one output file. A
        // message can sit in several lists (EmailId mode), so the total number of copies can
        // exceed the number of included messages.
        var groups = new Dictionary<string, List<MessageDto>>(StringComparer.OrdinalIgnoreCase);
        var includedCount = 0;
        var emailNumber = 0;
        // With no caller gate, a signalled gate is created so that Wait never blocks. Only that
        // self-created gate is disposed in the finally block.
        var ownsPauseGate = pauseGate is null;
        pauseGate ??= new System.Threading.ManualResetEventSlim(true);

        try
        {
            progress?.Report(new IndexProgress { Phase = "Reading", Percent = 1, Message = "Reading source PST and discovering split groups..." });
            // The first callback does nothing; all filtering and grouping happens in the batch
            // callback below.
            var read = await _reader.IndexStoreAsync(
                new IndexStoreRequest
                {
                    CaseId = request.CaseId,
                    SourceId = request.SourceId,
                    WorkingPstPath = request.SourcePath,
                    CaseRootPath = request.CaseRootPath,
                    BatchSize = 25
                },
                _ => Task.CompletedTask,
                batch =>
                {
                    foreach (var message in batch)
                    {
                        token.ThrowIfCancellationRequested();
                        if (!MatchesFilter(message, request)) continue;
                        includedCount++;
                        // Messages are held in memory until writing, so bulky cached content is
                        // dropped first.
                        MinimizeCachedMessage(message);
                        // The number increases only for included messages, so numbering counts
                        // filtered items from 1; the third included message becomes "Email 000003
                        // - ...".
                        foreach (var key in GetOutputGroupKeys(message, request, ++emailNumber))
                        {
                            if (!groups.TryGetValue(key, out var items)) groups.Add(key, items = []);
                            items.Add(message);
                        }
                    }
                    return Task.CompletedTask;
                },
                progress,
                pauseGate,
                token).ConfigureAwait(false);
            // A cancelled read is turned into an exception, so it takes the same path as token
            // cancellation and skips the failure log.
            if (read.Cancelled) throw new OperationCanceledException(token);

            var result = new PstSplitResult { SourceItems = includedCount, WarningCount = read.ErrorCount };
            var totalCopies = groups.Sum(group => group.Value.Count);
            // Reading takes the bar to 10 percent; it jumps straight to 100 when no copies are to
            // be written.
            progress?.Report(new IndexProgress { Phase = "Writing", Percent = totalCopies == 0 ? 100 : 10, ItemsProcessed = 0, TotalItems = totalCopies, Message = $"Preparing to split {includedCount} filtered item(s)..." });

            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groupNumber = 0;
            // Sorting gives a predictable file creation order, and groupNumber follows that order
            // for progress.
            foreach (var pair in groups.OrderBy(item => item.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                groupNumber++;
                // UniqueFileName avoids clashes among names made in this run; the File.Exists
                // check below avoids files already on disk.
                var fileName = UniqueFileName(usedNames, pair.Key);
                var outputPath = Path.Combine(request.OutputFolder, fileName + ".pst");
                if (File.Exists(outputPath)) outputPath = FileNamePolicy.UniquePath(request.OutputFolder, fileName + ".pst");

                // For example, with 4 groups the third reports 10 + 89 * 2 / 4 = 54 percent. The
                // long arithmetic keeps the product from overflowing.
                progress?.Report(new IndexProgress { Phase = "Writing", Percent = groups.Count == 0 ? 100 : 10 + (int)(89L * (groupNumber - 1) / groups.Count), ItemsProcessed = result.CopiedItems, TotalItems = totalCopies, Message = $"Creating {Path.GetFileName(outputPath)}..." });
                PstExportResult export;
                // With a size limit, a split session is used under the fixed name "Personal
                // Folders"; otherwise the source display name is used. The session is disposed
                // after CompleteAsync returns.
                using (var session = request.MaxFileSizeBytes > 0
                    ? PstExportSession.CreateSplit(outputPath, request.MaxFileSizeBytes, "Personal Folders", batchSize: 1024, queueCapacity: 256)
                    : PstExportSession.Create(outputPath, request.SourceDisplayName ?? "Personal Folders", batchSize: 64, queueCapacity: 256))
                {
                    foreach (var message in pair.Value)
                    {
                        // Blocks while paused and throws if the token is cancelled while waiting.
                        pauseGate.Wait(token);
                        token.ThrowIfCancellationRequested();
                        await session.AddMessageAsync(NormalizeFolderPath(message.FolderPath), BuildMessage(message), ContainerClass(message.Category), token).ConfigureAwait(false);
                        result.CopiedItems++;
                        // Progress is reported every 10 copies and on the last one; with 250
                        // copies the tenth reports 10 + 890 / 250 = 13 percent.
                        if (result.CopiedItems % 10 == 0 || result.CopiedItems == totalCopies)
                            progress?.Report(new IndexProgress { Phase = "Writing", Percent = totalCopies == 0 ? 100 : 10 + (int)(89L * result.CopiedItems / totalCopies), ItemsProcessed = result.CopiedItems, TotalItems = totalCopies, Message = $"Splitting filtered items into {Path.GetFileName(outputPath)}..." });
                    }
                    export = await session.CompleteAsync(token).ConfigureAwait(false);
                }

                // A size-limited session may yield several parts, and each part gets its own entry
                // with a "(part n)" suffix. The group's whole item count is recorded on the first
                // part only; later parts get 0.
                for (var part = 0; part < export.Parts.Count; part++)
                    result.Files.Add(new PstSplitFile { GroupName = export.Parts.Count == 1 ? pair.Key : $"{pair.Key} (part {part + 1})", Path = export.Parts[part].Name, ItemCount = part == 0 ? pair.Value.Count : 0 });
            }

            progress?.Report(new IndexProgress { Phase = "Completed", Percent = 100, ItemsProcessed = result.CopiedItems, TotalItems = totalCopies, Message = "PST splitting completed." });
            _logger.Info("PST_SPLIT_COMPLETED", "SplitPst", $"Created {result.Files.Count} PST file(s) from {result.SourceItems} source item(s).", null, request.CaseId);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above, so only real failures are logged
            // before rethrowing.
            _logger.Error("PST_SPLIT_FAILED", "SplitPst", exception, null, request.CaseId);
            throw;
        }
        finally
        {
            if (ownsPauseGate) pauseGate.Dispose();
        }
    }

    /// <summary>
    /// The date is the received time, falling back to the sent time. In EmailId mode each distinct
    /// sender or recipient address, case-insensitive and trimmed, becomes a key, so a message to
    /// two people lands in three groups. Every other mode yields exactly one key.
    /// </summary>
    public static IReadOnlyList<string> GetGroupKeys(MessageDto message, PstSplitMode mode)
    {
        var date = message.ReceivedUtc ?? message.SentUtc;
        if (mode == PstSplitMode.EmailId)
        {
            var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddAddress(addresses, message.FromAddress);
            foreach (var recipient in message.Recipients ?? []) AddAddress(addresses, recipient.EmailAddress);
            return addresses.Count == 0 ? ["Unknown email"] : addresses.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        // Blank values fall back to fixed labels such as "Undated" or "Root"; a mode not listed
        // throws.
        return mode switch
        {
            PstSplitMode.None => ["All emails"],
            PstSplitMode.Date => [date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "Undated"],
            PstSplitMode.Year => [date?.Year.ToString(CultureInfo.InvariantCulture) ?? "Undated"],
            PstSplitMode.Folder => [Value(message.FolderPath, "Root")],
            PstSplitMode.Category => [Value(message.Category, "Uncategorised")],
            PstSplitMode.Sender => [Value(message.FromAddress, Value(message.FromName, "Unknown sender"))],
            PstSplitMode.Subject => [Value(message.Subject, "No subject")],
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
    }

    /// <summary>
    /// Grouped uses the mode's keys and SinglePst puts everything in one group. Any other output
    /// mode makes one group per email, keyed by the zero-padded number and subject, e.g. 42 gives
    /// "Email 000042 - Subject".
    /// </summary>
    public static IReadOnlyList<string> GetOutputGroupKeys(MessageDto message, PstSplitRequest request, int emailNumber)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (request.OutputMode == PstSplitOutputMode.Grouped) return GetGroupKeys(message, request.Mode);
        if (request.OutputMode == PstSplitOutputMode.SinglePst) return ["Split result"];
        return [$"Email {emailNumber.ToString("D6", CultureInfo.InvariantCulture)} - {Value(message?.Subject, "No subject")}"];
    }

    /// <summary>
    /// The filter applied depends on the split mode. Date bounds compare calendar dates
    /// inclusively, and an undated message fails whenever any bound is set. A folder filter, after
    /// trimming trailing separators, matches the folder itself or any descendant under either
    /// separator, so "Inbox/" matches "Inbox" and "Inbox\Sub" but not "Inbox2". Category "None",
    /// "All" or blank lets everything through. Text modes do trimmed, case-insensitive substring
    /// matches, and a mode not listed passes every message.
    /// </summary>
    public static bool MatchesFilter(MessageDto message, PstSplitRequest request)
    {
        var date = message.ReceivedUtc ?? message.SentUtc;
        return request.Mode switch
        {
            PstSplitMode.Date => (!request.DateFrom.HasValue || (date.HasValue && date.Value.Date >= request.DateFrom.Value.Date)) && (!request.DateTo.HasValue || (date.HasValue && date.Value.Date <= request.DateTo.Value.Date)),
            PstSplitMode.Year => (!request.YearFrom.HasValue || (date.HasValue && date.Value.Year >= request.YearFrom.Value)) && (!request.YearTo.HasValue || (date.HasValue && date.Value.Year <= request.YearTo.Value)),
            PstSplitMode.Folder => string.IsNullOrWhiteSpace(request.FolderPath) || string.Equals(message.FolderPath ?? string.Empty, request.FolderPath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) || (message.FolderPath ?? string.Empty).StartsWith(request.FolderPath.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase) || (message.FolderPath ?? string.Empty).StartsWith(request.FolderPath.TrimEnd('\\', '/') + "/", StringComparison.OrdinalIgnoreCase),
            PstSplitMode.Category => string.IsNullOrWhiteSpace(request.Category) || request.Category.Equals("None", StringComparison.OrdinalIgnoreCase) || request.Category.Equals("All", StringComparison.OrdinalIgnoreCase) || string.Equals(message.Category, request.Category, StringComparison.OrdinalIgnoreCase),
            PstSplitMode.EmailId => string.IsNullOrWhiteSpace(request.FilterText) || Contains(message.FromAddress, request.FilterText) || (message.Recipients ?? []).Any(r => Contains(r.EmailAddress, request.FilterText)),
            PstSplitMode.Sender => string.IsNullOrWhiteSpace(request.FilterText) || Contains(message.FromAddress, request.FilterText) || Contains(message.FromName, request.FilterText),
            PstSplitMode.Subject => string.IsNullOrWhiteSpace(request.FilterText) || Contains(message.Subject, request.FilterText),
            _ => true
        };
    }
    /// <summary>
    /// Builds the PST item. The body comes from the body file when that file exists, else from
    /// BodyText. Flags is 1 unless IsRead is explicitly false, so an unknown read state counts as
    /// read. Each timestamp falls back to the other date, then to the current time. Attachments
    /// whose cache file is missing are skipped.
    /// </summary>
    private static MessageItem BuildMessage(MessageDto source)
    {
        // Captured once so that every fallback timestamp on a message is identical.
        var now = DateTime.UtcNow;
        var message = new MessageItem { MessageClass = Value(source.ItemClass, "IPM.Note"), Subject = source.Subject ?? string.Empty, Body = ReadText(source.BodyTextPath, source.BodyText), BodyHtml = ReadOptionalText(source.BodyHtmlPath), DisplayTo = source.ToLine ?? string.Empty, SenderName = source.FromName ?? string.Empty, SenderEmail = source.FromAddress ?? string.Empty, Flags = source.IsRead != false ? 1 : 0, DeliveryTimeUtc = ToUtc(source.ReceivedUtc ?? source.SentUtc, now), SubmitTimeUtc = ToUtc(source.SentUtc ?? source.ReceivedUtc, now), CreationTimeUtc = ToUtc(source.SentUtc ?? source.ReceivedUtc, now), LastModificationTimeUtc = ToUtc(source.ReceivedUtc ?? source.SentUtc, now) };
        foreach (var recipient in source.Recipients ?? []) message.Recipients.Add(new RecipientItem { DisplayName = recipient.DisplayName ?? string.Empty, EmailAddress = recipient.EmailAddress ?? string.Empty, RecipientType = RecipientType(recipient.RecipientType) });
        foreach (var attachment in source.Attachments ?? [])
        {
            if (string.IsNullOrWhiteSpace(attachment.CachePath) || !File.Exists(attachment.CachePath)) continue;
            var item = AttachmentItem.FromFile(attachment.CachePath, attachment.FileName);
            item.ContentId = attachment.ContentId;
            item.IsInline = attachment.IsInline;
            message.Attachments.Add(item);
        }
        return message;
    }

    /// <summary>
    /// BodyText is cleared only when a body file path exists, so ReadText can still reload the body
    /// from that file.
    /// </summary>
    private static void MinimizeCachedMessage(MessageDto message)
    {
        if (!string.IsNullOrWhiteSpace(message.BodyTextPath)) message.BodyText = null;
        message.MimeContent = null;
        message.RtfContent = null;
    }

    /// <summary>
    /// A positive size limit must be at least 1,048,576 bytes; zero or a negative value means no
    /// limit. Both paths are normalised to full form before the output folder is compared with the
    /// source file.
    /// </summary>
    private static void Validate(PstSplitRequest request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (!File.Exists(request.SourcePath)) throw new FileNotFoundException("The selected source PST was not found.", request.SourcePath);
        if (string.IsNullOrWhiteSpace(request.CaseRootPath)) throw new ArgumentException("The case workspace is unavailable.");
        if (string.IsNullOrWhiteSpace(request.OutputFolder)) throw new ArgumentException("Choose an output folder.");
        if (request.MaxFileSizeBytes > 0 && request.MaxFileSizeBytes < 1024L * 1024L) throw new ArgumentException("The split file size must be at least 1 MB.");
        var source = Path.GetFullPath(request.SourcePath).TrimEnd(Path.DirectorySeparatorChar);
        var output = Path.GetFullPath(request.OutputFolder).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(source, output, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The output folder cannot be the source PST file.");
    }

    /// <summary>
    /// The name is cut to 100 characters. Names that collide, case-insensitively, get " (2)", "
    /// (3)" and so on; two keys that sanitize to "Inbox" become "Inbox" and "Inbox (2)".
    /// </summary>
    private static string UniqueFileName(ISet<string> used, string key)
    {
        var baseName = FileNamePolicy.Sanitize(Value(key, "Unspecified"), "item");
        if (baseName.Length > 100) baseName = baseName.Substring(0, 100).Trim();
        var candidate = baseName; var counter = 2;
        while (!used.Add(candidate)) candidate = $"{baseName} ({counter++})";
        return candidate;
    }

    /// <summary>
    /// For example "\Inbox\Sub\" becomes "Inbox/Sub", and a blank path becomes "Root".
    /// </summary>
    private static string NormalizeFolderPath(string path) => Value(path, "Root").Trim('\\', '/').Replace('\\', '/');
    /// <summary>
    /// Maps a category, trimmed and compared in lowercase, to a folder container class; unknown or
    /// empty categories become mail folders.
    /// </summary>
    private static string ContainerClass(string category) => (category ?? string.Empty).Trim().ToLowerInvariant() switch { "contacts" => "IPF.Contact", "calendar" => "IPF.Appointment", "tasks" => "IPF.Task", "notes" => "IPF.StickyNote", "journal" => "IPF.Journal", _ => "IPF.Note" };
    /// <summary>
    /// Cc maps to 2 and Bcc to 3; anything else, including null, maps to 1.
    /// </summary>
    private static int RecipientType(string value) => string.Equals(value, "Cc", StringComparison.OrdinalIgnoreCase) ? 2 : string.Equals(value, "Bcc", StringComparison.OrdinalIgnoreCase) ? 3 : 1;
    /// <summary>
    /// Values of Local or Unspecified kind are converted with ToUniversalTime, which treats them as
    /// local time.
    /// </summary>
    private static DateTime ToUtc(DateTime? value, DateTime fallback) => value is null ? fallback : value.Value.Kind == DateTimeKind.Utc ? value.Value : value.Value.ToUniversalTime();
    /// <summary>
    /// Falls back to the given text when the path is blank or the file is absent; the file is read
    /// as UTF-8.
    /// </summary>
    private static string ReadText(string? path, string? fallback) => string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? fallback ?? string.Empty : File.ReadAllText(path, Encoding.UTF8);
    private static string? ReadOptionalText(string? path) => string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : File.ReadAllText(path, Encoding.UTF8);
    private static string Value(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    private static void AddAddress(ISet<string> values, string? address) { if (!string.IsNullOrWhiteSpace(address)) values.Add(address.Trim()); }
    /// <summary>
    /// The filter is trimmed before matching, but the value being searched is not.
    /// </summary>
    private static bool Contains(string? value, string filter) => (value ?? string.Empty).IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// Pulls email addresses out of free text and formats name and address pairs for display.
/// </summary>
public static class RecipientText
{
    /// <summary>
    /// The pattern is unanchored, so it finds an address embedded in text such as a display string
    /// with angle brackets.
    /// </summary>
    private static readonly Regex AddressPattern = new(@"[A-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Z0-9.-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase);

    /// <summary>
    /// Duplicates are removed case-insensitively, and the first-seen order is kept.
    /// </summary>
    public static IReadOnlyList<string> ExtractAddresses(string? value)
        => AddressPattern.Matches(value ?? string.Empty).Cast<Match>().Select(match => match.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Tries the address, then the display name, then the fallback, and returns an empty string
    /// when none holds a parsable address.
    /// </summary>
    public static string ResolveAddress(string? address, string? displayName, string? fallbackAddress = null)
    {
        var resolved = CleanAddress(address);
        if (string.IsNullOrWhiteSpace(resolved)) resolved = CleanAddress(displayName);
        if (string.IsNullOrWhiteSpace(resolved)) resolved = CleanAddress(fallbackAddress);
        return resolved;
    }

    /// <summary>
    /// Returns "name &lt;address&gt;" only when both are present and differ. Without an address it
    /// returns just the trimmed name; when the name equals the address it returns the address
    /// alone.
    /// </summary>
    public static string Format(string? displayName, string? address)
    {
        var name = (displayName ?? string.Empty).Trim();
        var resolved = CleanAddress(address);
        if (string.IsNullOrWhiteSpace(resolved)) return name;
        return !string.IsNullOrWhiteSpace(name) && !string.Equals(name, resolved, StringComparison.OrdinalIgnoreCase)
            ? $"{name} <{resolved}>"
            : resolved;
    }

    /// <summary>
    /// Takes the first regex match and normalises it through MailAddress parsing; a parse failure
    /// yields an empty string.
    /// </summary>
    private static string CleanAddress(string? value)
    {
        var match = AddressPattern.Match(value ?? string.Empty);
        if (!match.Success) return string.Empty;
        try { return new System.Net.Mail.MailAddress(match.Value).Address; }
        catch { return string.Empty; }
    }
}

/*
 * Indexes a PST or OST file on a background task by walking its folder tree with XstReader,
 * turning visible folders and messages into DTOs and handing them to caller-supplied batch
 * callbacks. Index checks that the file exists and that its detected format is supported, then
 * recurses from the root folders through TryAddVisibleFolder and AddVisibleFolder, which map each
 * message through MapMessage. MapMessage writes message bodies and attachments under the case
 * cache directory. A per-run ReaderState holds the pending batches, counters, pause gate and
 * throttled progress, and it must be flushed after the walk so the last partial batches reach the
 * callbacks. Unreadable folders, messages, attachments and property lists are counted as warnings
 * and skipped, while cancellation propagates out and becomes a cancelled result. Folder keys and
 * message ids are SHA-256 hashes of source and location data, so reading the same input again
 * yields the same ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;
using XstReader;
using XstReader.ElementProperties;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Reads PST/OST directly through XstReader without Outlook automation.
    /// </summary>
    public sealed class DirectPstReader : IMailStoreReader
    {
        /// <summary>
        /// Receives the format-detection record and the single error entry for a failed run; the
        /// constructor rejects null.
        /// </summary>
        private readonly IDiagnosticLogger _logger;

        public DirectPstReader(IDiagnosticLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Reports the reader as available without probing anything; only Bitness depends on the
        /// running process.
        /// </summary>
        public ReaderEnvironmentStatus DetectEnvironment() => new ReaderEnvironmentStatus
        {
            IsAvailable = true,
            Bitness = Environment.Is64BitProcess ? "x64" : "x86",
            Version = "XstReader.Api 1.0.6",
            Message = "Direct PST reader ready. Classic Outlook is not required."
        };

        /// <summary>
        /// Runs the synchronous Index on the thread pool. Because the token is also passed to
        /// Task.Run, a token that is already cancelled yields a cancelled task without Index ever
        /// running. The batch callbacks are invoked and waited on from that worker thread.
        /// </summary>
        public Task<IndexResult> IndexStoreAsync(
            IndexStoreRequest request,
            Func<IReadOnlyList<FolderDto>, Task> folderBatch,
            Func<IReadOnlyList<MessageDto>, Task> messageBatch,
            IProgress<IndexProgress> progress,
            ManualResetEventSlim pauseGate,
            CancellationToken cancellationToken)
        {
            return Task.Run(() => Index(
                request,
                folderBatch,
                messageBatch,
                progress,
                pauseGate,
                cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Drives one indexing run: validate, detect the format, walk the tree inside an open
        /// XstFile, flush the remaining batches, then report completion. Argument and missing-file
        /// errors are thrown before the try block, so they reach the caller unwrapped.
        /// </summary>
        private IndexResult Index(
            IndexStoreRequest request,
            Func<IReadOnlyList<FolderDto>, Task> folderBatch,
            Func<IReadOnlyList<MessageDto>, Task> messageBatch,
            IProgress<IndexProgress> progress,
            ManualResetEventSlim pauseGate,
            CancellationToken token)
        {
            if (request is null) throw new ArgumentNullException(nameof(request));
            if (!File.Exists(request.WorkingPstPath))
                throw new FileNotFoundException("The PST working copy was not found.", request.WorkingPstPath);

            // One state object per run carries the buffers and counters shared by every recursive
            // call below.
            var state = new ReaderState(request, folderBatch, messageBatch, progress, pauseGate);
            try
            {
                // Detection reads the file before XstFile opens it, so an unsupported file is
                // rejected without being parsed by the reader library.
                var format = PstFormatDetector.Detect(request.WorkingPstPath);
                _logger.Info(
                    "PST_FORMAT_DETECTED",
                    "Index",
                    string.Format(
                        "Format: {0}, Encryption: {1}, Version: {2}",
                        format.DisplayName,
                        format.EncryptionDisplayName,
                        format.VersionNumber),
                    caseId: request.CaseId);
                if (!format.IsSupported)
                {
                    // This exception is inside the try, so the general catch below logs it and
                    // rethrows it wrapped in an InvalidOperationException whose message includes
                    // this text.
                    throw new NotSupportedException(
                        "This file cannot be opened safely: " + format.DisplayName + ". " +
                        format.VersionDetails);
                }

                // Early fixed 2 percent step; the periodic Indexing reports start at 5 and the
                // final report is 100.
                progress?.Report(new IndexProgress
                {
                    Phase = "Opening",
                    Percent = 2,
                    Message = "Opening " + format.DisplayName + " (" +
                              format.EncryptionDisplayName + ")..."
                });

                // Every folder and message is fully read and mapped while the file is open; only
                // the already-built DTOs outlive the using block.
                using (var xst = new XstFile(request.WorkingPstPath))
                {
                    // Each top-level folder goes through TryAddVisibleFolder with no parent key,
                    // so one unreadable root subtree does not stop its siblings.
                    foreach (XstFolder folder in TryEnumerate(() => xst.RootFolder.Folders, state, "mailbox root"))
                        TryAddVisibleFolder(folder, null, state, token);
                }
                // Batches are only sent once they reach BatchSize, so without this final flush the
                // last partial folder and message batches would never reach the callbacks.
                state.Flush(token);

                progress?.Report(new IndexProgress
                {
                    Phase = "Completed",
                    Percent = 100,
                    FoldersProcessed = state.FolderCount,
                    ItemsProcessed = state.MessageCount,
                    AttachmentsProcessed = state.AttachmentCount,
                    Errors = state.ErrorCount,
                    Message = "PST indexed successfully with the direct reader."
                });

                return new IndexResult
                {
                    Success = true,
                    FolderCount = state.FolderCount,
                    MessageCount = state.MessageCount,
                    AttachmentCount = state.AttachmentCount,
                    ErrorCount = state.ErrorCount,
                    Message = "PST indexed successfully without Outlook."
                };
            }
            catch (OperationCanceledException)
            {
                // Pause waits, cancellation checks and flushes all surface cancellation as
                // OperationCanceledException, which becomes a result flagged Cancelled instead of
                // an exception. Batches flushed before that point have already been delivered.
                return new IndexResult { Cancelled = true, Message = "PST indexing was cancelled." };
            }
            catch (Exception ex)
            {
                // Every other failure is logged once with the case id and rethrown with the
                // original as the inner exception.
                _logger.Error("DIRECT_PST_READ_FAILED", "IndexStore", ex, caseId: request.CaseId);
                throw new InvalidOperationException(
                    "The direct PST reader could not open this file. The PST may be encrypted, damaged, or in an unsupported format. " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Processes one folder in a fixed order: skip checks, then its messages, then the folder
        /// DTO, then its child folders. The folder DTO is queued only after its messages, so its
        /// ItemCount is final, but a message batch can reach the callback before the folder batch
        /// that holds its FolderKey. A parent is always queued before its children.
        /// </summary>
        private static void AddVisibleFolder(
            XstFolder folder,
            string? parentKey,
            ReaderState state,
            CancellationToken token)
        {
            // Honour a pause first, then cancellation, so a cancel issued while paused also ends
            // the wait.
            state.WaitForResume(token);
            token.ThrowIfCancellationRequested();
            string name = Clean(folder.DisplayName, "(No name)");
            // System folders and their whole subtree are skipped: a folder below a "Finder" folder
            // is skipped by its path.
            if (IsSystemFolder(name, folder.Path))
                return;

            // The synthetic mailbox wrapper is not exported. Only its real child tree is.
            if (IsMailboxWrapper(name))
            {
                // Children of a wrapper inherit the wrapper's own parent key; at the top level
                // that is null, so the wrapper's children become root folders.
                foreach (XstFolder child in TryEnumerate(() => folder.Folders, state, folder.Path))
                    TryAddVisibleFolder(child, parentKey, state, token);
                return;
            }

            // A folder with a blank path falls back to its display name as the path.
            string path = Clean(folder.Path, name);
            // The key depends only on the source id and the path, so the same path in the same
            // source always yields the same key.
            string key = StableId(state.Request.SourceId, path);
            string category = CategoryFor(name);
            var dto = new FolderDto
            {
                SourceId = state.Request.SourceId,
                LocalKey = key,
                ParentLocalKey = parentKey,
                EntryId = key,
                Name = name,
                FolderPath = path,
                FolderType = category,
                ItemCount = 0
            };

            // The ordinal advances in the finally block for every enumerated message, including
            // failed ones, so a skipped message does not shift the ids of the messages after it.
            int messageOrdinal = 0;
            foreach (XstMessage msg in TryEnumerate(() => folder.Messages, state, path))
            {
                state.WaitForResume(token);
                token.ThrowIfCancellationRequested();
                try
                {
                    // ItemCount counts only messages that mapped without throwing.
                    state.AddMessage(MapMessage(msg, key, path, category, messageOrdinal, state), token);
                    dto.ItemCount++;
                }
                catch (Exception ex)
                {
                    // Same bookkeeping as ReaderState.Warn, but done inline with the folder path
                    // as the current folder.
                    state.ErrorCount++;
                    state.Progress?.Report(new IndexProgress
                    {
                        Phase = "Warning",
                        CurrentFolder = path,
                        Errors = state.ErrorCount,
                        Message = "Skipped an unreadable item: " + ex.Message
                    });
                }
                finally
                {
                    messageOrdinal++;
                }
            }
            state.AddFolder(dto, token);

            // Children are processed after this folder is queued, with this folder's key as their
            // parent.
            foreach (XstFolder child in TryEnumerate(() => folder.Folders, state, path))
                TryAddVisibleFolder(child, key, state, token);
        }

        /// <summary>
        /// Wraps AddVisibleFolder so a failure anywhere in a folder's subtree skips only that
        /// subtree. Cancellation is rethrown unchanged; any other exception becomes a warning
        /// recorded against the parent key, not the failed folder's path.
        /// </summary>
        private static void TryAddVisibleFolder(
            XstFolder folder,
            string? parentKey,
            ReaderState state,
            CancellationToken token)
        {
            try
            {
                AddVisibleFolder(folder, parentKey, state, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                state.Warn(parentKey, "Skipped an unreadable folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one MessageDto and writes its cache files as a side effect. Reading happens in
        /// order: id, decoded body, properties, item class, dates, recipients, body file, property
        /// JSON, then attachments, each of which may add warnings to the state.
        /// </summary>
        private static MessageDto MapMessage(
            XstMessage msg,
            string folderKey,
            string folderPath,
            string category,
            int messageOrdinal,
            ReaderState state)
        {
            // Null parts join as empty strings. Including the folder key and ordinal keeps two
            // messages with equal subject and date in the same folder distinct; the date uses the
            // round-trip "O" format so it does not depend on culture.
            string id = StableId(
                state.Request.SourceId,
                folderKey,
                messageOrdinal.ToString(CultureInfo.InvariantCulture),
                msg.Path,
                msg.InternetMessageId,
                msg.Subject,
                (msg.Date ?? msg.SubmittedTime)?.ToString("O"));
            string body = DecodeBody(msg) ?? string.Empty;
            // A body counts as HTML when its format enum's name contains "html" in any case.
            bool html = (msg.Body?.Format.ToString() ?? string.Empty)
                .IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;
            string text = html ? StripHtml(body) : body;
            // The message is kept; the warning only raises the error count and tells the user
            // which subject was affected.
            if (MailTextDecoder.LooksMojibaked(text))
            {
                state.Warn(
                    folderPath,
                    "Message text contains unresolved encoding markers: " +
                    Clean(msg.Subject, "(No subject)"));
            }
            // Each message id gets its own cache directory for its body and attachments.
            string cacheRoot = Path.Combine(
                state.Request.CaseRootPath,
                "Cache",
                "Messages",
                id);

            // Only non-binary properties are loaded; if reading them fails, lookups below see an
            // empty list and a warning is recorded.
            var properties = TrySnapshot(
                () => msg.Properties?.Items.NonBinary(),
                state,
                folderPath);
            // The message class is matched by canonical name, friendly name or property id.
            string itemClass = PropertyText(
                properties,
                "PidTagMessageClass",
                "Message Class",
                "0x001a");
            // A known item class overrides the folder-name category; for example, an
            // "IPM.Appointment" item in a folder named "Inbox" becomes Calendar, while an unknown
            // class keeps the folder's category.
            category = CategoryForItemClass(itemClass, category);

            DateTime? sentUtc = ResolveSentUtc(msg, properties);
            // Items in a Sent or Outbox folder get no received time; elsewhere the received time
            // may fall back to the sent time.
            DateTime? receivedUtc = IsSentFolder(folderPath)
                ? null
                : ResolveReceivedUtc(msg, properties, sentUtc);

            // Each recipient list is materialized once, so the display lines and the recipient
            // DTOs below pair the same items by the same index.
            var toRecipients = Snapshot(msg.Recipients?.To);
            var ccRecipients = Snapshot(msg.Recipients?.Cc);
            var bccRecipients = Snapshot(msg.Recipients?.Bcc);

            // The fallback line is the library's To text if present, otherwise the PidTagDisplayTo
            // property; it is used whole when there are no recipient objects, and it also supplies
            // addresses by position.
            string toLine = FormatRecipients(
                toRecipients,
                FirstText(msg.To, PropertyText(properties, "PidTagDisplayTo", "Display To", "0x0e04")));
            string ccLine = FormatRecipients(
                ccRecipients,
                FirstText(msg.Cc, PropertyText(properties, "PidTagDisplayCc", "Display Cc", "0x0e03")));
            string bccLine = FormatRecipients(
                bccRecipients,
                FirstText(msg.Bcc, PropertyText(properties, "PidTagDisplayBcc", "Display Bcc", "0x0e02")));

            // The directory is created even when the body is empty, because a body file is always
            // written.
            Directory.CreateDirectory(cacheRoot);
            string? textPath = null, htmlPath = null;
            // Exactly one body file is written: body.html for HTML bodies, body.txt otherwise; the
            // other path stays null.
            if (html)
            {
                htmlPath = Path.Combine(cacheRoot, "body.html");
                File.WriteAllText(htmlPath, body, Encoding.UTF8);
            }
            else
            {
                textPath = Path.Combine(cacheRoot, "body.txt");
                File.WriteAllText(textPath, body, Encoding.UTF8);
            }

            // The property JSON receives the category after the item-class override and the plain
            // text rather than the raw HTML.
            string propertiesJson = PstItemPropertyExtractor.ExtractPropertiesJson(
                msg,
                category,
                itemClass,
                text);

            // SizeBytes starts as the UTF-8 byte count of the decoded body; attachment sizes are
            // added below.
            var dto = new MessageDto
            {
                SourceId = state.Request.SourceId,
                FolderKey = folderKey,
                FolderPath = folderPath,
                EntryId = id,
                ItemClass = Clean(itemClass, ItemClassFor(category)),
                Category = category,
                Subject = Clean(msg.Subject, "(No subject)"),
                FromName = Clean(msg.From, ""),
                FromAddress = Clean(msg.Recipients?.Sender?.Address, ""),
                ToLine = Clean(toLine, Clean(msg.To, "")),
                CcLine = Clean(ccLine, Clean(msg.Cc, "")),
                BccLine = Clean(bccLine, Clean(msg.Bcc, "")),
                SentUtc = sentUtc,
                ReceivedUtc = receivedUtc,
                BodyText = text,
                BodyTextPath = textPath,
                BodyHtmlPath = htmlPath,
                Headers = BuildHeaders(msg, folderPath, sentUtc, receivedUtc),
                PreservedHash = PreservedMessageContent.ExtractHash(msg),
                MimeContent = PreservedMessageContent.ExtractMimeText(msg),
                RtfContent = PreservedMessageContent.ExtractRtfText(msg),
                ItemPropertiesJson = propertiesJson,
                InternetMessageId = Clean(msg.InternetMessageId, ""),
                ConversationTopic = Clean(msg.Subject, ""),
                Importance = Convert.ToInt32(msg.Importance ?? MessageImportance.Normal),
                Sensitivity = Convert.ToInt32(msg.Sensitivity ?? MessageSensitivity.Normal),
                IsRead = msg.IsRead,
                SizeBytes = Encoding.UTF8.GetByteCount(body)
            };
            // Recipient DTOs use the final cleaned lines as their positional address fallback.
            AddRecipients(dto.Recipients, "To", toRecipients, dto.ToLine);
            AddRecipients(dto.Recipients, "Cc", ccRecipients, dto.CcLine);
            AddRecipients(dto.Recipients, "Bcc", bccRecipients, dto.BccLine);

            // The attachment list is snapshotted up front, so a failure while listing yields no
            // attachments and one warning; a failure on one attachment skips only that one.
            foreach (XstAttachment attachment in TrySnapshot(
                () => msg.Attachments,
                state,
                folderPath))
            {
                try
                {
                    AttachmentDto saved = SaveAttachment(attachment, cacheRoot);
                    // A null result means a non-file attachment that has no embedded message to
                    // export.
                    if (saved is null)
                    {
                        state.Warn(
                            folderPath,
                            "Skipped an unsupported non-file attachment.");
                        continue;
                    }
                    dto.Attachments.Add(saved);
                    dto.SizeBytes += saved.SizeBytes;
                    // Only attachments that were saved are counted and added to the message size.
                    state.AttachmentCount++;
                }
                catch (Exception ex)
                {
                    state.Warn(
                        folderPath,
                        "Skipped an unreadable attachment: " + ex.Message);
                }
            }
            return dto;
        }

        /// <summary>
        /// Writes one attachment into the message's attachments folder and describes the saved
        /// copy. File attachments are saved under a name that does not collide; other attachments
        /// are rendered as a text file, or give null when no embedded message exists.
        /// </summary>
        private static AttachmentDto? SaveAttachment(XstAttachment attachment, string cacheRoot)
        {
            string name = ResolveAttachmentName(attachment);
            string dir = Path.Combine(cacheRoot, "attachments");
            Directory.CreateDirectory(dir);

            if (!attachment.IsFile)
                return SaveEmbeddedMessageAttachment(attachment, dir, name);

            string target = UniquePath(dir, name);
            attachment.SaveToFile(target, DateTime.Now);
            // If nothing was written the size is 0, and HashFile below returns an empty string.
            long size = File.Exists(target) ? new FileInfo(target).Length : 0;
            return new AttachmentDto
            {
                FileName = name,
                Extension = Path.GetExtension(name),
                SizeBytes = size,
                CachePath = target,
                Sha256 = HashFile(target),
                ContentId = Clean(attachment.ContentId, ""),
                IsInline = attachment.IsInlineAttachment || attachment.WasRenderedInline || !string.IsNullOrWhiteSpace(attachment.ContentId),
                IsRisky = FileNamePolicy.IsRiskyExtension(name)
            };
        }

        /// <summary>
        /// Renders an embedded message as a plain-text file with a short header block and the
        /// decoded body. The name always ends in .txt: "Report.msg" becomes "Report.txt", and
        /// "Report" also becomes "Report.txt".
        /// </summary>
        private static AttachmentDto? SaveEmbeddedMessageAttachment(XstAttachment attachment, string directory, string name)
        {
            var embedded = attachment.AttachedEmailMessage ?? attachment.Message;
            if (embedded is null) return null;
            if (string.IsNullOrWhiteSpace(Path.GetExtension(name))) name += ".txt";
            else name = Path.GetFileNameWithoutExtension(name) + ".txt";
            string target = UniquePath(directory, SafeName(name));
            var text = new StringBuilder();
            text.AppendLine("Subject: " + Clean(embedded.Subject, ""));
            text.AppendLine("From: " + Clean(embedded.From, ""));
            text.AppendLine("To: " + Clean(embedded.To, ""));
            text.AppendLine("Cc: " + Clean(embedded.Cc, ""));
            // The date prefers the submit time over the receive time and is written as stored,
            // without UTC conversion.
            text.AppendLine("Date: " + ((embedded.SubmittedTime ?? embedded.ReceivedTime)?.ToString("O") ?? ""));
            text.AppendLine();
            text.Append(DecodeBody(embedded) ?? string.Empty);
            File.WriteAllText(target, text.ToString(), Encoding.UTF8);
            return new AttachmentDto
            {
                FileName = Path.GetFileName(target),
                Extension = ".txt",
                SizeBytes = new FileInfo(target).Length,
                CachePath = target,
                Sha256 = HashFile(target),
                IsInline = false,
                IsRisky = false
            };
        }

        /// <summary>
        /// Candidates are tried in order (display name, description, long file name, file name,
        /// file name for saving), each repaired, blanks dropped and made filesystem-safe. The first
        /// one that does not look generated wins; otherwise the first candidate; otherwise
        /// "attachment.bin".
        /// </summary>
        private static string ResolveAttachmentName(XstAttachment attachment)
        {
            var candidates = new[]
            {
                attachment.DisplayName,
                attachment.Description,
                attachment.LongFileName,
                attachment.FileName,
                attachment.FileNameForSaving
            }
            .Select(MailTextDecoder.RepairIfSafe)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(SafeName)
            .ToList();

            // Prefer a real filename over an opaque generated identifier.
            return candidates.FirstOrDefault(value => !LooksGeneratedAttachmentName(value)) ??
                   candidates.FirstOrDefault() ??
                   "attachment.bin";
        }

        /// <summary>
        /// Treats a name as generated when its stem is 24 to 64 hex digits, or 1 to 6 hex digits
        /// followed by a tilde and a number. For example, "a1b2c3~2.dat" matches, while
        /// "invoice.pdf" does not.
        /// </summary>
        private static bool LooksGeneratedAttachmentName(string value)
        {
            string stem = Path.GetFileNameWithoutExtension(value ?? string.Empty);
            return Regex.IsMatch(
                       stem,
                       "^[0-9a-f]{24,64}$",
                       RegexOptions.IgnoreCase) ||
                   Regex.IsMatch(
                       stem,
                       "^[0-9a-f]{1,6}~[0-9]+$",
                       RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns the library's text when there are no raw body bytes. Otherwise it passes the
        /// bytes to MailTextDecoder with candidate encodings in priority order: the charset
        /// declared in the HTML first, then the message's own encoding, along with the library's
        /// text.
        /// </summary>
        private static string? DecodeBody(XstMessage msg)
        {
            var body = msg.Body;
            if (body?.Bytes is null || body.Bytes.Length == 0) return body?.Text;
            var encodings = new List<Encoding>();
            string? htmlCharset = MailTextDecoder.FindHtmlCharset(body.Bytes, body.Text);
            if (!string.IsNullOrWhiteSpace(htmlCharset))
            {
                // A charset name the runtime does not recognise is dropped, leaving only the
                // message encoding as a candidate.
                try { encodings.Add(Encoding.GetEncoding(htmlCharset)); } catch { }
            }
            if (msg.Encoding is not null) encodings.Add(msg.Encoding);
            return MailTextDecoder.Decode(body.Bytes, encodings, body.Text);
        }

        /// <summary>
        /// Builds a readable header block from the message fields; the Date line uses the resolved
        /// received time and falls back to the sent time.
        /// </summary>
        private static string BuildHeaders(
            XstMessage msg,
            string folderPath,
            DateTime? sentUtc,
            DateTime? receivedUtc)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Folder: " + folderPath);
            sb.AppendLine("Internet-Message-ID: " + Clean(msg.InternetMessageId, ""));
            sb.AppendLine("From: " + Clean(msg.From, ""));
            sb.AppendLine("To: " + Clean(msg.To, ""));
            sb.AppendLine("Cc: " + Clean(msg.Cc, ""));
            sb.AppendLine("Bcc: " + Clean(msg.Bcc, ""));
            sb.AppendLine("Subject: " + Clean(msg.Subject, ""));
            sb.AppendLine("Date: " + ((receivedUtc ?? sentUtc)?.ToString("O") ?? ""));
            sb.AppendLine("Importance: " + (msg.Importance?.ToString() ?? ""));
            sb.AppendLine("Priority: " + (msg.Priority?.ToString() ?? ""));
            sb.AppendLine("Sensitivity: " + (msg.Sensitivity?.ToString() ?? ""));
            sb.AppendLine("Body-Format: " + (msg.Body?.Format.ToString() ?? ""));
            return sb.ToString();
        }

        /// <summary>
        /// Copies the sequence into a list so it is enumerated once and can be indexed; null
        /// becomes an empty array.
        /// </summary>
        private static IReadOnlyList<T> Snapshot<T>(IEnumerable<T>? source) =>
            source is null ? Array.Empty<T>() : source.ToList();

        /// <summary>
        /// Reads the whole sequence at once, so an error during creation or enumeration is caught
        /// here. Any failure discards the items read so far, returns empty and records one warning.
        /// </summary>
        private static IReadOnlyList<T> TrySnapshot<T>(
            Func<IEnumerable<T>?> source,
            ReaderState state,
            string location)
        {
            try
            {
                return Snapshot(source());
            }
            catch (Exception ex)
            {
                state.Warn(location, "Skipped unreadable PST content: " + ex.Message);
                return Array.Empty<T>();
            }
        }

        /// <summary>
        /// Yields items lazily, so source() is not called until enumeration starts. A failure while
        /// obtaining the enumerator yields nothing; a failure in MoveNext stops the sequence but
        /// keeps the items already yielded. Each case records one warning. Exceptions thrown by the
        /// caller's loop body pass through, because the yield sits outside the try.
        /// </summary>
        private static IEnumerable<T> TryEnumerate<T>(
            Func<IEnumerable<T>?> source,
            ReaderState state,
            string location)
        {
            IEnumerator<T> iterator;
            try
            {
                iterator = (source() ?? Enumerable.Empty<T>()).GetEnumerator();
            }
            catch (Exception ex)
            {
                state.Warn(
                    location,
                    "Skipped unreadable PST content: " + ex.Message);
                yield break;
            }

            using (iterator)
            {
                while (true)
                {
                    T value;
                    try
                    {
                        if (!iterator.MoveNext()) break;
                        value = iterator.Current;
                    }
                    catch (Exception ex)
                    {
                        state.Warn(
                            location,
                            "Stopped unreadable PST content: " + ex.Message);
                        break;
                    }
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Both Local and Unspecified values go through ToUniversalTime, which treats Unspecified
        /// as local time.
        /// </summary>
        private static DateTime? ToUtc(DateTime? value)
        {
            if (value is null) return null;
            return value.Value.Kind == DateTimeKind.Utc ? value : value.Value.ToUniversalTime();
        }

        /// <summary>
        /// Whitespace-only counts as missing; a real value is returned trimmed.
        /// </summary>
        private static string Clean(string? value, string fallback = "")
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Runs three passes and then decodes entities. First it drops script and style blocks with
        /// their content, then it turns line breaks and closing block tags into newlines, then it
        /// removes every other tag. For example, "&lt;p&gt;A&amp;amp;B&lt;/p&gt;&lt;br&gt;C"
        /// becomes "A&amp;B", two newlines, then "C".
        /// </summary>
        private static string StripHtml(string? html) =>
            System.Net.WebUtility.HtmlDecode(
                Regex.Replace(Regex.Replace(Regex.Replace(html ?? string.Empty,
                    "<(script|style)\\b[^>]*>.*?</\\1>", string.Empty,
                    RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    "<br\\s*/?>|</(p|div|li|tr|h[1-6])>", Environment.NewLine,
                    RegexOptions.IgnoreCase), "<[^>]+>", string.Empty));

        /// <summary>
        /// The first substring match wins in this order, so "Calendar Tasks" is Calendar and
        /// "Notes" matches "note"; anything else is Email.
        /// </summary>
        private static string CategoryFor(string name)
        {
            string n = (name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("calendar")) return "Calendar";
            if (n.Contains("contact")) return "Contacts";
            if (n.Contains("task")) return "Tasks";
            if (n.Contains("note")) return "Notes";
            if (n.Contains("journal")) return "Journal";
            return "Email";
        }

        /// <summary>
        /// Prefix checks in the order shown; "IPM.StickyNote" does not start with "IPM.Note", so it
        /// cannot be taken for Email. An unmatched class returns the fallback, or Email if the
        /// fallback is blank.
        /// </summary>
        private static string CategoryForItemClass(string itemClass, string fallback)
        {
            string value = (itemClass ?? string.Empty).Trim();
            if (value.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase))
                return "Contacts";
            if (value.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("IPM.Schedule", StringComparison.OrdinalIgnoreCase))
                return "Calendar";
            if (value.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                return "Tasks";
            if (value.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase))
                return "Notes";
            if (value.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase))
                return "Journal";
            if (value.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                return "Email";
            return string.IsNullOrWhiteSpace(fallback) ? "Email" : fallback;
        }

        /// <summary>
        /// Provides the default class used when a message has no class property.
        /// </summary>
        private static string ItemClassFor(string category)
        {
            return category switch
            {
                "Calendar" => "IPM.Appointment",
                "Contacts" => "IPM.Contact",
                "Tasks" => "IPM.Task",
                "Notes" => "IPM.StickyNote",
                "Journal" => "IPM.Activity",
                _ => "IPM.Note"
            };
        }

        /// <summary>
        /// Matches, case-insensitively, the wrapper names a PST uses above the user's real folders,
        /// plus any name starting with "mailbox - ".
        /// </summary>
        private static bool IsMailboxWrapper(string? name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            return n == "root" || n == "top of personal folders" || n == "top of outlook data file" || n.StartsWith("mailbox - ");
        }

        /// <summary>
        /// Matches by exact name, or when any backslash-separated path segment is "Finder".
        /// </summary>
        private static bool IsSystemFolder(string? name, string? path)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            return n == "search root" || n == "finder" || n == "recoverable items" ||
                   (path ?? "").Split('\\').Any(segment => segment.Trim().Equals("Finder", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With no recipient objects, the fallback line is returned unchanged, possibly null.
        /// Otherwise each recipient is paired with the address at the same position in the fallback
        /// line, formatted, and the non-blank results are joined with "; ".
        /// </summary>
        private static string FormatRecipients(
            IEnumerable<XstRecipient>? recipients,
            string? fallbackLine)
        {
            var items = (recipients ?? Enumerable.Empty<XstRecipient>()).ToList();
            if (items.Count == 0)
                return fallbackLine;
            IReadOnlyList<string> fallbackAddresses =
                RecipientText.ExtractAddresses(fallbackLine);
            return string.Join(
                "; ",
                items.Select((recipient, index) =>
                {
                    string? fallbackAddress =
                        index < fallbackAddresses.Count
                            ? fallbackAddresses[index]
                            : null;
                    return RecipientText.Format(
                        recipient.DisplayName,
                        ResolveRecipientAddress(recipient, fallbackAddress));
                })
                .Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Takes the first available value: client submit time, original submit time, the library's
        /// submit time, then the Date header from the transport headers.
        /// </summary>
        private static DateTime? ResolveSentUtc(
            XstMessage msg,
            IReadOnlyList<XstProperty> properties)
        {
            return PropertyDate(properties, "PidTagClientSubmitTime", "0x0039") ??
                   PropertyDate(properties, "PidTagOriginalSubmitTime") ??
                   ToUtc(msg.SubmittedTime) ??
                   TransportHeaderDate(properties);
        }

        /// <summary>
        /// The delivery time comes from the delivery properties or the library's received time. It
        /// is discarded when it is more than 7 days after the sent time and also within 5 minutes
        /// of the creation or last-modified time. Example: sent on day 0, delivered on day 10,
        /// created 2 minutes after delivery, so the header Date and then the sent time are used
        /// instead.
        /// </summary>
        private static DateTime? ResolveReceivedUtc(
            XstMessage msg,
            IReadOnlyList<XstProperty> properties,
            DateTime? sentUtc)
        {
            DateTime? delivered =
                PropertyDate(properties, "PidTagMessageDeliveryTime", "0x0E06") ??
                PropertyDate(properties, "PidTagOriginalDeliveryTime") ??
                ToUtc(msg.ReceivedTime);
            DateTime? created =
                PropertyDate(properties, "PidTagCreationTime", "0x3007");
            DateTime? lastModified =
                PropertyDate(properties, "PidTagLastModificationTime", "0x3008") ??
                ToUtc(msg.LastModificationTime);

            if (delivered.HasValue && sentUtc.HasValue &&
                delivered.Value > sentUtc.Value.AddDays(7) &&
                (SameInstant(delivered, created) || SameInstant(delivered, lastModified)))
            {
                delivered = null;
            }

            return delivered ??
                   TransportHeaderDate(properties) ??
                   (sentUtc.HasValue ? sentUtc : null);
        }

        /// <summary>
        /// True only when both values exist and differ by less than five minutes in either
        /// direction.
        /// </summary>
        private static bool SameInstant(DateTime? first, DateTime? second)
        {
            return first.HasValue && second.HasValue &&
                   Math.Abs((first.Value - second.Value).TotalMinutes) < 5;
        }

        /// <summary>
        /// Returns the first property whose canonical name, name or id matches, case-insensitively,
        /// and that holds a date or parses as one. A matching property that does not parse is
        /// skipped and the search continues. Parsed strings without an offset are assumed to be
        /// UTC.
        /// </summary>
        private static DateTime? PropertyDate(
            IReadOnlyList<XstProperty> properties,
            params string[] names)
        {
            foreach (var property in properties ?? Array.Empty<XstProperty>())
            {
                if (!names.Any(name =>
                        string.Equals(property.CanonicalName, name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(property.Id, name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                switch (property.Value)
                {
                    case DateTime value:
                        return ToUtc(value);
                    case DateTimeOffset value:
                        return value.UtcDateTime;
                }

                string? source = Convert.ToString(property.Value, CultureInfo.InvariantCulture);
                if (DateTimeOffset.TryParse(
                        source,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal,
                        out DateTimeOffset parsed))
                {
                    return parsed.UtcDateTime;
                }
            }
            return null;
        }

        /// <summary>
        /// Last-resort reader for the actual SMTP Date header. Never host arrival.
        /// </summary>
        private static DateTime? TransportHeaderDate(
            IReadOnlyList<XstProperty> properties)
        {
            // The transport header block is found by canonical name, name or property id.
            XstProperty? property = (properties ?? Array.Empty<XstProperty>()).FirstOrDefault(property =>
                string.Equals(property.CanonicalName, "PidTagTransportMessageHeaders", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(property.Name, "PidTagTransportMessageHeaders", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(property.Id, "0x007D", StringComparison.OrdinalIgnoreCase));
            string? textValue = Convert.ToString(
                property?.Value,
                CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(textValue))
                return null;
            // Unfolds continuation lines, a line break followed by a space or tab, so a Date
            // header wrapped over two lines is matched whole.
            string text = Regex.Replace(
                textValue,
                @"\r?\n[\t ]+",
                " ");

            // Multiline and case-insensitive, so the first line starting with "Date:" anywhere in
            // the block is used.
            var match = Regex.Match(
                text,
                @"(?im)^Date\s*:\s*(.+)$");
            if (!match.Success)
                return null;

            // No AssumeUniversal here, so a Date value without an offset is read as local time
            // before conversion.
            return DateTimeOffset.TryParse(
                    match.Groups[1].Value.Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out DateTimeOffset parsed)
                ? parsed.UtcDateTime
                : null;
        }

        /// <summary>
        /// Only the last path segment is tested, on whole words: "Sent Items" and "Outbox" match,
        /// "Unsent" does not.
        /// </summary>
        private static bool IsSentFolder(string? folderPath)
        {
            string leaf = (folderPath ?? string.Empty)
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault() ?? string.Empty;
            return Regex.IsMatch(leaf, @"\b(sent|outbox)\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns the first non-blank value, or null when every value is blank.
        /// </summary>
        private static string FirstText(params string?[] values) =>
            values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

        /// <summary>
        /// Matches canonical name, friendly name or id, and returns the value or else its display
        /// value, trimmed. A missing property yields null.
        /// </summary>
        private static string PropertyText(
            IEnumerable<XstProperty> properties,
            params string[] names)
        {
            var property = (properties ?? Enumerable.Empty<XstProperty>())
                .FirstOrDefault(item => names.Any(name =>
                    string.Equals(item.CanonicalName, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.FriendlyName, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.Id, name, StringComparison.OrdinalIgnoreCase)));
            return Convert.ToString(property?.Value ?? property?.DisplayValue)?.Trim();
        }

        /// <summary>
        /// Adds one RecipientDto per recipient object of this type, taking addresses by position
        /// from the fallback line and skipping entries with neither a name nor an address. When
        /// there are no recipient objects, it splits the fallback line instead.
        /// </summary>
        private static void AddRecipients(
            ICollection<RecipientDto> target,
            string type,
            IEnumerable<XstRecipient>? recipients,
            string? fallbackLine)
        {
            var items = (recipients ?? Enumerable.Empty<XstRecipient>()).ToList();
            IReadOnlyList<string> fallbackAddresses =
                RecipientText.ExtractAddresses(fallbackLine);
            if (items.Count > 0)
            {
                for (int index = 0; index < items.Count; index++)
                {
                    XstRecipient recipient = items[index];
                    string? fallbackAddress =
                        index < fallbackAddresses.Count
                            ? fallbackAddresses[index]
                            : null;
                    string address =
                        ResolveRecipientAddress(recipient, fallbackAddress);
                    // The display name falls back to the address when blank.
                    string name = Clean(recipient.DisplayName, address);
                    if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(address))
                        continue;
                    target.Add(new RecipientDto
                    {
                        RecipientType = type,
                        DisplayName = name,
                        EmailAddress = address
                    });
                }
                // Recipient objects take priority; the fallback line is not split as well, so
                // entries are not added twice.
                return;
            }

            // The fallback line is split on semicolons only, so a display name like "Smith, John"
            // stays one entry.
            foreach (string value in (fallbackLine ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each split entry keeps its full text as the display name; the address is derived
                // from that text alone.
                string display = value.Trim();
                target.Add(new RecipientDto
                {
                    RecipientType = type,
                    DisplayName = display,
                    EmailAddress = RecipientText.ResolveAddress(
                        null,
                        display)
                });
            }
        }

        /// <summary>
        /// Tries the recipient's address, then its SMTP address property, then its email address
        /// property; RecipientText makes the final choice with the display name and the positional
        /// fallback.
        /// </summary>
        private static string ResolveRecipientAddress(
            XstRecipient recipient,
            string? fallback)
        {
            string explicitAddress = Clean(
                recipient?.Address,
                string.Empty);

            // Strict LIST recipients commonly expose SMTP only through PR_SMTP_ADDRESS.
            if (string.IsNullOrWhiteSpace(explicitAddress))
            {
                explicitAddress = RecipientProperty(
                    recipient,
                    PropertyCanonicalName.PidTagSmtpAddress);
            }
            if (string.IsNullOrWhiteSpace(explicitAddress))
            {
                explicitAddress = RecipientProperty(
                    recipient,
                    PropertyCanonicalName.PidTagEmailAddress);
            }

            return RecipientText.ResolveAddress(
                explicitAddress,
                recipient?.DisplayName,
                fallback);
        }

        /// <summary>
        /// Any exception while reading the property gives an empty string, so one bad recipient
        /// does not fail the whole message.
        /// </summary>
        private static string RecipientProperty(
            XstRecipient recipient,
            PropertyCanonicalName property)
        {
            try
            {
                return Convert.ToString(recipient?.Properties?.Get(property)?.Value);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces each character the platform reports as invalid in file names with '_'; a null
        /// or blank result becomes "attachment.bin".
        /// </summary>
        private static string SafeName(string? value)
        {
            string name = value ?? "attachment.bin";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "attachment.bin" : name;
        }

        /// <summary>
        /// Appends " (n)" before the extension until the name is free: if "report.pdf" exists, it
        /// tries "report (1).pdf", then "report (2).pdf".
        /// </summary>
        private static string UniquePath(string dir, string name)
        {
            string target = Path.Combine(dir, name);
            int i = 1;
            while (File.Exists(target))
            {
                target = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i +
                                           ")" + Path.GetExtension(name));
                i++;
            }
            return target;
        }

        /// <summary>
        /// Joins the values with newlines, with null as empty, and returns the SHA-256 of the UTF-8
        /// text as 64 lowercase hex characters.
        /// </summary>
        private static string StableId(params string?[] values)
        {
            using var sha = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\n", values ?? Array.Empty<string?>()));
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// A missing file hashes to an empty string instead of throwing.
        /// </summary>
        private static string HashFile(string path)
        {
            if (!File.Exists(path)) return string.Empty;
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Per-run state shared by the recursive walk: buffers folder and message DTOs until
        /// BatchSize is reached, keeps the counters and forwards warnings and throttled progress.
        /// It is used from one worker thread only.
        /// </summary>
        private sealed class ReaderState
        {
            private readonly Func<IReadOnlyList<FolderDto>, Task> _folderBatch;
            private readonly Func<IReadOnlyList<MessageDto>, Task> _messageBatch;
            /// <summary>
            /// May be null, in which case pausing is disabled; while the gate is reset, Wait blocks
            /// the walk.
            /// </summary>
            private readonly ManualResetEventSlim? _pauseGate;
            private readonly List<FolderDto> _folders = new();
            private readonly List<MessageDto> _messages = new();
            /// <summary>
            /// Starts at construction, so indexing reports are suppressed for the first 100 ms of a
            /// run.
            /// </summary>
            private readonly Stopwatch _progressClock = Stopwatch.StartNew();

            public ReaderState(
                IndexStoreRequest request,
                Func<IReadOnlyList<FolderDto>, Task> folders,
                Func<IReadOnlyList<MessageDto>, Task> messages,
                IProgress<IndexProgress> progress,
                ManualResetEventSlim pauseGate)
            {
                Request = request;
                _folderBatch = folders;
                _messageBatch = messages;
                Progress = progress;
                _pauseGate = pauseGate;
            }

            public IndexStoreRequest Request { get; }
            public IProgress<IndexProgress> Progress { get; }
            public int FolderCount { get; private set; }
            public int MessageCount { get; private set; }
            /// <summary>
            /// Attachment and error counts are updated directly by the mapping code as well as
            /// through Warn.
            /// </summary>
            public int AttachmentCount { get; set; }
            public int ErrorCount { get; set; }
            /// <summary>
            /// Returns immediately when the gate is set; throws OperationCanceledException if the
            /// token is cancelled while waiting.
            /// </summary>
            public void WaitForResume(CancellationToken token) => _pauseGate?.Wait(token);

            /// <summary>
            /// A BatchSize of zero or less is treated as 1, so every folder is flushed as soon as
            /// it is added.
            /// </summary>
            public void AddFolder(FolderDto value, CancellationToken token)
            {
                _folders.Add(value);
                FolderCount++;
                if (_folders.Count >= Math.Max(1, Request.BatchSize)) FlushFolders(token);
                Report(value.FolderPath, null);
            }

            /// <summary>
            /// Flushes at BatchSize like AddFolder and reports the message subject as the current
            /// item.
            /// </summary>
            public void AddMessage(MessageDto value, CancellationToken token)
            {
                _messages.Add(value);
                MessageCount++;
                if (_messages.Count >= Math.Max(1, Request.BatchSize)) FlushMessages(token);
                Report(value.FolderPath, value.Subject);
            }

            /// <summary>
            /// Cancellation is checked even when both buffers are empty, so a cancel at the end
            /// still yields a cancelled run.
            /// </summary>
            public void Flush(CancellationToken token)
            {
                FlushFolders(token);
                FlushMessages(token);
            }

            /// <summary>
            /// Every warning raises ErrorCount and is reported at once, without throttling.
            /// </summary>
            public void Warn(string? folder, string message)
            {
                ErrorCount++;
                Progress?.Report(new IndexProgress
                {
                    Phase = "Warning",
                    CurrentFolder = folder,
                    Errors = ErrorCount,
                    Message = message
                });
            }

            /// <summary>
            /// The callback receives an array copy, so clearing the buffer does not change the
            /// delivered batch. It is waited on synchronously, and the buffer is cleared only after
            /// it succeeds.
            /// </summary>
            private void FlushFolders(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (_folders.Count == 0) return;
                _folderBatch(_folders.ToArray()).GetAwaiter().GetResult();
                _folders.Clear();
            }

            private void FlushMessages(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (_messages.Count == 0) return;
                _messageBatch(_messages.ToArray()).GetAwaiter().GetResult();
                _messages.Clear();
            }

            /// <summary>
            /// At most one report per 100 ms. Percent is 5 plus folders plus messages/20, capped at
            /// 95: 10 folders and 400 messages give 5 + 10 + 20 = 35, so only the final report
            /// reaches 100.
            /// </summary>
            private void Report(string? folder, string? item)
            {
                if (_progressClock.ElapsedMilliseconds < 100) return;
                _progressClock.Restart();
                Progress?.Report(new IndexProgress
                {
                    Phase = "Indexing",
                    CurrentFolder = folder,
                    CurrentItem = item,
                    FoldersProcessed = FolderCount,
                    ItemsProcessed = MessageCount,
                    AttachmentsProcessed = AttachmentCount,
                    Errors = ErrorCount,
                    Percent = Math.Min(95, 5 + FolderCount + (MessageCount / 20)),
                    Message = "Reading PST folders and messages..."
                });
            }
        }
    }
}

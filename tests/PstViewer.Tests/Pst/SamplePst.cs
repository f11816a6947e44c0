/*
 * Builds small PST files for the tests with the writer's export session, then indexes them with
 * the worker or reads them back. Create fixes one four-message layout from Message, File and
 * Write, and Write adds each (folder, message) pair in argument order before completing the
 * session. Encode rewrites a finished file's data blocks in an in-memory copy, using the reader's
 * own crypt members fetched by reflection. ReadBack walks any such file into (folder, subject)
 * pairs so that plain and encoded copies can be compared, and Index collects the worker's folder
 * and message batches into lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PstBuilder.Messaging;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Infrastructure.Pst;
using XstReader;

namespace PstViewer.Tests.Pst
{
    /// <summary>PSTs made by the writer (stubs/PstBuilder.Messaging), and helpers to index and read them back.</summary>
    internal static class SamplePst
    {
        /// <summary>
        /// Folder paths reported by the worker start with this root name and are joined with
        /// backslashes, as the indexing tests assert.
        /// </summary>
        public const string Top = "Top of Personal Folders";
        /// <summary>
        /// Declared with DateTimeKind.Utc so the tests can check that the sent time keeps its Kind
        /// after indexing.
        /// </summary>
        public static readonly DateTime QuarterlySent = new DateTime(2021, 3, 4, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Eight characters, so the indexed attachment must be 8 bytes long and its SHA-256 can be
        /// recomputed from this string.
        /// </summary>
        public const string ReportCsv = "a,b\n1,2\n";

        /// <summary>
        /// Inbox: "Quarterly report" (2021, text body, report.csv, To Bob, Cc Carol) and "Team lunch" (2022, HTML body);
        /// Inbox/Projects: "Project kickoff" (2022); Sent Items: "Re: Quarterly report" (2021).
        /// </summary>
        public static string Create(string folder)
        {
            // Only this message gets an attachment, which makes the expected attachment count for
            // the sample file 1.
            var quarterly = Message("Quarterly report", "Alice", "alice@example.com", QuarterlySent, "Numbers attached.");
            // FromFile is given the path of a file written just before into the test folder, plus
            // the name to store it under.
            quarterly.Attachments.Add(AttachmentItem.FromFile(File(folder, "report.csv", ReportCsv), "report.csv"));
            // Folders are named with "/" here. The "Inbox/Projects" entry gives Inbox a child
            // folder, and the worker reports it as a backslash path under Top.
            return Write(Path.Combine(folder, "sample.pst"),
                ("Inbox", quarterly),
                ("Inbox", Message("Team lunch", "Bob", "bob@example.com", new DateTime(2022, 6, 1, 9, 0, 0, DateTimeKind.Utc), "",
                    "<html><body><p>Pizza <b>at noon</b></p></body></html>")),
                ("Inbox/Projects", Message("Project kickoff", "Carol", "carol@example.com", new DateTime(2022, 9, 9, 8, 0, 0, DateTimeKind.Utc), "Kickoff Monday.")),
                ("Sent Items", Message("Re: Quarterly report", "Alice", "alice@example.com", new DateTime(2021, 3, 5, 8, 0, 0, DateTimeKind.Utc), "Thanks.")));
        }

        /// <summary>
        /// Every message gets the same two recipients and the same DisplayTo, whoever the sender
        /// is. Delivery and last-modified times are the sent time plus five minutes, so a message
        /// sent at 10:00 is received at 10:05.
        /// </summary>
        public static MessageItem Message(string subject, string from, string address, DateTime sent, string body, string html = null)
        {
            var message = new MessageItem
            {
                Subject = subject, SenderName = from, SenderEmail = address, Body = body, BodyHtml = html, Flags = 1,
                SubmitTimeUtc = sent, DeliveryTimeUtc = sent.AddMinutes(5), CreationTimeUtc = sent, LastModificationTimeUtc = sent.AddMinutes(5),
                DisplayTo = "Bob <bob@example.com>"
            };
            // Recipient type 1 comes back from the worker as "To" and type 2 as "Cc", in the order
            // they were added.
            message.Recipients.Add(new RecipientItem { DisplayName = "Bob", EmailAddress = "bob@example.com", RecipientType = 1 });
            message.Recipients.Add(new RecipientItem { DisplayName = "Carol", EmailAddress = "carol@example.com", RecipientType = 2 });
            return message;
        }

        /// <summary>
        /// Messages are added one at a time in argument order, and the session is completed only
        /// after the last one, so the file is ready to read once this returns.
        /// </summary>
        public static string Write(string path, params (string Folder, MessageItem Item)[] items)
        {
            // The using declaration disposes the session when Write returns, which is after
            // CompleteAsync.
            using var session = PstExportSession.Create(path, "Sample", 64, 256);
            // Each add is awaited synchronously, so callers can stay synchronous. Every item is
            // passed as "IPF.Note", whatever its own MessageClass.
            foreach (var (folder, item) in items) session.AddMessageAsync(folder, item, "IPF.Note", CancellationToken.None).GetAwaiter().GetResult();
            // Completion has to follow the last add; messages added after it would not be part of
            // the written file.
            session.CompleteAsync(CancellationToken.None).GetAwaiter().GetResult();
            return path;
        }

        /// <summary>
        /// Writes the text with File.WriteAllText, which encodes it as UTF-8 without a BOM, and
        /// returns the full path. The System.IO prefix is needed because this method is itself
        /// named File.
        /// </summary>
        public static string File(string folder, string name, string content)
        {
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Re-encodes a plain PST's data blocks with [MS-PST] permute (1) or cyclic (2) encoding, using the reader's
        /// tables (their values were checked against readpst, which reads files encoded this way).
        /// </summary>
        public static string Encode(string plain, string target, byte method)
        {
            // Works on a whole in-memory copy and writes it to target, so the plain file is left
            // unchanged.
            byte[] file = System.IO.File.ReadAllBytes(plain);
            // The crypt type and its members are not public, so they are looked up by name through
            // reflection.
            Type crypt = typeof(XstFile).Assembly.GetType("XstReader.Crypt");
            // This static byte array serves as a substitution table when method is 1.
            var permute = (byte[])crypt.GetField("R", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Looked up with both public and non-public flags, then invoked for any method other
            // than 1 with the block, the method byte and the block id as a uint.
            MethodInfo cyclic = crypt.GetMethod("Decode", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            // Recursive walk over a tree of pages. For each page it reads the entry count at
            // page+488, the entry size at page+490 and the level at page+491.
            void Walk(long page)
            {
                // The level is read once for the page, and the loop bound is reread from the same
                // byte on each pass.
                for (int i = 0, level = file[page + 491]; i < file[page + 488]; i++)
                {
                    // Entries are laid out one after another from the page offset. With an entry
                    // size of 24, entry 2 would start at page+48.
                    long entry = page + i * file[page + 490];
                    // On a page whose level is above 0, each entry holds a child page offset at
                    // +16, and the walk goes down into that child instead of touching blocks.
                    if (level > 0) { Walk(BitConverter.ToInt64(file, (int)entry + 16)); continue; }
                    // On a leaf page, each entry holds the block id at +0, the block's file offset
                    // at +8 and its size as a ushort at +16.
                    ulong bid = BitConverter.ToUInt64(file, (int)entry);
                    // Entries whose id has the bit with value 2 set are skipped and stay exactly
                    // as written.
                    if ((bid & 2) != 0) continue;
                    var block = new byte[BitConverter.ToUInt16(file, (int)entry + 16)];
                    long at = BitConverter.ToInt64(file, (int)entry + 8);
                    // The block is copied out, transformed and then copied back to the same
                    // offset, so the file's length and layout never change.
                    Array.Copy(file, at, block, 0, block.Length);
                    // Method 1 maps each byte through the table. Any other method value goes to
                    // the reflected Decode.
                    if (method == 1) for (int b = 0; b < block.Length; b++) block[b] = permute[block[b]];
                    else cyclic.Invoke(null, new object[] { block, method, (uint)bid });
                    block.CopyTo(file, at);
                }
            }
            // The walk starts from the page offset stored as an Int64 at 0xF0 of the file.
            Walk(BitConverter.ToInt64(file, 0xF0));
            // The same method value that chose the transform above is written into the header byte
            // at 0x201.
            file[0x201] = method;
            System.IO.File.WriteAllBytes(target, file);
            return target;
        }

        /// <summary>The real worker, started from the test output folder (the worker project is referenced).</summary>
        public static WorkerPstReader Worker() => new WorkerPstReader(new NullLogger(), AppContext.BaseDirectory);

        /// <summary>
        /// The default batch size is 50. The cancellation test passes 1, so each message arrives in
        /// its own batch.
        /// </summary>
        public static IndexStoreRequest Request(string pst, string caseRoot, int batchSize = 50) =>
            new IndexStoreRequest { CaseId = "case-1", SourceId = "S1", WorkingPstPath = pst, CaseRootPath = caseRoot, BatchSize = batchSize };

        /// <summary>
        /// The worker gets two callbacks that append each batch to a list. onMessages runs within
        /// the same callback after the batch is stored, so a test can react to each batch, for
        /// example by cancelling, while indexing is still running. Exceptions from IndexStoreAsync
        /// are not caught here and reach the caller.
        /// </summary>
        public static async Task<(IndexResult Result, List<FolderDto> Folders, List<MessageDto> Messages)> Index(
            IMailStoreReader reader, IndexStoreRequest request, Action<IReadOnlyList<MessageDto>> onMessages = null, CancellationToken token = default)
        {
            var folders = new List<FolderDto>();
            var messages = new List<MessageDto>();
            IndexResult result = await reader.IndexStoreAsync(request,
                batch => { folders.AddRange(batch); return Task.CompletedTask; },
                batch => { messages.AddRange(batch); onMessages?.Invoke(batch); return Task.CompletedTask; },
                null, null, token);
            return (result, folders, messages);
        }

        /// <summary>Every message of a PST as (folder path, subject), read with the reader stub.</summary>
        public static List<(string Folder, string Subject)> ReadBack(string pst)
        {
            var found = new List<(string, string)>();
            using var file = new XstFile(pst);
            // Depth-first walk that takes a folder's own messages before its children's, giving a
            // fixed order for comparing two files.
            void Walk(XstFolder folder)
            {
                found.AddRange(folder.Messages.Select(m => (folder.Path, m.Subject)));
                foreach (XstFolder child in folder.Folders) Walk(child);
            }
            // Starts at RootFolder. The file is disposed only after the whole walk has finished.
            Walk(file.RootFolder);
            return found;
        }

        /// <summary>
        /// Discards every log call, so the worker can be built without a log sink.
        /// </summary>
        public sealed class NullLogger : IDiagnosticLogger
        {
            public void Info(string eventCode, string operation, string details, string correlationId = null, string caseId = null) { }
            public void Warning(string eventCode, string operation, string details, string correlationId = null, string caseId = null) { }
            public void Error(string eventCode, string operation, Exception exception, string correlationId = null, string caseId = null) { }
        }
    }
}

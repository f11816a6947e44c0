/*
 * Runs the worker over PSTs written by SamplePst and checks what it reports. The checks cover the
 * folder tree and item counts, message fields, cached bodies and attachments, embedded-message
 * renderings, contact and appointment details, cancellation, encoded files, and the errors raised
 * for unreadable files. Each test writes its own PST into a TempFolder and indexes it into a case
 * root inside that folder, so no files are shared between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstBuilder.Messaging;
using PstViewer.Contracts;
using PstViewer.Domain;
using Xunit;

namespace PstViewer.Tests.Pst
{
    public sealed class WorkerIndexingTests
    {
        [Fact]
        public async Task Indexes_a_writer_pst_through_the_worker()
        {
            using var temp = new TempFolder();
            string pst = SamplePst.Create(temp.Path);

            var (result, folders, messages) = await SamplePst.Index(SamplePst.Worker(), SamplePst.Request(pst, Path.Combine(temp.Path, "case")));

            // result.Message is used as the failure text, so a failed run shows the worker's own
            // explanation.
            Assert.True(result.Success, result.Message);
            // Four messages spread over three folders, and report.csv as the single attachment.
            Assert.Equal((4, 1, 0), (result.MessageCount, result.AttachmentCount, result.ErrorCount));
            // Create named this folder "Inbox/Projects", but the worker reports it as a backslash
            // path under Top.
            FolderDto inbox = folders.Single(f => f.FolderPath == SamplePst.Top + @"\Inbox");
            FolderDto projects = folders.Single(f => f.FolderPath == SamplePst.Top + @"\Inbox\Projects");
            // The folders are linked by LocalKey, not by path.
            Assert.Equal(inbox.LocalKey, projects.ParentLocalKey);
            // Inbox counts only its own two messages; the message in Projects is not added to it.
            Assert.Equal((2, 1), (inbox.ItemCount, projects.ItemCount));
            Assert.Contains(folders, f => f.FolderPath == SamplePst.Top + @"\Sent Items" && f.ItemCount == 1);

            MessageDto report = messages.Single(m => m.Subject == "Quarterly report");
            Assert.Equal(inbox.LocalKey, report.FolderKey);
            Assert.Equal(("Alice", "alice@example.com"), (report.FromName, report.FromAddress));
            // Types 1 and 2 from SamplePst.Message come back as "To" and "Cc", in the order they
            // were added.
            Assert.Equal(new[] { "To Bob bob@example.com", "Cc Carol carol@example.com" },
                report.Recipients.Select(r => r.RecipientType + " " + r.DisplayName + " " + r.EmailAddress));
            Assert.Equal(SamplePst.QuarterlySent, report.SentUtc);
            // Kind is checked on its own because DateTime equality compares ticks and ignores
            // Kind.
            Assert.Equal(DateTimeKind.Utc, report.SentUtc!.Value.Kind);
            // The received time is the DeliveryTimeUtc that Message sets five minutes after
            // sending.
            Assert.Equal(SamplePst.QuarterlySent.AddMinutes(5), report.ReceivedUtc);
            Assert.Equal("Numbers attached.", File.ReadAllText(report.BodyTextPath));
            AttachmentDto csv = Assert.Single(report.Attachments);
            // 8 bytes is the length of ReportCsv.
            Assert.Equal(("report.csv", 8L), (csv.FileName, csv.SizeBytes));
            // Sha256 is expected as lower-case hex of the content bytes.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SamplePst.ReportCsv))).ToLowerInvariant(), csv.Sha256);
            Assert.Equal(SamplePst.ReportCsv, File.ReadAllText(csv.CachePath));

            MessageDto lunch = messages.Single(m => m.Subject == "Team lunch");
            // The cached HTML keeps the markup of the original.
            Assert.Contains("Pizza <b>at noon</b>", File.ReadAllText(lunch.BodyHtmlPath));
            // Team lunch was written with an empty text body, so BodyText here is the HTML with
            // its tags removed. Trim drops the whitespace around it.
            Assert.Equal("Pizza at noon", lunch.BodyText.Trim());

            // A folder whose name merely contains "finder" is indexed; a mail item in a "Tasks" folder stays an e-mail.
            string more = SamplePst.Write(Path.Combine(temp.Path, "more.pst"),
                ("Pathfinder", SamplePst.Message("Route", "Dan", "dan@example.com", SamplePst.QuarterlySent, "North.")),
                ("Tasks", SamplePst.Message("Weekly mail", "Dan", "dan@example.com", SamplePst.QuarterlySent, "Status.")));
            // Uses a second case root, "case2", so the output of the first run is not reused.
            var (_, _, moreMessages) = await SamplePst.Index(SamplePst.Worker(), SamplePst.Request(more, Path.Combine(temp.Path, "case2")));
            // Both items are reported as "Email". Sorting makes the check independent of the order
            // the worker returns them in.
            Assert.Equal(new[] { "Route Email", "Weekly mail Email" }, moreMessages.Select(m => m.Subject + " " + m.Category).OrderBy(s => s));
        }

        [Fact]
        public async Task An_embedded_message_is_cached_as_a_text_rendering()
        {
            using var temp = new TempFolder();
            // The inner message carries its own attachment, which must be neither counted nor
            // cached.
            MessageItem inner = SamplePst.Message("Plan", "Dan", "dan@example.com", SamplePst.QuarterlySent, "Inner body.");
            inner.Attachments.Add(AttachmentItem.FromFile(SamplePst.File(temp.Path, "inner.csv", SamplePst.ReportCsv), "inner.csv"));
            MessageItem outer = SamplePst.Message("Fwd: Plan", "Alice", "alice@example.com", SamplePst.QuarterlySent.AddDays(1), "See below.");
            outer.Attachments.Add(AttachmentItem.FromMessage(inner, "Plan.msg"));
            string pst = SamplePst.Write(Path.Combine(temp.Path, "embedded.pst"), ("Inbox", outer));

            var (result, _, messages) = await SamplePst.Index(SamplePst.Worker(), SamplePst.Request(pst, Path.Combine(temp.Path, "case")));

            // No message row of its own and no cached copy of its own attachment: one attachment row, a .txt rendering.
            Assert.True(result.Success, result.Message);
            // 1, 1, 0: only the outer message and its single attachment are counted.
            Assert.Equal((1, 1, 0), (result.MessageCount, result.AttachmentCount, result.ErrorCount));
            AttachmentDto rendering = Assert.Single(Assert.Single(messages).Attachments);
            // The file name comes from the embedded subject plus ".txt", not from "Plan.msg", and
            // the rendering is neither inline nor marked risky.
            Assert.Equal(("Plan.txt", ".txt", false, false), (rendering.FileName, rendering.Extension, rendering.IsInline, rendering.IsRisky));
            // The To line uses the inner message's DisplayTo string, while Cc shows only the name
            // "Carol". Date is the sent time in the round-trip "o" format, with seven fraction
            // digits and a Z suffix.
            Assert.Equal(new[] { "Subject: Plan", "From: Dan", "To: Bob <bob@example.com>", "Cc: Carol", "Date: 2021-03-04T10:00:00.0000000Z", "", "Inner body." },
                File.ReadAllLines(rendering.CachePath));
            byte[] bytes = File.ReadAllBytes(rendering.CachePath);
            // Size and hash are taken from the cached file as written, so they follow its exact
            // encoding and line endings.
            Assert.Equal((bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()), (rendering.SizeBytes, rendering.Sha256));
        }

        [Fact]
        public async Task Contact_and_appointment_fields_come_back_under_their_own_names()
        {
            using var temp = new TempFolder();
            // Named-property sets; the properties added below address them with the ids given next
            // to each value.
            Guid address = new("00062004-0000-0000-C000-000000000046"), appointment = new("00062002-0000-0000-C000-000000000046");
            var contact = new MessageItem { MessageClass = "IPM.Contact", Subject = "Ann Lee" };
            // Each tag/value pair comes back in one field checked below. For example, 0x3A29 "1
            // Main St" returns as BusinessStreet and 0x3A59 "Shelbyville" as HomeCity.
            foreach (var (tag, value) in new (ushort, string)[] { (0x3A06, "Ann"), (0x3A11, "Lee"), (0x3A16, "Contoso"), (0x3A26, "USA"),
                (0x3A27, "Springfield"), (0x3A28, "IL"), (0x3A29, "1 Main St"), (0x3A2A, "62701"), (0x3A2B, "PO Box 9"), (0x3A59, "Shelbyville") })
                contact.Properties.Add(new PropertyItem(tag, value));
            // The three properties in this set supply ImAddress, Email1Address and FileAs.
            contact.Properties.Add(new PropertyItem(address, 0x8062, "ann@im.example"));
            contact.Properties.Add(new PropertyItem(address, 0x8083, "ann@example.com"));
            contact.Properties.Add(new PropertyItem(address, 0x8005, "Lee, Ann"));
            // A property named by string with a multi-value array. Its two values come back joined
            // as "Customer; VIP".
            contact.Properties.Add(new PropertyItem(new Guid("00020329-0000-0000-C000-000000000046"), "Keywords", new[] { "Customer", "VIP" }));
            var meeting = new MessageItem { MessageClass = "IPM.Appointment", Subject = "Review" };
            meeting.Properties.Add(new PropertyItem(appointment, 0x8208, "Room 4"));
            // Start and end are 90 minutes apart, which is reported as "1.5 hour(s)".
            meeting.Properties.Add(new PropertyItem(appointment, 0x820D, SamplePst.QuarterlySent));
            meeting.Properties.Add(new PropertyItem(appointment, 0x820E, SamplePst.QuarterlySent.AddMinutes(90)));
            // The value 3 comes back as ShowTimeAs "Out of Office".
            meeting.Properties.Add(new PropertyItem(appointment, 0x8205, 3));
            // This boolean in a third set comes back as IsReminderSet true. The "15 minutes before
            // start" text is reported even though no reminder offset is written here.
            meeting.Properties.Add(new PropertyItem(new Guid("00062008-0000-0000-C000-000000000046"), 0x8503, true));
            string pst = SamplePst.Write(Path.Combine(temp.Path, "items.pst"), ("Contacts", contact), ("Calendar", meeting));

            var (result, _, messages) = await SamplePst.Index(SamplePst.Worker(), SamplePst.Request(pst, Path.Combine(temp.Path, "case")));

            Assert.True(result.Success, result.Message);
            MessageDto card = messages.Single(m => m.Subject == "Ann Lee");
            Assert.Equal(("Contacts", "IPM.Contact"), (card.Category, card.ItemClass));
            // The per-class details travel as JSON in ItemPropertiesJson and are parsed back with
            // CategorySerializer.
            var c = CategorySerializer.FromJson<ContactItemDetails>(card.ItemPropertiesJson);
            Assert.Equal(("1 Main St", "Springfield", "IL", "62701", "USA"), (c.BusinessStreet, c.BusinessCity, c.BusinessState, c.BusinessPostalCode, c.BusinessCountry));
            Assert.Equal(("Ann", "Lee", "Contoso", "Shelbyville"), (c.GivenName, c.Surname, c.Company, c.HomeCity));
            Assert.Equal(("ann@im.example", "ann@example.com", "Lee, Ann", "Customer; VIP"), (c.ImAddress, c.Email1Address, c.FileAs, c.Categories));
            var a = CategorySerializer.FromJson<AppointmentItemDetails>(messages.Single(m => m.Subject == "Review").ItemPropertiesJson);
            Assert.Equal(("Room 4", SamplePst.QuarterlySent, SamplePst.QuarterlySent.AddMinutes(90), "1.5 hour(s)"), (a.Location, a.StartUtc, a.EndUtc, a.DurationText));
            Assert.Equal(("Out of Office", true, "15 minutes before start"), (a.ShowTimeAs, a.IsReminderSet, a.ReminderDisplay));
        }

        [Fact]
        public async Task Cancelling_during_indexing_stops_the_worker()
        {
            using var temp = new TempFolder();
            // Forty messages, so with batches of one the worker has room to be stopped well before
            // the end.
            string pst = SamplePst.Write(Path.Combine(temp.Path, "many.pst"), Enumerable.Range(1, 40)
                .Select(i => ("Inbox", SamplePst.Message("Message " + i, "Alice", "alice@example.com", SamplePst.QuarterlySent.AddDays(i), "Body " + i)))
                .ToArray());
            using var cancel = new CancellationTokenSource();
            int received = 0;

            // The callback cancels on the first batch it sees; received counts the messages
            // delivered before the worker stopped.
            var (result, _, _) = await SamplePst.Index(SamplePst.Worker(), SamplePst.Request(pst, Path.Combine(temp.Path, "case"), batchSize: 1),
                batch => { received += batch.Count; cancel.Cancel(); }, cancel.Token);

            // Cancellation is reported through the result rather than as an exception. Cancelled
            // and Success are separate flags, so both are checked.
            Assert.True(result.Cancelled);
            Assert.False(result.Success);
            Assert.Equal("PST indexing was cancelled and the worker was stopped.", result.Message);
            // At least one batch arrived, and the worker stopped before all 40 messages were
            // delivered.
            Assert.InRange(received, 1, 39);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Reads_permute_and_cyclic_encoded_files(byte method)
        {
            using var temp = new TempFolder();
            string plain = SamplePst.Create(temp.Path);
            // The same plain sample file, re-encoded with the method under test.
            string encoded = SamplePst.Encode(plain, Path.Combine(temp.Path, "encoded.pst"), method);

            // The folder/subject lists are compared in walk order, so the encoded file must read
            // back exactly like the plain one.
            Assert.Equal(SamplePst.ReadBack(plain), SamplePst.ReadBack(encoded));
            // A count of 4 guards against both reads coming back equally empty.
            Assert.Equal(4, SamplePst.ReadBack(encoded).Count);
        }

        [Theory]
        [InlineData(null, "The PST working copy was not found.")]
        [InlineData("text", "Unknown file header (not a standard PST/OST container)")]
        [InlineData("ansi", "This is an ANSI PST file (Outlook 97-2002 format, version 14)")]
        [InlineData("4k", "This is a 4K-page Unicode PST/OST file")]
        public async Task Unreadable_files_fail_with_the_readers_message(string kind, string message)
        {
            using var temp = new TempFolder();
            string path = Path.Combine(temp.Path, "source.pst");
            // 2048 'x' characters with no PST header. In the null case no file is written at all.
            if (kind == "text") File.WriteAllText(path, new string('x', 2048));
            if (kind == "ansi" || kind == "4k")
            {
                // A zero-filled buffer of 0x4400 bytes.
                var header = new byte[0x4400];
                // The signature at offset 0 gets the file past the header check, so the failure
                // comes from the version byte at 0x0A (14 for "ansi", 36 for "4k").
                Encoding.ASCII.GetBytes("!BDN").CopyTo(header, 0);
                header[0x0A] = (byte)(kind == "ansi" ? 14 : 36);
                File.WriteAllBytes(path, header);
            }

            // The reader's failure reaches the caller as an InvalidOperationException, because
            // Index does not catch it.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                SamplePst.Index(SamplePst.Worker(), SamplePst.Request(path, Path.Combine(temp.Path, "case"))));

            // Contains is used so that the worker may add more text around the reader's message.
            Assert.Contains(message, error.Message);
        }
    }
}

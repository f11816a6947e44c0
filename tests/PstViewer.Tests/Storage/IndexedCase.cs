/*
 * Builds a small real case on disk for repository tests. CaseFileStore creates the case folder
 * inside a temp folder, and SqliteCaseRepositoryFactory opens its database. The constructor then
 * saves the case, one source, two folders and two messages, in that order. Warnings and errors the
 * repository reports are collected in Warnings, so tests can assert that nothing was logged.
 * Dispose closes the repository before deleting the temp folder, which holds the case root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;
using PstViewer.Infrastructure.Storage;

namespace PstViewer.Tests.Storage
{
    /// <summary>
    /// A case made by CaseFileStore and indexed through SqliteCaseRepositoryFactory: source S1, folders
    /// F1 (Inbox) and F2 (Sent), "Quarterly budget" in F1 (10 Mar 2024 23:30 UTC, attachment plan.xlsx)
    /// and "Lunch" in F2 (12 Mar 2024, no attachment).
    /// </summary>
    public sealed class IndexedCase : IDisposable
    {
        public readonly TempFolder Temp = new TempFolder();
        public readonly List<string> Warnings = new List<string>();
        public CaseRecord Case { get; }
        public SqliteCaseRepositoryFactory Factory { get; }
        public ICaseRepository Repository { get; }

        public IndexedCase()
        {
            Case = new CaseFileStore().CreateCase(new NewCaseRequest { Reference = "REF-1", Name = "Budget review", OutputBaseFolder = Temp.Path });
            // The factory receives the collecting logger, so anything it reports while opening,
            // indexing or searching lands in Warnings.
            Factory = new SqliteCaseRepositoryFactory(new WarningLog(Warnings));
            Repository = Factory.Create(Case.RootPath);
            // The case row is saved before the source that refers to it through CaseId.
            Repository.SaveCase(Case);
            Repository.SaveSource(new PstSourceRecord { Id = "S1", CaseId = Case.Id, WorkingPath = "mail.pst", DisplayName = "mail.pst", ImportedUtc = DateTime.UtcNow });
            Repository.InsertFolderBatch(new[]
            {
                new FolderDto { SourceId = "S1", LocalKey = "F1", Name = "Inbox", FolderPath = @"Top\Inbox", ItemCount = 1 },
                new FolderDto { SourceId = "S1", LocalKey = "F2", Name = "Sent", FolderPath = @"Top\Sent", ItemCount = 1 }
            });
            // Each message's FolderKey matches a LocalKey inserted just above.
            Repository.InsertMessageBatch(new[]
            {
                Message("E1", "F1", "Quarterly budget", "the zebra figures", "alice@example.com", new DateTime(2024, 3, 10, 23, 30, 0, DateTimeKind.Utc), "plan.xlsx"),
                Message("E2", "F2", "Lunch", "see you at noon", "carol@example.com", new DateTime(2024, 3, 12, 9, 0, 0, DateTimeKind.Utc), null)
            });
        }

        /// <summary>
        /// Every message gets source S1, item class IPM.Note and the same single To recipient. The
        /// folder path is built as Top\ plus the folder key, so F1 gives Top\F1, not the folder
        /// row's Top\Inbox.
        /// </summary>
        public static MessageDto Message(string entryId, string folderKey, string subject, string body, string from, DateTime received, string attachment)
        {
            var message = new MessageDto
            {
                SourceId = "S1", EntryId = entryId, FolderKey = folderKey, FolderPath = @"Top\" + folderKey, ItemClass = "IPM.Note",
                Category = "Email", Subject = subject, BodyText = body, FromAddress = from, ReceivedUtc = received, ToLine = "Bob <bob@example.com>"
            };
            message.Recipients.Add(new RecipientDto { RecipientType = "To", DisplayName = "Bob", EmailAddress = "bob@example.com" });
            // A null name yields a message without attachments; any name given is stored with the
            // .xlsx extension and a size of 10 bytes.
            if (attachment != null) message.Attachments.Add(new AttachmentDto { FileName = attachment, Extension = ".xlsx", SizeBytes = 10 });
            return message;
        }

        /// <summary>
        /// Keeps only the subjects, in the order the repository returns them, so tests compare
        /// plain string lists.
        /// </summary>
        public List<string> Search(SearchCriteria criteria) => Repository.SearchMessages(criteria).Select(m => m.Subject).ToList();

        public void Dispose()
        {
            Repository.Dispose();
            Temp.Dispose();
        }

        /// <summary>
        /// Info events are dropped. Warnings and errors become "code: text" entries, and a null
        /// exception leaves the text after the colon empty.
        /// </summary>
        private sealed class WarningLog : IDiagnosticLogger
        {
            private readonly List<string> _warnings;
            public WarningLog(List<string> warnings) { _warnings = warnings; }
            public void Info(string eventCode, string operation, string details, string correlationId = null, string caseId = null) { }
            public void Warning(string eventCode, string operation, string details, string correlationId = null, string caseId = null) => _warnings.Add(eventCode + ": " + details);
            public void Error(string eventCode, string operation, Exception exception, string correlationId = null, string caseId = null) => _warnings.Add(eventCode + ": " + exception?.Message);
        }
    }
}

/*
 * Persists a mail-review case in one SQLite database file: case and source metadata, the folder
 * tree, messages with their recipients and attachments, review marks, and an append-only audit
 * log. Initialize creates or upgrades the schema once, and every public method calls it lazily
 * before use. Each call opens its own pooled connection and disposes it on return, so no
 * connection is shared between calls. Inserts and deletes keep an optional FTS5 index whose rowid
 * equals Messages.Id, and searching uses it while FullTextSearchAvailable is true, otherwise LIKE
 * filters. Dispose blocks further calls and clears the connection pools.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Storage;

/// <summary>
/// Only the flags and the connection string are kept between calls; all data lives in the database
/// file, so two instances on the same path see each other's writes.
/// </summary>
public sealed class SqliteCaseRepository : ICaseRepository, IDisposable
{
    /// <summary>
    /// Receives warnings when FTS5 cannot be created, written or queried; the repository keeps
    /// working without it.
    /// </summary>
    private readonly IDiagnosticLogger _logger;
    /// <summary>
    /// Built once in the constructor from the full path; every Open call uses it, so pooling reuses
    /// the same physical connections.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set only at the end of a successful Initialize, so a failure during schema creation leaves
    /// it false and the next call tries again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set by Dispose; ThrowIfDisposed checks it at the start of every public call.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Shared by GetMessages and SearchInternal, which append WHERE, JOIN and ORDER BY clauses
    /// after the alias m. MapMessage reads columns by name, so every name it asks for must appear
    /// here, and ItemPropertiesJson exists only after EnsureColumn adds it in Initialize.
    /// </summary>
    private const string MessageSelect = @"SELECT m.Id,m.SourceId,m.FolderKey,m.FolderPath,m.EntryId,m.StoreEntryId,m.ItemClass,m.Category,m.Subject,m.FromName,m.FromAddress,
 m.ToLine,m.CcLine,m.BccLine,m.SentUtc,m.ReceivedUtc,m.BodyText,m.BodyTextPath,m.BodyHtmlPath,m.Headers,m.PreservedHash,m.MimeContent,m.RtfContent,m.InternetMessageId,m.InReplyTo,
 m.ReferencesHeader,m.ConversationTopic,m.ConversationIndex,m.Importance,m.Sensitivity,m.IsRead,m.SizeBytes,m.HasAttachments,m.AttachmentCount,
 m.ReviewState,m.IsBookmarked,m.Tags,m.Notes,m.ItemPropertiesJson FROM Messages m";

    /// <summary>
    /// Throws ArgumentNullException for a null path or logger; no file is touched until Initialize
    /// runs.
    /// </summary>
    public SqliteCaseRepository(string databasePath, IDiagnosticLogger logger)
    {
        // Resolved once here, so a relative path is taken against the current directory at
        // construction time and later directory changes do not move the database.
        DatabasePath = Path.GetFullPath(databasePath ?? throw new ArgumentNullException(nameof(databasePath)));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _connectionString = "Data Source=" + DatabasePath + ";Version=3;Foreign Keys=True;Journal Mode=WAL;Synchronous=Normal;Pooling=True;";
    }

    public string DatabasePath { get; }
    /// <summary>
    /// Set to true only inside Initialize, which runs once; the insert and delete paths can later
    /// turn it false, and it then stays false for the life of this instance.
    /// </summary>
    public bool FullTextSearchAvailable { get; private set; }

    /// <summary>
    /// Idempotent: a second call returns at once. Runs the CREATE statements, then the column and
    /// index upgrades, then tries to set up FTS5, all on one connection.
    /// </summary>
    public void Initialize()
    {
        ThrowIfDisposed();
        if (_initialized) return;
        // Creates the parent folder so SQLite can create a new database file there;
        // CreateDirectory does nothing when the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath));

        using (var connection = Open())
        {
            // Every statement uses IF NOT EXISTS, so running this against an existing database
            // changes nothing and keeps the data. Older databases are brought up to date by the
            // steps below, not by this script.
            Execute(connection, null, @"
CREATE TABLE IF NOT EXISTS Cases (
  Id TEXT PRIMARY KEY,
  Reference TEXT,
  Name TEXT NOT NULL,
  Owner TEXT,
  Description TEXT,
  RootPath TEXT NOT NULL,
  CreatedUtc TEXT NOT NULL,
  ModifiedUtc TEXT NOT NULL,
  Status TEXT,
  SchemaVersion INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS PstSources (
  Id TEXT PRIMARY KEY,
  CaseId TEXT NOT NULL,
  OriginalPath TEXT,
  WorkingPath TEXT NOT NULL,
  DisplayName TEXT,
  SizeBytes INTEGER NOT NULL DEFAULT 0,
  OriginalSha256 TEXT,
  WorkingSha256 TEXT,
  ClosingSha256 TEXT,
  WorkingCopyChanged INTEGER NOT NULL DEFAULT 0,
  ImportedUtc TEXT NOT NULL,
  IndexedUtc TEXT,
  IndexStatus TEXT,
  FolderCount INTEGER NOT NULL DEFAULT 0,
  MessageCount INTEGER NOT NULL DEFAULT 0,
  AttachmentCount INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Folders (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  SourceId TEXT NOT NULL,
  LocalKey TEXT NOT NULL,
  ParentLocalKey TEXT,
  EntryId TEXT,
  Name TEXT,
  FolderPath TEXT,
  FolderType TEXT,
  ItemCount INTEGER NOT NULL DEFAULT 0,
  UNIQUE(SourceId, LocalKey),
  FOREIGN KEY(SourceId) REFERENCES PstSources(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS Messages (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  SourceId TEXT NOT NULL,
  FolderKey TEXT,
  FolderPath TEXT,
  EntryId TEXT NOT NULL,
  StoreEntryId TEXT,
  ItemClass TEXT,
  Category TEXT,
  Subject TEXT,
  FromName TEXT,
  FromAddress TEXT,
  ToLine TEXT,
  CcLine TEXT,
  BccLine TEXT,
  SentUtc TEXT,
  ReceivedUtc TEXT,
  BodyText TEXT,
  BodyTextPath TEXT,
  BodyHtmlPath TEXT,
  Headers TEXT,
  PreservedHash TEXT,
  MimeContent TEXT,
  RtfContent TEXT,
  InternetMessageId TEXT,
  InReplyTo TEXT,
  ReferencesHeader TEXT,
  ConversationTopic TEXT,
  ConversationIndex TEXT,
  Importance INTEGER NOT NULL DEFAULT 0,
  Sensitivity INTEGER NOT NULL DEFAULT 0,
  IsRead INTEGER NOT NULL DEFAULT 0,
  SizeBytes INTEGER NOT NULL DEFAULT 0,
  HasAttachments INTEGER NOT NULL DEFAULT 0,
  AttachmentCount INTEGER NOT NULL DEFAULT 0,
  ReviewState INTEGER NOT NULL DEFAULT 0,
  IsBookmarked INTEGER NOT NULL DEFAULT 0,
  Tags TEXT,
  Notes TEXT,
  UNIQUE(SourceId, EntryId),
  FOREIGN KEY(SourceId) REFERENCES PstSources(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS Recipients (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  MessageId INTEGER NOT NULL,
  RecipientType TEXT,
  DisplayName TEXT,
  EmailAddress TEXT,
  FOREIGN KEY(MessageId) REFERENCES Messages(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS Attachments (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  MessageId INTEGER NOT NULL,
  SourceId TEXT NOT NULL,
  ParentEntryId TEXT,
  FileName TEXT,
  Extension TEXT,
  SizeBytes INTEGER NOT NULL DEFAULT 0,
  Sha256 TEXT,
  CachePath TEXT,
  ContentId TEXT,
  IsInline INTEGER NOT NULL DEFAULT 0,
  IsRisky INTEGER NOT NULL DEFAULT 0,
  FOREIGN KEY(MessageId) REFERENCES Messages(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS SavedSearches (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  Name TEXT NOT NULL,
  QueryJson TEXT NOT NULL,
  CreatedUtc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS AuditEvents (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  TimestampUtc TEXT NOT NULL,
  CaseId TEXT,
  SourceId TEXT,
  EventCode TEXT,
  Operation TEXT,
  Details TEXT,
  CorrelationId TEXT,
  Level TEXT,
  SequenceNumber INTEGER NOT NULL DEFAULT 0,
  PreviousRecordHash TEXT,
  RecordHash TEXT
);
CREATE INDEX IF NOT EXISTS IX_Folders_Source_Parent ON Folders(SourceId, ParentLocalKey);
CREATE INDEX IF NOT EXISTS IX_Messages_Folder ON Messages(SourceId, FolderKey);
CREATE INDEX IF NOT EXISTS IX_Messages_Date ON Messages(ReceivedUtc, SentUtc);
CREATE INDEX IF NOT EXISTS IX_Messages_From ON Messages(FromAddress);
CREATE INDEX IF NOT EXISTS IX_Messages_Review ON Messages(ReviewState, IsBookmarked);
CREATE INDEX IF NOT EXISTS IX_Recipients_Email ON Recipients(EmailAddress);
CREATE INDEX IF NOT EXISTS IX_Attachments_Name ON Attachments(FileName);
CREATE INDEX IF NOT EXISTS IX_Attachments_Hash ON Attachments(Sha256);
CREATE INDEX IF NOT EXISTS IX_Audit_Timestamp ON AuditEvents(TimestampUtc);
");
            // SQLite has no ADD COLUMN IF NOT EXISTS, so this fails whenever the column exists,
            // which includes every database created by the script above; the error is swallowed.
            try { Execute(connection, null, "ALTER TABLE AuditEvents ADD COLUMN SourceId TEXT;"); }
            catch { /* Column already exists. */ }
            // EnsureColumn reads the table's column list first and adds a column only when it is
            // missing, so these calls upgrade older files and do nothing on current ones.
            EnsureColumn(connection, "Messages", "PreservedHash", "TEXT");
            EnsureColumn(connection, "Messages", "MimeContent", "TEXT");
            EnsureColumn(connection, "Messages", "RtfContent", "TEXT");
            // ALTER TABLE ADD COLUMN accepts NOT NULL here only because a default is given;
            // existing rows get 0.
            EnsureColumn(connection, "Messages", "IsRead", "INTEGER NOT NULL DEFAULT 0");
            // This column is not in the CREATE TABLE script above, so on a new database it is
            // always added here; MessageSelect and the message insert both need it.
            EnsureColumn(connection, "Messages", "ItemPropertiesJson", "TEXT");
            EnsureColumn(connection, "AuditEvents", "SequenceNumber", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(connection, "AuditEvents", "PreviousRecordHash", "TEXT");
            EnsureColumn(connection, "AuditEvents", "RecordHash", "TEXT");
            // Runs after SourceId is sure to exist, since the index covers that column; any error
            // is ignored.
            try { Execute(connection, null, "CREATE INDEX IF NOT EXISTS IX_Audit_Source ON AuditEvents(SourceId, TimestampUtc);"); }
            catch { }
            try
            {
                // Fails when the SQLite build lacks the fts5 module. Columns in order are Subject,
                // BodyText, FromAddress, Recipients, AttachmentNames; the bm25 weights in
                // SearchInternal follow this order.
                Execute(connection, null, @"CREATE VIRTUAL TABLE IF NOT EXISTS MessagesFts USING fts5(Subject, BodyText, FromAddress, Recipients, AttachmentNames);");
                // Rebuilds the index when it has drifted from Messages before the flag is set, so
                // a true flag means the index matched the table at startup.
                EnsureFullTextIndexConsistency(connection);
                FullTextSearchAvailable = true;
            }
            catch (Exception ex)
            {
                // Searches then use LIKE filters and inserts skip the FTS table; the warning code
                // records why.
                FullTextSearchAvailable = false;
                _logger.Warning("SQLITE_FTS5_UNAVAILABLE", nameof(Initialize), ex.Message);
            }
        }
        // Reached only when no uncaught exception occurred, so a failed schema step is retried on
        // the next call.
        _initialized = true;
    }

    /// <summary>
    /// INSERT OR REPLACE keyed on Id: saving a case with an existing Id replaces the whole row, so
    /// every field must be filled, not just the changed ones.
    /// </summary>
    public void SaveCase(CaseRecord item)
    {
        EnsureInitialized();
        using (var connection = Open())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"INSERT OR REPLACE INTO Cases
(Id, Reference, Name, Owner, Description, RootPath, CreatedUtc, ModifiedUtc, Status, SchemaVersion)
VALUES (@Id,@Reference,@Name,@Owner,@Description,@RootPath,@CreatedUtc,@ModifiedUtc,@Status,@SchemaVersion);";
            // Add turns null values into DBNull, so unset optional fields are stored as NULL; the
            // NOT NULL columns Name and RootPath make the insert throw when they are null.
            Add(cmd, "@Id", item.Id); Add(cmd, "@Reference", item.Reference); Add(cmd, "@Name", item.Name); Add(cmd, "@Owner", item.Owner);
            // Dates go through Iso, which stores UTC round-trip text; the date filters and
            // ordering elsewhere compare these strings as text, which only works if every stored
            // date has this same format.
            Add(cmd, "@Description", item.Description); Add(cmd, "@RootPath", item.RootPath); Add(cmd, "@CreatedUtc", Iso(item.CreatedUtc));
            Add(cmd, "@ModifiedUtc", Iso(item.ModifiedUtc)); Add(cmd, "@Status", item.Status); Add(cmd, "@SchemaVersion", item.SchemaVersion);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// An upsert on Id that updates the existing row in place, rather than deleting and reinserting
    /// it, so the row and the Folders and Messages that reference it stay as they are.
    /// </summary>
    public void SaveSource(PstSourceRecord item)
    {
        EnsureInitialized();
        using (var connection = Open())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"INSERT INTO PstSources
(Id, CaseId, OriginalPath, WorkingPath, DisplayName, SizeBytes, OriginalSha256, WorkingSha256, ClosingSha256,
 WorkingCopyChanged, ImportedUtc, IndexedUtc, IndexStatus, FolderCount, MessageCount, AttachmentCount)
VALUES (@Id,@CaseId,@OriginalPath,@WorkingPath,@DisplayName,@SizeBytes,@OriginalSha256,@WorkingSha256,@ClosingSha256,
 @WorkingCopyChanged,@ImportedUtc,@IndexedUtc,@IndexStatus,@FolderCount,@MessageCount,@AttachmentCount)
ON CONFLICT(Id) DO UPDATE SET
 CaseId=excluded.CaseId,
 OriginalPath=excluded.OriginalPath,
 WorkingPath=excluded.WorkingPath,
 DisplayName=excluded.DisplayName,
 SizeBytes=excluded.SizeBytes,
 OriginalSha256=excluded.OriginalSha256,
 WorkingSha256=excluded.WorkingSha256,
 ClosingSha256=excluded.ClosingSha256,
 WorkingCopyChanged=excluded.WorkingCopyChanged,
 ImportedUtc=excluded.ImportedUtc,
 IndexedUtc=excluded.IndexedUtc,
 IndexStatus=excluded.IndexStatus,
 FolderCount=excluded.FolderCount,
 MessageCount=excluded.MessageCount,
 AttachmentCount=excluded.AttachmentCount;";
            Add(cmd, "@Id", item.Id); Add(cmd, "@CaseId", item.CaseId); Add(cmd, "@OriginalPath", item.OriginalPath);
            Add(cmd, "@WorkingPath", item.WorkingPath); Add(cmd, "@DisplayName", item.DisplayName); Add(cmd, "@SizeBytes", item.SizeBytes);
            Add(cmd, "@OriginalSha256", item.OriginalSha256); Add(cmd, "@WorkingSha256", item.WorkingSha256); Add(cmd, "@ClosingSha256", item.ClosingSha256);
            // Booleans are stored as 0 or 1; MapSource reads any non-zero value back as true.
            Add(cmd, "@WorkingCopyChanged", item.WorkingCopyChanged ? 1 : 0); Add(cmd, "@ImportedUtc", Iso(item.ImportedUtc));
            // A source that has not been indexed yet keeps IndexedUtc as NULL, and MapSource reads
            // it back as null.
            Add(cmd, "@IndexedUtc", IsoNullable(item.IndexedUtc)); Add(cmd, "@IndexStatus", item.IndexStatus);
            Add(cmd, "@FolderCount", item.FolderCount); Add(cmd, "@MessageCount", item.MessageCount); Add(cmd, "@AttachmentCount", item.AttachmentCount);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns all sources of the case, oldest import first; ImportedUtc is ISO text, so text order
    /// matches time order.
    /// </summary>
    public IReadOnlyList<PstSourceRecord> GetSources()
    {
        EnsureInitialized();
        var list = new List<PstSourceRecord>();
        using (var connection = Open())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"SELECT * FROM PstSources ORDER BY ImportedUtc;";
            // The reader stays inside the using block so it is closed before the connection is
            // disposed.
            using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(MapSource(r));
        }
        return list;
    }

    /// <summary>
    /// Null or empty input returns at once without opening a connection. All rows are written in
    /// one transaction, so an exception rolls back the whole batch when the transaction is disposed
    /// uncommitted.
    /// </summary>
    public void InsertFolderBatch(IReadOnlyList<FolderDto> folders)
    {
        EnsureInitialized();
        if (folders == null || folders.Count == 0) return;
        using (var connection = Open())
        using (var transaction = connection.BeginTransaction())
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // INSERT OR REPLACE on the UNIQUE(SourceId, LocalKey) pair: importing the same folder
            // again replaces its row, and the replaced row gets a new Id.
            cmd.CommandText = @"INSERT OR REPLACE INTO Folders
(SourceId, LocalKey, ParentLocalKey, EntryId, Name, FolderPath, FolderType, ItemCount)
VALUES (@SourceId,@LocalKey,@ParentLocalKey,@EntryId,@Name,@FolderPath,@FolderType,@ItemCount);";
            // The parameters are created once with fixed types and only their values change per
            // folder, so the same command text runs for every row in the loop.
            var sourceId = cmd.Parameters.Add("@SourceId", System.Data.DbType.String);
            var localKey = cmd.Parameters.Add("@LocalKey", System.Data.DbType.String);
            var parent = cmd.Parameters.Add("@ParentLocalKey", System.Data.DbType.String);
            var entry = cmd.Parameters.Add("@EntryId", System.Data.DbType.String);
            var name = cmd.Parameters.Add("@Name", System.Data.DbType.String);
            var path = cmd.Parameters.Add("@FolderPath", System.Data.DbType.String);
            var type = cmd.Parameters.Add("@FolderType", System.Data.DbType.String);
            var count = cmd.Parameters.Add("@ItemCount", System.Data.DbType.Int32);
            foreach (var folder in folders)
            {
                // Value maps null to DBNull because a parameter whose Value is null is not sent as
                // SQL NULL.
                sourceId.Value = Value(folder.SourceId); localKey.Value = Value(folder.LocalKey); parent.Value = Value(folder.ParentLocalKey);
                entry.Value = Value(folder.EntryId); name.Value = Value(folder.Name); path.Value = Value(folder.FolderPath);
                type.Value = Value(folder.FolderType); count.Value = folder.ItemCount;
                cmd.ExecuteNonQuery();
            }
            // Without this commit, disposing the transaction at the end of the using block
            // discards every row of the batch.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Writes each message, then its recipients, attachments and FTS row, all in one transaction;
    /// any exception other than an FTS failure leaves the batch uncommitted, so nothing of it is
    /// stored. A duplicate (SourceId, EntryId) breaks the UNIQUE constraint and rolls back the
    /// whole batch.
    /// </summary>
    public void InsertMessageBatch(IReadOnlyList<MessageDto> messages)
    {
        EnsureInitialized();
        if (messages == null || messages.Count == 0) return;
        using (var connection = Open())
        using (var transaction = connection.BeginTransaction())
        {
            foreach (var message in messages)
            {
                // Holds the new Messages.Id; recipient and attachment rows use it as their foreign
                // key and the FTS row uses it as its rowid.
                long messageId;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // New messages always start unreviewed: ReviewState and IsBookmarked are fixed
                    // at 0 and Tags and Notes at NULL here, whatever the DTO holds. The trailing
                    // SELECT returns the rowid of this insert on the same connection.
                    cmd.CommandText = @"INSERT INTO Messages
(SourceId, FolderKey, FolderPath, EntryId, StoreEntryId, ItemClass, Category, Subject, FromName, FromAddress,
 ToLine, CcLine, BccLine, SentUtc, ReceivedUtc, BodyText, BodyTextPath, BodyHtmlPath, Headers, PreservedHash, MimeContent, RtfContent, InternetMessageId,
 InReplyTo, ReferencesHeader, ConversationTopic, ConversationIndex, Importance, Sensitivity, IsRead, SizeBytes,
 HasAttachments, AttachmentCount, ReviewState, IsBookmarked, Tags, Notes, ItemPropertiesJson)
VALUES (@SourceId,@FolderKey,@FolderPath,@EntryId,@StoreEntryId,@ItemClass,@Category,@Subject,@FromName,@FromAddress,
 @ToLine,@CcLine,@BccLine,@SentUtc,@ReceivedUtc,@BodyText,@BodyTextPath,@BodyHtmlPath,@Headers,@PreservedHash,@MimeContent,@RtfContent,@InternetMessageId,
 @InReplyTo,@ReferencesHeader,@ConversationTopic,@ConversationIndex,@Importance,@Sensitivity,@IsRead,@SizeBytes,
 @HasAttachments,@AttachmentCount,0,0,NULL,NULL,@ItemPropertiesJson);
SELECT last_insert_rowid();";
                    Add(cmd, "@SourceId", message.SourceId); Add(cmd, "@FolderKey", message.FolderKey); Add(cmd, "@FolderPath", message.FolderPath);
                    Add(cmd, "@EntryId", message.EntryId); Add(cmd, "@StoreEntryId", message.StoreEntryId); Add(cmd, "@ItemClass", message.ItemClass);
                    Add(cmd, "@Category", message.Category);
                    Add(cmd, "@Subject", message.Subject); Add(cmd, "@FromName", message.FromName); Add(cmd, "@FromAddress", message.FromAddress);
                    Add(cmd, "@ToLine", message.ToLine); Add(cmd, "@CcLine", message.CcLine); Add(cmd, "@BccLine", message.BccLine);
                    Add(cmd, "@SentUtc", IsoNullable(message.SentUtc)); Add(cmd, "@ReceivedUtc", IsoNullable(message.ReceivedUtc));
                    // Limit counts characters, not bytes: 4194304 is 4 × 1024 × 1024, so a
                    // 5,000,000-character body is cut to its first 4,194,304 characters; the FTS
                    // row below uses the same cut.
                    Add(cmd, "@BodyText", Limit(message.BodyText, 4194304)); Add(cmd, "@BodyTextPath", message.BodyTextPath); Add(cmd, "@BodyHtmlPath", message.BodyHtmlPath);
                    // Headers are capped at 524288 characters (512 × 1024).
                    Add(cmd, "@Headers", Limit(message.Headers, 524288)); Add(cmd, "@PreservedHash", message.PreservedHash);
                    Add(cmd, "@MimeContent", Limit(message.MimeContent, 4194304)); Add(cmd, "@RtfContent", Limit(message.RtfContent, 4194304));
                    Add(cmd, "@InternetMessageId", message.InternetMessageId); Add(cmd, "@InReplyTo", message.InReplyTo);
                    Add(cmd, "@ReferencesHeader", message.ReferencesHeader); Add(cmd, "@ConversationTopic", message.ConversationTopic);
                    Add(cmd, "@ConversationIndex", message.ConversationIndex); Add(cmd, "@Importance", message.Importance);
                    Add(cmd, "@Sensitivity", message.Sensitivity); Add(cmd, "@IsRead", message.IsRead ? 1 : 0); Add(cmd, "@SizeBytes", message.SizeBytes);
                    // Both attachment columns come from the Attachments list, so they always agree
                    // with the attachment rows inserted below; a null list gives 0 and 0.
                    Add(cmd, "@HasAttachments", message.Attachments != null && message.Attachments.Count > 0 ? 1 : 0);
                    Add(cmd, "@AttachmentCount", message.Attachments?.Count ?? 0);
                    // The JSON is cut at 2097152 characters (2 × 1024 × 1024), so an over-long
                    // value is stored truncated.
                    Add(cmd, "@ItemPropertiesJson", Limit(message.ItemPropertiesJson, 2097152));
                    // ExecuteScalar returns the result of the trailing SELECT last_insert_rowid(),
                    // which is the Id just assigned.
                    messageId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }

                // A null recipient list inserts no rows; each recipient gets its own command,
                // bound to the same transaction.
                if (message.Recipients != null)
                    foreach (var recipient in message.Recipients)
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = @"INSERT INTO Recipients(MessageId,RecipientType,DisplayName,EmailAddress) VALUES(@MessageId,@Type,@Name,@Email);";
                            Add(cmd, "@MessageId", messageId);
                            Add(cmd, "@Type", recipient.RecipientType);
                            Add(cmd, "@Name", recipient.DisplayName);
                            Add(cmd, "@Email", recipient.EmailAddress);
                            cmd.ExecuteNonQuery();
                        }

                // ParentEntryId and SourceId are copied from the owning message, so the attachment
                // row can be traced back to the source item without joining Messages.
                if (message.Attachments != null)
                    foreach (var attachment in message.Attachments)
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = @"INSERT INTO Attachments
(MessageId,SourceId,ParentEntryId,FileName,Extension,SizeBytes,Sha256,CachePath,ContentId,IsInline,IsRisky)
VALUES(@MessageId,@SourceId,@ParentEntryId,@FileName,@Extension,@SizeBytes,@Sha256,@CachePath,@ContentId,@IsInline,@IsRisky);";
                            Add(cmd, "@MessageId", messageId);
                            Add(cmd, "@SourceId", message.SourceId);
                            Add(cmd, "@ParentEntryId", message.EntryId);
                            Add(cmd, "@FileName", attachment.FileName);
                            Add(cmd, "@Extension", attachment.Extension);
                            Add(cmd, "@SizeBytes", attachment.SizeBytes);
                            Add(cmd, "@Sha256", attachment.Sha256);
                            Add(cmd, "@CachePath", attachment.CachePath);
                            Add(cmd, "@ContentId", attachment.ContentId);
                            Add(cmd, "@IsInline", attachment.IsInline ? 1 : 0);
                            Add(cmd, "@IsRisky", attachment.IsRisky ? 1 : 0);
                            cmd.ExecuteNonQuery();
                        }

                // Checked once per message, so after one failed FTS insert the remaining messages
                // of the batch skip the index.
                if (FullTextSearchAvailable)
                {
                    try
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = @"INSERT INTO MessagesFts(rowid,Subject,BodyText,FromAddress,Recipients,AttachmentNames) VALUES(@Id,@Subject,@Body,@From,@Recipients,@Attachments);";
                            // The FTS rowid is set to messageId, which is what lets SearchInternal
                            // join MessagesFts.rowid to m.Id.
                            Add(cmd, "@Id", messageId); Add(cmd, "@Subject", message.Subject); Add(cmd, "@Body", Limit(message.BodyText, 4194304));
                            Add(cmd, "@From", message.FromAddress);
                            // Same text layout as the rebuild in EnsureFullTextIndexConsistency:
                            // "name address" pairs joined by spaces. C# concatenation turns a null
                            // name into an empty string, giving " address", which the SQL side
                            // matches with COALESCE.
                            Add(cmd, "@Recipients", string.Join(" ", (message.Recipients ?? new List<RecipientDto>()).Select(r => r.DisplayName + " " + r.EmailAddress)));
                            Add(cmd, "@Attachments", string.Join(" ", (message.Attachments ?? new List<AttachmentDto>()).Select(a => a.FileName)));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and the message rows stay in the transaction, so
                        // the batch still commits; from now on searches use LIKE for this
                        // instance.
                        FullTextSearchAvailable = false;
                        _logger.Warning("SQLITE_FTS_INSERT_FAILED", nameof(InsertMessageBatch), ex.Message);
                    }
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// A null, empty or whitespace sourceId returns folders of every source; the parameter is only
    /// added when the WHERE clause is, so the two checks must stay alike.
    /// </summary>
    public IReadOnlyList<FolderRecord> GetFolders(string sourceId = null)
    {
        EnsureInitialized();
        var result = new List<FolderRecord>();
        using (var connection = Open())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id,SourceId,LocalKey,ParentLocalKey,EntryId,Name,FolderPath,FolderType,ItemCount FROM Folders" +
                (string.IsNullOrWhiteSpace(sourceId) ? string.Empty : " WHERE SourceId=@SourceId") + " ORDER BY FolderPath;";
            if (!string.IsNullOrWhiteSpace(sourceId)) Add(cmd, "@SourceId", sourceId);
            using (var r = cmd.ExecuteReader()) while (r.Read()) result.Add(MapFolder(r));
        }
        return result;
    }

    /// <summary>
    /// Sorted oldest first by received time, falling back to sent time; SQLite puts NULL first in
    /// ascending order, so messages with neither date come first, and ties go by Id.
    /// </summary>
    public IReadOnlyList<MessageRecord> GetMessages(string sourceId = null)
    {
        EnsureInitialized();
        var result = new List<MessageRecord>();
        using (var connection = Open())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = MessageSelect + (string.IsNullOrWhiteSpace(sourceId) ? string.Empty : " WHERE m.SourceId=@SourceId") +
                " ORDER BY COALESCE(m.ReceivedUtc, m.SentUtc) ASC, m.Id ASC;";
            if (!string.IsNullOrWhiteSpace(sourceId)) Add(cmd, "@SourceId", sourceId);
            using (var r = cmd.ExecuteReader()) while (r.Read()) result.Add(MapMessage(r));
        }
        return result;
    }

    /// <summary>
    /// FTS is tried only when it is available and there is text to match. Any error from the FTS
    /// query, such as a rejected MATCH expression, is logged and the same criteria are run again
    /// with LIKE filters.
    /// </summary>
    public IReadOnlyList<MessageRecord> SearchMessages(SearchCriteria criteria)
    {
        EnsureInitialized();
        if (FullTextSearchAvailable && !string.IsNullOrWhiteSpace(criteria?.Text))
        {
            try { return SearchInternal(criteria, true); }
            catch (Exception ex) { _logger.Warning("SQLITE_FTS_QUERY_FAILED", nameof(SearchMessages), ex.Message); return SearchInternal(criteria, false); }
        }
        return SearchInternal(criteria, false);
    }

    /// <summary>
    /// Builds one WHERE clause from the criteria, each condition joined by AND, with parameters
    /// added to the command as the conditions are added. Text matching uses either the FTS MATCH or
    /// one LIKE group per search term; the other filters are the same in both modes.
    /// </summary>
    private IReadOnlyList<MessageRecord> SearchInternal(SearchCriteria criteria, bool useFts)
    {
        var result = new List<MessageRecord>();
        var where = new List<string>();
        using (var connection = Open())
        using (var cmd = connection.CreateCommand())
        {
            if (!string.IsNullOrWhiteSpace(criteria.Text))
            {
                if (useFts)
                {
                    where.Add("MessagesFts MATCH @Fts");
                    // BuildFtsQuery quotes each term as a phrase and joins them with AND, so the
                    // user's text is not read as FTS5 operators.
                    Add(cmd, "@Fts", BuildFtsQuery(criteria.Text));
                }
                else
                {
                    // Each term, up to 20, gets its own parameter @Like0, @Like1 and so on, and
                    // its group is ANDed with the others, so every term must appear in at least
                    // one field. Example: "invoice march" needs "invoice" somewhere and "march"
                    // somewhere.
                    var terms = SplitSearchTerms(criteria.Text);
                    for (var i = 0; i < terms.Length; i++)
                    {
                        var key = "@Like" + i.ToString(CultureInfo.InvariantCulture);
                        where.Add("(m.Subject LIKE " + key + " ESCAPE '\\' OR m.BodyText LIKE " + key + " ESCAPE '\\' OR m.FromAddress LIKE " + key + " ESCAPE '\\'\n OR m.ToLine LIKE " + key + " ESCAPE '\\' OR m.CcLine LIKE " + key + " ESCAPE '\\'\n OR EXISTS(SELECT 1 FROM Recipients r WHERE r.MessageId=m.Id AND (r.EmailAddress LIKE " + key + " ESCAPE '\\' OR r.DisplayName LIKE " + key + " ESCAPE '\\'))\n OR EXISTS(SELECT 1 FROM Attachments a WHERE a.MessageId=m.Id AND a.FileName LIKE " + key + " ESCAPE '\\'))");
                        // Terms are escaped so %, _ and backslash in the user text match literally
                        // under ESCAPE '\'; then wrapped in % for a substring match. Example:
                        // 50%_off becomes %50\%\_off%.
                        Add(cmd, key, "%" + EscapeLike(terms[i]) + "%");
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(criteria.SourceId)) { where.Add("m.SourceId=@SourceId"); Add(cmd, "@SourceId", criteria.SourceId); }
            if (!string.IsNullOrWhiteSpace(criteria.FolderKey)) { where.Add("m.FolderKey=@FolderKey"); Add(cmd, "@FolderKey", criteria.FolderKey); }
            // The value "All" means no category filter.
            if (!string.IsNullOrWhiteSpace(criteria.Category) && criteria.Category != "All") { where.Add("m.Category=@Category"); Add(cmd, "@Category", criteria.Category); }
            if (!string.IsNullOrWhiteSpace(criteria.FromAddress)) { where.Add("m.FromAddress LIKE @From ESCAPE '\\'"); Add(cmd, "@From", "%" + EscapeLike(criteria.FromAddress.Trim()) + "%"); }
            // Compares ISO UTC strings as text, which orders them by time because Iso always
            // writes the same UTC format. A value whose Kind is not Utc is converted with
            // ToUniversalTime first, which treats Unspecified as local time.
            if (criteria.DateFromUtc.HasValue) { where.Add("COALESCE(m.ReceivedUtc,m.SentUtc)>=@DateFrom"); Add(cmd, "@DateFrom", Iso(criteria.DateFromUtc.Value)); }
            // The upper bound is exclusive and moved one day ahead, so the whole end day is
            // included: DateToUtc at midnight of day N keeps everything before midnight of day
            // N+1.
            if (criteria.DateToUtc.HasValue) { where.Add("COALESCE(m.ReceivedUtc,m.SentUtc)<@DateTo"); Add(cmd, "@DateTo", Iso(criteria.DateToUtc.Value.AddDays(1))); }
            if (criteria.HasAttachments.HasValue) { where.Add("m.HasAttachments=@HasAttachments"); Add(cmd, "@HasAttachments", criteria.HasAttachments.Value ? 1 : 0); }
            if (criteria.ReviewState.HasValue) { where.Add("m.ReviewState=@ReviewState"); Add(cmd, "@ReviewState", (int)criteria.ReviewState.Value); }
            if (criteria.BookmarkedOnly) where.Add("m.IsBookmarked=1");
            // Zero or a negative Limit means 500 rows; larger requests are capped: Limit 20000
            // gives 5000, Limit 50 gives 50. A negative Offset becomes 0.
            var limit = criteria.Limit <= 0 ? 500 : Math.Min(criteria.Limit, 5000);
            var offset = Math.Max(0, criteria.Offset);
            // INNER JOIN keeps only messages that have an FTS row, and MATCH filters that row.
            var selectPrefix = MessageSelect + (useFts ? " INNER JOIN MessagesFts ON MessagesFts.rowid=m.Id" : string.Empty);
            // bm25 weights follow the FTS column order: Subject 10, BodyText 1, FromAddress 5,
            // Recipients 3, AttachmentNames 4. It returns lower values for better matches, so
            // ascending order puts the best hits first; newer messages break ties.
            var orderBy = useFts ? "bm25(MessagesFts, 10.0, 1.0, 5.0, 3.0, 4.0), COALESCE(m.ReceivedUtc,m.SentUtc) DESC, m.Id DESC" : "COALESCE(m.ReceivedUtc,m.SentUtc) DESC, m.Id DESC";
            cmd.CommandText = selectPrefix + (where.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", where)) +
                " ORDER BY " + orderBy + " LIMIT @Limit OFFSET @Offset;";
            Add(cmd, "@Limit", limit); Add(cmd, "@Offset", offset);
            using (var r = cmd.ExecuteReader()) while (r.Read()) result.Add(MapMessage(r));
        }
        return result;
    }


    /// <summary>
    /// Returns null when no row has this Id. The column list repeats MessageSelect, so a column
    /// added there has to be added here too for MapMessage to see it.
    /// </summary>
    public MessageRecord GetMessage(long messageId)
    {
        EnsureInitialized();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT m.Id,m.SourceId,m.FolderKey,m.FolderPath,m.EntryId,m.StoreEntryId,m.ItemClass,m.Category,m.Subject,m.FromName,m.FromAddress,
 m.ToLine,m.CcLine,m.BccLine,m.SentUtc,m.ReceivedUtc,m.BodyText,m.BodyTextPath,m.BodyHtmlPath,m.Headers,m.PreservedHash,m.MimeContent,m.RtfContent,m.InternetMessageId,m.InReplyTo,
 m.ReferencesHeader,m.ConversationTopic,m.ConversationIndex,m.Importance,m.Sensitivity,m.IsRead,m.SizeBytes,m.HasAttachments,m.AttachmentCount,
 m.ReviewState,m.IsBookmarked,m.Tags,m.Notes,m.ItemPropertiesJson FROM Messages m WHERE m.Id=@Id;";
            Add(command, "@Id", messageId);
            using (var reader = command.ExecuteReader()) return reader.Read() ? MapMessage(reader) : null;
        }
    }

    /// <summary>
    /// Ordered by recipient type, then display name; an Id with no recipients gives an empty list.
    /// </summary>
    public IReadOnlyList<RecipientRecord> GetRecipients(long messageId)
    {
        EnsureInitialized();
        var result = new List<RecipientRecord>();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Id,MessageId,RecipientType,DisplayName,EmailAddress FROM Recipients WHERE MessageId=@MessageId ORDER BY RecipientType,DisplayName;";
            Add(command, "@MessageId", messageId);
            using (var reader = command.ExecuteReader()) while (reader.Read()) result.Add(new RecipientRecord { Id = Long(reader, "Id"), MessageId = Long(reader, "MessageId"), RecipientType = Text(reader, "RecipientType"), DisplayName = Text(reader, "DisplayName"), EmailAddress = Text(reader, "EmailAddress") });
        }
        return result;
    }

    /// <summary>
    /// Without an Id, returns every attachment of the case. The join supplies ParentSubject and
    /// keeps only attachments whose message row still exists.
    /// </summary>
    public IReadOnlyList<AttachmentRecord> GetAttachments(long? messageId = null)
    {
        EnsureInitialized();
        var result = new List<AttachmentRecord>();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT a.Id,a.MessageId,a.SourceId,a.ParentEntryId,a.FileName,a.Extension,a.SizeBytes,a.Sha256,a.CachePath,a.ContentId,a.IsInline,a.IsRisky,m.Subject AS ParentSubject
FROM Attachments a INNER JOIN Messages m ON m.Id=a.MessageId" + (messageId.HasValue ? " WHERE a.MessageId=@MessageId" : string.Empty) + " ORDER BY a.FileName;";
            if (messageId.HasValue) Add(command, "@MessageId", messageId.Value);
            using (var reader = command.ExecuteReader()) while (reader.Read()) result.Add(MapAttachment(reader));
        }
        return result;
    }

    /// <summary>
    /// The inner query counts each address once as sender (per message) and once as recipient (per
    /// Recipients row), after trimming and lowercasing; the outer query merges both by address.
    /// Example: an address that sent 3 messages and appears in 2 recipient rows gives SentCount 3,
    /// ReceivedCount 2, and ranks by the total 5. MAX(DisplayName) picks the greatest non-null name
    /// seen.
    /// </summary>
    public IReadOnlyList<ParticipantSummary> GetParticipants(int limit = 500)
    {
        EnsureInitialized();
        var result = new List<ParticipantSummary>();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT EmailAddress, MAX(DisplayName) AS DisplayName,
 SUM(SenderCount) AS SentCount, SUM(RecipientCount) AS ReceivedCount,
 MIN(FirstUtc) AS FirstUtc, MAX(LastUtc) AS LastUtc
FROM (
 SELECT LOWER(TRIM(FromAddress)) AS EmailAddress, MAX(FromName) AS DisplayName, COUNT(*) AS SenderCount, 0 AS RecipientCount,
        MIN(COALESCE(ReceivedUtc,SentUtc)) AS FirstUtc, MAX(COALESCE(ReceivedUtc,SentUtc)) AS LastUtc
 FROM Messages WHERE FromAddress IS NOT NULL AND TRIM(FromAddress)<>'' GROUP BY LOWER(TRIM(FromAddress))
 UNION ALL
 SELECT LOWER(TRIM(r.EmailAddress)) AS EmailAddress, MAX(r.DisplayName) AS DisplayName, 0 AS SenderCount, COUNT(*) AS RecipientCount,
        MIN(COALESCE(m.ReceivedUtc,m.SentUtc)) AS FirstUtc, MAX(COALESCE(m.ReceivedUtc,m.SentUtc)) AS LastUtc
 FROM Recipients r INNER JOIN Messages m ON m.Id=r.MessageId
 WHERE r.EmailAddress IS NOT NULL AND TRIM(r.EmailAddress)<>'' GROUP BY LOWER(TRIM(r.EmailAddress))
) p GROUP BY EmailAddress ORDER BY (SUM(SenderCount)+SUM(RecipientCount)) DESC LIMIT @Limit;";
            // Limit is clamped to 1..5000: 0 gives 1, 9999 gives 5000.
            Add(command, "@Limit", Math.Max(1, Math.Min(limit, 5000)));
            using (var reader = command.ExecuteReader()) while (reader.Read()) result.Add(new ParticipantSummary { EmailAddress = Text(reader, "EmailAddress"), DisplayName = Text(reader, "DisplayName"), SentCount = Int(reader, "SentCount"), ReceivedCount = Int(reader, "ReceivedCount"), FirstCommunicationUtc = Date(reader, "FirstUtc"), LastCommunicationUtc = Date(reader, "LastUtc") });
        }
        return result;
    }

    /// <summary>
    /// Groups messages by the first ten characters of their received-or-sent ISO string, which is
    /// the UTC day. Each message is counted once: as received when ReceivedUtc is set, otherwise as
    /// sent when only SentUtc is set. Messages with neither date are left out.
    /// </summary>
    public IReadOnlyList<TimelinePoint> GetTimeline()
    {
        EnsureInitialized();
        var result = new List<TimelinePoint>();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT substr(COALESCE(ReceivedUtc,SentUtc),1,10) AS Day,
 SUM(CASE WHEN ReceivedUtc IS NULL AND SentUtc IS NOT NULL THEN 1 ELSE 0 END) AS SentCount,
 SUM(CASE WHEN ReceivedUtc IS NOT NULL THEN 1 ELSE 0 END) AS ReceivedCount,
 SUM(AttachmentCount) AS AttachmentCount
FROM Messages WHERE COALESCE(ReceivedUtc,SentUtc) IS NOT NULL
GROUP BY substr(COALESCE(ReceivedUtc,SentUtc),1,10) ORDER BY Day;";
            using (var reader = command.ExecuteReader()) while (reader.Read())
            {
                DateTime day;
                // The day string is read as UTC midnight; a row whose day text does not parse is
                // skipped rather than failing the whole timeline.
                if (DateTime.TryParse(Text(reader, "Day"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out day))
                    result.Add(new TimelinePoint { DateUtc = day, SentCount = Int(reader, "SentCount"), ReceivedCount = Int(reader, "ReceivedCount"), AttachmentCount = Int(reader, "AttachmentCount") });
            }
        }
        return result;
    }

    /// <summary>
    /// One query of scalar subqueries returns all counts in a single row.
    /// </summary>
    public CaseStatistics GetStatistics()
    {
        EnsureInitialized();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT
 (SELECT COUNT(*) FROM PstSources) AS SourceCount,
 (SELECT COUNT(*) FROM Folders) AS FolderCount,
 (SELECT COUNT(*) FROM Messages) AS MessageCount,
 (SELECT COUNT(*) FROM Attachments) AS AttachmentCount,
 (SELECT COUNT(*) FROM Messages WHERE IsBookmarked=1) AS BookmarkCount,
 (SELECT COALESCE(SUM(SizeBytes),0) FROM Attachments) AS AttachmentBytes,
  (SELECT COUNT(*) FROM (
    SELECT LOWER(TRIM(FromAddress)) AS E FROM Messages WHERE FromAddress IS NOT NULL AND TRIM(FromAddress)<>''
    UNION SELECT LOWER(TRIM(EmailAddress)) AS E FROM Recipients WHERE EmailAddress IS NOT NULL AND TRIM(EmailAddress)<>''
  )) AS ParticipantCount,
  (SELECT COUNT(*) FROM Messages WHERE Category='Email' OR Category IS NULL OR Category='') AS EmailCount,
  (SELECT COUNT(*) FROM Messages WHERE Category='Contacts') AS ContactCount,
  (SELECT COUNT(*) FROM Messages WHERE Category='Calendar') AS CalendarCount,
  (SELECT COUNT(*) FROM Messages WHERE Category='Tasks') AS TaskCount,
  (SELECT COUNT(*) FROM Messages WHERE Category='Notes') AS NoteCount,
  (SELECT COUNT(*) FROM Messages WHERE Category='Journal') AS JournalCount;";
            using (var reader = command.ExecuteReader()) if (reader.Read()) return new CaseStatistics { SourceCount = Int(reader, "SourceCount"), FolderCount = Int(reader, "FolderCount"), MessageCount = Int(reader, "MessageCount"), AttachmentCount = Int(reader, "AttachmentCount"), BookmarkCount = Int(reader, "BookmarkCount"), AttachmentBytes = Long(reader, "AttachmentBytes"), ParticipantCount = Int(reader, "ParticipantCount"), EmailCount = Int(reader, "EmailCount"), ContactCount = Int(reader, "ContactCount"), CalendarCount = Int(reader, "CalendarCount"), TaskCount = Int(reader, "TaskCount"), NoteCount = Int(reader, "NoteCount"), JournalCount = Int(reader, "JournalCount") };
        }
        // A zeroed record is returned if the reader gives no row.
        return new CaseStatistics();
    }

    /// <summary>
    /// Overwrites all four review fields at once, so the caller must pass the current tags and
    /// notes too or they are replaced. Id is the primary key, so at most one row changes; zero rows
    /// means the message was removed and an exception is thrown.
    /// </summary>
    public void UpdateReview(MessageReviewUpdate update)
    {
        EnsureInitialized();
        if (update == null) throw new ArgumentNullException(nameof(update));
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"UPDATE Messages SET ReviewState=@State,IsBookmarked=@Bookmark,Tags=@Tags,Notes=@Notes WHERE Id=@Id;";
            Add(command, "@State", (int)update.ReviewState); Add(command, "@Bookmark", update.IsBookmarked ? 1 : 0); Add(command, "@Tags", update.Tags); Add(command, "@Notes", update.Notes); Add(command, "@Id", update.MessageId);
            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("The selected message no longer exists in the case index.");
        }
    }

    /// <summary>
    /// Stores the sequence number and hash fields exactly as given; nothing here computes or checks
    /// them.
    /// </summary>
    public void AppendAudit(AuditEventRecord record)
    {
        EnsureInitialized();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"INSERT INTO AuditEvents(TimestampUtc,CaseId,SourceId,EventCode,Operation,Details,CorrelationId,Level,SequenceNumber,PreviousRecordHash,RecordHash)
VALUES(@TimestampUtc,@CaseId,@SourceId,@EventCode,@Operation,@Details,@CorrelationId,@Level,@SequenceNumber,@PreviousRecordHash,@RecordHash);";
            Add(command, "@TimestampUtc", Iso(record.TimestampUtc)); Add(command, "@CaseId", record.CaseId); Add(command, "@EventCode", record.EventCode); Add(command, "@SourceId", record.SourceId); Add(command, "@Operation", record.Operation);
            // Details longer than 8000 characters are stored cut to their first 8000.
            Add(command, "@Details", Limit(record.Details, 8000)); Add(command, "@CorrelationId", record.CorrelationId); Add(command, "@Level", record.Level);
            Add(command, "@SequenceNumber", record.SequenceNumber); Add(command, "@PreviousRecordHash", record.PreviousRecordHash); Add(command, "@RecordHash", record.RecordHash);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Newest events first by Id. With a sourceId, events for that source and case-wide events
    /// (SourceId NULL or empty) are both returned. The limit is clamped to 1..10000.
    /// </summary>
    public IReadOnlyList<AuditEventRecord> GetAuditEvents(int limit = 1000, string sourceId = null)
    {
        EnsureInitialized();
        var result = new List<AuditEventRecord>();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = string.IsNullOrWhiteSpace(sourceId)
                ? "SELECT Id,TimestampUtc,CaseId,SourceId,EventCode,Operation,Details,CorrelationId,Level,SequenceNumber,PreviousRecordHash,RecordHash FROM AuditEvents ORDER BY Id DESC LIMIT @Limit;"
                : "SELECT Id,TimestampUtc,CaseId,SourceId,EventCode,Operation,Details,CorrelationId,Level,SequenceNumber,PreviousRecordHash,RecordHash FROM AuditEvents WHERE (SourceId=@SourceId OR SourceId IS NULL OR SourceId='') ORDER BY Id DESC LIMIT @Limit;";
            Add(command, "@Limit", Math.Max(1, Math.Min(limit, 10000)));
            if (!string.IsNullOrWhiteSpace(sourceId)) Add(command, "@SourceId", sourceId);
            using (var reader = command.ExecuteReader()) while (reader.Read()) result.Add(new AuditEventRecord { Id = Long(reader, "Id"), TimestampUtc = Date(reader, "TimestampUtc") ?? DateTime.MinValue, CaseId = Text(reader, "CaseId"), SourceId = Text(reader, "SourceId"), EventCode = Text(reader, "EventCode"), Operation = Text(reader, "Operation"), Details = Text(reader, "Details"), CorrelationId = Text(reader, "CorrelationId"), Level = Text(reader, "Level"), SequenceNumber = Long(reader, "SequenceNumber"), PreviousRecordHash = Text(reader, "PreviousRecordHash"), RecordHash = Text(reader, "RecordHash") });
        }
        return result;
    }

    /// <summary>
    /// Removes one source's messages and folders in one transaction; the PstSources row itself is
    /// not touched.
    /// </summary>
    public void ClearSourceIndex(string sourceId)
    {
        EnsureInitialized();
        using (var connection = Open())
        using (var transaction = connection.BeginTransaction())
        {
            // The FTS rows must be deleted first: the subquery finds them through Messages, and
            // once those messages are gone nothing would match and the FTS rows would remain.
            if (FullTextSearchAvailable)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM MessagesFts WHERE rowid IN (SELECT Id FROM Messages WHERE SourceId=@SourceId);";
                    Add(command, "@SourceId", sourceId);
                    // An FTS failure only clears the flag; the message and folder deletes still
                    // run and commit.
                    try { command.ExecuteNonQuery(); } catch { FullTextSearchAvailable = false; }
                }
            }
            // Foreign keys are on for every connection, so deleting the messages also deletes
            // their Recipients and Attachments rows through ON DELETE CASCADE.
            Execute(connection, transaction, "DELETE FROM Messages WHERE SourceId=@SourceId;", new SQLiteParameter("@SourceId", sourceId));
            Execute(connection, transaction, "DELETE FROM Folders WHERE SourceId=@SourceId;", new SQLiteParameter("@SourceId", sourceId));
            transaction.Commit();
        }
    }

    /// <summary>
    /// Reads by column name, so the order in the SELECT does not matter but the names do. The
    /// stored IsRead flag goes into WasReadInSource and IsRead starts as false. ItemPropertiesJson
    /// goes through TryText, which gives null when the column is missing from the result.
    /// </summary>
    private static MessageRecord MapMessage(System.Data.IDataRecord r)
    {
        return new MessageRecord
        {
            Id=Long(r,"Id"), SourceId=Text(r,"SourceId"), FolderKey=Text(r,"FolderKey"), FolderPath=Text(r,"FolderPath"), EntryId=Text(r,"EntryId"),
            StoreEntryId=Text(r,"StoreEntryId"), ItemClass=Text(r,"ItemClass"), Category=Text(r,"Category"), Subject=Text(r,"Subject"), FromName=Text(r,"FromName"),
            FromAddress=Text(r,"FromAddress"), ToLine=Text(r,"ToLine"), CcLine=Text(r,"CcLine"), BccLine=Text(r,"BccLine"),
            SentUtc=Date(r,"SentUtc"), ReceivedUtc=Date(r,"ReceivedUtc"), BodyText=Text(r,"BodyText"), BodyTextPath=Text(r,"BodyTextPath"),
            BodyHtmlPath=Text(r,"BodyHtmlPath"), Headers=Text(r,"Headers"), PreservedHash=Text(r,"PreservedHash"), MimeContent=Text(r,"MimeContent"), RtfContent=Text(r,"RtfContent"), InternetMessageId=Text(r,"InternetMessageId"),
            InReplyTo=Text(r,"InReplyTo"), ReferencesHeader=Text(r,"ReferencesHeader"), ConversationTopic=Text(r,"ConversationTopic"), ConversationIndex=Text(r,"ConversationIndex"),
            Importance=Int(r,"Importance"), Sensitivity=Int(r,"Sensitivity"), WasReadInSource=Int(r,"IsRead") != 0, IsRead=false, SizeBytes=Long(r,"SizeBytes"), HasAttachments=Int(r,"HasAttachments") != 0,
            AttachmentCount=Int(r,"AttachmentCount"), ReviewState=(ReviewState)Int(r,"ReviewState"), IsBookmarked=Int(r,"IsBookmarked") != 0, Tags=Text(r,"Tags"), Notes=Text(r,"Notes"), ItemPropertiesJson=TryText(r,"ItemPropertiesJson")
        };
    }
    private static FolderRecord MapFolder(System.Data.IDataRecord r) { return new FolderRecord { Id=Long(r,"Id"), SourceId=Text(r,"SourceId"), LocalKey=Text(r,"LocalKey"), ParentLocalKey=Text(r,"ParentLocalKey"), EntryId=Text(r,"EntryId"), Name=Text(r,"Name"), FolderPath=Text(r,"FolderPath"), FolderType=Text(r,"FolderType"), ItemCount=Int(r,"ItemCount") }; }
    private static AttachmentRecord MapAttachment(System.Data.IDataRecord r) { return new AttachmentRecord { Id=Long(r,"Id"), MessageId=Long(r,"MessageId"), SourceId=Text(r,"SourceId"), ParentEntryId=Text(r,"ParentEntryId"), ParentSubject=Text(r,"ParentSubject"), FileName=Text(r,"FileName"), Extension=Text(r,"Extension"), SizeBytes=Long(r,"SizeBytes"), Sha256=Text(r,"Sha256"), CachePath=Text(r,"CachePath"), ContentId=Text(r,"ContentId"), IsInline=Int(r,"IsInline") != 0, IsRisky=Int(r,"IsRisky") != 0 }; }
    /// <summary>
    /// A missing or unparseable ImportedUtc becomes DateTime.MinValue, while IndexedUtc stays null.
    /// </summary>
    private static PstSourceRecord MapSource(System.Data.IDataRecord r) { return new PstSourceRecord { Id=Text(r,"Id"), CaseId=Text(r,"CaseId"), OriginalPath=Text(r,"OriginalPath"), WorkingPath=Text(r,"WorkingPath"), DisplayName=Text(r,"DisplayName"), SizeBytes=Long(r,"SizeBytes"), OriginalSha256=Text(r,"OriginalSha256"), WorkingSha256=Text(r,"WorkingSha256"), ClosingSha256=Text(r,"ClosingSha256"), WorkingCopyChanged=Int(r,"WorkingCopyChanged") != 0, ImportedUtc=Date(r,"ImportedUtc") ?? DateTime.MinValue, IndexedUtc=Date(r,"IndexedUtc"), IndexStatus=Text(r,"IndexStatus"), FolderCount=Int(r,"FolderCount"), MessageCount=Int(r,"MessageCount"), AttachmentCount=Int(r,"AttachmentCount") }; }

    private SQLiteConnection Open()
    {
        var connection = new SQLiteConnection(_connectionString);
        connection.Open();
        using (var command = connection.CreateCommand()) { command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; command.ExecuteNonQuery(); }
        return connection;
    }
    /// <summary>
    /// A null transaction runs the statement on its own; parameters are optional.
    /// </summary>
    private static void Execute(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params SQLiteParameter[] parameters)
    {
        using (var cmd = connection.CreateCommand()) { cmd.Transaction = transaction; cmd.CommandText = sql; if (parameters != null) cmd.Parameters.AddRange(parameters); cmd.ExecuteNonQuery(); }
    }
    private static void Add(SQLiteCommand command, string name, object value) { command.Parameters.AddWithValue(name, Value(value)); }
    /// <summary>
    /// Maps null to DBNull so the parameter is sent as SQL NULL.
    /// </summary>
    private static object Value(object value) { return value ?? DBNull.Value; }
    /// <summary>
    /// Uses the round-trip "o" format, which for UTC values ends in Z; UTC values are written as
    /// they are, other kinds are converted first.
    /// </summary>
    private static string Iso(DateTime value) { return value.Kind == DateTimeKind.Utc ? value.ToString("o") : value.ToUniversalTime().ToString("o"); }
    private static object IsoNullable(DateTime? value) { return value.HasValue ? (object)Iso(value.Value) : DBNull.Value; }
    /// <summary>
    /// Null, empty and short strings are returned unchanged; longer ones are cut to exactly max
    /// characters.
    /// </summary>
    private static string Limit(string value, int max) { return !string.IsNullOrEmpty(value) && value.Length > max ? value.Substring(0, max) : value; }
    /// <summary>
    /// Backslash is doubled first, so the backslashes added for % and _ are not escaped again.
    /// Matches the ESCAPE '\' clauses in SearchInternal.
    /// </summary>
    private static string EscapeLike(string value) { return value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_"); }
    /// <summary>
    /// Splits on spaces, tabs and line breaks, drops empty parts and keeps at most the first 20
    /// terms; null text gives an empty array.
    /// </summary>
    private static string[] SplitSearchTerms(string text)
    {
        return (text ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim()).Where(t => t.Length > 0).Take(20).ToArray();
    }
    /// <summary>
    /// Each term becomes a quoted FTS5 string with inner quotes doubled, joined by AND. Example:
    /// foo "bar becomes "foo" AND """bar". With no terms it returns an empty quoted string.
    /// </summary>
    private static string BuildFtsQuery(string text)
    {
        var terms = SplitSearchTerms(text).Select(t => t.Replace("\"", "\"\"")).ToArray();
        return terms.Length == 0 ? "\"\"" : string.Join(" AND ", terms.Select(t => "\"" + t + "\""));
    }

    /// <summary>
    /// Compares Messages with MessagesFts in four counts: total rows in each, messages without an
    /// FTS row, and FTS rows without a message. Any difference triggers a full rebuild. Example:
    /// 100 messages, 98 FTS rows and 2 missing leads to a rebuild.
    /// </summary>
    private static void EnsureFullTextIndexConsistency(SQLiteConnection connection)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT
 (SELECT COUNT(*) FROM Messages),
 (SELECT COUNT(*) FROM MessagesFts),
 (SELECT COUNT(*) FROM Messages m LEFT JOIN MessagesFts f ON f.rowid=m.Id WHERE f.rowid IS NULL),
 (SELECT COUNT(*) FROM MessagesFts f LEFT JOIN Messages m ON m.Id=f.rowid WHERE m.Id IS NULL);";
            using (var reader = command.ExecuteReader())
            {
                // The reader is closed when this block ends, before the rebuild transaction starts
                // on the same connection.
                if (!reader.Read()) return;
                var messages = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
                var ftsRows = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
                var missing = Convert.ToInt64(reader.GetValue(2), CultureInfo.InvariantCulture);
                var orphans = Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture);
                if (messages == ftsRows && missing == 0 && orphans == 0) return;
            }
        }
        // Deletes every FTS row and regenerates it from Messages inside one transaction, so a
        // failure leaves the old index as it was.
        using (var transaction = connection.BeginTransaction())
        {
            Execute(connection, transaction, "DELETE FROM MessagesFts;");
            // Builds the same text as InsertMessageBatch: recipients as "name address" pairs and
            // attachment names joined by spaces, with COALESCE standing in for missing values.
            Execute(connection, transaction,
                @"INSERT INTO MessagesFts(rowid,Subject,BodyText,FromAddress,Recipients,AttachmentNames)
SELECT m.Id,m.Subject,m.BodyText,m.FromAddress,
 COALESCE((SELECT GROUP_CONCAT(COALESCE(r.DisplayName,'') || ' ' || COALESCE(r.EmailAddress,''),' ') FROM Recipients r WHERE r.MessageId=m.Id),''),
 COALESCE((SELECT GROUP_CONCAT(COALESCE(a.FileName,''),' ') FROM Attachments a WHERE a.MessageId=m.Id),'')
FROM Messages m;");
            transaction.Commit();
        }
    }
    /// <summary>
    /// NULL becomes null; any other stored type is turned into a string with invariant culture.
    /// </summary>
    private static string Text(System.Data.IDataRecord r, string name) { int i=r.GetOrdinal(name); return r.IsDBNull(i)?null:Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
    /// <summary>
    /// Returns null both for NULL and when the column is not in the result, since GetOrdinal throws
    /// for an unknown name.
    /// </summary>
    private static string TryText(System.Data.IDataRecord r, string name)
    {
        try { int i=r.GetOrdinal(name); return r.IsDBNull(i)?null:Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
        catch { return null; }
    }
    private static void EnsureColumn(SQLiteConnection connection, string table, string column, string type)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(" + table + ");";
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    if (string.Equals(Convert.ToString(reader["name"], CultureInfo.InvariantCulture), column, StringComparison.OrdinalIgnoreCase)) return;
        }
        Execute(connection, null, "ALTER TABLE " + table + " ADD COLUMN " + column + " " + type + ";");
    }
    /// <summary>
    /// NULL reads as 0, as in Long below.
    /// </summary>
    private static int Int(System.Data.IDataRecord r, string name) { int i=r.GetOrdinal(name); return r.IsDBNull(i)?0:Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture); }
    private static long Long(System.Data.IDataRecord r, string name) { int i=r.GetOrdinal(name); return r.IsDBNull(i)?0L:Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture); }
    /// <summary>
    /// Text gives null for NULL, TryParse then fails and the result is null. Parsed values keep
    /// their stored kind and are returned in UTC.
    /// </summary>
    private static DateTime? Date(System.Data.IDataRecord r, string name) { DateTime d; return DateTime.TryParse(Text(r,name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)?(DateTime?)d.ToUniversalTime():null; }
    /// <summary>
    /// Lets callers skip an explicit Initialize: the first data call runs it.
    /// </summary>
    private void EnsureInitialized() { ThrowIfDisposed(); if (!_initialized) Initialize(); }
    private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException(nameof(SqliteCaseRepository)); }
    /// <summary>
    /// Later calls throw ObjectDisposedException. ClearAllPools is static, so it clears pooled
    /// connections for every database in the process, not just this one.
    /// </summary>
    public void Dispose() { _disposed = true; SQLiteConnection.ClearAllPools(); }
}

/*
 * Appends audit events to a case as a hash chain. Each record takes the next sequence number and
 * the previous record's hash, then gets its own SHA-256 over its fields. Append reads the last
 * JSON line of the machine log, fills those chain fields on the passed record, writes it as one
 * JSON line, and adds a readable text block to a separate trail file. Both writes happen under one
 * lock, so appends through the same writer instance cannot interleave or reuse a sequence number.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Storage
{
    internal sealed class ForensicAuditLogWriter
    {
        private readonly object _gate = new object();

        public void Append(string caseRoot, AuditEventRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            var path = CasePaths.AuditLog(caseRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            lock (_gate)
            {
                var last = ReadLastRecord(path);
                // In a missing or empty log the record gets number 1 and an empty previous hash.
                // Otherwise numbering continues from the last line; for example, 41 is followed by
                // 42.
                record.SequenceNumber = last == null ? 1 : last.SequenceNumber + 1;
                record.PreviousRecordHash = last?.RecordHash ?? string.Empty;
                record.RecordHash = ComputeHash(record);
                AppendRecord(path, record);
                AppendReadableRecord(CasePaths.AuditTrail(caseRoot), record);
            }
        }

        /// <summary>
        /// DataContractJsonSerializer emits the record as one line of JSON, so each record takes
        /// exactly one line. WriteThrough and Flush(true) push it to disk before the method
        /// returns, and FileShare.Read lets readers open the file meanwhile.
        /// </summary>
        private static void AppendRecord(string path, AuditEventRecord record)
        {
            var serializer = new DataContractJsonSerializer(typeof(AuditEventRecord));
            using (var json = new MemoryStream())
            {
                serializer.WriteObject(json, record);
                var line = Encoding.UTF8.GetString(json.ToArray());
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.WriteLine(line);
                    writer.Flush();
                    stream.Flush(true);
                }
            }
        }

        /// <summary>
        /// Only the last non-blank line is read. If it fails to parse, the exception is thrown
        /// before anything is written, so nothing is chained onto an unreadable record.
        /// </summary>
        private static AuditEventRecord ReadLastRecord(string path)
        {
            if (!File.Exists(path)) return null;
            var last = File.ReadLines(path).LastOrDefault(line => !string.IsNullOrWhiteSpace(line));
            if (string.IsNullOrWhiteSpace(last)) return null;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(AuditEventRecord));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(last)))
                    return serializer.ReadObject(stream) as AuditEventRecord;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("The existing forensic audit log ends with an invalid record. It was not modified.", ex);
            }
        }

        private static void AppendReadableRecord(string path, AuditEventRecord record)
        {
            // The header is written only when the trail file is new or empty.
            bool needsHeader = !File.Exists(path) || new FileInfo(path).Length == 0;
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                if (needsHeader)
                {
                    writer.WriteLine("PST Viewer Audit Trail");
                    writer.WriteLine("This is a readable copy of the case audit history. Hashes are integrity checks, not encryption.");
                    writer.WriteLine();
                }
                writer.WriteLine(new string('-', 80));
                writer.WriteLine("Record number : " + record.SequenceNumber.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine("Date and time : " + record.TimestampUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
                writer.WriteLine("Category      : " + record.CategoryDisplay);
                writer.WriteLine("Outcome       : " + record.OutcomeDisplay);
                writer.WriteLine("Event         : " + Text(record.EventCode));
                writer.WriteLine("Operation     : " + Text(record.Operation));
                writer.WriteLine("Details       : " + Text(record.Details));
                if (!string.IsNullOrWhiteSpace(record.SourceId)) writer.WriteLine("PST source    : " + Text(record.SourceId));
                if (!string.IsNullOrWhiteSpace(record.CorrelationId)) writer.WriteLine("Correlation   : " + Text(record.CorrelationId));
                writer.WriteLine("Previous hash : " + (string.IsNullOrWhiteSpace(record.PreviousRecordHash) ? "(first record)" : record.PreviousRecordHash));
                writer.WriteLine("Record hash   : " + record.RecordHash);
                writer.WriteLine();
                writer.Flush();
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Fields are joined with "|", but each one carries a length prefix, so a "|" inside a
        /// value cannot shift the field boundaries. For example, Field("a|b") gives "3:a|b" and
        /// null gives "0:". The timestamp is written in round-trip "o" format in UTC, and the
        /// result is lowercase hex.
        /// </summary>
        private static string ComputeHash(AuditEventRecord record)
        {
            var payload = string.Join("|", new[]
            {
                record.SequenceNumber.ToString(CultureInfo.InvariantCulture), Field(record.TimestampUtc.ToUniversalTime().ToString("o")),
                Field(record.CaseId), Field(record.SourceId), Field(record.EventCode), Field(record.Operation),
                Field(record.Details), Field(record.CorrelationId), Field(record.Level), Field(record.PreviousRecordHash)
            });
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(value => value.ToString("x2")));
        }

        private static string Field(string value)
        {
            value = value ?? string.Empty;
            return value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value;
        }

        /// <summary>
        /// Keeps each value on one line of the trail. Blank values print as "(not available)".
        /// </summary>
        private static string Text(string value) => string.IsNullOrWhiteSpace(value)
            ? "(not available)"
            : value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
    }
}

/*
 * Checks CaseFileStore's case workspace handling: creating a case folder with a manifest, making a
 * hash-verified working copy of a source PST, loading and deleting cases, and the hash-chained
 * audit log. Each test works in its own TempFolder. The audit tests reread the log as JSON lines
 * with DataContractJsonSerializer and check sequence numbers and hash links.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Domain;
using PstViewer.Infrastructure.Storage;
using Xunit;

namespace PstViewer.Tests.Storage
{
    public class CaseFileStoreTests
    {
        private readonly CaseFileStore _store = new CaseFileStore();

        [Fact]
        public async Task CreateCase_MakesWorkspaceWithManifestAndVerifiedWorkingCopy()
        {
            using var temp = new TempFolder();
            var source = temp.File("mail.pst", "pretend PST bytes");

            // Reference and Name are trimmed, and "/" becomes "_" in the folder name. This gives
            // "REF_7 - Fraud" inside a "PST Viewer Pro" container.
            var created = _store.CreateCase(new NewCaseRequest { Reference = " REF/7 ", Name = " Fraud ", OutputBaseFolder = temp.Path });
            var copy = await _store.CreateVerifiedWorkingCopyAsync(created, source, null, CancellationToken.None);

            Assert.Equal(Path.Combine(temp.Path, "PST Viewer Pro", "REF_7 - Fraud"), created.RootPath);
            Assert.True(File.Exists(CasePaths.Manifest(created.RootPath)));
            Assert.Equal(Path.Combine(CasePaths.WorkingCopies(created.RootPath), "mail.pst"), copy.WorkingPath);
            // The recorded hash is that of the source, and the working copy matches it byte for
            // byte.
            Assert.Equal(_store.ComputeSha256(source), copy.OriginalSha256);
            Assert.Equal(copy.OriginalSha256, _store.ComputeSha256(copy.WorkingPath));

            // A moved case resolves from where it now sits.
            var moved = Path.Combine(temp.Path, "moved");
            Directory.Move(created.RootPath, moved);
            var loaded = _store.LoadManifest(moved);
            // The manifest keeps the reference with its "/". RootPath is the folder it was loaded
            // from, not the one it was created in.
            Assert.Equal((created.Id, "REF/7", "Fraud", moved), (loaded.Id, loaded.Reference, loaded.Name, loaded.RootPath));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        public void CreateCase_WithoutName_Throws(string? name)
        {
            using var temp = new TempFolder();
            Assert.Throws<InvalidOperationException>(() => _store.CreateCase(new NewCaseRequest { Name = name, OutputBaseFolder = temp.Path }));
        }

        [Fact]
        public void CreateCase_NeverReusesAFolder_AndDoesNotNestTheContainer()
        {
            using var temp = new TempFolder();
            var container = Path.Combine(temp.Path, "PST Viewer Pro");
            // OutputBaseFolder is already named like the container.
            var request = new NewCaseRequest { Reference = "R", Name = "N", OutputBaseFolder = container };

            var first = _store.CreateCase(request);
            var second = _store.CreateCase(request);

            // The case goes straight into the given folder, with no second "PST Viewer Pro" level.
            Assert.Equal(Path.Combine(container, "R - N"), first.RootPath);
            // Repeating the same request adds " (2)" rather than reusing the first folder.
            Assert.Equal(Path.Combine(container, "R - N (2)"), second.RootPath);
        }

        [Fact]
        public async Task WorkingCopy_NeverOverwritesAnEarlierImport()
        {
            using var temp = new TempFolder();
            var created = _store.CreateCase(new NewCaseRequest { Name = "Case", OutputBaseFolder = temp.Path });
            var first = await _store.CreateVerifiedWorkingCopyAsync(created, temp.File("a.pst", "first"), null, CancellationToken.None);
            // The source changes between the two imports but keeps the same name.
            File.WriteAllText(Path.Combine(temp.Path, "a.pst"), "second");

            var second = await _store.CreateVerifiedWorkingCopyAsync(created, Path.Combine(temp.Path, "a.pst"), null, CancellationToken.None);

            // The suffix goes before the extension.
            Assert.Equal("a (2).pst", Path.GetFileName(second.WorkingPath));
            // The earlier working copy still holds its original content.
            Assert.Equal("first", File.ReadAllText(first.WorkingPath));
        }

        [Fact]
        public void LoadManifest_OnAFolderWithoutManifest_Throws()
        {
            using var temp = new TempFolder();
            Assert.Throws<FileNotFoundException>(() => _store.LoadManifest(temp.Path));
        }

        [Fact]
        public void DeleteCase_RemovesACase_AndRefusesAnyOtherFolder()
        {
            using var temp = new TempFolder();
            var created = _store.CreateCase(new NewCaseRequest { Name = "Case", OutputBaseFolder = temp.Path });

            // The temp folder contains a case but is not one itself, so deleting it is refused;
            // the check below confirms it survived.
            Assert.Throws<InvalidOperationException>(() => _store.DeleteCase(temp.Path));
            _store.DeleteCase(created.RootPath);

            Assert.True(Directory.Exists(temp.Path));
            Assert.False(Directory.Exists(created.RootPath));
        }

        [Fact]
        public void AuditFile_LinksEachRecordToThePreviousHash_AcrossStoreInstances()
        {
            using var temp = new TempFolder();
            var created = _store.CreateCase(new NewCaseRequest { Name = "Case", OutputBaseFolder = temp.Path });

            _store.AppendAuditFile(created.RootPath, Audit("CASE_CREATED"));
            _store.AppendAuditFile(created.RootPath, Audit("PST_IMPORTED"));
            // A fresh store instance continues the chain, so the last hash and sequence number are
            // read from the file rather than held in memory.
            new CaseFileStore().AppendAuditFile(created.RootPath, Audit("SEARCH_RUN"));

            var records = File.ReadAllLines(CasePaths.AuditLog(created.RootPath)).Select(Parse).ToList();
            Assert.Equal(new long[] { 1, 2, 3 }, records.Select(r => r.SequenceNumber));
            // The first record links to an empty previous hash.
            Assert.Equal(string.Empty, records[0].PreviousRecordHash);
            Assert.Equal(records[0].RecordHash, records[1].PreviousRecordHash);
            Assert.Equal(records[1].RecordHash, records[2].PreviousRecordHash);
            // Three distinct 64-character hashes, the length of a SHA-256 hex string.
            Assert.Equal(3, records.Select(r => r.RecordHash).Distinct().Count(h => h.Length == 64));
            // The readable trail shows "(first record)" in place of the empty previous hash.
            Assert.Contains("Previous hash : (first record)", File.ReadAllText(CasePaths.AuditTrail(created.RootPath)));
        }

        [Fact]
        public void AuditFile_WithADamagedLastRecord_IsNotExtended()
        {
            using var temp = new TempFolder();
            var created = _store.CreateCase(new NewCaseRequest { Name = "Case", OutputBaseFolder = temp.Path });
            _store.AppendAuditFile(created.RootPath, Audit("CASE_CREATED"));
            var log = CasePaths.AuditLog(created.RootPath);
            // Appends a truncated JSON line after the valid record.
            File.AppendAllText(log, "{\"SequenceNumber\":2,\"RecordHash\":\"ed" + Environment.NewLine);
            var before = File.ReadAllText(log);

            // The append is refused with InvalidDataException, and the log stays byte-for-byte as
            // it was.
            Assert.Throws<InvalidDataException>(() => _store.AppendAuditFile(created.RootPath, Audit("PST_IMPORTED")));
            Assert.Equal(before, File.ReadAllText(log));
        }

        private static AuditEventRecord Audit(string code) => new AuditEventRecord
        {
            TimestampUtc = DateTime.UtcNow, CaseId = "c1", EventCode = code, Operation = "Test", Details = "d", Level = "Information"
        };

        /// <summary>
        /// Each line of the log is parsed as one standalone JSON object.
        /// </summary>
        private static AuditEventRecord Parse(string line)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(line));
            return (AuditEventRecord)new DataContractJsonSerializer(typeof(AuditEventRecord)).ReadObject(stream);
        }
    }
}

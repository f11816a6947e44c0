/*
 * Plain settable record for one folder of a source: its keys, entry id, name, path, type and item
 * count, with no behaviour.
 */
namespace PstViewer.Domain
{
    public sealed class FolderRecord
    {
        public long Id { get; set; }
        public string SourceId { get; set; } = null!;
        public string LocalKey { get; set; } = null!;
        public string? ParentLocalKey { get; set; }
        public string? EntryId { get; set; }
        public string Name { get; set; } = null!;
        public string FolderPath { get; set; } = null!;
        public string FolderType { get; set; } = null!;
        public int ItemCount { get; set; }
    }
}

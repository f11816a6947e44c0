// Stand-in for the PstBuilder.Messaging library: own minimal Unicode PST writer written from [MS-PST]; not the original library.
// This file: the messaging layer ([MS-PST] 2.4) for one output file - message store, name-to-id map, table templates,
// root folder, IPM subtree, Search Root, Deleted Items, user folders, messages with recipients, extra (tagged and
// named) properties, file and embedded-message attachments, and the size estimate a split session uses before adding
// a message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PstBuilder.Messaging;

internal sealed class PstPart : IDisposable
{
    private const uint RowId = 0x67F20003, RowVer = 0x67F30003;
    private const int TableText = 255;   // table cells hold at most this many characters; the message keeps the whole text

    private static readonly uint[] HierarchyCols = { RowId, RowVer, 0x3001001F, 0x36020003, 0x36030003, 0x360A000B, 0x3613001F };
    private static readonly uint[] ContentsCols =
    {
        RowId, RowVer, 0x00170003, 0x001A001F, 0x00360003, 0x0037001F, 0x00390040, 0x0042001F,
        0x0E03001F, 0x0E04001F, 0x0E060040, 0x0E070003, 0x0E080003, 0x0E170003, 0x30080040
    };
    private static readonly uint[] RecipientCols = { RowId, RowVer, 0x0C150003, 0x0E0F000B, 0x0FFE0003, 0x3001001F, 0x3002001F, 0x3003001F, 0x300B0102, 0x39000003, 0x39FE001F };
    private static readonly uint[] AttachmentCols = { RowId, RowVer, 0x0E200003, 0x3704001F, 0x37050003, 0x370B0003 };

    private sealed class Folder
    {
        public uint Nid;
        public string Name = "";
        public string? Class;
        public Folder? Parent;
        public readonly List<Folder> Children = new();
        public readonly List<object?[]> Rows = new();
        public int Unread;
    }

    private readonly NdbWriter ndb;
    private readonly NameMap names;
    private readonly string storeName;
    private readonly byte[] uid = Guid.NewGuid().ToByteArray();
    private readonly Folder root, ipm;
    private readonly List<Folder> folders = new();
    private readonly (long Bytes, int Blocks, int Nodes) baseline;
    private uint nextFolder = 0x404, nextMessage = 0x10000;
    private long pendingTableBytes, folderBytes;
    private bool finished;

    public PstPart(string tempPath, string storeName, NameMap names)
    {
        TempPath = tempPath;
        this.storeName = storeName;
        this.names = names;
        ndb = new NdbWriter(tempPath);
        root = NewFolder(0x122, "", null, null);
        root.Parent = root;
        ipm = NewFolder(0x8022, "Top of Personal Folders", null, root);
        NewFolder(0x8042, "Search Root", null, root);
        NewFolder(0x8062, "Deleted Items", "IPF.Note", ipm);
        var nodes = FinalNodes();
        var (end, blocks) = ndb.Measure(nodes, 0x4800);
        baseline = (end - 0x4800, blocks, nodes.Count);
    }

    public string TempPath { get; }
    public int Messages { get; private set; }
    public long Length { get; private set; }

    private Folder NewFolder(uint nid, string name, string? cls, Folder? parent)
    {
        var f = new Folder { Nid = nid, Name = name, Class = cls, Parent = parent };
        parent?.Children.Add(f);
        folders.Add(f);
        return f;
    }

    /// <summary>"Inbox/Sub" (or with '\') as segments below the IPM subtree, without a leading "Top of ..." wrapper.</summary>
    public static List<string> SplitPath(string? folderPath)
    {
        var segs = (folderPath ?? "").Split('/', '\\').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        while (segs.Count > 0 && (segs[0].Equals("Top of Personal Folders", StringComparison.OrdinalIgnoreCase) || segs[0].Equals("Top of Outlook data file", StringComparison.OrdinalIgnoreCase)))
            segs.RemoveAt(0);
        if (segs.Count == 1 && segs[0].Equals("Root", StringComparison.OrdinalIgnoreCase)) segs.Clear();
        return segs;
    }

    private Folder? Find(Folder parent, string name) => parent.Children.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private Folder Resolve(List<string> segs, string containerClass)
    {
        var f = ipm;
        foreach (var s in segs)
        {
            var next = Find(f, s);
            if (next is null)
            {
                next = NewFolder((nextFolder++ << 5) | 0x02, s, string.IsNullOrWhiteSpace(containerClass) ? "IPF.Note" : containerClass, f);
                folderBytes += FolderCost(s);
            }
            f = next;
        }
        return f;
    }

    private static string? Cut(string? s) => string.IsNullOrEmpty(s) ? null : s.Length > TableText ? s.Substring(0, TableText) : s;

    private static long RowCost(object?[] row) => 88 + row.Sum(v => v is string s ? 2 * s.Length + 2 : 0);

    /// <summary>
    /// Whether the file would stay within <paramref name="max"/> bytes with this message added. Message blocks are measured
    /// exactly; tables, folders and B-tree pages written at Finish are over-estimated.
    /// </summary>
    public bool Fits(Node message, object?[] row, List<string> segs, long max)
    {
        var (end, blocks) = ndb.Measure(new[] { message }, ndb.Position);
        var f = ipm;
        long newFolders = 0, newFolderBytes = 0;
        foreach (var s in segs)
        {
            f = f is null ? null : Find(f, s);
            if (f is null)
            {
                newFolders++;
                newFolderBytes += FolderCost(s);
            }
        }
        var tables = pendingTableBytes + RowCost(row);
        var extra = baseline.Bytes + names.Bytes + folderBytes + newFolderBytes + tables * 115 / 100 + 64 * (tables / 4000) + 4096;
        blocks += ndb.BlockCount + baseline.Blocks + (int)((folders.Count - 4 + newFolders) * 5 + tables / 3000) + 4;
        var nodes = ndb.NodeCount + 1 + baseline.Nodes + (folders.Count - 4 + newFolders) * 4;
        for (var left = extra; left > 0; left -= 8192) NdbWriter.Alloc(ref end, Math.Min(8192, left), 64);
        for (var pages = Pages(nodes, 15) + Pages(blocks, 20); pages > 0; pages--) NdbWriter.Alloc(ref end, 512, 512);
        return NdbWriter.FileEnd(end) <= max;
    }

    /// <summary>Upper bound for a new folder's PC, three tables and its row in the parent's hierarchy table.</summary>
    private static long FolderCost(string name) => 1024 + 8L * name.Length;

    private static long Pages(long n, int leaf)
    {
        long c = Math.Max(1, (n + leaf - 1) / leaf), total = c;
        while (c > 1) total += c = (c + 19) / 20;
        return total;
    }

    public void Add(Node message, object?[] row, List<string> segs, string containerClass, bool unread)
    {
        var folder = Resolve(segs, containerClass);
        message.Nid = (nextMessage++ << 5) | 0x04;
        message.Parent = folder.Nid;
        ndb.WriteNode(message);
        row[0] = (int)message.Nid;
        folder.Rows.Add(row);
        if (unread) folder.Unread++;
        pendingTableBytes += RowCost(row);
        Messages++;
    }

    private static byte[] EntryId(byte[] uid, uint nid)
    {
        var e = new byte[24];
        Buffer.BlockCopy(uid, 0, e, 4, 16);
        Bin.W32(e, 20, nid);
        return e;
    }

    private static Node Pc(uint nid, uint parent, IEnumerable<Prop> props)
    {
        var n = new Node { Nid = nid, Parent = parent };
        Ltp.BuildPc(n, props);
        return n;
    }

    private static Node Tc(uint nid, uint[] cols, IReadOnlyList<object?[]> rows)
    {
        var n = new Node { Nid = nid };
        Ltp.BuildTc(n, cols, rows);
        return n;
    }

    /// <summary>Every node written at Finish: store, name map, templates, and each folder's PC and three tables.</summary>
    private List<Node> FinalNodes()
    {
        var nodes = new List<Node>
        {
            Pc(0x21, 0, new[]
            {
                new Prop(0x0FF9, PropType.Binary, uid),
                new Prop(0x3001, PropType.Unicode, storeName),
                new Prop(0x35DF, PropType.Long, 0x89),
                new Prop(0x35E0, PropType.Binary, EntryId(uid, 0x8022)),
                new Prop(0x35E3, PropType.Binary, EntryId(uid, 0x8062)),
                new Prop(0x35E7, PropType.Binary, EntryId(uid, 0x8042)),
            }),
            Pc(0x61, 0, names.Props()),
            Tc(0x60D, HierarchyCols, Array.Empty<object?[]>()),
            Tc(0x60E, ContentsCols, Array.Empty<object?[]>()),
            Tc(0x60F, ContentsCols, Array.Empty<object?[]>()),
            Tc(0x671, AttachmentCols, Array.Empty<object?[]>()),
            Tc(0x692, RecipientCols, Array.Empty<object?[]>()),
        };
        foreach (var f in folders)
        {
            var props = new List<Prop>
            {
                new(0x3602, PropType.Long, f.Rows.Count),
                new(0x3603, PropType.Long, f.Unread),
                new(0x360A, PropType.Boolean, f.Children.Count > 0),
            };
            if (f.Name.Length > 0) props.Add(new Prop(0x3001, PropType.Unicode, f.Name));
            if (f.Class != null) props.Add(new Prop(0x3613, PropType.Unicode, f.Class));
            nodes.Add(Pc(f.Nid, f.Parent!.Nid, props));
            var baseNid = f.Nid & ~0x1Fu;
            nodes.Add(Tc(baseNid | 0x0D, HierarchyCols, f.Children.Select(c => new object?[]
                { (int)c.Nid, 1, c.Name, c.Rows.Count, c.Unread, c.Children.Count > 0, c.Class }).ToList()));
            nodes.Add(Tc(baseNid | 0x0E, ContentsCols, f.Rows));
            nodes.Add(Tc(baseNid | 0x0F, ContentsCols, Array.Empty<object?[]>()));
        }
        return nodes;
    }

    /// <summary>Writes the folders, tables, B-trees, maps and header, and closes the file.</summary>
    public void Finish()
    {
        if (finished) return;
        foreach (var n in FinalNodes()) ndb.WriteNode(n);
        Length = ndb.Finish();
        ndb.Dispose();
        finished = true;
    }

    public void Dispose() => ndb.Dispose();

    private static DateTime? Time(DateTime t) => t.Year > 1601 ? t : null;

    private static void Add(List<Prop> props, ushort id, ushort type, object? value)
    {
        if (value is null || value is string { Length: 0 }) return;
        props.Add(new Prop(id, type, value));
    }

    /// <summary>
    /// Builds the message node (PC, recipient table, attachment table and attachment objects) and its contents-table row;
    /// the NID and parent are set when it is added to a part.
    /// </summary>
    public static Node BuildMessage(MessageItem m, NameMap names, out object?[] row)
    {
        var node = new Node();
        var recipients = m.Recipients.Where(r => r != null).ToList();
        string Line(int type) => string.Join("; ", recipients.Where(r => (r.RecipientType is 2 or 3 ? r.RecipientType : 1) == type)
            .Select(r => string.IsNullOrWhiteSpace(r.DisplayName) ? r.EmailAddress : r.DisplayName));
        var to = string.IsNullOrWhiteSpace(m.DisplayTo) ? Line(1) : m.DisplayTo;
        string cc = Line(2), bcc = Line(3);
        var html = string.IsNullOrEmpty(m.BodyHtml) ? null : Encoding.UTF8.GetBytes(m.BodyHtml);
        var files = m.Attachments.Where(a => a != null).ToList();
        var flags = m.Flags | (files.Count > 0 ? 0x10 : 0);
        var size = Size(m);
        var cls = string.IsNullOrWhiteSpace(m.MessageClass) ? "IPM.Note" : m.MessageClass;

        var props = new List<Prop>();
        Add(props, 0x001A, PropType.Unicode, cls);
        Add(props, 0x0017, PropType.Long, 1);
        Add(props, 0x0036, PropType.Long, 0);
        Add(props, 0x0037, PropType.Unicode, m.Subject);
        Add(props, 0x0E1D, PropType.Unicode, m.Subject);
        Add(props, 0x0070, PropType.Unicode, m.Subject);
        Add(props, 0x1000, PropType.Unicode, m.Body);
        if (html != null)
        {
            Add(props, 0x1013, PropType.Binary, html);
            Add(props, 0x3FDE, PropType.Long, 65001);
        }
        Add(props, 0x1016, PropType.Long, html != null ? 3 : 1);
        Add(props, 0x0E04, PropType.Unicode, to);
        Add(props, 0x0E03, PropType.Unicode, cc);
        Add(props, 0x0E02, PropType.Unicode, bcc);
        Add(props, 0x0C1A, PropType.Unicode, m.SenderName);
        Add(props, 0x0042, PropType.Unicode, m.SenderName);
        if (!string.IsNullOrWhiteSpace(m.SenderEmail))
        {
            foreach (var id in new ushort[] { 0x0C1F, 0x5D01, 0x0065, 0x5D02 }) Add(props, id, PropType.Unicode, m.SenderEmail);
            Add(props, 0x0C1E, PropType.Unicode, "SMTP");
            Add(props, 0x0064, PropType.Unicode, "SMTP");
        }
        Add(props, 0x0E07, PropType.Long, flags);
        Add(props, 0x0E1B, PropType.Boolean, files.Count > 0);
        Add(props, 0x0E08, PropType.Long, size);
        Add(props, 0x0E17, PropType.Long, 0);
        Add(props, 0x0E06, PropType.Time, Time(m.DeliveryTimeUtc));
        Add(props, 0x0039, PropType.Time, Time(m.SubmitTimeUtc));
        Add(props, 0x3007, PropType.Time, Time(m.CreationTimeUtc));
        Add(props, 0x3008, PropType.Time, Time(m.LastModificationTimeUtc));
        Add(props, 0x300B, PropType.Binary, Guid.NewGuid().ToByteArray());
        foreach (var x in m.Properties.Where(x => x != null))
        {
            var id = x.Set is Guid set ? names.Id(set, x.Id, x.Name) : (ushort)x.Id;
            props.RemoveAll(p => p.Id == id);
            props.Add(x.Value switch
            {
                string s => new Prop(id, PropType.Unicode, s),
                string[] a => new Prop(id, PropType.MultipleUnicode, MultiValue(a)),
                int i => new Prop(id, PropType.Long, i),
                bool b => new Prop(id, PropType.Boolean, b),
                double d => new Prop(id, PropType.Double, d),
                DateTime t => new Prop(id, PropType.Time, t),
                byte[] b => new Prop(id, PropType.Binary, b),
                _ => throw new ArgumentException("Unsupported property value type " + x.Value.GetType().Name + ".")
            });
        }
        Ltp.BuildPc(node, props);

        var recipientNode = new Node { Nid = 0x692 };
        Ltp.BuildTc(recipientNode, RecipientCols, recipients.Select((r, i) =>
        {
            var address = string.IsNullOrWhiteSpace(r.EmailAddress) ? null : r.EmailAddress.Trim();
            return new object?[]
            {
                i, 1, r.RecipientType is 2 or 3 ? r.RecipientType : 1, true, 6,
                string.IsNullOrWhiteSpace(r.DisplayName) ? address : r.DisplayName, address is null ? null : "SMTP", address,
                address is null ? null : Encoding.ASCII.GetBytes("SMTP:" + address.ToUpperInvariant() + "\0"), 0, address
            };
        }).ToList());
        node.Subs.Add(recipientNode);

        if (files.Count > 0)
        {
            var rows = new List<object?[]>();
            foreach (var a in files)
            {
                var att = new Node { Nid = node.NewSubNid(0x05) };
                var name = a.FileName;
                var ap = new List<Prop>();
                Add(ap, 0x0FFE, PropType.Long, 7);
                if (a.Message != null)
                {
                    // afEmbeddedMessage: PidTagAttachDataObject points at a subnode of the attachment holding the message
                    // (its PC, with its own recipient and attachment tables as subnodes of that subnode).
                    var inner = BuildMessage(a.Message, names, out _);
                    inner.Nid = node.NewSubNid(0x04);
                    att.Subs.Add(inner);
                    var innerSize = Size(a.Message);
                    var obj = new byte[8];
                    Bin.W32(obj, 0, inner.Nid);
                    Bin.W32(obj, 4, (uint)innerSize);
                    Add(ap, 0x3705, PropType.Long, 5);
                    Add(ap, 0x0E20, PropType.Long, innerSize);
                    Add(ap, 0x3701, PropType.Object, obj);
                    Add(ap, 0x3001, PropType.Unicode, name);
                    Add(ap, 0x370B, PropType.Long, -1);
                    Ltp.BuildPc(att, ap);
                    node.Subs.Add(att);
                    rows.Add(new object?[] { (int)att.Nid, 1, innerSize, null, 5, -1 });
                    continue;
                }
                var shortName = ShortName(name);
                Add(ap, 0x3705, PropType.Long, 1);
                Add(ap, 0x0E20, PropType.Long, (int)Math.Min(int.MaxValue, a.Length));
                Add(ap, 0x3701, PropType.Binary, new FileValue(a.SourcePath, a.Length));
                Add(ap, 0x3707, PropType.Unicode, name);
                Add(ap, 0x3704, PropType.Unicode, shortName);
                Add(ap, 0x3703, PropType.Unicode, Path.GetExtension(name));
                Add(ap, 0x3001, PropType.Unicode, name);
                Add(ap, 0x370B, PropType.Long, -1);
                Add(ap, 0x3712, PropType.Unicode, a.ContentId);
                if (a.IsInline)
                {
                    Add(ap, 0x3714, PropType.Long, 4);
                    Add(ap, 0x7FFE, PropType.Boolean, true);
                }
                Ltp.BuildPc(att, ap);
                node.Subs.Add(att);
                rows.Add(new object?[] { (int)att.Nid, 1, (int)Math.Min(int.MaxValue, a.Length), shortName, 1, -1 });
            }
            var table = new Node { Nid = 0x671 };
            Ltp.BuildTc(table, AttachmentCols, rows);
            node.Subs.Add(table);
        }

        row = new object?[]
        {
            0, 1, 1, Cut(cls), 0, Cut(m.Subject), Time(m.SubmitTimeUtc), Cut(m.SenderName),
            Cut(cc), Cut(to), Time(m.DeliveryTimeUtc), flags, size, 0, Time(m.LastModificationTimeUtc)
        };
        return node;
    }

    private static int Size(MessageItem m) => (int)Math.Min(int.MaxValue, 1024L + 2L * ((m.Subject?.Length ?? 0) + (m.Body?.Length ?? 0))
        + (string.IsNullOrEmpty(m.BodyHtml) ? 0 : Encoding.UTF8.GetByteCount(m.BodyHtml)) + m.Attachments.Where(a => a != null).Sum(a => (a.Message is null ? a.Length : Size(a.Message)) + 512));

    /// <summary>[MS-PST] 2.3.3.4.2 multi-valued variable-size layout: count, offsets, then the UTF-16LE strings.</summary>
    private static byte[] MultiValue(string[] values)
    {
        var data = values.Select(v => Encoding.Unicode.GetBytes(v ?? "")).ToList();
        var b = new byte[4 + 4 * data.Count + data.Sum(d => d.Length)];
        Bin.W32(b, 0, (uint)data.Count);
        var at = 4 + 4 * data.Count;
        for (var i = 0; i < data.Count; i++)
        {
            Bin.W32(b, 4 + 4 * i, (uint)at);
            Buffer.BlockCopy(data[i], 0, b, at, data[i].Length);
            at += data[i].Length;
        }
        return b;
    }

    private static string ShortName(string name)
    {
        static string Clean(string s, int max) => new string(s.ToUpperInvariant().Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '_' or '-').Take(max).ToArray());
        var stem = Clean(Path.GetFileNameWithoutExtension(name), 8);
        var ext = Clean(Path.GetExtension(name), 3);
        return (stem.Length == 0 ? "ATTACH" : stem) + (ext.Length == 0 ? "" : "." + ext);
    }
}

/// <summary>
/// The name-to-id map ([MS-PST] 2.4.7), shared by the parts of a session: (property set, LID or name) -> 0x8000 + index.
/// Written as the GUID, entry and string streams and the hash buckets of node 0x61.
/// </summary>
internal sealed class NameMap
{
    private const int Buckets = 251;
    private static readonly Guid PsMapi = new("00020328-0000-0000-C000-000000000046"), PsPublicStrings = new("00020329-0000-0000-C000-000000000046");
    private readonly List<(Guid Set, int Lid, string? Name)> entries = new();
    private readonly List<Guid> guids = new();

    // One entry from the start (PSETID_Common, LID 0x8501 -> 0x8000): readers such as libpff refuse an empty entry stream.
    public NameMap() => Id(new Guid("00062008-0000-0000-C000-000000000046"), 0x8501, null);

    /// <summary>Upper bound for the bytes the map's streams and buckets add to a file.</summary>
    public long Bytes => entries.Sum(e => 64L + 2 * (e.Name?.Length ?? 0));

    public ushort Id(Guid set, int lid, string? name)
    {
        var i = entries.FindIndex(e => e.Set == set && (name is null ? e.Name is null && e.Lid == lid : e.Name == name));
        if (i >= 0) return (ushort)(0x8000 + i);
        if (entries.Count >= 0x7FFF) throw new InvalidOperationException("Too many named properties for one PST.");
        entries.Add((set, lid, name));
        if (set != PsMapi && set != PsPublicStrings && !guids.Contains(set)) guids.Add(set);
        return (ushort)(0x8000 + entries.Count - 1);
    }

    public IEnumerable<Prop> Props()
    {
        var entryStream = new byte[8 * entries.Count];
        var strings = new List<byte>();
        var buckets = new List<byte>[Buckets];
        for (var i = 0; i < entries.Count; i++)
        {
            var (set, lid, name) = entries[i];
            var guid = set == PsMapi ? 1 : set == PsPublicStrings ? 2 : 3 + guids.IndexOf(set);
            var kind = (guid << 1) | (name is null ? 0 : 1);
            uint key = (uint)lid, hash = (uint)lid;
            if (name != null)
            {
                // NAMEID string entry: byte length, UTF-16LE text, padded to a 4-byte boundary; the bucket holds its CRC.
                var text = Encoding.Unicode.GetBytes(name);
                key = (uint)strings.Count;
                hash = Bin.Crc(text, 0, text.Length);
                strings.AddRange(BitConverter.GetBytes(text.Length));
                strings.AddRange(text);
                while (strings.Count % 4 != 0) strings.Add(0);
            }
            Record(entryStream, 8 * i, key, kind, i);
            var bucket = buckets[(hash ^ (uint)kind) % Buckets] ??= new List<byte>();
            var r = new byte[8];
            Record(r, 0, hash, kind, i);
            bucket.AddRange(r);
        }
        var props = new List<Prop>
        {
            new(0x0001, PropType.Long, Buckets),
            new(0x0002, PropType.Binary, guids.SelectMany(g => g.ToByteArray()).ToArray()),
            new(0x0003, PropType.Binary, entryStream),
            new(0x0004, PropType.Binary, strings.ToArray()),
        };
        for (var b = 0; b < Buckets; b++)
            if (buckets[b] != null) props.Add(new Prop((ushort)(0x1000 + b), PropType.Binary, buckets[b].ToArray()));
        return props;
    }

    private static void Record(byte[] b, int o, uint key, int kind, int index)
    {
        Bin.W32(b, o, key);
        Bin.W16(b, o + 4, kind);
        Bin.W16(b, o + 6, index);
    }
}

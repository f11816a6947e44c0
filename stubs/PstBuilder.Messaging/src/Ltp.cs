// Stand-in for the PstBuilder.Messaging library: own minimal Unicode PST writer written from [MS-PST]; not the original library.
// This file: the LTP layer ([MS-PST] 2.3) - heap-on-node (HN) pages, BTH with index levels, property contexts (PC)
// and table contexts (TC) with a row matrix in the heap or in a subnode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PstBuilder.Messaging;

internal static class PropType
{
    public const ushort Long = 0x0003, Double = 0x0005, Boolean = 0x000B, Object = 0x000D, Unicode = 0x001F, Time = 0x0040,
        Binary = 0x0102, MultipleUnicode = 0x101F;
}

/// <summary>A file whose bytes are a binary property value (attachment data), read when written.</summary>
internal sealed record FileValue(string Path, long Length);

internal readonly record struct Prop(ushort Id, ushort Type, object Value);

/// <summary>Heap-on-node builder. Each page becomes one data block of the owning node.</summary>
internal sealed class Heap
{
    private const int MaxAlloc = 3580;
    private readonly byte clientSig;
    private readonly Node owner;
    private readonly List<List<byte[]>> pages = new() { new() };
    private readonly List<int> used = new() { 12 };

    public Heap(byte clientSig, Node owner)
    {
        this.clientSig = clientSig;
        this.owner = owner;
    }

    private static int HeaderSize(int page) => page == 0 ? 12 : page >= 8 && (page - 8) % 128 == 0 ? 66 : 2;

    public uint Alloc(byte[] data)
    {
        if (data.Length > MaxAlloc) throw new ArgumentException("Heap allocation too large.");
        var p = pages.Count - 1;
        if (used[p] + data.Length + 1 + 4 + 2 * (pages[p].Count + 2) > NdbWriter.MaxData || pages[p].Count >= 2047)
        {
            pages.Add(new List<byte[]>());
            used.Add(HeaderSize(++p));
        }
        pages[p].Add(data);
        used[p] += data.Length;
        return (uint)((p << 16) | (pages[p].Count << 5));
    }

    /// <summary>HNID for a variable-size value: a heap item, or a subnode of the owner when too large for the heap.</summary>
    public uint Value(object value)
    {
        if (value is FileValue f)
        {
            if (f.Length > MaxAlloc) return AddSub(new Node { FilePath = f.Path, FileLength = f.Length });
            var bytes = new byte[f.Length];
            using (var s = new System.IO.FileStream(f.Path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                for (int got = 0, r; got < bytes.Length && (r = s.Read(bytes, got, bytes.Length - got)) > 0; got += r) { }
            value = bytes;
        }
        var data = value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
        return data.Length <= MaxAlloc ? Alloc(data) : AddSub(new Node { Blocks = Chunk(data, NdbWriter.MaxData) });
    }

    public uint AddSub(Node sub)
    {
        sub.Nid = owner.NewSubNid(0x1F);
        owner.Subs.Add(sub);
        return sub.Nid;
    }

    public static List<byte[]> Chunk(byte[] data, int size)
    {
        var list = new List<byte[]>();
        for (var i = 0; i < data.Length; i += size) list.Add(data.AsSpan(i, Math.Min(size, data.Length - i)).ToArray());
        return list;
    }

    /// <summary>BTH over sorted records; returns the HID of its BTHHEADER.</summary>
    public uint Bth(int cbKey, int cbEnt, List<(byte[] Key, byte[] Data)> records)
    {
        uint root = 0;
        var levels = 0;
        var current = records;
        var recSize = cbKey + cbEnt;
        while (current.Count > 0)
        {
            var per = MaxAlloc / recSize;
            var next = new List<(byte[] Key, byte[] Data)>();
            for (var i = 0; i < current.Count; i += per)
            {
                var chunk = current.GetRange(i, Math.Min(per, current.Count - i));
                var buf = new byte[chunk.Count * recSize];
                for (var j = 0; j < chunk.Count; j++)
                {
                    Buffer.BlockCopy(chunk[j].Key, 0, buf, j * recSize, cbKey);
                    Buffer.BlockCopy(chunk[j].Data, 0, buf, j * recSize + cbKey, recSize - cbKey);
                }
                next.Add((chunk[0].Key, BitConverter.GetBytes(Alloc(buf))));
            }
            if (next.Count == 1)
            {
                root = BitConverter.ToUInt32(next[0].Data);
                break;
            }
            current = next;
            recSize = cbKey + 4;
            levels++;
        }
        var hdr = new byte[8];
        hdr[0] = 0xB5;
        hdr[1] = (byte)cbKey;
        hdr[2] = (byte)cbEnt;
        hdr[3] = (byte)levels;
        Bin.W32(hdr, 4, root);
        return Alloc(hdr);
    }

    /// <summary>Serialises the pages (HNHDR / HNPAGEHDR / HNBITMAPHDR, items, HNPAGEMAP) into the owner's blocks.</summary>
    public void Finish(uint userRoot)
    {
        owner.Blocks = new List<byte[]>();
        for (var p = 0; p < pages.Count; p++)
        {
            var items = pages[p];
            var start = HeaderSize(p);
            var mapAt = (used[p] + 1) & ~1;
            var buf = new byte[mapAt + 4 + 2 * (items.Count + 1)];
            if (p == 0)
            {
                buf[2] = 0xEC;
                buf[3] = clientSig;
                Bin.W32(buf, 4, userRoot);
            }
            Bin.W16(buf, 0, mapAt);
            Bin.W16(buf, mapAt, items.Count);
            var at = start;
            for (var i = 0; i < items.Count; i++)
            {
                Bin.W16(buf, mapAt + 4 + 2 * i, at);
                Buffer.BlockCopy(items[i], 0, buf, at, items[i].Length);
                at += items[i].Length;
            }
            Bin.W16(buf, mapAt + 4 + 2 * items.Count, at);
            owner.Blocks.Add(buf);
        }
    }
}

internal static class Ltp
{
    private static bool Fixed(ushort type) => type is PropType.Long or PropType.Boolean;

    private static byte[] Eight(object v) => BitConverter.GetBytes(((DateTime)v).ToFileTimeUtc());

    /// <summary>Fills <paramref name="node"/> with a property context holding <paramref name="props"/>.</summary>
    public static void BuildPc(Node node, IEnumerable<Prop> props)
    {
        var heap = new Heap(0xBC, node);
        var records = new List<(byte[] Key, byte[] Data)>();
        foreach (var p in props.OrderBy(p => p.Id))
        {
            var d = new byte[6];
            Bin.W16(d, 0, p.Type);
            Bin.W32(d, 2, p.Type switch
            {
                PropType.Long => (uint)(int)p.Value,
                PropType.Boolean => (bool)p.Value ? 1u : 0u,
                PropType.Time => heap.Alloc(Eight(p.Value)),
                PropType.Double => heap.Alloc(BitConverter.GetBytes((double)p.Value)),
                _ => heap.Value(p.Value)
            });
            records.Add((BitConverter.GetBytes(p.Id), d));
        }
        heap.Finish(heap.Bth(2, 6, records));
    }

    private static int CellSize(ushort type) => type switch { PropType.Time => 8, PropType.Boolean => 1, _ => 4 };

    /// <summary>
    /// Fills <paramref name="node"/> with a table context. Column 0 must be PidTagLtpRowId and column 1 PidTagLtpRowVer;
    /// each row holds one value (or null) per column.
    /// </summary>
    public static void BuildTc(Node node, uint[] tags, IReadOnlyList<object?[]> rows)
    {
        var heap = new Heap(0x7C, node);
        // Row layout: RowId, RowVer, then 8-byte, 4-byte and 1-byte cells, then the cell existence bitmap.
        var order = new[] { 0, 1 }.Concat(Enumerable.Range(2, tags.Length - 2).OrderBy(i => CellSize((ushort)tags[i]) switch { 8 => 0, 4 => 1, _ => 2 })).ToArray();
        var offsets = new int[tags.Length];
        var bits = new int[tags.Length];
        int at = 0, end4 = 0, end1 = 0;
        for (var k = 0; k < order.Length; k++)
        {
            var c = order[k];
            offsets[c] = at;
            bits[c] = k;
            at += CellSize((ushort)tags[c]);
            if (CellSize((ushort)tags[c]) >= 4) end4 = at;
            end1 = at;
        }
        var rowSize = end1 + (tags.Length + 7) / 8;

        var matrix = new byte[rows.Count * rowSize];
        var index = new List<(byte[] Key, byte[] Data)>();
        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            var o = r * rowSize;
            for (var c = 0; c < tags.Length; c++)
            {
                var v = row[c];
                if (v is null || v is string { Length: 0 }) continue;
                var type = (ushort)tags[c];
                if (type == PropType.Time) Buffer.BlockCopy(Eight(v), 0, matrix, o + offsets[c], 8);
                else if (type == PropType.Boolean) matrix[o + offsets[c]] = (bool)v ? (byte)1 : (byte)0;
                else Bin.W32(matrix, o + offsets[c], type == PropType.Long ? (uint)(int)v : heap.Value(v));
                matrix[o + end1 + bits[c] / 8] |= (byte)(0x80 >> (bits[c] % 8));
            }
            index.Add((BitConverter.GetBytes((uint)(int)row[0]!), BitConverter.GetBytes(r)));
        }
        index.Sort((a, b) => BitConverter.ToUInt32(a.Key).CompareTo(BitConverter.ToUInt32(b.Key)));
        var rowIndex = heap.Bth(4, 4, index);

        uint rowsHnid = 0;
        if (matrix.Length > 0 && matrix.Length <= 3580) rowsHnid = heap.Alloc(matrix);
        else if (matrix.Length > 0) rowsHnid = heap.AddSub(new Node { Blocks = Heap.Chunk(matrix, NdbWriter.MaxData / rowSize * rowSize) });

        var info = new byte[22 + 8 * tags.Length];
        info[0] = 0x7C;
        info[1] = (byte)tags.Length;
        Bin.W16(info, 2, end4);                  // TCI_4b (4- and 8-byte cells)
        Bin.W16(info, 4, end4);                  // TCI_2b (no 2-byte cells are used)
        Bin.W16(info, 6, end1);                  // TCI_1b
        Bin.W16(info, 8, rowSize);               // TCI_bm
        Bin.W32(info, 10, rowIndex);
        Bin.W32(info, 14, rowsHnid);
        var k2 = 0;
        foreach (var c in Enumerable.Range(0, tags.Length).OrderBy(i => tags[i]))
        {
            var o = 22 + 8 * k2++;
            Bin.W32(info, o, tags[c]);
            Bin.W16(info, o + 4, offsets[c]);
            info[o + 6] = (byte)CellSize((ushort)tags[c]);
            info[o + 7] = (byte)bits[c];
        }
        heap.Finish(heap.Alloc(info));
    }
}

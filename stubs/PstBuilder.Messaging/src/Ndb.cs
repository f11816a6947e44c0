// Stand-in for the PstBuilder.Messaging library: own minimal Unicode PST writer written from [MS-PST]; not the original library.
// This file: the NDB layer ([MS-PST] 2.2) - blocks, data trees (XBLOCK/XXBLOCK), subnode trees (SLBLOCK/SIBLOCK),
// the node and block B-trees, AMap/PMap pages, the Unicode HEADER, and the [MS-PST] 5.3 CRC.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PstBuilder.Messaging;

/// <summary>A node (or subnode) to write: its data as ready-made blocks or as a file stream, and its subnodes.</summary>
internal sealed class Node
{
    public uint Nid;
    public uint Parent;
    public List<byte[]> Blocks = new();
    public string? FilePath;
    public long FileLength;
    public List<Node> Subs = new();
    private int nextSub = 0x400;

    public uint NewSubNid(int type) => (uint)((nextSub++ << 5) | type);
}

internal static class Bin
{
    public static void W16(byte[] b, int o, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o), (ushort)v);
    public static void W32(byte[] b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), v);
    public static void W64(byte[] b, int o, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(o), v);

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        var c = (uint)i;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>[MS-PST] 5.3: table CRC-32, initial value 0, no final inversion.</summary>
    public static uint Crc(byte[] b, int offset, int length)
    {
        uint c = 0;
        for (var i = offset; i < offset + length; i++) c = CrcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8);
        return c;
    }

    /// <summary>[MS-PST] 5.5 ComputeSig.</summary>
    public static ushort Sig(long ib, ulong bid)
    {
        var x = (ulong)ib ^ bid;
        return (ushort)((x >> 16) ^ x);
    }
}

/// <summary>Writes one PST file: blocks go out as nodes are added, B-trees, maps and header at Finish.</summary>
internal sealed class NdbWriter : IDisposable
{
    public const int MaxData = 8176;          // block size 8192 minus the 16-byte trailer
    private const long First = 0x4400;        // first AMap page; the header region lies before it
    private const long Region = 0x3E000;      // bytes covered by one AMap page (496 * 8 * 64)

    private readonly FileStream fs;
    private readonly List<(ulong Bid, long Ib, int Cb)> bbt = new();
    private readonly List<(uint Nid, ulong Data, ulong Sub, uint Parent)> nbt = new();
    private readonly uint[] rgnid = Enumerable.Repeat(0x400u, 32).ToArray();
    private byte[] amap = new byte[496 * 8];
    private long pos = First;
    private ulong nextBid = 1;
    private bool dry;
    private long simPos;
    private int simBlocks;

    public NdbWriter(string path) => fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);

    public long Position => pos;
    public int BlockCount => bbt.Count;
    public int NodeCount => nbt.Count;

    public void Dispose() => fs.Dispose();

    /// <summary>Next free offset for <paramref name="size"/> bytes, skipping the AMap (and every 8th region the PMap) slots.</summary>
    public static long Alloc(ref long p, long size, int align)
    {
        p = (p + align - 1) / align * align;
        while (true)
        {
            long r = (p - First) / Region, start = First + r * Region, reserved = r % 8 == 0 ? 1024 : 512;
            if (p < start + reserved) p = start + reserved;
            if (p + size <= start + Region || size > Region - 1024) break;
            p = start + Region;
        }
        var ib = p;
        p += size;
        return ib;
    }

    /// <summary>Size of the file once everything up to <paramref name="p"/> is placed (whole AMap regions).</summary>
    public static long FileEnd(long p) => First + Math.Max(1, (p - First + Region - 1) / Region) * Region;

    private void Mark(long ib, long len)
    {
        long first = (ib - First) / 64, last = (ib + len - First - 1) / 64;
        if (last / 8 >= amap.Length) Array.Resize(ref amap, (int)Math.Max(amap.Length * 2, (last / 8 / 496 + 1) * 496));
        for (var u = first; u <= last; u++) amap[u / 8] |= (byte)(0x80 >> (int)(u % 8));
    }

    private ulong WriteBlock(byte[] data, int len, bool isInternal)
    {
        var total = (len + 16 + 63) & ~63;
        if (dry)
        {
            Alloc(ref simPos, total, 64);
            simBlocks++;
            return 0;
        }
        var ib = Alloc(ref pos, total, 64);
        Mark(ib, total);
        var bid = (nextBid++ << 2) | (isInternal ? 2UL : 0UL);
        var buf = new byte[total];
        Buffer.BlockCopy(data, 0, buf, 0, len);
        var t = total - 16;
        Bin.W16(buf, t, len);
        Bin.W16(buf, t + 2, Bin.Sig(ib, bid));
        Bin.W32(buf, t + 4, Bin.Crc(buf, 0, len));
        Bin.W64(buf, t + 8, bid);
        fs.Position = ib;
        fs.Write(buf, 0, total);
        bbt.Add((bid, ib, len));
        return bid;
    }

    private ulong WriteInternal(int level, List<ulong> bids, long total)
    {
        var b = new byte[8 + 8 * bids.Count];
        b[0] = 0x01;
        b[1] = (byte)level;
        Bin.W16(b, 2, bids.Count);
        Bin.W32(b, 4, (uint)total);
        for (var i = 0; i < bids.Count; i++) Bin.W64(b, 8 + 8 * i, bids[i]);
        return WriteBlock(b, b.Length, true);
    }

    /// <summary>Writes a node's data: one block, or data blocks under an XBLOCK (and an XXBLOCK above 1021 blocks).</summary>
    private ulong WriteData(Node n)
    {
        var bids = new List<ulong>();
        var lens = new List<int>();
        if (n.FilePath != null)
        {
            using var src = dry ? null : new FileStream(n.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[MaxData];
            for (long done = 0; done < n.FileLength; )
            {
                var len = (int)Math.Min(MaxData, n.FileLength - done);
                if (src != null)
                {
                    Array.Clear(buf);
                    for (int got = 0, r; got < len && (r = src.Read(buf, got, len - got)) > 0; got += r) { }
                }
                bids.Add(WriteBlock(buf, len, false));
                lens.Add(len);
                done += len;
            }
        }
        else
        {
            foreach (var b in n.Blocks)
            {
                bids.Add(WriteBlock(b, b.Length, false));
                lens.Add(b.Length);
            }
        }
        if (bids.Count == 1) return bids[0];
        const int per = (MaxData - 8) / 8;
        var x = new List<ulong>();
        for (var i = 0; i < bids.Count; i += per)
        {
            var c = Math.Min(per, bids.Count - i);
            x.Add(WriteInternal(1, bids.GetRange(i, c), lens.Skip(i).Take(c).Sum(l => (long)l)));
        }
        if (x.Count == 1) return x[0];
        if (x.Count > per) throw new InvalidOperationException("A single value is too large for a PST data tree.");
        return WriteInternal(2, x, lens.Sum(l => (long)l));
    }

    /// <summary>Writes a subnode tree: SLBLOCKs of up to 340 entries, under one SIBLOCK when more are needed.</summary>
    private ulong WriteSubs(List<Node> subs)
    {
        if (subs.Count == 0) return 0;
        var entries = subs.OrderBy(s => s.Nid).Select(s =>
        {
            if (!dry) NoteNid(s.Nid);
            return (s.Nid, Data: WriteData(s), Sub: WriteSubs(s.Subs));
        }).ToList();
        const int sl = (MaxData - 8) / 24, si = (MaxData - 8) / 16;
        var lists = new List<(uint Nid, ulong Bid)>();
        for (var i = 0; i < entries.Count; i += sl)
        {
            var c = Math.Min(sl, entries.Count - i);
            var b = new byte[8 + 24 * c];
            b[0] = 0x02;
            Bin.W16(b, 2, c);
            for (var j = 0; j < c; j++)
            {
                Bin.W64(b, 8 + 24 * j, entries[i + j].Nid);
                Bin.W64(b, 16 + 24 * j, entries[i + j].Data);
                Bin.W64(b, 24 + 24 * j, entries[i + j].Sub);
            }
            lists.Add((entries[i].Nid, WriteBlock(b, b.Length, true)));
        }
        if (lists.Count == 1) return lists[0].Bid;
        if (lists.Count > si) throw new InvalidOperationException("Too many subnodes in one node.");
        var s = new byte[8 + 16 * lists.Count];
        s[0] = 0x02;
        s[1] = 1;
        Bin.W16(s, 2, lists.Count);
        for (var j = 0; j < lists.Count; j++)
        {
            Bin.W64(s, 8 + 16 * j, lists[j].Nid);
            Bin.W64(s, 16 + 16 * j, lists[j].Bid);
        }
        return WriteBlock(s, s.Length, true);
    }

    private void NoteNid(uint nid) => rgnid[nid & 0x1F] = Math.Max(rgnid[nid & 0x1F], (nid >> 5) + 1);

    public void WriteNode(Node n)
    {
        var data = WriteData(n);
        var sub = WriteSubs(n.Subs);
        if (dry) return;
        NoteNid(n.Nid);
        nbt.Add((n.Nid, data, sub, n.Parent));
    }

    /// <summary>Where the cursor would be and how many blocks would exist after writing these nodes, without writing.</summary>
    public (long End, int Blocks) Measure(IEnumerable<Node> nodes, long from)
    {
        dry = true;
        simPos = from;
        simBlocks = 0;
        try
        {
            foreach (var n in nodes) WriteNode(n);
        }
        finally
        {
            dry = false;
        }
        return (simPos, simBlocks);
    }

    private (ulong Bid, long Ib) WriteBTree(byte ptype, int cbEnt, List<(ulong Key, byte[] Entry)> items)
    {
        var level = 0;
        while (true)
        {
            var per = 488 / cbEnt;
            var next = new List<(ulong Key, byte[] Entry)>();
            (ulong Bid, long Ib) last = default;
            for (var i = 0; i == 0 || i < items.Count; i += per)
            {
                var c = Math.Min(per, items.Count - i);
                var page = new byte[512];
                for (var j = 0; j < c; j++) Buffer.BlockCopy(items[i + j].Entry, 0, page, j * cbEnt, cbEnt);
                page[488] = (byte)c;
                page[489] = (byte)per;
                page[490] = (byte)cbEnt;
                page[491] = (byte)level;
                var ib = Alloc(ref pos, 512, 512);
                Mark(ib, 512);
                var bid = nextBid++ << 2;
                WritePage(page, ptype, ib, bid, Bin.Sig(ib, bid));
                var e = new byte[24];
                var key = c > 0 ? items[i].Key : 0;
                Bin.W64(e, 0, key);
                Bin.W64(e, 8, bid);
                Bin.W64(e, 16, (ulong)ib);
                next.Add((key, e));
                last = (bid, ib);
            }
            if (next.Count == 1) return last;
            items = next;
            cbEnt = 24;
            level++;
        }
    }

    private void WritePage(byte[] page, byte ptype, long ib, ulong bid, ushort sig)
    {
        page[496] = ptype;
        page[497] = ptype;
        Bin.W16(page, 498, sig);
        Bin.W32(page, 500, Bin.Crc(page, 0, 496));
        Bin.W64(page, 504, bid);
        fs.Position = ib;
        fs.Write(page, 0, 512);
    }

    /// <summary>Writes both B-trees, the AMap and PMap pages and the header; returns the file length.</summary>
    public long Finish()
    {
        var nbtRoot = WriteBTree(0x81, 32, nbt.OrderBy(e => e.Nid).Select(e =>
        {
            var b = new byte[32];
            Bin.W64(b, 0, e.Nid);
            Bin.W64(b, 8, e.Data);
            Bin.W64(b, 16, e.Sub);
            Bin.W32(b, 24, e.Parent);
            return ((ulong)e.Nid, b);
        }).ToList());
        var bbtRoot = WriteBTree(0x80, 24, bbt.OrderBy(e => e.Bid).Select(e =>
        {
            var b = new byte[24];
            Bin.W64(b, 0, e.Bid);
            Bin.W64(b, 8, (ulong)e.Ib);
            Bin.W16(b, 16, e.Cb);
            Bin.W16(b, 18, 2);
            return (e.Bid, b);
        }).ToList());

        var eof = FileEnd(pos);
        var regions = (eof - First) / Region;
        if (amap.Length < regions * 496) Array.Resize(ref amap, (int)(regions * 496));
        long free = 0;
        for (var r = 0; r < regions; r++)
        {
            var ib = First + r * Region;
            var page = new byte[512];
            Buffer.BlockCopy(amap, r * 496, page, 0, 496);
            page[0] = 0xFF;
            if (r % 8 == 0) page[1] = 0xFF;
            for (var i = 0; i < 496; i++) free += 64 * (8 - System.Numerics.BitOperations.PopCount(page[i]));
            WritePage(page, 0x84, ib, (ulong)ib, 0);
            if (r % 8 != 0) continue;
            var pmap = new byte[512];
            Array.Fill(pmap, (byte)0xFF, 0, 496);
            WritePage(pmap, 0x83, ib + 512, (ulong)(ib + 512), 0);
        }
        fs.SetLength(eof);

        var h = new byte[564];
        "!BDN"u8.CopyTo(h);
        Bin.W16(h, 0x08, 0x4D53);                    // wMagicClient "SM"
        Bin.W16(h, 0x0A, 23);                        // wVer: Unicode
        Bin.W16(h, 0x0C, 19);                        // wVerClient
        h[0x0E] = 1;
        h[0x0F] = 1;
        Bin.W64(h, 0x20, nextBid << 2);              // bidNextP
        Bin.W32(h, 0x28, (uint)(nbt.Count + 1));     // dwUnique
        for (var t = 0; t < 32; t++) Bin.W32(h, 0x2C + 4 * t, rgnid[t]);
        Bin.W64(h, 0xB8, (ulong)eof);                // ROOT.ibFileEof
        Bin.W64(h, 0xC0, (ulong)(eof - Region));     // ibAMapLast
        Bin.W64(h, 0xC8, (ulong)free);               // cbAMapFree
        Bin.W64(h, 0xD8, nbtRoot.Bid);               // BREFNBT
        Bin.W64(h, 0xE0, (ulong)nbtRoot.Ib);
        Bin.W64(h, 0xE8, bbtRoot.Bid);               // BREFBBT
        Bin.W64(h, 0xF0, (ulong)bbtRoot.Ib);
        h[0xF8] = 0x02;                              // fAMapValid
        Array.Fill(h, (byte)0xFF, 0x100, 256);       // rgbFM, rgbFP (deprecated)
        h[0x200] = 0x80;                             // bSentinel
        h[0x201] = 0;                                // bCryptMethod: none
        Bin.W64(h, 0x204, nextBid << 2);             // bidNextB
        Bin.W32(h, 0x04, Bin.Crc(h, 8, 471));
        Bin.W32(h, 0x20C, Bin.Crc(h, 8, 516));
        fs.Position = 0;
        fs.Write(h, 0, h.Length);
        fs.Flush(true);
        return eof;
    }
}

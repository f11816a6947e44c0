// Stand-in for the XstReader library: own minimal Unicode PST reader written from [MS-PST]; not the original library.
// This file: heap-on-node, BTree-on-heap, property contexts, table contexts and property value decoding (the LTP layer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace XstReader
{
    /// <summary>A heap-on-node (HN) over the data blocks of one node.</summary>
    internal sealed class Heap
    {
        private readonly List<byte[]> _blocks;

        public Heap(Node node, byte clientSig)
        {
            Node = node;
            _blocks = node.Blocks();
            if (_blocks.Count == 0 || _blocks[0].Length < 12 || _blocks[0][2] != 0xEC || _blocks[0][3] != clientSig)
                throw new InvalidDataException("A PST " + (clientSig == 0xBC ? "property" : "table") + " context is damaged.");
            UserRoot = BitConverter.ToUInt32(_blocks[0], 4);
        }

        public Node Node { get; }
        public uint UserRoot { get; }

        public byte[] Item(uint hid)
        {
            if (hid == 0) return Array.Empty<byte>();
            int index = (int)((hid >> 5) & 0x7FF), block = (int)(hid >> 16);
            if (block >= _blocks.Count) throw new InvalidDataException("A PST heap reference is out of range.");
            byte[] b = _blocks[block];
            int map = BitConverter.ToUInt16(b, 0);
            if (index < 1 || index > BitConverter.ToUInt16(b, map)) throw new InvalidDataException("A PST heap reference is out of range.");
            int start = BitConverter.ToUInt16(b, map + 2 + 2 * index), end = BitConverter.ToUInt16(b, map + 4 + 2 * index);
            return b.AsSpan(start, end - start).ToArray();
        }

        /// <summary>An HNID: a heap item when its low five bits are zero, otherwise a subnode.</summary>
        public byte[] Value(uint hnid)
        {
            if ((hnid & 0x1F) == 0) return Item(hnid);
            Node? sub = Node.Sub(hnid);
            if (sub is null) throw new InvalidDataException("A PST value subnode is missing.");
            return sub.Bytes();
        }

        /// <summary>All leaf records (key, data) of a BTree-on-heap, in key order.</summary>
        public List<(byte[] Key, byte[] Data)> Bth(uint hidHeader)
        {
            byte[] h = Item(hidHeader);
            if (h.Length < 8 || h[0] != 0xB5) throw new InvalidDataException("A PST BTree-on-heap is damaged.");
            var records = new List<(byte[], byte[])>();
            Walk(BitConverter.ToUInt32(h, 4), h[3], h[1], h[2], records);
            return records;
        }

        private void Walk(uint hid, int level, int cbKey, int cbEnt, List<(byte[], byte[])> records)
        {
            byte[] data = Item(hid);
            int size = cbKey + (level > 0 ? 4 : cbEnt);
            for (int o = 0; o + size <= data.Length; o += size)
            {
                if (level > 0) Walk(BitConverter.ToUInt32(data, o + cbKey), level - 1, cbKey, cbEnt, records);
                else records.Add((data.AsSpan(o, cbKey).ToArray(), data.AsSpan(o + cbKey, cbEnt).ToArray()));
            }
        }
    }

    /// <summary>Reads property contexts (PC) and table contexts (TC) into XstProperty lists.</summary>
    internal static class Ltp
    {
        public static List<XstProperty> ReadPc(Node node)
        {
            var heap = new Heap(node, 0xBC);
            var raw = heap.Bth(heap.UserRoot)
                .Select(r => (Id: BitConverter.ToUInt16(r.Key, 0), Type: BitConverter.ToUInt16(r.Data, 0), Hnid: BitConverter.ToUInt32(r.Data, 2)))
                .ToList();
            int codePage = raw.Where(r => (r.Id == 0x3FFD || r.Id == 0x3FDE) && r.Type == 3).Select(r => (int)r.Hnid).FirstOrDefault();
            var list = new List<XstProperty>(raw.Count);
            foreach (var r in raw)
            {
                var p = XstProperty.Create(node.File, r.Id, r.Type, null);
                if (FixedSize(r.Type) is int size && size <= 4) p.SetValue(Value.Parse(r.Type, BitConverter.GetBytes(r.Hnid), codePage));
                else if (r.Type == 0x000D) p.ObjectNid = BitConverter.ToUInt32(heap.Value(r.Hnid), 0);
                else p.SetLoader(() => Value.Parse(r.Type, heap.Value(r.Hnid), codePage));
                list.Add(p);
            }
            return list;
        }

        /// <summary>The rows of a table context, each as its list of present cells.</summary>
        public static List<List<XstProperty>> ReadTc(Node node)
        {
            var heap = new Heap(node, 0x7C);
            byte[] info = heap.Item(heap.UserRoot);
            int columns = info[1], cebStart = BitConverter.ToUInt16(info, 6), rowSize = BitConverter.ToUInt16(info, 8);
            uint rowIndex = BitConverter.ToUInt32(info, 10), rowsRef = BitConverter.ToUInt32(info, 14);
            var rows = new List<List<XstProperty>>();
            if (rowIndex == 0 || rowsRef == 0 || rowSize == 0) return rows;
            List<byte[]> matrix = (rowsRef & 0x1F) == 0
                ? new List<byte[]> { heap.Item(rowsRef) }
                : (node.Sub(rowsRef) ?? throw new InvalidDataException("A PST table's rows are missing.")).Blocks();
            int perBlock = matrix.Count == 1 ? int.MaxValue : 8176 / rowSize;
            foreach (int index in heap.Bth(rowIndex).Select(r => (int)BitConverter.ToUInt32(r.Data, 0)).OrderBy(i => i))
            {
                byte[] block = matrix[index / perBlock];
                int start = index % perBlock * rowSize;
                if (start + rowSize > block.Length) continue;
                byte[] row = block.AsSpan(start, rowSize).ToArray();
                var cells = new List<XstProperty>();
                for (int c = 0; c < columns; c++)
                {
                    int o = 22 + c * 8, bit = info[o + 7];
                    if ((row[cebStart + bit / 8] & (1 << (7 - bit % 8))) == 0) continue;
                    ushort id = BitConverter.ToUInt16(info, o + 2), type = BitConverter.ToUInt16(info, o);
                    byte[] cell = row.AsSpan(BitConverter.ToUInt16(info, o + 4), info[o + 6]).ToArray();
                    var p = XstProperty.Create(node.File, id, type, null);
                    if (FixedSize(type) is int size && size <= 8) p.SetValue(Value.Parse(type, cell, 0));
                    else if (type != 0x000D) p.SetLoader(() => Value.Parse(type, heap.Value(BitConverter.ToUInt32(cell, 0)), 0));
                    cells.Add(p);
                }
                rows.Add(cells.OrderBy(p => p.Tag).ToList());
            }
            return rows;
        }

        private static int? FixedSize(ushort type) => type switch
        {
            0x0002 => 2, 0x0003 or 0x0004 or 0x000A => 4, 0x000B => 1,
            0x0005 or 0x0006 or 0x0007 or 0x0014 or 0x0040 => 8, 0x0048 => 16,
            _ => null
        };
    }

    /// <summary>Decodes a stored value into the CLR value callers expect (dates as UTC).</summary>
    internal static class Value
    {
        public static object? Parse(ushort type, byte[] b, int codePage)
        {
            switch (type)
            {
                case 0x0002: return BitConverter.ToInt16(b, 0);
                case 0x0003: case 0x000A: return BitConverter.ToInt32(b, 0);
                case 0x0004: return BitConverter.ToSingle(b, 0);
                case 0x0005: case 0x0007: return BitConverter.ToDouble(b, 0);
                case 0x0006: case 0x0014: return BitConverter.ToInt64(b, 0);
                case 0x000B: return b[0] != 0;
                case 0x001E: return Text8(b, codePage);
                case 0x001F: return Encoding.Unicode.GetString(b).TrimEnd('\0');
                case 0x0040: return Time(BitConverter.ToInt64(b, 0));
                case 0x0048: return b.Length >= 16 ? new Guid(b.AsSpan(0, 16)) : null;
                case 0x101E: case 0x101F:
                    return string.Join("; ", Variable(b).Select(v => type == 0x101F ? Encoding.Unicode.GetString(v).TrimEnd('\0') : Text8(v, codePage)));
                case 0x1002: case 0x1003: case 0x1014: case 0x1040:
                    int size = type == 0x1002 ? 2 : type == 0x1003 ? 4 : 8;
                    return string.Join("; ", Enumerable.Range(0, b.Length / size)
                        .Select(i => Convert.ToString(Parse((ushort)(type & 0x0FFF), b.AsSpan(i * size, size).ToArray(), 0), CultureInfo.InvariantCulture)));
                case 0x1102: return null;
                default: return b;
            }
        }

        private static DateTime? Time(long fileTime)
        {
            if (fileTime <= 0 || fileTime >= DateTime.MaxValue.ToFileTimeUtc()) return null;
            return DateTime.FromFileTimeUtc(fileTime);
        }

        private static string Text8(byte[] b, int codePage)
        {
            Encoding encoding;
            try { encoding = Encoding.GetEncoding(codePage > 0 ? codePage : 1252); }
            catch { encoding = Encoding.GetEncoding(1252); }
            return encoding.GetString(b).TrimEnd('\0');
        }

        /// <summary>Multi-valued variable-size layout: count, offsets, then the values.</summary>
        private static IEnumerable<byte[]> Variable(byte[] b)
        {
            int count = b.Length >= 4 ? BitConverter.ToInt32(b, 0) : 0;
            for (int i = 0; i < count; i++)
            {
                int start = BitConverter.ToInt32(b, 4 + i * 4);
                int end = i + 1 < count ? BitConverter.ToInt32(b, 8 + i * 4) : b.Length;
                yield return b.AsSpan(start, end - start).ToArray();
            }
        }
    }
}

// Stand-in for the XstReader library: own minimal Unicode PST reader written from [MS-PST]; not the original library.
// This file: the file header, the node and block B-trees, block decoding and data/subnode trees (the NDB layer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace XstReader
{
    /// <summary>A Unicode PST or OST file opened read-only. ANSI and 4K-page files are refused.</summary>
    public sealed class XstFile : IDisposable
    {
        internal const uint NidRootFolder = 0x122;
        private const int PageSize = 512;
        private readonly FileStream _stream;
        private readonly object _sync = new object();
        private readonly byte _crypt;
        private readonly ulong _bbtRoot;
        private readonly Dictionary<ulong, byte[]> _pages = new Dictionary<ulong, byte[]>();
        private readonly Dictionary<uint, NodeRef> _nodes = new Dictionary<uint, NodeRef>();
        private readonly Dictionary<uint, List<uint>> _children = new Dictionary<uint, List<uint>>();
        private NamedPropertyMap? _names;

        static XstFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public XstFile(string path)
        {
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                byte[] h = ReadAt(0, 0x210);
                string magic = Encoding.ASCII.GetString(h, 0, 4);
                if (magic != "!BDN" && magic != "!BDO")
                    throw new InvalidDataException("The file is not a PST or OST file (its header does not start with !BDN).");
                int version = BitConverter.ToUInt16(h, 0x0A);
                // ANSI files (version 14 or 15) are refused in this stub with
                // NotSupportedException, whereas XstReader opens both ANSI and Unicode PST files.
                if (version == 14 || version == 15)
                    throw new NotSupportedException("This is an ANSI PST file (Outlook 97-2002 format, version " + version + "). Only Unicode PST files (Outlook 2003 and later) can be read; convert it to a Unicode PST first.");
                if (version == 36 || version == 37)
                    throw new NotSupportedException("This is a 4K-page Unicode PST/OST file (Outlook 2013 and later, version " + version + "). Only standard Unicode PST files (version 23) can be read.");
                if (version != 23)
                    throw new NotSupportedException("PST format version " + version + " is not supported; only Unicode PST files (version 23) can be read.");
                _crypt = h[0x201];
                if (_crypt > 2)
                    throw new NotSupportedException("PST encryption method " + _crypt + " is not supported.");
                ulong nbtRoot = BitConverter.ToUInt64(h, 0xE0);
                _bbtRoot = BitConverter.ToUInt64(h, 0xF0);
                CheckPage(_bbtRoot, 0x80, "block");
                LoadNodes(CheckPage(nbtRoot, 0x81, "node"));
                if (!_nodes.ContainsKey(NidRootFolder))
                    throw new InvalidDataException("The PST has no root folder (node 0x122).");
                RootFolder = new XstFolder(this, NidRootFolder, null);
                _ = RootFolder.DisplayName; // reads the root folder's properties now, so a broken file fails here
            }
            catch
            {
                _stream.Dispose();
                throw;
            }
        }

        public XstFolder RootFolder { get; }

        public void Dispose()
        {
            try { _stream.Dispose(); } catch { }
        }

        internal NamedPropertyMap Names => _names ??= NamedPropertyMap.Load(this);

        internal Node? GetNode(uint nid) => _nodes.TryGetValue(nid, out NodeRef n) ? new Node(this, n.Data, n.Sub) : null;

        /// <summary>Child nodes of one NID type (0x02 folder, 0x04 message) in NID order, from the NBT parent links.</summary>
        internal IEnumerable<uint> ChildrenOf(uint nid, int nidType) =>
            _children.TryGetValue(nid, out List<uint>? list) ? list.Where(c => (c & 0x1F) == nidType).ToList() : new List<uint>();

        private byte[] ReadAt(ulong offset, int count)
        {
            var buffer = new byte[count];
            lock (_sync)
            {
                _stream.Position = (long)offset;
                int read = 0;
                while (read < count)
                {
                    int n = _stream.Read(buffer, read, count - read);
                    if (n == 0) throw new InvalidDataException("The PST file is truncated (offset 0x" + offset.ToString("X") + ").");
                    read += n;
                }
            }
            return buffer;
        }

        private byte[] ReadPage(ulong ib)
        {
            lock (_sync)
            {
                if (_pages.TryGetValue(ib, out byte[]? cached)) return cached;
                if (_pages.Count > 4096) _pages.Clear();
                return _pages[ib] = ReadAt(ib, PageSize);
            }
        }

        private ulong CheckPage(ulong ib, byte ptype, string kind)
        {
            if (ReadPage(ib)[496] != ptype)
                throw new InvalidDataException("The PST " + kind + " index root is damaged.");
            return ib;
        }

        private void LoadNodes(ulong ib)
        {
            byte[] page = ReadPage(ib);
            int count = page[488], size = page[490], level = page[491];
            for (int i = 0; i < count; i++)
            {
                int o = i * size;
                if (level > 0)
                {
                    LoadNodes(BitConverter.ToUInt64(page, o + 16));
                    continue;
                }
                uint nid = BitConverter.ToUInt32(page, o);
                uint parent = BitConverter.ToUInt32(page, o + 24);
                _nodes[nid] = new NodeRef(BitConverter.ToUInt64(page, o + 8), BitConverter.ToUInt64(page, o + 16));
                if (parent != 0 && parent != nid)
                {
                    if (!_children.TryGetValue(parent, out List<uint>? list)) _children[parent] = list = new List<uint>();
                    int at = list.BinarySearch(nid);
                    list.Insert(at < 0 ? ~at : at, nid);
                }
            }
        }

        /// <summary>Reads one block by BID: external (data) blocks are decoded, internal ones returned as stored.</summary>
        internal byte[] ReadBlock(ulong bid)
        {
            ulong key = bid & ~1UL, ib = _bbtRoot;
            while (true)
            {
                byte[] page = ReadPage(ib);
                int count = page[488], size = page[490], level = page[491];
                if (level > 0)
                {
                    int pick = -1;
                    for (int i = 0; i < count && (BitConverter.ToUInt64(page, i * size) & ~1UL) <= key; i++) pick = i;
                    if (pick < 0) break;
                    ib = BitConverter.ToUInt64(page, pick * size + 16);
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    int o = i * size;
                    if ((BitConverter.ToUInt64(page, o) & ~1UL) != key) continue;
                    byte[] data = ReadAt(BitConverter.ToUInt64(page, o + 8), BitConverter.ToUInt16(page, o + 16));
                    if ((bid & 2) == 0) Crypt.Decode(data, _crypt, (uint)bid);
                    return data;
                }
                break;
            }
            throw new InvalidDataException("Block 0x" + bid.ToString("X") + " is missing from the PST block index.");
        }

        /// <summary>The data blocks of a node's data tree (a single block, or the leaves of an XBLOCK/XXBLOCK).</summary>
        internal List<byte[]> ReadDataBlocks(ulong bid)
        {
            var blocks = new List<byte[]>();
            if (bid == 0) return blocks;
            if ((bid & 2) == 0)
            {
                blocks.Add(ReadBlock(bid));
                return blocks;
            }
            byte[] x = ReadBlock(bid);
            if (x[0] != 0x01) throw new InvalidDataException("Unexpected block type in a PST data tree.");
            int count = BitConverter.ToUInt16(x, 2);
            for (int i = 0; i < count; i++)
            {
                ulong child = BitConverter.ToUInt64(x, 8 + i * 8);
                if (x[1] == 1) blocks.Add(ReadBlock(child));
                else blocks.AddRange(ReadDataBlocks(child));
            }
            return blocks;
        }

        /// <summary>Flattens a subnode tree (SLBLOCK/SIBLOCK) into NID -> (data BID, subnode BID).</summary>
        internal void ReadSubnodes(ulong bid, Dictionary<uint, NodeRef> target)
        {
            if (bid == 0) return;
            byte[] b = ReadBlock(bid);
            if (b[0] != 0x02) throw new InvalidDataException("Unexpected block type in a PST subnode tree.");
            int count = BitConverter.ToUInt16(b, 2);
            for (int i = 0; i < count; i++)
            {
                if (b[1] == 0)
                {
                    int o = 8 + i * 24;
                    target[BitConverter.ToUInt32(b, o)] = new NodeRef(BitConverter.ToUInt64(b, o + 8), BitConverter.ToUInt64(b, o + 16));
                }
                else ReadSubnodes(BitConverter.ToUInt64(b, 8 + i * 16 + 8), target);
            }
        }
    }

    internal readonly struct NodeRef
    {
        public NodeRef(ulong data, ulong sub) { Data = data; Sub = sub; }
        public ulong Data { get; }
        public ulong Sub { get; }
    }

    /// <summary>A node (top-level or subnode): its data blocks and its own subnodes.</summary>
    internal sealed class Node
    {
        private readonly ulong _data, _sub;
        private Dictionary<uint, NodeRef>? _subnodes;

        public Node(XstFile file, ulong data, ulong sub) { File = file; _data = data; _sub = sub; }

        public XstFile File { get; }

        public List<byte[]> Blocks() => File.ReadDataBlocks(_data);

        public byte[] Bytes() => Blocks().SelectMany(b => b).ToArray();

        public Node? Sub(uint nid)
        {
            if (_subnodes is null)
            {
                var map = new Dictionary<uint, NodeRef>();
                File.ReadSubnodes(_sub, map);
                _subnodes = map;
            }
            return _subnodes.TryGetValue(nid, out NodeRef n) ? new Node(File, n.Data, n.Sub) : null;
        }
    }

    /// <summary>[MS-PST] 5.1 block encodings: NDB_CRYPT_PERMUTE (1) and NDB_CRYPT_CYCLIC (2).</summary>
    internal static class Crypt
    {
        private static readonly byte[] R =
        {
            65, 54, 19, 98, 168, 33, 110, 187, 244, 22, 204, 4, 127, 100, 232, 93, 30, 242, 203, 42, 116, 197, 94, 53,
            210, 149, 71, 158, 150, 45, 154, 136, 76, 125, 132, 63, 219, 172, 49, 182, 72, 95, 246, 196, 216, 57, 139, 231,
            35, 59, 56, 142, 200, 193, 223, 37, 177, 32, 165, 70, 96, 78, 156, 251, 170, 211, 86, 81, 69, 124, 85, 0,
            7, 201, 43, 157, 133, 155, 9, 160, 143, 173, 179, 15, 99, 171, 137, 75, 215, 167, 21, 90, 113, 102, 66, 191,
            38, 74, 107, 152, 250, 234, 119, 83, 178, 112, 5, 44, 253, 89, 58, 134, 126, 206, 6, 235, 130, 120, 87, 199,
            141, 67, 175, 180, 28, 212, 91, 205, 226, 233, 39, 79, 195, 8, 114, 128, 207, 176, 239, 245, 40, 109, 190, 48,
            77, 52, 146, 213, 14, 60, 34, 50, 229, 228, 249, 159, 194, 209, 10, 129, 18, 225, 238, 145, 131, 118, 227, 151,
            230, 97, 138, 23, 121, 164, 183, 220, 144, 122, 92, 140, 2, 166, 202, 105, 222, 80, 26, 17, 147, 185, 82, 135,
            88, 252, 237, 29, 55, 73, 27, 106, 224, 41, 51, 153, 189, 108, 217, 148, 243, 64, 84, 111, 240, 198, 115, 184,
            214, 62, 101, 24, 68, 31, 221, 103, 16, 241, 12, 25, 236, 174, 3, 161, 20, 123, 169, 11, 255, 248, 163, 192,
            162, 1, 247, 46, 188, 36, 104, 117, 13, 254, 186, 47, 181, 208, 218, 61
        };

        private static readonly byte[] S =
        {
            20, 83, 15, 86, 179, 200, 122, 156, 235, 101, 72, 23, 22, 21, 159, 2, 204, 84, 124, 131, 0, 13, 12, 11,
            162, 98, 168, 118, 219, 217, 237, 199, 197, 164, 220, 172, 133, 116, 214, 208, 167, 155, 174, 154, 150, 113, 102, 195,
            99, 153, 184, 221, 115, 146, 142, 132, 125, 165, 94, 209, 93, 147, 177, 87, 81, 80, 128, 137, 82, 148, 79, 78,
            10, 107, 188, 141, 127, 110, 71, 70, 65, 64, 68, 1, 17, 203, 3, 63, 247, 244, 225, 169, 143, 60, 58, 249,
            251, 240, 25, 48, 130, 9, 46, 201, 157, 160, 134, 73, 238, 111, 77, 109, 196, 45, 129, 52, 37, 135, 27, 136,
            170, 252, 6, 161, 18, 56, 253, 76, 66, 114, 100, 19, 55, 36, 106, 117, 119, 67, 255, 230, 180, 75, 54, 92,
            228, 216, 53, 61, 69, 185, 44, 236, 183, 49, 43, 41, 7, 104, 163, 14, 105, 123, 24, 158, 33, 57, 190, 40,
            26, 91, 120, 245, 35, 202, 42, 176, 175, 62, 254, 4, 140, 231, 229, 152, 50, 149, 211, 246, 74, 232, 166, 234,
            233, 243, 213, 47, 112, 32, 242, 31, 5, 103, 173, 85, 16, 206, 205, 227, 39, 59, 218, 186, 215, 194, 38, 212,
            145, 29, 210, 28, 34, 51, 248, 250, 241, 90, 239, 207, 144, 182, 139, 181, 189, 192, 191, 8, 151, 30, 108, 226,
            97, 224, 198, 193, 89, 171, 187, 88, 222, 95, 223, 96, 121, 126, 178, 138
        };

        private static readonly byte[] I = Inverse(R);

        private static byte[] Inverse(byte[] table)
        {
            var inverse = new byte[256];
            for (int i = 0; i < 256; i++) inverse[table[i]] = (byte)i;
            return inverse;
        }

        public static void Decode(byte[] data, byte method, uint key)
        {
            if (method == 1)
            {
                for (int i = 0; i < data.Length; i++) data[i] = I[data[i]];
            }
            else if (method == 2)
            {
                ushort w = (ushort)(key ^ (key >> 16));
                for (int i = 0; i < data.Length; i++, w++)
                {
                    byte b = (byte)(data[i] + (byte)w);
                    b = (byte)(R[b] + (byte)(w >> 8));
                    b = (byte)(S[b] - (byte)(w >> 8));
                    data[i] = (byte)(I[b] - (byte)w);
                }
            }
        }
    }
}

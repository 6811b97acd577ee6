/*
 * Lays out the heap-on-node of one PST node and the structures built on it. PropertyContext and
 * TableContext each create a PstHeap, turn their input into records and end with Finish. Allocate
 * packs byte arrays into the current page and opens a new page when the allocation plus the page
 * map would no longer fit in a block. Values past MaxAlloc become chunks of a new subnode, whose
 * NID takes the place of a HID. Finish runs last: it lays out each page with its header,
 * allocations and map, and appends each page as one chunk of the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static ImapBackupTool.Core.Export.PstFile;

namespace ImapBackupTool.Core.Export
{
    /// <summary>A property as the LTP layer stores it: its tag and its little-endian bytes.</summary>
    internal readonly struct PstProp
    {
        /// <summary>
        /// Property ID in the high 16 bits, property type in the low 16; the heap and table code
        /// read the type from the low word.
        /// </summary>
        public readonly uint Tag;
        public readonly byte[] Value;

        public PstProp(uint tag, byte[] value)
        {
            Tag = tag;
            Value = value;
        }

        /// <summary>
        /// Four bytes that PropertyContext and TableContext copy unchanged into records and rows.
        /// </summary>
        public static PstProp Int(uint tag, int v) => new PstProp(tag, BitConverter.GetBytes(v));
        /// <summary>
        /// One byte; in an 8-byte property context record the rest of the value bytes stay zero.
        /// </summary>
        public static PstProp Bool(uint tag, bool v) => new PstProp(tag, new[] { (byte)(v ? 1 : 0) });
        /// <summary>
        /// Eight bytes of FILETIME ticks; ToFileTimeUtc throws for times it cannot represent.
        /// </summary>
        public static PstProp Time(uint tag, DateTime utc) => new PstProp(tag, BitConverter.GetBytes(utc.ToFileTimeUtc()));
        /// <summary>
        /// UTF-16LE with no terminator; null gives an empty array, which is still stored as a
        /// zero-length allocation.
        /// </summary>
        public static PstProp Text(uint tag, string s) => new PstProp(tag, Encoding.Unicode.GetBytes(s ?? ""));
    }

    /// <summary>
    /// Heap-on-node ([MS-PST] 2.3.1) of one node: allocations packed into pages of one block
    /// each, values past 3580 bytes moved to subnodes; and the BTH, property context and table
    /// context built on it.
    /// </summary>
    internal sealed class PstHeap
    {
        /// <summary>
        /// A value of exactly 3580 bytes stays in the heap, and 3581 bytes go to a subnode; Pack
        /// also sizes its leaves by this limit.
        /// </summary>
        private const int MaxAlloc = 3580;
        /// <summary>
        /// Tags of the two columns that every table context starts with.
        /// </summary>
        private const uint RowId = 0x67F20003, RowVer = 0x67F30003;

        private readonly PstNode _node;
        private readonly byte _clientSig;
        private readonly Func<uint> _nextNid;
        /// <summary>
        /// One list per heap page, holding its allocations in order; the arrays are referenced, not
        /// copied, until Finish.
        /// </summary>
        private readonly List<List<byte[]>> _pages = new List<List<byte[]>>();
        /// <summary>
        /// Bytes used on each page: its header size plus the lengths of its allocations, without
        /// alignment or map.
        /// </summary>
        private readonly List<int> _used = new List<int>();

        public PstHeap(PstNode node, byte clientSig, Func<uint> nextNid)
        {
            _node = node;
            _clientSig = clientSig;
            _nextNid = nextNid;
            // Page 0 must exist before the first Allocate, which always works on the last page.
            NewPage();
        }

        /// <summary>Writes a property context (client signature 0xBC) into the node.</summary>
        public static void PropertyContext(PstNode node, IEnumerable<PstProp> props, Func<uint> nextNid)
        {
            var heap = new PstHeap(node, 0xBC, nextNid);
            var records = new List<byte[]>();
            // Sorted by property ID because the BTH needs ordered keys; OrderBy is stable, so
            // equal IDs keep their input order.
            foreach (var p in props.OrderBy(p => p.Tag >> 16))
            {
                var r = new byte[8];
                Put16(r, 0, (int)(p.Tag >> 16));
                Put16(r, 2, (int)(p.Tag & 0xFFFF));
                // Only the 4-byte and 1-byte types are copied inline; every other type, 8-byte
                // times included, is stored and referenced by its HID or NID.
                if (IsInline(p.Tag))
                    Array.Copy(p.Value, 0, r, 4, p.Value.Length);
                else
                    Put32(r, 4, heap.Store(p.Value));
                records.Add(r);
            }
            // The BTH header's HID becomes the heap's user root; with no properties the BTH has
            // zero levels and root 0.
            heap.Finish(heap.Bth(2, 6, records));
        }

        /// <summary>
        /// Writes a table context (client signature 0x7C) into the node: the row ID and row version
        /// columns, then the given ones; each row is its row ID and the cells it has.
        /// </summary>
        public static void TableContext(PstNode node, uint[] columns, List<(uint RowId, List<PstProp> Cells)> rows, Func<uint> nextNid)
        {
            var heap = new PstHeap(node, 0x7C, nextNid);
            var cols = new List<uint> { RowId, RowVer };
            // Ordering by size, largest first, lets the loop below give each size group a
            // contiguous range of row offsets.
            cols.AddRange(columns.OrderBy(c => -CellSize(c)).ThenBy(c => c));
            var ib = new int[cols.Count];
            int at = 0;
            var rgib = new int[4];
            // Three passes: cells of 4 or 8 bytes, then 2, then 1, with rgib marking where each
            // group ends. For AttachmentColumns, seven 4-byte columns end at 28, so rgib is 28,
            // 28, 28, and one bitmap byte makes rowSize 29.
            for (int group = 0, i = 0; group < 3; group++)
            {
                for (; i < cols.Count && Math.Min(CellSize(cols[i]), 4) == 4 >> group; i++)
                {
                    ib[i] = at;
                    at += CellSize(cols[i]);
                }
                rgib[group] = at;
            }
            int rowSize = at + (cols.Count + 7) / 8;
            rgib[3] = rowSize;

            var info = new byte[22 + 8 * cols.Count];
            // This is the first allocation, so its HID is 0x20. It is filled only later, which
            // works because Allocate keeps the array itself and Finish copies it.
            uint infoHid = heap.Allocate(info);
            var matrix = new byte[rows.Count * rowSize];
            var index = new List<byte[]>();
            for (int r = 0; r < rows.Count; r++)
            {
                int row = r * rowSize;
                Put32(matrix, row, rows[r].RowId);
                // Row version is the 1-based row position.
                Put32(matrix, row + 4, (uint)r + 1);
                for (int c = 0; c < cols.Count; c++)
                {
                    // The two fixed columns are always present; any other column missing from the
                    // row keeps zero bytes and no bitmap bit.
                    if (c >= 2)
                    {
                        // A missing tag yields the default PstProp, whose Value is null.
                        var cell = rows[r].Cells.FirstOrDefault(p => p.Tag == cols[c]).Value;
                        if (cell == null)
                            continue;
                        // Inline types and 8-byte values sit in the row itself; variable-size
                        // values are stored, and the row holds their HID or NID.
                        if (IsInline(cols[c]) || CellSize(cols[c]) == 8)
                            Array.Copy(cell, 0, matrix, row + ib[c], cell.Length);
                        else
                            Put32(matrix, row + ib[c], heap.Store(cell));
                    }
                    // The most significant bit comes first: column 9 sets 0x40 in the bitmap's
                    // second byte.
                    matrix[row + at + c / 8] |= (byte)(0x80 >> (c % 8)); // the cell existence bitmap
                }
                // Index key: the row ID, then the 0-based row position that locates the row in the
                // matrix.
                var key = new byte[8];
                Put32(key, 0, rows[r].RowId);
                Put32(key, 4, (uint)r);
                index.Add(key);
            }
            index.Sort((a, b) => BitConverter.ToUInt32(a, 0).CompareTo(BitConverter.ToUInt32(b, 0)));

            // Header: signature, column count, the four group ends at bytes 2 to 9, the row index
            // BTH at 10 and the row matrix at 14; bytes 18 to 21 stay zero.
            info[0] = 0x7C;
            info[1] = (byte)cols.Count;
            for (int i = 0; i < 4; i++)
                Put16(info, 2 + 2 * i, rgib[i]);
            Put32(info, 10, heap.Bth(4, 4, index));
            // With no rows the matrix reference stays 0; a subnode's chunks are a whole number of
            // rows long, so no row is split between blocks.
            if (rows.Count > 0)
                Put32(info, 14, matrix.Length <= MaxAlloc ? heap.Allocate(matrix) : heap.Subnode(matrix, PstFile.MaxBlockData / rowSize * rowSize));
            // Column descriptors are written in tag order, each with its tag, row offset, size and
            // bitmap bit index.
            var order = Enumerable.Range(0, cols.Count).OrderBy(c => cols[c]).ToList();
            for (int k = 0; k < order.Count; k++)
            {
                int c = order[k], d = 22 + 8 * k;
                Put32(info, d, cols[c]);
                Put16(info, d + 4, ib[c]);
                info[d + 6] = (byte)CellSize(cols[c]);
                info[d + 7] = (byte)c;
            }
            heap.Finish(infoHid);
        }

        /// <summary>
        /// 8 bytes for the type PstProp.Time uses and for 0x0014, 1 byte for the type PstProp.Bool
        /// uses.
        /// </summary>
        private static int CellSize(uint tag)
        {
            switch (tag & 0xFFFF)
            {
                case 0x0014:
                case 0x0040:
                    return 8;
                case 0x000B:
                    return 1;
                default:
                    return 4; // PtypInteger32, or the HNID of a variable-size value
            }
        }

        /// <summary>
        /// True for the types PstProp.Int and PstProp.Bool produce.
        /// </summary>
        private static bool IsInline(uint tag) => (tag & 0xFFFF) == 0x0003 || (tag & 0xFFFF) == 0x000B;

        private uint Store(byte[] data) => data.Length <= MaxAlloc ? Allocate(data) : Subnode(data, PstFile.MaxBlockData);

        private uint Subnode(byte[] data, int chunk)
        {
            // The data is split into chunks of the given size, the last one shorter, and the fresh
            // NID serves as the HNID.
            var sub = new PstNode { Nid = _nextNid() };
            for (int i = 0; i < data.Length; i += chunk)
                sub.Chunks.Add(data.AsSpan(i, Math.Min(chunk, data.Length - i)).ToArray());
            _node.Subnodes.Add(sub);
            return sub.Nid;
        }

        /// <summary>Builds a BTH of the sorted records, with index levels past one allocation,
        /// and returns its header's HID.</summary>
        private uint Bth(int cbKey, int cbEnt, List<byte[]> records)
        {
            // For a property context, 8-byte records fit 447 to a leaf, so 500 properties make two
            // leaves under one index level, and levels is 1.
            int levels = 0;
            uint root = 0;
            if (records.Count > 0)
            {
                var nodes = Pack(records, cbKey);
                while (nodes.Count > 1)
                {
                    levels++;
                    nodes = Pack(nodes.Select(n =>
                    {
                        // Each index entry is a lower node's first key followed by that node's
                        // HID.
                        var e = new byte[cbKey + 4];
                        Array.Copy(n.Key, e, cbKey);
                        Put32(e, cbKey, n.Hid);
                        return e;
                    }).ToList(), cbKey);
                }
                root = nodes[0].Hid;
            }
            var h = new byte[8];
            h[0] = 0xB5;
            h[1] = (byte)cbKey;
            h[2] = (byte)cbEnt;
            h[3] = (byte)levels;
            Put32(h, 4, root);
            return Allocate(h);
        }

        private List<(byte[] Key, uint Hid)> Pack(List<byte[]> records, int cbKey)
        {
            var result = new List<(byte[], uint)>();
            // Every record must have the first record's length; the list is never empty here
            // because Bth checks its count.
            int per = MaxAlloc / records[0].Length;
            for (int i = 0; i < records.Count; i += per)
            {
                var part = records.Skip(i).Take(per).SelectMany(r => r).ToArray();
                result.Add((records[i].Take(cbKey).ToArray(), Allocate(part)));
            }
            return result;
        }

        /// <summary>
        /// Page 0 holds the 12-byte heap header, pages 8, 136, 264 and so on hold the 66-byte
        /// bitmap header, and every other page has a 2-byte header.
        /// </summary>
        private static int HeaderSize(int page) => page == 0 ? 12 : page % 128 == 8 ? 66 : 2;

        private void NewPage()
        {
            _pages.Add(new List<byte[]>());
            _used.Add(HeaderSize(_pages.Count - 1));
        }

        /// <summary>Returns the HID: the page's index in the high word, the 1-based allocation index above the 5 type bits.</summary>
        private uint Allocate(byte[] data)
        {
            int p = _pages.Count - 1;
            // The check counts the worst case of 3 alignment bytes, the 4-byte map header and
            // 2-byte offsets for the existing allocations, the new one and the end.
            if (_used[p] + data.Length + 3 + 4 + 2 * (_pages[p].Count + 2) > PstFile.MaxBlockData)
            {
                NewPage();
                p++;
            }
            _pages[p].Add(data);
            _used[p] += data.Length;
            // For example, the third allocation on page 1 gets 0x10060.
            return (uint)((p << 16) | (_pages[p].Count << 5));
        }

        /// <summary>
        /// Rounds up to a multiple of 4: 13 used bytes put the map at 16.
        /// </summary>
        private static int MapOffset(int used) => (used + 3) & ~3;

        /// <summary>
        /// The map is a 2-byte allocation count, a 2-byte free count, then one offset per
        /// allocation plus an end offset.
        /// </summary>
        private static int PageLength(int used, int allocs) => MapOffset(used) + 4 + 2 * (allocs + 1);

        private void Finish(uint userRoot)
        {
            // Levels are computed first because page 0 and the bitmap pages record the levels of
            // later pages.
            var fill = new byte[_pages.Count];
            for (int p = 0; p < _pages.Count; p++)
                fill[p] = FillLevel(PstFile.MaxBlockData - PageLength(_used[p], _pages[p].Count));
            for (int p = 0; p < _pages.Count; p++)
            {
                var allocs = _pages[p];
                var b = new byte[PageLength(_used[p], allocs.Count)];
                int map = MapOffset(_used[p]);
                Put16(b, 0, map);
                if (p == 0)
                {
                    b[2] = 0xEC;
                    b[3] = _clientSig;
                    Put32(b, 4, userRoot);
                    // Page 0 records the fill levels of pages 0 to 7.
                    PutFill(b, 8, fill, 0, 8);
                }
                else if (p % 128 == 8)
                    PutFill(b, 2, fill, p, 128);
                // The free count at map + 2 stays zero.
                Put16(b, map, allocs.Count);
                int at = HeaderSize(p);
                for (int i = 0; i < allocs.Count; i++)
                {
                    // Allocations lie end to end after the header. Page 0 with one 8-byte
                    // allocation has offsets 12 and 20, its map at 20 and a length of 28.
                    Put16(b, map + 4 + 2 * i, at);
                    Array.Copy(allocs[i], 0, b, at, allocs[i].Length);
                    at += allocs[i].Length;
                }
                Put16(b, map + 4 + 2 * allocs.Count, at);
                _node.Chunks.Add(b);
            }
        }

        private static void PutFill(byte[] b, int at, byte[] fill, int first, int count)
        {
            // Two levels per byte, with the even index in the low nibble; slots past the last page
            // stay zero.
            for (int i = 0; i < count && first + i < fill.Length; i++)
                b[at + i / 2] |= (byte)(fill[first + i] << (4 * (i % 2)));
        }

        /// <summary>[MS-PST] 2.3.1.2: 0 for 3584 free bytes or more, down to 15 for fewer than 8.</summary>
        private static byte FillLevel(int free)
        {
            // The level is the index of the first limit not above the free bytes: 3000 free bytes
            // give 1, and 5 give 15.
            int[] limits = { 3584, 2560, 2048, 1792, 1536, 1280, 1024, 768, 512, 256, 128, 64, 32, 16, 8 };
            for (byte i = 0; i < limits.Length; i++)
                if (free >= limits[i])
                    return i;
            return 15;
        }
    }
}

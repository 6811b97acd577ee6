using System;
using System.Collections.Generic;
using System.IO;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// A node of the [MS-PST] NDB layer before it is written: its data as chunks of at most one
    /// block each (heap pages, table rows or a plain stream) and its subnodes.
    /// </summary>
    internal sealed class PstNode
    {
        public uint Nid;
        public List<byte[]> Chunks = new List<byte[]>();
        public List<PstNode> Subnodes = new List<PstNode>();
    }

    /// <summary>
    /// The NDB layer of a Unicode PST: blocks are appended as they come (so allocation never
    /// searches for free space), the node and block B-trees, the allocation maps and the header
    /// are written by <see cref="Finish"/>.
    /// </summary>
    internal sealed class PstFile : IDisposable
    {
        public const int MaxBlockData = 8176;
        private const long FirstAMap = 0x4400;
        private const long AMapSpan = 496 * 8 * 64;
        private const int XEntries = (MaxBlockData - 8) / 8;
        private const int SlEntries = (MaxBlockData - 8) / 24;
        private const int SiEntries = (MaxBlockData - 8) / 16;

        private static readonly uint[] CrcTable = BuildCrcTable();

        private readonly FileStream _file;
        private readonly List<(ulong Bid, long Ib, int Cb)> _bbt = new List<(ulong, long, int)>();
        private readonly List<(uint Nid, ulong Data, ulong Sub, uint Parent)> _nbt = new List<(uint, ulong, ulong, uint)>();
        private readonly List<byte> _longestFree = new List<byte>();
        private long _interval;
        private long _pos;
        private long _amapFree;
        private ulong _nextBid = 4;
        private ulong _nextPageBid = 1;

        public PstFile(string path)
        {
            _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            StartInterval();
        }

        /// <summary>Bytes written so far, the base of the writer's size estimate.</summary>
        public long Position => _pos;

        public int BlockCount => _bbt.Count;

        /// <summary>Writes the node's blocks and records it in the node B-tree.</summary>
        public void AddNode(PstNode node, uint nidParent)
        {
            var (data, sub) = WriteNode(node);
            _nbt.Add((node.Nid, data, sub, nidParent));
        }

        /// <summary>
        /// Writes the B-trees, the maps and the header. rgnid gives, per NID type, the next free
        /// index; the file ends at the end of an AMap's span as the spec requires.
        /// </summary>
        public void Finish(bool isOst, uint[] rgnid)
        {
            _nbt.Sort((a, b) => a.Nid.CompareTo(b.Nid));
            _bbt.Sort((a, b) => a.Bid.CompareTo(b.Bid));
            var nbtLeaves = new List<(ulong, byte[])>();
            foreach (var n in _nbt)
            {
                var e = new byte[32];
                Put64(e, 0, n.Nid);
                Put64(e, 8, n.Data);
                Put64(e, 16, n.Sub);
                Put32(e, 24, n.Parent);
                nbtLeaves.Add((n.Nid, e));
            }
            var bbtLeaves = new List<(ulong, byte[])>();
            foreach (var b in _bbt)
            {
                var e = new byte[24];
                Put64(e, 0, b.Bid);
                Put64(e, 8, (ulong)b.Ib);
                Put16(e, 16, b.Cb);
                Put16(e, 18, 1);
                bbtLeaves.Add((b.Bid, e));
            }
            var nbtRoot = WriteBTree(0x81, nbtLeaves, 32);
            var bbtRoot = WriteBTree(0x80, bbtLeaves, 24);

            EndInterval();
            long intervals = _interval + 1;
            WriteFreeMaps(intervals);
            long eof = FirstAMap + intervals * AMapSpan;
            _file.SetLength(eof);

            var h = new byte[564];
            h[0] = (byte)'!'; h[1] = (byte)'B'; h[2] = (byte)'D'; h[3] = (byte)'N';
            Put16(h, 8, isOst ? 0x4F53 : 0x4D53);
            Put16(h, 10, 23);
            Put16(h, 12, 19);
            h[14] = 1;
            h[15] = 1;
            Put64(h, 32, _nextPageBid);
            Put32(h, 40, 1);
            for (int i = 0; i < 32; i++)
                Put32(h, 44 + i * 4, rgnid[i]);
            Put64(h, 184, (ulong)eof);
            Put64(h, 192, (ulong)(FirstAMap + _interval * AMapSpan));
            Put64(h, 200, (ulong)_amapFree);
            Put64(h, 216, nbtRoot.Bid);
            Put64(h, 224, (ulong)nbtRoot.Ib);
            Put64(h, 232, bbtRoot.Bid);
            Put64(h, 240, (ulong)bbtRoot.Ib);
            h[248] = 2; // fAMapValid: VALID_AMAP2, the maps below are exact
            for (int i = 256; i < 512; i++)
                h[i] = 0xFF; // the deprecated rgbFM and rgbFP
            h[512] = 0x80;
            h[513] = 0; // NDB_CRYPT_NONE
            Put64(h, 516, _nextBid);
            Put32(h, 4, Crc(h, 8, 471));
            Put32(h, 524, Crc(h, 8, 516));
            WriteAt(0, h, h.Length);
            _file.Flush();
        }

        public void Dispose() => _file.Dispose();

        private (ulong Data, ulong Sub) WriteNode(PstNode node)
        {
            ulong data = WriteDataTree(node.Chunks);
            if (node.Subnodes.Count == 0)
                return (data, 0);
            node.Subnodes.Sort((a, b) => a.Nid.CompareTo(b.Nid));
            var entries = new List<(uint Nid, ulong Data, ulong Sub)>();
            foreach (var s in node.Subnodes)
            {
                var (d, sb) = WriteNode(s);
                entries.Add((s.Nid, d, sb));
            }
            if (entries.Count <= SlEntries)
                return (data, WriteSubnodeLeaf(entries, 0, entries.Count));
            var si = new List<byte>();
            int count = 0;
            for (int i = 0; i < entries.Count; i += SlEntries)
            {
                var e = new byte[16];
                Put64(e, 0, entries[i].Nid);
                Put64(e, 8, WriteSubnodeLeaf(entries, i, Math.Min(SlEntries, entries.Count - i)));
                si.AddRange(e);
                count++;
            }
            if (count > SiEntries)
                throw new InvalidOperationException("Too many subnodes for one PST node.");
            return (data, WriteInternal(2, 1, count, 0, si));
        }

        private ulong WriteSubnodeLeaf(List<(uint Nid, ulong Data, ulong Sub)> entries, int start, int count)
        {
            var body = new List<byte>();
            for (int i = start; i < start + count; i++)
            {
                var e = new byte[24];
                Put64(e, 0, entries[i].Nid);
                Put64(e, 8, entries[i].Data);
                Put64(e, 16, entries[i].Sub);
                body.AddRange(e);
            }
            return WriteInternal(2, 0, count, 0, body);
        }

        /// <summary>Writes a stream as one block, or as an XBLOCK / XXBLOCK data tree past 8176 bytes.</summary>
        private ulong WriteDataTree(List<byte[]> chunks)
        {
            if (chunks.Count == 0)
                return WriteBlock(new byte[0], 0, false); // an empty stream still has its block
            if (chunks.Count == 1)
                return WriteBlock(chunks[0], chunks[0].Length, false);
            var xblocks = new List<(ulong Bid, long Total)>();
            for (int i = 0; i < chunks.Count; i += XEntries)
            {
                var ids = new List<byte>();
                long total = 0;
                int n = Math.Min(XEntries, chunks.Count - i);
                for (int j = i; j < i + n; j++)
                {
                    ids.AddRange(BitConverter.GetBytes(WriteBlock(chunks[j], chunks[j].Length, false)));
                    total += chunks[j].Length;
                }
                xblocks.Add((WriteInternal(1, 1, n, (uint)total, ids), total));
            }
            if (xblocks.Count == 1)
                return xblocks[0].Bid;
            if (xblocks.Count > XEntries)
                throw new InvalidOperationException("A PST value cannot exceed 8 GB.");
            var xx = new List<byte>();
            long sum = 0;
            foreach (var x in xblocks)
            {
                xx.AddRange(BitConverter.GetBytes(x.Bid));
                sum += x.Total;
            }
            return WriteInternal(1, 2, xblocks.Count, (uint)sum, xx);
        }

        /// <summary>XBLOCK/XXBLOCK (btype 1) and SLBLOCK/SIBLOCK (btype 2): an 8-byte head, then entries.</summary>
        private ulong WriteInternal(byte btype, byte level, int count, uint total, List<byte> entries)
        {
            var b = new byte[8 + entries.Count];
            b[0] = btype;
            b[1] = level;
            Put16(b, 2, count);
            Put32(b, 4, total);
            entries.CopyTo(b, 8);
            return WriteBlock(b, b.Length, true);
        }

        private ulong WriteBlock(byte[] data, int cb, bool isInternal)
        {
            int size = (cb + 16 + 63) & ~63;
            long ib = Allocate(size, 64);
            ulong bid = _nextBid | (isInternal ? 2UL : 0UL);
            _nextBid += 4;
            var buf = new byte[size];
            Array.Copy(data, buf, cb);
            Put16(buf, size - 16, cb);
            Put16(buf, size - 14, Sig(ib, bid));
            Put32(buf, size - 12, Crc(buf, 0, cb));
            Put64(buf, size - 8, bid);
            WriteAt(ib, buf, size);
            _bbt.Add((bid, ib, cb));
            return bid;
        }

        private (ulong Bid, long Ib) WriteBTree(byte ptype, List<(ulong Key, byte[] Entry)> leaves, int cbEnt)
        {
            var level = new List<(ulong Key, byte[] Entry)>();
            int per = 488 / cbEnt;
            (ulong, long) last = default;
            for (int i = 0; i < leaves.Count; i += per)
            {
                last = WriteBTPage(ptype, 0, cbEnt, leaves, i, Math.Min(per, leaves.Count - i));
                level.Add((leaves[i].Key, BtEntry(leaves[i].Key, last)));
            }
            for (byte cLevel = 1; level.Count > 1; cLevel++)
            {
                var next = new List<(ulong Key, byte[] Entry)>();
                for (int i = 0; i < level.Count; i += 20)
                {
                    last = WriteBTPage(ptype, cLevel, 24, level, i, Math.Min(20, level.Count - i));
                    next.Add((level[i].Key, BtEntry(level[i].Key, last)));
                }
                level = next;
            }
            return last;
        }

        private static byte[] BtEntry(ulong key, (ulong Bid, long Ib) page)
        {
            var e = new byte[24];
            Put64(e, 0, key);
            Put64(e, 8, page.Bid);
            Put64(e, 16, (ulong)page.Ib);
            return e;
        }

        private (ulong Bid, long Ib) WriteBTPage(byte ptype, byte cLevel, int cbEnt, List<(ulong Key, byte[] Entry)> entries, int start, int count)
        {
            long ib = Allocate(512, 512);
            ulong bid = _nextPageBid++;
            var p = new byte[512];
            for (int i = 0; i < count; i++)
                Array.Copy(entries[start + i].Entry, 0, p, i * cbEnt, cbEnt);
            p[488] = (byte)count;
            p[489] = (byte)(488 / cbEnt);
            p[490] = (byte)cbEnt;
            p[491] = cLevel;
            WritePage(ib, p, ptype, Sig(ib, bid), bid);
            return (bid, ib);
        }

        /// <summary>Fills a page's trailer and writes it; map pages carry their offset as BID and no signature.</summary>
        private void WritePage(long ib, byte[] p, byte ptype, int sig, ulong bid)
        {
            p[496] = ptype;
            p[497] = ptype;
            Put16(p, 498, sig);
            Put32(p, 500, Crc(p, 0, 496));
            Put64(p, 504, bid);
            WriteAt(ib, p, 512);
        }

        private long Allocate(int size, int align)
        {
            long start = (_pos + align - 1) & ~(long)(align - 1);
            if (start + size > FirstAMap + (_interval + 1) * AMapSpan)
            {
                EndInterval();
                _interval++;
                StartInterval();
                start = _pos;
            }
            _pos = start + size;
            return start;
        }

        /// <summary>Reserves the interval's map pages: the AMap, then a PMap every 8 AMaps, an FMap
        /// every 496 AMaps past the header's 128, an FPMap every 3968 PMaps past the header's 1024.</summary>
        private void StartInterval() => _pos = FirstAMap + _interval * AMapSpan + 512 * MapPages(_interval);

        private static bool HasPMap(long i) => i % 8 == 0;
        private static bool HasFMap(long i) => i >= 128 && (i - 128) % 496 == 0;
        private static bool HasFPMap(long i) => i >= 8192 && (i - 8192) % (496 * 8 * 8) == 0;
        private static int MapPages(long i) => 1 + (HasPMap(i) ? 1 : 0) + (HasFMap(i) ? 1 : 0) + (HasFPMap(i) ? 1 : 0);

        /// <summary>
        /// Writes the current interval's AMap (and PMap, FPMap). Space is only ever appended, so the
        /// used part of an interval is its start up to the last allocation; it is marked in whole
        /// 512-byte pages (an alignment gap or a partial last page counts as used), which keeps
        /// every AMap byte 0x00 or 0xFF.
        /// </summary>
        private void EndInterval()
        {
            long start = FirstAMap + _interval * AMapSpan;
            int usedPages = (int)((_pos - start + 511) / 512);
            var page = new byte[512];
            for (int i = 0; i < usedPages; i++)
                page[i] = 0xFF;
            _amapFree += (496 - usedPages) * 512L;
            _longestFree.Add((byte)Math.Min(255, (496 - usedPages) * 8));
            WritePage(start, page, 0x84, 0, (ulong)start);
            long at = start + 512;
            if (HasPMap(_interval))
            {
                // Deprecated: every page shows as taken so that old clients never allocate from it.
                WritePage(at, Filled(0xFF), 0x83, 0, (ulong)at);
                at += 512;
            }
            if (HasFMap(_interval))
                at += 512; // written by WriteFreeMaps, once every AMap it covers is known
            if (HasFPMap(_interval))
                WritePage(at, Filled(0xFF), 0x85, 0, (ulong)at);
        }

        private void WriteFreeMaps(long intervals)
        {
            for (long i = 128; i < intervals; i += 496)
            {
                var page = new byte[512];
                for (long j = i; j < Math.Min(i + 496, intervals); j++)
                    page[j - i] = _longestFree[(int)j];
                long at = FirstAMap + i * AMapSpan + 512 * (HasPMap(i) ? 2 : 1);
                WritePage(at, page, 0x82, 0, (ulong)at);
            }
        }

        private static byte[] Filled(byte value)
        {
            var p = new byte[512];
            for (int i = 0; i < 496; i++)
                p[i] = value;
            return p;
        }

        private void WriteAt(long ib, byte[] buf, int count)
        {
            _file.Position = ib;
            _file.Write(buf, 0, count);
        }

        private static int Sig(long ib, ulong bid)
        {
            ulong x = (ulong)ib ^ bid;
            return (ushort)((ushort)(x >> 16) ^ (ushort)x);
        }

        /// <summary>[MS-PST] 5.3: CRC-32 with the usual table, seeded with 0 and not inverted.</summary>
        internal static uint Crc(byte[] data, int start, int count)
        {
            uint crc = 0;
            for (int i = start; i < start + count; i++)
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        internal static void Put16(byte[] b, int at, int v)
        {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
        }

        internal static void Put32(byte[] b, int at, uint v)
        {
            for (int i = 0; i < 4; i++)
                b[at + i] = (byte)(v >> (8 * i));
        }

        internal static void Put64(byte[] b, int at, ulong v)
        {
            for (int i = 0; i < 8; i++)
                b[at + i] = (byte)(v >> (8 * i));
        }
    }
}

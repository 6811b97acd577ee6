using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Export;
using ImapBackupTool.Storage;
using ImapBackupTool.Tests.Support;
using MimeKit;
using Xunit;

namespace ImapBackupTool.Tests
{
    /// <summary>
    /// PST and OST exports read back with Debian's readpst, plus the checks readpst skips: header,
    /// page and block CRCs and signatures, and the allocation maps.
    /// </summary>
    public class PstExportTests
    {
        private const string AccountId = ExportStore.AccountId;
        private const string Umlauts = "Grüße aus Köln ✓";

        private static MimeMessage Message(string subject, BodyBuilder body)
            => ExportStore.Message(subject, new DateTime(2024, 3, 2, 9, 30, 0), body);

        /// <summary>INBOX: a text message with an attachment and the non-ASCII subject; Archive: an HTML message.</summary>
        private static async Task<ExportStore> CreateStoreAsync()
        {
            var store = new ExportStore();
            var report = new BodyBuilder { TextBody = "Please see the report." };
            report.Attachments.Add("report.txt", Encoding.UTF8.GetBytes("quarterly numbers"));
            await store.AddAsync("INBOX", Message("Report attached", report));
            await store.AddAsync("INBOX", Message(Umlauts, new BodyBuilder { TextBody = "Schöne Grüße" }));
            await store.AddAsync("Archive", Message("Styled", new BodyBuilder { HtmlBody = "<p>Hello <b>world</b></p>" }));
            return store;
        }

        private static async Task<string[]> ExportAsync(ExportStore store, ExportFormat format, ExportLayoutMode layout)
        {
            var options = new ExportOptions { LayoutMode = layout, AccountEmail = "bob@x.test" };
            var result = await new ExportEngine(store.Storage, store.Db)
                .ExportAsync(AccountId, format, store.Destination, options, null, CancellationToken.None);
            Assert.True(result.IsSuccess, result.ErrorMessage);
            var files = Directory.GetFiles(store.Destination, format == ExportFormat.Ost ? "*.ost" : "*.pst", SearchOption.AllDirectories);
            foreach (var file in files)
                AssertStructure(file);
            return files;
        }

        /// <summary>Runs readpst (one .eml per message, deleted items included, in one process) and returns the messages by folder.</summary>
        internal static Dictionary<string, List<MimeMessage>> ReadPst(string file)
        {
            var output = TestEnvironment.NewTempFolder();
            var start = new ProcessStartInfo("readpst") { RedirectStandardOutput = true, RedirectStandardError = true };
            // -j 0: readpst's parallel jobs share one file offset across their processes and now
            // and then read a block from the wrong place, which drops messages at random.
            foreach (var arg in new[] { "-j", "0", "-D", "-e", "-o", output, file })
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                var log = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, log.Result + errors);
            }
            return Directory.GetFiles(output, "*.eml", SearchOption.AllDirectories)
                .GroupBy(f => Path.GetFileName(Path.GetDirectoryName(f)))
                .ToDictionary(g => g.Key, g => g.Select(f => MimeMessage.Load(f)).OrderBy(m => m.Subject, StringComparer.Ordinal).ToList());
        }

        [Theory]
        [InlineData(ExportFormat.Pst)]
        [InlineData(ExportFormat.Ost)]
        public async Task PerFolderLayout_ReadsBackEveryMessageInItsFolder(ExportFormat format)
        {
            var store = await CreateStoreAsync();

            var files = await ExportAsync(store, format, ExportLayoutMode.OneFilePerExportFolder);

            Assert.Equal(2, files.Length);
            var magic = File.ReadAllBytes(files[0]).Skip(8).Take(2).ToArray();
            Assert.Equal(format == ExportFormat.Ost ? "SO" : "SM", Encoding.ASCII.GetString(magic));
            var read = files.Select(ReadPst).SelectMany(d => d).ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal(new[] { "Archive", "INBOX" }, read.Keys.OrderBy(k => k));

            var inbox = read["INBOX"];
            Assert.Equal(new[] { Umlauts, "Report attached" }, inbox.Select(m => m.Subject));
            Assert.All(read.Values.SelectMany(m => m), m =>
            {
                Assert.Equal("alice@x.test", m.From.Mailboxes.Single().Address);
                Assert.Equal(new DateTimeOffset(2024, 3, 2, 9, 30, 0, TimeSpan.Zero), m.Date);
            });
            Assert.Equal("Please see the report.", inbox[1].TextBody.Trim());
            var attachment = (MimePart)inbox[1].Attachments.Single();
            Assert.Equal("report.txt", attachment.FileName);
            Assert.Equal("quarterly numbers", Encoding.UTF8.GetString(Bytes(attachment)));
            Assert.Equal("Schöne Grüße", inbox[0].TextBody.Trim());
            Assert.Contains("Hello <b>world</b>", read["Archive"].Single().HtmlBody);
        }

        [Fact]
        public async Task PerMessageLayout_WritesOneReadableFilePerMessage()
        {
            var store = await CreateStoreAsync();

            var files = await ExportAsync(store, ExportFormat.Pst, ExportLayoutMode.OneFilePerEmail_WithAttachments);

            Assert.Equal(3, files.Length);
            var subjects = files.Select(f => ReadPst(f).Values.Single().Single().Subject).OrderBy(s => s, StringComparer.Ordinal);
            Assert.Equal(new[] { Umlauts, "Report attached", "Styled" }, subjects);
        }

        /// <summary>
        /// Enough messages for multi-level B-trees, a contents table whose heap spans several pages
        /// and whose rows and row index outgrow one allocation, and a message whose body and 100 KB
        /// attachment go to subnodes held in data trees.
        /// </summary>
        [Fact]
        public async Task LargeFolderAndAttachment_ReadBackWhole()
        {
            var store = new ExportStore();
            var data = new byte[100 * 1024];
            new Random(7).NextBytes(data);
            var big = new BodyBuilder { TextBody = new string('z', 20000) };
            big.Attachments.Add("data.bin", data);
            await store.AddAsync("Bulk", Message("Big", big));
            for (int i = 0; i < 460; i++)
                await store.AddAsync("Bulk", Message($"Note {i:D3} " + new string('s', 40), new BodyBuilder { TextBody = "n" + i }));

            var file = (await ExportAsync(store, ExportFormat.Pst, ExportLayoutMode.OneFilePerExportFolder)).Single();

            var messages = ReadPst(file)["Bulk"];
            Assert.Equal(461, messages.Count);
            var bigRead = messages.Single(m => m.Subject == "Big");
            Assert.Equal(20000, bigRead.TextBody.Trim().Length);
            Assert.Equal(data, Bytes((MimePart)bigRead.Attachments.Single()));
        }

        private static byte[] Bytes(MimePart part)
        {
            using (var stream = new MemoryStream())
            {
                part.Content.DecodeTo(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// [MS-PST] checks readpst does not make: both header CRCs; every B-tree page's and
        /// block's trailer (type, CRC, signature, BID, size); every AMap page valid and marking
        /// every page and block as used; the file ending on an AMap's span.
        /// </summary>
        private static void AssertStructure(string path)
        {
            var d = File.ReadAllBytes(path);
            Assert.Equal("!BDN", Encoding.ASCII.GetString(d, 0, 4));
            Assert.Equal(Crc(d, 8, 471), U32(d, 4));
            Assert.Equal(Crc(d, 8, 516), U32(d, 524));
            Assert.Equal(d.Length, (long)U64(d, 184));
            Assert.Equal(0, (d.Length - 0x4400) % 253952);
            for (long amap = 0x4400; amap < d.Length; amap += 253952)
                AssertPage(d, amap, (ulong)amap, 0x84, 0);

            var blocks = new List<byte[]>();
            WalkBTree(d, U64(d, 216), (long)U64(d, 224), 0x81, new List<byte[]>());
            WalkBTree(d, U64(d, 232), (long)U64(d, 240), 0x80, blocks);
            Assert.NotEmpty(blocks);
            foreach (var entry in blocks)
            {
                ulong bid = U64(entry, 0);
                long ib = (long)U64(entry, 8);
                int cb = U16(entry, 16), size = (cb + 16 + 63) & ~63;
                long trailer = ib + size - 16;
                Assert.Equal(cb, U16(d, trailer));
                Assert.Equal(Sig(ib, bid), U16(d, trailer + 2));
                Assert.Equal(Crc(d, ib, cb), U32(d, trailer + 4));
                Assert.Equal(bid, U64(d, trailer + 8));
                AssertAllocated(d, ib, size);
            }
        }

        private static void WalkBTree(byte[] d, ulong bid, long ib, byte ptype, List<byte[]> leaves)
        {
            AssertPage(d, ib, bid, ptype, Sig(ib, bid));
            AssertAllocated(d, ib, 512);
            int count = d[ib + 488], cbEnt = d[ib + 490], level = d[ib + 491];
            Assert.Equal(488 / cbEnt, d[ib + 489]);
            for (int i = 0; i < count; i++)
            {
                long e = ib + i * cbEnt;
                if (level > 0)
                    WalkBTree(d, U64(d, e + 8), (long)U64(d, e + 16), ptype, leaves);
                else
                    leaves.Add(d.AsSpan((int)e, cbEnt).ToArray());
            }
        }

        private static void AssertPage(byte[] d, long ib, ulong bid, byte ptype, int sig)
        {
            Assert.Equal(0, ib % 512);
            Assert.Equal(ptype, d[ib + 496]);
            Assert.Equal(ptype, d[ib + 497]);
            Assert.Equal(sig, U16(d, ib + 498));
            Assert.Equal(Crc(d, ib, 496), U32(d, ib + 500));
            Assert.Equal(bid, U64(d, ib + 504));
        }

        private static void AssertAllocated(byte[] d, long ib, int size)
        {
            long amap = 0x4400 + (ib - 0x4400) / 253952 * 253952;
            for (long unit = (ib - amap) / 64; unit < (ib - amap + size) / 64; unit++)
                Assert.True((d[amap + unit / 8] & (0x80 >> (int)(unit % 8))) != 0, $"AMap marks {ib} as free");
        }

        private static int Sig(long ib, ulong bid)
        {
            ulong x = (ulong)ib ^ bid;
            return (ushort)((x >> 16) ^ x);
        }

        /// <summary>[MS-PST] 5.3's CRC, bit by bit: polynomial 0xEDB88320, seed 0, no final inversion.</summary>
        private static uint Crc(byte[] d, long start, int count)
        {
            uint crc = 0;
            for (long i = start; i < start + count; i++)
            {
                crc ^= d[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }

        private static int U16(byte[] d, long at) => BitConverter.ToUInt16(d, (int)at);
        private static uint U32(byte[] d, long at) => BitConverter.ToUInt32(d, (int)at);
        private static ulong U64(byte[] d, long at) => BitConverter.ToUInt64(d, (int)at);
    }
}

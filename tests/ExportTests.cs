/*
 * Builds a small mail store through the ExportStore helper, runs ExportEngine over it in each
 * output format and layout, and reads the results back with MimeKit, PdfPig and MsgReader to check
 * content, not just that files exist. Each test makes its own store, so the destination, database
 * and storage are never shared between tests. Extra messages such as Logo are added to that store
 * before ExportAsync is called. The checks cover file naming and folder-name clashes, byte
 * equality, message order, rendered text, attachment and image links, progress reports and failure
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Export;
using ImapBackupTool.Storage;
using ImapBackupTool.Tests.Support;
using MimeKit;
using UglyToad.PdfPig;
using Xunit;

namespace ImapBackupTool.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// The account id and address come from ExportStore, so the export selects exactly the
        /// messages the store recorded for this account.
        /// </summary>
        private const string AccountId = ExportStore.AccountId;
        private const string Account = ExportStore.Account;
        private const string Umlauts = "Grüße aus Köln ✓";

        /// <summary>
        /// A store of three messages: INBOX holds "Report" (with an attachment, dated after
        /// "Quiet") and "Quiet" (a body line starting with "From "); Archive/INBOX, whose last
        /// segment clashes with INBOX, holds the non-ASCII subject.
        /// </summary>
        private static async Task<ExportStore> CreateStoreAsync(bool compressAndEncrypt = false)
        {
            var store = new ExportStore(compressAndEncrypt);

            var body = new BodyBuilder { TextBody = "Please see the report." };
            body.Attachments.Add("report.txt", Encoding.UTF8.GetBytes("quarterly numbers"));
            // Report is dated one day after Quiet, which fixes their order in the mbox read-back
            // below.
            await store.AddAsync("INBOX", Message("Report attached", new DateTime(2024, 3, 2), body));
            await store.AddAsync("INBOX", Message("Quiet", new DateTime(2024, 3, 1),
                new BodyBuilder { TextBody = "Hello\nFrom here on, it is quiet.\n" }));
            await store.AddAsync("Archive/INBOX", Message(Umlauts, new DateTime(2024, 1, 5),
                new BodyBuilder { HtmlBody = "<p>Hello <b>world</b></p>" }));

            // A download to another destination shares the index but is not this export's.
            var elsewhere = new StorageService(TestEnvironment.NewTempFolder(), false, false, null);
            // Passing another StorageService records this message outside the export destination,
            // so every export below must leave it out, which is why three messages count and not
            // four.
            await store.AddAsync("INBOX", Message("Elsewhere", new DateTime(2024, 2, 1), new BodyBuilder { TextBody = "x" }), elsewhere);
            return store;
        }

        private static MimeMessage Message(string subject, DateTime date, BodyBuilder body) => ExportStore.Message(subject, date, body);

        /// <summary>An HTML message whose image is an inline part that the img names by Content-Id.</summary>
        private static MimeMessage Logo()
        {
            var body = new BodyBuilder { HtmlBody = "<p><img src=\"cid:logo1@x.test\"></p>" };
            // The Content-Id set here is the one that the img's cid: link names, which ties the
            // image part to the page.
            body.LinkedResources.Add("logo.png", Encoding.ASCII.GetBytes("PNG logo")).ContentId = "logo1@x.test";
            return Message("Logo", new DateTime(2024, 3, 4), body);
        }

        private static async Task<string> ExportAsync(ExportStore store, ExportFormat format, ExportLayoutMode layout,
            IProgress<ExportProgressInfo> progress = null, params string[] folders)
        {
            // Only the given folders are selected, and the empty list that most tests pass still
            // exports every folder.
            var options = new ExportOptions { LayoutMode = layout, AccountEmail = Account, SelectedFolderPaths = folders.ToList() };
            var result = await new ExportEngine(store.Storage, store.Db)
                .ExportAsync(AccountId, format, store.Destination, options, progress, CancellationToken.None);
            // The engine's error message becomes the assertion text, so a failed export shows its
            // reason.
            Assert.True(result.IsSuccess, result.ErrorMessage);
            // Output goes under a folder named after the account address inside the destination.
            return Path.Combine(store.Destination, Account);
        }

        private static string[] Files(string root, string pattern)
            => Directory.GetFiles(root, pattern, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        private sealed class Reports : IProgress<ExportProgressInfo>
        {
            /// <summary>
            /// Reports are kept in arrival order so the test can check the sequence of FilesDone
            /// values.
            /// </summary>
            public readonly List<ExportProgressInfo> All = new List<ExportProgressInfo>();
            public void Report(ExportProgressInfo value) => All.Add(value);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Eml_WritesEachStoredMessageByteForByte(bool compressAndEncrypt)
        {
            var store = await CreateStoreAsync(compressAndEncrypt);
            var reports = new Reports();

            // EML ignores the per-folder layout: one message per file.
            var root = await ExportAsync(store, ExportFormat.Eml, ExportLayoutMode.OneFilePerExportFolder, reports);

            var files = Files(root, "*.eml");
            // The message from Archive/INBOX is written to "INBOX (2)", because both folders end
            // in the segment INBOX.
            Assert.Equal(new[] { "INBOX", "INBOX (2)" }, Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(n => n));
            // The file name is the message date and time followed by the subject.
            Assert.Contains(files, f => Path.GetFileName(f) == "2024-03-02 000000 Report attached.eml");
            // The Base64 forms of the raw messages and of the written files are compared as sorted
            // lists, so even with compression and encryption on, the export must give back the
            // original bytes.
            Assert.Equal(store.Raw.Select(Convert.ToBase64String).OrderBy(s => s),
                files.Select(f => Convert.ToBase64String(File.ReadAllBytes(f))).OrderBy(s => s));

            // Three messages count, not four, because the one stored elsewhere is not exported.
            Assert.All(reports.All, r => Assert.Equal(3, r.TotalFiles));
            // A report comes before the first file and after each one, giving FilesDone 0, 1, 2, 3
            // and ending at 100 percent.
            Assert.Equal(new[] { 0, 1, 2, 3 }, reports.All.Select(r => r.FilesDone));
            Assert.Equal(100, reports.All.Last().PercentComplete);
        }

        [Theory]
        [InlineData(ExportLayoutMode.OneFilePerExportFolder, 2)]
        [InlineData(ExportLayoutMode.OneFilePerEmail_WithAttachments, 3)]
        public async Task Mbox_ReadsBackEveryMessageInDateOrder(ExportLayoutMode layout, int fileCount)
        {
            var store = await CreateStoreAsync();

            var root = await ExportAsync(store, ExportFormat.Mbox, layout);

            var files = Files(root, "*.mbox");
            // The per-folder layout gives two files (INBOX and INBOX (2)) and the per-email layout
            // gives three, one for each message.
            Assert.Equal(fileCount, files.Length);
            // Subjects are collected in ordinal path order: "INBOX (2)" sorts before INBOX
            // followed by a separator, because a space is lower than both slash and backslash, and
            // within INBOX the earlier-dated Quiet comes first.
            var subjects = new List<string>();
            foreach (var file in files)
                using (var stream = File.OpenRead(file))
                {
                    // Parsing in mbox format splits the stream at each From separator line, so a
                    // message whose body From line was left unquoted would read back as two.
                    var parser = new MimeParser(stream, MimeFormat.Mbox);
                    while (!parser.IsEndOfStream)
                        subjects.Add(parser.ParseMessage().Subject);
                }
            // The unquoted "From " body line would have split "Quiet" in two.
            Assert.Equal(new[] { Umlauts, "Quiet", "Report attached" }, subjects);
        }

        [Fact]
        public async Task Html_ShowsHeadersAndBodyAndLinksSavedAttachmentAndInlineImage()
        {
            var store = await CreateStoreAsync();
            await store.AddAsync("INBOX", Logo());

            var root = await ExportAsync(store, ExportFormat.Html, ExportLayoutMode.OneFilePerEmail_WithAttachments);

            // The Report page is picked from all pages by its file name, which holds the subject.
            var page = Files(root, "*.html").Single(f => f.Contains("Report attached"));
            var html = File.ReadAllText(page);
            Assert.Contains("Please see the report.", html);
            Assert.Contains("alice@x.test", WebUtility.HtmlDecode(html));
            // The first href on the page links to the saved attachment; it is entity-decoded and
            // unescaped, then resolved against the page's own folder.
            var href = Regex.Match(html, "href=\"([^\"]+)\"").Groups[1].Value;
            var attachment = Path.Combine(Path.GetDirectoryName(page), Uri.UnescapeDataString(WebUtility.HtmlDecode(href)));
            Assert.Equal("quarterly numbers", File.ReadAllText(attachment));

            var other = File.ReadAllText(Files(root, "*.html").Single(f => f.Contains("INBOX (2)")));
            Assert.Contains(Umlauts, WebUtility.HtmlDecode(other));
            // The HTML body is kept as markup, so the bold tag appears unchanged.
            Assert.Contains("<b>world</b>", other);

            page = Files(root, "*.html").Single(f => f.Contains("Logo"));
            // The img src no longer holds the cid: link but a relative path to the saved image
            // file.
            var src = Regex.Match(File.ReadAllText(page), "src=\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal("PNG logo", File.ReadAllText(Path.Combine(Path.GetDirectoryName(page), Uri.UnescapeDataString(src))));
        }

        [Fact]
        public async Task Pdf_HoldsHeadersBodyAndAttachmentListWithUnprintableCharactersReplaced()
        {
            var store = await CreateStoreAsync();
            // The emoji comes first in INBOX, so the rest of the folder follows it.
            await store.AddAsync("INBOX", Message("Grüße – Résumé 😀", new DateTime(2024, 2, 28),
                new BodyBuilder { TextBody = "Schöne Grüße aus Köln: äàñçøå" }));
            await store.AddAsync("INBOX", Message("Total", new DateTime(2024, 2, 27),
                new BodyBuilder { HtmlBody = "<p>Total:&nbsp;42&nbsp;EUR, co&shy;operation</p>" }));
            var longBody = string.Join("\n", Enumerable.Range(1, 120).Select(i => "Line " + i + " " + new string('w', 150)));
            await store.AddAsync("INBOX", Message("Long", new DateTime(2024, 3, 3), new BodyBuilder { TextBody = longBody }));

            var root = await ExportAsync(store, ExportFormat.Pdf, ExportLayoutMode.OneFilePerExportFolder);

            var files = Files(root, "*.pdf");
            // The per-folder layout gives one PDF for each export folder: INBOX and INBOX (2).
            Assert.Equal(2, files.Length);
            using (var inbox = PdfDocument.Open(Path.Combine(root, "INBOX", "INBOX.pdf")))
            {
                // The text of all pages is joined, because the long message spreads over several
                // pages.
                var text = string.Concat(inbox.GetPages().Select(p => p.Text));
                // The emoji cannot be printed, so it comes out as a question mark while the dash
                // and the accented letters stay.
                Assert.Contains("Subject: Grüße – Résumé ?", text);
                Assert.Contains("Schöne Grüße aus Köln: äàñçøå", text);
                // The non-breaking spaces become plain spaces and the soft hyphen is dropped,
                // which gives "cooperation".
                Assert.Contains("Total: 42 EUR, cooperation", text);
                Assert.Contains("Subject: Report attached", text);
                Assert.Contains("Please see the report.", text);
                // The attachment list shows the name and size: "quarterly numbers" is 9 + 1 + 7 =
                // 17 bytes.
                Assert.Contains("report.txt (17 bytes)", text);
                Assert.Contains("Line 120", text);
                Assert.True(inbox.NumberOfPages > 4);
            }
            // The attachment itself is saved in a folder beside the PDF, named after the PDF with
            // a _files suffix.
            Assert.True(File.Exists(Path.Combine(root, "INBOX", "INBOX_files", "report.txt")));
            using (var archive = PdfDocument.Open(Path.Combine(root, "INBOX (2)", "INBOX (2).pdf")))
            {
                var text = archive.GetPage(1).Text;
                // The check mark is replaced as well, while the umlauts remain.
                Assert.Contains("Subject: Grüße aus Köln ?", text);
                // The HTML body is printed as text with its tags removed.
                Assert.Contains("Hello world", text);
            }
        }

        [Fact]
        public async Task Msg_HoldsSubjectSenderAndAttachmentsInlineImagesToo()
        {
            var store = await CreateStoreAsync();
            await store.AddAsync("INBOX", Logo());

            // Only INBOX is selected, so the Archive/INBOX message is left out.
            var root = await ExportAsync(store, ExportFormat.Msg, ExportLayoutMode.OneFilePerExportFolder, null, "INBOX");

            var files = Files(root, "*.msg");
            // Msg gives one file per message even in the per-folder layout: Report, Quiet and
            // Logo.
            Assert.Equal(3, files.Length);
            using (var msg = new MsgReader.Outlook.Storage.Message(files.Single(f => f.Contains("Report"))))
            {
                Assert.Equal("Report attached", msg.Subject);
                Assert.Equal("alice@x.test", msg.Sender.Email);
                // The single attachment must be a plain Attachment object carrying the original
                // name and bytes.
                var attachment = Assert.IsType<MsgReader.Outlook.Storage.Attachment>(Assert.Single(msg.Attachments));
                Assert.Equal("report.txt", attachment.FileName);
                Assert.Equal("quarterly numbers", Encoding.UTF8.GetString(attachment.Data));
            }
            using (var msg = new MsgReader.Outlook.Storage.Message(files.Single(f => f.Contains("Logo"))))
            {
                var logo = Assert.IsType<MsgReader.Outlook.Storage.Attachment>(Assert.Single(msg.Attachments));
                // The inline image also becomes an attachment, marked inline and carrying the
                // Content-Id that the HTML names.
                Assert.True(logo.IsInline);
                Assert.Equal("logo1@x.test", logo.ContentId);
                Assert.Equal("PNG logo", Encoding.ASCII.GetString(logo.Data));
            }
        }

        [Fact]
        public async Task FailureAndCancellation_GiveFailedResult()
        {
            var store = await CreateStoreAsync();
            var engine = new ExportEngine(store.Storage, store.Db);
            var options = new ExportOptions { AccountEmail = Account };
            // Root is not stopped by a read-only folder, but nothing can be created under a file.
            var file = Path.Combine(store.Destination, "file");
            File.WriteAllText(file, "x");

            // No output folder can be created under a regular file, so the export must come back
            // as a failure with a message.
            var failed = await engine.ExportAsync(AccountId, ExportFormat.Eml, Path.Combine(file, "out"), options, null, CancellationToken.None);
            Assert.True(failed.IsFailure);
            Assert.NotEmpty(failed.ErrorMessage);

            // A token that is already cancelled before the call gives a failure with this fixed
            // message.
            var cancelled = await engine.ExportAsync(AccountId, ExportFormat.Eml, store.Destination, options, null, new CancellationToken(true));
            Assert.Equal("Export cancelled.", cancelled.ErrorMessage);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.IMAP;
using ImapBackupTool.Tests.Support;
using MailKit;
using Xunit;

namespace ImapBackupTool.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, and the static certificate setting changed
    /// in the constructor depends on that.
    /// </summary>
    [Collection("Dovecot")]
    public class ImapMergeTests : IDisposable
    {
        private static readonly DateTimeOffset March15 = new DateTimeOffset(2024, 3, 15, 10, 0, 0, TimeSpan.Zero);

        private readonly DovecotServer _server;
        /// <summary>
        /// The previous value is restored in Dispose so tests outside this class see it unchanged.
        /// </summary>
        private readonly bool _allowInvalid = ImapClientSettings.AllowInvalidSslCertificates;

        public ImapMergeTests(DovecotServer server)
        {
            _server = server;
            // The plain port offers STARTTLS with the server's self-signed certificate.
            ImapClientSettings.AllowInvalidSslCertificates = true;
        }

        public void Dispose() => ImapClientSettings.AllowInvalidSslCertificates = _allowInvalid;

        [Fact]
        public async Task Merge_CopiesSelectedFoldersToSamePaths_ThenSkipsDuplicates()
        {
            var source = _server.CreateUser();
            var destination = _server.CreateUser();
            await _server.AppendAsync(source, "INBOX", DovecotServer.Message("i1", "b"), DovecotServer.Message("i2", "b"));
            // Flags and a fixed internal date are set here to check that the merge copies both.
            await _server.AppendAsync(source, "Projects/Alpha", DovecotServer.Message("a1", "b", March15), MessageFlags.Seen | MessageFlags.Flagged);
            await _server.AppendAsync(source, "Projects/Alpha", DovecotServer.Message("a2", "b"));
            await _server.AppendAsync(source, "Other", DovecotServer.Message("o1", "b"));
            var options = Options(source, destination);
            options.SelectedFolderNames = new List<string> { "INBOX", "Projects/Alpha" };
            var progress = new ListProgress();

            var result = await new ImapMergeService().MergeAsync(options, progress, CancellationToken.None);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(4, result.Copied);
            Assert.Equal(new[] { "i1", "i2" }, (await ReadAsync(destination, "INBOX")).Select(m => m.Envelope.Subject));
            var alpha = await ReadAsync(destination, "Projects/Alpha");
            Assert.Equal(new[] { "a1", "a2" }, alpha.Select(m => m.Envelope.Subject));
            // The server sets \Recent on new messages itself, so it is masked out before the flags
            // are compared.
            Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, alpha[0].Flags & ~MessageFlags.Recent);
            Assert.Equal(March15, alpha[0].InternalDate);
            // An unselected folder must not even be created at the destination.
            Assert.Null(await ReadAsync(destination, "Other"));
            var last = progress.Reports.Last(p => p.TotalProcessed == 4);
            // The report after the fourth copy shows 100 percent, folder 2 of 2, and the subject
            // of the last message copied.
            Assert.Equal((100.0, 2, 2, "a2"), (last.Percent, last.FolderIndex, last.FolderCount, last.CurrentSubject));

            options.SkipDuplicates = true;
            // With SkipDuplicates on, all 4 messages are now at the destination and are skipped,
            // not copied again.
            var again = await new ImapMergeService().MergeAsync(options, null, CancellationToken.None);

            Assert.True(again.Success, again.ErrorMessage);
            Assert.Equal((0, 4), (again.Copied, again.Skipped));
            Assert.Equal(2, (await ReadAsync(destination, "INBOX")).Count);
        }

        [Theory]
        [InlineData("unread", "old,may")]
        [InlineData("flagged", "mid")]
        [InlineData("dates", "mid,late")]
        public async Task Merge_KeepsOnlyMessagesMatchingTheFilter(string filter, string expected)
        {
            var source = _server.CreateUser();
            var destination = _server.CreateUser();
            await _server.AppendAsync(source, "Box", DovecotServer.Message("old", "b", new DateTimeOffset(2024, 1, 10, 10, 0, 0, TimeSpan.Zero)));
            await _server.AppendAsync(source, "Box", DovecotServer.Message("mid", "b", March15), MessageFlags.Seen | MessageFlags.Flagged);
            await _server.AppendAsync(source, "Box", DovecotServer.Message("late", "b", March15.AddDays(5)), MessageFlags.Seen);
            await _server.AppendAsync(source, "Box", DovecotServer.Message("may", "b", new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero)));
            var options = Options(source, destination);
            options.PreserveFolderStructure = false;
            options.OnlyUnread = filter == "unread";
            options.OnlyFlagged = filter == "flagged";
            // Both ends of the range are whole days that are kept.
            options.UseDateRange = filter == "dates";
            options.DateFrom = new DateTime(2024, 3, 15);
            options.DateTo = new DateTime(2024, 3, 20);

            var result = await new ImapMergeService().MergeAsync(options, null, CancellationToken.None);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(expected, string.Join(",", (await ReadAsync(destination, "INBOX")).Select(m => m.Envelope.Subject)));
        }

        [Fact]
        public async Task Merge_StopsAtMaxMessagesWithWarning()
        {
            var source = _server.CreateUser();
            var destination = _server.CreateUser();
            await _server.AppendAsync(source, "INBOX", Enumerable.Range(1, 6).Select(i => DovecotServer.Message("i" + i, "b")).ToArray());
            await _server.AppendAsync(source, "Sub", Enumerable.Range(1, 6).Select(i => DovecotServer.Message("s" + i, "b")).ToArray());
            var options = Options(source, destination);
            // 6 from INBOX and 4 from Sub reach the limit of 10, leaving 2 of the 12 behind in
            // Sub.
            options.MaxMessages = 10;

            var result = await new ImapMergeService().MergeAsync(options, null, CancellationToken.None);

            Assert.Equal(10, result.Copied);
            Assert.Equal(4, (await ReadAsync(destination, "Sub")).Count);
            Assert.Contains(result.Warnings, w => w.Contains("2 message(s) were left out"));
        }

        [Fact]
        public async Task Merge_ReportsCancellationAndConnectFailureInResult()
        {
            var source = _server.CreateUser();
            var destination = _server.CreateUser();
            await _server.AppendAsync(source, "INBOX", Enumerable.Range(1, 5).Select(i => DovecotServer.Message("i" + i, "b")).ToArray());
            using var cts = new CancellationTokenSource();
            // Reports arrive on the merging thread, so the cancel takes effect before a second
            // message is copied.
            var progress = new ListProgress { OnReport = p => { if (p.Copied == 1) cts.Cancel(); } };

            var cancelled = await new ImapMergeService().MergeAsync(Options(source, destination), progress, cts.Token);

            Assert.True(cancelled.Cancelled);
            Assert.Single(await ReadAsync(destination, "INBOX"));

            var options = Options(source, destination);
            // Nothing listens on port 1, which fails the same way as a refused password but at once.
            options.Destination.Port = 1;
            var failed = await new ImapMergeService().MergeAsync(options, null, CancellationToken.None);

            Assert.False(failed.Success);
            // The error names which side failed to connect.
            Assert.Contains("destination", failed.ErrorMessage);
        }

        private ImapMergeOptions Options(string source, string destination) => new ImapMergeOptions
        {
            Source = Endpoint(source),
            Destination = Endpoint(destination)
        };

        private ImapEndpoint Endpoint(string user) => new ImapEndpoint
        {
            Email = user,
            Password = DovecotServer.Password,
            ImapHost = DovecotServer.Host,
            Port = _server.ImapPort,
            UseSsl = false
        };

        /// <summary>The folder's messages in order, or null when the folder does not exist.</summary>
        private async Task<IList<IMessageSummary>> ReadAsync(string user, string folderName)
        {
            using var client = await _server.LoginAsync(user);
            IMailFolder folder;
            try { folder = await client.GetFolderAsync(folderName); }
            catch (FolderNotFoundException) { return null; }
            await folder.OpenAsync(FolderAccess.ReadOnly);
            if (folder.Count == 0)
                return new List<IMessageSummary>();
            // The range 0 to -1 fetches from the first message through the last.
            return await folder.FetchAsync(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate);
        }

        /// <summary>Records reports as they happen (Progress would post them later).</summary>
        private class ListProgress : IProgress<ImapMergeProgress>
        {
            public List<ImapMergeProgress> Reports { get; } = new List<ImapMergeProgress>();
            public Action<ImapMergeProgress> OnReport { get; set; }

            public void Report(ImapMergeProgress value)
            {
                Reports.Add(value);
                OnReport?.Invoke(value);
            }
        }
    }
}

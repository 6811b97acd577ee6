/*
 * Runs BackupService end to end against a Dovecot server shared through the xUnit "Dovecot"
 * collection fixture. Each test creates a new user, appends messages and backs them up into a
 * StorageService over a temp destination, recording into a DatabaseService of its own. It then
 * checks the stored files, the job rows and the progress reports, and sometimes exports the result
 * with ExportEngine. The constructor turns on invalid certificates and the free edition, and
 * Dispose restores the certificate flag and the free edition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Composition;
using ImapBackupTool.Core.Export;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Storage;
using ImapBackupTool.Tests.Support;
using MailKit;
using Xunit;

namespace ImapBackupTool.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time and share the DovecotServer fixture that the
    /// constructor receives.
    /// </summary>
    [Collection("Dovecot")]
    public class BackupServiceTests : IDisposable
    {
        private readonly DovecotServer _server;
        /// <summary>
        /// Read before the constructor sets the flag to true, so Dispose can restore it.
        /// </summary>
        private readonly bool _allowInvalid = ImapClientSettings.AllowInvalidSslCertificates;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty database
        /// and destination.
        /// </summary>
        private readonly DatabaseService _db = new DatabaseService(Path.Combine(TestEnvironment.NewTempFolder(), "test.db"));
        private readonly string _destination = TestEnvironment.NewTempFolder();
        private readonly StorageService _storage;

        public BackupServiceTests(DovecotServer server)
        {
            _server = server;
            // The plain port offers STARTTLS with a self-signed certificate.
            ImapClientSettings.AllowInvalidSslCertificates = true;
            // The program starts as the free edition.
            CommercialModePolicy.Configure(false);
            // Compression is on and encryption off, so messages are stored as .eml.gz, which
            // StoredFiles' "*.eml*" pattern still counts.
            _storage = new StorageService(_destination, true, false, TestEnvironment.NewTempFolder());
        }

        public void Dispose()
        {
            ImapClientSettings.AllowInvalidSslCertificates = _allowInvalid;
            CommercialModePolicy.Configure(false);
        }

        [Fact]
        public async Task Backup_StoresEveryMessageOnceAndRecordsTheJob()
        {
            var user = _server.CreateUser();
            await _server.AppendAsync(user, "INBOX", DovecotServer.Message("one", "1"), DovecotServer.Message("two", "2"));
            await _server.AppendAsync(user, "Work/Projects", DovecotServer.Message("three", "3"));
            var options = Options(user, "Work/Projects", "INBOX");
            // Split settings are checked only as recorded on the latest job, further down.
            options.SplitPst = true;
            options.SplitSizeGb = 2;
            var reports = new Reports();

            var result = await BackupServiceFactory.Create(_db, _storage).RunAsync(options, DovecotServer.Password, reports, CancellationToken.None);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(3, StoredFiles(user));
            Assert.Equal(100, reports.All.Last().PercentComplete);
            Assert.Equal(3, reports.All.Last().EmailsDone);
            // The view's folder rows follow the order of SelectedFolders.
            Assert.All(reports.All.Where(r => r.CurrentFolder == "INBOX"), r => Assert.Equal(1, r.FolderIndex));
            // INBOX is row 1 and holds two messages, so a report must show both of them done out
            // of two.
            Assert.Contains(reports.All, r => r.FolderIndex == 1 && r.FolderDone == 2 && r.FolderTotal == 2);
            var job = (await _db.GetRecentJobsAsync(5)).Single();
            Assert.Equal((BackupStatus.Completed, 3, "Backup"), (job.Status, job.EmailsProcessed, job.SessionType));
            Assert.NotNull(job.CompletedAt);
            var latest = await _db.GetLatestBackupJobAsync(user);
            // The split settings given in the options come back from the database's latest job for
            // the user.
            Assert.Equal((true, 2), (latest.SplitPst, latest.SplitSizeGb));

            // Then the backup page exports what was stored, here to the default format, PST.
            var exportOptions = new ExportOptions { AccountEmail = user, LayoutMode = ExportLayoutMode.OneFilePerExportFolder };
            var export = await new ExportEngine(_storage, _db).ExportAsync(
                user, ExportFormat.Pst, _destination, exportOptions, new Progress<ExportProgressInfo>(), CancellationToken.None);
            Assert.True(export.IsSuccess, export.ErrorMessage);
            // ToDictionary throws on a repeated folder name, so each folder must appear in only
            // one PST file.
            var read = Directory.GetFiles(Path.Combine(_destination, user), "*.pst", SearchOption.AllDirectories)
                .SelectMany(f => PstExportTests.ReadPst(f)).ToDictionary(p => p.Key, p => p.Value.Select(m => m.Subject));
            Assert.Equal(new[] { "one", "two" }, read["INBOX"].OrderBy(s => s));
            // The folder "Work/Projects" comes out keyed by its last level, "Projects".
            Assert.Equal(new[] { "three" }, read["Projects"]);

            // An empty selection means every folder; what is stored already is not fetched again.
            var again = await BackupServiceFactory.Create(_db, _storage).RunAsync(Options(user), DovecotServer.Password, new Reports(), CancellationToken.None);

            Assert.True(again.IsSuccess, again.ErrorMessage);
            // IncrementalSync is set in Options, so the three messages from the first run are
            // neither fetched nor counted again.
            Assert.Equal((0, 0), (again.Value.EmailsProcessed, again.Value.ErrorCount));
            Assert.Equal(3, StoredFiles(user));
        }

        [Fact]
        public async Task FreeEdition_BacksUpTenPerFolderOverAllRunsUntilActivated()
        {
            var user = _server.CreateUser();
            // Twelve messages dated day 1 to day 12.
            await _server.AppendAsync(user, "INBOX", Enumerable.Range(1, 12).Select(i => DovecotServer.Message("m" + i, "b", Day(i))).ToArray());
            var lastDays = Options(user, "INBOX");
            lastDays.UseDateRange = true;
            // From day 9 on, days 9 to 12 match, so four are stored.
            lastDays.DateFrom = new DateTime(2024, 3, 9);
            var first = await BackupServiceFactory.Create(_db, _storage).RunAsync(lastDays, DovecotServer.Password, new Reports(), CancellationToken.None);
            Assert.Equal(4, first.Value.EmailsProcessed);
            var reports = new Reports();

            // The four already stored count toward the folder's ten.
            var free = await BackupServiceFactory.Create(_db, _storage).RunAsync(Options(user, "INBOX"), DovecotServer.Password, reports, CancellationToken.None);

            // With no date range, the folder's limit of ten minus the four stored leaves six.
            Assert.Equal(6, free.Value.EmailsProcessed);
            Assert.Contains(reports.All, r => r.FreeLimitReached);
            var freeAgain = await BackupServiceFactory.Create(_db, _storage).RunAsync(Options(user, "INBOX"), DovecotServer.Password, new Reports(), CancellationToken.None);
            // All ten free slots are used up, so a further run stores nothing.
            Assert.Equal(0, freeAgain.Value.EmailsProcessed);
            Assert.Equal(10, StoredFiles(user));

            // Switched to the paid edition, the two remaining messages follow (12 - 10 = 2).
            // Dispose switches back to the free edition.
            CommercialModePolicy.Configure(true);
            reports = new Reports();
            var paid = await BackupServiceFactory.Create(_db, _storage).RunAsync(Options(user, "INBOX"), DovecotServer.Password, reports, CancellationToken.None);

            Assert.Equal(2, paid.Value.EmailsProcessed);
            Assert.Equal(12, StoredFiles(user));
            Assert.DoesNotContain(reports.All, r => r.FreeLimitReached);
        }

        [Fact]
        public async Task DateRangeAndSkipDuplicates_LeaveOutTheRightMessages()
        {
            var user = _server.CreateUser();
            // The range below runs from day 3 to day 10, so "before" (day 2) and "after" (day 11)
            // drop out, while both end days stay in. The fourth argument is the Message-Id, which
            // the Archive copy shares.
            await _server.AppendAsync(user, "INBOX",
                DovecotServer.Message("before", "b", Day(2)),
                DovecotServer.Message("first day", "b", Day(3), "first@x.test"),
                DovecotServer.Message("last day", "b", Day(10)),
                DovecotServer.Message("after", "b", Day(11)));
            await _server.AppendAsync(user, "Archive", DovecotServer.Message("first day", "b", Day(5), "first@x.test"));
            var options = Options(user, "INBOX", "Archive");
            options.UseDateRange = true;
            options.DateFrom = new DateTime(2024, 3, 3);
            options.DateTo = new DateTime(2024, 3, 10);
            options.SkipDuplicates = true;

            var result = await BackupServiceFactory.Create(_db, _storage).RunAsync(options, DovecotServer.Password, new Reports(), CancellationToken.None);

            // Two stored and one skipped: the Archive copy, a duplicate of INBOX's "first day".
            // Messages outside the range are not counted as skipped.
            Assert.Equal((2, 1), (result.Value.EmailsProcessed, result.Value.EmailsSkipped));
            var stored = (await _db.GetStoredMessagesAsync(user)).Select(m => (m.Folder, m.MessageId)).ToList();
            Assert.Equal(2, stored.Count);
            Assert.Contains(("INBOX", "first@x.test"), stored);
            // The Archive subfolder is never created, and StoredFiles returns 0 for a missing
            // folder.
            Assert.Equal((0, 2), (StoredFiles(user, "Archive"), StoredFiles(user, "INBOX")));
        }

        [Fact]
        public async Task StopCancelsAndWrongPasswordFails()
        {
            var user = _server.CreateUser();
            await _server.AppendAsync(user, "INBOX", DovecotServer.Message("one", "1"), DovecotServer.Message("two", "2"), DovecotServer.Message("three", "3"));
            var service = BackupServiceFactory.Create(_db, _storage);

            using (var cts = new CancellationTokenSource())
            {
                // Stopped as soon as the first message is stored.
                var reports = new Reports { OnReport = r => { if (r.EmailsDone == 1) cts.Cancel(); } };
                var stopped = await service.RunAsync(Options(user), DovecotServer.Password, reports, cts.Token);

                Assert.True(stopped.IsFailure);
            }
            var cancelledJob = (await _db.GetRecentJobsAsync(1)).Single();
            // The cancelled job keeps its count, and the message already written stays on disk.
            Assert.Equal((BackupStatus.Cancelled, 1), (cancelledJob.Status, cancelledJob.EmailsProcessed));
            Assert.Equal(1, StoredFiles(user));
            // The backup page then exports what was downloaded, on a token of its own.
            var exportOptions = new ExportOptions { AccountEmail = user };
            // A null progress is passed, so the export must run without one.
            var partial = await new ExportEngine(_storage, _db).ExportAsync(
                user, ExportFormat.Eml, _destination, exportOptions, null, new CancellationTokenSource().Token);
            Assert.True(partial.IsSuccess, partial.ErrorMessage);
            Assert.Single(Directory.GetFiles(Path.Combine(_destination, user), "*.eml", SearchOption.AllDirectories));

            // Last, because Dovecot slows down the logins after a failed one.
            var wrong = await service.RunAsync(Options(user), "wrong", new Reports(), CancellationToken.None);

            Assert.True(wrong.IsFailure);
            // Contains is case-sensitive, so the lower-case word must appear in the message.
            Assert.Contains("password", wrong.ErrorMessage);
            var failedJob = (await _db.GetRecentJobsAsync(1)).Single();
            Assert.Equal(BackupStatus.Failed, failedJob.Status);
            // The job row keeps the same text that the result returns.
            Assert.Equal(wrong.ErrorMessage, failedJob.ErrorSummary);
        }

        [Fact]
        public async Task EachDestination_BacksUpAndExportsItsOwnMessages_WhateverItsLetterCase()
        {
            var user = _server.CreateUser();
            await _server.AppendAsync(user, "INBOX", DovecotServer.Message("one", "1"), DovecotServer.Message("two", "2"));
            var parent = TestEnvironment.NewTempFolder();
            var destination = Directory.CreateDirectory(Path.Combine(parent, "Backups")).FullName;
            // Uncompressed storage in parent/Backups, beside the class-wide _storage, with both
            // recording into the same database.
            var storage = new StorageService(destination, false, false, TestEnvironment.NewTempFolder());
            Task<Result<BackupJob>> Backup(StorageService to) =>
                BackupServiceFactory.Create(_db, to).RunAsync(Options(user), DovecotServer.Password, new Reports(), CancellationToken.None);
            await Backup(storage);
            // The same account backed up into a second destination. HoldsFile accepts only rows
            // whose files lie under the asking destination's root, so each destination gets its
            // own copies.
            await Backup(_storage);
            // Meanwhile one email arrives and one is deleted on the server.
            await _server.AppendAsync(user, "INBOX", DovecotServer.Message("three", "3"));
            using (var client = await _server.LoginAsync(user))
            {
                await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
                // Index 0 flags the first message, "one", which the expunge then removes.
                await client.Inbox.AddFlagsAsync(0, MessageFlags.Deleted, true);
                await client.Inbox.ExpungeAsync();
            }

            var again = await Backup(storage);

            // Only "three" is new for this destination. The other destination's rows do not count
            // here, and neither do the server's deletions.
            Assert.Equal(1, again.Value.EmailsProcessed);
            // Linux paths are case-sensitive, so a link named in other letter case stands for the
            // same folder typed in other case on Windows.
            var retyped = Path.Combine(parent, "BACKUPS");
            Directory.CreateSymbolicLink(retyped, destination);
            // The index rows hold paths under "Backups" while this StorageService's root is under
            // "BACKUPS". HoldsFile's case-blind prefix check matches them, and File.Exists finds
            // them through the link.
            var export = await new ExportEngine(new StorageService(retyped, false, false, null), _db).ExportAsync(
                user, ExportFormat.Eml, retyped, new ExportOptions { AccountEmail = user }, null, CancellationToken.None);
            Assert.True(export.IsSuccess, export.ErrorMessage);
            // Three files come out: "one" stays even though it left the server, and _storage's
            // copies are left out.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(destination, user), "*.eml", SearchOption.AllDirectories).Length);
        }

        /// <summary>
        /// The test server is reached without SSL, and IncrementalSync is what keeps reruns from
        /// fetching stored messages again.
        /// </summary>
        private BackupOptions Options(string user, params string[] folders) => new BackupOptions
        {
            AccountId = user,
            Email = user,
            ImapHost = DovecotServer.Host,
            Port = _server.ImapPort,
            UseSsl = false,
            SaveFormat = ExportFormat.Eml,
            DestinationPath = _destination,
            IncrementalSync = true,
            VerifyIntegrity = true,
            SelectedFolders = folders.ToList()
        };

        /// <summary>
        /// Midday UTC of the given day in the test's month, so the day number alone picks the date.
        /// </summary>
        private static DateTimeOffset Day(int day) => new DateTimeOffset(2024, 3, day, 12, 0, 0, TimeSpan.Zero);

        private int StoredFiles(string user, string folder = null)
        {
            // A null folder counts the account's whole tree. "*.eml*" matches .eml, .eml.gz and
            // .eml.gz.enc, but not the temporary .partial files.
            var root = Path.Combine(_storage.GetEmailsRoot(user), folder ?? string.Empty);
            return Directory.Exists(root) ? Directory.GetFiles(root, "*.eml*", SearchOption.AllDirectories).Length : 0;
        }

        /// <summary>Collects reports as they come; Progress&lt;T&gt; would post them later.</summary>
        private sealed class Reports : IProgress<BackupProgressInfo>
        {
            public List<BackupProgressInfo> All { get; } = new List<BackupProgressInfo>();
            public Action<BackupProgressInfo> OnReport { get; set; }

            /// <summary>
            /// Adding the report before calling the handler keeps All complete even when the
            /// handler cancels the run.
            /// </summary>
            public void Report(BackupProgressInfo value)
            {
                All.Add(value);
                OnReport?.Invoke(value);
            }
        }
    }
}

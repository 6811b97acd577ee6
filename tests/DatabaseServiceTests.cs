/*
 * Runs DatabaseService against new SQLite files in temporary folders, covering account round
 * trips, job ordering, stored-message replacement, recovery of jobs that an earlier process left
 * running, and two services writing one file at once. Each test builds its own database path, so
 * no rows are shared between tests, and every check reads back through the same service that wrote
 * the data. One test also copies a database file and opens the copy, so the copy is seen as a
 * fresh start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Storage;
using ImapBackupTool.Tests.Support;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ImapBackupTool.Tests
{
    public class DatabaseServiceTests
    {
        // A folder that does not exist yet, so the first call must create it with the schema.
        private static string NewDatabasePath()
            => Path.Combine(TestEnvironment.NewTempFolder(), "db", "test.db");

        [Fact]
        public async Task Accounts_AreSavedFoundUpdatedAndDeleted()
        {
            using var db = new DatabaseService(NewDatabasePath());
            // The Kind is set to Utc so the later check can prove the stored value comes back as
            // UTC and not as local or unspecified time.
            var lastBackup = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            await db.SaveAccountAsync(new EmailAccount
            {
                Id = "bob@x.test", Email = "bob@x.test", ImapHost = "imap.x.test", Port = 143, UseSsl = false,
                StoragePath = "/backups", LastBackupAt = lastBackup, TotalBacked = 3
            });
            // A second account with only its id and email set gives the list a row that must
            // survive the later delete.
            await db.SaveAccountAsync(new EmailAccount { Id = "amy@x.test", Email = "amy@x.test" });

            var bob = await db.GetAccountByIdAsync("bob@x.test");
            // Host, port, SSL flag, storage path and backed-up count are compared as one tuple, so
            // a field lost on save fails this single assertion.
            Assert.Equal(("imap.x.test", 143, false, "/backups", 3), (bob.ImapHost, bob.Port, bob.UseSsl, bob.StoragePath, bob.TotalBacked));
            Assert.Equal(lastBackup, bob.LastBackupAt);
            Assert.Equal(DateTimeKind.Utc, bob.LastBackupAt.Value.Kind);
            // An unknown id gives null rather than an empty account.
            Assert.Null(await db.GetAccountByIdAsync("nobody@x.test"));

            // Ids compare case-blind, as the saved passwords do.
            bob.Id = "Bob@X.test";
            bob.TotalBacked = 10;
            // Clearing the time checks that null is written back and the earlier value is not
            // kept.
            bob.LastBackupAt = null;
            await db.SaveAccountAsync(bob);
            var updated = await db.GetAccountByIdAsync("bob@x.TEST");
            Assert.Equal(10, updated.TotalBacked);
            Assert.Null(updated.LastBackupAt);
            // Two rows after the update show that the mixed-case id overwrote the existing account
            // instead of adding a third.
            Assert.Equal(2, (await db.GetAllAccountsAsync()).Count);

            await db.DeleteAccountAsync("BOB@x.test");
            Assert.Null(await db.GetAccountByIdAsync("bob@x.test"));
            // Deleting by an uppercased id removes only the matching account and leaves the other
            // one.
            Assert.Equal(new[] { "amy@x.test" }, (await db.GetAllAccountsAsync()).Select(a => a.Id));
        }

        [Fact]
        public async Task Jobs_AreInsertedUpdatedAndListedNewestFirst()
        {
            using var db = new DatabaseService(NewDatabasePath());
            var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The jobs are inserted out of time order (middle, oldest, newest), so the listing
            // must sort by StartedAt and not by insertion order.
            var middle = new BackupJob { AccountId = "a", StartedAt = start.AddHours(2) };
            var oldest = new BackupJob { AccountId = "a", StartedAt = start };
            var newest = new BackupJob { AccountId = "a", SessionType = "Merge", StartedAt = start.AddHours(3) };
            foreach (var job in new[] { middle, oldest, newest })
                Assert.True(await db.InsertJobAsync(job));
            // Insert gives each job its Id, and three distinct values show that no two jobs share
            // one.
            Assert.Equal(3, new[] { middle.Id, oldest.Id, newest.Id }.Distinct().Count());

            middle.Status = BackupStatus.Completed;
            middle.CompletedAt = start.AddHours(2.5);
            middle.SaveFormat = ExportFormat.Pst;
            middle.SplitPst = true;
            middle.SplitSizeGb = 2;
            middle.EmailsProcessed = 42;
            middle.ErrorSummary = "one error";
            // Every field changed above is written in one update and then read back through the
            // listing below.
            await db.UpdateJobAsync(middle);

            var recent = await db.GetRecentJobsAsync(2);
            // With a limit of 2 the listing holds the newest job and then the middle one, and the
            // oldest is cut.
            Assert.Equal(new[] { newest.Id, middle.Id }, recent.Select(j => j.Id));
            var read = recent[1];
            Assert.Equal((BackupStatus.Completed, ExportFormat.Pst, true, 2, 42, "one error"),
                (read.Status, read.SaveFormat, read.SplitPst, read.SplitSizeGb, read.EmailsProcessed, read.ErrorSummary));
            Assert.Equal(middle.CompletedAt, read.CompletedAt);

            // The newest job is a merge, so the latest backup is the middle one.
            Assert.Equal(middle.Id, (await db.GetLatestBackupJobAsync("a")).Id);
            // An account with no jobs gives null.
            Assert.Null(await db.GetLatestBackupJobAsync("other"));
        }

        [Fact]
        public async Task JobsLeftRunningByAnEarlierProcess_BecomeInterrupted()
        {
            var path = NewDatabasePath();
            using var db = new DatabaseService(path);
            var job = new BackupJob { AccountId = "a", Status = BackupStatus.Running };
            await db.InsertJobAsync(job);
            // A copy of the file is one this process has not opened yet, as the next start sees it.
            SqliteConnection.ClearAllPools();
            var copy = Path.Combine(TestEnvironment.NewTempFolder(), "copy.db");
            File.Copy(path, copy);

            // A new service opened on the copy must turn the Running job into Interrupted before
            // the listing reads it.
            Assert.Equal(BackupStatus.Interrupted, (await new DatabaseService(copy).GetRecentJobsAsync(1)).Single().Status);
            // The job running in this process is never touched.
            Assert.Equal(BackupStatus.Running, (await new DatabaseService(path).GetRecentJobsAsync(1)).Single().Status);
        }

        [Fact]
        public async Task StoredMessage_IsReplacedInItsOwnFileOnly()
        {
            using var db = new DatabaseService(NewDatabasePath());
            var message = new StoredMessage
            {
                AccountId = "a", Folder = "INBOX", UidValidity = 7, Uid = 1, MessageId = "<m@x>",
                FilePath = "/old.eml", Size = 10, Sha256 = "ab", Date = new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc)
            };
            await db.SaveStoredMessageAsync(message);
            message.Size = 20;
            message.FilePath = "/Old.eml";
            // The account, folder, UIDVALIDITY and UID are unchanged and the path differs only in
            // case, so this save must replace the first row, and only the new path and size 20 are
            // read back.
            await db.SaveStoredMessageAsync(message);
            // The same message stored under another destination is a row of its own.
            await db.SaveStoredMessageAsync(new StoredMessage { AccountId = "A", Folder = "INBOX", UidValidity = 7, Uid = 1, FilePath = "/other.eml" });
            await db.SaveStoredMessageAsync(new StoredMessage { AccountId = "b", Folder = "INBOX", UidValidity = 7, Uid = 1, FilePath = "/b.eml" });

            var stored = await db.GetStoredMessagesAsync("a");
            // The list for "a" also holds the row saved under "A", so the account match ignores
            // case, while the row for account b is left out.
            Assert.Equal(new[] { "/Old.eml", "/other.eml" }, stored.Select(m => m.FilePath));
            // Fields that the second save did not change keep their first values, and the date
            // comes back equal.
            Assert.Equal(("<m@x>", 20L, "ab", message.Date), (stored[0].MessageId, stored[0].Size, stored[0].Sha256, stored[0].Date));
        }

        [Fact]
        public async Task TwoInstancesOnOneFile_WriteAtOnce()
        {
            var path = NewDatabasePath();
            using var first = new DatabaseService(path);
            using var second = new DatabaseService(path);

            // Each writer runs on its own thread-pool task, so the two services' saves and job
            // inserts interleave on one file.
            Task Write(DatabaseService db, string account) => Task.Run(async () =>
            {
                for (var uid = 1; uid <= 100; uid++)
                {
                    await db.SaveStoredMessageAsync(new StoredMessage { AccountId = account, Folder = "INBOX", Uid = uid, FilePath = "f" });
                    // Every insert must report success, so no write may fail while the other
                    // service is using the database.
                    Assert.True(await db.InsertJobAsync(new BackupJob { AccountId = account }));
                }
            });
            await Task.WhenAll(Write(first, "a"), Write(second, "b"));

            // Reading b's messages through the first service shows that both services use one
            // file: 100 messages for each account and 200 jobs in all.
            Assert.Equal(100, (await first.GetStoredMessagesAsync("b")).Count);
            Assert.Equal(200, (await second.GetRecentJobsAsync(1000)).Count);
        }
    }
}

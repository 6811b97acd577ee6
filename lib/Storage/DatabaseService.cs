/*
 * Keeps accounts, job history and the downloaded-message index in one SQLite file through
 * Microsoft.Data.Sqlite; each public method opens a pooled connection, runs one parameterised
 * statement and disposes it. OpenAsync is the only way in: it makes the folder, sets the busy
 * timeout and, once per instance, runs EnsureSchemaAsync, which creates the tables, switches to
 * WAL and, the first time this process opens the file, marks jobs left Running as Interrupted.
 * Rows are mapped to models by column position, so the column lists, parameter lists and reader
 * methods must keep the same order. Times are stored as UTC round-trip text and enums as their
 * names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using Microsoft.Data.Sqlite;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// The local SQLite database: saved accounts, the job history and the index of downloaded
    /// messages. Every call opens its own pooled connection, so one instance may be used from
    /// several tasks and several instances may share the file (parallel backups).
    /// </summary>
    public class DatabaseService : IDisposable
    {
        // How long a writer waits for another connection's lock before SQLite gives up with
        // "database is locked".
        private const int BusyTimeoutMs = 30000;

        // Account ids compare case-blind, as CredentialStore's keys do. The index keeps a row per
        // message and stored file, so each destination the account is backed up to has its own rows;
        // its paths compare case-blind, as Windows paths do.
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS accounts (
    id TEXT PRIMARY KEY COLLATE NOCASE,
    email TEXT,
    provider_id TEXT,
    imap_host TEXT,
    port INTEGER NOT NULL,
    use_ssl INTEGER NOT NULL,
    storage_path TEXT,
    is_active INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    last_backup_at TEXT,
    total_backed INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    account_id TEXT COLLATE NOCASE,
    account_email TEXT,
    destination_email TEXT,
    session_type TEXT,
    status TEXT NOT NULL,
    started_at TEXT NOT NULL,
    completed_at TEXT,
    destination_path TEXT,
    save_format TEXT NOT NULL,
    split_pst INTEGER NOT NULL,
    split_size_gb INTEGER NOT NULL,
    emails_processed INTEGER NOT NULL,
    emails_skipped INTEGER NOT NULL,
    error_count INTEGER NOT NULL,
    error_summary TEXT);
CREATE INDEX IF NOT EXISTS jobs_started ON jobs (started_at);
CREATE TABLE IF NOT EXISTS stored_messages (
    account_id TEXT NOT NULL COLLATE NOCASE,
    folder TEXT NOT NULL,
    uid_validity INTEGER NOT NULL,
    uid INTEGER NOT NULL,
    message_id TEXT,
    file_path TEXT NOT NULL COLLATE NOCASE,
    size INTEGER NOT NULL,
    sha256 TEXT,
    date TEXT,
    PRIMARY KEY (account_id, folder, uid_validity, uid, file_path));";

        /// <summary>
        /// ReadJob reads these by position, 0 for id through 15 for error_summary; InsertJobAsync
        /// drops the leading id so SQLite assigns it.
        /// </summary>
        private const string JobColumns = "id, account_id, account_email, destination_email, session_type, status, " +
            "started_at, completed_at, destination_path, save_format, split_pst, split_size_gb, emails_processed, " +
            "emails_skipped, error_count, error_summary";

        /// <summary>
        /// SaveAccountAsync lists its values in this order and ReadAccount reads them by these
        /// positions.
        /// </summary>
        private const string AccountColumns = "id, email, provider_id, imap_host, port, use_ssl, storage_path, " +
            "is_active, created_at, last_backup_at, total_backed";

        private readonly string _path;
        private readonly string _connectionString;
        // One gate for every instance, so no job of this process is recorded before the first
        // open has marked the earlier processes' jobs.
        private static readonly SemaphoreSlim _schemaGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Full paths of database files this process has already cleared of stale Running jobs;
        /// static and case-blind, so another instance or another casing of the same path does not
        /// repeat the update.
        /// </summary>
        private static readonly HashSet<string> _openedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per instance, so each new instance runs the idempotent schema script once on its first
        /// open.
        /// </summary>
        private bool _schemaReady;

        public DatabaseService() : this(null) { }

        public DatabaseService(string path)
        {
            // A null, empty or blank path falls back to the configured database path.
            _path = string.IsNullOrWhiteSpace(path) ? AppSettings.DatabasePath : path;
            // DefaultTimeout is in seconds, so 30000 ms becomes 30.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = _path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = true,
                DefaultTimeout = BusyTimeoutMs / 1000
            }.ToString();
        }

        public async Task<List<EmailAccount>> GetAllAccountsAsync()
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, $"SELECT {AccountColumns} FROM accounts ORDER BY email"))
                return await ReadAllAsync(command, ReadAccount).ConfigureAwait(false);
        }

        public async Task<EmailAccount> GetAccountByIdAsync(string id)
        {
            // The id matches case-blind through the column's NOCASE collation.
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, $"SELECT {AccountColumns} FROM accounts WHERE id = $id", ("$id", id)))
            {
                var accounts = await ReadAllAsync(command, ReadAccount).ConfigureAwait(false);
                // Null when no account has that id.
                return accounts.Count > 0 ? accounts[0] : null;
            }
        }

        public async Task SaveAccountAsync(EmailAccount account)
        {
            // An upsert: a new id inserts, an existing one has every column replaced, created_at
            // included, so the model must carry its original creation time.
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, $@"
INSERT INTO accounts ({AccountColumns})
VALUES ($id, $email, $provider, $host, $port, $ssl, $storage, $active, $created, $lastBackup, $total)
ON CONFLICT(id) DO UPDATE SET email = excluded.email, provider_id = excluded.provider_id,
    imap_host = excluded.imap_host, port = excluded.port, use_ssl = excluded.use_ssl,
    storage_path = excluded.storage_path, is_active = excluded.is_active, created_at = excluded.created_at,
    last_backup_at = excluded.last_backup_at, total_backed = excluded.total_backed",
                ("$id", account.Id), ("$email", account.Email), ("$provider", account.ProviderId),
                ("$host", account.ImapHost), ("$port", account.Port), ("$ssl", account.UseSsl),
                ("$storage", account.StoragePath), ("$active", account.IsActive),
                ("$created", ToDb(account.CreatedAt)), ("$lastBackup", ToDb(account.LastBackupAt)),
                ("$total", account.TotalBacked)))
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        public async Task DeleteAccountAsync(string id)
        {
            // No foreign keys link jobs or stored_messages to accounts, so their rows stay after
            // the account is deleted.
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, "DELETE FROM accounts WHERE id = $id", ("$id", id)))
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        public async Task<List<BackupJob>> GetRecentJobsAsync(int count)
        {
            // Ties in started_at go to the higher id, the later insert; SQLite treats a negative
            // LIMIT as no limit.
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection,
                $"SELECT {JobColumns} FROM jobs ORDER BY started_at DESC, id DESC LIMIT $count", ("$count", count)))
                return await ReadAllAsync(command, ReadJob).ConfigureAwait(false);
        }

        public async Task<bool> InsertJobAsync(BackupJob job)
        {
            try
            {
                using (var connection = await OpenAsync().ConfigureAwait(false))
                using (var command = Command(connection, $@"
INSERT INTO jobs ({JobColumns.Substring("id, ".Length)})
VALUES ($account, $accountEmail, $destinationEmail, $sessionType, $status, $started, $completed,
    $destinationPath, $format, $split, $splitSize, $processed, $skipped, $errors, $summary)
RETURNING id", JobParameters(job)))
                {
                    // RETURNING hands back the new AUTOINCREMENT key as a long, and it is written
                    // into the job so later UpdateJobAsync calls can find the row.
                    job.Id = (long)await command.ExecuteScalarAsync().ConfigureAwait(false);
                    return true;
                }
            }
            catch (SqliteException ex)
            {
                // Only SQLite errors are logged and turned into false; any other exception reaches
                // the caller.
                AppLogger.Error("Saving a job to the history failed.", ex);
                return false;
            }
        }

        public async Task UpdateJobAsync(BackupJob job)
        {
            // The insert's parameters plus the id; an id with no row updates nothing and raises no
            // error.
            var parameters = new List<(string, object)>(JobParameters(job)) { ("$id", job.Id) };
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, @"
UPDATE jobs SET account_id = $account, account_email = $accountEmail, destination_email = $destinationEmail,
    session_type = $sessionType, status = $status, started_at = $started, completed_at = $completed,
    destination_path = $destinationPath, save_format = $format, split_pst = $split, split_size_gb = $splitSize,
    emails_processed = $processed, emails_skipped = $skipped, error_count = $errors, error_summary = $summary
WHERE id = $id", parameters.ToArray()))
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // The index of downloaded messages that backup and export share.
        internal async Task SaveStoredMessageAsync(StoredMessage message)
        {
            // The key is account, folder, UIDVALIDITY, UID and file path, so saving the same
            // message to the same file replaces its row while a new file path adds another row.
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, @"
INSERT OR REPLACE INTO stored_messages (account_id, folder, uid_validity, uid, message_id, file_path, size, sha256, date)
VALUES ($account, $folder, $uidValidity, $uid, $messageId, $file, $size, $sha, $date)",
                ("$account", message.AccountId), ("$folder", message.Folder), ("$uidValidity", message.UidValidity),
                ("$uid", message.Uid), ("$messageId", message.MessageId), ("$file", message.FilePath),
                ("$size", message.Size), ("$sha", message.Sha256), ("$date", ToDb(message.Date))))
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        internal async Task<List<StoredMessage>> GetStoredMessagesAsync(string accountId)
        {
            // Ordered by folder, UIDVALIDITY, UID and path, so repeated reads return rows in the
            // same sequence.
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, @"
SELECT account_id, folder, uid_validity, uid, message_id, file_path, size, sha256, date
FROM stored_messages WHERE account_id = $account ORDER BY folder, uid_validity, uid, file_path", ("$account", accountId)))
                return await ReadAllAsync(command, r => new StoredMessage
                {
                    AccountId = r.GetString(0),
                    Folder = r.GetString(1),
                    UidValidity = r.GetInt64(2),
                    Uid = r.GetInt64(3),
                    MessageId = StringOrNull(r, 4),
                    FilePath = r.GetString(5),
                    Size = r.GetInt64(6),
                    Sha256 = StringOrNull(r, 7),
                    Date = FromDbOrNull(r, 8)
                }).ConfigureAwait(false);
        }

        /// <summary>The newest job of SessionType "Backup" for the account, or null.</summary>
        internal async Task<BackupJob> GetLatestBackupJobAsync(string accountId)
        {
            // Ties on started_at go to the higher id, as in GetRecentJobsAsync.
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = Command(connection, $@"
SELECT {JobColumns} FROM jobs WHERE account_id = $account AND session_type = 'Backup'
ORDER BY started_at DESC, id DESC LIMIT 1", ("$account", accountId)))
            {
                var jobs = await ReadAllAsync(command, ReadJob).ConfigureAwait(false);
                return jobs.Count > 0 ? jobs[0] : null;
            }
        }

        /// <summary>
        /// Closes the connections that Pooling keeps open, so the file is released when the program
        /// ends.
        /// </summary>
        public static void ClearConnectionPoolsOnExit() => SqliteConnection.ClearAllPools();

        // Each call opens and closes its own pooled connection, so there is nothing to release;
        // callers may keep an instance for a view's lifetime without disposing it.
        public void Dispose() { }

        private async Task<SqliteConnection> OpenAsync()
        {
            // GetFullPath comes first so a bare file name still yields a directory to create;
            // skipped once this instance's schema is ready.
            if (!_schemaReady)
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));

            var connection = new SqliteConnection(_connectionString);
            try
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Per connection: wait for another writer instead of failing at once.
                using (var command = Command(connection, $"PRAGMA busy_timeout = {BusyTimeoutMs}"))
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                // Runs on every open but returns at once after this instance's first success.
                await EnsureSchemaAsync(connection).ConfigureAwait(false);
                return connection;
            }
            catch
            {
                // Disposed on any failure, so a half-opened connection never reaches the caller.
                connection.Dispose();
                throw;
            }
        }

        private async Task EnsureSchemaAsync(SqliteConnection connection)
        {
            // Checked before and after the wait, so only the first caller on each instance runs
            // the script and later opens skip the gate entirely.
            if (_schemaReady)
                return;

            await _schemaGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Another task on this instance may have finished the setup while this one waited.
                if (_schemaReady)
                    return;
                // WAL lets readers and a writer work at once and is kept in the file itself.
                using (var command = Command(connection, "PRAGMA journal_mode = WAL;" + Schema))
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                // A job still Running when this process first opens the file belongs to a program
                // that was closed mid-run.
                if (_openedFiles.Add(Path.GetFullPath(_path)))
                {
                    // Every job still marked Running in the file becomes Interrupted; the status
                    // text is the enum name, as JobParameters writes it.
                    using (var command = Command(connection, "UPDATE jobs SET status = $interrupted WHERE status = $running",
                               ("$interrupted", BackupStatus.Interrupted.ToString()), ("$running", BackupStatus.Running.ToString())))
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                // Set only after the script and the update succeed, so a failure is retried on the
                // next open.
                _schemaReady = true;
            }
            finally
            {
                // Released in finally so a failed setup does not block every later open.
                _schemaGate.Release();
            }
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // A null value is bound as DBNull, stored as NULL; the values are bound as parameters
            // rather than placed in the SQL text.
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command;
        }

        private static async Task<List<T>> ReadAllAsync<T>(SqliteCommand command, Func<SqliteDataReader, T> read)
        {
            var list = new List<T>();
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                while (await reader.ReadAsync().ConfigureAwait(false))
                    list.Add(read(reader));
            return list;
        }

        /// <summary>
        /// Enums are written as their names and parsed back in ReadJob; these names must match the
        /// placeholders in both job statements.
        /// </summary>
        private static (string, object)[] JobParameters(BackupJob job) => new (string, object)[]
        {
            ("$account", job.AccountId), ("$accountEmail", job.AccountEmail), ("$destinationEmail", job.DestinationEmail),
            ("$sessionType", job.SessionType), ("$status", job.Status.ToString()), ("$started", ToDb(job.StartedAt)),
            ("$completed", ToDb(job.CompletedAt)), ("$destinationPath", job.DestinationPath),
            ("$format", job.SaveFormat.ToString()), ("$split", job.SplitPst), ("$splitSize", job.SplitSizeGb),
            ("$processed", job.EmailsProcessed), ("$skipped", job.EmailsSkipped), ("$errors", job.ErrorCount),
            ("$summary", job.ErrorSummary)
        };

        /// <summary>
        /// Booleans bound as bool come back through GetBoolean; created_at must hold text, as the
        /// schema's NOT NULL requires.
        /// </summary>
        private static EmailAccount ReadAccount(SqliteDataReader r) => new EmailAccount
        {
            Id = r.GetString(0),
            Email = StringOrNull(r, 1),
            ProviderId = StringOrNull(r, 2),
            ImapHost = StringOrNull(r, 3),
            Port = r.GetInt32(4),
            UseSsl = r.GetBoolean(5),
            StoragePath = StringOrNull(r, 6),
            IsActive = r.GetBoolean(7),
            CreatedAt = FromDb(r.GetString(8)),
            LastBackupAt = FromDbOrNull(r, 9),
            TotalBacked = r.GetInt32(10)
        };

        /// <summary>
        /// An unknown status name reads as Failed and an unknown format as the enum's default, so a
        /// stored name that no longer parses does not stop the history from loading.
        /// </summary>
        private static BackupJob ReadJob(SqliteDataReader r) => new BackupJob
        {
            Id = r.GetInt64(0),
            AccountId = StringOrNull(r, 1),
            AccountEmail = StringOrNull(r, 2),
            DestinationEmail = StringOrNull(r, 3),
            SessionType = StringOrNull(r, 4),
            Status = Enum.TryParse(r.GetString(5), out BackupStatus status) ? status : BackupStatus.Failed,
            StartedAt = FromDb(r.GetString(6)),
            CompletedAt = FromDbOrNull(r, 7),
            DestinationPath = StringOrNull(r, 8),
            SaveFormat = Enum.TryParse(r.GetString(9), out ExportFormat format) ? format : default,
            SplitPst = r.GetBoolean(10),
            SplitSizeGb = r.GetInt32(11),
            EmailsProcessed = r.GetInt32(12),
            EmailsSkipped = r.GetInt32(13),
            ErrorCount = r.GetInt32(14),
            ErrorSummary = StringOrNull(r, 15)
        };

        private static string StringOrNull(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

        // Times are kept as UTC in the round-trip format, which also sorts in time order. A time
        // of unspecified kind is taken as UTC already, since the models hold UTC.
        private static string ToDb(DateTime? time)
        {
            if (time == null)
                return null;
            // Local times are converted; Utc and Unspecified keep their clock value and are only
            // labelled UTC. Example: 09:00 local at UTC+2 is stored as 07:00 with a trailing Z.
            var value = time.Value.Kind == DateTimeKind.Local
                ? time.Value.ToUniversalTime()
                : DateTime.SpecifyKind(time.Value, DateTimeKind.Utc);
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// RoundtripKind reads the trailing Z back as DateTimeKind.Utc, so loaded times compare
        /// correctly with the models' UTC values.
        /// </summary>
        private static DateTime FromDb(string text)
            => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        private static DateTime? FromDbOrNull(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : FromDb(r.GetString(i));
    }
}

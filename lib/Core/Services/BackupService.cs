/*
 * Downloads an account's folders over IMAP, saves each message's raw bytes through StorageService
 * and records it in the database, so later runs can tell what is already stored. RunAsync records
 * a job, hands the work to a BackupRun that holds the run's counters, and writes the final status
 * and counts back to that job however the run ended. BackupRun loads the stored keys and plans
 * every folder before downloading anything: it searches, applies the free-edition cap, fetches
 * summaries and marks already-stored messages. Downloads then go folder by folder and message by
 * message, with a progress report after each message. A refused or vanished single message is
 * added to Errors and the run goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.IMAP;
using ImapBackupTool.Storage;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace ImapBackupTool.Core.Services
{
    /// <summary>
    /// Downloads an account's folders into StorageService's files and the database's index of
    /// stored messages; the export builds the chosen format from those afterwards.
    /// </summary>
    public class BackupService
    {
        private readonly DatabaseService _db;
        private readonly StorageService _storage;

        internal BackupService(DatabaseService db, StorageService storage)
        {
            _db = db;
            _storage = storage;
        }

        /// <summary>
        /// Records the job, backs up the folders and ends the job as Completed, Failed or
        /// Cancelled. Connection and server failures come back as a failed Result, because the
        /// views show ErrorMessage and export whatever was stored before the failure.
        /// </summary>
        public async Task<Result<BackupJob>> RunAsync(BackupOptions options, string password, IProgress<BackupProgressInfo> progress, CancellationToken token)
        {
            // The same job object is updated in place and written again at the end, so the history
            // row created here is the one that receives the final status.
            var job = new BackupJob
            {
                AccountId = options.AccountId,
                AccountEmail = options.Email,
                SessionType = "Backup",
                Status = BackupStatus.Running,
                StartedAt = DateTime.UtcNow,
                DestinationPath = options.DestinationPath,
                SaveFormat = options.SaveFormat,
                SplitPst = options.SplitPst,
                SplitSizeGb = options.SplitSizeGb
            };
            // A job the history could not record does not stop the backup itself.
            await _db.InsertJobAsync(job).ConfigureAwait(false);

            // A new BackupRun is made for each call, so counters, stored keys and Message-IDs
            // never carry over from an earlier run.
            var run = new BackupRun(_db, _storage, options, progress, token);
            Result<BackupJob> result;
            try
            {
                await run.ExecuteAsync(password).ConfigureAwait(false);
                job.Status = BackupStatus.Completed;
                result = Result.Success(job);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this call's own token counts as Cancelled; an
                // OperationCanceledException raised while the token is not cancelled, such as a
                // timeout, falls to the next catch and marks the job Failed.
                job.Status = BackupStatus.Cancelled;
                result = Result.Fail<BackupJob>("Backup cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Backup of {options.Email} failed.", ex);
                // The described error is also added to Errors, so ErrorSummary includes the
                // failure that ended the run as well as any per-message errors collected before
                // it.
                var message = ImapClientWrapper.DescribeError(ex);
                run.Errors.Add(message);
                job.Status = BackupStatus.Failed;
                result = Result.Fail<BackupJob>(message);
            }

            // The counts come from the run even after a failure or cancellation, so the job
            // records what was stored before the run stopped.
            job.CompletedAt = DateTime.UtcNow;
            job.EmailsProcessed = run.Stored;
            job.EmailsSkipped = run.Skipped;
            job.ErrorCount = run.Errors.Count;
            job.ErrorSummary = run.Errors.Count > 0 ? string.Join(Environment.NewLine, run.Errors) : null;
            await _db.UpdateJobAsync(job).ConfigureAwait(false);
            return result;
        }

        /// <summary>What one folder's backup works through, worked out before any download.</summary>
        private sealed class FolderPlan
        {
            /// <summary>The index in SelectedFolders (or in the folder list when none were selected), which the view's folder rows follow.</summary>
            public int Index;
            public IMailFolder Folder;
            public List<IMessageSummary> Messages;
            /// <summary>
            /// UIDs found in the stored index when IncrementalSync is on; these are counted as done
            /// without being downloaded. The set stays empty when IncrementalSync is off.
            /// </summary>
            public HashSet<UniqueId> AlreadyStored;
            /// <summary>
            /// Set when the free-edition cap dropped some of the folder's matching messages.
            /// </summary>
            public bool LimitReached;
        }

        /// <summary>The state of one run: the counts that end up in the job and in progress.</summary>
        private sealed class BackupRun
        {
            /// <summary>
            /// Only summary data is fetched while planning; bodies are streamed one by one later.
            /// Size feeds the remaining-bytes estimate, and Envelope supplies the Message-ID and
            /// date.
            /// </summary>
            private const MessageSummaryItems PlanItems =
                MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.InternalDate;

            private readonly DatabaseService _db;
            private readonly StorageService _storage;
            private readonly BackupOptions _options;
            private readonly IProgress<BackupProgressInfo> _progress;
            private readonly CancellationToken _token;
            /// <summary>
            /// Folder full name, UIDVALIDITY and UID together identify a stored message. Under IMAP
            /// a UID is only meaningful within one UIDVALIDITY, so a folder whose UIDVALIDITY
            /// changed no longer matches its old rows.
            /// </summary>
            private readonly HashSet<(string Folder, long UidValidity, long Uid)> _storedKeys = new HashSet<(string, long, long)>();
            /// <summary>
            /// Message-IDs of stored messages, used by SkipDuplicates across all folders. The set
            /// grows as this run stores messages, so a second copy found later in the same run is
            /// skipped too.
            /// </summary>
            private readonly HashSet<string> _storedMessageIds = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Started only after planning, so speed and time left measure download time alone;
            /// reports sent during planning show zero for both.
            /// </summary>
            private readonly Stopwatch _clock = new Stopwatch();
            /// <summary>
            /// Messages handled so far: already-stored, skipped, failed and newly stored messages
            /// all count.
            /// </summary>
            private int _done;
            private int _total;
            private long _bytesDownloaded;
            /// <summary>
            /// Server-reported sizes of the messages still to be downloaded; it drives the
            /// time-left estimate.
            /// </summary>
            private long _bytesRemaining;

            public BackupRun(DatabaseService db, StorageService storage, BackupOptions options, IProgress<BackupProgressInfo> progress, CancellationToken token)
            {
                _db = db;
                _storage = storage;
                _options = options;
                _progress = progress;
                _token = token;
            }

            public int Stored { get; private set; }
            public int Skipped { get; private set; }
            public List<string> Errors { get; } = new List<string>();

            public async Task ExecuteAsync(string password)
            {
                // The using block disposes the connection even when an exception escapes, while
                // the orderly disconnect below runs only when every folder finished.
                using (var client = await ImapClientWrapper.ConnectAsync(
                    _options.ImapHost, _options.Port, _options.UseSsl, _options.Email, password, _token).ConfigureAwait(false))
                {
                    // Must run before planning, because both the free-edition cap and incremental
                    // sync read the stored keys.
                    await LoadStoredMessagesAsync().ConfigureAwait(false);

                    // Every folder is planned first, so the percentage and the time left cover the
                    // whole run from the first message on.
                    var plans = new List<FolderPlan>();
                    foreach (var (index, folder) in await ResolveFoldersAsync(client).ConfigureAwait(false))
                        plans.Add(await PlanFolderAsync(index, folder).ConfigureAwait(false));

                    // The total includes already-stored messages, so the percentage starts at
                    // their share rather than at zero.
                    _total = plans.Sum(p => p.Messages.Count);
                    // Only messages still to download are summed; a summary without a size counts
                    // as 0 bytes.
                    _bytesRemaining = plans.Sum(p => p.Messages
                        .Where(m => !p.AlreadyStored.Contains(m.UniqueId))
                        .Sum(m => (long)(m.Size ?? 0)));
                    _clock.Start();

                    foreach (var plan in plans)
                        await BackupFolderAsync(plan).ConfigureAwait(false);
                    await client.DisconnectAsync(true, _token).ConfigureAwait(false);

                    var limited = plans.Any(p => p.LimitReached);
                    _progress?.Report(new BackupProgressInfo
                    {
                        PercentComplete = 100,
                        EmailsDone = _done,
                        TotalEmails = _total,
                        SpeedMbps = Speed(),
                        FolderIndex = -1,
                        StatusMessage = $"Backup finished: {Stored} new, {Skipped} skipped, {Errors.Count} errors.",
                        FreeLimitReached = limited
                    });
                }
            }

            /// <summary>
            /// Only rows whose file is still there under this destination count as stored: a
            /// deleted file or another destination means the message must be fetched again.
            /// </summary>
            private async Task LoadStoredMessagesAsync()
            {
                foreach (var row in await _db.GetStoredMessagesAsync(_options.AccountId).ConfigureAwait(false))
                {
                    // A row whose file is missing, or that belongs to another destination, is
                    // ignored, so that message is planned for download again.
                    if (!_storage.HoldsFile(_options.AccountId, row.FilePath))
                        continue;
                    _storedKeys.Add((row.Folder, row.UidValidity, row.Uid));
                    if (!string.IsNullOrEmpty(row.MessageId))
                        _storedMessageIds.Add(row.MessageId);
                }
            }

            /// <summary>
            /// With no selection the index is the position in the selectable folder list; with a
            /// selection it is the position in SelectedFolders, so a folder missing on the server
            /// leaves a gap instead of shifting the indexes that follow.
            /// </summary>
            private async Task<List<(int Index, IMailFolder Folder)>> ResolveFoldersAsync(ImapClient client)
            {
                var result = new List<(int, IMailFolder)>();
                if (_options.SelectedFolders == null || _options.SelectedFolders.Count == 0)
                {
                    var all = await ImapClientWrapper.GetSelectableFoldersAsync(client, _token).ConfigureAwait(false);
                    for (var i = 0; i < all.Count; i++)
                        result.Add((i, all[i]));
                    return result;
                }

                for (var i = 0; i < _options.SelectedFolders.Count; i++)
                {
                    var name = _options.SelectedFolders[i];
                    try
                    {
                        result.Add((i, await client.GetFolderAsync(name, _token).ConfigureAwait(false)));
                    }
                    catch (FolderNotFoundException)
                    {
                        // A folder deleted on the server since it was selected costs only itself.
                        Errors.Add($"Folder \"{name}\" was not found on the server.");
                    }
                }
                return result;
            }

            private async Task<FolderPlan> PlanFolderAsync(int index, IMailFolder folder)
            {
                Report(null, 0, $"Scanning {folder.FullName}…");
                await folder.OpenAsync(FolderAccess.ReadOnly, _token).ConfigureAwait(false);

                // UIDs are sorted ascending so that the free-edition cap keeps the lowest new
                // UIDs.
                var uids = (await folder.SearchAsync(BuildQuery(), _token).ConfigureAwait(false))
                    .OrderBy(u => u.Id)
                    .ToList();
                var limitReached = false;
                if (CommercialModePolicy.Instance.IsFreeEdition)
                {
                    // The folder's emails already stored under this destination count toward its
                    // limit, so runs with other date ranges cannot gather more; new ones are taken
                    // lowest UID first.
                    bool IsStored(UniqueId uid) => _storedKeys.Contains((folder.FullName, (long)folder.UidValidity, (long)uid.Id));
                    // Example: with a cap of 10 and 4 stored keys for this folder name, room is 6.
                    // If the search finds 3 stored and 9 new UIDs, the list becomes the 3 stored
                    // plus the 6 lowest new ones, 9 in all, and LimitReached is set. With 6 new
                    // UIDs or fewer, nothing is cut.
                    var room = Math.Max(0, CommercialModePolicy.FreeEditionEmailsPerFolder - _storedKeys.Count(k => k.Folder == folder.FullName));
                    var fresh = uids.Where(u => !IsStored(u)).ToList();
                    if (fresh.Count > room)
                    {
                        uids = uids.Where(IsStored).Concat(fresh.Take(room)).OrderBy(u => u.Id).ToList();
                        limitReached = true;
                    }
                }

                // The fetch is skipped when nothing matched, which leaves the plan with an empty
                // message list.
                var messages = uids.Count == 0
                    ? new List<IMessageSummary>()
                    : (await folder.FetchAsync(uids, new FetchRequest(PlanItems), _token).ConfigureAwait(false))
                        .OrderBy(m => m.UniqueId.Id)
                        .ToList();

                var alreadyStored = new HashSet<UniqueId>();
                // Without IncrementalSync every planned message is downloaded again, including
                // ones the index already holds.
                if (_options.IncrementalSync)
                {
                    foreach (var message in messages)
                    {
                        if (_storedKeys.Contains((folder.FullName, (long)folder.UidValidity, (long)message.UniqueId.Id)))
                            alreadyStored.Add(message.UniqueId);
                    }
                }

                await folder.CloseAsync(false, _token).ConfigureAwait(false);
                return new FolderPlan { Index = index, Folder = folder, Messages = messages, AlreadyStored = alreadyStored, LimitReached = limitReached };
            }

            /// <summary>IMAP dates are whole days: SINCE includes its day, BEFORE excludes its own, hence DateTo + 1.</summary>
            private SearchQuery BuildQuery()
            {
                // With UseDateRange off, or with neither date set, every message in the folder
                // matches.
                SearchQuery query = SearchQuery.All;
                if (!_options.UseDateRange)
                    return query;
                if (_options.DateFrom.HasValue)
                    query = query.And(SearchQuery.DeliveredAfter(_options.DateFrom.Value.Date));
                if (_options.DateTo.HasValue)
                    query = query.And(SearchQuery.DeliveredBefore(_options.DateTo.Value.Date.AddDays(1)));
                return query;
            }

            private async Task BackupFolderAsync(FolderPlan plan)
            {
                var name = plan.Folder.FullName;
                // Already-stored messages count as done at once, so progress jumps by their number
                // before the first download of the folder.
                var folderDone = plan.AlreadyStored.Count;
                _done += folderDone;
                Report(plan, folderDone, plan.LimitReached
                    ? $"Free edition: backing up the first {CommercialModePolicy.FreeEditionEmailsPerFolder} emails of {name}."
                    : $"Backing up {name}…");
                // A folder with nothing left to download is not reopened.
                if (folderDone == plan.Messages.Count)
                    return;

                await plan.Folder.OpenAsync(FolderAccess.ReadOnly, _token).ConfigureAwait(false);
                foreach (var summary in plan.Messages)
                {
                    if (plan.AlreadyStored.Contains(summary.UniqueId))
                        continue;
                    // Checked before each message; the exception rises to RunAsync, which marks
                    // the job Cancelled.
                    _token.ThrowIfCancellationRequested();

                    var messageId = summary.Envelope?.MessageId;
                    // A message without a Message-ID is never treated as a duplicate. A skipped
                    // message is neither saved nor indexed, but it still counts as done below.
                    if (_options.SkipDuplicates && !string.IsNullOrEmpty(messageId) && _storedMessageIds.Contains(messageId))
                        Skipped++;
                    else
                        await StoreMessageAsync(plan.Folder, summary, messageId).ConfigureAwait(false);

                    // Remaining bytes drop by the server-reported size whether the message was
                    // stored, skipped or failed, so the time-left estimate keeps shrinking.
                    _bytesRemaining -= summary.Size ?? 0;
                    folderDone++;
                    _done++;
                    Report(plan, folderDone, $"Backing up {name}: {folderDone:N0} of {plan.Messages.Count:N0}");
                }
                await plan.Folder.CloseAsync(false, _token).ConfigureAwait(false);
            }

            private async Task StoreMessageAsync(IMailFolder folder, IMessageSummary summary, string messageId)
            {
                byte[] raw;
                try
                {
                    // The whole message is buffered in memory, because the same bytes are hashed,
                    // saved and later compared.
                    using (var stream = await folder.GetStreamAsync(summary.UniqueId, _token).ConfigureAwait(false))
                    using (var buffer = new MemoryStream())
                    {
                        await stream.CopyToAsync(buffer, _token).ConfigureAwait(false);
                        raw = buffer.ToArray();
                    }
                }
                catch (Exception ex) when (ex is ImapCommandException || ex is MessageNotFoundException)
                {
                    // The server refused or no longer has this one message; the rest still go on.
                    Errors.Add($"{folder.FullName}, UID {summary.UniqueId.Id}: {ImapClientWrapper.DescribeError(ex)}");
                    return;
                }
                _bytesDownloaded += raw.Length;

                var sha256 = Convert.ToHexStringLower(SHA256.HashData(raw));
                // The stored name combines UIDVALIDITY and UID; for example, UIDVALIDITY 5 and UID
                // 123 give "5_123".
                var path = await _storage.SaveMessageAsync(
                    _options.AccountId, folder.FullName, $"{folder.UidValidity}_{summary.UniqueId.Id}", raw, _token).ConfigureAwait(false);

                // The saved file is read back and hashed again. On a mismatch the message is left
                // out of the index, but its file stays where it was saved.
                if (_options.VerifyIntegrity)
                {
                    var readBack = await _storage.ReadMessageAsync(path, _token).ConfigureAwait(false);
                    if (Convert.ToHexStringLower(SHA256.HashData(readBack)) != sha256)
                    {
                        // Left out of the index, so the next run fetches it again.
                        Errors.Add($"{folder.FullName}, UID {summary.UniqueId.Id}: the stored copy does not match the downloaded message.");
                        return;
                    }
                }

                // The index gets a row only after the file was saved and, when asked, verified, so
                // LoadStoredMessagesAsync can find that file on the next run.
                await _db.SaveStoredMessageAsync(new StoredMessage
                {
                    AccountId = _options.AccountId,
                    Folder = folder.FullName,
                    UidValidity = folder.UidValidity,
                    Uid = summary.UniqueId.Id,
                    MessageId = messageId,
                    FilePath = path,
                    Size = raw.Length,
                    Sha256 = sha256,
                    Date = (summary.Envelope?.Date ?? summary.InternalDate)?.UtcDateTime
                }).ConfigureAwait(false);

                // Added so that a later copy with the same Message-ID in this run is skipped when
                // SkipDuplicates is on.
                if (!string.IsNullOrEmpty(messageId))
                    _storedMessageIds.Add(messageId);
                Stored++;
            }

            /// <summary>A null plan reports outside any folder (FolderIndex -1, which the view ignores).</summary>
            private void Report(FolderPlan plan, int folderDone, string status)
            {
                if (_progress == null)
                    return;
                var seconds = _clock.Elapsed.TotalSeconds;
                var bytesPerSecond = seconds > 0 ? _bytesDownloaded / seconds : 0;
                // Integer division rounds the percentage down: 37 of 200 done gives 3700 / 200 =
                // 18. Time left is remaining bytes divided by the average rate, rounded up: 50 MB
                // left at 5 MB/s gives 10 seconds. Remaining bytes below zero count as zero, and
                // with no rate yet the value is 0.
                _progress.Report(new BackupProgressInfo
                {
                    // 100 is kept for the end, which the view reads as "backup complete".
                    PercentComplete = _total > 0 ? Math.Min(99, _done * 100 / _total) : 0,
                    CurrentFolder = plan?.Folder.FullName,
                    EmailsDone = _done,
                    TotalEmails = _total,
                    SpeedMbps = Speed(),
                    EtaSeconds = bytesPerSecond > 0 ? (int)Math.Ceiling(Math.Max(0, _bytesRemaining) / bytesPerSecond) : 0,
                    FolderIndex = plan?.Index ?? -1,
                    FolderDone = folderDone,
                    FolderTotal = plan?.Messages.Count ?? 0,
                    StatusMessage = status,
                    FreeLimitReached = plan?.LimitReached ?? false
                });
            }

            private double Speed()
            {
                var seconds = _clock.Elapsed.TotalSeconds;
                // Megabytes per second, using 1024 × 1024 bytes, averaged over the whole download
                // time rather than recent messages; 0 before the clock starts.
                return seconds > 0 ? _bytesDownloaded / seconds / (1024 * 1024) : 0;
            }
        }
    }
}

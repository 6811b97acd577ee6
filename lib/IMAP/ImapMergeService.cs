/*
 * Copies messages from a source IMAP account into a destination account in two passes: PlanAsync
 * first searches every chosen source folder for the UIDs that pass the filters, then MergeAsync
 * walks that plan while MergeFolderAsync downloads each message and appends it to the matching
 * destination folder. One mutable ImapMergeProgress object is shared by these steps and updated as
 * they go, and Report sends a snapshot of it after each change. Per-folder and per-message
 * problems become warnings and counters in the ImapMergeResult, while cancellation and connection
 * errors end the run through MergeAsync's catch blocks. Both clients stay open for the whole run
 * and are disposed in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace ImapBackupTool.IMAP
{
    /// <summary>Copies the messages of one IMAP account into another.</summary>
    public class ImapMergeService
    {
        /// <summary>
        /// Runs the whole merge. Cancellation and a failed login come back in the result, not as
        /// exceptions; a message that cannot be copied is counted and the merge goes on.
        /// </summary>
        public async Task<ImapMergeResult> MergeAsync(ImapMergeOptions options, IProgress<ImapMergeProgress> progress, CancellationToken token)
        {
            // Collects counts, warnings and the error text; the same object is returned on every
            // path, early login failures included.
            var result = new ImapMergeResult();
            var state = new ImapMergeProgress { Stage = "Connecting" };
            ImapClient source = null;
            ImapClient destination = null;
            try
            {
                Report(progress, state);
                // A null client means LoginAsync has already written the error into result, so
                // returning it reports the failed login; the destination is never contacted when
                // the source login fails.
                source = await LoginAsync(options.Source, "source", result, token).ConfigureAwait(false);
                if (source == null)
                    return result;
                // If this login fails, the already open source client is still released by the
                // finally block.
                destination = await LoginAsync(options.Destination, "destination", result, token).ConfigureAwait(false);
                if (destination == null)
                    return result;

                state.Stage = "Searching source folders";
                Report(progress, state);
                // Planning runs before any copy so TotalExpected, set below, is the sum of every
                // folder's matches; folders with 120, 0 and 30 matches give 150.
                var plan = await PlanAsync(source, options, result, token).ConfigureAwait(false);
                state.FolderCount = plan.Count;
                state.TotalExpected = plan.Sum(p => p.Uids.Count);

                bool capReached = false;
                // The loop stops after the folder in which the cap was hit, so later folders are
                // not started.
                for (int i = 0; i < plan.Count && !capReached; i++)
                {
                    state.FolderIndex = i + 1;
                    state.CurrentFolder = plan[i].Folder.FullName;
                    state.CurrentFolderTotal = plan[i].Uids.Count;
                    state.CurrentFolderProcessed = 0;
                    state.Stage = $"Copying {plan[i].Folder.FullName}";
                    Report(progress, state);
                    // An empty folder is still reported so the progress shows it, but nothing is
                    // fetched or created for it.
                    if (plan[i].Uids.Count == 0)
                        continue;
                    capReached = await MergeFolderAsync(plan[i], destination, options, result, state, progress, token).ConfigureAwait(false);
                }

                // TotalProcessed counts copied, skipped and failed messages alike, so with 500
                // expected and the cap reached after 100 processed, the warning says 400 were left
                // out.
                if (capReached)
                    result.Warnings.Add($"The limit of {options.MaxMessages} messages was reached; "
                        + $"{state.TotalExpected - state.TotalProcessed} message(s) were left out.");

                state.Stage = "Finishing";
                Report(progress, state);
                await source.DisconnectAsync(true, token).ConfigureAwait(false);
                await destination.DisconnectAsync(true, token).ConfigureAwait(false);
                // Any failed message, or an ErrorMessage left by PlanAsync for an unreadable
                // folder, makes the run unsuccessful even when every other message was copied.
                result.Success = result.Failed == 0 && string.IsNullOrEmpty(result.ErrorMessage);
            }
            catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested)
            {
                // The filter also takes any other exception thrown once the token is cancelled, so
                // it is reported as a cancel rather than as an error.
                result.Success = false;
                result.Cancelled = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Any other failure, such as a lost connection while planning or copying, ends the
                // run with a readable message; the counts gathered so far stay in the result.
                result.ErrorMessage = ImapClientWrapper.DescribeError(ex);
            }
            finally
            {
                // Null-conditional because either client may not exist when a login failed or was
                // cancelled.
                source?.Dispose();
                destination?.Dispose();
            }
            return result;
        }

        /// <summary>A source folder opened read-only and the UIDs of the messages that pass the filters.</summary>
        private class FolderPlan
        {
            public IMailFolder Folder;
            /// <summary>
            /// Their count becomes the folder's expected total in the progress.
            /// </summary>
            public IList<UniqueId> Uids;
        }

        /// <summary>
        /// Signs one account in and returns null after writing a message naming the role and
        /// address into result. When the token is cancelled the filter lets the exception pass, so
        /// MergeAsync reports a cancel instead of a login error.
        /// </summary>
        private static async Task<ImapClient> LoginAsync(ImapEndpoint endpoint, string role, ImapMergeResult result, CancellationToken token)
        {
            try
            {
                return await ImapClientWrapper.ConnectAsync(endpoint.ImapHost, endpoint.Port, endpoint.UseSsl,
                    endpoint.Email, endpoint.Password, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                result.Success = false;
                result.ErrorMessage = $"Could not sign in to the {role} account {endpoint.Email}: {ImapClientWrapper.DescribeError(ex)}";
                return null;
            }
        }

        /// <summary>
        /// Searches every folder before copying anything, so progress has a total from the start.
        /// A folder that cannot be read is left out with a warning.
        /// </summary>
        private static async Task<List<FolderPlan>> PlanAsync(ImapClient source, ImapMergeOptions options, ImapMergeResult result, CancellationToken token)
        {
            IList<IMailFolder> folders;
            // A null or empty name list means every selectable folder of the source.
            if (options.SelectedFolderNames == null || options.SelectedFolderNames.Count == 0)
            {
                folders = await ImapClientWrapper.GetSelectableFoldersAsync(source, token).ConfigureAwait(false);
            }
            else
            {
                folders = new List<IMailFolder>();
                foreach (var name in options.SelectedFolderNames)
                {
                    try
                    {
                        // A name the server cannot resolve throws here; only that folder is
                        // skipped and the other names still run.
                        folders.Add(await source.GetFolderAsync(name, token).ConfigureAwait(false));
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        result.Warnings.Add($"Folder {name} was skipped: {ImapClientWrapper.DescribeError(ex)}");
                        // The same text is set for every skipped folder, and it makes MergeAsync
                        // report the run as unsuccessful.
                        result.ErrorMessage = "Some folders could not be read.";
                    }
                }
            }

            var query = BuildQuery(options);
            var plan = new List<FolderPlan>();
            foreach (var folder in folders)
            {
                try
                {
                    // Read-only so that downloading a message does not mark it as read in the source.
                    await folder.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
                    // SearchAsync needs the folder selected, hence the open just above. MailKit
                    // keeps one folder open per client, so opening the next folder closes this
                    // one, and MergeFolderAsync reopens it when its turn comes.
                    plan.Add(new FolderPlan { Folder = folder, Uids = await folder.SearchAsync(query, token).ConfigureAwait(false) });
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Only this folder is dropped from the plan; cancellation is excluded by the
                    // filter and stops the whole merge.
                    result.Warnings.Add($"Folder {folder.FullName} was skipped: {ImapClientWrapper.DescribeError(ex)}");
                    result.ErrorMessage = "Some folders could not be read.";
                }
            }
            return plan;
        }

        private static SearchQuery BuildQuery(ImapMergeOptions options)
        {
            // Starts from ALL so each enabled filter can be ANDed on; with no filter set the query
            // matches every message.
            SearchQuery query = SearchQuery.All;
            // Searches the server's received date, and .Date drops the time of day so the whole
            // day is compared; both dates are ignored unless UseDateRange is set.
            if (options.UseDateRange && options.DateFrom.HasValue)
                query = query.And(SearchQuery.DeliveredAfter(options.DateFrom.Value.Date));
            // IMAP BEFORE excludes its day, so the day after DateTo keeps DateTo itself in.
            if (options.UseDateRange && options.DateTo.HasValue)
                query = query.And(SearchQuery.DeliveredBefore(options.DateTo.Value.Date.AddDays(1)));
            // Filters combine with AND, so OnlyUnread together with OnlyFlagged keeps only
            // messages that are both unread and flagged.
            if (options.OnlyUnread)
                query = query.And(SearchQuery.NotSeen);
            if (options.OnlyFlagged)
                query = query.And(SearchQuery.Flagged);
            return query;
        }

        /// <summary>Copies one folder's planned messages; returns true when MaxMessages stopped it.</summary>
        private static async Task<bool> MergeFolderAsync(FolderPlan plan, ImapClient destination, ImapMergeOptions options,
            ImapMergeResult result, ImapMergeProgress state, IProgress<ImapMergeProgress> progress, CancellationToken token)
        {
            var source = plan.Folder;
            // Planning opened every folder in turn and only the last one stays selected, so the
            // others are opened again here, read-only as in PlanAsync.
            if (!source.IsOpen)
                await source.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
            // Without PreserveFolderStructure every source folder lands in the destination INBOX.
            var target = options.PreserveFolderStructure
                ? await GetOrCreateTargetAsync(destination, source, token).ConfigureAwait(false)
                : destination.Inbox;
            // The Message-IDs already in the target are read once per folder; with SkipDuplicates
            // off an empty set is used and never consulted for skipping.
            var existingIds = options.SkipDuplicates
                ? await GetMessageIdsAsync(target, token).ConfigureAwait(false)
                : new HashSet<string>();

            // One FETCH gets everything the loop needs for each planned UID: the UID to download,
            // the envelope for Message-ID and subject, and the flags and received date to carry
            // across.
            var summaries = await source.FetchAsync(plan.Uids,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate,
                token).ConfigureAwait(false);
            foreach (var summary in summaries)
            {
                // The cap counts copies across all folders, not skips or failures; with
                // MaxMessages 100 the check stops before the 101st copy. Zero or less means no
                // cap.
                if (options.MaxMessages > 0 && result.Copied >= options.MaxMessages)
                    return true;
                // Checked per message, so a cancel stops between downloads.
                token.ThrowIfCancellationRequested();

                var messageId = summary.Envelope?.MessageId;
                state.CurrentSubject = summary.Envelope?.Subject ?? string.Empty;
                // A message without a Message-ID cannot be matched and is always copied; IDs
                // compare exactly, case included.
                if (options.SkipDuplicates && !string.IsNullOrEmpty(messageId) && existingIds.Contains(messageId))
                {
                    result.Skipped++;
                }
                else
                {
                    try
                    {
                        // Downloads the whole message from the source by its UID.
                        var message = await source.GetMessageAsync(summary.UniqueId, token).ConfigureAwait(false);
                        // \Recent belongs to the server and cannot be set by a client.
                        var request = new AppendRequest(message, summary.Flags.GetValueOrDefault() & ~MessageFlags.Recent)
                        {
                            InternalDate = summary.InternalDate
                        };
                        // Appends with the adjusted flags and the original received time; a source
                        // message marked Seen and Recent arrives marked only Seen.
                        await target.AppendAsync(request, token).ConfigureAwait(false);
                        result.Copied++;
                        // Recording the ID stops a later message with the same Message-ID in this
                        // folder from being copied into the same target again.
                        if (!string.IsNullOrEmpty(messageId))
                            existingIds.Add(messageId);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // A download or append error is counted and noted with the subject, and
                        // the loop goes on with the next message.
                        result.Failed++;
                        result.Warnings.Add($"Could not copy \"{state.CurrentSubject}\" from {source.FullName}: {ImapClientWrapper.DescribeError(ex)}");
                    }
                }

                // Every message counts as processed whether copied, skipped or failed, so the
                // percentage reaches 100 at the end.
                state.CurrentFolderProcessed++;
                state.TotalProcessed++;
                state.Copied = result.Copied;
                state.Skipped = result.Skipped;
                state.Failed = result.Failed;
                Report(progress, state);
            }
            // False means the folder ran to its end without hitting the cap.
            return false;
        }

        /// <summary>
        /// The destination folder with the source folder's path, written with the destination's
        /// separator; each missing level is created.
        /// </summary>
        private static async Task<IMailFolder> GetOrCreateTargetAsync(ImapClient destination, IMailFolder source, CancellationToken token)
        {
            // Example: source INBOX.Work.Clients with separator '.' gives levels INBOX, Work,
            // Clients; a destination using '/' then looks up INBOX/Work and INBOX/Work/Clients,
            // creating each one it lacks.
            var levels = source.FullName.Split(source.DirectorySeparator);
            var current = destination.Inbox;
            int start = 1;
            // A path not starting with INBOX is built from the personal namespace root, and start
            // 0 keeps its first level. A source folder that is just INBOX has one level, so the
            // loop does not run and the destination INBOX is returned.
            if (!string.Equals(levels[0], "INBOX", StringComparison.OrdinalIgnoreCase))
            {
                current = destination.GetFolder(destination.PersonalNamespaces[0]);
                start = 0;
            }
            for (int i = start; i < levels.Length; i++)
            {
                // When current has an empty name, as a namespace root can, the level is used alone
                // so no leading separator is added.
                var path = current.FullName.Length == 0 ? levels[i] : current.FullName + current.DirectorySeparator + levels[i];
                try
                {
                    current = await destination.GetFolderAsync(path, token).ConfigureAwait(false);
                }
                catch (FolderNotFoundException)
                {
                    // Creates the missing level under the current folder as one that can hold
                    // messages, and descends into it.
                    current = await current.CreateAsync(levels[i], true, token).ConfigureAwait(false);
                }
            }
            return current;
        }

        private static async Task<HashSet<string>> GetMessageIdsAsync(IMailFolder folder, CancellationToken token)
        {
            // The destination client has its own selected folder, so opening the target here does
            // not close the source folder.
            await folder.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // An empty folder is not fetched; the 0 to -1 range below asks for every message from
            // the first to the last.
            if (folder.Count > 0)
            {
                foreach (var summary in await folder.FetchAsync(0, -1, MessageSummaryItems.Envelope, token).ConfigureAwait(false))
                {
                    if (!string.IsNullOrEmpty(summary.Envelope?.MessageId))
                        ids.Add(summary.Envelope.MessageId);
                }
            }
            // Closing with false expunges nothing.
            await folder.CloseAsync(false, token).ConfigureAwait(false);
            return ids;
        }

        /// <summary>
        /// Sends a copy, because Progress posts to the UI thread later while the merge keeps
        /// changing its own state.
        /// </summary>
        private static void Report(IProgress<ImapMergeProgress> progress, ImapMergeProgress state)
        {
            // With no progress receiver nothing is computed or sent.
            if (progress == null)
                return;
            // Processed over expected, so 37 of 200 gives 18.5; with nothing expected it stays 0
            // instead of dividing by zero.
            state.Percent = state.TotalExpected > 0 ? state.TotalProcessed * 100.0 / state.TotalExpected : 0;
            progress.Report(new ImapMergeProgress
            {
                Stage = state.Stage,
                CurrentFolder = state.CurrentFolder,
                CurrentSubject = state.CurrentSubject,
                FolderIndex = state.FolderIndex,
                FolderCount = state.FolderCount,
                CurrentFolderProcessed = state.CurrentFolderProcessed,
                CurrentFolderTotal = state.CurrentFolderTotal,
                TotalProcessed = state.TotalProcessed,
                Copied = state.Copied,
                Skipped = state.Skipped,
                Failed = state.Failed,
                TotalExpected = state.TotalExpected,
                Percent = state.Percent
            });
        }
    }
}

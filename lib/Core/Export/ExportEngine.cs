/*
 * Exports an account's stored messages to files on disk. ExportAsync runs the work on the thread
 * pool and turns cancellation and errors into a Result. The core loads the index rows this storage
 * holds, groups them by folder, and takes the PST/OST split size from the account's latest backup
 * job. For each folder it makes a uniquely named directory, reads and parses each raw message, and
 * hands it to a fresh writer per message or to one shared writer for the folder, reporting
 * progress after each message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Storage;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    public class ExportOptions
    {
        public ExportLayoutMode LayoutMode { get; set; }
        public string AccountEmail { get; set; }
        public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>();
        public List<string> SelectedFolderPaths { get; set; } = new List<string>();
    }

    public class ExportProgressInfo
    {
        public int PercentComplete { get; set; }
        public int FilesDone { get; set; }
        public int TotalFiles { get; set; }
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// Turns an account's downloaded messages into files of the chosen format under
    /// destination/&lt;account&gt;/&lt;folder&gt;/.
    /// </summary>
    public class ExportEngine
    {
        /// <summary>
        /// These are binary gigabytes, kept as a long so that SplitSizeGb * BytesPerGb cannot
        /// overflow: a split of 2 is 2147483648 bytes.
        /// </summary>
        private const long BytesPerGb = 1024L * 1024 * 1024;

        private readonly StorageService _storage;
        private readonly DatabaseService _db;

        public ExportEngine(StorageService storage, DatabaseService db)
        {
            _storage = storage;
            _db = db;
        }

        public async Task<Result> ExportAsync(string accountId, ExportFormat format, string destinationPath, ExportOptions options, IProgress<ExportProgressInfo> progress, CancellationToken token)
        {
            try
            {
                // The writers are synchronous and the UI awaits this from its own thread, so the
                // work runs on the pool to keep the window responsive.
                await Task.Run(() => ExportCoreAsync(accountId, format, destinationPath, options, progress, token), token)
                    .ConfigureAwait(false);
                return Result.Success();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return Result.Fail("Export cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Export failed.", ex);
                return Result.Fail(ex.Message);
            }
        }

        private async Task ExportCoreAsync(string accountId, ExportFormat format, string destinationPath, ExportOptions options, IProgress<ExportProgressInfo> progress, CancellationToken token)
        {
            var folders = await LoadFoldersAsync(accountId, options).ConfigureAwait(false);
            // Empty folders are already dropped, so the total counts the messages to write; when
            // there are none, the single report says 100% and no directory is created.
            int total = folders.Sum(f => f.Count);
            Report(progress, 0, total, $"Exporting {total} emails…");
            if (total == 0)
                return;

            long splitLimit = 0;
            if (format == ExportFormat.Pst || format == ExportFormat.Ost)
            {
                // The split setting comes from the latest backup job, not from the options; with
                // no job, no split, or a size of 0 or less, splitLimit stays 0.
                var job = await _db.GetLatestBackupJobAsync(accountId).ConfigureAwait(false);
                if (job != null && job.SplitPst && job.SplitSizeGb > 0)
                    splitLimit = job.SplitSizeGb * BytesPerGb;
            }

            var accountName = string.IsNullOrWhiteSpace(options.AccountEmail) ? accountId : options.AccountEmail;
            var accountDir = Path.Combine(destinationPath, ExportNames.SafeFileName(accountName, "Account"));
            Directory.CreateDirectory(accountDir);

            // EML and MSG hold exactly one message, so they ignore the per-folder layout.
            bool filePerMessage = options.LayoutMode == ExportLayoutMode.OneFilePerEmail_WithAttachments
                                  || format == ExportFormat.Eml || format == ExportFormat.Msg;
            // Keeps folder directory names unique within the account, ignoring case: if 'INBOX'
            // and 'Archive/INBOX' both display as 'INBOX', the first in order keeps the name and
            // the second gets 'INBOX (2)'.
            var folderNames = new ExportNames();
            int done = 0;

            foreach (var folder in folders)
            {
                // folder[0] exists because LoadFoldersAsync drops empty lists.
                var displayName = DisplayName(folder[0].Folder, options.FolderDisplayNames);
                var dirName = folderNames.Next(ExportNames.SafeFileName(displayName, "Folder"));
                var folderDir = Path.Combine(accountDir, dirName);
                Directory.CreateDirectory(folderDir);

                // These names are per folder, so they only need to be unique in one directory;
                // uniqueness is checked on the stem, before CreateWriter adds an extension, so two
                // messages with the same time and subject become 'stem' and 'stem (2)'.
                var fileNames = new ExportNames();
                ExportFileWriter folderWriter = null;
                try
                {
                    foreach (var row in folder)
                    {
                        // Checked before each message; the throw leaves through the finally below,
                        // so a shared folder writer is still disposed.
                        token.ThrowIfCancellationRequested();
                        var raw = await _storage.ReadMessageAsync(row.FilePath, token).ConfigureAwait(false);
                        MimeMessage message;
                        using (var stream = new MemoryStream(raw, false))
                            message = MimeMessage.Load(stream, token);

                        if (filePerMessage)
                        {
                            var stem = fileNames.Next(MessageStem(row, message));
                            using (var writer = CreateWriter(format, Path.Combine(folderDir, stem), displayName, splitLimit))
                                writer.Add(raw, message);
                        }
                        else
                        {
                            // The shared writer is made on the first message and named after the
                            // folder's directory, so its file lands at <folder>/<folder> plus the
                            // writer's extension.
                            folderWriter ??= CreateWriter(format, Path.Combine(folderDir, dirName), displayName, splitLimit);
                            folderWriter.Add(raw, message);
                        }

                        done++;
                        Report(progress, done, total, $"Exported {done} of {total} emails ({displayName})");
                    }
                }
                finally
                {
                    folderWriter?.Dispose();
                }
            }
        }

        /// <summary>
        /// The selected folders' messages, one list per folder in date order. Only files under
        /// this storage's emails root are taken: the index holds every destination the account
        /// was ever backed up to.
        /// </summary>
        private async Task<List<List<StoredMessage>>> LoadFoldersAsync(string accountId, ExportOptions options)
        {
            var rows = (await _db.GetStoredMessagesAsync(accountId).ConfigureAwait(false))
                .Where(r => _storage.HoldsFile(accountId, r.FilePath))
                .ToList();

            var selected = options.SelectedFolderPaths ?? new List<string>();
            // A selection keeps the caller's order with repeats removed; otherwise folders sort by
            // depth, counted in '/' signs, then by ordinal name.
            var folderOrder = selected.Count > 0
                ? selected.Distinct().ToList()
                : rows.Select(r => r.Folder).Distinct()
                    // Top folders first, so INBOX keeps its plain name when "Archive/INBOX" exists.
                    .OrderBy(f => f.Count(c => c == '/')).ThenBy(f => f, StringComparer.Ordinal).ToList();

            // Folder names match exactly and case-sensitively, and a selected folder with no rows
            // is dropped. Within a folder, rows without a date count as DateTime.MinValue and so
            // come first, with ties broken by Uid.
            return folderOrder
                .Select(f => rows.Where(r => r.Folder == f)
                    .OrderBy(r => r.Date ?? DateTime.MinValue).ThenBy(r => r.Uid)
                    .ToList())
                .Where(list => list.Count > 0)
                .ToList();
        }

        /// <summary>
        /// A non-blank mapped name wins; otherwise the last '/' segment is used, with empty
        /// segments skipped, so 'Archive/Work/' gives 'Work'. An empty path is returned as is, and
        /// SafeFileName then falls back to 'Folder'.
        /// </summary>
        private static string DisplayName(string folderPath, Dictionary<string, string> displayNames)
        {
            if (displayNames != null && displayNames.TryGetValue(folderPath, out var name) && !string.IsNullOrWhiteSpace(name))
                return name;
            var segments = (folderPath ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
            return segments.Length > 0 ? segments[segments.Length - 1] : folderPath;
        }

        private static string MessageStem(StoredMessage row, MimeMessage message)
        {
            // The index date comes first, and the header date is used only when the index has none
            // and the header has one, converted to UTC, so 14:07:09 at +01:00 gives '130709'; with
            // no date the stem is the subject alone.
            DateTime? date = row.Date;
            if (date == null && message.Date != DateTimeOffset.MinValue)
                date = message.Date.UtcDateTime;
            var subject = string.IsNullOrWhiteSpace(message.Subject) ? "No subject" : message.Subject;
            var name = date == null ? subject : date.Value.ToString("yyyy-MM-dd HHmmss") + " " + subject;
            return ExportNames.SafeFileName(name, "Message");
        }

        /// <summary>
        /// EML, MBOX and MSG get their extension here, while the HTML and PDF writers get the bare
        /// path. PST and OST share one writer, told by the flag whether to write OST, and also get
        /// the folder name and split limit.
        /// </summary>
        private static ExportFileWriter CreateWriter(ExportFormat format, string basePath, string folderName, long splitLimit)
        {
            switch (format)
            {
                case ExportFormat.Eml: return new EmlExportWriter(basePath + ".eml");
                case ExportFormat.Mbox: return new MboxExportWriter(basePath + ".mbox");
                case ExportFormat.Html: return new HtmlExportWriter(basePath);
                case ExportFormat.Pdf: return new PdfExportWriter(basePath);
                case ExportFormat.Msg: return new MsgExportWriter(basePath + ".msg");
                case ExportFormat.Pst: return new PstExportWriter(basePath, false, folderName, splitLimit);
                case ExportFormat.Ost: return new PstExportWriter(basePath, true, folderName, splitLimit);
                // This reaches ExportAsync's general catch, so an unknown format ends as a failed
                // Result carrying this message.
                default: throw new NotSupportedException($"Export format {format} is not supported.");
            }
        }

        /// <summary>
        /// The percentage is truncated and computed in long so that done * 100 cannot overflow: 3
        /// of 8 gives 37.
        /// </summary>
        private static void Report(IProgress<ExportProgressInfo> progress, int done, int total, string status)
        {
            // A new object each time: Progress<T> hands it to the UI thread later.
            progress?.Report(new ExportProgressInfo
            {
                FilesDone = done,
                TotalFiles = total,
                PercentComplete = total == 0 ? 100 : (int)(done * 100L / total),
                StatusMessage = status
            });
        }
    }
}

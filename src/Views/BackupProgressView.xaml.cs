/*
 * Runs IMAP mailbox backups for one account or a queue of accounts, then exports what was
 * downloaded, and shows the progress on this WPF control. StartBackup, StartMultipleBackup or the
 * Apply methods store the configuration and redraw the panel. The Start click then runs
 * RunBackupAsync or RunMultipleBackupsAsync, and each of these runs the backup service and then
 * ExportEngine. Backup progress fills the bar from 0 to 90% and export progress fills it from 90
 * to 100%. Callbacks from background threads reach the UI through the Dispatcher. A captured
 * _progressEpoch and the index of the account that owns the dashboard let late updates be dropped.
 * A one-slot semaphore lets a single-account run be paused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ImapBackupTool.UI.ViewModels;
using ImapBackupTool.UI.Services;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Composition;
using ImapBackupTool.Core.Export;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Storage;

namespace ImapBackupTool.UI.Views
{
    public partial class BackupProgressView : UserControl
    {
        /// <summary>
        /// Account shown in the header and used by the single-account path. In multi-account runs
        /// it starts as the first account, and a sequential queue switches it to each account as
        /// that account starts.
        /// </summary>
        private BackupParams _params;
        /// <summary>
        /// Created for each Start click, cancelled by Stop, and disposed and set to null in the
        /// click handler's finally block.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Blocks a second start, Back, Finish, RefreshDisplay and the Apply methods while a run is
        /// active.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// True while the pause button holds the _pauseGate slot, so the next click knows to
        /// release it.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Keeps the free-limit dialog to one showing per run. Start and ResetProgressPanel set it
        /// back to false.
        /// </summary>
        private bool _freeLimitDialogShown;
        /// <summary>
        /// Started when a single-account export begins and read by EstimateExportEtaSeconds. When
        /// it is null the elapsed time counts as 0, so no export ETA is shown.
        /// </summary>
        private Stopwatch _exportPhaseSw;
        /// <summary>
        /// A free slot means running and a taken slot means paused. PauseGatedProgress takes the
        /// slot and gives it straight back for each update, so it only blocks while the pause
        /// button holds the slot.
        /// </summary>
        private readonly SemaphoreSlim _pauseGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Null for a single-account configuration. A list with more than one entry sends the Start
        /// click down the multi-account path.
        /// </summary>
        private List<BackupParams> _allParams;
        private MultiBackupMode _backupMode = MultiBackupMode.Sequential;
        /// <summary>
        /// Display percent (0–100) for each account in parallel mode, at the same index as
        /// _allParams and _accountItems. The shared bar shows the integer average.
        /// </summary>
        private double[] _accountPercentages;

        /// <summary>
        /// Rows are replaced by index rather than edited, so the ObservableCollection raises a
        /// Replace change and the bound list redraws the row.
        /// </summary>
        private readonly ObservableCollection<FolderProgressItem> _folderItems = new ObservableCollection<FolderProgressItem>();
        private readonly ObservableCollection<AccountProgressItem> _accountItems = new ObservableCollection<AccountProgressItem>();
        /// <summary>
        /// Index of the account whose progress may draw on the dashboard in a sequential queue. -1
        /// means no account owns it.
        /// </summary>
        private int _sequentialDashboardAccountIndex = -1;
        /// <summary>
        /// Incremented when a sequential account starts and when a queue finishes. Progress and
        /// export callbacks capture this value and are dropped once it has moved on.
        /// </summary>
        private int _progressEpoch;
        /// <summary>
        /// Set at Start for sequential multi-account runs. A free-limit notice then only sets
        /// _pendingFreeLimitDialog, and the dialog is shown after the queue summary.
        /// </summary>
        private bool _deferFreeLimitDialogForSequentialQueue;
        private bool _pendingFreeLimitDialog;
        /// <summary>
        /// Size of the semaphore in parallel mode, so no more than two accounts download or export
        /// at once.
        /// </summary>
        private const int MaxParallelAccountBackups = 2;
        /// <summary>
        /// The backup phase maps to 0–90% of the bar and the export phase to 90–100%.
        /// </summary>
        private const int ExportProgressBasePercent = 90;

        public bool IsBackupInProgress => _isRunning;

        /// <summary>True when a backup configuration has been set.</summary>
        public bool HasConfiguration => _params != null;

        /// <summary>
        /// A list with exactly one account counts as a single-account backup.
        /// </summary>
        public bool IsMultiAccountBackup => _allParams != null && _allParams.Count > 1;
        public BackupParams CurrentConfiguration => _params;
        /// <summary>
        /// Never returns null. A new empty list is returned when no multi-account list is set.
        /// </summary>
        public IReadOnlyList<BackupParams> MultiAccountConfigurations => _allParams ?? new List<BackupParams>();
        public MultiBackupMode MultiBackupMode => _backupMode;

        public BackupProgressView()
        {
            InitializeComponent();
            // Bound once here. Both collections are readonly, so later Clear and Add calls keep
            // the binding.
            FolderProgressList.ItemsSource = _folderItems;
            AccountQueueList.ItemsSource = _accountItems;
        }

        /// <summary>
        /// Prepares a single-account run without starting it; the user still clicks Start Backup.
        /// </summary>
        public void StartBackup(BackupParams parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));

            // Always nest the account email under the user's chosen folder.
            parameters.DestinationPath =
                AppSettings.EnsureBackupContainerPath(parameters.DestinationPath);

            _params = parameters;
            // Clearing the list makes the next Start click take the single-account path.
            _allParams = null;

            BtnBack.IsEnabled = true;
            // Finish stays disabled until a run ends; the click handler's finally block enables
            // it.
            BtnFinish.IsEnabled = false;
            MultiAccountCard.Visibility = Visibility.Collapsed;

            ResetProgressPanel();
            PopulateAccountSummary();
        }

        /// <summary>
        /// Starts a sequential or parallel backup for multiple accounts.
        /// The first account is used for the header display.
        /// </summary>
        public void StartMultipleBackup(List<BackupParams> paramsList, MultiBackupMode mode)
        {
            // A null or empty list throws, so _params is never left pointing at a missing entry.
            if (paramsList == null || paramsList.Count == 0)
                throw new ArgumentException("At least one account required.", nameof(paramsList));

            // Each destination is nested in the same way as in StartBackup.
            foreach (var p in paramsList)
                p.DestinationPath = AppSettings.EnsureBackupContainerPath(p.DestinationPath);

            _allParams = paramsList;
            _backupMode = mode;
            // The first account drives the header and the folder list until a sequential queue
            // moves _params on.
            _params = paramsList[0];

            BtnBack.IsEnabled = true;
            BtnFinish.IsEnabled = false;

            // A new zeroed array for each queue; index i always refers to _allParams[i] and
            // _accountItems[i].
            _accountPercentages = new double[paramsList.Count];

            // Initialise account queue items
            _accountItems.Clear();
            foreach (var p in paramsList)
            {
                _accountItems.Add(new AccountProgressItem
                {
                    Email = p.Email,
                    Status = "Pending",
                    StatusColorHex = "#FF9E9E9E",
                    PercentComplete = 0,
                    StatusMessage = "Waiting..."
                });
            }

            MultiAccountCard.Visibility = Visibility.Visible;
            SetBackupModeSelector(mode);
            // With a single entry the text reads "1 account queued". In that case the Start click
            // runs the single-account path, because IsMultiAccountBackup needs more than one
            // entry.
            TbActiveAccount.Text = $"{paramsList.Count} account{(paramsList.Count == 1 ? "" : "s")} queued";

            // This rewrites every row to the same Pending values and zeroes _accountPercentages.
            ResetProgressPanel();
            PopulateAccountSummary();

            // Auto-start only sequential queues.
            if (mode == MultiBackupMode.Sequential)
                ScheduleAutoStartBackup();
        }

        /// <summary>
        /// Refreshes account/destination details when the backup page becomes active.
        /// This avoids stale defaults from a previously displayed backup configuration.
        /// </summary>
        public void RefreshDisplay()
        {
            // Does nothing while running, so live progress is not wiped.
            if (_isRunning) return;
            ResetProgressPanel();
            PopulateAccountSummary();
        }

        public void ApplyConfiguration(BackupParams parameters)
        {
            // Ignored while running or when given null.
            if (_isRunning || parameters == null) return;

            _params = parameters;
            _allParams = null;
            MultiAccountCard.Visibility = Visibility.Collapsed;

            ResetProgressPanel();
            PopulateAccountSummary();
        }

        public void ApplyMultipleConfiguration(List<BackupParams> paramsList, MultiBackupMode mode)
        {
            if (_isRunning || paramsList == null || paramsList.Count == 0) return;
            // A one-entry list becomes a plain single configuration and the multi-account card is
            // hidden.
            if (paramsList.Count == 1)
            {
                ApplyConfiguration(paramsList[0]);
                return;
            }

            _allParams = paramsList;
            _backupMode = mode;
            _params = paramsList[0];

            // The rows and parallel slots are rebuilt from this list, as in StartMultipleBackup;
            // ResetProgressPanel below sets each row to Pending.
            _accountPercentages = new double[paramsList.Count];
            _accountItems.Clear();
            foreach (var p in paramsList)
                _accountItems.Add(new AccountProgressItem { Email = p.Email });

            MultiAccountCard.Visibility = Visibility.Visible;
            SetBackupModeSelector(mode);
            // The count is at least two here, so the plural is always correct.
            TbActiveAccount.Text = $"{paramsList.Count} accounts queued";

            ResetProgressPanel();
            PopulateAccountSummary();
        }

        private void SetBackupModeSelector(MultiBackupMode mode)
        {
            if (CbBackupMode == null) return;
            // Index 0 is Sequential; every other mode selects index 1.
            CbBackupMode.SelectedIndex = mode != MultiBackupMode.Sequential ? 1 : 0;
            UpdateBackupModeDescription();
        }

        private void CbBackupMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The mode comes from the selected item's Tag, parsed as a MultiBackupMode name. Items
            // without a parsable tag are ignored and nothing is saved.
            if (CbBackupMode?.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && Enum.TryParse<MultiBackupMode>(tag, out var mode))
            {
                _backupMode = mode;
                UpdateBackupModeDescription();

                // Stores the choice in the app settings right away, so it outlasts this page.
                var settings = AppSettingsService.Instance.Current;
                settings.MultiAccountBackupMode = mode;
                AppSettingsService.Instance.Save(settings);
            }
        }

        private void UpdateBackupModeDescription()
        {
            if (TbBackupModeDescription == null) return;
            TbBackupModeDescription.Text = _backupMode == MultiBackupMode.Sequential
                ? "Sequential: backs up one email account at a time, then starts the next account."
                : "Parallel: backs up multiple email accounts at the same time, up to the app limit.";
        }

        /// <summary>
        /// Resets the dashboard figures and sets every account row back to Pending. The folder rows
        /// are left alone; PopulateAccountSummary rebuilds them.
        /// </summary>
        private void ResetProgressPanel()
        {
            TbPercent.Text = "0%";
            SetProgressBar(0);
            TbCurrentFolder.Text = "Waiting to start...";
            TbEmailsDone.Text = "0";
            TbTotalEmails.Text = "0";
            TbSpeed.Text = "0.0 MB/s";
            TbEta.Text = "—";
            // Lets the free-limit dialog appear again on the next run.
            _freeLimitDialogShown = false;

            if (_accountItems.Count > 0)
            {
                for (var i = 0; i < _accountItems.Count; i++)
                {
                    var email = _accountItems[i].Email;
                    // Only the email is kept; status, colour, percent and message are replaced.
                    _accountItems[i] = new AccountProgressItem
                    {
                        Email = email,
                        Status = "Pending",
                        StatusColorHex = "#FF9E9E9E",
                        PercentComplete = 0,
                        StatusMessage = "Waiting..."
                    };
                }

                if (_accountPercentages != null)
                    Array.Clear(_accountPercentages, 0, _accountPercentages.Length);
            }
        }

        /// <summary>
        /// Fills the header from _params and rebuilds one folder row for each selected folder, in
        /// list order. OnProgressUpdate addresses these rows by update.FolderIndex, so that index
        /// has to match the order of SelectedFolderNames.
        /// </summary>
        private void PopulateAccountSummary()
        {
            if (_params == null) return;

            TbAccountEmail.Text = _params.Email;
            TbAccountServer.Text = $"{_params.ImapHost}:{_params.Port}  |  " +
                                   (_params.UseSsl ? "SSL/TLS" : "STARTTLS");
            TbFormat.Text = _params.SaveFormat;
            TbDestination.Text = _params.DestinationPath;
            TbStatusMessage.Text = "Ready. Click Start Backup to begin.";

            // Pre-populate the folder list so the user sees all selected folders
            _folderItems.Clear();
            foreach (var name in _params.SelectedFolderNames ?? new List<string>())
            {
                int emailCount = 0;
                // TryGetValue sets emailCount to 0 when the folder is missing. A null dictionary
                // skips the call and leaves it at 0. A count of 0 shows "Pending" instead of
                // "0/n".
                _params.FolderEmailCounts?.TryGetValue(name, out emailCount);

                _folderItems.Add(new FolderProgressItem
                {
                    FolderName = GetFriendlyFolderName(name),
                    ProgressText = emailCount > 0 ? $"0/{emailCount:N0}" : "Pending",
                    BarWidth = 0
                });
            }
        }

        /// <summary>
        /// Derives a human-readable display name from a raw IMAP folder path.
        /// Strips path prefixes and normalises common system folder names.
        /// e.g. "[Gmail]/Sent Mail" -> "Sent Mail", "INBOX" -> "Inbox"
        /// </summary>
        private static string GetFriendlyFolderName(string fullPath)
        {
            // Null, empty and whitespace-only paths are returned unchanged.
            if (string.IsNullOrWhiteSpace(fullPath)) return fullPath;

            // Strip common prefixes like [Gmail]/ or [iCloud]/
            var stripped = Regex.Replace(
                fullPath, @"^\[[^\]]+\]/", string.Empty);

            // Take only the last segment of the path
            var lastSlash = stripped.LastIndexOf('/');
            // For example "[Gmail]/Sent Mail" loses its bracketed prefix above and has no slash
            // left, and "Archive/Projects" becomes "Projects". "[Gmail]" alone has no trailing
            // slash, so it is not stripped.
            if (lastSlash >= 0)
                stripped = stripped.Substring(lastSlash + 1);

            // Normalise INBOX
            if (stripped.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                return "Inbox";

            return stripped;
        }


        // ── Start ─────────────────────────────────────────────────────────────

        private async void BtnStartBackup_Click(object sender, RoutedEventArgs e)
        {
            // A multi-account run needs more than one entry; a one-entry list runs as a single
            // account.
            var isMulti = _allParams != null && _allParams.Count > 1;

            if (_params == null && !isMulti)
            {
                MessageBox.Show("No backup configuration found.\nPlease go back and fill in account details.",
                    "No Configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A repeated click while a run is active is ignored. Start is also disabled just
            // below.
            if (_isRunning) return;

            _isRunning = true;
            _isPaused = false;
            _freeLimitDialogShown = false;
            _pendingFreeLimitDialog = false;
            // Only sequential queues hold the free-limit dialog back until the queue summary.
            _deferFreeLimitDialogForSequentialQueue = isMulti && _backupMode == MultiBackupMode.Sequential;
            // Makes sure the gate starts open, even if it was left held.
            if (_pauseGate.CurrentCount == 0)
                _pauseGate.Release();
            _cts = new CancellationTokenSource();

            BtnBack.IsEnabled = false;
            BtnFinish.IsEnabled = false;
            BtnStartBackup.IsEnabled = false;
            BtnStop.IsEnabled = true;
            // Pause only works for single-account runs. The multi-account path reports through
            // plain Progress objects that never wait on _pauseGate.
            BtnPauseResume.IsEnabled = !isMulti;
            if (CbBackupMode != null)
                CbBackupMode.IsEnabled = false;
            BtnPauseResume.Content = "⏸ Pause";
            // Takes the text off any success colour set by a previous run.
            TbStatusMessage.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            TbStatusMessage.Text = isMulti
                ? $"Starting {_allParams.Count} account backup ({_backupMode})..."
                : "Connecting to server...";

            // The awaits below don't use ConfigureAwait(false), so the catch and finally blocks
            // run back on the UI thread and can touch controls directly.
            try
            {
                // In a sequential queue, a cancel seen at the top of the account loop throws here.
                // The queue summary then doesn't run, and the catch below shows the cancelled
                // message.
                if (isMulti)
                    await RunMultipleBackupsAsync(_cts.Token);
                else
                    await RunBackupAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                TbStatusMessage.Text = "Backup cancelled by user.";
                TbCurrentFolder.Text = "Stopped.";
            }
            catch (Exception ex)
            {
                TbStatusMessage.Text = "Error: " + ex.Message;
                MessageBox.Show(ex.Message, "Backup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Puts the page back into the idle state whatever the outcome, and opens the gate
                // so the next run starts unpaused.
                _isRunning = false;
                _isPaused = false;
                if (_pauseGate.CurrentCount == 0)
                    _pauseGate.Release();
                BtnStartBackup.IsEnabled = true;
                BtnBack.IsEnabled = true;
                BtnFinish.IsEnabled = true;
                BtnStop.IsEnabled = false;
                BtnPauseResume.IsEnabled = false;
                if (CbBackupMode != null)
                    CbBackupMode.IsEnabled = true;
                BtnPauseResume.Content = "⏸ Pause";
                _cts?.Dispose();
                _cts = null;
            }
        }

        // ── Stop ──────────────────────────────────────────────────────────────

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Opens the gate first. A paused progress report can then stop waiting, and the gate
            // does not stay held after the run.
            if (_pauseGate.CurrentCount == 0)
                _pauseGate.Release();
            // _cts is null when no run is active, so the call is skipped.
            _cts?.Cancel();
            BtnStop.IsEnabled = false;
            BtnPauseResume.IsEnabled = false;
            TbStatusMessage.Text = "Stopping...";
        }

        // ── Back ──────────────────────────────────────────────────────────────

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Navigation is blocked while a run is active.
            if (_isRunning) return;
            if (Window.GetWindow(this) is MainWindow mw)
                mw.NavigateViaTag("BackupOptions");
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning) return;
            if (Window.GetWindow(this) is MainWindow mw)
                mw.NavigateViaTag("Home");
        }

        private void BtnPauseResume_Click(object sender, RoutedEventArgs e)
        {
            if (!_isRunning) return;

            // Resuming gives the slot back, which unblocks the waiting
            // PauseGatedProgress.OnReport.
            if (_isPaused)
            {
                _isPaused = false;
                _pauseGate.Release();
                BtnPauseResume.Content = "⏸ Pause";
                TbStatusMessage.Text = "Resuming...";
            }
            else
            {
                _isPaused = true;
                // Wait(0) takes the slot without blocking the UI thread. The backup's next progress
                // report then waits on its own thread until Resume or Stop releases it.
                _pauseGate.Wait(0);
                BtnPauseResume.Content = "▶ Resume";
                TbStatusMessage.Text = "Paused. Click Resume to continue.";
            }
        }

        // ── Backup logic ───────────────────────────────────────────────────────

        private async Task RunBackupAsync(CancellationToken token)
        {
            // One settings snapshot feeds both the backup options and the storage service.
            var appSettings = AppSettingsService.Instance.Current;

            // Unknown formats fall back to Pst through ParseFormat. Duplicates are skipped if
            // either the account or the app setting asks for it, and IncrementalSync is always on.
            var options = new BackupOptions
            {
                AccountId = _params.Email,
                Email = _params.Email,
                ImapHost = _params.ImapHost,
                Port = _params.Port,
                UseSsl = _params.UseSsl,
                SaveFormat = ParseFormat(_params.SaveFormat),
                DestinationPath = _params.DestinationPath,
                SplitPst = _params.SplitPst,
                SplitSizeGb = _params.SplitSizeGb,
                UseDateRange = _params.UseDateRange,
                DateFrom = _params.DateFrom,
                DateTo = _params.DateTo,
                SkipDuplicates = _params.SkipDuplicates || appSettings.SkipDuplicates,
                IncrementalSync = true,
                VerifyIntegrity = appSettings.VerifyIntegrity,
                SelectedFolders = _params.SelectedFolderNames ?? new List<string>()
            };

            // Each update waits for the pause gate on the backup's own thread and then releases
            // it at once, so a pause holds the download itself. The token lets a paused wait end
            // when Stop is clicked.
            var progress = new PauseGatedProgress(update => OnProgressUpdate(update), _pauseGate, token);

            // Everything above ran synchronously on the UI thread, so PauseGatedProgress captured
            // the WPF context and posts OnProgressUpdate there. After this ConfigureAwait(false)
            // the method may continue on a pool thread, so all later UI work goes through the
            // Dispatcher.
            await LicenseService.Shared.LoadLocalLicenseAsync().ConfigureAwait(false);
            // The activation state is passed to CommercialModePolicy before the backup service is
            // built.
            CommercialModePolicy.Configure(LicenseService.Shared.IsActivated);

            // The same database and storage objects serve the download, the account record and the
            // export that follows.
            using (var db = new DatabaseService())
            {
                // Storage is rooted at the destination and uses the compression and encryption
                // settings from the app settings.
                var storage = new StorageService(
                    _params.DestinationPath,
                    appSettings.UseCompression,
                    appSettings.UseEncryption,
                    appSettings.EncryptionKeyStoragePath);

                var service = BackupServiceFactory.Create(db, storage);
                var result = await service.RunAsync(
                    options, _params.Password, progress, token).ConfigureAwait(false);

                var fmt = options.SaveFormat;
                // Captured right after the download, so this flag means a Stop during the
                // download, not during the export that comes later.
                var wasCancelled = token.IsCancellationRequested;

                // On success the account is saved first. PersistAccountAsync discards its own
                // errors, so the export runs even if saving fails.
                if (result.IsSuccess)
                {
                    // Save account record to DB
                    await PersistAccountAsync(db, result.Value, _params).ConfigureAwait(false);

                    // Export
                    var exportResult = await RunMailboxExportAsync(
                        storage, db, options.AccountId, fmt, token).ConfigureAwait(false);

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        TbStatusMessage.Text = exportResult.IsSuccess
                            ? $"Backup and {fmt} export completed successfully."
                            : $"Backup succeeded but {fmt} export failed: {exportResult.ErrorMessage}";
                        // The bar reaches 100% and the success colour only after the export
                        // succeeds; a failed export leaves the bar where export progress left it.
                        if (exportResult.IsSuccess)
                            SetCompletionProgress();
                    });
                }
                else
                {
                    // A Stop gives "Backup stopped.". A failure uses the service's message, or
                    // "Backup failed." when that message is blank.
                    var stopLabel = wasCancelled
                        ? "Backup stopped."
                        : (string.IsNullOrWhiteSpace(result.ErrorMessage)
                            ? "Backup failed."
                            : result.ErrorMessage);

                    // The pass stopped, but anything already downloaded is still on disk and
                    // is exported so the user's partial backup is not lost.
                    var emlRoot = storage.GetEmailsRoot(options.AccountId);
                    // Any file matching *.eml* in any subfolder under the account's emails root
                    // counts as downloaded mail.
                    bool anyEmails = Directory.Exists(emlRoot)
                        && Directory.GetFiles(emlRoot, "*.eml*", SearchOption.AllDirectories).Length > 0;

                    if (anyEmails)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                            TbStatusMessage.Text = $"{stopLabel} Exporting downloaded emails to {fmt}…");

                        // After a Stop the outer token is already cancelled, so the partial export
                        // gets a token of its own; after a failure a Stop still cancels it.
                        using (var exportCts = wasCancelled ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            var exportResult = await RunMailboxExportAsync(
                                storage, db, options.AccountId, fmt, exportCts.Token).ConfigureAwait(false);

                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                // This checks the export's token, not exportResult, so a user stop
                                // during the export is reported as cancelled rather than as an
                                // export failure.
                                if (exportCts.IsCancellationRequested)
                                {
                                    TbStatusMessage.Text = stopLabel + " Export cancelled.";
                                    return;
                                }

                                TbStatusMessage.Text = exportResult.IsSuccess
                                    ? $"{stopLabel} {fmt} files saved to destination."
                                    : stopLabel + " Export also failed: " + exportResult.ErrorMessage;
                            });
                        }
                    }
                    else
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                            TbStatusMessage.Text = stopLabel
                                + " No emails were downloaded — no output files created.");
                    }
                }
            }
        }

        /// <summary>
        /// Runs the queue in the chosen mode, then writes the summary from the final status of each
        /// row. The license is loaded once for the whole queue.
        /// </summary>
        private async Task RunMultipleBackupsAsync(CancellationToken token)
        {
            var appSettings = AppSettingsService.Instance.Current;
            // The count is taken once; the list is not changed while the queue runs.
            int total = _allParams.Count;

            await LicenseService.Shared.LoadLocalLicenseAsync().ConfigureAwait(false);
            CommercialModePolicy.Configure(LicenseService.Shared.IsActivated);

            // Parallel mode starts one task per account at once, and the semaphore lets two of
            // them run at a time.
            if (_backupMode != MultiBackupMode.Sequential)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    TbActiveAccount.Text = $"{total} accounts running";
                    TbStatusMessage.Text = $"Starting up to {MaxParallelAccountBackups} accounts at a time…";
                });

                // The semaphore is disposed only after WhenAll, when every account task has
                // returned.
                using (var accountGate = new SemaphoreSlim(MaxParallelAccountBackups))
                {
                    await Task.WhenAll(_allParams
                        .Select((p, i) => RunParallelAccountAsync(i, p, appSettings, token, accountGate))
                        .ToArray()).ConfigureAwait(false);
                }
            }
            else
            {
                // Sequential mode runs one account at a time, in list order.
                for (int i = 0; i < total; i++)
                {
                    token.ThrowIfCancellationRequested();
                    int capturedI = i;
                    // Invoke blocks until the UI has switched _params and the epoch to this
                    // account, so no update from the new account can arrive before the switch.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        TbActiveAccount.Text = $"Account {capturedI + 1} of {total}";
                        TbStatusMessage.Text = $"Account {capturedI + 1}/{total}: Connecting to {_allParams[capturedI].Email}…";
                        _params = _allParams[capturedI];
                        BeginSequentialAccountProgress(capturedI, total);
                    });
                    await RunSingleAccountInMultiModeAsync(i, _allParams[i], appSettings, token, total).ConfigureAwait(false);
                }
            }

            // All accounts done — evaluate final outcome
            Application.Current.Dispatcher.Invoke(() =>
            {
                int done      = _accountItems.Count(a => a.Status == "Done");
                int fail      = _accountItems.Count(a => a.Status == "Failed" || a.Status == "ExportFailed");
                int cancel    = _accountItems.Count(a => a.Status == "Cancelled");
                int skipped   = _accountItems.Count(a => a.Status == "Skipped");
                ApplyMultiAccountQueueFinished(done, fail, cancel, skipped, total);

                // Shows a free-limit dialog that was held back during a sequential queue, after
                // the summary is drawn.
                if (_pendingFreeLimitDialog)
                    TryShowFreeLimitDialog();
            });
        }

        private async Task RunParallelAccountAsync(
            int index,
            BackupParams p,
            AppSettings appSettings,
            CancellationToken token,
            SemaphoreSlim accountGate)
        {
            // WaitAsync takes the token, so accounts still waiting for a slot stop at once on
            // cancel and are marked "Cancelled" here, and the queue summary is still drawn.
            try
            {
                await accountGate.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await SetAccountStatusAsync(index, "Cancelled", "#FF9E9E9E", 0, "Cancelled");
                return;
            }
            // The slot is released in finally, so the next waiting account starts even if this one
            // throws.
            try
            {
                await RunSingleAccountInMultiModeAsync(index, p, appSettings, token, _allParams.Count).ConfigureAwait(false);
            }
            finally
            {
                accountGate.Release();
            }
        }

        /// <summary>
        /// Backs up and exports one account in multi-account mode. It writes the account's row, and
        /// in sequential mode the shared dashboard, and turns every outcome, including exceptions,
        /// into a row status.
        /// </summary>
        private async Task RunSingleAccountInMultiModeAsync(
            int index,
            BackupParams p,
            AppSettings appSettings,
            CancellationToken token,
            int totalAccounts)
        {
            await SetAccountStatusAsync(index, "Running", "#FF1E88E5", 0, "Connecting…");
            // The epoch is captured when the account starts. Updates that arrive after the
            // dashboard has moved to another account, or after the queue finished, are dropped by
            // ShouldApplySequentialDashboardUpdate.
            var progressEpoch = Volatile.Read(ref _progressEpoch);
            try
            {
                var options = new BackupOptions
                {
                    AccountId = p.Email,
                    Email = p.Email,
                    ImapHost = p.ImapHost,
                    Port = p.Port,
                    UseSsl = p.UseSsl,
                    SaveFormat = ParseFormat(p.SaveFormat),
                    DestinationPath = p.DestinationPath,
                    SplitPst = p.SplitPst,
                    SplitSizeGb = p.SplitSizeGb,
                    UseDateRange = p.UseDateRange,
                    DateFrom = p.DateFrom,
                    DateTo = p.DateTo,
                    SkipDuplicates = p.SkipDuplicates || appSettings.SkipDuplicates,
                    IncrementalSync = true,
                    VerifyIntegrity = appSettings.VerifyIntegrity,
                    SelectedFolders = p.SelectedFolderNames ?? new List<string>()
                };

                // This Progress may be created off the UI thread, so its handler sends every
                // update to the UI thread itself through the Dispatcher.
                var progress = new Progress<BackupProgressInfo>(update =>
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The check is made on the UI thread. In parallel mode the epoch doesn't
                        // change until the queue ends, so every account's updates pass.
                        if (!ShouldApplySequentialDashboardUpdate(index, progressEpoch))
                            return;

                        // The row shows the raw backup percent (0–100), while the shared bar uses
                        // the percent capped at 90.
                        SetAccountStatusSync(index, "Running", "#FF1E88E5", update.PercentComplete,
                            update.StatusMessage ?? "Running…");

                        if (update.FreeLimitReached)
                            NotifyFreeLimitReached();

                        if (_backupMode == MultiBackupMode.Sequential)
                        {
                            // Example: account 2 of 4 (index 1) at 50% maps to 45, and (100 + 45)
                            // / 4 = 36.25 rounds to 36% overall.
                            var backupPercent = MapBackupPercentToDisplay(update.PercentComplete);
                            OnProgressUpdate(update,
                                CalculateMultiAccountPercent(index, totalAccounts, backupPercent),
                                null, index, progressEpoch);
                            return;
                        }

                        // In parallel mode each account fills its own slot and the bar shows the
                        // truncated average. For example, 90, 45 and 0 average to 45%.
                        if (_accountPercentages != null && index < _accountPercentages.Length)
                        {
                            _accountPercentages[index] = MapBackupPercentToDisplay(update.PercentComplete);
                            var overall = (int)_accountPercentages.Average();
                            SetProgressBar(overall);
                            TbPercent.Text = $"{overall}%";
                        }
                    });
                });

                using (var db = new DatabaseService())
                {
                    var storage = new StorageService(
                        p.DestinationPath,
                        appSettings.UseCompression,
                        appSettings.UseEncryption,
                        appSettings.EncryptionKeyStoragePath);

                    var service = BackupServiceFactory.Create(db, storage);
                    var result = await service.RunAsync(options, p.Password, progress, token).ConfigureAwait(false);

                    if (result.IsSuccess)
                    {
                        await PersistAccountAsync(db, result.Value, p).ConfigureAwait(false);

                        // Export is skipped only when the service reports no processed emails and
                        // no .eml files are on disk. Files from earlier runs still get exported.
                        var backupJob = result.Value;
                        var downloadedCount = backupJob?.EmailsProcessed ?? 0;
                        var emailsDownloadRoot = storage.GetEmailsRoot(options.AccountId);
                        var hasDownloadedFiles = Directory.Exists(emailsDownloadRoot)
                            && Directory.GetFiles(emailsDownloadRoot, "*.eml*", SearchOption.AllDirectories).Length > 0;
                        var skipExport = downloadedCount == 0 && !hasDownloadedFiles;

                        if (skipExport)
                        {
                            // No export needed — mark skipped without running the format conversion
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // A parallel run fills this account's slot of the average instead
                                // of drawing the sequential queue percent over the shared bar.
                                if (_backupMode == MultiBackupMode.Sequential)
                                    MarkSequentialAccountSkipped(index, totalAccounts,
                                        "No new emails downloaded — export skipped.");
                                else if (_accountPercentages != null && index < _accountPercentages.Length)
                                {
                                    _accountPercentages[index] = 100;
                                    var overall = (int)_accountPercentages.Average();
                                    SetProgressBar(overall);
                                    TbPercent.Text = $"{overall}%";
                                }
                                // The row is marked last, after the dashboard, in both modes.
                                SetAccountStatusSync(index, "Skipped", "#FF9E9E9E", 100,
                                    "No new emails downloaded — export skipped.");
                            });
                            return;
                        }

                        // The row jumps to 95% while the export starts; export progress then
                        // overwrites it.
                        await SetAccountStatusAsync(index, "Exporting", "#FFF57C00", 95,
                            $"Exporting as {options.SaveFormat}…");

                        var engine = new ExportEngine(storage, db);
                        // Options come from this account's p rather than BuildExportOptions'
                        // default of _params, which in parallel mode still points at the first
                        // account.
                        var exportOpts = new ExportOptions
                        {
                            LayoutMode = p.ExportLayoutMode,
                            AccountEmail = p.Email,
                            FolderDisplayNames = p.FolderDisplayNames ?? new Dictionary<string, string>(),
                            SelectedFolderPaths = p.SelectedFolderNames ?? new List<string>()
                        };

                        // Linked to the queue token, so a Stop also cancels the export.
                        using (var exportCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            var exportResult = await engine.ExportAsync(
                                options.AccountId, options.SaveFormat, p.DestinationPath, exportOpts,
                                CreateExportProgressReporter(index, totalAccounts),
                                exportCts.Token).ConfigureAwait(false);

                            // Checks the queue token, so a Stop during the export is reported as
                            // Cancelled even if the engine returned a result.
                            if (token.IsCancellationRequested)
                            {
                                await SetAccountStatusAsync(index, "Cancelled", "#FF856404", 100, "Export cancelled.");
                                return;
                            }

                            if (exportResult.IsSuccess)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!ShouldApplySequentialDashboardUpdate(index, progressEpoch))
                                        return;

                                    if (_backupMode == MultiBackupMode.Sequential)
                                    {
                                        // Example: index 1 of 4 finished gives (100 + 100) / 4 =
                                        // 50%.
                                        var percent = CalculateMultiAccountPercent(index, totalAccounts, 100);
                                        TbPercent.Text = $"{percent}%";
                                        SetProgressBar(percent);
                                        TbSpeed.Text = "Done";
                                        TbEta.Text = "—";
                                        TbCurrentFolder.Text = "Backup and export completed for this account.";
                                        return;
                                    }

                                    if (_accountPercentages != null && index < _accountPercentages.Length)
                                    {
                                        _accountPercentages[index] = 100;
                                        var overall = (int)_accountPercentages.Average();
                                        SetProgressBar(overall);
                                        TbPercent.Text = $"{overall}%";
                                    }
                                });
                                await SetAccountStatusAsync(index, "Done", "#FF43A047", 100, "Done ✓");
                            }
                            else
                                await SetAccountStatusAsync(index, "ExportFailed", "#FFF57C00", 100,
                                    "Export failed: " + exportResult.ErrorMessage);
                        }
                    }
                    else
                    {
                        // A failed result after a Stop is reported as Cancelled rather than
                        // Failed.
                        var cancelled = token.IsCancellationRequested;
                        await SetAccountStatusAsync(index,
                            cancelled ? "Cancelled" : "Failed",
                            cancelled ? "#FF9E9E9E" : "#FFE53935",
                            0,
                            cancelled ? "Cancelled" : (result.ErrorMessage ?? "Failed"));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel thrown anywhere in the account marks only this row; the queue goes on
                // to the next account.
                await SetAccountStatusAsync(index, "Cancelled", "#FF9E9E9E", 0, "Cancelled");
            }
            catch (Exception ex)
            {
                await SetAccountStatusAsync(index, "Failed", "#FFE53935", 0,
                    ex.Message.Length > 60 ? ex.Message.Substring(0, 57) + "…" : ex.Message);
            }
        }

        private Task SetAccountStatusAsync(
            int index,
            string status,
            string colorHex,
            int percent,
            string message)
        {
            // .Task turns the DispatcherOperation into something the caller can await.
            return Application.Current.Dispatcher.InvokeAsync(() =>
                SetAccountStatusSync(index, status, colorHex, percent, message)).Task;
        }

        /// <summary>
        /// Synchronous variant of SetAccountStatusAsync — safe to call from background
        /// threads via Application.Current.Dispatcher.Invoke().
        /// </summary>
        private void SetAccountStatusSync(
            int index,
            string status,
            string colorHex,
            int percent,
            string message)
        {
            // Indexes outside the row list are ignored, which includes the -1 used for
            // single-account runs.
            if (index < 0 || index >= _accountItems.Count) return;
            _accountItems[index] = new AccountProgressItem
            {
                Email = _accountItems[index].Email,
                Status = status,
                StatusColorHex = colorHex,
                PercentComplete = percent,
                StatusMessage = message
            };
        }

        /// <summary>
        /// Runs on the UI thread when a sequential account starts. It makes the account the
        /// dashboard owner, moves the epoch so updates from the previous account are dropped, and
        /// redraws the header and folders from _params.
        /// </summary>
        private void BeginSequentialAccountProgress(int accountIndex, int totalAccounts)
        {
            _sequentialDashboardAccountIndex = accountIndex;
            Interlocked.Increment(ref _progressEpoch);
            PopulateAccountSummary();
            ResetCurrentAccountProgress(accountIndex, totalAccounts);
        }

        private void ResetCurrentAccountProgress(int accountIndex, int totalAccounts)
        {
            // Example: account 3 of 4 (index 2) starts at (200 + 0) / 4 = 50%.
            var percent = CalculateMultiAccountPercent(accountIndex, totalAccounts, 0);
            TbPercent.Text = $"{percent}%";
            SetProgressBar(percent);
            ApplyDashboardMetrics(0, 0, 0, 0, "Waiting to start…", false);
            // Clears the stopwatch so the export ETA in a sequential queue shows "—" instead of
            // using the time of an earlier export.
            _exportPhaseSw = null;
        }

        private void MarkSequentialAccountSkipped(
            int accountIndex,
            int totalAccounts,
            string message)
        {
            // Takes ownership of the dashboard so the skipped account's 100% share is what the bar
            // shows.
            _sequentialDashboardAccountIndex = accountIndex;
            var percent = CalculateMultiAccountPercent(accountIndex, totalAccounts, 100);
            TbPercent.Text = $"{percent}%";
            SetProgressBar(percent);
            ApplyDashboardMetrics(0, 0, 0, 0, "Skipped for this account.", true);
            TbSpeed.Text = "—";
            TbStatusMessage.Text = message;
        }

        private void ApplyMultiAccountQueueFinished(int doneCount, int failCount, int cancelCount, int skippedCount, int total)
        {
            // No account owns the dashboard any more, and the epoch moves on, so any update still
            // queued for the Dispatcher is dropped instead of overwriting the summary.
            _sequentialDashboardAccountIndex = -1;
            Interlocked.Increment(ref _progressEpoch);

            SetProgressBar(100);
            TbPercent.Text = "100%";
            TbCurrentFolder.Text = skippedCount > 0
                ? "Queue finished (some accounts were skipped)."
                : "All accounts finished.";
            TbEmailsDone.Text = "—";
            TbTotalEmails.Text = "—";
            TbSpeed.Text = "Done";
            TbEta.Text = "—";
            TbActiveAccount.Text = skippedCount > 0
                ? $"{doneCount} done  ·  {failCount} failed  ·  {cancelCount} cancelled  ·  {skippedCount} skipped"
                : $"{doneCount} done  ·  {failCount} failed  ·  {cancelCount} cancelled";
            TbStatusMessage.Text = skippedCount > 0
                ? $"Multi-account backup finished: {doneCount}/{total} succeeded, {skippedCount} skipped."
                : $"Multi-account backup complete: {doneCount}/{total} succeeded.";

            // The success colour is used only when every account finished as Done.
            if (doneCount == total && failCount == 0 && cancelCount == 0 && skippedCount == 0)
            {
                TbStatusMessage.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            }
        }

        /// <summary>
        /// Returns false for updates captured before the epoch last changed. It returns true for
        /// single-account runs and parallel queues, and in a sequential queue only for the account
        /// that owns the dashboard.
        /// </summary>
        private bool ShouldApplySequentialDashboardUpdate(int accountIndex, int progressEpoch)
        {
            if (progressEpoch != Volatile.Read(ref _progressEpoch))
                return false;

            if (!IsMultiAccountBackup || _backupMode != MultiBackupMode.Sequential)
                return true;

            return accountIndex == _sequentialDashboardAccountIndex;
        }

        private void ApplyDashboardMetrics(
            int emailsDone,
            int totalEmails,
            double speedMbps,
            int etaSeconds,
            string currentFolderLine,
            bool backupComplete)
        {
            // "N0" adds digit grouping in the user's culture, for example 12,345.
            TbEmailsDone.Text = emailsDone.ToString("N0", CultureInfo.CurrentCulture);
            TbTotalEmails.Text = totalEmails.ToString("N0", CultureInfo.CurrentCulture);
            TbCurrentFolder.Text = string.IsNullOrWhiteSpace(currentFolderLine)
                ? "—"
                : currentFolderLine;
            TbSpeed.Text = backupComplete
                ? "Done"
                : $"{speedMbps:0.0} MB/s";
            // Once the backup is complete, or no ETA is known, the ETA shows a dash.
            TbEta.Text = backupComplete || etaSeconds <= 0
                ? "—"
                : FormatEta(etaSeconds);
        }

        /// <summary>
        /// Gives each account an equal share of the bar, with earlier accounts counted as full.
        /// Example: index 0 of 3 at 50% gives 50 / 3 = 16.7, which rounds to 17. Index 3 of 4 at
        /// 100% gives 100. With no accounts it just clamps the percent.
        /// </summary>
        private static int CalculateMultiAccountPercent(int accountIndex, int totalAccounts, int accountPercent)
        {
            if (totalAccounts <= 0)
                return Math.Max(0, Math.Min(100, accountPercent));

            // An index out of range is pulled into 0..total-1 before the share is computed.
            accountIndex = Math.Max(0, Math.Min(totalAccounts - 1, accountIndex));
            accountPercent = Math.Max(0, Math.Min(100, accountPercent));
            return Math.Max(0, Math.Min(100, (int)Math.Round(((accountIndex * 100.0) + accountPercent) / totalAccounts)));
        }

        private ExportOptions BuildExportOptions(BackupParams p = null)
        {
            // With no argument the options describe _params, the single-account configuration.
            var src = p ?? _params;
            return new ExportOptions
            {
                LayoutMode = src.ExportLayoutMode,
                AccountEmail = src.Email,
                FolderDisplayNames = src.FolderDisplayNames ?? new Dictionary<string, string>(),
                SelectedFolderPaths = src.SelectedFolderNames ?? new List<string>()
            };
        }

        /// <summary>
        /// Runs the chosen export via ExportEngine.
        /// </summary>
        private async Task<Result> RunMailboxExportAsync(
            StorageService storage,
            DatabaseService db,
            string accountId,
            ExportFormat format,
            CancellationToken token)
        {
            // The export phase starts on the UI thread: the bar goes to 90% and the ETA stopwatch
            // starts before the engine runs.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                TbStatusMessage.Text = $"Organizing and exporting emails as {format}…";
                _exportPhaseSw = Stopwatch.StartNew();
                SetExportPhaseProgress(0);
            });

            var engine = new ExportEngine(storage, db);
            // Writes to _params' destination, and the reporter is created without an account
            // index, so its updates go to the single-account dashboard.
            return await engine.ExportAsync(
                accountId, format, _params.DestinationPath, BuildExportOptions(),
                CreateExportProgressReporter(), token).ConfigureAwait(false);
        }

        private IProgress<ExportProgressInfo> CreateExportProgressReporter(
            int multiAccountIndex = -1,
            int multiAccountTotal = 0)
        {
            // The epoch is captured when the reporter is created, so export updates that arrive
            // after the dashboard owner changed are dropped.
            var exportEpoch = Volatile.Read(ref _progressEpoch);
            return new Progress<ExportProgressInfo>(ep =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                    ApplyExportProgressUpdate(ep, multiAccountIndex, multiAccountTotal, exportEpoch));
            });
        }

        private void ApplyExportProgressUpdate(
            ExportProgressInfo ep,
            int multiAccountIndex = -1,
            int multiAccountTotal = 0,
            int progressEpoch = -1)
        {
            // Updates with an epoch go through the same ownership check; the default -1 skips it.
            if (progressEpoch >= 0 && !ShouldApplySequentialDashboardUpdate(multiAccountIndex, progressEpoch))
                return;

            // Export maps to 90–100%.
            int exportPercent = ExportProgressBasePercent
                                + (int)Math.Round(ep.PercentComplete * (100 - ExportProgressBasePercent) / 100.0);
            exportPercent = Math.Max(ExportProgressBasePercent, Math.Min(99, exportPercent));

            var displayExportPercent = exportPercent;
            // Multi-account placement applies only with a real index and more than one account.
            if (multiAccountIndex >= 0 && multiAccountTotal > 1)
            {
                if (_backupMode == MultiBackupMode.Sequential)
                    displayExportPercent = CalculateMultiAccountPercent(multiAccountIndex, multiAccountTotal, exportPercent);
                else if (_accountPercentages != null && multiAccountIndex < _accountPercentages.Length)
                {
                    _accountPercentages[multiAccountIndex] = exportPercent;
                    displayExportPercent = (int)_accountPercentages.Average();
                }
            }

            TbPercent.Text = $"{displayExportPercent}%";
            SetProgressBar(displayExportPercent);
            TbSpeed.Text = "Exporting…";
            // An ETA is shown only while files remain. EstimateExportEtaSeconds returns 0 early
            // on, and FormatEta shows 0 as a dash.
            TbEta.Text = ep.TotalFiles > 0 && ep.FilesDone < ep.TotalFiles
                ? FormatEta(EstimateExportEtaSeconds(ep))
                : "—";

            // Multi-account rows show the 90–99 export percent and the engine's message.
            if (multiAccountIndex >= 0 && multiAccountIndex < _accountItems.Count)
            {
                SetAccountStatusSync(multiAccountIndex, "Exporting", "#FFF57C00", exportPercent,
                    string.IsNullOrWhiteSpace(ep.StatusMessage) ? "Exporting…" : ep.StatusMessage);
            }

            if (!string.IsNullOrWhiteSpace(ep.StatusMessage))
                TbStatusMessage.Text = ep.StatusMessage;
        }

        /// <summary>
        /// Extrapolates the files per second so far to the files left. Example: 200 of 1000 files
        /// after 20 s is 10 files/s, so 800 / 10 = 80 s, shown as "1m 20s". Nothing is estimated
        /// before the first file or in the first two seconds.
        /// </summary>
        private int EstimateExportEtaSeconds(ExportProgressInfo ep)
        {
            if (ep.FilesDone <= 0 || ep.TotalFiles <= ep.FilesDone)
                return 0;

            var elapsed = _exportPhaseSw?.Elapsed.TotalSeconds ?? 0;
            if (elapsed < 2)
                return 0;

            var rate = ep.FilesDone / elapsed;
            if (rate < 0.01)
                return 0;

            return (int)Math.Ceiling((ep.TotalFiles - ep.FilesDone) / rate);
        }

        /// <summary>
        /// Scales backup progress into the 0–90 band. Example: 50% becomes 45%, and 100% or more
        /// becomes exactly 90%.
        /// </summary>
        private static int MapBackupPercentToDisplay(int backupPercent)
        {
            if (backupPercent >= 100)
                return ExportProgressBasePercent;
            return Math.Min(ExportProgressBasePercent,
                (int)Math.Round(backupPercent * ExportProgressBasePercent / 100.0));
        }

        private void SetExportPhaseProgress(int exportPercent)
        {
            // With 0 this gives 90%, the start of the export band.
            int pct = ExportProgressBasePercent
                      + (int)Math.Round(exportPercent * (100 - ExportProgressBasePercent) / 100.0);
            pct = Math.Max(ExportProgressBasePercent, Math.Min(99, pct));
            TbPercent.Text = $"{pct}%";
            SetProgressBar(pct);
            TbEta.Text = "—";
            TbSpeed.Text = "Exporting…";
        }

        /// <summary>
        /// Sets the bar to 100% and the status text to the success colour, for a finished
        /// single-account backup and export.
        /// </summary>
        private void SetCompletionProgress()
        {
            TbPercent.Text = "100%";
            SetProgressBar(100);
            TbEta.Text = "—";
            TbSpeed.Text = "Done";
            TbStatusMessage.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private async Task PersistAccountAsync(DatabaseService db, BackupJob job, BackupParams p)
        {
            if (p == null) return;
            try
            {
                var accountId = p.Email.Trim();
                var existing = await db.GetAccountByIdAsync(accountId).ConfigureAwait(false);

                // A new record gets its provider from the host name. An existing record keeps its
                // creation time and connection fields; only the fields below are updated.
                if (existing == null)
                {
                    existing = new EmailAccount
                    {
                        Id = accountId,
                        Email = p.Email,
                        ProviderId = ProviderConfig.DetectProviderIdFromHost(p.ImapHost),
                        ImapHost = p.ImapHost,
                        Port = p.Port,
                        UseSsl = p.UseSsl,
                        StoragePath = p.DestinationPath,
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    };
                }

                existing.LastBackupAt = DateTime.UtcNow;
                // Overwritten with this run's processed count, not added to the previous total.
                existing.TotalBacked = job?.EmailsProcessed ?? 0;
                existing.StoragePath = p.DestinationPath;

                await db.SaveAccountAsync(existing).ConfigureAwait(false);

                // Runs only after the database save succeeds; if the save throws, the password is
                // not stored.
                CredentialStore.SavePassword(accountId, p.Password);
            }
            catch { }
        }

        /// <summary>
        /// Draws one backup update on the UI thread. Single-account runs pass only the update.
        /// Sequential queues pass an overall percent, an account index and an epoch so that stale
        /// updates are dropped.
        /// </summary>
        private void OnProgressUpdate(
            BackupProgressInfo update,
            int? displayPercentOverride = null,
            int? freeTierEmailsDoneBaseline = null,
            int accountIndex = -1,
            int progressEpoch = -1)
        {
            if (progressEpoch >= 0 && !ShouldApplySequentialDashboardUpdate(accountIndex, progressEpoch))
                return;

            // Without an override the backup percent is mapped into the 0–90 band.
            var displayPercent = displayPercentOverride ?? MapBackupPercentToDisplay(update.PercentComplete);
            TbPercent.Text = $"{displayPercent}%";
            SetProgressBar(displayPercent);

            var emailsDoneForDisplay = update.EmailsDone;
            // Every caller passes null or nothing, so the email count is shown as reported.
            if (freeTierEmailsDoneBaseline is int baseline)
                emailsDoneForDisplay = Math.Max(0, update.EmailsDone - baseline);

            // At 100% the speed shows "Done" and the ETA a dash.
            bool backupComplete = update.PercentComplete >= 100;
            var currentFolderLine = !string.IsNullOrEmpty(update.CurrentFolder)
                ? "Current folder: " + update.CurrentFolder
                : string.IsNullOrWhiteSpace(update.StatusMessage)
                    ? "—"
                    : update.StatusMessage;

            ApplyDashboardMetrics(
                emailsDoneForDisplay,
                update.TotalEmails,
                update.SpeedMbps,
                update.EtaSeconds,
                currentFolderLine,
                backupComplete);

            // The status line follows every update, so a null message clears it.
            TbStatusMessage.Text = update.StatusMessage;

            if (update.FreeLimitReached)
                NotifyFreeLimitReached();

            // Updates outside the folder rows are ignored. Each row's bar is up to 300 px wide:
            // 250 of 1000 gives 75 px, and a folder total of 0 shows "Empty" with no bar.
            if (update.FolderIndex >= 0 && update.FolderIndex < _folderItems.Count)
            {
                double ratio = update.FolderTotal > 0
                    ? (double)update.FolderDone / update.FolderTotal
                    : 0;
                _folderItems[update.FolderIndex] = new FolderProgressItem
                {
                    FolderName = _folderItems[update.FolderIndex].FolderName,
                    ProgressText = update.FolderTotal > 0
                        ? $"{update.FolderDone:N0}/{update.FolderTotal:N0}"
                        : "Empty",
                    BarWidth = Math.Max(0, Math.Min(300, 300 * ratio))
                };
            }
        }

        /// <summary>
        /// Posts the start at Loaded priority, so it runs after the queue is drawn. It checks the
        /// state again because a run or a mode change may happen before the posted call runs.
        /// </summary>
        private void ScheduleAutoStartBackup()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isRunning) return;
                if (_allParams == null || _allParams.Count == 0) return;
                if (_backupMode != MultiBackupMode.Sequential) return;
                BtnStartBackup_Click(BtnStartBackup, new RoutedEventArgs());
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// In a sequential queue the dialog is only marked as pending; otherwise it is shown now.
        /// </summary>
        private void NotifyFreeLimitReached()
        {
            if (_deferFreeLimitDialogForSequentialQueue)
            {
                _pendingFreeLimitDialog = true;
                return;
            }
            TryShowFreeLimitDialog();
        }

        /// <summary>
        /// Shows the dialog at most once per run, and clears the pending flag so the queue-end
        /// check doesn't show it again.
        /// </summary>
        private void TryShowFreeLimitDialog()
        {
            if (_freeLimitDialogShown) return;
            _freeLimitDialogShown = true;
            _pendingFreeLimitDialog = false;

            var owner = Window.GetWindow(this);
            var dialog = new FreeLimitReachedDialog();
            if (owner != null)
            {
                // A minimized owner is restored first so the modal dialog is visible.
                if (owner.WindowState == WindowState.Minimized)
                    owner.WindowState = WindowState.Normal;
                dialog.Owner = owner;
            }
            // ShowDialog blocks this UI call until the user closes the dialog.
            dialog.ShowDialog();
            RestoreMainWindowAfterDialog(owner);
        }

        private static void RestoreMainWindowAfterDialog(Window owner)
        {
            if (owner == null) return;
            if (owner.WindowState == WindowState.Minimized)
                owner.WindowState = WindowState.Normal;
            owner.Activate();
            owner.Focus();
        }

        /// <summary>
        /// Sets the fill width from the track's laid-out width. Before the track has a width it
        /// uses the control's width minus 80, and otherwise 0. Example: a 400 px track at 45% gives
        /// a 180 px fill.
        /// </summary>
        private void SetProgressBar(int percent)
        {
            percent = Math.Max(0, Math.Min(100, percent));
            double trackWidth = 0;
            if (ProgressTrack != null && ProgressTrack.IsLoaded && ProgressTrack.ActualWidth > 0)
                trackWidth = ProgressTrack.ActualWidth;
            else if (ActualWidth > 80)
                trackWidth = ActualWidth - 80;
            ProgressFill.Width = Math.Max(0, trackWidth * percent / 100.0);
        }

        /// <summary>
        /// Passes an update on to the UI only while the pause gate is open. BackupService reports
        /// from its own thread, so waiting here holds the download while paused, and no updates
        /// pile up to replay on resume.
        /// </summary>
        private sealed class PauseGatedProgress : Progress<BackupProgressInfo>
        {
            private readonly SemaphoreSlim _gate;
            private readonly CancellationToken _token;

            public PauseGatedProgress(Action<BackupProgressInfo> handler, SemaphoreSlim gate, CancellationToken token)
                : base(handler)
            {
                _gate = gate;
                _token = token;
            }

            /// <summary>
            /// Progress&lt;T&gt;.Report calls OnReport on the reporting thread, so the wait blocks
            /// the backup service's thread and not the UI. A cancelled token makes Wait throw even
            /// when the gate is free, so after Stop the update is dropped.
            /// </summary>
            protected override void OnReport(BackupProgressInfo value)
            {
                try
                {
                    _gate.Wait(_token);
                    // The slot goes straight back, so the gate only holds reports while the pause
                    // button holds it.
                    _gate.Release();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // The base class posts the handler to the context captured when this object was
                // created.
                base.OnReport(value);
            }
        }

        /// <summary>
        /// Parses the name case-insensitively. Null or unknown names become Pst.
        /// </summary>
        private static ExportFormat ParseFormat(string format)
        {
            if (Enum.TryParse<ExportFormat>(format, true, out var parsed))
                return parsed;
            return ExportFormat.Pst;
        }

        /// <summary>
        /// Formats seconds as the two largest units. Examples: 90000 gives "1d 1h", 3725 gives "1h
        /// 2m", 45 gives "45s", 120 gives "2m" and 125 gives "2m 5s". Zero or less gives a dash.
        /// </summary>
        private static string FormatEta(int seconds)
        {
            if (seconds <= 0) return "—";
            if (seconds >= 86400)
                return $"{seconds / 86400}d {seconds % 86400 / 3600}h";
            if (seconds >= 3600)
                return $"{seconds / 3600}h {seconds % 3600 / 60}m";
            if (seconds < 60)
                return $"{seconds}s";

            var minutes = seconds / 60;
            var remainder = seconds % 60;
            return remainder <= 0 ? $"{minutes}m" : $"{minutes}m {remainder}s";
        }
    }
}

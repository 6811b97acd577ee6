/*
 * Runs one IMAP merge from a source account to a destination account and shows its live progress,
 * outcome and elapsed time. StartMerge refuses to overlap runs, applies the licence message cap,
 * resets the display and writes a "Running" history record. It then awaits the merge service while
 * a Progress callback, tagged with the run number, feeds ApplyProgress. When the merge returns or
 * throws, the history record is updated, the timer stops and the buttons switch from cancelling to
 * navigating back or home. Cancellation goes through one shared CancellationTokenSource, reached
 * from CancelMerge or the Cancel button.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ImapBackupTool.Common.Models;
using ImapBackupTool.IMAP;
using ImapBackupTool.Storage;
using ImapBackupTool.Core.Services;

namespace ImapBackupTool.UI.Views
{
    public partial class ImapMergeProgressView : UserControl
    {
        /// <summary>
        /// Replaced at the start of each run; CancelMerge and the Cancel button both cancel
        /// whichever run is current.
        /// </summary>
        private CancellationTokenSource _cts;
        private ImapMergeOptions _options;
        private bool _isRunning;
        /// <summary>
        /// Incremented by each StartMerge. Progress reports and the completion code act only while
        /// the number they captured still equals this field.
        /// </summary>
        private int _runId;

        private readonly Stopwatch _elapsed = new Stopwatch();
        /// <summary>
        /// Ticks once a second to redraw the elapsed text from _elapsed; StartMerge starts it and
        /// stops it when the merge ends.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Used only for the best-effort job history record of each merge.
        /// </summary>
        private readonly DatabaseService _database = new DatabaseService(null);

        public bool IsMergeInProgress => _isRunning;
        public ImapMergeOptions CurrentConfiguration => _options;

        public ImapMergeProgressView()
        {
            InitializeComponent();

            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _elapsedTimer.Tick += (sender, args) => UpdateElapsedTime();
        }

        /// <summary>
        /// Returns to its caller at the first await, so the merge outcome is reported only through
        /// this view's controls and the history record.
        /// </summary>
        public async void StartMerge(ImapMergeOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // Only one merge runs at a time. A second call while running is ignored, not queued.
            // The flag is set before the licence load is awaited, so a call during that wait is
            // ignored too.
            if (_isRunning)
                return;
            _isRunning = true;

            await ImapBackupTool.Core.Services.LicenseService.Shared.LoadLocalLicenseAsync().ConfigureAwait(true);
            ImapBackupTool.Core.Licensing.CommercialModePolicy.Configure(
                ImapBackupTool.Core.Services.LicenseService.Shared.IsActivated);
            // Overwrites any caller value: the free edition caps the merge at 10 messages, and
            // every other case passes 0 to the service.
            options.MaxMessages = ImapBackupTool.Core.Licensing.CommercialModePolicy.Instance.IsFreeEdition ? 10 : 0;

            _options = options;
            // For example, the first run of this view gets 1 and the next gets 2.
            int thisRun = ++_runId;

            ResetUi();
            PopulateSummary();

            // The previous run's source is disposed before a new one replaces it, so each run gets
            // a fresh, uncancelled token.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _elapsed.Restart();
            _elapsedTimer.Start();

            BtnCancelOrBack.Content = "Cancel Merge";
            BtnCancelOrBack.IsEnabled = true;
            BtnFinish.IsEnabled = false;

            // Progress<T> posts reports through the synchronization context captured here, so
            // ApplyProgress can touch controls directly.
            var progress = new Progress<ImapMergeProgress>(state =>
            {
                if (thisRun == _runId)
                    ApplyProgress(state);
            });

            var service = new ImapMergeService();

            var history = new BackupJob
            {
                AccountId = _options.Source?.Email,
                AccountEmail = _options.Source?.Email,
                DestinationEmail = _options.Destination?.Email,
                SessionType = "Merge",
                Status = BackupStatus.Running,
                StartedAt = DateTime.UtcNow,
                DestinationPath = _options.Destination?.Email
            };

            bool historyCreated = false;
            // If the insert returns false or throws, historyCreated stays false and the update
            // after the merge is skipped.
            try { historyCreated = await _database.InsertJobAsync(history); }
            catch { /* audit history is best-effort and must not block IMAP merge */ }

            ImapMergeResult result;
            try
            {
                result = await service.MergeAsync(_options, progress, _cts.Token);
            }
            catch (Exception ex)
            {
                // Turns an exception into a failed result carrying its message, so the view still
                // leaves the running state below.
                result = new ImapMergeResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }

            if (thisRun != _runId)
                return;

            if (historyCreated)
            {
                history.CompletedAt = DateTime.UtcNow;
                // Cancelled is checked before Success, so a cancelled run is recorded as Cancelled
                // whatever its Success value.
                history.Status = result.Cancelled ? BackupStatus.Cancelled : result.Success ? BackupStatus.Completed : BackupStatus.Failed;
                // For example, 40 copied, 5 skipped and 2 failed record 47 processed.
                history.EmailsProcessed = result.Copied + result.Skipped + result.Failed;
                history.EmailsSkipped = result.Skipped;
                history.ErrorCount = result.Failed;
                history.ErrorSummary = result.ErrorMessage;
                try { await _database.UpdateJobAsync(history); } catch { }
            }

            // Cleared before the final display work so that ApplyProgress, the Cancel button and
            // the Finish button all treat the view as idle.
            _isRunning = false;
            // A merge with no expected total left the bar spinning; it stops with the run.
            MergeProgressBar.IsIndeterminate = false;
            _elapsed.Stop();
            _elapsedTimer.Stop();
            // One last redraw so the shown time matches the stopped stopwatch, not the last
            // one-second tick.
            UpdateElapsedTime();

            BtnCancelOrBack.Content = "← Back";
            BtnCancelOrBack.IsEnabled = true;
            BtnFinish.IsEnabled = true;

            // A cancelled run returns early, so the counters keep the values from the last
            // progress report and no warnings are shown.
            if (result.Cancelled)
            {
                TbStage.Text = "Merge cancelled";
                TbStatus.Text = "The operation was cancelled. Messages already copied remain in the destination mailbox.";
                TbStatus.Foreground = new SolidColorBrush(Color.FromRgb(154, 103, 0));
                return;
            }

            TbCopied.Text = result.Copied.ToString("N0");
            TbSkipped.Text = result.Skipped.ToString("N0");
            TbFailed.Text = result.Failed.ToString("N0");

            if (result.Success)
            {
                MergeProgressBar.Value = 100;
                TbPercent.Text = "100%";
                TbStage.Text = "Merge completed";
                TbStatus.Text = $"Completed successfully. {result.Copied:N0} message(s) copied and {result.Skipped:N0} skipped.";
                TbStatus.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            }
            else
            {
                TbStage.Text = "Merge completed with issues";
                TbStatus.Text = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? $"Finished with {result.Failed:N0} failed item(s)."
                    : result.ErrorMessage;
                TbStatus.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            }

            if (result.Warnings != null && result.Warnings.Count > 0)
            {
                // Shows at most the first three warnings; with 5 warnings the text ends in "(+2
                // more)".
                var warningPreview = string.Join("  |  ", result.Warnings.Take(3));
                TbWarningSummary.Text = result.Warnings.Count > 3
                    ? $"Warnings: {warningPreview}  (+{result.Warnings.Count - 3} more)"
                    : $"Warnings: {warningPreview}";
            }
        }

        public void CancelMerge()
        {
            // Does nothing when no merge is running.
            if (_isRunning)
                _cts?.Cancel();
        }

        /// <summary>
        /// Reads Source and Destination without null checks, so both must be set before StartMerge
        /// calls this.
        /// </summary>
        private void PopulateSummary()
        {
            TbSourceEmail.Text = _options.Source.Email;
            TbSourceServer.Text = _options.Source.ServerDisplay;
            TbDestinationEmail.Text = _options.Destination.Email;
            TbDestinationServer.Text = _options.Destination.ServerDisplay;
        }

        private void ResetUi()
        {
            MergeProgressBar.Value = 0;
            TbPercent.Text = "0%";
            TbStage.Text = "Preparing merge...";
            TbCurrentFolder.Text = "—";
            TbCurrentSubject.Text = "—";
            TbFolderProgress.Text = "0 / 0";
            TbProcessed.Text = "0";
            TbCopied.Text = "0";
            TbSkipped.Text = "0";
            TbFailed.Text = "0";
            TbTimeTaken.Text = "00:00:00";
            TbStatus.Text = "Connecting to IMAP servers...";
            TbStatus.Foreground = (Brush)FindResource("TextSecondaryBrush");
            TbWarningSummary.Text = string.Empty;
            BtnFinish.IsEnabled = false;
        }

        private void ApplyProgress(ImapMergeProgress state)
        {
            if (state == null)
                return;

            TbStage.Text = string.IsNullOrWhiteSpace(state.Stage) ? "Merging messages..." : state.Stage;
            TbCurrentFolder.Text = string.IsNullOrWhiteSpace(state.CurrentFolder) ? "—" : state.CurrentFolder;
            TbCurrentSubject.Text = string.IsNullOrWhiteSpace(state.CurrentSubject) ? "—" : state.CurrentSubject;

            // With a folder total the text shows folder and message counts; with only a folder
            // count it shows the folder; with neither it keeps its previous text.
            if (state.CurrentFolderTotal > 0)
            {
                TbFolderProgress.Text = $"Folder {state.FolderIndex}/{state.FolderCount}  •  {state.CurrentFolderProcessed:N0}/{state.CurrentFolderTotal:N0}";
            }
            else if (state.FolderCount > 0)
            {
                TbFolderProgress.Text = $"Folder {state.FolderIndex}/{state.FolderCount}";
            }

            TbProcessed.Text = state.TotalProcessed.ToString("N0");
            TbCopied.Text = state.Copied.ToString("N0");
            TbSkipped.Text = state.Skipped.ToString("N0");
            TbFailed.Text = state.Failed.ToString("N0");

            // With no expected total the bar spins while the merge runs, and the percent shows an
            // ellipsis instead of a number.
            if (state.TotalExpected > 0)
            {
                MergeProgressBar.IsIndeterminate = false;
                MergeProgressBar.Value = state.Percent;
                TbPercent.Text = $"{state.Percent:0}%";
            }
            else
            {
                MergeProgressBar.IsIndeterminate = _isRunning;
                TbPercent.Text = _isRunning ? "…" : "0%";
            }

            // Unlike TbStage, this falls back only when Stage is null, so an empty stage leaves
            // the status empty.
            TbStatus.Text = state.Stage ?? "Merging...";
        }

        private void UpdateElapsedTime()
        {
            var e = _elapsed.Elapsed;
            // From 24 hours on, the hours are written as a whole number, because the "hh" format
            // wraps at 24. For example, 125h 3m 9s shows as 125:03:09.
            TbTimeTaken.Text = e.TotalHours >= 24
                ? $"{(int)e.TotalHours}:{e.Minutes:00}:{e.Seconds:00}"
                : e.ToString("hh\\:mm\\:ss");
        }

        /// <summary>
        /// While running, it asks for confirmation and then disables itself so the cancel request
        /// is sent once. When idle, it navigates back to the options page.
        /// </summary>
        private void BtnCancelOrBack_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                var confirm = MessageBox.Show(
                    "Cancel the current IMAP merge? Messages already copied will remain in the destination mailbox.",
                    "Cancel Merge",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm == MessageBoxResult.Yes)
                {
                    BtnCancelOrBack.IsEnabled = false;
                    TbStatus.Text = "Cancelling...";
                    _cts?.Cancel();
                }
                return;
            }

            if (Window.GetWindow(this) is MainWindow main)
                main.NavigateViaTag("BackupOptions");
        }

        /// <summary>
        /// Ignored while a merge runs, so the view cannot be left mid-merge through this button.
        /// </summary>
        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
                return;

            if (Window.GetWindow(this) is MainWindow main)
                main.NavigateViaTag("Home");
        }
    }

    /// <summary>
    /// Plain data holder for one folder entry; new items start checked and selectable, with an
    /// empty count label.
    /// </summary>
    public class FolderCheckItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public int EmailCount { get; set; }
        public bool IsChecked { get; set; } = true;
        public bool IsSelectionEnabled { get; set; } = true;
        public string CountLabel { get; set; } = string.Empty;
    }
}

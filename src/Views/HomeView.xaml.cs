/*
 * Drives a welcome screen and a three-step wizard that either backs up IMAP mailboxes to local
 * files or prepares a merge of one mailbox into another account. Step 1 collects the server
 * details, with provider presets, recent-address suggestions and stored passwords; a successful
 * connection test reads the server's folders and queues the account in _wizardAccounts. Step 2
 * shows one queued account at a time through the shared _folders collection, whose items are the
 * same objects the account holds, so ticks land on the account directly. Step 3 gathers the
 * format, a destination per account and filters, then builds BackupParams or ImapMergeOptions and
 * hands them to MainWindow. Several _syncing flags keep handlers from reacting to the view's own
 * programmatic edits, and free-edition rules lock folder selection in Backup mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Storage;
using ImapBackupTool.IMAP;
using ImapBackupTool.UI.Services;
using FormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using FormsDialogResult = System.Windows.Forms.DialogResult;

namespace ImapBackupTool.UI.Views
{
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// Backup exports to local files and Merge copies into another IMAP account;
        /// ShowWizardStep, UpdateWizardHeader and ApplyFreeEditionUiRules all branch on this to
        /// pick panels, labels, filters and the final button.
        /// </summary>
        private enum ServiceMode
        {
            Backup,
            Merge
        }

        /// <summary>
        /// Written only by StartService, so the mode holds until the user picks a service again
        /// from the welcome panel.
        /// </summary>
        private ServiceMode _serviceMode = ServiceMode.Backup;
        private string _selectedProvider = "Gmail";
        /// <summary>
        /// When true, OnEmailAddressChanged re-applies a provider preset whenever the typed domain
        /// is recognised; it stays false after construction until a provider card, the popular box
        /// or a form reset turns it on.
        /// </summary>
        private bool _usePopularProvider = false;
        /// <summary>
        /// Always 1 to 3; OnStepPillClicked compares pill targets against it to allow moves back
        /// and a single step forward.
        /// </summary>
        private int _wizardStep = 1;
        /// <summary>
        /// Set in the constructor after InitializeComponent, so checkbox handlers raised while the
        /// XAML loads return early instead of editing half-built fields.
        /// </summary>
        private bool _isLoaded;
        private readonly ImapConnectionTestService _connectionTestService;
        /// <summary>
        /// The only collection bound to FolderItemsControl; ShowFoldersForAccount refills it from
        /// one account's Folders, sharing the item objects rather than copying them.
        /// </summary>
        private readonly ObservableCollection<FolderCheckItem> _folders = new ObservableCollection<FolderCheckItem>();
        /// <summary>
        /// Folder list from the last successful connection test; TryBuildAccountFromForm hands it
        /// to a new entry only when the form address equals _cachedServerFoldersEmail.
        /// </summary>
        private List<FolderItem> _cachedServerFolders;
        /// <summary>The address whose connection test loaded _cachedServerFolders.</summary>
        private string _cachedServerFoldersEmail;
        /// <summary>
        /// Raised around programmatic writes to TbEmail so TbEmail_TextChanged does not reopen the
        /// suggestion popup for text the user did not type.
        /// </summary>
        private bool _suppressSuggestionUpdate;
        /// <summary>
        /// True once the address passes IsCompleteEmail or a suggestion is picked; while set the
        /// popup stays shut and text changes go to provider detection and password restore. Only a
        /// blank field or a form reset clears it.
        /// </summary>
        private bool _emailEntryComplete;
        /// <summary>
        /// Set by a mouse press on the email box so the focus event that follows opens suggestions;
        /// TbEmail_GotFocus clears it every time.
        /// </summary>
        private bool _openSuggestionsOnFocus;
        /// <summary>
        /// Lower-cased address whose password currently sits in the password box;
        /// RestoreSavedPassword skips reloading while the typed address still equals it.
        /// </summary>
        private string _passwordAccountId;
        /// <summary>
        /// Holds the Tag of the highlighted format card; it becomes each BackupParams.SaveFormat
        /// and is passed to ExportLayoutDialog.
        /// </summary>
        private string _selectedFormat = "PST";
        /// <summary>
        /// Recent addresses, newest first; RememberEmail keeps the saved list at no more than
        /// three.
        /// </summary>
        private List<string> _recentEmails = new List<string>();
        /// <summary>
        /// Queued accounts in the order added; TryAddAccountFromForm replaces an entry whose email
        /// matches without case, so addresses stay unique in that sense.
        /// </summary>
        private readonly List<WizardAccountEntry> _wizardAccounts = new List<WizardAccountEntry>();
        /// <summary>
        /// Account whose folders are currently in _folders; also the fallback when the account
        /// combo has no selection.
        /// </summary>
        private WizardAccountEntry _selectedFolderAccount;
        /// <summary>
        /// Raised while RefreshFolderAccountSelector rebinds the combo so
        /// CbFolderAccount_SelectionChanged ignores the selection churn.
        /// </summary>
        private bool _syncingFolderAccountSelector;
        /// <summary>
        /// Set by the first successful connection test and cleared only by ClearWizardAccountQueue;
        /// it enables the add-email button and gates adding form data as further accounts.
        /// </summary>
        private bool _hasSuccessfulFirstConnection;
        /// <summary>
        /// True only between a successful test and the add that follows it; TryAddAccountFromForm
        /// resets it after every add and checks it when a caller does not allow untested forms.
        /// </summary>
        private bool _currentFormConnectionVerified;
        /// <summary>
        /// Index into _wizardAccounts of the account whose destination step 3 is editing;
        /// GetCurrentDestinationAccount pulls it back to 0 when out of range.
        /// </summary>
        private int _destinationAccountIndex;
        /// <summary>
        /// Raised while SetDestinationPathText writes TbDestPath so the TextChanged handler does
        /// not copy that text back into the current account.
        /// </summary>
        private bool _syncingDestinationPath;
        /// <summary>
        /// Raised during programmatic SelectedIndex changes on CbDestinationEmail so its handler
        /// does not save the path box or move the index.
        /// </summary>
        private bool _syncingDestinationAccountSelector;
        /// <summary>
        /// One-shot: ResetToWelcome sets it and StartService reads and clears it, keeping the
        /// account queue only when the same mode is chosen again.
        /// </summary>
        private bool _resumeWorkflowFromChooser;

        public HomeView()
        {
            // Named elements are null until InitializeComponent returns, so every step below
            // depends on running after it.
            InitializeComponent();
            _connectionTestService = new ImapConnectionTestService();
            // Bound once; later updates go through _folders itself or a null-and-reassign of
            // ItemsSource.
            FolderItemsControl.ItemsSource = _folders;
            // Set before ApplyProvider so the SSL checkbox handlers fired by setting CbSsl run
            // their port swap instead of returning early.
            _isLoaded = true;
            // Fills server, port, SSL and hint from the default preset; _usePopularProvider stays
            // false, so typed domains do not switch presets yet.
            ApplyProvider("Gmail");
            ForceReadableInputs();
            LoadRecentEmails();
            // The skip-duplicates box starts from the saved setting; StartService later forces it
            // on for Merge.
            CbSkipDups.IsChecked = AppSettingsService.Instance.Current.SkipDuplicates;
            HighlightFormatCard("PST");
            // With no accounts queued yet this only sets button and checkbox enablement for the
            // current mode.
            ApplyFreeEditionUiRules();
            // Wire step pills now that InitializeComponent is complete so all named
            // elements are guaranteed non-null.
            WireStepPillClicks();

            // Close the email suggestion list when clicking outside of it
            this.PreviewMouseDown += HomeView_PreviewMouseDown;
        }

        /// <summary>
        /// Hooked as a preview event on the whole view so it sees every click before the clicked
        /// control does.
        /// </summary>
        private void HomeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (EmailSuggestionsPopup.IsOpen)
            {
                // Closes the popup when the click lands outside both the email box and the popup's
                // content, or when the source is not a DependencyObject at all.
                if (!(e.OriginalSource is System.Windows.DependencyObject source) ||
                    (!IsVisualDescendantOf(source, TbEmail) && !IsVisualDescendantOf(source, EmailSuggestionsPopup.Child)))
                {
                    EmailSuggestionsPopup.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Walks parent links upward from child and returns true at the first node that is
        /// ancestor, so an element counts as its own descendant; null on either side gives false.
        /// </summary>
        private static bool IsVisualDescendantOf(System.Windows.DependencyObject child, System.Windows.DependencyObject ancestor)
        {
            if (ancestor == null || child == null) return false;
            while (child != null)
            {
                if (child == ancestor) return true;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return false;
        }

        // ── Step pill colours ───────────────────────────────────────────────

        /// <summary>Attaches click handlers to the step pills after InitializeComponent.</summary>
        private void WireStepPillClicks()
        {
            // The hand cursor marks the pills as clickable; each handler below captures a fixed
            // step number.
            StepPill1.Cursor = System.Windows.Input.Cursors.Hand;
            StepPill2.Cursor = System.Windows.Input.Cursors.Hand;
            StepPill3.Cursor = System.Windows.Input.Cursors.Hand;
            StepPill1.MouseLeftButtonUp += (s, e) => OnStepPillClicked(1);
            StepPill2.MouseLeftButtonUp += (s, e) => OnStepPillClicked(2);
            StepPill3.MouseLeftButtonUp += (s, e) => OnStepPillClicked(3);
        }

        /// <summary>
        /// Rules: any earlier step opens directly, the next step opens only after the current step
        /// validates, anything further shows a message, and clicking the current pill does nothing.
        /// For example at step 1, pill 3 shows the message, while at step 3 pill 1 jumps straight
        /// back.
        /// </summary>
        private void OnStepPillClicked(int targetStep)
        {
            if (targetStep < _wizardStep)
            {
                ShowWizardStep(targetStep);
            }
            else if (targetStep == _wizardStep + 1)
            {
                if (_wizardStep == 1 && !ValidateAccountStep()) return;
                if (_wizardStep == 2 && !ValidateFolderSelectionsStep()) return;
                ShowWizardStep(targetStep);
            }
            else if (targetStep > _wizardStep + 1)
            {
                System.Windows.MessageBox.Show($"Please complete step {_wizardStep} before jumping ahead.",
                    "Complete Current Step", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>Jump to Select Folders (step 2) from sidebar.</summary>
        public void ScrollToFolders()
        {
            // ValidateAccountStep may queue the form's address as a side effect before the jump.
            if (!ValidateAccountStep()) return;
            // ShowWizard redraws the current step first, then ShowWizardStep switches to step 2
            // and runs its folder preparation.
            ShowWizard();
            ShowWizardStep(2);
        }

        public void ScrollToSourceAccount()
        {
            // No validation is needed to return to step 1.
            ShowWizard();
            ShowWizardStep(1);
        }

        /// <summary>Jump to step 3 from sidebar (only available once folders have been selected).</summary>
        public void ScrollToBackupOptions()
        {
            // Both earlier steps must validate in order, since step 3 builds on queued accounts
            // and their folder ticks.
            if (!ValidateAccountStep()) return;
            if (!ValidateFolderSelectionsStep()) return;
            ShowWizard();
            ShowWizardStep(3);
        }

        /// <summary>
        /// Re-applies the wizard's current options (format, split size, dates, skip duplicates,
        /// folder ticks, destinations) to a backup view's existing configuration while it is not
        /// running, keeping each configuration's layout mode. Every exit that cannot rebuild falls
        /// back to RefreshDisplay.
        /// </summary>
        public void SyncBackupConfiguration(BackupProgressView backupView)
        {
            if (backupView == null)
                return;

            // A running backup or an empty view is left as it is and only redrawn.
            if (backupView.IsBackupInProgress || !backupView.HasConfiguration)
            {
                backupView.RefreshDisplay();
                return;
            }

            if (_wizardAccounts.Count == 0)
            {
                backupView.RefreshDisplay();
                return;
            }

            // Moves the text in the destination box into its account before params are built from
            // the entries.
            SaveCurrentDestinationPath();
            var splitSizeGb = GetSplitSizeGb();

            if (backupView.IsMultiAccountBackup)
            {
                var configurations = new List<BackupParams>();
                foreach (var existing in backupView.MultiAccountConfigurations)
                {
                    // In the multi-account case, one configured address missing from the queue
                    // abandons the whole update, so the view never receives a partial set.
                    var account = FindWizardAccount(existing.Email);
                    if (account == null)
                    {
                        backupView.RefreshDisplay();
                        return;
                    }

                    // The layout chosen when the backup was first configured is carried over
                    // rather than asked for again.
                    configurations.Add(BuildBackupParams(account, splitSizeGb, existing.ExportLayoutMode));
                }

                // The view's own multi-backup mode is passed back unchanged.
                backupView.ApplyMultipleConfiguration(configurations, backupView.MultiBackupMode);
            }
            else
            {
                var existing = backupView.CurrentConfiguration;
                if (existing == null)
                {
                    backupView.RefreshDisplay();
                    return;
                }
                var account = FindWizardAccount(existing.Email);
                if (account == null)
                {
                    backupView.RefreshDisplay();
                    return;
                }

                backupView.ApplyConfiguration(BuildBackupParams(account, splitSizeGb, existing.ExportLayoutMode));
            }
        }

        /// <summary>
        /// Case-insensitive lookup that returns the first matching entry; a null or blank address
        /// returns null without searching.
        /// </summary>
        private WizardAccountEntry FindWizardAccount(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;

            return _wizardAccounts.FirstOrDefault(a =>
                string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps the size combo index to gigabytes: 0→1, 1→2, 2→5, 3→10. With splitting off or no
        /// selection it returns 2, e.g. index 2 gives 5; BackupParams.SplitPst separately says
        /// whether the size is used.
        /// </summary>
        private int GetSplitSizeGb()
        {
            int splitSizeGb = 2;
            if (CbSplitPst.IsChecked == true && CbSplitSize.SelectedIndex >= 0)
                splitSizeGb = new[] { 1, 2, 5, 10 }[CbSplitSize.SelectedIndex];
            return splitSizeGb;
        }

        /// <summary>
        /// Returns to the welcome panel without touching the account queue; the flag tells
        /// StartService whether that queue may be resumed.
        /// </summary>
        public void ResetToWelcome(bool preserveWorkflow = true)
        {
            _resumeWorkflowFromChooser = preserveWorkflow;
            // Only the field is reset here; the step panels update the next time ShowWizard runs
            // ShowWizardStep.
            _wizardStep = 1;
            WelcomePanel.Visibility = Visibility.Visible;
            WizardPanel.Visibility = Visibility.Collapsed;
            MainScroll.ScrollToTop();

            // Lets the main window clear its service navigation when the view is hosted in
            // MainWindow.
            if (Window.GetWindow(this) is MainWindow mainWindow)
                mainWindow.ResetServiceNavigation();
        }

        /// <summary>
        /// Pre-fills the wizard with an existing account's details and restores
        /// its saved password when available.
        /// </summary>
        public void PreloadForEdit(EmailAccount account)
        {
            // Ignores a null account.
            if (account == null) return;

            // Setting the text fires TbEmail_TextChanged, which may detect a provider and load a
            // password by address; the lines after it overwrite both, so the stored values win.
            TbEmail.Text = account.Email;
            // A null provider maps to "Others", which GetProviderConfig treats as unknown and
            // answers with an empty host; the next three lines then fill in the saved host, port
            // and SSL.
            ApplyProvider(account.ProviderId ?? "Others");
            TbImapServer.Text = account.ImapHost;
            TbPort.Text = account.Port.ToString();
            CbSsl.IsChecked = account.UseSsl;

            // Looks the password up by the account's CredentialKey; on failure the box keeps
            // whatever the address-based restore put there.
            var passwordResult = CredentialStore.LoadPassword(account.CredentialKey);
            if (passwordResult.IsSuccess)
                SetPassword(passwordResult.Value);

            // Marks this address as already loaded so later text changes for the same address do
            // not replace the restored password.
            _passwordAccountId = account.Email?.Trim().ToLowerInvariant();
            // If the password was shown, unchecking copies the visible text back into the
            // PasswordBox, which SetPassword kept equal.
            CbShowPassword.IsChecked = false;
            ShowWizard();
            ShowWizardStep(1);

            System.Windows.MessageBox.Show(
                $"Account fields pre-filled for {account.Email}.\n\n" +
                "The saved password was restored when available. Test the connection,\n" +
                "then proceed through the wizard to save updated credentials.",
                "Edit Account", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        // ── Entry points ────────────────────────────────────────────────────

        private void BtnStartNewBackup_Click(object sender, RoutedEventArgs e) => StartService(ServiceMode.Backup);
        /// <summary>
        /// Both entry buttons share StartService and differ only in mode.
        /// </summary>
        private void BtnStartNewMerge_Click(object sender, RoutedEventArgs e) => StartService(ServiceMode.Merge);

        private void StartService(ServiceMode mode)
        {
            // The queue survives only when the user came back through ResetToWelcome(true) and
            // picks the mode already active; e.g. Back from step 1 in Backup, then Backup again
            // keeps it, while Merge clears it.
            var resumeCurrentMode = _resumeWorkflowFromChooser && mode == _serviceMode;
            _serviceMode = mode;
            // Cleared at once so the resume applies to this start only.
            _resumeWorkflowFromChooser = false;
            if (!resumeCurrentMode)
                ClearWizardAccountQueue();

            // Merge always starts with duplicate skipping on; Backup keeps the setting-based
            // value.
            if (mode == ServiceMode.Merge)
                CbSkipDups.IsChecked = true;

            // Hide the add-email button for Merge (merge accepts one source mailbox)
            BtnAddEmails.Visibility = (mode == ServiceMode.Backup)
                ? Visibility.Visible : Visibility.Collapsed;

            // Opens at _wizardStep, which ResetToWelcome leaves at 1.
            ShowWizard();
        }

        /// <summary>Adds another email address to the backup account list.</summary>
        private void BtnAddEmailsTab_Click(object sender, RoutedEventArgs e)
        {
            // Adding further addresses needs at least one successful test first.
            if (!_hasSuccessfulFirstConnection)
            {
                System.Windows.MessageBox.Show(
                    "Test the connection for your first email before adding more accounts.",
                    "Test Connection Required", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // An address still in the form is queued without its own test; on failure the message
            // is shown and the form is kept so the user can correct it.
            if (HasAccountFormData())
            {
                if (!TryAddAccountFromForm(allowWithoutConnectionTest: true, out var addError))
                {
                    if (!string.IsNullOrWhiteSpace(addError))
                    {
                        System.Windows.MessageBox.Show(addError,
                            "Add Email", System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    }
                    return;
                }
            }

            // The form is cleared even when it was empty, ready for the next address.
            ClearFormForNextAccount();
            UpdateTotalEmailsDisplay();
            TbEmail.Focus();
        }

        /// <summary>
        /// Swaps panels, then redraws the current step so mode-specific labels and buttons match
        /// _serviceMode.
        /// </summary>
        private void ShowWizard()
        {
            WelcomePanel.Visibility = Visibility.Collapsed;
            WizardPanel.Visibility = Visibility.Visible;
            ShowWizardStep(_wizardStep);
            ForceReadableInputs();
        }

        // ── Step navigation ─────────────────────────────────────────────────

        private void ShowWizardStep(int step)
        {
            // Runs first so folder locks and filter enablement match the current mode before the
            // step becomes visible.
            ApplyFreeEditionUiRules();
            _wizardStep = step;

            StepPanel1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            StepPanel2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            StepPanel3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Back on all pages; Next on all but step 3
            BtnWizardBack.Visibility = Visibility.Visible;
            // Step 3 ends with the mode's start button instead of Next.
            BtnWizardNext.Visibility = step < 3 ? Visibility.Visible : Visibility.Collapsed;

            bool isStep3 = step == 3;
            bool isBackup = _serviceMode == ServiceMode.Backup;

            // Exactly one final action appears at step 3, chosen by mode.
            BtnStartBackupWizard.Visibility = isStep3 && isBackup ? Visibility.Visible : Visibility.Collapsed;
            BtnMergeWizard.Visibility = isStep3 && !isBackup ? Visibility.Visible : Visibility.Collapsed;

            // Format and destination only apply to local backups, so Merge hides them on every
            // step.
            BackupFormatPanel.Visibility = isBackup ? Visibility.Visible : Visibility.Collapsed;
            BackupDestinationPanel.Visibility = isBackup ? Visibility.Visible : Visibility.Collapsed;

            TbStepPill3.Text = isBackup ? "3  Backup Options" : "3  Merge Filters";
            CbDateRange.Content = isBackup ? "Limit backup to a date range" : "Limit merge to a date range";

            TbFolderPanelTitle.Text = isBackup ? "Select Folders to Back Up" : "Select Folders to Merge";
            // Three texts: free-edition backup, normal backup and merge; the free-edition wording
            // appears only in Backup mode because the lock applies only there.
            TbFolderPanelHelp.Text = (isBackup && IsFreeEdition)
                ? "All available mailbox folders are included automatically in the free edition."
                : (isBackup
                ? "Choose which mailbox folders to save."
                : "Choose which mailbox folders to copy to the destination account.");
            TbFolderSelectionHint.Text = (isBackup && IsFreeEdition)
                ? $"ℹ  Free edition automatically backs up up to {CommercialModePolicy.FreeEditionEmailsPerFolder} emails from every available folder."
                : (isBackup
                ? "ℹ  Select at least one folder to back up. Use Load from Server to refresh the list."
                : "ℹ  Select at least one folder to merge. Use Load from Server to refresh the list.");

            // Read/unread and flagged filters only apply to merge (moved to destination account)
            // Backup always exports ALL emails — read, unread, flagged alike
            CbOnlyUnread.Visibility = isBackup ? Visibility.Collapsed : Visibility.Visible;
            CbOnlyFlagged.Visibility = isBackup ? Visibility.Collapsed : Visibility.Visible;

            UpdateStepPills(step);
            UpdateWizardHeader(step);

            // Keeps the main window's navigation in step with mode and step when hosted in
            // MainWindow.
            if (Window.GetWindow(this) is MainWindow mainWindow)
                mainWindow.UpdateServiceNavigation(isBackup, step);

            // Step 2 loads or shows folders; step 3 prepares destinations only for backups, since
            // merge has no local destination.
            if (step == 2)
            {
                PrepareFolderStep();
            }
            else if (step == 3 && isBackup)
            {
                RefreshDestinationAccounts();
            }

            MainScroll.ScrollToTop();
        }

        /// <summary>Shows the selected account's folder list; auto-loads from server when empty.</summary>
        private void PrepareFolderStep()
        {
            // Rebinds the account combo first so the account chosen below matches what the combo
            // shows.
            RefreshFolderAccountSelector();
            var account = GetSelectedFolderAccount();
            if (account == null)
                return;

            // Shows the account's current list at once, even when empty.
            ShowFoldersForAccount(account);
            // An empty list arises when the test's folders belonged to another address or the
            // server returned none; the load runs in the background as async void.
            if (account.Folders.Count == 0)
                AutoLoadFoldersFromServer();
        }

        /// <summary>
        /// Loads all folders with email counts from the IMAP server and populates the list.
        /// Uses a 45-second cancellation token so a dead server fails with an actionable
        /// message rather than leaving the UI spinning indefinitely.
        /// </summary>
        private async void AutoLoadFoldersFromServer()
        {
            // The account is captured here; the loaded list is stored on it and ApplyLoadedFolders
            // then displays that account.
            var account = GetSelectedFolderAccount();
            if (account == null)
                return;

            // Disabled so a manual load cannot overlap this one.
            BtnLoadFolders.IsEnabled = false;
            FolderLoadingBar.Visibility = Visibility.Visible;
            TbFolderLoadStatus.Text = $"Loading folders for {account.Email} from server...";
            // Yields once so the progress bar and status text paint before the network call
            // starts.
            await FlushUiAsync();

            try
            {
                using var cts = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(45));

                // The continuation must resume on the UI thread because the code after it writes
                // to controls.
                var result = await ImapClientWrapper.GetFoldersWithCountsAsync(
                    account.ImapHost, account.Port, account.UseSsl,
                    account.Email, account.Password, cts.Token).ConfigureAwait(true);

                // A failed result leaves the account's previous folders untouched and only reports
                // the error.
                if (result.IsFailure)
                {
                    TbFolderLoadStatus.Text = $"⚠  Could not load folders: {result.ErrorMessage}";
                    return;
                }

                ApplyLoadedFolders(account, result.Value);
            }
            catch (OperationCanceledException)
            {
                TbFolderLoadStatus.Text = "⚠  Connection timed out. Please use Load from Server to retry.";
            }
            catch (Exception ex)
            {
                TbFolderLoadStatus.Text = $"⚠  Could not load folders: {ex.Message}";
            }
            finally
            {
                // Runs on every path, including the early return after a failed result.
                BtnLoadFolders.IsEnabled = true;
                FolderLoadingBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Replaces an account's folders with a fresh server list; every rebuilt item starts
        /// ticked, so earlier ticks for that account are lost.
        /// </summary>
        private void ApplyLoadedFolders(
            WizardAccountEntry account,
            IList<FolderItem> serverFolders)
        {
            if (account == null)
                return;

            // A null list becomes empty rather than failing; ToList gives the entry its own list.
            account.CachedFolders = serverFolders?.ToList() ?? new List<FolderItem>();
            account.Folders.Clear();
            foreach (var item in CreateFolderCheckItems(account.CachedFolders))
                account.Folders.Add(item);

            // Re-applies the free-edition lock and mode enablement to the new items and rebinds
            // the list.
            ApplyFreeEditionUiRules();
            ShowFoldersForAccount(account);

            // For example folders holding 120 and 3 messages report "Loaded 2 folders (123 emails
            // to backup)".
            int totalEmails = account.Folders.Sum(f => f.EmailCount);
            TbFolderLoadStatus.Text =
                $"✓  Loaded {account.Folders.Count} folders ({totalEmails:N0} emails to backup) for {account.Email}.";
        }

        /// <summary>
        /// Awaits an empty dispatcher operation at Render priority, so queued work of that priority
        /// or higher, including layout and painting of just-changed visibility, runs before the
        /// caller continues.
        /// </summary>
        private async System.Threading.Tasks.Task FlushUiAsync()
        {
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Lazy iterator: each enumeration creates new items and reads IsFreeEdition at that
        /// moment, disabling selection for free editions whatever the mode; ApplyFreeEditionUiRules
        /// later re-enables it in Merge.
        /// </summary>
        private IEnumerable<FolderCheckItem> CreateFolderCheckItems(
            IEnumerable<FolderItem> serverFolders)
        {
            foreach (var item in serverFolders)
            {
                yield return new FolderCheckItem
                {
                    Name       = GetFriendlyFolderName(item.FullPath),
                    FullPath   = item.FullPath,
                    EmailCount = item.EmailCount,
                    CountLabel = FormatEmailCount(item.EmailCount),
                    IsChecked  = true,
                    IsSelectionEnabled = !IsFreeEdition
                };
            }
        }

        /// <summary>
        /// Read from the policy singleton on every access rather than cached.
        /// </summary>
        private bool IsFreeEdition => Core.Licensing.CommercialModePolicy.Instance.IsFreeEdition;

        /// <summary>
        /// The lock applies only to a free edition in Backup mode: every queued account's folders
        /// are forced ticked and made unselectable and the select-all buttons vanish; otherwise
        /// folders become selectable with their ticks kept.
        /// </summary>
        private void ApplyFreeEditionUiRules()
        {
            var isFreeBackup = IsFreeEdition && _serviceMode == ServiceMode.Backup;

            if (BtnSelectAllFolders != null)
            {
                BtnSelectAllFolders.IsEnabled = !isFreeBackup;
                BtnSelectAllFolders.Visibility = isFreeBackup ? Visibility.Collapsed : Visibility.Visible;
            }

            if (BtnDeselectAllFolders != null)
            {
                BtnDeselectAllFolders.IsEnabled = !isFreeBackup;
                BtnDeselectAllFolders.Visibility = isFreeBackup ? Visibility.Collapsed : Visibility.Visible;
            }

            foreach (var account in _wizardAccounts)
            {
                foreach (var folder in account.Folders)
                {
                    if (isFreeBackup)
                        folder.IsChecked = true;
                    folder.IsSelectionEnabled = !isFreeBackup;
                }
            }

            if (FolderItemsControl != null)
            {
                // Clearing and reassigning ItemsSource rebuilds the item containers so the changed
                // tick and enablement values are redrawn.
                FolderItemsControl.ItemsSource = null;
                FolderItemsControl.ItemsSource = _folders;
            }

            if (CbDateRange != null)
                CbDateRange.IsEnabled = true;
            if (CbSkipDups != null)
                CbSkipDups.IsEnabled = true;

            // Read and flagged filters are enabled only in Merge, matching their visibility in
            // ShowWizardStep.
            if (CbOnlyUnread != null)
                CbOnlyUnread.IsEnabled = _serviceMode == ServiceMode.Merge;
            if (CbOnlyFlagged != null)
                CbOnlyFlagged.IsEnabled = _serviceMode == ServiceMode.Merge;
        }

        /// <summary>
        /// 1 gives "1 email", 0 gives "0 emails", 1234 gives "1,234 emails" with the current
        /// culture's group separator.
        /// </summary>
        private static string FormatEmailCount(int count) =>
            count == 1 ? "1 email" : $"{count:N0} emails";

        /// <summary>
        /// Drops one leading bracketed root segment, keeps the part after the last '/', and renders
        /// INBOX in any case as "Inbox": "[Root]/Sent Mail" becomes "Sent Mail", "Archive/2020/Q1"
        /// becomes "Q1". Null or blank input is returned unchanged.
        /// </summary>
        private static string GetFriendlyFolderName(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                return fullPath;

            // Only a bracketed segment at the very start followed by '/' is removed; one further
            // down the path stays.
            var name = Regex.Replace(fullPath, @"^\[[^\]]+\]/", string.Empty);
            var lastSlash = name.LastIndexOf('/');
            if (lastSlash >= 0)
                name = name.Substring(lastSlash + 1);

            return name.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "Inbox" : name;
        }

        /// <summary>
        /// Next is hidden on step 3, so only steps 1 and 2 need handling; each advances only after
        /// its validation passes.
        /// </summary>
        private void BtnWizardNext_Click(object sender, RoutedEventArgs e)
        {
            if (_wizardStep == 1)
            {
                if (!ValidateAccountStep()) return;
                ShowWizardStep(2);
            }
            else if (_wizardStep == 2)
            {
                if (!ValidateFolderSelectionsStep()) return;
                ShowWizardStep(3);
            }
        }

        /// <summary>
        /// From step 1, Back returns to the welcome panel and keeps the queue available for a
        /// same-mode restart.
        /// </summary>
        private void BtnWizardBack_Click(object sender, RoutedEventArgs e)
        {
            if (_wizardStep > 1)
                ShowWizardStep(_wizardStep - 1);
            else
                ResetToWelcome(preserveWorkflow: true);
        }

        // ── Merge: Start Merge ───────────────────────────────────────────────

        private void BtnMergeWizard_Click(object sender, RoutedEventArgs e)
        {
            // After validation exactly one account is queued, so index 0 is the source.
            if (!ValidateMergeSourceOptionsStep())
                return;

            var sourceAccount = _wizardAccounts[0];
            // If the account has no loaded folders, validation passes and the folder lists below
            // are empty.
            var selectedFolders = sourceAccount.Folders.Where(f => f.IsChecked).ToList();

            var mergeOptions = new ImapMergeOptions
            {
                Source = new ImapEndpoint
                {
                    Email    = sourceAccount.Email,
                    Password = sourceAccount.Password,
                    ImapHost = sourceAccount.ImapHost,
                    Port     = sourceAccount.Port,
                    UseSsl   = sourceAccount.UseSsl
                },
                SelectedFolderNames = selectedFolders.Select(f => f.FullPath).ToList(),
                FolderEmailCounts   = selectedFolders.ToDictionary(f => f.FullPath, f => f.EmailCount),
                FolderDisplayNames  = selectedFolders.ToDictionary(f => f.FullPath, f => f.Name),
                UseDateRange        = CbDateRange.IsChecked == true,
                DateFrom            = CbDateRange.IsChecked == true ? DpDateFrom.SelectedDate : null,
                DateTo              = CbDateRange.IsChecked == true ? DpDateTo.SelectedDate : null,
                SkipDuplicates      = CbSkipDups.IsChecked == true,
                OnlyUnread          = CbOnlyUnread.IsChecked == true,
                OnlyFlagged         = CbOnlyFlagged.IsChecked == true,
                PreserveFolderStructure = true,
                MaxMessages         = IsFreeEdition ? 10 : 0
            };

            var mainWindow = Window.GetWindow(this) as MainWindow;
            // Navigation happens only when the view sits in MainWindow, but the address is
            // remembered either way.
            mainWindow?.NavigateToMergeDestination(mergeOptions);
            RememberEmail(sourceAccount.Email);
        }

        /// <summary>
        /// Checks in order: one account present, no more than one, at least one ticked folder when
        /// folders are loaded, both dates when a range is on, and From not after To. Equal dates
        /// pass.
        /// </summary>
        private bool ValidateMergeSourceOptionsStep()
        {
            if (_wizardAccounts.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Connect and verify a source IMAP account before starting a merge.",
                    "Source Account Required", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return false;
            }

            if (_wizardAccounts.Count > 1)
            {
                System.Windows.MessageBox.Show(
                    "IMAP-to-IMAP merge currently accepts one source mailbox at a time. Remove the additional source accounts, then try Merge to IMAP again.",
                    "One Source Mailbox", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return false;
            }

            var sourceAccount = _wizardAccounts[0];
            // An account with no loaded folders passes this check.
            if (sourceAccount.Folders.Count > 0 &&
                sourceAccount.Folders.All(f => !f.IsChecked))
            {
                System.Windows.MessageBox.Show(
                    "Select at least one source folder before starting the IMAP merge.",
                    "No Folders Selected", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }

            if (CbDateRange.IsChecked == true &&
                (!DpDateFrom.SelectedDate.HasValue || !DpDateTo.SelectedDate.HasValue))
            {
                System.Windows.MessageBox.Show(
                    "Please select both a From and To date for the date range filter.",
                    "Invalid Date Range", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }

            if (CbDateRange.IsChecked == true &&
                DpDateFrom.SelectedDate > DpDateTo.SelectedDate)
            {
                System.Windows.MessageBox.Show(
                    "'From' date must be before 'To' date.",
                    "Invalid Date Range", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        // ── Backup: Start Backup ─────────────────────────────────────────────

        private void BtnStartBackupWizard_Click(object sender, RoutedEventArgs e)
        {
            // Validation first stores and normalises every destination; the layout dialog comes
            // next and cancelling it aborts with nothing started.
            if (!ValidateBackupOptionsStep())
                return;

            var layoutDialog = new ExportLayoutDialog(_selectedFormat)
            {
                Owner = Window.GetWindow(this)
            };
            if (layoutDialog.ShowDialog() != true)
                return;

            var splitSizeGb = GetSplitSizeGb();
            // One layout choice applies to every queued account.
            var configs = _wizardAccounts
                .Select(account => BuildBackupParams(account, splitSizeGb, layoutDialog.SelectedLayoutMode))
                .ToList();

            var mainWindow = Window.GetWindow(this) as MainWindow;
            // Two or more configs open the multi-account backup and one opens the single backup;
            // an empty queue navigates nowhere.
            if (configs.Count > 1)
                mainWindow?.NavigateToMultipleBackup(configs);
            else if (configs.Count == 1)
                mainWindow?.NavigateToBackup(configs[0]);

            // Each address moves to the front of the recent list in turn, so the last queued
            // account ends up first.
            foreach (var config in configs)
                RememberEmail(config.Email);
        }

        /// <summary>
        /// Combines one account's connection, destination and ticked folders with the shared step-3
        /// options read from the controls.
        /// </summary>
        private BackupParams BuildBackupParams(
            WizardAccountEntry account,
            int splitSizeGb,
            ExportLayoutMode exportLayoutMode)
        {
            var selectedFolders = account.Folders.Where(f => f.IsChecked).ToList();
            var config = new BackupParams
            {
                Email           = account.Email,
                Password        = account.Password,
                ImapHost        = account.ImapHost,
                Port            = account.Port,
                UseSsl          = account.UseSsl,
                SaveFormat      = _selectedFormat,
                DestinationPath = AppSettings.EnsureBackupContainerPath(account.DestinationPath),
                SplitPst        = CbSplitPst.IsChecked == true,
                SplitSizeGb     = splitSizeGb,
                UseDateRange    = CbDateRange.IsChecked == true,
                DateFrom        = CbDateRange.IsChecked == true ? DpDateFrom.SelectedDate : null,
                DateTo          = CbDateRange.IsChecked == true ? DpDateTo.SelectedDate : null,
                SkipDuplicates  = CbSkipDups.IsChecked == true
            };

            // Only ticked folders are listed; the two dictionaries need unique FullPath values as
            // in the merge path.
            config.SelectedFolderNames = selectedFolders.Select(f => f.FullPath).ToList();
            config.FolderEmailCounts   = selectedFolders.ToDictionary(f => f.FullPath, f => f.EmailCount);
            config.FolderDisplayNames  = selectedFolders.ToDictionary(f => f.FullPath, f => f.Name);
            config.ExportLayoutMode    = exportLayoutMode;

            return config;
        }

        // ── Validation ──────────────────────────────────────────────────────

        private bool ValidateAccountStep()
        {
            // The first account can only enter the queue through a successful connection test, so
            // an empty queue blocks leaving step 1 even with a filled form.
            if (_wizardAccounts.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Test the connection for your first email before continuing.",
                    "Test Connection Required", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return false;
            }

            // Save in-progress form data before leaving the account step.
            if (HasAccountFormData())
            {
                if (!_hasSuccessfulFirstConnection)
                {
                    System.Windows.MessageBox.Show(
                        "Test the connection for your first email before continuing.",
                        "Test Connection Required", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return false;
                }

                // Failure keeps the user on step 1 with a message when one was produced.
                if (!TryAddAccountFromForm(allowWithoutConnectionTest: true, out var addError))
                {
                    if (!string.IsNullOrWhiteSpace(addError))
                    {
                        System.Windows.MessageBox.Show(addError,
                            "Add Email", System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    }
                    return false;
                }

                UpdateTotalEmailsDisplay();
            }

            // True whenever at least one account is queued after the optional add.
            return _wizardAccounts.Count > 0;
        }

        private bool ValidateBackupOptionsStep()
        {
            // Stores the path box into the current account before checking that every account has
            // one.
            SaveCurrentDestinationPath();
            // The first account without a destination is selected in the editor and the box
            // focused so the user can fill it.
            var missingDestination = _wizardAccounts.FirstOrDefault(a => string.IsNullOrWhiteSpace(a.DestinationPath));
            if (missingDestination != null)
            {
                System.Windows.MessageBox.Show(
                    $"Please enter a destination path for {missingDestination.Email}.",
                    "Missing Field", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                _destinationAccountIndex = _wizardAccounts.IndexOf(missingDestination);
                ShowCurrentDestinationAccount();
                TbDestPath.Focus();
                return false;
            }

            // Every path is normalised before the date checks, so this happens even if a date
            // check then fails.
            foreach (var account in _wizardAccounts)
                account.DestinationPath = AppSettings.EnsureBackupContainerPath(account.DestinationPath);
            // Redraws the current account so the box shows its normalised path;
            // SetDestinationPathText keeps that write from being saved back.
            ShowCurrentDestinationAccount();
            // Persists the last non-blank path in queue order for the next session.
            RememberLastDestinationPath();

            if (CbDateRange.IsChecked == true &&
                (!DpDateFrom.SelectedDate.HasValue || !DpDateTo.SelectedDate.HasValue))
            {
                System.Windows.MessageBox.Show(
                    "Please select both a From and To date for the date range filter.",
                    "Invalid Date Range", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }

            if (CbDateRange.IsChecked == true &&
                DpDateFrom.SelectedDate > DpDateTo.SelectedDate)
            {
                System.Windows.MessageBox.Show(
                    "'From' date must be before 'To' date.",
                    "Invalid Date Range", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accounts with no loaded folders pass; the first account whose folders are all unticked
        /// is put on screen in step 2 with a warning.
        /// </summary>
        private bool ValidateFolderSelectionsStep()
        {
            foreach (var account in _wizardAccounts)
            {
                if (account.Folders.Count == 0)
                    continue;

                if (account.Folders.All(f => !f.IsChecked))
                {
                    System.Windows.MessageBox.Show(
                        $"Please select at least one folder for {account.Email}.",
                        "No Folders Selected", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    _selectedFolderAccount = account;
                    RefreshFolderAccountSelector();
                    ShowFoldersForAccount(account);
                    return false;
                }
            }

            return true;
        }

        private void RefreshFolderAccountSelector()
        {
            // Skipped when the combo does not exist.
            if (CbFolderAccount == null)
                return;

            // Remembered before rebinding because rebinding clears the selection.
            var selectedEmail = _selectedFolderAccount?.Email;
            _syncingFolderAccountSelector = true;

            try
            {
                // A List<T> raises no change notifications, so ItemsSource is cleared and
                // reassigned to make the combo re-read the queue.
                CbFolderAccount.ItemsSource = null;
                CbFolderAccount.ItemsSource = _wizardAccounts;
                // Keeps the earlier account by case-insensitive address; otherwise the first
                // account; null when the queue is empty.
                var selected = _wizardAccounts.FirstOrDefault(a =>
                                   a.Email.Equals(selectedEmail, StringComparison.OrdinalIgnoreCase)) ??
                               _wizardAccounts.FirstOrDefault();
                CbFolderAccount.SelectedItem = selected;
                _selectedFolderAccount = selected;
                // Hidden when no accounts are queued.
                CbFolderAccount.Visibility = _wizardAccounts.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            finally
            {
                _syncingFolderAccountSelector = false;
            }
        }

        private WizardAccountEntry GetSelectedFolderAccount()
        {
            // Falls back from the combo selection to the remembered account and then to the first
            // queued one, so it is null only when the queue is empty.
            return CbFolderAccount?.SelectedItem as WizardAccountEntry
                   ?? _selectedFolderAccount
                   ?? _wizardAccounts.FirstOrDefault();
        }

        private void ShowFoldersForAccount(WizardAccountEntry account)
        {
            // _folders is cleared even for a null account, leaving an empty list.
            _selectedFolderAccount = account;
            _folders.Clear();

            if (account == null)
                return;

            // Adds the account's own item objects, so ticking in the list changes the account
            // entry directly.
            foreach (var folder in account.Folders)
                _folders.Add(folder);

            var total = _folders.Sum(f => f.EmailCount);
            TbFolderLoadStatus.Text = _folders.Count > 0
                ? $"Showing folders for {account.Email} ({total:N0} emails)."
                : $"No folders loaded for {account.Email}. Use Load from Server.";
        }

        private void CbFolderAccount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes raised by RefreshFolderAccountSelector's rebinding.
            if (_syncingFolderAccountSelector)
                return;

            var account = GetSelectedFolderAccount();
            ShowFoldersForAccount(account);
        }

        // ── Folder management ────────────────────────────────────────────────

        private async void BtnLoadFolders_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as AutoLoadFoldersFromServer, but a missing account shows a message
            // instead of returning silently.
            var account = GetSelectedFolderAccount();
            if (account == null)
            {
                System.Windows.MessageBox.Show(
                    "Please test the connection on Step 1 before loading folders.",
                    "Missing Details", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            BtnLoadFolders.IsEnabled = false;
            FolderLoadingBar.Visibility = Visibility.Visible;
            TbFolderLoadStatus.Text = $"Connecting to server for {account.Email}...";
            await FlushUiAsync();

            try
            {
                using var cts = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(45));

                var result = await ImapClientWrapper.GetFoldersWithCountsAsync(
                    account.ImapHost, account.Port, account.UseSsl,
                    account.Email, account.Password, cts.Token).ConfigureAwait(true);

                if (result.IsFailure)
                {
                    TbFolderLoadStatus.Text = $"⚠  Could not load folders: {result.ErrorMessage}";
                    return;
                }

                ApplyLoadedFolders(account, result.Value);
            }
            catch (OperationCanceledException)
            {
                TbFolderLoadStatus.Text = "⚠  Connection timed out. Please try again.";
            }
            catch (Exception ex)
            {
                TbFolderLoadStatus.Text = $"⚠  Could not load folders: {ex.Message}";
            }
            finally
            {
                BtnLoadFolders.IsEnabled = true;
                FolderLoadingBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Affects only the account currently displayed; the rebind redraws the changed ticks.
        /// </summary>
        private void BtnSelectAllFolders_Click(object sender, RoutedEventArgs e)
        {
            foreach (var f in _folders) f.IsChecked = true;
            FolderItemsControl.ItemsSource = null;
            FolderItemsControl.ItemsSource = _folders;
        }

        private void BtnDeselectAllFolders_Click(object sender, RoutedEventArgs e)
        {
            foreach (var f in _folders) f.IsChecked = false;
            FolderItemsControl.ItemsSource = null;
            FolderItemsControl.ItemsSource = _folders;
        }

        // ── Format cards ─────────────────────────────────────────────────────

        private void FormatCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Each format card is a Border whose Tag holds the format string.
            if (sender is Border card && card.Tag is string format)
            {
                _selectedFormat = format;
                HighlightFormatCard(format);
                // Splitting options appear only for PST.
                PstSplitPanel.Visibility = format == "PST" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Compares each card's Tag with the format, so card Tags must use the same strings passed
        /// here, such as "PST" at startup; resource references let the colours follow theme
        /// changes.
        /// </summary>
        private void HighlightFormatCard(string format)
        {
            foreach (var card in new[] { FmtPST, FmtEML, FmtMBOX, FmtPDF, FmtHTML, FmtMSG, FmtOST })
            {
                var isSelected = (string)card.Tag == format;
                card.SetResourceReference(Border.BorderBrushProperty, isSelected ? "AccentBlueBrush" : "SurfaceBorderBrush");
                card.SetResourceReference(Border.BackgroundProperty, isSelected ? "InfoLightBrush" : "SurfaceCardBrush");
            }
        }

        /// <summary>
        /// Split size and date pickers show only while their checkbox is ticked.
        /// </summary>
        private void CbSplitPst_Checked(object sender, RoutedEventArgs e) =>
            SplitSizePanel.Visibility = Visibility.Visible;
        private void CbSplitPst_Unchecked(object sender, RoutedEventArgs e) =>
            SplitSizePanel.Visibility = Visibility.Collapsed;

        private void CbDateRange_Checked(object sender, RoutedEventArgs e) =>
            DateRangePanel.Visibility = Visibility.Visible;
        private void CbDateRange_Unchecked(object sender, RoutedEventArgs e) =>
            DateRangePanel.Visibility = Visibility.Collapsed;

        private void RefreshDestinationAccounts()
        {
            // Skipped when the destination controls do not exist.
            if (CbDestinationEmail == null || TbDestPath == null)
                return;

            // Saves the box into the account at the old index before the index can move.
            SaveCurrentDestinationPath();
            // Fills blank destinations first, so a missing path remains only when no account and
            // no saved setting has one.
            ApplyLastDestinationPathToEmptyAccounts();

            if (_wizardAccounts.Count == 0)
            {
                _destinationAccountIndex = 0;
                CbDestinationEmail.ItemsSource = null;
                TbDestinationProgress.Text = string.Empty;
                SetDestinationPathText(string.Empty);
                return;
            }

            // Jumps to the first account still lacking a path, otherwise keeps the index within
            // range; e.g. a leftover index 5 with three accounts becomes 2.
            var missingIndex = _wizardAccounts.FindIndex(a => string.IsNullOrWhiteSpace(a.DestinationPath));
            _destinationAccountIndex = missingIndex >= 0
                ? missingIndex
                : Math.Min(_destinationAccountIndex, _wizardAccounts.Count - 1);
            // Raised so the selection change caused by rebinding does not reach
            // CbDestinationEmail_SelectionChanged.
            _syncingDestinationAccountSelector = true;

            try
            {
                CbDestinationEmail.ItemsSource = null;
                // Cleared and reassigned because the List<T> queue raises no change notifications.
                CbDestinationEmail.ItemsSource = _wizardAccounts;
                CbDestinationEmail.SelectedIndex = _destinationAccountIndex;
            }
            finally
            {
                _syncingDestinationAccountSelector = false;
            }

            ShowCurrentDestinationAccount();
        }

        /// <summary>
        /// Pulls an out-of-range index back to 0, changing the field itself, and returns null only
        /// for an empty queue.
        /// </summary>
        private WizardAccountEntry GetCurrentDestinationAccount()
        {
            if (_wizardAccounts.Count == 0)
                return null;

            if (_destinationAccountIndex < 0 || _destinationAccountIndex >= _wizardAccounts.Count)
                _destinationAccountIndex = 0;

            return _wizardAccounts[_destinationAccountIndex];
        }

        private void ShowCurrentDestinationAccount()
        {
            var account = GetCurrentDestinationAccount();
            if (account == null)
                return;

            // Moves the combo only when it disagrees, under the guard flag so the handler does not
            // react.
            if (CbDestinationEmail.SelectedIndex != _destinationAccountIndex)
            {
                _syncingDestinationAccountSelector = true;
                try
                {
                    CbDestinationEmail.SelectedIndex = _destinationAccountIndex;
                }
                finally
                {
                    _syncingDestinationAccountSelector = false;
                }
            }

            // Index 1 with three accounts reads "Selecting destination 2 of 3".
            TbDestinationProgress.Text =
                $"Selecting destination {_destinationAccountIndex + 1} of {_wizardAccounts.Count}";
            SetDestinationPathText(account.DestinationPath);
        }

        /// <summary>
        /// All programmatic writes to TbDestPath go through here so TextChanged does not save them
        /// into the current account.
        /// </summary>
        private void SetDestinationPathText(string path)
        {
            _syncingDestinationPath = true;
            try
            {
                TbDestPath.Text = path ?? string.Empty;
            }
            finally
            {
                _syncingDestinationPath = false;
            }
        }

        /// <summary>
        /// Copies the trimmed box text into the current account, so clearing the box also clears
        /// that account's path; non-blank text also updates the saved last path.
        /// </summary>
        private void SaveCurrentDestinationPath()
        {
            // Returns while SetDestinationPathText is writing the box.
            if (_syncingDestinationPath)
                return;

            var account = GetCurrentDestinationAccount();
            if (account == null)
                return;

            account.DestinationPath = TbDestPath.Text.Trim();
            if (!string.IsNullOrWhiteSpace(account.DestinationPath))
                SaveLastDestinationPath(account.DestinationPath);
        }

        /// <summary>
        /// After a browse, moves to the first account still lacking a path and gives it the path
        /// just chosen; with none missing it steps forward and stays put on the last. E.g. paths
        /// [A, "", ""] at index 0 move to index 1, which receives A.
        /// </summary>
        private void AdvanceDestinationAccount()
        {
            var currentPath = GetCurrentDestinationAccount()?.DestinationPath;
            var nextMissingIndex = _wizardAccounts.FindIndex(a => string.IsNullOrWhiteSpace(a.DestinationPath));
            if (nextMissingIndex >= 0)
            {
                _destinationAccountIndex = nextMissingIndex;
                if (!string.IsNullOrWhiteSpace(currentPath))
                    _wizardAccounts[nextMissingIndex].DestinationPath = currentPath;
            }
            else if (_destinationAccountIndex < _wizardAccounts.Count - 1)
            {
                _destinationAccountIndex++;
            }

            ShowCurrentDestinationAccount();
        }

        private void TbDestPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each change of the box text is saved to the current account, which also updates the
            // saved last path when it differs.
            SaveCurrentDestinationPath();
        }

        private void CbDestinationEmail_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by the view itself.
            if (_syncingDestinationAccountSelector)
                return;

            // Saves the box before the index moves so the typed text stays with the previous
            // account.
            SaveCurrentDestinationPath();
            if (CbDestinationEmail.SelectedItem is not WizardAccountEntry account)
                return;

            _destinationAccountIndex = _wizardAccounts.IndexOf(account);
            ShowCurrentDestinationAccount();
        }

        private void BtnBrowseDest_Click(object sender, RoutedEventArgs e)
        {
            var account = GetCurrentDestinationAccount();
            if (account == null)
                return;

            using var dialog = new FormsFolderBrowserDialog
            {
                Description            = $"Select backup destination folder for {account.Email}",
                ShowNewFolderButton    = true
            };

            // Starts from the account's own path, else the last saved one, else the default backup
            // folder.
            var preferredPath = !string.IsNullOrWhiteSpace(account.DestinationPath) ? account.DestinationPath : GetLastDestinationPath();
            dialog.SelectedPath = preferredPath;

            if (dialog.ShowDialog() == FormsDialogResult.OK)
            {
                // The chosen folder is normalised, stored, shown, and then
                // AdvanceDestinationAccount moves the editor on.
                account.DestinationPath = AppSettings.EnsureBackupContainerPath(dialog.SelectedPath);
                SaveLastDestinationPath(account.DestinationPath);
                SetDestinationPathText(account.DestinationPath);
                AdvanceDestinationAccount();
            }
        }

        /// <summary>
        /// Returns the saved last destination, or the default backup folder when none is saved.
        /// </summary>
        private string GetLastDestinationPath()
        {
            var path = AppSettingsService.Instance.Current.LastBackupDestinationPath;
            return !string.IsNullOrWhiteSpace(path) ? path : AppSettings.DefaultBackupFolder;
        }

        private void SaveLastDestinationPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            var settings = AppSettingsService.Instance.Current;
            // Skips writing settings when the path matches the stored one ignoring case.
            if (string.Equals(settings.LastBackupDestinationPath, path, StringComparison.OrdinalIgnoreCase))
                return;

            settings.LastBackupDestinationPath = path;
            AppSettingsService.Instance.Save(settings);
        }

        /// <summary>
        /// Picks the last non-blank destination in queue order.
        /// </summary>
        private void RememberLastDestinationPath()
        {
            var lastPath = _wizardAccounts.Select(a => a.DestinationPath)
                .LastOrDefault(p => !string.IsNullOrWhiteSpace(p));
            if (!string.IsNullOrWhiteSpace(lastPath))
                SaveLastDestinationPath(lastPath);
        }

        /// <summary>
        /// Source for blanks is the first non-blank destination in the queue, else the saved last
        /// path; with neither, nothing changes.
        /// </summary>
        private void ApplyLastDestinationPathToEmptyAccounts()
        {
            var existingPath = _wizardAccounts.Select(a => a.DestinationPath)
                .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
            if (string.IsNullOrWhiteSpace(existingPath))
                existingPath = AppSettingsService.Instance.Current.LastBackupDestinationPath;
            if (string.IsNullOrWhiteSpace(existingPath))
                return;

            foreach (var account in _wizardAccounts)
            {
                if (string.IsNullOrWhiteSpace(account.DestinationPath))
                    account.DestinationPath = existingPath;
            }
        }

        // ── Step pills ───────────────────────────────────────────────────────

        private void UpdateStepPills(int step)
        {
            // Step 1: account connection
            StepPill1.Style = step == 1
                ? (Style)FindResource("StepPillActiveStyle")
                : (Style)FindResource("StepPillDoneStyle");
            // Step 1 is never shown inactive: it is active on step 1 and done on every later step.
            TbStepPill1.Foreground = step == 1
                ? System.Windows.Media.Brushes.White
                : (System.Windows.Media.Brush)FindResource("AccentBlueBrush");

            // Step 2: folder selection
            StepPill2.Style = step == 2
                ? (Style)FindResource("StepPillActiveStyle")
                : step > 2
                    ? (Style)FindResource("StepPillDoneStyle")
                    : (Style)FindResource("StepPillInactiveStyle");
            // Step 2 is active on step 2, done on step 3 and inactive on step 1.
            TbStepPill2.Foreground = step == 2
                ? System.Windows.Media.Brushes.White
                : step > 2
                    ? (System.Windows.Media.Brush)FindResource("AccentBlueBrush")
                    : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

            // Step 3: options
            StepPill3.Style = step == 3
                ? (Style)FindResource("StepPillActiveStyle")
                : (Style)FindResource("StepPillInactiveStyle");
            // Step 3 has no done style; it is either active or inactive.
            TbStepPill3.Foreground = step == 3
                ? System.Windows.Media.Brushes.White
                : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        }

        private void UpdateWizardHeader(int step)
        {
            bool isBackup = _serviceMode == ServiceMode.Backup;

            // Titles and subtitles depend on both step and mode; other step values leave the
            // header as it was.
            switch (step)
            {
                case 1:
                    TbWizardTitle.Text = isBackup ? "Backup to Computer" : "Merge to Another Mailbox";
                    TbWizardSubtitle.Text = "Choose an email source and connect your IMAP account.";
                    break;
                case 2:
                    TbWizardTitle.Text = "Select Folders";
                    TbWizardSubtitle.Text = isBackup
                        ? "Choose which mailbox folders to include in your backup."
                        : "Choose which mailbox folders to copy to the destination account.";
                    break;
                case 3:
                    TbWizardTitle.Text = isBackup ? "Backup Options" : "Merge Filters";
                    TbWizardSubtitle.Text = isBackup
                        ? "Set the output format, destination path, and optional filters."
                        : "Optionally limit which messages will be merged.";
                    break;
            }
        }

        // ── Provider card / custom checkbox mutual exclusivity ───────────────

        private void CbPopular_Checked(object sender, RoutedEventArgs e)
        {
            // Turning the popular box on enables provider detection from typed domains.
            if (!_isLoaded || ProviderGrid == null) return;
            _usePopularProvider = true;
            ProviderGrid.IsEnabled = true;
            ProviderGrid.Opacity = 1.0;
        }

        private void CbPopular_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || ProviderGrid == null) return;
            _usePopularProvider = false;
            ProviderGrid.IsEnabled = true; // always keep provider cards enabled
            ProviderGrid.Opacity = 1.0;
        }

        /// <summary>
        /// Manual entry disables the provider cards and clears server, port and hint so no preset
        /// values remain.
        /// </summary>
        private void CbManual_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || ProviderGrid == null) return;
            _usePopularProvider = false;
            ProviderGrid.IsEnabled = false;
            ProviderGrid.Opacity = 0.45;
            TbImapServer.IsReadOnly = false;
            TbImapServer.Text = string.Empty;
            TbPort.Text = string.Empty;
            AppPasswordHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Re-enables the cards but does not refill the fields cleared when manual was checked.
        /// </summary>
        private void CbManual_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || ProviderGrid == null) return;
            ProviderGrid.IsEnabled = true;
            ProviderGrid.Opacity = 1.0;
        }

        private void ProviderCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border card && card.Tag is string providerId)
            {
                // Picking a card also turns on domain-based detection, then fills the form from
                // the preset.
                _selectedProvider = providerId;
                _usePopularProvider = true;
                ApplyProvider(providerId);
                TbEmail.Focus();
            }
        }

        /// <summary>
        /// Writes host, port and SSL from the preset and leaves both fields editable; the hint
        /// panel shows only when the preset has a hint.
        /// </summary>
        private void ApplyProvider(string providerId)
        {
            // Skipped when the form fields do not exist yet.
            if (TbImapServer == null) return;
            var config = GetProviderConfig(providerId);
            TbImapServer.Text = config.Host;
            TbPort.Text = config.Port.ToString();
            CbSsl.IsChecked = config.UseSsl;

            TbImapServer.IsReadOnly = false;
            TbPort.IsReadOnly = false;

            if (string.IsNullOrWhiteSpace(config.Hint))
            {
                AppPasswordHint.Visibility = Visibility.Collapsed;
                TbAppPasswordHintText.Text = string.Empty;
            }
            else
            {
                AppPasswordHint.Visibility = Visibility.Visible;
                TbAppPasswordHintText.Text = config.Hint;
            }

            ForceReadableInputs();
        }

        /// <summary>
        /// Outlook and Office365 share one entry; any unknown id, including "Others", yields an
        /// empty host, port 993 and SSL on.
        /// </summary>
        private static (string Host, int Port, bool UseSsl, string Hint) GetProviderConfig(string id)
        {
            switch (id)
            {
                case "Gmail":
                    return ("imap.gmail.com", 993, true,
                        "Gmail may require an App Password when 2-Step Verification is enabled.");
                case "Yahoo":
                    return ("imap.mail.yahoo.com", 993, true,
                        "Yahoo Mail usually requires an App Password from Account Security.");
                case "Outlook": case "Office365":
                    return ("outlook.office365.com", 993, true, null);
                case "AOL":
                    return ("imap.aol.com", 993, true,
                        "AOL Mail requires an App Password from Account Security.");
                case "iCloud":
                    return ("imap.mail.me.com", 993, true,
                        "iCloud requires an app-specific password from appleid.apple.com.");
                case "Zoho":
                    return ("imap.zoho.com", 993, true,
                        "Enable IMAP access in Zoho Mail settings before connecting.");
                case "AmazonWorkMail":
                    return ("imap.mail.us-east-1.awsapps.com", 993, true, null);
                case "GMX":
                    return ("imap.gmx.com", 993, true, "Enable IMAP in GMX settings before connecting.");
                case "Yandex":
                    return ("imap.yandex.com", 993, true, null);
                case "Mailcom":
                    return ("imap.mail.com", 993, true, null);
                default:
                    return (string.Empty, 993, true, null);
            }
        }

        // ── Email suggestions ────────────────────────────────────────────────

        private void TbEmail_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Keep the suggestion list closed when the email field is already complete.
            if (_emailEntryComplete && !string.IsNullOrWhiteSpace(TbEmail.Text))
            {
                return;
            }

            // A blank field always counts as incomplete, so the next focus can offer suggestions.
            if (string.IsNullOrWhiteSpace(TbEmail.Text))
            {
                _emailEntryComplete = false;
            }
            // Tells TbEmail_GotFocus that focus came from the mouse.
            _openSuggestionsOnFocus = true;
        }

        private void TbEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Blanking the field is the only way the complete state ends while typing.
            if (string.IsNullOrWhiteSpace(TbEmail.Text))
            {
                _emailEntryComplete = false;
            }

            // In the complete state every edit closes the popup, re-detects the provider and
            // restores the password for the new address.
            if (_emailEntryComplete)
            {
                EmailSuggestionsPopup.IsOpen = false;
                OnEmailAddressChanged();
                RestoreSavedPassword(TbEmail.Text);
                return;
            }

            // Suggestions follow typing only when the user is in the box and the text was not set
            // in code.
            if (!_suppressSuggestionUpdate && TbEmail.IsKeyboardFocusWithin)
                UpdateEmailSuggestions();
            OnEmailAddressChanged();

            // The first edit that forms a complete address switches to the complete state and
            // restores its saved password.
            if (IsCompleteEmail(TbEmail.Text.Trim()))
            {
                _emailEntryComplete = true;
                EmailSuggestionsPopup.IsOpen = false;
                RestoreSavedPassword(TbEmail.Text);
            }
        }

        private void RestoreSavedPassword(string accountId)
        {
            // Addresses are compared lower-cased; an incomplete address, or the address already
            // loaded, leaves the password alone.
            accountId = accountId?.Trim().ToLowerInvariant();
            if (!IsCompleteEmail(accountId) ||
                string.Equals(_passwordAccountId, accountId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _passwordAccountId = accountId;
            // The box is emptied first, so a failed lookup leaves it blank instead of keeping the
            // previous account's password.
            SetPassword(string.Empty);
            var result = CredentialStore.LoadPassword(accountId);
            if (result.IsSuccess)
                SetPassword(result.Value);
        }

        /// <summary>
        /// Keeps the visible text box in step while the password is shown.
        /// </summary>
        private void SetPassword(string password)
        {
            PbPassword.Password = password ?? string.Empty;
            if (CbShowPassword.IsChecked == true)
                TbPasswordVisible.Text = password ?? string.Empty;
        }

        private void TbEmail_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_emailEntryComplete)
            {
                EmailSuggestionsPopup.IsOpen = false;
                return;
            }

            // Suggestions open on focus from a mouse press or the Tab key, then the mouse flag is
            // spent.
            if (_openSuggestionsOnFocus || Keyboard.IsKeyDown(Key.Tab))
                UpdateEmailSuggestions();
            _openSuggestionsOnFocus = false;
        }

        private void TbEmail_LostFocus(object sender, RoutedEventArgs e)
        {
            // Deferred to Input priority so that, by the time it runs, focus may have moved into
            // the suggestion list, which keeps the popup open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!EmailSuggestionsList.IsKeyboardFocusWithin)
                    EmailSuggestionsPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void TbEmail_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                EmailSuggestionsPopup.IsOpen = false;
            }
            else if (e.Key == Key.Down && EmailSuggestionsPopup.IsOpen &&
                     EmailSuggestionsList.Items.Count > 0)
            {
                EmailSuggestionsList.Focus();
                EmailSuggestionsList.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Return && EmailSuggestionsPopup.IsOpen)
            {
                if (EmailSuggestionsList.SelectedItem is string selected)
                {
                    ApplyEmailSuggestion(selected);
                    e.Handled = true;
                }
            }
        }

        private void EmailSuggestionsList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Climbs from the clicked element to its ListBoxItem, so clicks on any part of an item
            // count.
            var element = e.OriginalSource as System.Windows.DependencyObject;
            while (element != null && !(element is ListBoxItem))
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);

            if (element is ListBoxItem item && item.Content is string email)
                ApplyEmailSuggestion(email);
        }

        private void ApplyEmailSuggestion(string email)
        {
            // The flag keeps this write from reopening suggestions; the completed address also
            // triggers provider detection and password restore in TbEmail_TextChanged.
            _suppressSuggestionUpdate = true;
            TbEmail.Text = email;
            _suppressSuggestionUpdate = false;
            // Marked complete after the write so the list stays shut even for an address
            // IsCompleteEmail rejects.
            _emailEntryComplete = true;
            EmailSuggestionsPopup.IsOpen = false;
            OnEmailAddressChanged();
            // Puts the caret after the inserted address before returning focus to the box.
            TbEmail.CaretIndex = TbEmail.Text.Length;
            TbEmail.Focus();
        }

        private void UpdateEmailSuggestions()
        {
            // Each guard closes the popup: complete entry, no keyboard focus in the box, or no
            // recent addresses.
            if (_emailEntryComplete)
            {
                EmailSuggestionsPopup.IsOpen = false;
                return;
            }

            if (!TbEmail.IsKeyboardFocusWithin)
            {
                EmailSuggestionsPopup.IsOpen = false;
                return;
            }

            if (_recentEmails == null || _recentEmails.Count == 0)
            {
                EmailSuggestionsPopup.IsOpen = false;
                return;
            }

            var query = TbEmail.Text.Trim();
            List<string> matches;

            // An empty query shows the first three recent addresses.
            if (string.IsNullOrEmpty(query))
            {
                // Nothing typed — show the 3 most recent
                matches = _recentEmails.Take(3).ToList();
            }
            else
            {
                matches = _recentEmails
                    .Where(e => e.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(3)
                    .ToList();
            }

            if (matches.Count == 0)
            {
                EmailSuggestionsPopup.IsOpen = false;
                return;
            }

            // A new list is assigned each time, so the ListBox reads it fresh.
            EmailSuggestionsList.ItemsSource = matches;
            EmailSuggestionsPopup.IsOpen = true;
        }

        private static bool IsCompleteEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
                return false;

            int at = email.IndexOf('@');
            int dot = email.LastIndexOf('.');
            return at > 0 && dot > at + 1 && dot < email.Length - 1;
        }

        private void OnEmailAddressChanged()
        {
            ForceReadableInputs();

            // Lower-cased before detection; without an '@' or with detection off nothing changes.
            var email = TbEmail.Text.Trim().ToLowerInvariant();
            if (!email.Contains("@") || !_usePopularProvider) return;

            // Takes the text between the first '@' and any next one as the domain; an unrecognised
            // domain keeps the current server settings.
            var domain = email.Split('@')[1];
            var detectedProvider = DetectProviderFromDomain(domain);
            if (!string.IsNullOrEmpty(detectedProvider))
            {
                _selectedProvider = detectedProvider;
                ApplyProvider(detectedProvider);
            }
        }

        // ── Recent emails ────────────────────────────────────────────────────

        private void LoadRecentEmails()
        {
            // A missing saved list becomes an empty one.
            _recentEmails = AppSettingsService.Instance.Current.RecentEmailAddresses ?? new List<string>();
        }

        /// <summary>
        /// Moves the address to the front, drops case-insensitive duplicates, trims to three and
        /// saves settings. E.g. [b, c, d] plus "C" gives [C, b, d].
        /// </summary>
        private void RememberEmail(string email)
        {
            email = email?.Trim();
            if (string.IsNullOrWhiteSpace(email)) return;

            var s = AppSettingsService.Instance.Current;
            var recent = s.RecentEmailAddresses ?? new List<string>();
            recent.RemoveAll(e => e.Equals(email, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, email);
            while (recent.Count > 3) recent.RemoveAt(recent.Count - 1);
            s.RecentEmailAddresses = recent;
            AppSettingsService.Instance.Save(s);
            _recentEmails = recent;
        }

        /// <summary>
        /// Exact domain matches only, except any domain starting "yahoo."; the domain arrives
        /// lower-cased from OnEmailAddressChanged, and null means unrecognised.
        /// </summary>
        private static string DetectProviderFromDomain(string domain)
        {
            if (domain == "gmail.com" || domain == "googlemail.com") return "Gmail";
            if (domain == "outlook.com" || domain == "hotmail.com" || domain == "live.com" || domain == "msn.com") return "Outlook";
            if (domain.StartsWith("yahoo.")) return "Yahoo";
            if (domain == "aol.com") return "AOL";
            if (domain == "icloud.com" || domain == "me.com" || domain == "mac.com") return "iCloud";
            if (domain == "zoho.com" || domain == "zohomail.com") return "Zoho";
            if (domain == "gmx.com" || domain == "gmx.net" || domain == "gmx.de") return "GMX";
            if (domain == "yandex.com" || domain == "yandex.ru" || domain == "ya.ru") return "Yandex";
            if (domain == "mail.com") return "Mailcom";
            return null;
        }

        // ── Password toggle ──────────────────────────────────────────────────

        private void CbShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // Copies the hidden password into the plain box before swapping which one is visible.
            TbPasswordVisible.Text = PbPassword.Password;
            TbPasswordVisible.Visibility = Visibility.Visible;
            PbPassword.Visibility = Visibility.Collapsed;
            ForceReadableInputs();
        }

        private void CbShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            // Copies edits made while visible back into the PasswordBox, then empties the plain
            // box so it holds no copy once hidden.
            PbPassword.Password = TbPasswordVisible.Text;
            PbPassword.Visibility = Visibility.Visible;
            TbPasswordVisible.Visibility = Visibility.Collapsed;
            TbPasswordVisible.Text = string.Empty;
            ForceReadableInputs();
        }

        // ── SSL/port toggle ──────────────────────────────────────────────────

        private void CbSsl_Checked(object sender, RoutedEventArgs e)
        {
            // 993 is the standard port for IMAP over implicit TLS and 143 the plain IMAP port; the
            // swap happens only when the port holds the other default, so custom ports stay as
            // typed.
            if (!_isLoaded || TbPort == null) return;
            if (TbPort.Text == "143") TbPort.Text = "993";
        }

        private void CbSsl_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || TbPort == null) return;
            if (TbPort.Text == "993") TbPort.Text = "143";
        }

        private void TbPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed input that is not all digits; TryBuildAccountFromForm still checks the
            // final value.
            e.Handled = !Regex.IsMatch(e.Text, "^\\d+$");
        }

        // ── Reset / Test connection ──────────────────────────────────────────

        private void BtnResetAccount_Click(object sender, RoutedEventArgs e)
        {
            // The reset button also empties the account queue.
            ResetAccountFields(clearWizardQueue: true);
        }

        /// <summary>
        /// Clears the form and every step-2 and step-3 option back to defaults; the queue is
        /// emptied only when asked.
        /// </summary>
        private void ResetAccountFields(bool clearWizardQueue = false)
        {
            if (clearWizardQueue)
                ClearWizardAccountQueue();

            _suppressSuggestionUpdate = true;
            // Guarded so clearing the text does not reopen suggestions.
            TbEmail.Text = string.Empty;
            _suppressSuggestionUpdate = false;
            PbPassword.Password = string.Empty;
            TbPasswordVisible.Text = string.Empty;
            _passwordAccountId = null;
            CbShowPassword.IsChecked = false;
            PbPassword.Visibility = Visibility.Visible;
            TbPasswordVisible.Visibility = Visibility.Collapsed;
            _emailEntryComplete = false;
            _openSuggestionsOnFocus = false;
            EmailSuggestionsPopup.IsOpen = false;

            _selectedProvider = "Gmail";
            // Restores the default preset with domain detection switched on.
            _usePopularProvider = true;
            ApplyProvider("Gmail");

            // A reset form cannot pass an earlier test's folders to the next address.
            _cachedServerFolders = null;
            _folders.Clear();
            TbFolderLoadStatus.Text = string.Empty;
            FolderLoadingBar.Visibility = Visibility.Collapsed;
            TestingPanel.Visibility = Visibility.Collapsed;
            ClearConnectionStatus();
            BtnTestConnection.IsEnabled = true;
            BtnLoadFolders.IsEnabled = true;

            _selectedFormat = "PST";
            HighlightFormatCard("PST");
            PstSplitPanel.Visibility = Visibility.Visible;
            CbSplitPst.IsChecked = false;
            SplitSizePanel.Visibility = Visibility.Collapsed;

            // Redraws destinations for whatever remains in the queue.
            RefreshDestinationAccounts();

            CbDateRange.IsChecked = false;
            DateRangePanel.Visibility = Visibility.Collapsed;
            DpDateFrom.SelectedDate = null;
            DpDateTo.SelectedDate = null;
            CbSkipDups.IsChecked = AppSettingsService.Instance.Current.SkipDuplicates;

            ForceReadableInputs();
            UpdateTotalEmailsDisplay();
            UpdateAddEmailsButtonState();
        }

        /// <summary>
        /// Emptying the queue also drops the first-connection flag, which disables adding more
        /// addresses until another test succeeds.
        /// </summary>
        private void ClearWizardAccountQueue()
        {
            _wizardAccounts.Clear();
            _selectedFolderAccount = null;
            _folders.Clear();
            _hasSuccessfulFirstConnection = false;
            _currentFormConnectionVerified = false;
            RefreshFolderAccountSelector();
            RefreshDestinationAccounts();
            UpdateTotalEmailsDisplay();
            UpdateAddEmailsButtonState();
        }

        /// <summary>
        /// Shows the number of queued accounts, not messages; two accounts read "total emails = 2",
        /// and none hides the label.
        /// </summary>
        private void UpdateTotalEmailsDisplay()
        {
            if (TbTotalEmails == null)
                return;

            var count = _wizardAccounts.Count;
            if (count <= 0)
            {
                TbTotalEmails.Visibility = Visibility.Collapsed;
                return;
            }

            TbTotalEmails.Text = $"total emails = {count}";
            TbTotalEmails.Visibility = Visibility.Visible;
        }

        private void UpdateAddEmailsButtonState()
        {
            if (BtnAddEmails != null)
                BtnAddEmails.IsEnabled = _hasSuccessfulFirstConnection;
        }

        /// <summary>
        /// Only the email box decides whether the form counts as filled.
        /// </summary>
        private bool HasAccountFormData()
        {
            return !string.IsNullOrWhiteSpace(TbEmail?.Text);
        }

        /// <summary>
        /// Validates email, password, host and port in that order and stops at the first problem.
        /// The password comes from whichever box is showing, and the port must parse within
        /// 1–65535: "993" passes, while "0" and "70000" fail.
        /// </summary>
        private bool TryBuildAccountFromForm(out WizardAccountEntry entry, out string error)
        {
            entry = null;
            error = null;

            var email = TbEmail.Text.Trim();
            var password = CbShowPassword.IsChecked == true ? TbPasswordVisible.Text : PbPassword.Password;
            var host = TbImapServer.Text.Trim();
            var portText = TbPort.Text.Trim();

            if (string.IsNullOrWhiteSpace(email))
            {
                error = "Please enter an email address.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                error = "Please enter a password or app password.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(host))
            {
                error = "Please enter an IMAP server address.";
                return false;
            }

            if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
            {
                error = "Please enter a valid IMAP port (1–65535).";
                return false;
            }

            // The cached folders belong to the address that was tested; another address typed since
            // then gets none, and step 2 loads its own.
            var cachedFolders = string.Equals(_cachedServerFoldersEmail, email, StringComparison.OrdinalIgnoreCase)
                ? _cachedServerFolders : null;
            // Builds the folder list from the cached server folders when they apply, otherwise
            // empty so step 2 loads them.
            entry = new WizardAccountEntry
            {
                Email = email,
                Password = password,
                ImapHost = host,
                Port = port,
                UseSsl = CbSsl.IsChecked == true,
                CachedFolders = cachedFolders?.ToList() ?? new List<FolderItem>(),
                Folders = new ObservableCollection<FolderCheckItem>(
                    cachedFolders != null ? CreateFolderCheckItems(cachedFolders) : Enumerable.Empty<FolderCheckItem>())
            };
            return true;
        }

        private bool TryAddAccountFromForm(bool allowWithoutConnectionTest, out string error)
        {
            error = null;
            // Callers that pass false need a tested form; the default path accepts untested forms.
            if (!allowWithoutConnectionTest && !_currentFormConnectionVerified)
            {
                error = "Test the connection for this email before adding it.";
                return false;
            }

            if (!TryBuildAccountFromForm(out var entry, out error))
                return false;

            var index = _wizardAccounts.FindIndex(a =>
                a.Email.Equals(entry.Email, StringComparison.OrdinalIgnoreCase));

            // Re-adding a queued email (compared without case) replaces the entry in place. It
            // keeps the old destination, and keeps the old folders, with the user's ticks,
            // whenever it has some.
            if (index >= 0)
            {
                if (_wizardAccounts[index].Folders.Count > 0)
                {
                    entry.CachedFolders = _wizardAccounts[index].CachedFolders;
                    entry.Folders = _wizardAccounts[index].Folders;
                }

                entry.DestinationPath = _wizardAccounts[index].DestinationPath;
                _wizardAccounts[index] = entry;
            }
            else
            {
                _wizardAccounts.Add(entry);
            }

            // The verification covers one add only.
            _currentFormConnectionVerified = false;
            // Rebinds both step-2 and step-3 account selectors so the new or replaced entry
            // appears.
            RefreshFolderAccountSelector();
            RefreshDestinationAccounts();
            return true;
        }

        /// <summary>
        /// Clears address and password but keeps server, port and SSL, so another address on the
        /// same server needs only email and password.
        /// </summary>
        private void ClearFormForNextAccount()
        {
            _suppressSuggestionUpdate = true;
            TbEmail.Text = string.Empty;
            _suppressSuggestionUpdate = false;
            PbPassword.Password = string.Empty;
            TbPasswordVisible.Text = string.Empty;
            _passwordAccountId = null;
            CbShowPassword.IsChecked = false;
            PbPassword.Visibility = Visibility.Visible;
            TbPasswordVisible.Visibility = Visibility.Collapsed;
            _emailEntryComplete = false;
            _openSuggestionsOnFocus = false;
            EmailSuggestionsPopup.IsOpen = false;
            _currentFormConnectionVerified = false;

            // The next address must not pick up the previous test's folders.
            _cachedServerFolders = null;

            ForceReadableInputs();
        }

        private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            var email = TbEmail.Text.Trim();
            var password = CbShowPassword.IsChecked == true ? TbPasswordVisible.Text : PbPassword.Password;
            var host = TbImapServer.Text.Trim();
            var port = TbPort.Text.Trim();
            var useSsl = CbSsl.IsChecked == true;

            // Checks only that each field has text; TryBuildAccountFromForm validates the values
            // properly when the account is queued.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password) ||
                string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(port))
            {
                SetConnectionStatus(false);
                System.Windows.MessageBox.Show(
                    "Please fill in Email Address, Password, IMAP Server, and Port.",
                    "Missing Fields", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            BtnTestConnection.IsEnabled = false;
            ClearConnectionStatus();
            TestingPanel.Visibility = Visibility.Visible;
            // Lets the testing panel paint before the network call.
            await FlushUiAsync();

            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(45));

                var result = await ImapClientWrapper.GetFoldersWithCountsAsync(
                    host, int.TryParse(port, out var p) ? p : 993, useSsl,
                    email, password, cts.Token).ConfigureAwait(true);

                if (result.IsFailure)
                {
                    SetConnectionStatus(false);
                    System.Windows.MessageBox.Show(result.ErrorMessage, "Test Connection",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // The folder list is cached with its address so only that address reuses it.
                _cachedServerFolders = result.Value;
                _cachedServerFoldersEmail = email;
                RememberEmail(email);
                // Password save failure only warns; the test still counts as successful.
                var passwordSaveResult = CredentialStore.SavePassword(email, password);
                if (passwordSaveResult.IsFailure)
                {
                    System.Windows.MessageBox.Show(
                        "The connection succeeded, but the password could not be remembered.\n\n" +
                        passwordSaveResult.ErrorMessage,
                        "Password Not Saved", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
                // Marks this password as already loaded so the text-change handler does not reload
                // it.
                _passwordAccountId = email.Trim().ToLowerInvariant();
                _hasSuccessfulFirstConnection = true;
                _currentFormConnectionVerified = true;
                // A successful test queues the account at once; re-testing a queued address
                // replaces its entry in place.
                if (!TryAddAccountFromForm(allowWithoutConnectionTest: true, out var addError))
                {
                    _currentFormConnectionVerified = false;
                    SetConnectionStatus(false);
                    System.Windows.MessageBox.Show(
                        addError ?? "Could not add this email to the list.",
                        "Test Connection", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                SetConnectionStatus(true);
                UpdateTotalEmailsDisplay();
                UpdateAddEmailsButtonState();
            }
            catch (OperationCanceledException)
            {
                // Timeouts and other exceptions show only the failed status, with no message box.
                _currentFormConnectionVerified = false;
                SetConnectionStatus(false);
            }
            catch (Exception)
            {
                _currentFormConnectionVerified = false;
                SetConnectionStatus(false);
            }
            finally
            {
                // Hides the testing panel and re-enables the button on every path.
                TestingPanel.Visibility = Visibility.Collapsed;
                BtnTestConnection.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows fixed text and a fixed colour for success or failure; does nothing when the label
        /// does not exist.
        /// </summary>
        private void SetConnectionStatus(bool success)
        {
            if (TbConnectionStatus == null) return;
            TbConnectionStatus.Visibility = Visibility.Visible;
            if (success)
            {
                TbConnectionStatus.Text = "Connection establish";
                TbConnectionStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
            }
            else
            {
                TbConnectionStatus.Text = "connection failed";
                TbConnectionStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
            }
        }

        private void ClearConnectionStatus()
        {
            if (TbConnectionStatus == null) return;
            TbConnectionStatus.Text = string.Empty;
            TbConnectionStatus.Visibility = Visibility.Collapsed;
        }

        // ── Readable input enforcement ───────────────────────────────────────

        private void ForceReadableInputs()
        {
            ApplyThemeAwareTextBoxColors(TbEmail);
            ApplyThemeAwareTextBoxColors(TbPasswordVisible);
            ApplyThemeAwareTextBoxColors(TbImapServer);
            ApplyThemeAwareTextBoxColors(TbPort);

            if (PbPassword != null)
            {
                // Resource references follow later theme changes instead of copying one brush.
                PbPassword.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
                PbPassword.SetResourceReference(Control.BackgroundProperty, "InputBackgroundBrush");
                PbPassword.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimaryBrush");
                PbPassword.FontWeight = FontWeights.Bold;
            }
        }

        /// <summary>
        /// Gives a TextBox the same theme-bound foreground, background, caret brush and bold
        /// weight; null is ignored.
        /// </summary>
        private static void ApplyThemeAwareTextBoxColors(TextBox textBox)
        {
            if (textBox == null) return;
            textBox.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            textBox.SetResourceReference(Control.BackgroundProperty, "InputBackgroundBrush");
            textBox.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "TextPrimaryBrush");
            textBox.FontWeight = FontWeights.Bold;
        }
    }
}

/*
 * Hosts one content area and swaps pages into it by a string tag, while the sidebar button styles
 * and the header text follow that tag. Page views are created on first use and kept in fields, so
 * going back to a page shows the same instance with its state. HomeView serves the home, source,
 * folder and options tags, which only scroll it to a section. The backup and merge flows relabel
 * and retag the same sidebar buttons through UpdateServiceNavigation, so a button's Tag decides
 * where a click leads. After loading, the local license is read, and closing asks for
 * confirmation, with an extra warning while a job runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ImapBackupTool.UI.Services;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Core.Licensing;


namespace ImapBackupTool.UI.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sidebar buttons whose Style is toggled by SetActiveNav; a button left out of this list
        /// keeps whatever style it has.
        /// </summary>
        private readonly List<Button> _navButtons;
        /// <summary>
        /// Each view field stays null until its page is first needed, and the merge cases in
        /// NavigateTo rely on that null to tell whether the merge flow has started.
        /// </summary>
        private HomeView?              _homeView;
        private EmailAccountsView?     _emailAccountsView;
        private BackupProgressView?    _backupProgressView;
        private MergeDestinationView?  _mergeDestinationView;
        private ImapMergeProgressView? _mergeProgressView;
        private ReportsView?           _reportsView;
        private SettingsView?          _settingsView;
        private HelpView?              _helpView;
        private AboutView?             _aboutView;

        private string _activeTag = "Home";

        public MainWindow()
        {
            // Must run before the list below is built, since the button fields it reads are
            // created by InitializeComponent.
            InitializeComponent();

            _navButtons = new List<Button>
            {
                BtnHome, BtnEmailAccounts, BtnSourceAccount, BtnSelectFolders, BtnBackupOptions, BtnBackup, BtnReports, BtnSettings, BtnAbout
            };

            // Navigate to home on start
            NavigateTo("Home");

            // License loading is deferred to Loaded so the asynchronous read does not hold up
            // construction of the window.
            Loaded += OnMainWindowLoaded;
        }

        /// <summary>
        /// Declared async void to match the event handler signature; it unsubscribes itself first
        /// so the license load runs once even if Loaded is raised again.
        /// </summary>
        private async void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnMainWindowLoaded;

            // ConfigureAwait(true) resumes on the UI thread, so the policy is configured on the
            // dispatcher thread and only after the local license has been read.
            await LicenseService.Shared.LoadLocalLicenseAsync().ConfigureAwait(true);
            CommercialModePolicy.Configure(LicenseService.Shared.IsActivated);
        }

        /// <summary>
        /// Shared by the sidebar buttons: the Tag is the route, so retagging a button redirects it.
        /// Only a Home click passes preserveHomeWorkflow as true; closing a utility page or
        /// completing activation goes Home with false.
        /// </summary>
        private void NavButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                NavigateTo(tag, tag == "Home");
            }
        }

        /// <summary>
        /// Updates the highlight, header and close button before swapping content; the close button
        /// shows only for Settings, Help and About. A tag with no case below still restyles the
        /// sidebar but leaves the current content in place.
        /// </summary>
        private void NavigateTo(string tag, bool preserveHomeWorkflow = false)
        {
            _activeTag = tag;
            SetActiveNav(tag);
            UpdatePageHeader(tag);
            BtnClosePage.Visibility = tag == "Settings" || tag == "Help" || tag == "About"
                                          ? Visibility.Visible
                                          : Visibility.Collapsed;

            switch (tag)
            {
                case "Home":
                    _homeView ??= new HomeView();
                    // Going Home hides the workflow buttons and disables the run button before
                    // HomeView resets to its welcome state.
                    ResetServiceNavigation();
                    _homeView.ResetToWelcome(preserveHomeWorkflow);
                    MainContentHost.Content = _homeView;
                    break;
                case "SourceAccount":
                    // GetHomeView creates the view if needed, so _homeView is non-null on the next
                    // line.
                    MainContentHost.Content = GetHomeView();
                    _homeView!.ScrollToSourceAccount();
                    break;
                case "EmailAccounts":
                    _emailAccountsView ??= new EmailAccountsView();
                    MainContentHost.Content = _emailAccountsView;
                    break;
                case "SelectFolders":
                    _homeView ??= new HomeView();
                    MainContentHost.Content = _homeView;
                    _homeView.ScrollToFolders();
                    break;
                case "BackupOptions":
                    _homeView ??= new HomeView();
                    MainContentHost.Content = _homeView;
                    _homeView.ScrollToBackupOptions();
                    break;
                case "MergeOptions":
                    NavigateToMergeOptions();
                    break;
                case "Backup":
                    // A running backup is shown untouched. Otherwise, if HomeView exists and the
                    // progress view already holds a configuration, the current HomeView settings
                    // are pushed into it; in every other case the display is only refreshed.
                    _backupProgressView ??= new BackupProgressView();
                    // Only reconfigure from HomeView when no backup is running.
                    if (!_backupProgressView.IsBackupInProgress)
                    {
                        if (_homeView != null && _backupProgressView.HasConfiguration)
                            _homeView.SyncBackupConfiguration(_backupProgressView);
                        else
                            _backupProgressView.RefreshDisplay();
                    }
                    MainContentHost.Content = _backupProgressView;
                    break;
                case "MergeDestination":
                    // The destination view exists only after NavigateToMergeDestination has run;
                    // until then this tag falls back to the merge filters, and the break inside
                    // the if leaves the switch.
                    if (_mergeDestinationView == null)
                    {
                        NavigateToMergeOptions();
                        break;
                    }
                    MainContentHost.Content = _mergeDestinationView;
                    break;
                case "MergeProgress":
                    // Same fallback as above: before NavigateToMergeProgress has created the view,
                    // the merge filters are shown instead.
                    if (_mergeProgressView == null)
                    {
                        NavigateToMergeOptions();
                        break;
                    }
                    MainContentHost.Content = _mergeProgressView;
                    break;
                case "Reports":
                    _reportsView ??= new ReportsView();
                    MainContentHost.Content = _reportsView;
                    break;
                case "Settings":
                    _settingsView ??= new SettingsView();
                    MainContentHost.Content = _settingsView;
                    break;
                case "Help":
                    _helpView ??= new HelpView();
                    MainContentHost.Content = _helpView;
                    break;
                case "About":
                    _aboutView ??= new AboutView();
                    MainContentHost.Content = _aboutView;
                    break;
            }
        }

        /// <summary>
        /// Matches each button's current Tag, so a retagged button lights up for its new page; for
        /// example, BtnBackup tagged "MergeDestination" becomes active on the destination page.
        /// FindResource throws if either style key is missing.
        /// </summary>
        private void SetActiveNav(string activeTag)
        {
            foreach (var btn in _navButtons)
            {
                if (btn.Tag is string tag && tag == activeTag)
                    btn.Style = (Style)FindResource("NavButtonActiveStyle");
                else
                    btn.Style = (Style)FindResource("NavButtonStyle");
            }
        }

        /// <summary>
        /// Tags without a case here, such as "SourceAccount", leave the previous title and subtitle
        /// in place.
        /// </summary>
        private void UpdatePageHeader(string tag)
        {
            switch (tag)
            {
                case "Home":
                    TbPageTitle.Text = "Choose a Service";
                    TbPageSubtitle.Text = "Choose whether to back up email locally or merge it into another mailbox.";
                    break;
                case "EmailAccounts":
                    TbPageTitle.Text    = "Email Accounts";
                    TbPageSubtitle.Text = "Manage your saved IMAP email accounts.";
                    break;
                case "SelectFolders":
                    TbPageTitle.Text    = "Select Folders";
                    TbPageSubtitle.Text = "Choose which mailbox folders to include in your backup.";
                    break;
                case "BackupOptions":
                    TbPageTitle.Text    = "Backup Options";
                    TbPageSubtitle.Text = "Configure output format, destination path, and filters.";
                    break;
                case "MergeOptions":
                    TbPageTitle.Text = "Merge Filters";
                    TbPageSubtitle.Text = "Optionally limit which messages will be merged.";
                    break;
                case "Backup":
                    TbPageTitle.Text    = "Backup";
                    TbPageSubtitle.Text = "Run and monitor your email backup job.";
                    break;
                case "MergeDestination":
                    TbPageTitle.Text = "IMAP Merge Destination";
                    TbPageSubtitle.Text = "Connect the mailbox that will receive the selected source emails.";
                    break;
                case "MergeProgress":
                    TbPageTitle.Text = "IMAP to IMAP Merge";
                    TbPageSubtitle.Text = "Copying selected email data directly between IMAP mailboxes.";
                    break;
                case "Reports":
                    TbPageTitle.Text    = "Reports";
                    TbPageSubtitle.Text = "View backup history, statistics, and job results.";
                    break;
                case "Settings":
                    TbPageTitle.Text    = "Settings";
                    TbPageSubtitle.Text = "Configure general, security, and notification preferences.";
                    break;
                case "Help":
                    TbPageTitle.Text    = "Help";
                    TbPageSubtitle.Text = "Documentation, FAQs, and IMAP setup guides.";
                    break;
                case "About":
                    TbPageTitle.Text    = "About Us";
                    TbPageSubtitle.Text = "Version information, credits, and license.";
                    break;
            }
        }

        private void BtnBuyNow_Click(object sender, RoutedEventArgs e)
        {
            PurchaseLinks.OpenPurchaseWebsite();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            ShowActivation(LicenseService.Shared);
        }

        /// <summary>
        /// Shown outside the tag routing: the content and header are replaced, but _activeTag and
        /// the sidebar styles stay as they were. A null service falls back to the shared instance,
        /// and completing activation returns Home.
        /// </summary>
        public void ShowActivation(LicenseService licenseService)
        {
            var view = new ActivationView(licenseService ?? LicenseService.Shared);
            view.ActivationCompleted += (_, _) =>
            {
                NavigateTo("Home");
            };

            MainContentHost.Content = view;
            TbPageTitle.Text        = "Activate Imap Migration Tool";
            TbPageSubtitle.Text     = "Enter your license key to unlock the full version.";
            BtnClosePage.Visibility = Visibility.Visible;
        }

        private void BtnClosePage_Click(object sender, RoutedEventArgs e)
        {
            CloseUtilityPage();
        }

        public void NavigateViaTag(string tag)
        {
             NavigateTo(tag);
        }

        /// <summary>
        /// Starts the job before the page is shown, then enables the run button, because a
        /// configuration now exists.
        /// </summary>
        public void NavigateToBackup(global::BackupParams parameters)
        {
            _backupProgressView ??= new BackupProgressView();
            _backupProgressView.StartBackup(parameters);

            // Update nav state to show "Backup" as active
            _activeTag = "Backup";
            BtnBackup.IsEnabled = true;
            SetActiveNav("Backup");
            UpdatePageHeader("Backup");

            MainContentHost.Content = _backupProgressView;
        }

        public void NavigateToMultipleBackup(List<global::BackupParams> parameters)
        {
            // A null or empty list changes nothing: no view is created and the page stays as it
            // is.
            if (parameters == null || parameters.Count == 0) return;

            _backupProgressView ??= new BackupProgressView();
            // The multi-account mode is read from the current settings at the moment the run
            // starts.
            var mode = AppSettingsService.Instance.Current.MultiAccountBackupMode;
            _backupProgressView.StartMultipleBackup(parameters, mode);

            _activeTag = "Backup";
            BtnBackup.IsEnabled = true;
            SetActiveNav("Backup");
            UpdatePageHeader("Backup");

            MainContentHost.Content = _backupProgressView;
        }

        /// <summary>
        /// A null options value is ignored. Otherwise the source is loaded into the cached view
        /// again on each call, and the run button is relabelled and retagged so that later clicks
        /// return to the destination page.
        /// </summary>
        public void NavigateToMergeDestination(ImapMergeOptions? options)
        {
            if (options == null)
                return;

            _mergeDestinationView ??= new MergeDestinationView();
            _mergeDestinationView.LoadSource(options);
            _activeTag = "MergeDestination";
            TbRunNav.Text = "Merge Destination";
            BtnBackup.Tag = "MergeDestination";
            BtnBackup.IsEnabled = true;
            SetActiveNav(_activeTag);
            UpdatePageHeader(_activeTag);
            MainContentHost.Content = _mergeDestinationView;
        }

        /// <summary>
        /// The merge filters live in HomeView's options section, so this shows HomeView and scrolls
        /// there rather than using a separate page.
        /// </summary>
        public void NavigateToMergeOptions()
        {
            _activeTag = "MergeOptions";
            SetActiveNav(_activeTag);
            UpdatePageHeader(_activeTag);
            MainContentHost.Content = GetHomeView();
            _homeView!.ScrollToBackupOptions();
        }

        /// <summary>
        /// Step selects the highlighted button: 1 gives SourceAccount, 2 gives SelectFolders, and 3
        /// gives BackupOptions or MergeOptions. Any other step, such as 0 or 4, highlights Home.
        /// The run button is enabled for a backup only when the progress view has a configuration,
        /// and for a merge once a destination view exists.
        /// </summary>
        public void UpdateServiceNavigation(bool backup, int step)
        {
            ShowWorkflowNavigation();
            TbSourceAccountNav.Text = backup ? "Backup Source" : "Merge Source";
            TbSelectFoldersNav.Text = backup ? "Backup Folders" : "Merge Folders";
            TbOptionsNav.Text = backup ? "Backup Options" : "Merge Filters";
            TbRunNav.Text = backup ? "Backup Status" : "Merge Destination";
            BtnBackupOptions.Tag = backup ? "BackupOptions" : "MergeOptions";
            BtnBackup.Tag = backup ? "Backup" : "MergeDestination";
            BtnBackup.IsEnabled = backup ? _backupProgressView != null && _backupProgressView.HasConfiguration
                                         : _mergeDestinationView != null;
            string activeTag = step switch
            {
                1 => "SourceAccount",
                2 => "SelectFolders",
                3 => backup ? "BackupOptions" : "MergeOptions",
                _ => "Home"
            };
            _activeTag = activeTag;
            SetActiveNav(activeTag);
            UpdateServiceHeader(backup, step);
        }

        /// <summary>
        /// Hides the workflow buttons but keeps their labels and tags, which
        /// UpdateServiceNavigation sets again the next time they are shown.
        /// </summary>
        public void ResetServiceNavigation()
        {
            BtnSelectFolders.Visibility = Visibility.Collapsed;
            BtnSourceAccount.Visibility = Visibility.Collapsed;
            BtnBackupOptions.Visibility = Visibility.Collapsed;
            BtnBackup.Visibility        = Visibility.Collapsed;
            BtnBackup.IsEnabled         = false;
            _activeTag                  = "Home";
            SetActiveNav("Home");
            UpdatePageHeader("Home");
        }

        private void ShowWorkflowNavigation()
        {
            BtnSelectFolders.Visibility = Visibility.Visible;
            BtnSourceAccount.Visibility = Visibility.Visible;
            BtnBackupOptions.Visibility = Visibility.Visible;
            BtnBackup.Visibility        = Visibility.Visible;
        }

        /// <summary>
        /// Step 3 and any other value fall through to the options header, so for example step 5 in
        /// a merge shows "Merge Filters".
        /// </summary>
        private void UpdateServiceHeader(bool backup, int step)
        {
            if (step == 1)
            {
                TbPageTitle.Text = backup ? "Backup Source Account" : "Merge Source Account";
                TbPageSubtitle.Text = "Connect and verify the source IMAP account.";
            }
            else if (step == 2)
            {
                TbPageTitle.Text = backup ? "Backup Folders" : "Merge Folders";
                TbPageSubtitle.Text = backup
                    ? "Choose which mailbox folders to save."
                    : "Choose which mailbox folders to copy to the destination account.";
            }
            else
            {
                UpdatePageHeader(backup ? "BackupOptions" : "MergeOptions");
            }
        }

        /// <summary>
        /// A null options value is ignored. The page is shown and the run button retagged before
        /// StartMerge, so the merge begins on the visible view.
        /// </summary>
        public void NavigateToMergeProgress(ImapMergeOptions? options)
        {
            if (options == null) return;

            _mergeProgressView ??= new ImapMergeProgressView();
            _activeTag = "MergeProgress";
            TbRunNav.Text = "Merge Progress";
            BtnBackup.Tag = "MergeProgress";
            BtnBackup.IsEnabled = true;
            SetActiveNav(_activeTag);
            UpdatePageHeader(_activeTag);
            MainContentHost.Content = _mergeProgressView;
            _mergeProgressView.StartMerge(options);
        }

        public void CloseUtilityPage() => NavigateTo("Home");

        public HomeView GetHomeView()
        {
            _homeView ??= new HomeView();
            return _homeView;
        }

        private void BtnHelpTop_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo("Help");
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The base call raises any Closing handlers before the checks below, which may still
            // set Cancel.
            base.OnClosing(e);

            // Warn if an operation is in progress.
            bool backupRunning = _backupProgressView?.IsBackupInProgress  == true;
            bool mergeRunning  = _mergeProgressView?.IsMergeInProgress   == true;

            if (backupRunning || mergeRunning)
            {
                // If both jobs are running, the message names only the merge.
                string what = mergeRunning ? "IMAP merge" : "backup";
                var warn = MessageBox.Show(
                    $"An {what} is still running. Exit anyway?",
                    "Operation In Progress",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation);

                if (warn != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Show the exit confirmation dialog.
            var dlg = new ExitConfirmDialog { Owner = this };
            // The exit confirmation is always shown, also after the in-progress warning was
            // accepted. Declining it keeps the window open, and a running merge goes on.
            dlg.ShowDialog();
            // Only a running merge is cancelled here once exit is confirmed; declining the dialog
            // cancels the close.
            if (!dlg.ShouldExit)
                e.Cancel = true;
            // User confirmed both — cancel the background merge before exiting.
            else if (mergeRunning)
                _mergeProgressView!.CancelMerge();
        }
    }
}

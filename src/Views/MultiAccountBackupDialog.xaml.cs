/*
 * Lets the user pick several saved accounts and turns them into one list of backup settings. On
 * load it reads all accounts from the database, sorted by email, and makes a row for each,
 * pre-selected only when a password is stored for it. The select-all checkbox and the row
 * checkboxes keep each other in step through a guard flag. Continue checks the selection and
 * destination, asks for an export layout, loads each password and builds one BackupParams per row,
 * which the caller reads from BackupParamsList after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Storage;
using ImapBackupTool.UI.Services;
using MessageBox = System.Windows.MessageBox;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace ImapBackupTool.UI.Views
{
    public partial class MultiAccountBackupDialog : System.Windows.Window
    {
        private readonly System.Collections.ObjectModel.ObservableCollection<MultiAccountRow> _rows = new();
        /// <summary>
        /// True while UpdateSelectAllCheckbox sets the select-all box from code, so
        /// CbSelectAll_Changed ignores the change events this causes instead of rewriting every
        /// row.
        /// </summary>
        private bool _syncingSelectAll;

        /// <summary>Built sessions when dialog closes with OK.</summary>
        public List<BackupParams> BackupParamsList { get; private set; } = new();

        public MultiAccountBackupDialog()
        {
            InitializeComponent();
            AccountsList.ItemsSource = _rows;
            TbDestination.Text = AppSettings.DefaultBackupFolder;
            Loaded += async (_, __) => await LoadAccountsAsync();
        }

        private async Task LoadAccountsAsync()
        {
            // Cleared first so a repeated load does not duplicate rows; if the database call
            // throws, the list stays empty and the no-accounts notice below also appears after the
            // error box.
            _rows.Clear();
            try
            {
                using var db = new DatabaseService();
                var accounts = (await db.GetAllAccountsAsync()).OrderBy(a => a.Email);
                foreach (var account in accounts)
                {
                    // One lookup sets both flags, so accounts without a stored password start
                    // unselected and are never picked by select-all.
                    var has = CredentialStore.HasPassword(account.Id);
                    _rows.Add(new MultiAccountRow
                    {
                        Account = account,
                        IsSelected = has,
                        HasCredential = has,
                        DisplayText = has
                            ? $"{account.Email}  ({account.ImapHost}:{account.Port})"
                            : $"{account.Email}  — no saved password"
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not load accounts:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (_rows.Count == 0)
                MessageBox.Show("No saved accounts found. Add accounts from Email Accounts or complete a single backup first.",
                    "No Accounts", MessageBoxButton.OK, MessageBoxImage.Information);

            UpdateSelectAllCheckbox();
        }

        private void CbSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingSelectAll)
                return;
            // Checking selects only rows with a stored password, while unchecking clears every
            // row; Refresh regenerates the list items so their checkboxes show the new IsSelected
            // values.
            var check = CbSelectAll.IsChecked == true;
            foreach (var row in _rows)
                row.IsSelected = check && row.HasCredential;
            AccountsList.Items.Refresh();
        }

        private void AccountCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectAllCheckbox();
        }

        private void UpdateSelectAllCheckbox()
        {
            _syncingSelectAll = true;
            try
            {
                // The box reflects only rows with a password: with three such rows and two
                // selected it is unchecked, and with none at all it is forced unchecked.
                var eligible = _rows.Where(r => r.HasCredential).ToList();
                if (eligible.Count == 0)
                {
                    CbSelectAll.IsChecked = false;
                    return;
                }
                CbSelectAll.IsChecked = eligible.All(r => r.IsSelected);
            }
            finally
            {
                // Reset in finally so an exception while setting IsChecked cannot leave select-all
                // changes ignored from then on.
                _syncingSelectAll = false;
            }
        }

        private void BtnBrowseDest_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Select backup destination folder",
                ShowNewFolderButton = true
            };
            if (!string.IsNullOrWhiteSpace(TbDestination.Text) && System.IO.Directory.Exists(TbDestination.Text))
                dlg.SelectedPath = TbDestination.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TbDestination.Text = AppSettings.EnsureBackupContainerPath(dlg.SelectedPath);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            var selected = _rows.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one account with a saved password.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // IsSelected starts false for rows without a password, so this catches only rows the
            // user ticked by hand; it rejects the whole selection rather than skipping them.
            var missing = selected.Where(r => !r.HasCredential).ToList();
            if (missing.Count > 0)
            {
                MessageBox.Show("Some selected accounts have no saved password. Edit them in the wizard first.",
                    "Missing Password", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var destRoot = TbDestination.Text?.Trim();
            if (string.IsNullOrWhiteSpace(destRoot))
            {
                MessageBox.Show("Enter a backup destination folder.", "Destination",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TbDestination.Focus();
                return;
            }

            try
            {
                // GetFullPath resolves a relative entry against the current directory and throws
                // on malformed paths, which the catch reports; the resulting root is written back
                // to the box.
                destRoot = System.IO.Path.GetFullPath(destRoot);
                destRoot = AppSettings.EnsureBackupContainerPath(destRoot);
                TbDestination.Text = destRoot;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Invalid destination path:\n{ex.Message}", "Destination",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The ComboBoxItem's text is the format name; with no selection it falls back to PST.
            var format = (CbFormat.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "PST";
            var layoutDlg = new ExportLayoutDialog(format) { Owner = this };
            if (layoutDlg.ShowDialog() != true)
                return;

            var settings = AppSettingsService.Instance.Current;
            var list = new List<BackupParams>();
            foreach (var row in selected)
            {
                // Passwords are loaded one account at a time; the first failure aborts the loop
                // and discards the partial list, so BackupParamsList keeps its previous value.
                var pwResult = CredentialStore.LoadPassword(row.Account.Id);
                if (!pwResult.IsSuccess)
                {
                    MessageBox.Show($"Could not load password for {row.Account.Email}:\n{pwResult.ErrorMessage}",
                        "Credentials", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var accountDest = !string.IsNullOrWhiteSpace(row.Account.StoragePath)
                    ? row.Account.StoragePath!
                    : System.IO.Path.Combine(destRoot, SanitizePathSegment(row.Account.Email));

                list.Add(new BackupParams
                {
                    Email = row.Account.Email,
                    Password = pwResult.Value!,
                    ImapHost = row.Account.ImapHost,
                    Port = row.Account.Port,
                    UseSsl = row.Account.UseSsl,
                    SaveFormat = format,
                    DestinationPath = accountDest,
                    SkipDuplicates = settings.SkipDuplicates,
                    SelectedFolderNames = new List<string>(),
                    ExportLayoutMode = layoutDlg.SelectedLayoutMode
                });
            }

            BackupParamsList = list;
            DialogResult = true;
            Close();
        }

        private static string SanitizePathSegment(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "account";
            var s = email.Trim();
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }
    }
}

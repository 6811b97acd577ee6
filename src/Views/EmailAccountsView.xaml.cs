/*
 * Lists the saved email accounts and lets the user add, edit, delete or batch-back-up them.
 * Accounts are read from the database service when the control's Loaded event fires and turned
 * into display items with formatted server and last-backup text. Each load or delete ends in
 * RefreshList, which switches between the empty-state panel and the list. Add and edit hand off to
 * the Home view through the hosting MainWindow. Delete removes the database record, the stored
 * password and the in-memory entry, so the list updates without a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ImapBackupTool.Storage;

namespace ImapBackupTool.UI.Views
{
    /// <summary>
    /// Displays and manages saved email accounts.
    /// Edit navigates to the Home view pre-filled with the selected account.
    /// </summary>
    public partial class EmailAccountsView : UserControl
    {
        /// <summary>
        /// Created once per view in the constructor; every database call in this view goes through
        /// it.
        /// </summary>
        private readonly DatabaseService _db;
        /// <summary>
        /// Display copies of the saved accounts. The edit and delete handlers look ids up here
        /// first, so an id not in this list is ignored. Starts empty so RefreshList works before
        /// loading completes.
        /// </summary>
        private List<AccountDisplayItem> _accounts = new List<AccountDisplayItem>();

        public EmailAccountsView()
        {
            InitializeComponent();
            _db = new DatabaseService();
            // Loaded can fire again whenever the control is put back into a visual tree, so the
            // list is re-read each time the view is shown again.
            Loaded += async (s, e) =>
            {
                await LoadAccountsAsync();
            };
        }

        // ------------------------------------------------------------------ //
        // Data loading
        // ------------------------------------------------------------------ //

        private async Task LoadAccountsAsync()
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which RefreshList needs because
                // it sets control properties.
                var accounts = await _db.GetAllAccountsAsync().ConfigureAwait(true);
                // Example: host H, port 993 with UseSsl true gives "H:993  |  SSL/TLS"; with
                // UseSsl false the same account shows STARTTLS. A null LastBackupAt shows "Never
                // backed up".
                _accounts = accounts.Select(a => new AccountDisplayItem
                {
                    Id = a.Id,
                    Email = a.Email,
                    ServerInfo = $"{a.ImapHost}:{a.Port}  |  {(a.UseSsl ? "SSL/TLS" : "STARTTLS")}",
                    LastBackupText = a.LastBackupAt.HasValue
                        ? $"Last backup: {a.LastBackupAt.Value:dd MMM yyyy  HH:mm}"
                        : "Never backed up"
                }).ToList();
            }
            catch (Exception ex)
            {
                // On failure the list is emptied, so the empty state shows instead of stale
                // entries.
                _accounts = new List<AccountDisplayItem>();
                MessageBox.Show($"Could not load saved accounts:\n{ex.Message}",
                    "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            RefreshList();
        }

        private void RefreshList()
        {
            if (_accounts.Count == 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                AccountsList.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyState.Visibility = Visibility.Collapsed;
                AccountsList.Visibility = Visibility.Visible;
                // Force items refresh by reassigning the source.
                AccountsList.ItemsSource = null;
                AccountsList.ItemsSource = _accounts;
            }
        }

        // ------------------------------------------------------------------ //
        // Event handlers
        // ------------------------------------------------------------------ //

        private void BtnAddAccount_Click(object sender, RoutedEventArgs e)
        {
            // Adding has no form here; it reuses the Home view form. Outside a MainWindow the
            // click does nothing.
            var window = Window.GetWindow(this) as MainWindow;
            window?.NavigateViaTag("Home");
        }

        /// <summary>
        /// The dialog builds one backup per chosen account; the main window runs them as a queue
        /// in the mode the settings name.
        /// </summary>
        private void BtnBackupMultiple_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this) as MainWindow;
            if (window == null) return;

            var dialog = new MultiAccountBackupDialog { Owner = window };
            // ShowDialog returns a nullable bool; only an explicit true starts the queue, while
            // cancel or closing the dialog does not.
            if (dialog.ShowDialog() == true)
                window.NavigateToMultipleBackup(dialog.BackupParamsList);
        }

        private async void BtnEditAccount_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag must hold the account id as a string, otherwise the click
            // is ignored.
            if (!(sender is Button btn) || !(btn.Tag is string id)) return;
            if (_accounts.FirstOrDefault(a => a.Id == id) == null) return;

            Common.Models.EmailAccount account;
            try
            {
                // The full record is fetched because the display item holds only formatted text.
                account = await _db.GetAccountByIdAsync(id).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not load account details:\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (account == null)
            {
                MessageBox.Show("Account record not found.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var window = Window.GetWindow(this) as MainWindow;
            if (window == null) return;

            // Navigate home then pre-fill the form.
            window.NavigateViaTag("Home");
            // Navigation comes first so the Home view that GetHomeView returns is the one on
            // screen; if it returns null, the form is left unfilled.
            window.GetHomeView()?.PreloadForEdit(account);
        }

        private async void BtnDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is string id)) return;

            var item = _accounts.FirstOrDefault(a => a.Id == id);
            if (item == null) return;

            var confirm = MessageBox.Show(
                $"Delete account '{item.Email}'?\n\nThis will not delete any backup files on disk.",
                "Delete Account", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // The database record goes first, then the stored password under the same id. The
                // list entry is removed only after both calls return, so on an exception the
                // account stays listed and the error is shown.
                await _db.DeleteAccountAsync(id).ConfigureAwait(true);
                CredentialStore.DeletePassword(id);
                _accounts.Remove(item);
                RefreshList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not delete account:\n{ex.Message}",
                    "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

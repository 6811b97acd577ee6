/*
 * Collects and checks the destination IMAP account for a merge whose source and folder choice
 * arrive through LoadSource, then passes the completed options to the main window's progress view.
 * A merge may start only after a successful connection test whose fingerprint (email, password,
 * host, port, SSL) still matches the form. A successful test stores the password, then moves the
 * address to the front of a three-entry recent list in the app settings and deletes the stored
 * passwords of addresses that drop off that list. The password lives in two controls, a masked box
 * and a plain text box, kept in step by the _passwordSync flag so that neither change handler
 * echoes back into the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.IMAP;
using ImapBackupTool.Storage;
using ImapBackupTool.UI.Services;

namespace ImapBackupTool.UI.Views
{
    public partial class MergeDestinationView : UserControl
    {
        private readonly ImapConnectionTestService _connectionTestService = new ImapConnectionTestService();
        /// <summary>
        /// Set by LoadSource; Start merge does nothing while this is null. Before navigating, it
        /// receives the destination and the checkbox values.
        /// </summary>
        private ImapMergeOptions _options;
        /// <summary>
        /// True while code itself writes a password control, so the change handlers neither mirror
        /// the value again nor clear verification.
        /// </summary>
        private bool _passwordSync;
        /// <summary>
        /// Together with _verifiedFingerprint, records which endpoint passed the last test; Start
        /// merge compares that fingerprint against the current form.
        /// </summary>
        private bool _connectionVerified;
        private string _verifiedFingerprint;
        /// <summary>
        /// Lowercased address whose password was last loaded or just tested. It stops
        /// RestoreSavedPassword from clearing and reloading the password for the same address.
        /// </summary>
        private string _passwordAccountId;

        public MergeDestinationView()
        {
            InitializeComponent();
        }

        public void LoadSource(ImapMergeOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            TbSourceEmail.Text = _options.Source?.Email ?? string.Empty;
            TbSourceServer.Text = _options.Source?.ServerDisplay ?? string.Empty;
            // With selected folders, only their counts that appear in the dictionary are summed,
            // and negative counts count as zero. With no selection, all positive counts are
            // summed. Example: Inbox 120, Sent -1 and Archive missing gives 120.
            var selectedCount = _options.SelectedFolderNames?.Count ?? 0;
            var sourceMessages = 0;
            if (_options.FolderEmailCounts != null)
            {
                if (selectedCount > 0)
                {
                    foreach (var folder in _options.SelectedFolderNames)
                        if (_options.FolderEmailCounts.TryGetValue(folder, out var count))
                            sourceMessages += Math.Max(0, count);
                }
                else
                {
                    sourceMessages = _options.FolderEmailCounts.Values.Where(v => v > 0).Sum();
                }
            }

            TbSourceFolders.Text = selectedCount > 0
                ? $"{selectedCount} selected folder(s)  •  {sourceMessages:N0} source messages"
                : $"All selectable folders  •  {sourceMessages:N0} known source messages";
            // Recent destinations load after the checkboxes. Setting the email text can fire
            // TextChanged, and the final ClearConnectionVerification leaves the view unverified in
            // every case.
            CbSkipMergeDuplicates.IsChecked = _options.SkipDuplicates;
            CbPreserveFolders.IsChecked = _options.PreserveFolderStructure;
            LoadRecentDestinations();
            ClearConnectionVerification();
        }

        private void TbDestinationEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the address drops verification, then tries to restore that address's
            // stored password.
            ClearConnectionVerification();
            RestoreSavedPassword(TbDestinationEmail.Text);
            var provider = ProviderAutoDetect.DetectFromEmail(TbDestinationEmail.Text?.Trim());
            if (provider == null)
            {
                ProviderHintPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // A detected provider overwrites the server, port and SSL fields. When nothing is
            // detected, only the hint is hidden and the fields keep their values.
            TbDestinationServer.Text = provider.ImapHost;
            TbDestinationPort.Text = provider.Port.ToString();
            CbDestinationSsl.IsChecked = provider.UseSsl;
            var hint = provider.AppPasswordHint;
            // Example: a provider with no app-password hint shows just "Detected provider: Name.";
            // otherwise the hint follows after two spaces.
            if (string.IsNullOrWhiteSpace(hint))
                hint = "Detected provider: " + provider.DisplayName + ".";
            else
                hint = "Detected provider: " + provider.DisplayName + ".  " + hint;
            TbProviderHint.Text = hint;
            ProviderHintPanel.Visibility = Visibility.Visible;
        }

        private async void BtnTestDestination_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadDestination(out var endpoint, out var validationError))
            {
                MessageBox.Show(validationError, "Destination IMAP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both buttons stay disabled during the test so a merge cannot start and a second test
            // cannot overlap; the finally block turns them back on even if the test throws.
            BtnTestDestination.IsEnabled = false;
            BtnStartMerge.IsEnabled = false;
            ConnectionProgress.Visibility = Visibility.Visible;
            TbConnectionStatus.Text = "Testing destination connection...";
            TbConnectionStatus.Foreground = (Brush)FindResource("TextSecondaryBrush");

            try
            {
                var result = await _connectionTestService.TestAsync(
                    endpoint.Email,
                    endpoint.Password,
                    endpoint.ImapHost,
                    endpoint.Port.ToString(),
                    endpoint.UseSsl).ConfigureAwait(true);

                if (result.IsSuccess)
                {
                    // Failing to store the password only warns; the connection still counts as
                    // verified.
                    var saveResult = CredentialStore.SavePassword(endpoint.Email, endpoint.Password);
                    if (saveResult.IsFailure)
                        MessageBox.Show("The connection succeeded, but the password could not be remembered.\n\n" + saveResult.ErrorMessage,
                            "Password Not Saved", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Recorded before RememberDestination, which may set the email text, so a
                    // TextChanged it fires does not reload the password.
                    _passwordAccountId = endpoint.Email.Trim().ToLowerInvariant();
                    RememberDestination(endpoint.Email);

                    _connectionVerified = true;
                    // The fingerprint includes the password, so changes to host, port or SSL,
                    // which do not clear the flag themselves, still fail the check in Start merge.
                    _verifiedFingerprint = GetFingerprint(endpoint);
                    TbConnectionStatus.Text = "✓ Destination connection verified";
                    TbConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                }
                else
                {
                    // ClearConnectionVerification keeps status text that starts with "Testing", so
                    // the failure text is written just after it.
                    ClearConnectionVerification();
                    TbConnectionStatus.Text = "Connection failed";
                    TbConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                    MessageBox.Show(result.ErrorMessage, "Destination Connection Failed",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                ConnectionProgress.Visibility = Visibility.Collapsed;
                BtnTestDestination.IsEnabled = true;
                BtnStartMerge.IsEnabled = true;
            }
        }

        private void BtnStartMerge_Click(object sender, RoutedEventArgs e)
        {
            if (_options == null)
                return;

            if (!TryReadDestination(out var destination, out var validationError))
            {
                MessageBox.Show(validationError, "Destination IMAP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: verified on port 993, then the port is changed to 143; the fingerprints
            // differ and the user must test again.
            if (!_connectionVerified || !string.Equals(_verifiedFingerprint, GetFingerprint(destination), StringComparison.Ordinal))
            {
                MessageBox.Show("Please test the destination IMAP connection before starting the merge.",
                    "Test Connection Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The same-mailbox check compares email and host without regard to case and ignores
            // the port. It only warns, and answering Yes proceeds.
            if (string.Equals(_options.Source.Email, destination.Email, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_options.Source.ImapHost, destination.ImapHost, StringComparison.OrdinalIgnoreCase)
                && MessageBox.Show(
                    "The source and destination appear to be the same mailbox. This can create duplicates. Continue anyway?",
                    "Same Mailbox", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The shared options object is changed in place and passed on to the progress view.
            _options.Destination = destination;
            _options.SkipDuplicates = CbSkipMergeDuplicates.IsChecked == true;
            _options.PreserveFolderStructure = CbPreserveFolders.IsChecked == true;
            (Window.GetWindow(this) as MainWindow)?.NavigateToMergeProgress(_options);
        }

        /// <summary>
        /// Going back writes nothing from this form into _options.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.NavigateToMergeOptions();

        /// <summary>
        /// Checks run in order: email, password, host, port, and the first failure is returned.
        /// Email and host are trimmed but the password is not. Port text "0", "70000" or "abc" is
        /// rejected.
        /// </summary>
        private bool TryReadDestination(out ImapEndpoint endpoint, out string error)
        {
            endpoint = null;
            error = null;
            var email = (TbDestinationEmail.Text ?? string.Empty).Trim();
            var password = GetPassword();
            var host = (TbDestinationServer.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                error = "Enter the destination email address.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                error = "Enter the destination password or app password.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(host))
            {
                error = "Enter the destination IMAP server.";
                return false;
            }
            if (!int.TryParse(TbDestinationPort.Text, out var port) || port < 1 || port > 65535)
            {
                error = "Enter a valid destination IMAP port between 1 and 65535.";
                return false;
            }

            endpoint = new ImapEndpoint
            {
                Email = email,
                Password = password,
                ImapHost = host,
                Port = port,
                UseSsl = CbDestinationSsl.IsChecked == true
            };
            return true;
        }

        private string GetPassword()
        {
            // Reads whichever control is showing. The sync handlers normally keep both controls
            // holding the same text.
            return (CbShowDestinationPassword.IsChecked == true
                ? TbDestinationPasswordVisible.Text : PbDestinationPassword.Password) ?? string.Empty;
        }

        private void RestoreSavedPassword(string accountId)
        {
            accountId = accountId?.Trim().ToLowerInvariant();
            if (!IsCompleteEmail(accountId) ||
                string.Equals(_passwordAccountId, accountId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _passwordAccountId = accountId;
            // The password is cleared first, so a password from the previous address does not
            // remain when none is stored for the new one.
            SetPassword(string.Empty);

            var result = CredentialStore.LoadPassword(accountId);
            if (result.IsSuccess)
                SetPassword(result.Value);
        }

        private void LoadRecentDestinations()
        {
            var settings = AppSettingsService.Instance.Current;
            // Only an empty email box is prefilled, using the first entry, which is the most
            // recently verified address.
            var recent = settings.RecentDestinationEmailAddresses ?? new List<string>();
            if (string.IsNullOrWhiteSpace(TbDestinationEmail.Text) && recent.Count > 0)
                TbDestinationEmail.Text = recent[0];
        }

        private void RememberDestination(string email)
        {
            email = email?.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(email))
                return;

            var settings = AppSettingsService.Instance.Current;
            var existing = settings.RecentDestinationEmailAddresses ?? new List<string>();
            // Case-insensitive dedupe, then prepend, then keep three. Example: [x, y, z] plus w
            // gives [w, x, y] and deletes z's stored password; [x, y, z] plus y gives [y, x, z].
            var updated = existing.Where(item => !string.Equals(item, email, StringComparison.OrdinalIgnoreCase))
                .Prepend(email)
                .Take(3)
                .ToList();

            try
            {
                settings.RecentDestinationEmailAddresses = updated;
                AppSettingsService.Instance.SaveCurrent();

                // Stored passwords are deleted using each entry as it was saved in the list.
                foreach (var removedEmail in existing.Where(item => !updated.Contains(item, StringComparer.OrdinalIgnoreCase)))
                    CredentialStore.DeletePassword(removedEmail);

                // An address that differs only in case or spaces stays as typed, so no TextChanged
                // clears the test just passed or refills the server fields.
                if (!string.Equals(TbDestinationEmail.Text?.Trim(), email, StringComparison.OrdinalIgnoreCase))
                    TbDestinationEmail.Text = email;
            }
            catch (Exception ex)
            {
                MessageBox.Show("The connection succeeded, but the recent destination list could not be saved.\n\n" + ex.Message,
                    "Destination Not Remembered", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SetPassword(string password)
        {
            // The flag is raised around both writes so the change handlers neither copy the value
            // back nor clear verification.
            _passwordSync = true;
            PbDestinationPassword.Password = password ?? string.Empty;
            TbDestinationPasswordVisible.Text = password ?? string.Empty;
            _passwordSync = false;
        }

        private static bool IsCompleteEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            var at = email.IndexOf('@');
            var dot = email.LastIndexOf('.');
            return at > 0 && dot > at + 1 && dot < email.Length - 1;
        }

        private void PbDestinationPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Typing in the masked box copies the text to the visible box with the flag raised, so
            // that box's TextChanged returns early. A user edit still clears verification.
            if (_passwordSync) return;
            _passwordSync = true;
            TbDestinationPasswordVisible.Text = PbDestinationPassword.Password;
            _passwordSync = false;
            ClearConnectionVerification();
        }

        private void TbDestinationPasswordVisible_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_passwordSync) return;
            _passwordSync = true;
            PbDestinationPassword.Password = TbDestinationPasswordVisible.Text ?? string.Empty;
            _passwordSync = false;
            ClearConnectionVerification();
        }

        private void CbShowDestinationPassword_Checked(object sender, RoutedEventArgs e)
        {
            // Toggling visibility copies the current value into the control about to be shown.
            // Verification is kept because the password itself does not change.
            _passwordSync = true;
            TbDestinationPasswordVisible.Text = PbDestinationPassword.Password;
            _passwordSync = false;
            PbDestinationPassword.Visibility = Visibility.Collapsed;
            TbDestinationPasswordVisible.Visibility = Visibility.Visible;
        }

        private void CbShowDestinationPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            _passwordSync = true;
            PbDestinationPassword.Password = TbDestinationPasswordVisible.Text ?? string.Empty;
            _passwordSync = false;
            TbDestinationPasswordVisible.Visibility = Visibility.Collapsed;
            PbDestinationPassword.Visibility = Visibility.Visible;
        }

        private void ClearConnectionVerification()
        {
            _connectionVerified = false;
            _verifiedFingerprint = null;
            // The null check allows calls before TbConnectionStatus exists. Text starting with
            // "Testing" is left alone so an in-progress message is not wiped.
            if (TbConnectionStatus != null && !TbConnectionStatus.Text.StartsWith("Testing", StringComparison.OrdinalIgnoreCase))
                TbConnectionStatus.Text = string.Empty;
        }

        /// <summary>
        /// Example: user, pw, host, 993, SSL on gives "user|pw|host|993|True"; changing any one
        /// field changes the string.
        /// </summary>
        private static string GetFingerprint(ImapEndpoint endpoint)
            => string.Join("|",
                endpoint.Email ?? string.Empty,
                endpoint.Password ?? string.Empty,
                endpoint.ImapHost ?? string.Empty,
                endpoint.Port.ToString(),
                endpoint.UseSsl.ToString());
    }
}

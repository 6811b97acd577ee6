/*
 * Code-behind for the settings screen. It loads stored settings from the shared settings service
 * into the named controls and into a SettingsViewModel, which is the DataContext and holds the
 * backup mode. On save it rebuilds an AppSettings from the controls and the view model, normalizes
 * the encryption key folder, saves, and then applies the IMAP and theme settings. Two flags
 * silence handlers: _isLoading while controls are filled from storage, and _syncingPathText while
 * code writes the key path box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ImapBackupTool.Common.Models;
using ImapBackupTool.UI.Services;
using ImapBackupTool.UI.ViewModels;

namespace ImapBackupTool.UI.Views
{
    public partial class SettingsView : UserControl
    {
        private readonly AppSettingsService _settingsService = AppSettingsService.Instance;
        private readonly SettingsViewModel _settingsVm = new SettingsViewModel();
        /// <summary>
        /// True while LoadSettings pushes stored values into controls, so CbEncryption_Checked and
        /// CbTheme_SelectionChanged do not treat those assignments as user edits.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// True while SetKeyPathText writes the path box, so TbKeyPath_TextChanged skips its scroll
        /// request; SetKeyPathText scrolls once itself.
        /// </summary>
        private bool _syncingPathText;

        public SettingsView()
        {
            InitializeComponent();
            DataContext = _settingsVm;
            LoadSettings();
        }

        private void LoadSettings()
        {
            // Assigning the checkboxes and the theme selection below fires their handlers, and
            // this flag makes the guarded ones return early.
            _isLoading = true;
            var settings = _settingsService.Load();

            // Only the exact string "Dark" selects index 1; any other stored theme, including
            // null, shows as Light.
            CbTheme.SelectedIndex        = settings.Theme == "Dark" ? 1 : 0;
            CbCompression.IsChecked      = settings.UseCompression;
            CbEncryption.IsChecked       = settings.UseEncryption;
            CbVerifyIntegrity.IsChecked  = settings.VerifyIntegrity;
            CbSkipDupGlobal.IsChecked    = settings.SkipDuplicates;
            CbAllowInvalidSsl.IsChecked  = settings.AllowInvalidSslCertificates;
            TbImapTimeout.Text           = settings.ImapTimeoutSeconds.ToString();

            // Sets panel visibility and path text directly, because CbEncryption_Checked is
            // suppressed during loading.
            UpdateEncryptionKeyPanel(settings);

            // The view model supplies the backup mode that BuildSettingsFromUI reads back on save.
            _settingsVm.LoadFrom(settings);
            _isLoading = false;
        }

        // ── Backup mode card click ─────────────────────────────────────────

        private void CardSequential_Click(object sender, MouseButtonEventArgs e)
        {
            _settingsVm.MultiAccountBackupMode = MultiBackupMode.Sequential;
        }

        private void CardParallel_Click(object sender, MouseButtonEventArgs e)
        {
            _settingsVm.MultiAccountBackupMode = MultiBackupMode.Parallel;
        }

        private void UpdateEncryptionKeyPanel(Common.Models.AppSettings settings)
        {
            // When encryption is off the panel is hidden and the path box keeps whatever text it
            // already had.
            var visibility = settings.UseEncryption ? Visibility.Visible : Visibility.Collapsed;
            EncryptionKeyPanel.Visibility = visibility;
            if (!settings.UseEncryption)
                return;

            // A missing or whitespace-only path shows the default; any other path is trimmed, so "
            // keys  " shows as "keys".
            var path = string.IsNullOrWhiteSpace(settings.EncryptionKeyStoragePath)
                ? Common.Models.AppSettings.DefaultEncryptionKeyStoragePath
                : settings.EncryptionKeyStoragePath.Trim();
            SetKeyPathText(path);
        }

        private void SetKeyPathText(string path)
        {
            _syncingPathText = true;
            // The finally block ensures an exception while setting the text cannot leave the flag
            // stuck true and silence later TextChanged handling.
            try
            {
                TbKeyPath.Text = path ?? string.Empty;
                ScrollKeyPathToEnd();
            }
            finally
            {
                _syncingPathText = false;
            }
        }

        /// <summary>
        /// Shows the end of the path when the full path does not fit.
        /// </summary>
        private void ScrollKeyPathToEnd()
        {
            if (TbKeyPath == null)
                return;

            // The action is queued at Loaded priority, which the dispatcher runs after layout and
            // render work, so ScrollableWidth reflects the new text.
            TbKeyPath.Dispatcher.BeginInvoke(new Action(() =>
            {
                var length = (TbKeyPath.Text ?? string.Empty).Length;
                TbKeyPath.CaretIndex = length;
                TbKeyPath.SelectionLength = 0;

                // The ScrollViewer inside the TextBox template is moved to its full scrollable
                // width; ScrollToEnd is the fallback if the template has none.
                var scroll = FindScrollViewer(TbKeyPath);
                if (scroll != null)
                    scroll.ScrollToHorizontalOffset(scroll.ScrollableWidth);
                else
                    TbKeyPath.ScrollToEnd();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found,
        /// including the root itself, or null.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer viewer)
                return viewer;

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (found != null)
                    return found;
            }

            return null;
        }

        private void TbKeyPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncingPathText)
                return;

            // Auto-scrolls only when the caret is at the end, so an edit in the middle of the path
            // does not make the view jump.
            if (TbKeyPath.CaretIndex >= TbKeyPath.Text.Length)
                ScrollKeyPathToEnd();
        }

        private void TbKeyPath_LostFocus(object sender, RoutedEventArgs e) => ScrollKeyPathToEnd();

        private void TbKeyPath_SizeChanged(object sender, SizeChangedEventArgs e) => ScrollKeyPathToEnd();

        /// <summary>
        /// Builds a temporary settings object from the current path box so the panel reopens
        /// showing that text, or the default if the box is blank; nothing is saved here.
        /// </summary>
        private void CbEncryption_Checked(object sender, RoutedEventArgs e)
        {
            if (_isLoading)
                return;

            var preview = new Common.Models.AppSettings
            {
                UseEncryption = true,
                EncryptionKeyStoragePath = string.IsNullOrWhiteSpace(TbKeyPath.Text)
                    ? Common.Models.AppSettings.DefaultEncryptionKeyStoragePath
                    : TbKeyPath.Text.Trim(),
            };
            UpdateEncryptionKeyPanel(preview);
        }

        private void CbEncryption_Unchecked(object sender, RoutedEventArgs e)
        {
            EncryptionKeyPanel.Visibility = Visibility.Collapsed;
        }

        private void BtnBrowseKeyPath_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select folder to store the encryption key file",
                ShowNewFolderButton = true,
            };

            // The dialog starts in the typed folder only if that folder exists; otherwise it opens
            // at its own default location.
            if (!string.IsNullOrWhiteSpace(TbKeyPath.Text) && Directory.Exists(TbKeyPath.Text))
                dialog.SelectedPath = TbKeyPath.Text;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                SetKeyPathText(dialog.SelectedPath);
        }

        private void CbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading || CbTheme == null) return;
            // Previews the theme immediately; the choice is stored only when Save is clicked.
            string theme = CbTheme.SelectedIndex == 0 ? "Light" : "Dark";
            ThemeManager.Apply(theme);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var settings = BuildSettingsFromUI();

            if (settings.UseEncryption)
            {
                if (string.IsNullOrWhiteSpace(settings.EncryptionKeyStoragePath))
                {
                    MessageBox.Show(
                        "Enter or browse to a folder for the encryption key storage path.",
                        "Settings",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    TbKeyPath.Focus();
                    return;
                }

                // The path is trimmed and made absolute, so a relative "keys" resolves against the
                // process's current directory; this normalized form is both saved and written back
                // to the box.
                if (!TryNormalizeFolderPath(settings.EncryptionKeyStoragePath, out var normalizedPath, out var pathError))
                {
                    MessageBox.Show(pathError, "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TbKeyPath.Focus();
                    return;
                }

                settings.EncryptionKeyStoragePath = normalizedPath;
                SetKeyPathText(normalizedPath);
            }

            // Save runs first, and the IMAP and theme updates follow only after it returns; any
            // exception from these steps is shown instead of the success message.
            try
            {
                _settingsService.Save(settings);
                AppSettingsService.ApplyImapSettings(settings);
                ThemeManager.Apply(settings.Theme);
                UpdateEncryptionKeyPanel(settings);
                MessageBox.Show("Settings saved successfully.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not save settings:\n{ex.Message}", "Save Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Reset all settings to default values?",
                "Reset Settings", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Defaults are written to storage first and LoadSettings then loads them through
                // the service, so the controls show what was saved.
                _settingsService.Save(Common.Models.AppSettings.Default);
                LoadSettings();
                // Applied explicitly because LoadSettings suppresses CbTheme_SelectionChanged
                // while it sets the theme selection.
                ThemeManager.Apply(Common.Models.AppSettings.Default.Theme);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not reset settings:\n{ex.Message}", "Reset Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private Common.Models.AppSettings BuildSettingsFromUI()
        {
            var useEncryption = CbEncryption.IsChecked ?? false;

            // A null checkbox state counts as false. The recent address lists are copied from the
            // service's current settings so that saving keeps them. With encryption off, the
            // stored key path is kept instead of the box text.
            var settings = new Common.Models.AppSettings
            {
                Theme                         = CbTheme.SelectedIndex == 0 ? "Light" : "Dark",
                UseCompression                = CbCompression.IsChecked ?? false,
                UseEncryption                 = useEncryption,
                VerifyIntegrity               = CbVerifyIntegrity.IsChecked ?? false,
                SkipDuplicates                = CbSkipDupGlobal.IsChecked ?? false,
                AllowInvalidSslCertificates   = CbAllowInvalidSsl.IsChecked ?? false,
                ImapTimeoutSeconds            = ParseImapTimeout(TbImapTimeout.Text),
                EncryptionKeyStoragePath      = useEncryption
                    ? (string.IsNullOrWhiteSpace(TbKeyPath.Text)
                        ? Common.Models.AppSettings.DefaultEncryptionKeyStoragePath
                        : TbKeyPath.Text.Trim())
                    : (_settingsService.Current?.EncryptionKeyStoragePath
                       ?? Common.Models.AppSettings.DefaultEncryptionKeyStoragePath),
                RecentEmailAddresses          = _settingsService.Current?.RecentEmailAddresses,
                RecentDestinationEmailAddresses = _settingsService.Current?.RecentDestinationEmailAddresses,
                MultiAccountBackupMode        = _settingsVm.MultiAccountBackupMode,
            };
            return settings;
        }

        private static int ParseImapTimeout(string text)
        {
            // Accepts 30 to 600 seconds inclusive; anything else becomes 120, including text that
            // is not an integer. For example "45" gives 45, while "10" and "abc" both give 120.
            if (int.TryParse(text, out int seconds) && seconds >= 30 && seconds <= 600)
                return seconds;
            return 120;
        }

        private static bool TryNormalizeFolderPath(string path, out string normalized, out string error)
        {
            normalized = null;
            error = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "Enter or browse to a folder for the encryption key storage path.";
                return false;
            }

            try
            {
                // Path.GetFullPath throws for a path it cannot resolve, and that message is passed
                // on to the user.
                normalized = Path.GetFullPath(path.Trim());
            }
            catch (Exception ex)
            {
                error = $"The folder path is not valid:\n{ex.Message}";
                return false;
            }

            // An extra check of the resolved path against the characters that
            // Path.GetInvalidPathChars reports as invalid.
            if (normalized.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                error = "The folder path contains invalid characters.";
                return false;
            }

            return true;
        }
    }
}

/*
 * Licence page that shows either an activation form or the details of an active licence. On load
 * it reads the locally stored licence and switches between those two states. Activate and
 * deactivate call the LicenseService and update CommercialModePolicy to match each result. A
 * successful activation raises ActivationCompleted after a short pause. The view model holds the
 * entered key, an in-progress flag and the messages; panel visibility is set directly in code.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.UI.ViewModels;

namespace ImapBackupTool.UI.Views
{
    public partial class ActivationView : UserControl
    {
        private readonly ActivationViewModel _vm;
        private readonly LicenseService _licenseService;
        /// <summary>
        /// Set only after the view model exists, so a TextChanged raised during InitializeComponent
        /// is ignored instead of reaching a null _vm.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// Raised about 1.5 seconds after a successful activation, once the success message has
        /// been shown.
        /// </summary>
        public event EventHandler? ActivationCompleted;

        public ActivationView()
            : this(LicenseService.Shared)
        {
        }

        public ActivationView(LicenseService licenseService)
        {
            InitializeComponent();
            _vm = new ActivationViewModel();
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            DataContext = _vm;
            _isLoaded = true;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Runs each time the control loads. A stored licence that is missing or not valid switches
        /// commercial mode off and shows the input form.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            LicenseInfo? saved = await _licenseService.LoadLocalLicenseAsync();
            if (saved != null && saved.IsValid)
            {
                CommercialModePolicy.Configure(true);
                ShowActivatedState(saved);
            }
            else
            {
                CommercialModePolicy.Configure(false);
                ShowInputState();
            }
        }

        /// <summary>
        /// Typing clears earlier messages. The key is trimmed, so "  ABC  " is stored as "ABC", and
        /// the button is enabled only when something other than whitespace remains.
        /// </summary>
        private void TbLicenseKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isLoaded)
                return;
            _vm.ClearMessages();
            ErrorPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;

            string key = (TbLicenseKey.Text ?? string.Empty).Trim();
            _vm.LicenseKey = key;
            BtnActivate.IsEnabled = !string.IsNullOrWhiteSpace(key);
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // The flag blocks a second activation while the first is still awaiting its result.
            if (_vm.IsActivating)
                return;

            _vm.IsActivating = true;
            BtnActivate.IsEnabled = false;
            LoadingPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;

            try
            {
                Result<LicenseInfo> result = await _licenseService.ActivateAsync(_vm.LicenseKey);

                if (result.IsSuccess)
                {
                    CommercialModePolicy.Configure(true);
                    _vm.ActivatedLicense = result.Value;
                    // The success text names the customer email, or the plan name when no email is
                    // present.
                    string who = string.IsNullOrWhiteSpace(result.Value!.CustomerEmail)
                        ? result.Value.PlanDisplay
                        : result.Value.CustomerEmail!;
                    _vm.SetSuccess("Licence activated successfully!\nEntitlement: " + who);
                    TbSuccess.Text = _vm.SuccessMessage;
                    SuccessPanel.Visibility = Visibility.Visible;
                    ShowActivatedState(result.Value);
                    // The pause leaves the success panel visible before listeners react to
                    // completion.
                    await Task.Delay(1500);
                    ActivationCompleted?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _vm.SetError(result.ErrorMessage);
                    TbError.Text = _vm.ErrorMessage;
                    ErrorPanel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                _vm.SetError("Unexpected error: " + ex.Message);
                TbError.Text = _vm.ErrorMessage;
                ErrorPanel.Visibility = Visibility.Visible;
            }
            finally
            {
                _vm.IsActivating = false;
                LoadingPanel.Visibility = Visibility.Collapsed;
                // Re-enables the button only when it is already enabled or the view model reports
                // an entered key.
                BtnActivate.IsEnabled = BtnActivate.IsEnabled || _vm.IsKeyEntered;
            }
        }

        private void BtnBuyNow_Click(object sender, RoutedEventArgs e)
        {
            PurchaseLinks.OpenPurchaseWebsite();
        }

        /// <summary>
        /// Nothing happens without a Yes answer. Commercial mode is switched off only when
        /// deactivation succeeds; on failure the activated state stays as it is.
        /// </summary>
        private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirm = MessageBox.Show(
                "Are you sure you want to deactivate this license?\nYou can reactivate on another machine after deactivation.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            Result result = await _licenseService.DeactivateAsync();
            if (result.IsSuccess)
            {
                CommercialModePolicy.Configure(false);
                _vm.ActivatedLicense = null;
                ShowInputState();
                MessageBox.Show(
                    "License deactivated successfully.\nYou can now activate on another machine.",
                    "Deactivated",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    "Deactivation failed:\n" + result.ErrorMessage,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Brushes are set as resource references, so they follow a theme change instead of keeping
        /// the current colour.
        /// </summary>
        private void ShowActivatedState(LicenseInfo license)
        {
            StatusBadge.SetResourceReference(Border.BackgroundProperty, "SuccessLightBrush");
            StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SuccessBrush");
            TbLicenseStatus.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            TbLicenseStatus.Text = "Active";
            // Falls back from customer name to email, then to the fixed text "Licensed user".
            TbLicensedTo.Text = !string.IsNullOrWhiteSpace(license.CustomerName)
                ? license.CustomerName!
                : !string.IsNullOrWhiteSpace(license.CustomerEmail)
                    ? license.CustomerEmail!
                    : "Licensed user";
            TbLicenseType.Text = license.PlanDisplay;
            // No expiry date is shown as "Lifetime"; otherwise the date is converted to local
            // time, for example "05 Mar 2030".
            TbValidUntil.Text = license.ExpiresAt.HasValue
                ? license.ExpiresAt.Value.ToLocalTime().ToString("dd MMM yyyy")
                : "Lifetime";
            // With a device limit the text reads, for example, "2 of 5". Without a limit it shows
            // the activation count, or "1" when that count is zero.
            TbDevicesUsed.Text = license.MaxDevices > 0
                ? $"{license.ActivationCount} of {license.MaxDevices}"
                : license.ActivationCount > 0 ? license.ActivationCount.ToString() : "1";

            DeactivatePanel.Visibility = Visibility.Visible;
            InputPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowInputState()
        {
            StatusBadge.SetResourceReference(Border.BackgroundProperty, "ErrorLightBrush");
            StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "ErrorBrush");
            TbLicenseStatus.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            TbLicenseStatus.Text = "Inactive";
            TbLicensedTo.Text = "-";
            TbLicenseType.Text = "-";
            TbValidUntil.Text = "-";
            TbDevicesUsed.Text = "-";

            DeactivatePanel.Visibility = Visibility.Collapsed;
            InputPanel.Visibility = Visibility.Visible;
            // Clearing the box raises TextChanged, which clears messages and collapses the result
            // panels; the button is then disabled explicitly.
            TbLicenseKey.Text = string.Empty;
            BtnActivate.IsEnabled = false;
        }
    }
}

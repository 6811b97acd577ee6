/*
 * Code-behind for the About page: its buttons open the website, the help page or the purchase
 * page. A message box is shown when the website or help link cannot be opened.
 */
using System.Windows;
using System.Windows.Controls;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Core.Licensing;

namespace ImapBackupTool.UI.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void OpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            // OpenWebsite and OpenHelp report failure with a false return value, which triggers
            // the message box.
            if (!AppLinks.OpenWebsite())
                OpenUrlFailed();
        }

        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            if (!AppLinks.OpenHelp())
                OpenUrlFailed();
        }

        private void OpenBuy_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other two links, this call's outcome is not checked, so no message is
            // shown if it fails.
            PurchaseLinks.OpenPurchaseWebsite();
        }

        private static void OpenUrlFailed()
        {
            MessageBox.Show(
                "Unable to open the link in your browser.",
                "Open Link",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}

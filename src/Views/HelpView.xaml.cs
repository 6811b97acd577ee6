/*
 * Shows the help page; its button opens online help through AppLinks and falls back to an
 * information message box when that call returns false.
 */
using System.Windows;
using System.Windows.Controls;
using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.UI.Views
{
    /// <summary>
    /// Interaction logic for HelpView.xaml
    /// </summary>
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            InitializeComponent();
        }

        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            if (!AppLinks.OpenHelp())
            {
                MessageBox.Show("Unable to open SelnoTo help in your browser.", "Help", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}

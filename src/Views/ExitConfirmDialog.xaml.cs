/*
 * Asks the user whether to exit. Each button sets ShouldExit and closes the window, and ShouldExit
 * stays false if the window closes any other way.
 */
using System.Windows;

namespace ImapBackupTool.UI.Views
{
    public partial class ExitConfirmDialog : Window
    {
        public bool ShouldExit { get; private set; }

        public ExitConfirmDialog()
        {
            InitializeComponent();
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            ShouldExit = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ShouldExit = false;
            Close();
        }
    }
}

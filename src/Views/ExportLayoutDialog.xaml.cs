/*
 * Shows a hint text for the current export format and returns the user's layout choice. Continue
 * sets SelectedLayoutMode with DialogResult true, and Cancel sets DialogResult false.
 */
using System;
using System.Windows;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.UI.Views
{
    /// <summary>
    /// Modal dialog for choosing the export layout.
    /// </summary>
    public partial class ExportLayoutDialog : Window
    {
        public ExportLayoutMode SelectedLayoutMode { get; private set; }

        /// <param name="exportFormat">Current export format label (e.g. EML, PST, OST).</param>
        public ExportLayoutDialog(string exportFormat)
        {
            InitializeComponent();
            // A null format is shown as EML and gets no attachment note.
            var fmt = exportFormat ?? "EML";
            var hint =
                "Export format: " + fmt + ". Files will be organized under your email address, then by the mailbox folders you selected.";
            // The comparison ignores case, so "pst" or "Ost" also adds the attachment note.
            if (string.Equals(fmt, "OST", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fmt, "PST", StringComparison.OrdinalIgnoreCase))
            {
                hint += " Attachments are stored inside each message in the OST/PST file. With one merged file per folder, each email is a separate message with its attachments at the end of that message.";
            }
            TbFormatHint.Text = hint;
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicitly checked RbPerFolder picks one file per folder. An unchecked or
            // null IsChecked falls back to one file per email.
            SelectedLayoutMode = RbPerFolder.IsChecked == true
                ? ExportLayoutMode.OneFilePerExportFolder
                : ExportLayoutMode.OneFilePerEmail_WithAttachments;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

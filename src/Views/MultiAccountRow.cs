using ImapBackupTool.Common.Models;

namespace ImapBackupTool.UI.Views
{
    /// <summary>
    /// Row model for the multi-account checkbox list in the Email Accounts page.
    /// </summary>
    public class MultiAccountRow
    {
        /// <summary>
        /// Set by whoever builds the row. The null-forgiving default only silences nullable
        /// warnings.
        /// </summary>
        public EmailAccount Account    { get; set; } = null!;
        public bool         IsSelected { get; set; }
        public string       DisplayText { get; set; } = null!;
        public bool         HasCredential { get; set; }
    }
}

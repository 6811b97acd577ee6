namespace ImapBackupTool.UI.Views
{
    /// <summary>
    /// A saved account as shown in the accounts list.
    /// </summary>
    public class AccountDisplayItem
    {
        /// <summary>
        /// Stored as the button Tag in the list template, and Edit and Delete look the account up
        /// by it.
        /// </summary>
        public string Id { get; set; }
        public string Email { get; set; }
        public string ServerInfo { get; set; }
        public string LastBackupText { get; set; }
    }
}

using System.Collections.Generic;
using System.Collections.ObjectModel;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.UI.Views
{
    /// <summary>One source mailbox in the migration wizard (one or more accounts).</summary>
    public class WizardAccountEntry
    {
        public string Email { get; set; }

        /// <summary>Label shown above the folder tree; includes the email address.</summary>
        public string FolderSelectorLabel => "Email: " + Email;
        /// <summary>
        /// Held in plain text for as long as the entry exists.
        /// </summary>
        public string Password { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string DestinationPath { get; set; } = string.Empty;
        /// <summary>
        /// Separate from Folders: this plain list caches folders, and Folders is the observable set
        /// that is bound to the view.
        /// </summary>
        public List<FolderItem> CachedFolders { get; set; } = new List<FolderItem>();
        public ObservableCollection<FolderCheckItem> Folders { get; set; } =
            new ObservableCollection<FolderCheckItem>();
    }
}

/*
 * Holds the settings of one mailbox backup run: which account and server to read, the format and
 * path to save to, PST splitting, and filters for folders, dates, duplicates and incremental sync.
 */
using System;
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class BackupOptions
    {
        public string AccountId { get; set; }
        public string Email { get; set; }
        public string ImapHost { get; set; }
        /// <summary>
        /// Port 993 with UseSsl true is the standard pair for IMAP over implicit TLS.
        /// </summary>
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public ExportFormat SaveFormat { get; set; }
        public string DestinationPath { get; set; }
        public bool SplitPst { get; set; }
        public int SplitSizeGb { get; set; }
        public bool UseDateRange { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public bool SkipDuplicates { get; set; }
        public bool IncrementalSync { get; set; }
        public bool VerifyIntegrity { get; set; }
        /// <summary>Empty means every selectable folder.</summary>
        public List<string> SelectedFolders { get; set; } = new List<string>();
    }
}

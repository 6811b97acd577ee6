/*
 * Describes copying messages from one IMAP mailbox into another: two endpoints and filters for
 * what to copy go in, progress snapshots report counts per folder and overall, and the result
 * gives copied, skipped and failed counts with warnings.
 */
using System;
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class ImapEndpoint
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        /// <summary>
        /// Port and SSL default to the implicit-TLS pair 993 and true, as in BackupOptions and
        /// EmailAccount.
        /// </summary>
        public bool UseSsl { get; set; } = true;

        /// <summary>
        /// Shows the host and port, adding ' (SSL)' only when UseSsl is set: host H on port 993
        /// with SSL reads 'H:993 (SSL)', and on 143 without SSL just 'H:143'.
        /// </summary>
        public string ServerDisplay => $"{ImapHost}:{Port}{(UseSsl ? " (SSL)" : string.Empty)}";
    }

    public class ImapMergeOptions
    {
        public ImapEndpoint Source { get; set; }
        public ImapEndpoint Destination { get; set; }
        /// <summary>Empty means every selectable folder.</summary>
        public List<string> SelectedFolderNames { get; set; } = new List<string>();
        public Dictionary<string, int> FolderEmailCounts { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>();
        public bool UseDateRange { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public bool SkipDuplicates { get; set; }
        public bool OnlyUnread { get; set; }
        public bool OnlyFlagged { get; set; }
        public bool PreserveFolderStructure { get; set; } = true;
        /// <summary>0 means no cap.</summary>
        public int MaxMessages { get; set; }
    }

    public class ImapMergeProgress
    {
        public string Stage { get; set; }
        public string CurrentFolder { get; set; }
        public string CurrentSubject { get; set; }
        public int FolderIndex { get; set; }
        public int FolderCount { get; set; }
        public int CurrentFolderProcessed { get; set; }
        public int CurrentFolderTotal { get; set; }
        public int TotalProcessed { get; set; }
        public int Copied { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public int TotalExpected { get; set; }
        public double Percent { get; set; }
    }

    public class ImapMergeResult
    {
        /// <summary>
        /// Success and Cancelled are separate flags, so a caller checks both rather than reading
        /// one as the opposite of the other.
        /// </summary>
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public string ErrorMessage { get; set; }
        public int Copied { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }
}

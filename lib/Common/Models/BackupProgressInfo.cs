namespace ImapBackupTool.Common.Models
{
    /// <summary>
    /// Progress snapshot reported while a backup is running.
    /// </summary>
    public class BackupProgressInfo
    {
        /// <summary>
        /// Whole-number percentage of the backup finished so far.
        /// </summary>
        public int PercentComplete { get; set; }
        public string CurrentFolder { get; set; }
        public int EmailsDone { get; set; }
        public int TotalEmails { get; set; }
        public double SpeedMbps { get; set; }
        public int EtaSeconds { get; set; }
        public int FolderDone { get; set; }
        public int FolderTotal { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// Starts at -1 so a snapshot that names no folder can be told apart from the first folder
        /// at index 0.
        /// </summary>
        public int FolderIndex { get; set; } = -1;
        /// <summary>Set when the free edition left emails of the folder out.</summary>
        public bool FreeLimitReached { get; set; }
    }
}

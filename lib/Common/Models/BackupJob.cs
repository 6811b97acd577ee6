using System;

namespace ImapBackupTool.Common.Models
{
    /// <summary>One backup or merge run in the history; times are UTC.</summary>
    public class BackupJob
    {
        /// <summary>Set by the database when the job is inserted.</summary>
        public long Id { get; set; }
        public string AccountId { get; set; }
        public string AccountEmail { get; set; }
        public string DestinationEmail { get; set; }
        /// <summary>"Backup" or "Merge".</summary>
        public string SessionType { get; set; } = "Backup";
        public BackupStatus Status { get; set; } = BackupStatus.Pending;
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; set; }
        public string DestinationPath { get; set; }
        public ExportFormat SaveFormat { get; set; }
        /// <summary>The split settings of the backup, read back by the PST export.</summary>
        public bool SplitPst { get; set; }
        public int SplitSizeGb { get; set; }
        public int EmailsProcessed { get; set; }
        public int EmailsSkipped { get; set; }
        public int ErrorCount { get; set; }
        public string ErrorSummary { get; set; }
    }
}

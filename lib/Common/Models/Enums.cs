/*
 * Holds the export file type, whether an export makes a file per message or per folder, and a
 * run's state.
 */
namespace ImapBackupTool.Common.Models
{
    public enum ExportFormat
    {
        Pst,
        Eml,
        Mbox,
        Pdf,
        Html,
        Msg,
        Ost
    }

    public enum ExportLayoutMode
    {
        OneFilePerEmail_WithAttachments,
        OneFilePerExportFolder
    }

    public enum BackupStatus
    {
        Pending,
        Running,
        Completed,
        Failed,
        Cancelled,
        Interrupted
    }
}

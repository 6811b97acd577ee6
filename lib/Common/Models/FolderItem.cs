/*
 * A mail folder's full path paired with its message count.
 */
namespace ImapBackupTool.Common.Models
{
    public class FolderItem
    {
        public string FullPath { get; set; }
        public int EmailCount { get; set; }
    }
}

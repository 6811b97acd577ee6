using System;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// One downloaded message in the database's index: where it came from on the server and the
    /// file StorageService keeps it in.
    /// </summary>
    public class StoredMessage
    {
        public string AccountId { get; set; }
        /// <summary>The IMAP folder's full path.</summary>
        public string Folder { get; set; }
        public long UidValidity { get; set; }
        public long Uid { get; set; }
        public string MessageId { get; set; }
        /// <summary>The full path of the stored file.</summary>
        public string FilePath { get; set; }
        /// <summary>The size of the message itself, before compression or encryption.</summary>
        public long Size { get; set; }
        /// <summary>The SHA-256 of the message itself, as lower-case hex.</summary>
        public string Sha256 { get; set; }
        /// <summary>The message's date, UTC.</summary>
        public DateTime? Date { get; set; }
    }
}

using System;

namespace ImapBackupTool.Common.Models
{
    /// <summary>A saved account; its password is kept apart, in the credential store.</summary>
    public class EmailAccount
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string ProviderId { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public string StoragePath { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? LastBackupAt { get; set; }
        public int TotalBacked { get; set; }

        /// <summary>The key the account's password is saved under: the account id.</summary>
        public string CredentialKey => Id;
    }
}

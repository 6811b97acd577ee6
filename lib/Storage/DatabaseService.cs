using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Storage
{
    public class DatabaseService : IDisposable
    {
        public DatabaseService() : this(null) { }
        public DatabaseService(string path) => throw new NotImplementedException();
        public Task<List<EmailAccount>> GetAllAccountsAsync() => throw new NotImplementedException();
        public Task<EmailAccount> GetAccountByIdAsync(string id) => throw new NotImplementedException();
        public Task SaveAccountAsync(EmailAccount account) => throw new NotImplementedException();
        public Task DeleteAccountAsync(string id) => throw new NotImplementedException();
        public Task<List<BackupJob>> GetRecentJobsAsync(int count) => throw new NotImplementedException();
        public Task<bool> InsertJobAsync(BackupJob job) => throw new NotImplementedException();
        public Task UpdateJobAsync(BackupJob job) => throw new NotImplementedException();

        // The index of downloaded messages that backup and export share.
        internal Task SaveStoredMessageAsync(StoredMessage message) => throw new NotImplementedException();
        internal Task<List<StoredMessage>> GetStoredMessagesAsync(string accountId) => throw new NotImplementedException();
        /// <summary>The newest job of SessionType "Backup" for the account, or null.</summary>
        internal Task<BackupJob> GetLatestBackupJobAsync(string accountId) => throw new NotImplementedException();

        public static void ClearConnectionPoolsOnExit() => throw new NotImplementedException();
        public void Dispose() { }
    }
}

using System;
using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.Storage
{
    public static class CredentialStore
    {
        public static Result SavePassword(string accountId, string password) => throw new NotImplementedException();
        public static Result<string> LoadPassword(string accountId) => throw new NotImplementedException();
        public static void DeletePassword(string accountId) => throw new NotImplementedException();
        public static bool HasPassword(string accountId) => throw new NotImplementedException();
    }
}

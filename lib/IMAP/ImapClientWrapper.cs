using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using MailKit.Net.Imap;

namespace ImapBackupTool.IMAP
{
    public static class ImapClientWrapper
    {
        public static Task<Result> TestConnectionAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token)
            => throw new NotImplementedException();

        public static Task<Result<List<FolderItem>>> GetFoldersWithCountsAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token)
            => throw new NotImplementedException();

        /// <summary>
        /// Connects (TLS on connect when useSsl, else STARTTLS when the server offers it), honouring
        /// ImapClientSettings, and logs in. Throws on failure; the caller disposes the client.
        /// </summary>
        internal static Task<ImapClient> ConnectAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token)
            => throw new NotImplementedException();

        /// <summary>A readable message for a failed connection, login or command.</summary>
        internal static string DescribeError(Exception ex) => throw new NotImplementedException();
    }
}

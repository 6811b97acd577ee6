/*
 * Opens and signs in MailKit IMAP connections and turns their failures into readable messages. The
 * two public calls each open a fresh client through ConnectAsync, do their work, disconnect and
 * dispose it, and return any exception as a failed Result through DescribeError instead of letting
 * it escape. ConnectAsync, GetSelectableFoldersAsync and DescribeError are also used by the merge
 * service, which keeps its clients open across many calls. ConnectAsync reads the timeout and
 * certificate setting from ImapClientSettings on each call, so a change there applies to the next
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace ImapBackupTool.IMAP
{
    public static class ImapClientWrapper
    {
        /// <summary>
        /// Logs in and out. Every failure, cancellation included, comes back as a failed Result
        /// because the views that call this have no catch around it.
        /// </summary>
        public static async Task<Result> TestConnectionAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token)
        {
            try
            {
                // The using block disposes the client even when DisconnectAsync throws, and the
                // catch below then reports that error.
                using (var client = await ConnectAsync(host, port, useSsl, email, password, token).ConfigureAwait(false))
                {
                    // Passing true sends LOGOUT before the socket closes, so the server ends the
                    // session cleanly.
                    await client.DisconnectAsync(true, token).ConfigureAwait(false);
                }
                return Result.Success();
            }
            catch (Exception ex)
            {
                // A cancelled token lands here too, and DescribeError gives it the same text as a
                // timeout.
                return Result.Fail(DescribeError(ex));
            }
        }

        /// <summary>Every selectable folder with its message count, INBOX first.</summary>
        public static async Task<Result<List<FolderItem>>> GetFoldersWithCountsAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token)
        {
            try
            {
                using (var client = await ConnectAsync(host, port, useSsl, email, password, token).ConfigureAwait(false))
                {
                    var items = new List<FolderItem>();
                    // The list comes back already filtered and sorted, so the returned items keep
                    // INBOX first and the rest by path.
                    foreach (var folder in await GetSelectableFoldersAsync(client, token).ConfigureAwait(false))
                    {
                        // STATUS asks the server for the count without selecting the folder;
                        // MailKit stores the answer in folder.Count, which the next line reads.
                        await folder.StatusAsync(StatusItems.Count, token).ConfigureAwait(false);
                        items.Add(new FolderItem { FullPath = folder.FullName, EmailCount = folder.Count });
                    }
                    await client.DisconnectAsync(true, token).ConfigureAwait(false);
                    return Result.Success(items);
                }
            }
            catch (Exception ex)
            {
                return Result.Fail<List<FolderItem>>(DescribeError(ex));
            }
        }

        /// <summary>
        /// Connects (TLS on connect when useSsl, else STARTTLS when the server offers it), honouring
        /// ImapClientSettings, and logs in. Throws on failure; the caller disposes the client.
        /// </summary>
        internal static async Task<ImapClient> ConnectAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token)
        {
            var client = new ImapClient();
            try
            {
                // The setting is in seconds and MailKit's timeout is in milliseconds, so 30
                // becomes 30000.
                client.Timeout = ImapClientSettings.TimeoutSeconds * 1000;
                // Without a callback MailKit's own validation applies, which refuses self-signed
                // and expired certificates.
                if (ImapClientSettings.AllowInvalidSslCertificates)
                    client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                // SslOnConnect starts TLS before any IMAP traffic, as port 993 expects;
                // StartTlsWhenAvailable connects in plain text and upgrades only if the server
                // offers STARTTLS, otherwise it stays unencrypted.
                var security = useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable;
                await client.ConnectAsync(host, port, security, token).ConfigureAwait(false);
                await client.AuthenticateAsync(email, password, token).ConfigureAwait(false);
                return client;
            }
            catch
            {
                // The caller never receives the client when connecting or logging in fails, so it
                // is disposed here; the bare throw keeps the original exception for DescribeError.
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The personal namespace's folders that can hold messages (a \NoSelect parent only
        /// groups its children), INBOX first and the rest by path.
        /// </summary>
        internal static async Task<List<IMailFolder>> GetSelectableFoldersAsync(ImapClient client, CancellationToken token)
        {
            // false asks for every folder, not only subscribed ones. Only the first personal
            // namespace is read, so the server must report at least one.
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], false, token).ConfigureAwait(false);
            // Example: Sent, inbox and Archive/Old come back as inbox, Archive/Old, Sent, since
            // the first key puts any casing of INBOX ahead and the second sorts the rest
            // case-blind.
            return folders
                .Where(f => (f.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0)
                .OrderBy(f => string.Equals(f.FullName, "INBOX", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>A readable message for a failed connection, login or command.</summary>
        internal static string DescribeError(Exception ex)
        {
            // The first matching case wins, so the handshake case with a certificate must stay
            // above the general one, and the IOException with a known inner cause above the plain
            // IOException.
            switch (ex)
            {
                case MailKit.Security.AuthenticationException _:
                    return "Login failed: the server rejected the email address or password. "
                        + "Some providers require an app password instead of the account password.";
                // A handshake that got as far as a server certificate failed on validating it,
                // which the certificate setting can override.
                case SslHandshakeException ssl when ssl.ServerCertificate != null:
                    return "The server's security certificate was refused (it may be self-signed, expired or "
                        + "issued for another name). Allow invalid SSL certificates in Settings only if you trust this server.";
                case SslHandshakeException _:
                    return "The secure connection could not be set up. Check that the port matches the SSL setting "
                        + "(usually 993 with SSL, 143 without).";
                // Cancellation and timeouts share one message.
                case OperationCanceledException _:
                case TimeoutException _:
                    return "The connection timed out. Check the server name, port and network, then try again.";
                case SocketException socket:
                    return $"Could not reach the IMAP server ({socket.Message}). Check the server name and port.";
                case ImapCommandException command:
                    return "The server refused the request: " + command.ResponseText;
                case ImapProtocolException _:
                    return "The server answered in an unexpected way; it may not be an IMAP server, or the connection broke.";
                // Unwraps once and describes the inner socket or timeout error, so an unreachable
                // host reads as such rather than as a lost connection.
                case IOException io when io.InnerException is SocketException || io.InnerException is TimeoutException:
                    return DescribeError(io.InnerException);
                case IOException _:
                    return "The connection to the server was lost. Please try again.";
                // Anything not matched above shows the exception's own message.
                default:
                    return ex.Message;
            }
        }
    }
}

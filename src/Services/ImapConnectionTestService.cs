/*
 * Checks the IMAP account fields entered by the user and, if they pass, runs a single connection
 * test through ImapClientWrapper under a 30-second cancellation timeout, returning a Result in
 * both cases.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.IMAP;

namespace ImapBackupTool.UI.Services
{
    public class ImapConnectionTestService
    {
        private const int TimeoutMilliseconds = 30000;

        public async Task<Result> TestAsync(
            string email,
            string password,
            string host,
            string portText,
            bool useSsl)
        {
            email = email?.Trim() ?? string.Empty;
            // The password is only null-coalesced, not trimmed, so leading or trailing spaces are
            // passed on as typed.
            password = password ?? string.Empty;
            host = host?.Trim() ?? string.Empty;
            portText = portText?.Trim() ?? string.Empty;

            // The checks return the first failure in field order; a password made only of spaces
            // is rejected here even though it is not trimmed.
            if (string.IsNullOrWhiteSpace(email))
                return Result.Fail("Email address is required.");
            if (string.IsNullOrWhiteSpace(password))
                return Result.Fail("Password or app password is required.");
            if (string.IsNullOrWhiteSpace(host))
                return Result.Fail("IMAP server is required.");
            // For example "993" passes, while "0", "70000" and "abc" fail.
            if (!int.TryParse(portText, out int port) || port < 1 || port > 65535)
                return Result.Fail("Enter a valid IMAP port between 1 and 65535.");

            // The source is disposed once the await completes, so the timeout covers only this
            // test.
            using (var timeout = new CancellationTokenSource(TimeoutMilliseconds))
            {
                return await ImapClientWrapper.TestConnectionAsync(
                    host, port, useSsl, email, password, timeout.Token).ConfigureAwait(false);
            }
        }
    }
}

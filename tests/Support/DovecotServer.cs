/*
 * Runs a private Dovecot IMAP server for the tests and gives them helpers to add users, log in and
 * put mail in. The constructor fills a fresh temp folder with run and mail folders, an empty users
 * file, a self-signed certificate and key, and a config made from a template using that folder and
 * two free ports. It then starts dovecot and blocks until both ports accept connections.
 * CreateUser adds lines to the users file, and LoginAsync and both AppendAsync overloads log in
 * against those lines with the shared password. Dispose kills the process tree and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace ImapBackupTool.Tests.Support
{
    /// <summary>
    /// Test classes marked with the "Dovecot" collection share one DovecotServer, which xUnit
    /// builds before the first of them runs and disposes after the last.
    /// </summary>
    [CollectionDefinition("Dovecot")]
    public class DovecotCollection : ICollectionFixture<DovecotServer> { }

    /// <summary>
    /// Debian's Dovecot, started for the tests on loopback with users in a passwd-file and a
    /// self-signed certificate on the TLS port; stopped when the tests end.
    /// </summary>
    public sealed class DovecotServer : IDisposable
    {
        public const string Host = "127.0.0.1";
        public const string Password = "secret-pass";

        private readonly string _dir;
        private readonly Process _process;
        /// <summary>
        /// Only changed through Interlocked, so user names stay distinct even when CreateUser runs
        /// on several threads.
        /// </summary>
        private int _userCount;

        public int ImapPort { get; }
        public int ImapsPort { get; }

        public DovecotServer()
        {
            _dir = Path.Combine(Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_dir, "run"));
            Directory.CreateDirectory(Path.Combine(_dir, "mail"));
            File.WriteAllText(Path.Combine(_dir, "users"), string.Empty);
            // Run blocks until chown ends, so the mail folder belongs to the dovecot user and
            // group before the server starts.
            Run("chown", "dovecot:dovecot " + Path.Combine(_dir, "mail"));
            WriteCertificate();

            // The ports must be known before the config is written, since the template's port
            // placeholders are filled from them.
            ImapPort = FreePort();
            ImapsPort = FreePort();
            // The template is read from the Support folder beside the test assembly.
            var template = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Support", "dovecot-test.conf"));
            File.WriteAllText(Path.Combine(_dir, "dovecot.conf"), template
                .Replace("@DIR@", _dir)
                .Replace("@IMAP_PORT@", ImapPort.ToString())
                .Replace("@IMAPS_PORT@", ImapsPort.ToString()));

            // -F keeps dovecot in the foreground, so _process is the server itself and Dispose can
            // kill it; -c points at the config written above.
            _process = Process.Start(new ProcessStartInfo("dovecot", $"-F -c {_dir}/dovecot.conf")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // Each wait gives up after 20 seconds, so a start that hangs fails the fixture instead
            // of the tests.
            WaitForPort(ImapPort);
            WaitForPort(ImapsPort);
        }

        /// <summary>A new user with an empty mailbox; every test takes its own.</summary>
        public string CreateUser()
        {
            var user = $"user{Interlocked.Increment(ref _userCount)}@test.local";
            File.AppendAllText(Path.Combine(_dir, "users"), $"{user}:{{PLAIN}}{Password}\n");
            // Dovecot looks at the users file at most once a second; a login sooner is refused and
            // MailKit only gets in on its next mechanism, seconds later.
            Thread.Sleep(1100);
            return user;
        }

        public async Task<ImapClient> LoginAsync(string user)
        {
            var client = new ImapClient();
            // Plain IMAP with no TLS, so the self-signed certificate never has to be accepted.
            await client.ConnectAsync(Host, ImapPort, SecureSocketOptions.None);
            await client.AuthenticateAsync(user, Password);
            return client;
        }

        /// <summary>Puts messages in with IMAP APPEND, creating the folder when it is missing.</summary>
        public async Task AppendAsync(string user, string folder, params MimeMessage[] messages)
        {
            // Each call opens its own session, and DisconnectAsync(true) logs out before the
            // client is disposed.
            using var client = await LoginAsync(user);
            var target = await GetOrCreateFolderAsync(client, folder);
            // Each message's Date header becomes its IMAP internal date.
            foreach (var message in messages)
                await target.AppendAsync(message, MessageFlags.None, message.Date);
            await client.DisconnectAsync(true);
        }

        public async Task AppendAsync(string user, string folder, MimeMessage message, MessageFlags flags)
        {
            using var client = await LoginAsync(user);
            var target = await GetOrCreateFolderAsync(client, folder);
            await target.AppendAsync(message, flags, message.Date);
            await client.DisconnectAsync(true);
        }

        public static async Task<IMailFolder> GetOrCreateFolderAsync(ImapClient client, string folder)
        {
            // Matched without regard to case, because IMAP treats INBOX that way.
            if (string.Equals(folder, "INBOX", StringComparison.OrdinalIgnoreCase))
                return client.Inbox;
            // Each level is made in turn, so the parents of a nested folder are selectable too.
            var current = client.GetFolder(client.PersonalNamespaces[0]);
            // Levels are split on '/'. "Archive/2024" first finds or creates Archive, then
            // Archive/2024 inside it.
            foreach (var name in folder.Split('/'))
            {
                // When the namespace's full name is empty, the first level has no prefix.
                var path = current.FullName.Length == 0 ? name : current.FullName + "/" + name;
                try
                {
                    current = await client.GetFolderAsync(path);
                }
                catch (FolderNotFoundException)
                {
                    current = await current.CreateAsync(name, true);
                }
            }
            return current;
        }

        public static MimeMessage Message(string subject, string body, DateTimeOffset? date = null, string messageId = null)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("Alice Sender", "alice@example.test"));
            message.To.Add(new MailboxAddress("Bob Receiver", "bob@example.test"));
            message.Subject = subject;
            // Without a date, every message gets the same fixed UTC date, so results do not depend
            // on the clock.
            message.Date = date ?? new DateTimeOffset(2024, 3, 15, 10, 0, 0, TimeSpan.Zero);
            // A new Message-Id unless one is passed, so a test can give two messages the same id
            // on purpose.
            message.MessageId = messageId ?? MimeKit.Utils.MimeUtils.GenerateMessageId("example.test");
            message.Body = new TextPart("plain") { Text = body };
            return message;
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill(entireProcessTree: true);
                // Waits at most five seconds for the process to end.
                _process.WaitForExit(5000);
            }
            catch
            {
                // The server may already be gone.
            }
            // Deleting is best-effort, so a locked file does not fail the test run.
            try { Directory.Delete(_dir, true); } catch { }
        }

        private void WriteCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate's validity starts a day in the past, so it is already valid when the
            // server loads it.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(Path.Combine(_dir, "cert.pem"), certificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(_dir, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
        }

        /// <summary>A loopback port nothing listens on now; the licence server stand-in takes one too.</summary>
        internal static int FreePort()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener releases it before the
            // number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void WaitForPort(int port)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                // If dovecot has already exited, the exception carries its stderr and log instead
                // of waiting out the deadline.
                if (_process.HasExited)
                    throw new InvalidOperationException("Dovecot exited: " + _process.StandardError.ReadToEnd()
                        + ReadLog());
                try
                {
                    using var socket = new TcpClient();
                    socket.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException)
                {
                    // Polls every 100 ms until a connect succeeds.
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("Dovecot did not open port " + port + ". " + ReadLog());
        }

        private string ReadLog()
        {
            var log = Path.Combine(_dir, "dovecot.log");
            // Gives an empty string when no log exists, so the error messages can always append
            // it.
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        private static void Run(string file, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
            process.WaitForExit();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.IMAP;
using ImapBackupTool.Tests.Support;
using ImapBackupTool.UI.Services;
using Xunit;

namespace ImapBackupTool.Tests
{
    [Collection("Dovecot")]
    public class ImapTests : IDisposable
    {
        private readonly DovecotServer _server;
        private readonly bool _allowInvalid = ImapClientSettings.AllowInvalidSslCertificates;

        public ImapTests(DovecotServer server)
        {
            _server = server;
            // The test server's certificate is self-signed, and the plain port offers STARTTLS.
            ImapClientSettings.AllowInvalidSslCertificates = true;
        }

        public void Dispose() => ImapClientSettings.AllowInvalidSslCertificates = _allowInvalid;

        [Fact]
        public async Task TestAsync_AcceptsRightLoginAndExplainsFailures()
        {
            var user = _server.CreateUser();
            var service = new ImapConnectionTestService();
            var port = _server.ImapPort.ToString();

            Assert.True((await service.TestAsync(user, DovecotServer.Password, DovecotServer.Host, port, false)).IsSuccess);

            var wrong = await service.TestAsync(user, "wrong", DovecotServer.Host, port, false);
            Assert.True(wrong.IsFailure);
            Assert.Contains("password", wrong.ErrorMessage);

            // These fail on the input alone: the host does not exist, so a connection would fail differently.
            Assert.Equal("Email address is required.",
                (await service.TestAsync(" ", DovecotServer.Password, "no-such-host.invalid", port, false)).ErrorMessage);
            Assert.Equal("Enter a valid IMAP port between 1 and 65535.",
                (await service.TestAsync(user, DovecotServer.Password, "no-such-host.invalid", "70000", false)).ErrorMessage);
        }

        [Fact]
        public async Task TestAsync_RefusesSelfSignedCertificateUnlessAllowed()
        {
            var user = _server.CreateUser();
            var service = new ImapConnectionTestService();
            var port = _server.ImapsPort.ToString();

            ImapClientSettings.AllowInvalidSslCertificates = false;
            var refused = await service.TestAsync(user, DovecotServer.Password, DovecotServer.Host, port, true);
            Assert.True(refused.IsFailure);
            Assert.Contains("certificate", refused.ErrorMessage);

            ImapClientSettings.AllowInvalidSslCertificates = true;
            Assert.True((await service.TestAsync(user, DovecotServer.Password, DovecotServer.Host, port, true)).IsSuccess);
        }

        [Fact]
        public async Task GetFoldersWithCounts_ListsSelectableFoldersInboxFirst()
        {
            var user = _server.CreateUser();
            await _server.AppendAsync(user, "Work", DovecotServer.Message("w1", "b"), DovecotServer.Message("w2", "b"));
            await _server.AppendAsync(user, "INBOX", DovecotServer.Message("i1", "b"));
            // Created in one step, Dovecot lists "Parent" as \Noselect; MailKit only creates one level at a time.
            CreateInOneStep(user, "Parent/Child");
            using (var client = await _server.LoginAsync(user))
            {
                await (await client.GetFolderAsync("Parent/Child")).AppendAsync(new MailKit.AppendRequest(DovecotServer.Message("c1", "b")));
                var all = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
                // Through LIST-EXTENDED, which MailKit uses, the same parent shows as \NonExistent.
                Assert.Contains(all, f => f.FullName == "Parent"
                    && (f.Attributes & (MailKit.FolderAttributes.NoSelect | MailKit.FolderAttributes.NonExistent)) != 0);
            }

            var result = await ImapClientWrapper.GetFoldersWithCountsAsync(
                DovecotServer.Host, _server.ImapPort, false, user, DovecotServer.Password, CancellationToken.None);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(new[] { "INBOX:1", "Parent/Child:1", "Work:2" },
                result.Value.Select(f => f.FullPath + ":" + f.EmailCount));
        }

        private void CreateInOneStep(string user, string path)
        {
            using var tcp = new TcpClient(DovecotServer.Host, _server.ImapPort);
            var reader = new StreamReader(tcp.GetStream());
            var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            reader.ReadLine();
            foreach (var command in new[] { $"a LOGIN {user} {DovecotServer.Password}", $"b CREATE {path}" })
            {
                writer.WriteLine(command);
                string line;
                do { line = reader.ReadLine(); } while (!line.StartsWith(command.Substring(0, 2)));
                Assert.StartsWith(command.Substring(0, 2) + "OK", line);
            }
        }
    }
}

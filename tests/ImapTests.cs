using System;
using System.Linq;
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
    }
}

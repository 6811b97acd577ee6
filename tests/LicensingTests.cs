using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Tests.Support;
using ImapBackupTool.UI;
using Newtonsoft.Json;
using Xunit;

namespace ImapBackupTool.Tests
{
    /// <summary>
    /// Runs the licensing against the licence server stand-in (stubs/license_server.py), which
    /// refuses everything, as the program would meet it.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        private static string LicenseFile => Path.Combine(AppSettings.ConfigFolder, "license.json");

        private readonly Process _server;

        public LicensingTests()
        {
            // .NET reports the user's data folder only once it exists; the test environment only names it.
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
            Directory.CreateDirectory(AppSettings.ConfigFolder);
            File.Delete(LicenseFile);
            var port = DovecotServer.FreePort();
            _server = Process.Start(new ProcessStartInfo("python3")
            {
                ArgumentList = { Path.Combine(RepoRoot(), "stubs", "license_server.py"), port.ToString() },
                UseShellExecute = false,
            });
            WaitForPort(port);
            Environment.SetEnvironmentVariable(LicenseService.ServerUrlVariable, "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(LicenseService.ServerUrlVariable, null);
            _server.Kill();
            _server.WaitForExit();
            _server.Dispose();
            File.Delete(LicenseFile);
        }

        [Fact]
        public async Task Activate_AnyKey_IsRefusedWithServersMessage_AndStaysFreeEdition()
        {
            var result = await LicenseService.Shared.ActivateAsync("ABCD-EFGH-IJKL-MNOP");

            Assert.True(result.IsFailure);
            Assert.Contains("stand-in", result.ErrorMessage);
            Assert.False(LicenseService.Shared.IsActivated);
            Assert.False(File.Exists(LicenseFile));
        }

        [Fact]
        public async Task StoredLicence_RefusedAtStart_IsRemoved()
        {
            WriteStoredLicence();

            await LicenseService.Shared.ValidateStoredLicenseAsync();

            Assert.False(File.Exists(LicenseFile));
            Assert.False(LicenseService.Shared.IsActivated);
            Assert.Null(await LicenseService.Shared.LoadLocalLicenseAsync());
        }

        [Fact]
        public async Task Deactivate_IsRefusedWithServersMessage_AndKeepsLicence()
        {
            WriteStoredLicence();

            var result = await LicenseService.Shared.DeactivateAsync();

            Assert.True(result.IsFailure);
            Assert.Contains("stand-in", result.ErrorMessage);
            Assert.True(File.Exists(LicenseFile));
        }

        /// <summary>
        /// An unreachable server must neither activate nor cost the user a stored licence, which
        /// it cannot have refused.
        /// </summary>
        [Fact]
        public async Task UnreachableServer_FailsWithMessage_KeepsStoredLicenceButNotActivated()
        {
            Environment.SetEnvironmentVariable(LicenseService.ServerUrlVariable, "http://127.0.0.1:" + DovecotServer.FreePort());

            var result = await LicenseService.Shared.ActivateAsync("ABCD-EFGH-IJKL-MNOP");
            Assert.True(result.IsFailure);
            Assert.Contains("could not be reached", result.ErrorMessage);

            WriteStoredLicence();
            await LicenseService.Shared.ValidateStoredLicenseAsync();
            Assert.True(File.Exists(LicenseFile));
            Assert.False(LicenseService.Shared.IsActivated);
            Assert.Null(await LicenseService.Shared.LoadLocalLicenseAsync());
        }

        [Fact]
        public void GenerateShortToken_IsStableAndUrlSafe_AndRandomWithoutMachineId()
        {
            var machineId = LicenseService.GetMachineId();
            var token = SelnoToTelemetry.GenerateShortToken(machineId, "imap-migrations", "3.1.0");

            Assert.Equal(token, SelnoToTelemetry.GenerateShortToken(machineId, "imap-migrations", "3.1.0"));
            Assert.DoesNotContain('+', token);
            Assert.DoesNotContain('/', token);
            Assert.DoesNotContain('=', token);
            Assert.NotEqual(
                SelnoToTelemetry.GenerateShortToken(" ", "imap-migrations", "3.1.0"),
                SelnoToTelemetry.GenerateShortToken(" ", "imap-migrations", "3.1.0"));
        }

        /// <summary>A licence as the real server would have issued it for this machine, so only the server's answer decides.</summary>
        private static void WriteStoredLicence()
        {
            var license = new LicenseInfo
            {
                LicenseKey = "ABCD-EFGH-IJKL-MNOP",
                MachineId = LicenseService.GetMachineId(),
                PlanDisplay = "Lifetime",
            };
            Assert.True(license.IsValid);
            File.WriteAllText(LicenseFile, JsonConvert.SerializeObject(license));
        }

        private static void WaitForPort(int port)
        {
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The licence server stand-in did not start on port " + port + ".");
        }

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ImapBackupTool.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("ImapBackupTool.sln not found above " + AppContext.BaseDirectory);
        }
    }
}

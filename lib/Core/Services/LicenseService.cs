using System;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Services
{
    public class LicenseService
    {
        public static LicenseService Shared => throw new NotImplementedException();
        public static string GetMachineId() => throw new NotImplementedException();
        public bool IsActivated => throw new NotImplementedException();
        public Task ValidateStoredLicenseAsync() => throw new NotImplementedException();
        public Task<LicenseInfo> LoadLocalLicenseAsync() => throw new NotImplementedException();
        public Task<Result<LicenseInfo>> ActivateAsync(string licenseKey) => throw new NotImplementedException();
        public Task<Result> DeactivateAsync() => throw new NotImplementedException();
    }
}

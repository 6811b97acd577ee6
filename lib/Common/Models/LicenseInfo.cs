using System;
using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.Common.Models
{
    /// <summary>A licence as the licence server issued it.</summary>
    public class LicenseInfo
    {
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerName { get; set; }
        public string PlanDisplay { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int MaxDevices { get; set; }
        public int ActivationCount { get; set; }

        /// <summary>
        /// True while the licence has not expired and was made for this machine, so a licence file
        /// copied from another machine does not count; a licence with no end date never expires.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(LicenseKey)
            && string.Equals(MachineId, MachineIdentity.Current, StringComparison.OrdinalIgnoreCase)
            && (!ExpiresAt.HasValue || ExpiresAt.Value > DateTime.UtcNow);
    }
}

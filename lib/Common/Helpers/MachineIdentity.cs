using System;
using System.Security.Cryptography;
using System.Text;

namespace ImapBackupTool.Common.Helpers
{
    /// <summary>
    /// The id a licence is bound to. It lives in Common so a licence can tell whether it was made
    /// for this machine without the model depending on the licensing service.
    /// </summary>
    internal static class MachineIdentity
    {
        /// <summary>
        /// A hash rather than the names themselves, so the licence server and the telemetry URL
        /// never see the machine or user name; stable as long as both names stay the same.
        /// </summary>
        public static string Current
        {
            get
            {
                var raw = Environment.MachineName + "|" + Environment.UserName;
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
                return Convert.ToHexString(hash).Substring(0, 32);
            }
        }
    }
}

using System;
using System.Diagnostics;

namespace ImapBackupTool.Common.Helpers
{
    /// <summary>Opens the product's pages in the default browser.</summary>
    public static class AppLinks
    {
        public const string WebsiteUrl = "https://www.vendor.example";
        public const string HelpUrl = "https://www.vendor.example/help";

        public static bool OpenWebsite() => OpenUrl(WebsiteUrl);

        public static bool OpenHelp() => OpenUrl(HelpUrl);

        /// <summary>
        /// Returns false instead of throwing, so a machine without a browser only gets a message.
        /// </summary>
        public static bool OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Could not open {url}.", ex);
                return false;
            }
        }
    }
}

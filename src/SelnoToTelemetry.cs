/*
 * Builds a browser address for an install or uninstall event and hands it to the operating system
 * shell to open. The machine ID from LicenseService, the product ID and the assembly's
 * major.minor.build version are joined, XORed byte by byte with a fixed key, and Base64-encoded in
 * URL-safe form to become the query string.
 */
namespace ImapBackupTool.UI
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Text;
    using ImapBackupTool.Core.Services;

    /// <summary>
    /// Opens a product installation or uninstall page with an obfuscated
    /// machine license token.
    ///
    /// Usage:
    ///   SelnoToTelemetry.OpenInstallPage();
    ///   SelnoToTelemetry.OpenUninstallPage();
    /// </summary>
    internal static class SelnoToTelemetry
    {
        // Must match the server-side key exactly.
        private const string SecretKey = "YOUR_TELEMETRY_KEY";

        private const string BaseUrl = "https://crm.vendor.example";

        // Must match the ProductID value seeded into the products table.
        private const string ProductId = "imap-migrations";

        public static void OpenInstallPage()
        {
            OpenPage("install");
        }

        public static void OpenUninstallPage()
        {
            OpenPage("uninstall");
        }

        private static void OpenPage(string eventName)
        {
            string machineId = LicenseService.GetMachineId();
            string version = GetProductVersion();

            string opaqueToken = GenerateShortToken(machineId, ProductId, version);

            // The token is the whole query string with no parameter name, so the address has the
            // form BaseUrl + "/install?" + token.
            string finalUrl = BaseUrl + "/" + eventName + "?" + opaqueToken;

            // With UseShellExecute set, the shell opens the URL in the default handler for web
            // addresses instead of trying to run it as a program.
            var startInfo = new ProcessStartInfo(finalUrl)
            {
                UseShellExecute = true
            };

            Process.Start(startInfo);
        }

        internal static string GenerateShortToken(string machineToken, string productId, string version)
        {
            // A blank or empty machine ID is replaced with the first 16 hex characters of a new
            // GUID, so such calls produce a different token each time.
            if (string.IsNullOrWhiteSpace(machineToken))
            {
                machineToken = Guid.NewGuid().ToString("N").Substring(0, 16);
            }

            // Parts are joined with '|', for example "m1|imap-migrations|3.2.1". productId and
            // version are trimmed without a null check, so neither may be null.
            string rawString = machineToken.Trim() + "|" + productId.Trim() + "|" + version.Trim();

            byte[] dataBytes = Encoding.UTF8.GetBytes(rawString);
            byte[] secretBytes = Encoding.UTF8.GetBytes(SecretKey);
            byte[] encrypted = new byte[dataBytes.Length];

            for (int i = 0; i < dataBytes.Length; i++)
            {
                // Key bytes repeat cyclically: byte i uses key byte i mod key length, so the
                // output has exactly as many bytes as the UTF-8 input.
                encrypted[i] = (byte)(dataBytes[i] ^ secretBytes[i % secretBytes.Length]);
            }

            string base64 = Convert.ToBase64String(encrypted);

            // Strip standard Base64 padding '=' and make it URL-safe
            return base64.Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        private static string GetProductVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            if (version != null)
            {
                return version.Major + "." + version.Minor + "." + version.Build;
            }

            return "1.0.0";
        }
    }
}

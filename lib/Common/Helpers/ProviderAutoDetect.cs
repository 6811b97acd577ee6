/*
 * Guesses a known mail provider from an address: the domain after the last '@' is trimmed,
 * lowercased and matched against fixed domain lists, and the resulting id becomes a settings copy
 * through ProviderConfig.ForProvider.
 */
using System;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Common.Helpers
{
    /// <summary>Maps an email address to the settings of a known mail provider.</summary>
    public static class ProviderAutoDetect
    {
        /// <summary>Null when the address has no domain or the domain is not a known provider.</summary>
        public static ProviderConfig DetectFromEmail(string email)
        {
            var at = email?.LastIndexOf('@') ?? -1;
            // A null address, one without '@', or one ending in '@' such as 'name@' has no domain
            // to test.
            if (at < 0 || at == email.Length - 1)
                return null;

            var providerId = DetectProviderIdFromDomain(email.Substring(at + 1).Trim().ToLowerInvariant());
            return providerId == null ? null : ProviderConfig.ForProvider(providerId);
        }

        private static string DetectProviderIdFromDomain(string domain)
        {
            if (domain == "gmail.com" || domain == "googlemail.com") return "Gmail";
            if (domain == "outlook.com" || domain == "hotmail.com" || domain == "live.com" || domain == "msn.com") return "Outlook";
            // This is a prefix test, unlike the others, so any domain that begins with this name
            // and a dot matches, whatever its suffix.
            if (domain.StartsWith("yahoo.", StringComparison.Ordinal)) return "Yahoo";
            if (domain == "aol.com") return "AOL";
            if (domain == "icloud.com" || domain == "me.com" || domain == "mac.com") return "iCloud";
            if (domain == "zoho.com" || domain == "zohomail.com") return "Zoho";
            if (domain == "gmx.com" || domain == "gmx.net" || domain == "gmx.de") return "GMX";
            if (domain == "yandex.com" || domain == "yandex.ru" || domain == "ya.ru") return "Yandex";
            if (domain == "mail.com") return "Mailcom";
            return null;
        }
    }
}

/*
 * Holds a fixed table of known providers' IMAP settings and offers two lookups on it: by IMAP
 * host, returning the provider id or 'Others', and by provider id, returning a copy of the entry
 * or null. Lookups scan the table in order, but hosts and ids in it are unique, so the order never
 * changes an answer.
 */
using System;

namespace ImapBackupTool.Common.Models
{
    /// <summary>
    /// The IMAP settings of a known provider. The ids, hosts, ports and hints are the same as the
    /// provider cards on the Home page.
    /// </summary>
    public class ProviderConfig
    {
        public string ProviderId { get; set; }
        public string DisplayName { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public string AppPasswordHint { get; set; }

        /// <summary>
        /// No entry sets Port or UseSsl, so every provider gets 993 with SSL from the property
        /// defaults; entries without a hint keep a null AppPasswordHint.
        /// </summary>
        private static readonly ProviderConfig[] Known =
        {
            new ProviderConfig { ProviderId = "Gmail", DisplayName = "Gmail", ImapHost = "imap.gmail.com",
                AppPasswordHint = "Gmail may require an App Password when 2-Step Verification is enabled." },
            new ProviderConfig { ProviderId = "Yahoo", DisplayName = "Yahoo Mail", ImapHost = "imap.mail.yahoo.com",
                AppPasswordHint = "Yahoo Mail usually requires an App Password from Account Security." },
            new ProviderConfig { ProviderId = "Outlook", DisplayName = "Outlook", ImapHost = "outlook.office365.com" },
            new ProviderConfig { ProviderId = "AOL", DisplayName = "AOL Mail", ImapHost = "imap.aol.com",
                AppPasswordHint = "AOL Mail requires an App Password from Account Security." },
            new ProviderConfig { ProviderId = "iCloud", DisplayName = "iCloud Mail", ImapHost = "imap.mail.me.com",
                AppPasswordHint = "iCloud requires an app-specific password from appleid.apple.com." },
            new ProviderConfig { ProviderId = "Zoho", DisplayName = "Zoho Mail", ImapHost = "imap.zoho.com",
                AppPasswordHint = "Enable IMAP access in Zoho Mail settings before connecting." },
            new ProviderConfig { ProviderId = "AmazonWorkMail", DisplayName = "Amazon WorkMail", ImapHost = "imap.mail.us-east-1.awsapps.com" },
            new ProviderConfig { ProviderId = "GMX", DisplayName = "GMX", ImapHost = "imap.gmx.com",
                AppPasswordHint = "Enable IMAP in GMX settings before connecting." },
            new ProviderConfig { ProviderId = "Yandex", DisplayName = "Yandex Mail", ImapHost = "imap.yandex.com" },
            new ProviderConfig { ProviderId = "Mailcom", DisplayName = "Mail.com", ImapHost = "imap.mail.com" },
        };

        /// <summary>
        /// The provider id the Home page's cards use for this host; "Others" for a host no card
        /// names.
        /// </summary>
        public static string DetectProviderIdFromHost(string host)
        {
            // Blanks around the host are trimmed, and a null host becomes empty, which matches no
            // entry and yields 'Others'.
            host = host?.Trim() ?? string.Empty;
            foreach (var provider in Known)
            {
                // The match is case-insensitive, so 'IMAP.ZOHO.COM' finds the Zoho entry, but only
                // the exact host counts: any other host, even a subdomain of a listed one, gets
                // 'Others'.
                if (string.Equals(provider.ImapHost, host, StringComparison.OrdinalIgnoreCase))
                    return provider.ProviderId;
            }
            return "Others";
        }

        /// <summary>
        /// Unlike the host lookup, this is an ordinal, case-sensitive match, so 'gmail' returns
        /// null while 'Gmail' returns a copy.
        /// </summary>
        internal static ProviderConfig ForProvider(string providerId)
        {
            foreach (var provider in Known)
            {
                // The members are strings, an int and a bool, so a shallow clone is enough for the
                // copy to be independent of the table.
                if (provider.ProviderId == providerId)
                {
                    // A copy, so a caller that edits it cannot change the table.
                    return (ProviderConfig)provider.MemberwiseClone();
                }
            }
            // Unknown ids, null included, end here.
            return null;
        }
    }
}

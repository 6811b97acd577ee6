namespace ImapBackupTool.Common.Helpers
{
    /// <summary>
    /// Process-wide IMAP connection settings, pushed in from the saved settings and honoured by
    /// every IMAP connection.
    /// </summary>
    public static class ImapClientSettings
    {
        public static bool AllowInvalidSslCertificates { get; set; }

        public static int TimeoutSeconds { get; set; } = 120;
    }
}

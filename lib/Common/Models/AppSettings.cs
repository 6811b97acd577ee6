using System;
using System.Collections.Generic;
using System.IO;

namespace ImapBackupTool.Common.Models
{
    public enum MultiBackupMode
    {
        Sequential,
        Parallel
    }

    /// <summary>
    /// The saved settings (settings.json) and the folders the program keeps its data in.
    /// </summary>
    public class AppSettings
    {
        /// <summary>The folder that every backup destination is nested in.</summary>
        public const string BackupContainerFolderName = "IMAP Backups";

        public string Theme { get; set; } = "Light";
        public bool UseCompression { get; set; }
        public bool UseEncryption { get; set; }
        public bool VerifyIntegrity { get; set; } = true;
        public bool SkipDuplicates { get; set; }
        public bool AllowInvalidSslCertificates { get; set; }
        public int ImapTimeoutSeconds { get; set; } = 120;
        public string EncryptionKeyStoragePath { get; set; } = DefaultEncryptionKeyStoragePath;
        public string LastBackupDestinationPath { get; set; } = string.Empty;
        public List<string> RecentEmailAddresses { get; set; } = new List<string>();
        public List<string> RecentDestinationEmailAddresses { get; set; } = new List<string>();
        public MultiBackupMode MultiAccountBackupMode { get; set; } = MultiBackupMode.Sequential;

        /// <summary>A new instance on every read, because callers change what they get.</summary>
        public static AppSettings Default => new AppSettings();

        // The folders are read on every call, so a changed environment (tests move the user's
        // folders) is followed.
        public static string ApplicationDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImapBackupTool V3");

        /// <summary>The replaced version's folder, whose Config, Database and Logs are copied once.</summary>
        public static string LegacyApplicationFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImapBackupTool");

        public static string ConfigFolder => Path.Combine(ApplicationDataFolder, "Config");
        public static string SettingsFilePath => Path.Combine(ConfigFolder, "settings.json");
        public static string DatabasePath => Path.Combine(ApplicationDataFolder, "Database", "imapbackup.db");
        public static string LogsFolder => Path.Combine(ApplicationDataFolder, "Logs");
        public static string DefaultEncryptionKeyStoragePath => Path.Combine(ConfigFolder, "Keys");

        public static string DefaultBackupFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), BackupContainerFolderName);

        /// <summary>
        /// Nests the path in the backup container folder once; a path that already ends in it,
        /// and a blank path, are returned as they are.
        /// </summary>
        public static string EnsureBackupContainerPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(Path.GetFileName(trimmed), BackupContainerFolderName, StringComparison.OrdinalIgnoreCase))
                return path;

            return Path.Combine(trimmed, BackupContainerFolderName);
        }
    }
}

/*
 * Checks how the settings survive a save and a load: the round trip and the push into the static
 * ImapClientSettings, falling back from a broken file to the backup copy and then to defaults, a
 * one-time copy from the legacy folder, and path and provider helpers. Each test gets its own data
 * folder through XDG_DATA_HOME, and Dispose puts the variable back.
 */
using System;
using System.IO;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Tests.Support;
using ImapBackupTool.UI.Services;
using Xunit;

namespace ImapBackupTool.Tests
{
    /// <summary>
    /// The settings as the program loads and saves them, through the first commit's
    /// AppSettingsService, each test in a fresh data folder.
    /// </summary>
    public class AppSettingsTests : IDisposable
    {
        /// <summary>
        /// Read before the constructor body changes the variable, so Dispose restores the value
        /// from before the test. A null here makes SetEnvironmentVariable remove the variable
        /// again.
        /// </summary>
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public AppSettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnvironment.NewTempFolder());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            // ImapClientSettings is static and outlives this class, so the null call runs after
            // every test, once XDG_DATA_HOME is back to its old value.
            AppSettingsService.ApplyImapSettings(null);
        }

        [Fact]
        public void SavedSettingsLoadBackAndReachTheImapClient()
        {
            var settings = AppSettings.Default;
            settings.UseCompression = true;
            settings.ImapTimeoutSeconds = 45;
            settings.AllowInvalidSslCertificates = true;
            settings.RecentEmailAddresses.Add("bob@example.test");
            AppSettingsService.Instance.Save(settings);
            AppSettingsService.ApplyImapSettings(null);

            var loaded = AppSettingsService.Instance.Load();

            Assert.True(loaded.UseCompression);
            Assert.Equal(new[] { "bob@example.test" }, loaded.RecentEmailAddresses);
            // These two are read from the static ImapClientSettings, not from loaded, so the test
            // covers the values' path from the saved file into the IMAP client.
            Assert.Equal(45, ImapClientSettings.TimeoutSeconds);
            Assert.True(ImapClientSettings.AllowInvalidSslCertificates);
        }

        [Fact]
        public void UnreadableSettingsFallBackToTheBackupThenToDefaults()
        {
            var first = AppSettings.Default;
            first.Theme = "Dark";
            AppSettingsService.Instance.Save(first);
            var second = AppSettings.Default;
            second.Theme = "Light";
            AppSettingsService.Instance.Save(second);
            // After two saves, loading the corrupt file gives the first save's Dark. The broken
            // file is kept aside as exactly one settings.json.corrupt-* file rather than
            // overwritten.
            File.WriteAllText(AppSettings.SettingsFilePath, "{ not json");

            Assert.Equal("Dark", AppSettingsService.Instance.Load().Theme);
            Assert.Single(Directory.GetFiles(AppSettings.ConfigFolder, "settings.json.corrupt-*"));

            // The backup copy now holds JSON null, which yields no settings object, so neither
            // file can be used.
            File.WriteAllText(AppSettings.SettingsFilePath + ".bak", "null");
            File.WriteAllText(AppSettings.SettingsFilePath, "{ not json");
            var defaults = AppSettingsService.Instance.Load();
            // The timeout of 120 and the default key folder show these are defaults. Light is also
            // the second save's theme, so the theme check alone cannot tell the two apart.
            Assert.Equal("Light", defaults.Theme);
            Assert.Equal(120, defaults.ImapTimeoutSeconds);
            Assert.Equal(AppSettings.DefaultEncryptionKeyStoragePath, defaults.EncryptionKeyStoragePath);
        }

        [Fact]
        public void LegacyFoldersAreCopiedOnce()
        {
            var legacy = AppSettings.LegacyApplicationFolder;
            Directory.CreateDirectory(Path.Combine(legacy, "Config"));
            Directory.CreateDirectory(Path.Combine(legacy, "Database"));
            Directory.CreateDirectory(Path.Combine(legacy, "Logs", "old"));
            // Backslashes are doubled so a Windows key path stays a valid JSON string.
            File.WriteAllText(Path.Combine(legacy, "Config", "settings.json"), "{ \"Theme\": \"Dark\", \"EncryptionKeyStoragePath\": \""
                + Path.Combine(legacy, "Config", "Keys").Replace("\\", "\\\\") + "\" }");
            File.WriteAllText(Path.Combine(legacy, "Database", "imapbackup.db"), "db");
            File.WriteAllText(Path.Combine(legacy, "Logs", "old", "app.log"), "log");

            var loaded = AppSettingsService.Instance.Load();

            Assert.Equal("Dark", loaded.Theme);
            // The key folder inside the legacy Config is rewritten to the same subfolder of the
            // new ConfigFolder.
            Assert.Equal(Path.Combine(AppSettings.ConfigFolder, "Keys"), loaded.EncryptionKeyStoragePath);
            Assert.True(File.Exists(AppSettings.DatabasePath));
            Assert.True(File.Exists(Path.Combine(AppSettings.LogsFolder, "old", "app.log")));

            // The legacy folder is still there, yet a second Load does not copy the database back,
            // so the copy happens only once.
            File.Delete(AppSettings.DatabasePath);
            AppSettingsService.Instance.Load();
            Assert.False(File.Exists(AppSettings.DatabasePath));
        }

        [Fact]
        public void ALockedLegacyFileLeavesTheSettingsLoadableAndIsCopiedOnTheNextLoad()
        {
            var legacySettings = Path.Combine(AppSettings.LegacyApplicationFolder, "Config", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(legacySettings));
            File.WriteAllText(legacySettings, "{ \"UseCompression\": true }");

            // FileShare.None keeps the legacy file unreadable during this Load. Load still returns
            // defaults, UseCompression false, and does not count the copy as done.
            using (new FileStream(legacySettings, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(AppSettingsService.Instance.Load().UseCompression);

            Assert.True(AppSettingsService.Instance.Load().UseCompression);
        }

        [Fact]
        public void DarkWithoutAKeyPathSettingLoadsAsLight()
        {
            Directory.CreateDirectory(AppSettings.ConfigFolder);
            File.WriteAllText(AppSettings.SettingsFilePath, "{ \"Theme\": \"Dark\" }");

            Assert.Equal("Light", AppSettingsService.Instance.Load().Theme);
        }

        [Fact]
        public void BackupContainerIsAddedOnceAndProvidersAreKnownByDomain()
        {
            var once = AppSettings.EnsureBackupContainerPath(Path.Combine("backups", "mail"));

            // Applying the helper to its own result changes nothing, while a plain path is changed
            // and an empty one stays empty.
            Assert.Equal(once, AppSettings.EnsureBackupContainerPath(once));
            Assert.NotEqual(Path.Combine("backups", "mail"), once);
            Assert.Equal("", AppSettings.EnsureBackupContainerPath(""));

            // The mixed-case domain still matches, so the domain lookup ignores letter case.
            var gmail = ProviderAutoDetect.DetectFromEmail("someone@Gmail.com");
            Assert.Equal("imap.gmail.com", gmail.ImapHost);
            Assert.Equal(993, gmail.Port);
            Assert.Equal("Gmail", ProviderConfig.DetectProviderIdFromHost(gmail.ImapHost));
            Assert.Null(ProviderAutoDetect.DetectFromEmail("someone@unknown.test"));
        }
    }
}

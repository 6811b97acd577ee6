/*
 * Loads, recovers and saves the application settings document through a lazily created singleton
 * that caches the loaded AppSettings. Load first copies legacy data once, then reads
 * settings.json, falling back to the settings.json.bak left by the previous save and then to
 * defaults. Each of these three paths runs FinaliseLoadedSettings, which fills missing values and
 * pushes the IMAP options into the static ImapClientSettings. Save writes through a temporary file
 * swapped in with File.Replace, so the previous document becomes the backup that Load can recover
 * from. Current loads on first access, while Save replaces the cache.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.UI.Services
{
    /// <summary>Loads and persists application settings securely and predictably.</summary>
    public class AppSettingsService
    {
        private static readonly object _lock = new object();
        private static AppSettingsService _instance;

        public static AppSettingsService Instance
        {
            get
            {
                // The outer check skips locking once the instance exists; the inner check stops
                // two threads that both passed the outer check from each constructing one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new AppSettingsService();
                    }
                }
                return _instance;
            }
        }

        private AppSettingsService() { }

        /// <summary>
        /// Cached settings, null until Load or Save assigns them.
        /// </summary>
        private AppSettings _current;

        public AppSettings Current
        {
            get
            {
                // Load assigns _current on each of its return paths, so the value returned here is
                // not null.
                if (_current == null)
                {
                    Load();
                }
                return _current;
            }
        }

        public AppSettings Load()
        {
            // Legacy data is copied before reading so a first run after the upgrade finds the
            // migrated settings.json instead of falling through to defaults. A copy that fails,
            // e.g. on a locked file, leaves the marker unwritten and is retried on the next load.
            try
            {
                MigrateLegacyApplicationData();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLogger.Warning("Legacy application data could not be copied; it is tried again on the next load.", ex);
            }

            var settingsPath = AppSettings.SettingsFilePath;
            var backupPath = settingsPath + ".bak";
            // _current is passed as the out target, so after a failed read it is null until one of
            // the fallbacks below replaces it.
            if (TryReadSettings(settingsPath, out _current, out var json, out var primaryError))
            {
                FinaliseLoadedSettings(_current, json);
                return _current;
            }

            // If the settings document is unreadable, the last successfully committed copy, if
            // valid, lets the user recover without silently losing every setting. A corrupt
            // document is never silently overwritten; the next explicit save creates a fresh
            // valid settings.json atomically.
            if (TryReadSettings(backupPath, out var backup, out var backupJson, out var backupError))
            {
                // The unreadable primary is renamed aside, so the next Save finds no
                // settings.json, moves its temporary file into place and leaves the existing .bak
                // unchanged.
                PreserveCorruptSettings(settingsPath);
                _current = backup;
                FinaliseLoadedSettings(_current, backupJson);
                AppLogger.Warning("Recovered application settings from the last known-good backup.", primaryError);
                return _current;
            }

            // Defaults are used when neither file exists or both fail to parse; the empty json
            // means the Dark-to-Light rule in FinaliseLoadedSettings applies to the default theme
            // as well.
            _current = AppSettings.Default;
            FinaliseLoadedSettings(_current, string.Empty);
            // A missing file yields no error, so a first run with neither file logs nothing; when
            // both failed, the primary file's error is the one logged.
            if (primaryError != null || backupError != null)
            {
                AppLogger.Warning("Application settings could not be recovered; safe defaults are in use.",
                    primaryError ?? backupError);
            }

            return _current;
        }

        /// <summary>
        /// Returns false with a null error when the file is absent, and captures any read or parse
        /// exception in error. A document holding only the JSON literal null deserialises to null
        /// and is turned into an exception so callers treat it as corrupt.
        /// </summary>
        private static bool TryReadSettings(
            string path,
            out AppSettings settings,
            out string json,
            out Exception error)
        {
            settings = null;
            json = string.Empty;
            error = null;

            if (!File.Exists(path))
                return false;

            try
            {
                json = File.ReadAllText(path, Encoding.UTF8);
                settings = JsonConvert.DeserializeObject<AppSettings>(json);
                if (settings == null)
                    throw new JsonSerializationException("Settings document contains no object.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private static void FinaliseLoadedSettings(AppSettings settings, string json)
        {
            // Defaults run before the IMAP settings are pushed, so ImapClientSettings receives the
            // already corrected timeout.
            ApplyDefaults(settings);
            ApplyImapSettings(settings);

            // A settings document without an encryption-key path setting that asks for Dark is
            // switched to Light. Once a document with that setting exists, explicit Dark is respected.
            if (!json.Contains("EncryptionKeyStoragePath") &&
                string.Equals(settings.Theme, "Dark", StringComparison.OrdinalIgnoreCase))
            {
                // json.Contains is a plain substring test on the raw text, so the name appearing
                // anywhere in the document, even inside a value, counts as present.
                settings.Theme = "Light";
            }
        }

        private static void PreserveCorruptSettings(string path)
        {
            if (!File.Exists(path))
                return;

            try
            {
                // The UTC timestamp in yyyyMMddHHmmssfff format gives distinct names to renames
                // made more than a millisecond apart.
                var corruptPath = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                File.Move(path, corruptPath);
            }
            catch (Exception ex)
            {
                // A failed rename is only logged; the caller still uses the recovered backup.
                AppLogger.Warning("Could not preserve the corrupt settings document.", ex);
            }
        }

        private static void ApplyDefaults(AppSettings settings)
        {
            if (settings == null)
                return;

            if (string.IsNullOrWhiteSpace(settings.Theme))
                settings.Theme = "Light";

            if (string.IsNullOrWhiteSpace(settings.EncryptionKeyStoragePath))
            {
                settings.EncryptionKeyStoragePath = AppSettings.DefaultEncryptionKeyStoragePath;
            }
            else
            {
                // Only paths under the legacy Config folder are rewritten; MigrateLegacyKeyPath
                // returns anything else unchanged.
                settings.EncryptionKeyStoragePath = MigrateLegacyKeyPath(settings.EncryptionKeyStoragePath);
            }

            if (settings.LastBackupDestinationPath == null)
                settings.LastBackupDestinationPath = string.Empty;

            // At most the first three recent addresses are kept in their stored order, so a list
            // of five is cut to its first three.
            if (settings.RecentDestinationEmailAddresses == null)
            {
                settings.RecentDestinationEmailAddresses = new List<string>();
            }
            else if (settings.RecentDestinationEmailAddresses.Count > 3)
            {
                settings.RecentDestinationEmailAddresses = settings.RecentDestinationEmailAddresses.Take(3).ToList();
            }

            // A zero or negative timeout becomes 120 seconds.
            if (settings.ImapTimeoutSeconds <= 0)
                settings.ImapTimeoutSeconds = 120;
        }

        /// <summary>
        /// Writes process-wide static IMAP options; a null argument applies the values from
        /// AppSettings.Default.
        /// </summary>
        public static void ApplyImapSettings(AppSettings settings)
        {
            if (settings == null)
                settings = AppSettings.Default;

            ImapClientSettings.AllowInvalidSslCertificates = settings.AllowInvalidSslCertificates;
            // The timeout fallback is repeated here because settings passed in from Save have not
            // gone through ApplyDefaults.
            ImapClientSettings.TimeoutSeconds = settings.ImapTimeoutSeconds > 0
                ? settings.ImapTimeoutSeconds
                : 120;
        }

        /// <summary>
        /// The cache and the IMAP statics change only after the write succeeds. Any failure is
        /// rethrown as InvalidOperationException naming the file, with the original as inner
        /// exception, and _current keeps its previous value.
        /// </summary>
        public void Save(AppSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            try
            {
                Directory.CreateDirectory(AppSettings.ConfigFolder);
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                WriteAtomically(AppSettings.SettingsFilePath, json);
                _current = settings;
                ApplyImapSettings(_current);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to save settings to '{AppSettings.SettingsFilePath}': {ex.Message}", ex);
            }
        }

        public void SaveCurrent()
        {
            // This reads the field, not Current, so without a prior load no Load runs and
            // AppSettings.Default is what gets saved.
            Save(_current ?? AppSettings.Default);
        }

        private static void WriteAtomically(string path, string contents)
        {
            // The temporary file lives in the same directory as settings.json so File.Replace can
            // atomically swap the complete file. The previous committed document remains available
            // as settings.json.bak for recovery.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace moves the old settings.json to this path, overwriting any earlier
            // backup.
            var backupPath = path + ".bak";

            try
            {
                // The payload is encoded without a byte-order mark.
                var payload = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(contents);
                // CreateNew fails instead of overwriting if the GUID-named file somehow exists.
                // WriteThrough and Flush(flushToDisk: true) push the bytes to disk before the file
                // is swapped in.
                using (var stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    options: FileOptions.WriteThrough))
                {
                    stream.Write(payload, 0, payload.Length);
                    stream.Flush(flushToDisk: true);
                }

                if (File.Exists(path))
                {
                    File.Replace(temporaryPath, path, backupPath, ignoreMetadataErrors: true);
                }
                else
                {
                    // On a first save there is nothing to replace, so no .bak is created.
                    File.Move(temporaryPath, path);
                }
            }
            finally
            {
                try
                {
                    // After a successful Replace or Move the temporary file is gone; this only
                    // removes it when an earlier step threw.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch
                {
                    // A stale temporary file with a unique name is harmless.
                }
            }
        }

        private static string MigrateLegacyKeyPath(string configuredPath)
        {
            // A user may have explicitly selected another key file. Only default locations that
            // live under the replaced application folder are redirected into the V3 configuration
            // tree; explicit custom paths are respected exactly.
            try
            {
                var legacyConfigRoot = Path.Combine(
                    AppSettings.LegacyApplicationFolder, "Config");
                var fullConfiguredPath = Path.GetFullPath(configuredPath);
                var fullLegacyRoot = Path.GetFullPath(legacyConfigRoot)
                    .TrimEnd(Path.DirectorySeparatorChar);
                // Matching on the root plus a trailing separator, ignoring case, keeps a sibling
                // such as "ConfigOld" from matching; "<legacy>\Config\keys\k.bin" becomes
                // ConfigFolder + "\keys\k.bin". A path that GetFullPath rejects is returned
                // unchanged by the catch below.
                var legacyPrefix = fullLegacyRoot + Path.DirectorySeparatorChar;
                if (!fullConfiguredPath.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
                    return configuredPath;

                var relativePath = fullConfiguredPath.Substring(legacyPrefix.Length);
                return Path.Combine(AppSettings.ConfigFolder, relativePath);
            }
            catch
            {
                return configuredPath;
            }
        }

        private static void MigrateLegacyApplicationData()
        {
            // Until the marker exists the copy runs on every Load; because existing destination
            // files are skipped, a rerun completes a partial copy without overwriting anything.
            var marker = Path.Combine(AppSettings.ApplicationDataFolder, ".migration-v3-complete");
            if (File.Exists(marker))
                return;

            Directory.CreateDirectory(AppSettings.ApplicationDataFolder);
            CopyDirectoryIfPresent(
                Path.Combine(AppSettings.LegacyApplicationFolder, "Config"), AppSettings.ConfigFolder);
            CopyDirectoryIfPresent(
                Path.Combine(AppSettings.LegacyApplicationFolder, "Database"), Path.GetDirectoryName(AppSettings.DatabasePath));
            CopyDirectoryIfPresent(
                Path.Combine(AppSettings.LegacyApplicationFolder, "Logs"), AppSettings.LogsFolder);
            // The marker is an empty file; only its existence is checked.
            using (var stream = new FileStream(marker, FileMode.Create, FileAccess.Write, FileShare.None))
                stream.Flush(flushToDisk: true);
        }

        /// <summary>
        /// Copies recursively and never overwrites a destination file, so files already in the new
        /// location take precedence over legacy ones.
        /// </summary>
        private static void CopyDirectoryIfPresent(string source, string destination)
        {
            if (!Directory.Exists(source))
                return;

            Directory.CreateDirectory(destination);
            foreach (var sourceFile in Directory.GetFiles(source))
            {
                var destinationFile = Path.Combine(destination, Path.GetFileName(sourceFile));
                if (!File.Exists(destinationFile))
                    File.Copy(sourceFile, destinationFile, overwrite: false);
            }
            foreach (var sourceSubdirectory in Directory.GetDirectories(source))
            {
                CopyDirectoryIfPresent(sourceSubdirectory,
                    Path.Combine(destination, Path.GetFileName(sourceSubdirectory)));
            }
        }
    }
}

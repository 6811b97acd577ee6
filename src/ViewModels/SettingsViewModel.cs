/*
 * Mirrors application settings as bindable properties for a settings screen. LoadFrom copies an
 * AppSettings into the properties and clears IsDirty. ToAppSettings builds a new AppSettings back
 * from them, and ResetToDefaults loads the defaults and marks the view model dirty. The backup
 * mode is exposed both as an enum and as two radio-style booleans, and shared notifications keep
 * the three in step.
 */
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.UI.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private string _theme = "Light";
        private bool _useCompression = false;
        private bool _useEncryption = false;
        private bool _verifyIntegrity = true;
        private bool _skipDuplicates;
        private string _encryptionKeyStoragePath = AppSettings.DefaultEncryptionKeyStoragePath;
        private MultiBackupMode _multiAccountBackupMode;
        /// <summary>
        /// No property setter here changes this flag; LoadFrom clears it and ResetToDefaults sets
        /// it.
        /// </summary>
        private bool _isDirty;
        private string _saveStatusMessage = string.Empty;

        public string Theme
        {
            get => _theme;
            set => SetProperty(ref _theme, value);
        }

        public bool UseCompression
        {
            get => _useCompression;
            set => SetProperty(ref _useCompression, value);
        }

        public bool UseEncryption
        {
            get => _useEncryption;
            set
            {
                if (SetProperty(ref _useEncryption, value))
                {
                    OnPropertyChanged(nameof(ShowEncryptionPanel));
                }
            }
        }

        public bool ShowEncryptionPanel => _useEncryption;

        public bool VerifyIntegrity
        {
            get => _verifyIntegrity;
            set => SetProperty(ref _verifyIntegrity, value);
        }

        public bool SkipDuplicates
        {
            get => _skipDuplicates;
            set => SetProperty(ref _skipDuplicates, value);
        }

        public string EncryptionKeyStoragePath
        {
            get => _encryptionKeyStoragePath;
            set => SetProperty(ref _encryptionKeyStoragePath, value);
        }

        public MultiBackupMode MultiAccountBackupMode
        {
            get => _multiAccountBackupMode;
            set
            {
                // Both boolean views derive from this one field, so each change must notify both
                // of them.
                if (SetProperty(ref _multiAccountBackupMode, value))
                {
                    OnPropertyChanged(nameof(IsSequentialMode));
                    OnPropertyChanged(nameof(IsParallelMode));
                }
            }
        }

        public bool IsSequentialMode
        {
            get => _multiAccountBackupMode == MultiBackupMode.Sequential;
            // Setting false is ignored; as with radio buttons, selecting the other mode through
            // its own property is what clears this one.
            set { if (value) MultiAccountBackupMode = MultiBackupMode.Sequential; }
        }

        public bool IsParallelMode
        {
            get => _multiAccountBackupMode == MultiBackupMode.Parallel;
            set { if (value) MultiAccountBackupMode = MultiBackupMode.Parallel; }
        }

        public bool IsDirty
        {
            get => _isDirty;
            set => SetProperty(ref _isDirty, value);
        }

        public string SaveStatusMessage
        {
            get => _saveStatusMessage;
            set => SetProperty(ref _saveStatusMessage, value);
        }

        public void LoadFrom(AppSettings settings)
        {
            // A null argument leaves every property as it was, including IsDirty.
            if (settings == null) return;

            Theme              = settings.Theme;
            UseCompression     = settings.UseCompression;
            UseEncryption      = settings.UseEncryption;
            VerifyIntegrity    = settings.VerifyIntegrity;
            SkipDuplicates     = settings.SkipDuplicates;
            // A blank or whitespace-only stored path falls back to the default, and a non-blank
            // path is kept untrimmed here; it is trimmed only in ToAppSettings.
            EncryptionKeyStoragePath = string.IsNullOrWhiteSpace(settings.EncryptionKeyStoragePath)
                ? AppSettings.DefaultEncryptionKeyStoragePath
                : settings.EncryptionKeyStoragePath;
            MultiAccountBackupMode = settings.MultiAccountBackupMode;
            IsDirty            = false;
        }

        /// <summary>
        /// Only the properties mirrored here are set; any other AppSettings members keep the values
        /// they get at construction.
        /// </summary>
        public AppSettings ToAppSettings()
        {
            return new AppSettings
            {
                Theme                    = Theme,
                UseCompression           = UseCompression,
                UseEncryption            = UseEncryption,
                VerifyIntegrity          = VerifyIntegrity,
                SkipDuplicates           = SkipDuplicates,
                EncryptionKeyStoragePath = string.IsNullOrWhiteSpace(EncryptionKeyStoragePath)
                    ? AppSettings.DefaultEncryptionKeyStoragePath
                    : EncryptionKeyStoragePath.Trim(),
                MultiAccountBackupMode   = MultiAccountBackupMode
            };
        }

        public void ResetToDefaults()
        {
            // LoadFrom clears IsDirty, so it is set back to true afterwards so that the reset
            // counts as an unsaved change.
            LoadFrom(AppSettings.Default);
            IsDirty = true;
        }
    }
}

using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share process-wide state (the user's folders, the IMAP settings, the licence), so
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImapBackupTool.Tests.Support
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Points the user's data and documents folders at a temp folder before any test runs, so
        /// no test reads or writes the real user's settings, database, keys or licence.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            var root = Path.Combine(Path.GetTempPath(), "imapbackup-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("HOME", root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(root, "Documents"));
        }

        public static string NewTempFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "imapbackup-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

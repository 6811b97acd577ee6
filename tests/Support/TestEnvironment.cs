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
            // .NET answers an empty path for a folder that does not exist, so both are made.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(root, "Documents")).FullName);
        }

        public static string NewTempFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "imapbackup-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

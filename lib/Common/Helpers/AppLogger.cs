using System;
using System.IO;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Common.Helpers
{
    /// <summary>
    /// Appends one line per event to a daily log file. Logging is called from error handlers, so
    /// it must never throw itself.
    /// </summary>
    public static class AppLogger
    {
        private static readonly object _lock = new object();

        public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

        public static void Warning(string message, Exception exception) => Write("WARN", message, exception);

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
                if (exception != null)
                    line += $" {exception.GetType().Name}: {exception.Message}";

                lock (_lock)
                {
                    Directory.CreateDirectory(AppSettings.LogsFolder);
                    var path = Path.Combine(AppSettings.LogsFolder, $"app-{DateTime.UtcNow:yyyyMMdd}.log");
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch
            {
                // A log that cannot be written must not turn into a second error.
            }
        }
    }
}

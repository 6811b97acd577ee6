/*
 * Starts the WPF application: a one-argument telemetry command is handled first and exits at once;
 * otherwise DPI awareness, global exception handlers, saved settings, theme and licence state are
 * set up in that order before the main window is shown. The licence check is awaited inside
 * OnStartup, so the main window appears only after it finishes and commercial mode has been
 * configured from its result. The three exception handlers log each failure and show a message
 * box. On exit, database connection pools are cleared.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Storage;
using ImapBackupTool.UI.Services;
using ImapBackupTool.UI.Views;

namespace ImapBackupTool.UI
{
    public partial class App : Application
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        protected override async void OnStartup(StartupEventArgs e)
        {
            // When the telemetry command is handled, Shutdown has already been requested, so
            // returning here skips all window creation.
            if (HandleTelemetryCommand(e.Args))
                return;

            TrySetDpiAwareness();

            RenderOptions.ProcessRenderMode = RenderMode.Default;

            // The handlers are attached before settings, theme and licence loading, so failures in
            // those steps are logged and shown too.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            base.OnStartup(e);

            // Load settings and theme before showing any window
            var settings = AppSettingsService.Instance.Load();
            // The IMAP settings must be applied before the window is built so that it starts with
            // the saved values.
            AppSettingsService.ApplyImapSettings(settings);
            ThemeManager.Apply(settings.Theme);

            await LicenseService.Shared.ValidateStoredLicenseAsync();

            CommercialModePolicy.Configure(LicenseService.Shared.IsActivated);

            var main = new MainWindow();
            main.Show();
        }

        /// <summary>
        /// Only an exact single argument counts, compared without regard to case; for example
        /// "--TELEMETRY-INSTALL" matches, but the same flag followed by a second argument does not.
        /// Failures while opening the page are ignored, and the app shuts down either way.
        /// </summary>
        private bool HandleTelemetryCommand(string[] args)
        {
            if (args == null || args.Length != 1)
                return false;

            bool install = string.Equals(args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase);
            bool uninstall = string.Equals(args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase);
            if (!install && !uninstall)
                return false;

            try
            {
                if (install)
                    SelnoToTelemetry.OpenInstallPage();
                else
                    SelnoToTelemetry.OpenUninstallPage();
            }
            catch
            {
                /* no-op */
            }

            Shutdown();
            return true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DatabaseService.ClearConnectionPoolsOnExit();
            base.OnExit(e);
        }

        private static void TrySetDpiAwareness()
        {
            // If this call throws, the older process-wide call below is tried instead. If both
            // fail, the error is ignored and startup continues.
            try
            {
                // Per-monitor DPI awareness
                SetProcessDpiAwareness(2);
            }
            catch
            {
                try
                {
                    SetProcessDPIAware();
                }
                catch
                {
                    /* no-op */ }
            }
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Error("Unhandled UI exception.", e.Exception);
            // Marking the exception handled keeps the application running after the error dialog
            // is closed.
            e.Handled = true;
            ShowError(e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exception objects that are not Exception instances are neither logged nor shown.
            if (e.ExceptionObject is Exception ex)
            {
                AppLogger.Error("Unhandled AppDomain exception.", ex);
                ShowError(ex);
            }
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed stops it from being raised again. The first inner
            // exception is preferred, so a single failed task shows its own message instead of the
            // wrapper's.
            e.SetObserved();
            Exception? ex = e.Exception?.InnerException ?? e.Exception;
            AppLogger.Error("Unobserved task exception.", ex);
            ShowError(ex);
        }

        private static void ShowError(Exception? ex)
        {
            MessageBox.Show(
                $"An unexpected error occurred:\n\n{ex?.Message}",
                "Imap Migration Tool - Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}

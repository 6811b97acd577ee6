/*
 * Shows the backup and merge history as a list with summary totals. LoadReportsAsync fetches
 * recent jobs, passing a limit of 50 to the database, and maps each to a ReportItem of display
 * strings. ApplyToUI then computes the counts from those strings and switches between the list and
 * an empty-state panel. Loading runs when the view loads and when the refresh button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ImapBackupTool.Storage;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.UI.Views
{
    /// <summary>
    /// Display-only row: every field is already formatted text, and ApplyToUI parses EmailCount
    /// back to a number for its total.
    /// </summary>
    public class ReportItem
    {
        public string SessionType { get; set; } = "";
        public string Account { get; set; } = "";
        public string Date { get; set; } = "";
        public string Format { get; set; } = "";
        public string EmailCount { get; set; } = "";
        public string Duration { get; set; } = "";
        public string Status { get; set; } = "";
    }

    public partial class ReportsView : UserControl
    {
        private readonly DatabaseService _db;

        public ReportsView()
        {
            InitializeComponent();
            _db = new DatabaseService();
            // The load runs on every Loaded event, for example each time the view is shown again.
            Loaded += async (s, e) =>
            {
                await LoadReportsAsync();
            };
        }

        private async void BtnRefreshReports_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while a load is in flight so clicks cannot start
            // overlapping loads, and finally turns it back on even if the load throws.
            BtnRefreshReports.IsEnabled = false;
            try
            {
                await LoadReportsAsync();
            }
            finally
            {
                BtnRefreshReports.IsEnabled = true;
            }
        }

        private async Task LoadReportsAsync()
        {
            List<ReportItem> items;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which ApplyToUI needs because it
                // sets control properties.
                var jobs = await _db.GetRecentJobsAsync(50).ConfigureAwait(true);
                // Only a session type equal to Merge, ignoring case, counts as a merge; any other
                // value, including null, is shown as Backup. Merge rows show source and
                // destination addresses and IMAP as the format.
                items = jobs.Select(j => new ReportItem
                {
                    SessionType = string.Equals(j.SessionType, "Merge", StringComparison.OrdinalIgnoreCase) ? "Merge" : "Backup",
                    Account = string.Equals(j.SessionType, "Merge", StringComparison.OrdinalIgnoreCase)
                        ? $"{j.AccountEmail ?? "—"}  →  {j.DestinationEmail ?? "—"}"
                        : $"{j.AccountEmail ?? j.AccountId ?? "—"}",
                    Date = j.StartedAt.ToLocalTime().ToString("dd MMM yyyy  HH:mm"),
                    Format = string.Equals(j.SessionType, "Merge", StringComparison.OrdinalIgnoreCase) ? "IMAP" : j.SaveFormat.ToString(),
                    EmailCount = j.EmailsProcessed.ToString("N0"),
                    Duration = FormatDuration(j.StartedAt, j.CompletedAt),
                    Status = FormatStatus(j.Status)
                }).ToList();
            }
            catch (Exception ex)
            {
                // On failure the view still updates, with zero totals and the empty-state panel.
                items = new List<ReportItem>();
                MessageBox.Show($"Could not load backup history:\n{ex.Message}",
                    "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            ApplyToUI(items);
        }

        private void ApplyToUI(List<ReportItem> items)
        {
            var successCount = items.Count(r => r.Status == "Completed");
            // Cancelled jobs count as failed; Running, Interrupted and Pending jobs count in
            // neither total.
            var failedCount  = items.Count(r => r.Status == "Failed" || r.Status == "Cancelled");
            int totalEmails  = 0;
            foreach (var it in items)
                if (int.TryParse(it.EmailCount, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out int n)) totalEmails += n;

            TbTotalBackups.Text = items.Count.ToString();
            TbSuccessful.Text   = successCount.ToString();
            TbFailed.Text       = failedCount.ToString();
            TbEmailsTotal.Text  = totalEmails.ToString("N0");

            if (items.Count == 0)
            {
                ReportsEmptyState.Visibility = Visibility.Visible;
                ReportsList.Visibility       = Visibility.Collapsed;
            }
            else
            {
                ReportsEmptyState.Visibility = Visibility.Collapsed;
                ReportsList.Visibility       = Visibility.Visible;
                ReportsList.ItemsSource      = items;
            }
        }

        /// <summary>
        /// Any status not listed, such as a value outside the enum, shows as Pending.
        /// </summary>
        private static string FormatStatus(BackupStatus status) => status switch
        {
            BackupStatus.Completed  => "Completed",
            BackupStatus.Failed     => "Failed",
            BackupStatus.Cancelled  => "Cancelled",
            BackupStatus.Running    => "Running",
            BackupStatus.Interrupted => "Interrupted",
            _                       => "Pending"
        };

        private static string FormatDuration(DateTime started, DateTime? completed)
        {
            // Jobs without a completion time show a dash. Whole units are truncated, so 45 s gives
            // 45s, 125 s gives 2m 5s, and 3725 s gives 1h 2m with the seconds dropped.
            if (completed == null) return "—";
            var span = completed.Value - started;
            if (span.TotalSeconds < 60)  return $"{(int)span.TotalSeconds}s";
            if (span.TotalMinutes < 60)  return $"{(int)span.TotalMinutes}m {span.Seconds}s";
            return $"{(int)span.TotalHours}h {span.Minutes}m";
        }
    }
}

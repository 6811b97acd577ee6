/*
 * Display items for the progress grid: one per IMAP folder and one per account. The account item
 * derives its colour, percentage text and bar width from status, colour hex and percent fields.
 */
using System.Windows;
using System.Windows.Media;

namespace ImapBackupTool.UI.Views
{
    /// <summary>
    /// Represents a single IMAP folder's progress inside an account.
    /// </summary>
    public class FolderProgressItem
    {
        public string FolderName { get; set; }
        public string ProgressText { get; set; }
        /// <summary>
        /// Unlike the account item, this width is set directly by the caller rather than derived
        /// from a percentage.
        /// </summary>
        public double BarWidth { get; set; }
    }

    /// <summary>
    /// Represents a single IMAP account in the progress grid.
    /// </summary>
    public class AccountProgressItem
    {
        /// <summary>
        /// Bar width at 100%; for example, 50% gives 110 * 50 / 100 = 55.
        /// </summary>
        private const double MaxBarWidth = 110;

        public string Email { get; set; }
        public string Status { get; set; } = "Pending";
        public string StatusColorHex { get; set; } = "#FF9E9E9E";
        public string StatusMessage { get; set; } = "Waiting...";

        public int PercentComplete { get; set; } = 0;

        public Color StatusColorMedia
        {
            get
            {
                try
                {
                    // A hex string that cannot be parsed falls back to gray instead of throwing
                    // into the binding.
                    return (Color)ColorConverter.ConvertFromString(StatusColorHex);
                }
                catch
                {
                    return Colors.Gray;
                }
            }
        }

        public Color ChipColorMedia
        {
            get
            {
                var c = StatusColorMedia;
                // Uses the same colour at alpha 200 of 255, so the chip is slightly see-through.
                return Color.FromArgb(200, c.R, c.G, c.B);
            }
        }

        /// <summary>
        /// Shows a dash while Pending, so an unstarted account does not read as 0%.
        /// </summary>
        public string PercentText => Status == "Pending" ? "—" : $"{PercentComplete}%";

        public double BarWidth => MaxBarWidth * PercentComplete / 100.0;
    }
}

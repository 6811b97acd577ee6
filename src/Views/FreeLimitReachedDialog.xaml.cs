/*
 * Presents an overlay window that is stretched over its owner on load and offers a purchase action
 * or dismissal. It closes through the close button, Escape, a click on the bare overlay, or the
 * purchase button. When it closes, the owner is restored if minimized and is given activation and
 * focus again.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using ImapBackupTool.Core.Licensing;

namespace ImapBackupTool.UI.Views
{
    public partial class FreeLimitReachedDialog : Window
    {
        public FreeLimitReachedDialog()
        {
            InitializeComponent();
        }

        /// <summary>Sizes the overlay to cover the owner window (or the work area when the owner is maximized).</summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FitToOwner();
        }

        private void FitToOwner()
        {
            // With no owner there are no bounds to copy, so position and size are left unchanged.
            if (Owner == null)
                return;

            // A minimized owner is restored first so its bounds describe a visible window.
            if (Owner.WindowState == WindowState.Minimized)
                Owner.WindowState = WindowState.Normal;

            // When the owner is maximized, the overlay uses the screen work area. Otherwise it
            // uses the owner's bounds, with Width/Height used whenever ActualWidth/ActualHeight
            // are still 0.
            var ownerBounds = Owner.WindowState == WindowState.Maximized
                ? new Rect(
                    SystemParameters.WorkArea.Left,
                    SystemParameters.WorkArea.Top,
                    SystemParameters.WorkArea.Width,
                    SystemParameters.WorkArea.Height)
                : new Rect(
                    Owner.Left,
                    Owner.Top,
                    Owner.ActualWidth > 0 ? Owner.ActualWidth : Owner.Width,
                    Owner.ActualHeight > 0 ? Owner.ActualHeight : Owner.Height);

            Left = ownerBounds.Left;
            Top = ownerBounds.Top;
            // This enforces a minimum size of 460 x 320, so a 300-wide owner still gets a 460-wide
            // overlay extending past its right edge.
            Width = Math.Max(ownerBounds.Width, 460);
            Height = Math.Max(ownerBounds.Height, 320);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            RestoreOwnerFocus();
        }

        private void RestoreOwnerFocus()
        {
            if (Owner == null)
                return;

            // The owner is restored before Activate and Focus so they act on a visible window.
            if (Owner.WindowState == WindowState.Minimized)
                Owner.WindowState = WindowState.Normal;

            Owner.Activate();
            Owner.Focus();
        }

        private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the element actually hit, so clicks landing on child elements of
            // the overlay do not close it.
            if (ReferenceEquals(e.OriginalSource, OverlayRoot))
                Close();
        }

        private void DialogContent_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from bubbling further while it travels up the
            // tree.
            e.Handled = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Marking Escape handled keeps it from reaching other key handlers.
                e.Handled = true;
            }
        }

        private void BtnPurchase_Click(object sender, RoutedEventArgs e)
        {
            PurchaseLinks.OpenPurchaseWebsite();
            Close();
        }

        private void PurchaseLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            PurchaseLinks.OpenPurchaseWebsite();
            // Unlike the purchase button, following the link leaves the dialog open.
            e.Handled = true;
        }
    }
}

using System;
using System.Windows;
using System.Windows.Media;

namespace MyPA
{
    /// <summary>Shows an owned dialog beside a point on screen, kept inside that screen's work area.</summary>
    internal static class DialogAnchor
    {
        /// <summary>
        /// The anchor is in screen pixels (as PointToScreen gives it). Without one the dialog is
        /// centred on its owner.
        /// </summary>
        public static bool? ShowAnchored(Window dialog, Window owner, Point? anchor)
        {
            if (dialog == null) return null;
            if (owner != null && !ReferenceEquals(dialog, owner)) dialog.Owner = owner;

            Matrix fromDevice = Matrix.Identity;
            var source = owner == null ? null : PresentationSource.FromVisual(owner);
            if (source?.CompositionTarget != null) fromDevice = source.CompositionTarget.TransformFromDevice;

            if (!anchor.HasValue)
            {
                dialog.WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
                return dialog.ShowDialog();
            }

            Point screenPoint = anchor.Value;
            Point at = fromDevice.Transform(screenPoint);
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = at.X;
            dialog.Top = at.Y;
            // Once the dialog has its size, it is pulled back inside the work area of the
            // anchor's screen.
            dialog.Loaded += (s, e) =>
            {
                Rect work = ScreenBounds.WorkAreaFor(dialog, screenPoint);
                dialog.Left = Math.Max(work.Left, Math.Min(dialog.Left, work.Right - dialog.ActualWidth));
                dialog.Top = Math.Max(work.Top, Math.Min(dialog.Top, work.Bottom - dialog.ActualHeight));
            };
            return dialog.ShowDialog();
        }
    }
}

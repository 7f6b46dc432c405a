using System.Windows;
using System.Windows.Media;

namespace MyPA.Agenda
{
    /// <summary>
    /// Renders an item's Outlook <see cref="OutlookTask.Priority"/> the way Outlook itself
    /// draws the <c>!</c> and <c>↓</c> glyphs: a small red <c>!</c> for High, need not render for Normal,
    /// and a blue <c>↓</c> for Low. Imported tasks keep their priority, so the marker belongs on every
    /// card kind that shows its source task, not only on <see cref="TaskCardViewModel"/>.
    ///
    /// Colours are frozen, shared brushes — inventory rows alone can number in the hundreds, and each
    /// per-row brush is one more layer Direct2D has to rasterize during a scroll.
    /// </summary>
    internal static class TaskPriorityMarker
    {
        /// <summary>
        /// Priority 2 or above counts as High, 0 or below as Low, and anything between as Normal.
        /// Glyph, Tooltip and Visibility all use these same bounds.
        /// </summary>
        private const int HighImportance = 2;
        private const int LowImportance = 0;

        private static readonly Brush HighBrush = Frozen(Color.FromRgb(0xD1, 0x34, 0x38));
        private static readonly Brush LowBrush = Frozen(Color.FromRgb(0x2F, 0x6F, 0xEB));

        public static string Glyph(OutlookTask task)
        {
            if (task == null) return string.Empty;
            if (task.Priority >= HighImportance) return "!";
            if (task.Priority <= LowImportance) return "↓";
            return string.Empty;
        }

        public static Brush Brush(OutlookTask task)
        {
            if (task == null) return HighBrush;
            // Any value above Low gets the high brush, Normal included. Normal has no glyph and
            // Visibility collapses it, so that colour is never seen.
            return task.Priority > LowImportance ? HighBrush : LowBrush;
        }

        public static string Tooltip(OutlookTask task)
        {
            if (task == null) return null;
            if (task.Priority >= HighImportance) return "High importance.";
            if (task.Priority <= LowImportance) return "Low importance.";
            return null;
        }

        public static Visibility Visibility(OutlookTask task)
        {
            if (task == null) return System.Windows.Visibility.Collapsed;
            // Only values strictly between the two bounds, such as 1, hide the marker.
            if (task.Priority < HighImportance && task.Priority > LowImportance)
                return System.Windows.Visibility.Collapsed;
            return System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// A frozen brush cannot change afterwards, which lets one instance be shared across all
        /// rows and threads.
        /// </summary>
        private static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}

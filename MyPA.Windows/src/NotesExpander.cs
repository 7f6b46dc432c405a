using System.Windows;
using System.Windows.Controls;
using MyPACore;

namespace MyPA
{
    /// <summary>
    /// The arrow that opens a phrase or note box out of its single line to three lines, growing
    /// the box in place, and back again.
    /// </summary>
    internal static class NotesExpander
    {
        /// <summary>
        /// Heights are in device-independent units: 26 fits one text line with padding, 62 three.
        /// </summary>
        private const double OneLine = 26;
        private const double ThreeLines = 62;

        public static void Set(TextBox box, Button arrow, bool expanded)
        {
            if (box == null || arrow == null) return;
            box.Height = expanded ? ThreeLines : OneLine;
            box.AcceptsReturn = expanded;
            box.VerticalScrollBarVisibility = expanded
                ? System.Windows.Controls.ScrollBarVisibility.Auto
                : System.Windows.Controls.ScrollBarVisibility.Hidden;
            if (arrow.Content is TextBlock glyph)
                glyph.Text = expanded ? "\uE70E" : "\uE70D";
            arrow.ToolTip = expanded ? "Back to one line" : "Three lines";
            // The arrow's Tag holds the state; IsExpanded reads it, and any Tag that is not a bool
            // counts as collapsed.
            arrow.Tag = expanded;
            // Scrolled back to the top so the first line shows once the box is one line high
            // again.
            if (!expanded)
                box.ScrollToHome();
        }

        public static void Toggle(TextBox box, Button arrow)
        {
            Set(box, arrow, !IsExpanded(arrow));
        }

        public static bool IsExpanded(Button arrow)
        {
            return arrow?.Tag is bool isExpanded && isExpanded;
        }

        /// <summary>
        /// Whether a text is too long for one line: longer than 70 characters or holding a newline.
        /// </summary>
        public static bool WantsRoom(string text)
        {
            // A null or empty text never asks for room.
            return !string.IsNullOrEmpty(text) && (text.Length > 70 || text.IndexOf('\n') >= 0);
        }
    }
}

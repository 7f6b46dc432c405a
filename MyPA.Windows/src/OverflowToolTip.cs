using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MyPA
{
    /// <summary>
    /// An ellipsised text line that shows its own full text as a tooltip - but only
    /// while the text is actually cut off, so lines that fit stay quiet.
    ///
    /// Setting the attached text sets both the block's text and its tooltip, and the
    /// tooltip is suppressed on opening whenever the line fits.
    /// </summary>
    public static class OverflowToolTip
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached(
                "Text",
                typeof(string),
                typeof(OverflowToolTip),
                new PropertyMetadata(null, OnTextChanged));

        public static void SetText(DependencyObject element, string value) =>
            element?.SetValue(TextProperty, value);

        public static string GetText(DependencyObject element) =>
            element?.GetValue(TextProperty) as string;

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBlock block))
            {
                return;
            }

            string text = e.NewValue as string;
            block.Text = text;

            // A plain string as the element's own ToolTip; the opening handler below
            // decides whether it is shown.
            block.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            // Removed before it may be added again, so repeated text changes leave at most one
            // handler.
            block.ToolTipOpening -= OnToolTipOpening;

            if (!string.IsNullOrEmpty(text))
            {
                block.ToolTipOpening += OnToolTipOpening;
            }
        }

        private static void OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (!(sender is TextBlock block))
            {
                return;
            }

            if (!IsTrimmed(block))
            {
                // The line fits - no tooltip at all, not a stale or empty one.
                e.Handled = true;
                return;
            }

            // Wrapped TextBlock rather than a bare string, so long text wraps at a fixed width.
            if (block.ToolTip is string text)
            {
                block.ToolTip = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
            }
        }

        /// <summary>
        /// True when the block's single line is wider than its own width - measured with
        /// the block's actual font, with half a pixel of slack so lines that merely touch
        /// the edge aren't reported as cut off.
        /// </summary>
        private static bool IsTrimmed(TextBlock block)
        {
            string text = block.Text;

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            Typeface typeface = new Typeface(
                block.FontFamily,
                block.FontStyle,
                block.FontWeight,
                block.FontStretch);

            FormattedText measured = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                block.FlowDirection,
                typeface,
                block.FontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(block).PixelsPerDip);

            // Padding is taken off because the text is laid out inside it; before layout
            // ActualWidth is zero, so any text counts as cut off.
            double available = block.ActualWidth - block.Padding.Left - block.Padding.Right;

            return measured.WidthIncludingTrailingWhitespace > available + 0.5;
        }
    }
}

/*
 * Turns a plain Border into a clickable picker button. It keeps a resting brush and a hover brush
 * and swaps the Background between them as the pointer enters and leaves. While Selected is true
 * it shows a fixed solid fill that hover does not override. Releasing the left mouse button raises
 * Click, and the caller decides what that means. Link and Arrow build the two common variants:
 * Link holds accent-coloured text, and Arrow holds a chevron with a tooltip and an accessible
 * name.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MyPA
{
    /// <summary>
    /// A trimmed button for the picker popups: no chrome, a soft fill on the options, and a solid selected
    /// state. The standard Button drags in theme resources this picker has no need for.
    /// </summary>
    internal sealed class PickerButton : Border
    {
        private readonly Brush hover;
        private Brush rest;
        /// <summary>
        /// Read on mouse leave to pick which brush to restore, so that leaving a selected button
        /// keeps its selected fill.
        /// </summary>
        private bool selected;

        public PickerButton(UIElement content, Brush rest = null, Brush hover = null, double radius = 7)
        {
            // With no brush given, an idle unselected button shows only its content.
            this.rest = rest ?? Brushes.Transparent;
            this.hover = hover ?? PickerCellGrid.Hover;
            Background = this.rest;
            CornerRadius = new CornerRadius(radius);
            Cursor = Cursors.Hand;
            Child = content;
            SnapsToDevicePixels = true;
        }

        /// <summary>Raised on activation; the popup decides what picking means and closes itself.</summary>
        public event Action Click;

        public bool Selected
        {
            get => selected;
            set
            {
                selected = value;
                // Clearing the selection restores the rest brush even while the pointer is over
                // the button, and the hover fill comes back on the next mouse enter.
                Background = value ? PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xE0, 0xEC, 0xFF))) : rest;
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // Hover never replaces the selected fill.
            if (!selected) Background = hover;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Background = selected ? PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xE0, 0xEC, 0xFF))) : rest;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Marking the release handled stops it routing on to the picker's containers after
            // Click has acted.
            e.Handled = true;
            Click?.Invoke();
        }

        /// <summary>"Now", "5-minute steps" and the other inline actions.</summary>
        public static PickerButton Link(string text, Action click)
        {
            var button = new PickerButton(new TextBlock
            {
                Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = PickerCellGrid.Accent,
                Margin = new Thickness(8, 4, 8, 4)
            }, radius: 6) { VerticalAlignment = VerticalAlignment.Center };
            button.Click += click;
            return button;
        }

        /// <summary>A chevron for month navigation.</summary>
        public static PickerButton Arrow(bool forward, string name, Action click)
        {
            var button = new PickerButton(new Path
            {
                Data = Geometry.Parse(forward ? "M 4,1 L 8,5 L 4,9" : "M 7,1 L 3,5 L 7,9"),
                Stroke = PickerCellGrid.Ink, StrokeThickness = 1.5,
                Width = 10, Height = 10, Margin = new Thickness(8)
            }, radius: 6) { ToolTip = name };
            // The chevron has no text, so screen readers get the same name the tooltip shows.
            AutomationProperties(button, name);
            button.Click += click;
            return button;
        }

        private static void AutomationProperties(UIElement element, string name)
        {
            System.Windows.Automation.AutomationProperties.SetName(element, name);
        }
    }
}

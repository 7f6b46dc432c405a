using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MyPA
{
    /// <summary>
    /// The closed face of a picker: an icon, the chosen value and a quiet extra, in a box that
    /// opens the picker's popup under itself when clicked or typed into. The popup is a plain
    /// one of its own, so a field can sit inside another popup. The derived field builds
    /// the popup once (BuildPopup), refills it on every opening (OnOpening) and handles its keys
    /// (OnPopupKey); Escape always closes it.
    /// </summary>
    public abstract class PickerField : Border
    {
        private readonly TextBlock _value;
        private readonly TextBlock _extra;
        private FrameworkElement _popupContent;
        private Popup _popup;
        /// <summary>When the popup last closed, so the press that closed it does not open it again.</summary>
        private int _closedAt = Environment.TickCount - 1000;

        protected PickerField()
        {
            Focusable = true;
            FocusVisualStyle = null;
            Cursor = Cursors.Hand;
            MinHeight = 26;
            Background = Brushes.White;
            BorderBrush = PickerCellGrid.Line;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(4);
            Padding = new Thickness(8, 2, 8, 2);
            SnapsToDevicePixels = true;

            var icon = new Path
            {
                Data = Geometry.Parse(IconData),
                Stroke = PickerCellGrid.Muted,
                StrokeThickness = 1.2,
                Width = 14,
                Height = 14,
                Stretch = Stretch.None,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            _value = PickerParts.Text(13, PickerCellGrid.Ink);
            _value.TextTrimming = TextTrimming.CharacterEllipsis;
            _extra = PickerParts.Text(11.5, PickerCellGrid.Faint, margin: new Thickness(8, 0, 0, 0));

            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(_extra, Dock.Right);
            row.Children.Add(icon);
            row.Children.Add(_extra);
            row.Children.Add(_value);
            Child = row;

            // A disabled field is drawn faded rather than hidden.
            IsEnabledChanged += (s, e) => Opacity = IsEnabled ? 1 : 0.5;
            GotKeyboardFocus += (s, e) => BorderBrush = PickerCellGrid.Accent;
            LostKeyboardFocus += (s, e) => BorderBrush = PickerCellGrid.Line;
        }

        /// <summary>Path data of the 14 by 14 icon drawn at the left of the closed field.</summary>
        protected abstract string IconData { get; }

        /// <summary>The popup's typing box, focused on every opening; null before BuildPopup.</summary>
        protected abstract TextBox EntryBox { get; }

        /// <summary>Built once, on the first opening.</summary>
        protected abstract FrameworkElement BuildPopup();

        /// <summary>Refills the popup before it shows; typed is the text that opened it, or null.</summary>
        protected abstract void OnOpening(string typed);

        /// <summary>Keys pressed while the popup is open, other than Escape.</summary>
        protected abstract void OnPopupKey(KeyEventArgs e);

        /// <summary>Delete or Backspace on the closed field; true when the field cleared itself.</summary>
        protected virtual bool OnClearKey() => false;

        public bool IsDropDownOpen => _popup != null && _popup.IsOpen;

        /// <summary>Freezes a brush or pen for use from any thread, and hands it back.</summary>
        public static T Freeze<T>(T value) where T : Freezable
        {
            if (value.CanFreeze)
            {
                value.Freeze();
            }
            return value;
        }

        /// <summary>What the closed field reads: the value, a muted one for "none", and an extra beside it.</summary>
        protected void ShowValue(string text, string extra, bool muted = false)
        {
            _value.Text = text ?? string.Empty;
            _value.Foreground = muted ? PickerCellGrid.Muted : PickerCellGrid.Ink;
            _extra.Text = extra ?? string.Empty;
            _extra.Visibility = string.IsNullOrEmpty(extra) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void Open(string typed = null)
        {
            if (!IsEnabled)
            {
                return;
            }

            if (_popup == null)
            {
                _popupContent = BuildPopup();
                _popupContent.PreviewKeyDown += Popup_PreviewKeyDown;
                _popup = new Popup
                {
                    Child = new Border
                    {
                        Background = Brushes.White,
                        BorderBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xD9, 0xDC, 0xE1))),
                        BorderThickness = new Thickness(1),
                        Child = _popupContent
                    },
                    PlacementTarget = this,
                    Placement = PlacementMode.Bottom,
                    VerticalOffset = 4,
                    StaysOpen = false,
                    PopupAnimation = PopupAnimation.None
                };
                _popup.Closed += (s, e) => _closedAt = Environment.TickCount;
            }

            if (_popup.IsOpen)
            {
                return;
            }
            OnOpening(typed);
            _popup.IsOpen = true;

            // After the popup's own focus pass, so typing lands in the entry box with the caret at
            // the end of whatever was carried in.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                TextBox entry = EntryBox;
                if (entry != null && IsDropDownOpen)
                {
                    entry.Focus();
                    entry.CaretIndex = entry.Text.Length;
                }
            }));
        }

        protected void Close(bool focusField)
        {
            if (IsDropDownOpen)
            {
                _popup.IsOpen = false;
            }
            if (focusField)
            {
                Focus();
            }
        }

        private void Popup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close(true);
                e.Handled = true;
                return;
            }
            OnPopupKey(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Focus();
            if (Environment.TickCount - _closedAt > 300)
            {
                Open(null);
            }
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Return:
                case Key.Space:
                case Key.F4:
                case Key.Down:
                    Open(null);
                    e.Handled = true;
                    break;
                case Key.Delete:
                case Key.Back:
                    e.Handled = OnClearKey();
                    break;
            }
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            // A printable key on the closed field opens it with that text already typed.
            if (!e.Handled && !string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0]) && e.Text != " ")
            {
                Open(e.Text);
                e.Handled = true;
            }
        }
    }

    /// <summary>The small pieces the picker popups are built from.</summary>
    internal static class PickerParts
    {
        public static TextBlock Text(double size, Brush foreground, FontWeight? weight = null, Thickness margin = default(Thickness))
        {
            return new TextBlock
            {
                FontSize = size,
                Foreground = foreground,
                FontWeight = weight ?? FontWeights.Normal,
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>A small capitals heading over a grid.</summary>
        public static TextBlock Heading(string text)
        {
            TextBlock heading = Text(10.5, PickerCellGrid.Faint, FontWeights.SemiBold);
            heading.Text = text;
            return heading;
        }

        /// <summary>A one-pixel line: across the popup, or down between its columns.</summary>
        public static Border Rule(bool vertical = false)
        {
            return vertical
                ? new Border { Width = 1, Background = PickerCellGrid.Line, SnapsToDevicePixels = true }
                : new Border { Height = 1, Background = PickerCellGrid.Line, SnapsToDevicePixels = true };
        }

        /// <summary>A borderless typing box with its hint shown while it is empty; row holds both.</summary>
        public static TextBox EntryBox(string hint, out Grid row)
        {
            var box = new TextBox
            {
                FontSize = 13,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = PickerCellGrid.Ink,
                Padding = new Thickness(0, 3, 0, 3),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            TextBlock shown = Text(13, PickerCellGrid.Faint, margin: new Thickness(2, 0, 0, 0));
            shown.Text = hint;
            shown.IsHitTestVisible = false;
            box.TextChanged += (s, e) => shown.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            row = new Grid();
            row.Children.Add(shown);
            row.Children.Add(box);
            return box;
        }
    }
}

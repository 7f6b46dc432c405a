/*
 * Draws marked runs of a TextBox's text as overlays on two Canvases: one holds a wash and an
 * underline for each run, the other holds small round buttons. Set or any size, visibility or
 * scroll change asks for a redraw, and PlaceSoon folds these requests into one deferred Place
 * call. Place rebuilds every overlay from the box's current character rectangles. AddHighlight and
 * BuildButton create the shapes, and each button runs its callback on click. A mouse handler on
 * the box also shows the tooltip of the run under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MyPA
{
    /// <summary>
    /// Draws <see cref="PhraseMark"/>s over a <see cref="TextBox"/> by reading its own text layout: a highlight
    /// and a line under each run, and small buttons under the runs that offer them. The positions are measured
    /// from the box's characters, so they follow the text as it wraps and scrolls.
    /// </summary>
    internal sealed class PhraseMarks
    {
        /// <summary>
        /// The box whose character layout is measured; the constructor hooks its layout, scroll and
        /// mouse events.
        /// </summary>
        private readonly TextBox _box;
        /// <summary>
        /// Canvas for washes and underlines; Place empties and refills it on each pass.
        /// </summary>
        private readonly Canvas _highlights;
        private readonly Canvas _buttons;
        private const double ButtonSize = 14, ButtonGap = 2;
        /// <summary>
        /// True while a Place call is queued on the dispatcher and has not run yet.
        /// </summary>
        private bool _placing;
        /// <summary>
        /// Marks kept by Set, sorted by Start, with no null or empty runs.
        /// </summary>
        private List<PhraseMark> _marks = new List<PhraseMark>();

        public PhraseMarks(TextBox box, Canvas highlights, Canvas buttons)
        {
            _box = box;
            _highlights = highlights;
            _buttons = buttons;
            _box.SizeChanged += (s, e) => PlaceSoon();
            _box.IsVisibleChanged += (s, e) => PlaceSoon();
            // AddHandler is used because ScrollChanged is a routed event raised by the
            // ScrollViewer inside the box, not an event of the TextBox itself.
            _box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => PlaceSoon()));
            _box.MouseMove += Box_MouseMove;
        }

        public void Set(IEnumerable<PhraseMark> marks)
        {
            // The Start order matters twice: Place pushes each run's buttons right of the previous
            // run's, and the tooltip lookup picks the earliest-starting run where runs overlap.
            _marks = (marks ?? Enumerable.Empty<PhraseMark>()).Where(m => m != null && m.Length > 0).OrderBy(m => m.Start).ToList();
            PlaceSoon();
        }

        private void PlaceSoon()
        {
            // Several events in one burst, for example a resize that also scrolls, produce a
            // single Place.
            if (_placing) return;
            _placing = true;
            _box.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before Place runs, so events raised during or after this
                // pass can queue another one.
                _placing = false;
                Place();
            }), DispatcherPriority.Loaded);
        }

        private void Place()
        {
            // Everything is cleared first, so marks that are removed, hidden or now out of range
            // leave nothing behind.
            _highlights.Children.Clear();
            _buttons.Children.Clear();
            if (_marks.Count == 0 || !_box.IsVisible) return;
            var text = _box.Text ?? string.Empty;
            // Right limit for buttons: the box's right edge in button-canvas coordinates, capped
            // at the canvas width. Before the canvas has a width, no limit applies.
            var right = _buttons.ActualWidth > 0
                ? Math.Min(_buttons.ActualWidth, _box.TranslatePoint(new Point(_box.ActualWidth, 0), _buttons).X)
                : double.MaxValue;
            // Leftmost position the next run's buttons may take. It starts unbounded and grows
            // after each run.
            var placed = double.MinValue;
            foreach (var mark in _marks)
            {
                // Runs that extend past the current text, for example after the user deletes text,
                // are skipped rather than measured.
                if (mark.Start < 0 || mark.Start + mark.Length > text.Length) continue;
                var start = _box.GetRectFromCharacterIndex(mark.Start);
                // The trailing edge of the last character gives the run's right side.
                var end = _box.GetRectFromCharacterIndex(mark.Start + mark.Length - 1, true);
                if (start.IsEmpty || end.IsEmpty) continue;
                var from = _box.TranslatePoint(start.TopLeft, _highlights);
                var to = _box.TranslatePoint(end.BottomRight, _highlights);
                var width = to.X - from.X;
                // A run that wraps onto a later line ends left of where it starts, so its width is
                // negative and it is skipped. Runs lying wholly outside the canvas are skipped
                // too.
                if (width <= 0 || to.X < 0 || from.X > _highlights.ActualWidth) continue;
                AddHighlight(mark.Kind, from.X, from.Y, width, to.Y - from.Y);
                if (mark.Buttons.Count == 0) continue;
                // Example: two buttons take 2 × 14 + 1 × 2 = 30 px. Under a 50 px run at x 100,
                // they are centred at 100 + (50 − 30) / 2 = 110.
                var span = mark.Buttons.Count * ButtonSize + (mark.Buttons.Count - 1) * ButtonGap;
                var at = _box.TranslatePoint(start.TopLeft, _buttons).X + (width - span) / 2;
                at = Math.Max(at, placed); // keep a busy overlap from drawing one button on top of another
                at = Math.Min(at, right - span);
                // This clamp comes last, so on a canvas narrower than the span the buttons start
                // at 0 and run past the right edge.
                at = Math.Max(at, 0);
                // Continuing the example, the next run's buttons cannot start before 110 + 30 + 4
                // = 144.
                placed = at + span + 4;
                foreach (var spec in mark.Buttons)
                {
                    var face = BuildButton(mark, spec);
                    Canvas.SetLeft(face, at);
                    // Buttons sit on the bottom row of their canvas, 1 px above its edge, and
                    // never above its top.
                    Canvas.SetTop(face, Math.Max(0, _buttons.ActualHeight - ButtonSize - 1));
                    _buttons.Children.Add(face);
                    at += ButtonSize + ButtonGap;
                }
            }
        }

        private static readonly Brush ReadingFill = Frozen(Color.FromArgb(0x70, 0xBB, 0xD4, 0xEA));
        private static readonly Brush ReadingLine = Frozen(Color.FromRgb(0x5B, 0x9B, 0xD5));
        private static readonly Brush ImpossibleFill = Frozen(Color.FromArgb(0x60, 0xF4, 0xB4, 0xB4));
        private static readonly Brush ImpossibleLine = Frozen(Color.FromRgb(0xC4, 0x31, 0x31));
        private static readonly Brush RejectedLine = Frozen(Color.FromRgb(0xA7, 0xAE, 0xB6));

        private void AddHighlight(PhraseMarkKind kind, double x, double y, double width, double height)
        {
            // The reading gets a wash over the whole run. A rejected run is not shown as a reading at all,
            // so only its own thin line remains.
            if (kind != PhraseMarkKind.Rejected)
            {
                var wash = new Rectangle { Width = width, Height = height, RadiusX = 2, RadiusY = 2, Fill = kind == PhraseMarkKind.Impossible ? ImpossibleFill : ReadingFill };
                Canvas.SetLeft(wash, x);
                Canvas.SetTop(wash, y);
                _highlights.Children.Add(wash);
            }
            var line = new Rectangle { Width = width, Height = kind == PhraseMarkKind.Rejected ? 1 : 1.5,
                Fill = kind == PhraseMarkKind.Impossible ? ImpossibleLine : kind == PhraseMarkKind.Rejected ? RejectedLine : ReadingLine,
                SnapsToDevicePixels = true };
            Canvas.SetLeft(line, x);
            // The underline lies inside the bottom of the run's rectangle: 1 px for rejected runs,
            // 1.5 px for the rest.
            Canvas.SetTop(line, y + height - line.Height);
            _highlights.Children.Add(line);
        }

        private static readonly Brush ButtonFill = Frozen(Color.FromRgb(0xEA, 0xF3, 0xFB));
        private static readonly Brush ButtonEdge = Frozen(Color.FromRgb(0xBB, 0xD4, 0xEA));
        private static readonly Brush ButtonInk = Frozen(Color.FromRgb(0x17, 0x46, 0x6E));
        private static readonly Brush ButtonHover = Frozen(Color.FromRgb(0xD3, 0xE6, 0xF7));
        private static readonly Brush GhostFill = Frozen(Color.FromRgb(0xF5, 0xF6, 0xF7));
        private static readonly Brush GhostEdge = Frozen(Color.FromRgb(0xC9, 0xCD, 0xD2));
        private static readonly Brush GhostInk = Frozen(Color.FromRgb(0x6A, 0x73, 0x7C));
        private static readonly Brush WarnFill = Frozen(Color.FromRgb(0xFD, 0xEC, 0xEC));
        private static readonly Brush WarnEdge = Frozen(Color.FromRgb(0xE8, 0xB4, 0xB4));
        private static readonly Brush WarnInk = Frozen(Color.FromRgb(0x9B, 0x1C, 0x1C));

        private static FrameworkElement BuildButton(PhraseMark mark, PhraseMarkButton button)
        {
            // Impossible runs take the warning style and rejected runs the muted style. Every
            // other kind gets the plain button brushes.
            var warn = mark.Kind == PhraseMarkKind.Impossible;
            var ghost = mark.Kind == PhraseMarkKind.Rejected;
            var fill = warn ? WarnFill : ghost ? GhostFill : ButtonFill;
            var edge = warn ? WarnEdge : ghost ? GhostEdge : ButtonEdge;
            var ink = warn ? WarnInk : ghost ? GhostInk : ButtonInk;
            var face = new Border
            {
                Width = ButtonSize, Height = ButtonSize, CornerRadius = new CornerRadius(7),
                Background = fill, BorderBrush = edge, BorderThickness = new Thickness(1), SnapsToDevicePixels = true,
                Child = new TextBlock { Text = button.Glyph, FontSize = 8, FontWeight = warn ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                ToolTip = string.IsNullOrEmpty(mark.Tooltip) ? (object)button.Tooltip : button.Tooltip + "\n" + mark.Tooltip
            };
            // A button without a callback stays a plain face, with no hand cursor and no hover
            // change.
            if (button.Click == null) return face;
            face.Cursor = Cursors.Hand;
            // On hover, the warning and muted styles fill with their edge colour, while the plain
            // style has its own hover brush.
            face.MouseEnter += (s, e) => face.Background = warn ? WarnEdge : ghost ? GhostEdge : ButtonHover;
            face.MouseLeave += (s, e) => face.Background = fill;
            face.MouseLeftButtonDown += (s, e) => { e.Handled = true; }; // a click here must not move the caret
            // The callback fires on release, and the event is marked handled so the box does not
            // act on it.
            face.MouseLeftButtonUp += (s, e) => { e.Handled = true; button.Click(); };
            return face;
        }

        private void Box_MouseMove(object sender, MouseEventArgs e)
        {
            string tip = null;
            if (_marks.Count > 0)
            {
                // With snapping off, the index is −1 when the pointer is not over a character, so
                // empty space clears the tooltip.
                var index = _box.GetCharacterIndexFromPoint(e.GetPosition(_box), false);
                var hit = index < 0 ? null : _marks.FirstOrDefault(m => index >= m.Start && index < m.Start + m.Length);
                tip = hit?.Tooltip;
            }
            // The tooltip is assigned only when it changes, so moving within one run does not
            // reset the tooltip already showing.
            if (!Equals(_box.ToolTip, tip)) _box.ToolTip = tip;
        }

        /// <summary>
        /// A frozen brush cannot change, so one instance can be shared by every shape these static
        /// fields feed.
        /// </summary>
        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}

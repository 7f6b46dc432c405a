/*
 * Draws a day's time as one horizontal bar: coloured segments laid end to end, a dashed estimate
 * line, draggable handles and minute ticks underneath. Show stores the segments, estimate and
 * handles, then picks a scale in minutes that fits them. Render turns minutes into pixels using
 * the control's width divided by that scale. The mouse handlers map pointer positions back into
 * minutes. While a drag is active, they report each position through HandleDragged and leave
 * storing it to the caller. BarSegment carries the data for one segment, and BarPalette maps each
 * segment kind to its fill and text brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>One stretch of the bar, in the order the day has them.</summary>
    public sealed class BarSegment
    {
        public BarSegment(BarKind kind, int minutes, string label = null)
        {
            Kind = kind;
            // Negative minutes are stored as 0, so such a segment takes no room and Render skips
            // it.
            Minutes = Math.Max(0, minutes);
            Label = label;
        }
        public BarKind Kind { get; }
        public int Minutes { get; }
        public string Label { get; }
    }

    /// <summary>The colours the bar draws with.</summary>
    internal static class BarPalette
    {
        public static readonly Brush Track = Frozen(241, 243, 246);

        public static readonly Brush Recorded = Frozen(201, 206, 214);
        public static readonly Brush RecordedInk = Frozen(47, 52, 59);
        public static readonly Brush Spent = Frozen(151, 196, 89);
        public static readonly Brush SpentInk = Frozen(23, 52, 4);
        public static readonly Brush Booked = Frozen(219, 234, 254);
        public static readonly Brush BookedInk = Frozen(29, 78, 216);
        public static readonly Brush Left = PickerCellGrid.Accent;
        public static readonly Brush LeftInk = Brushes.White;
        public static readonly Brush Over = Frozen(196, 43, 28);
        public static readonly Brush OverTint = Frozen(252, 235, 235);
        public static readonly Brush Handle = Frozen(51, 51, 51);
        public static readonly Brush Tick = PickerCellGrid.Faint;
        public static readonly Brush Divider = Brushes.White;

        /// <summary>
        /// Kinds other than Recorded, Spent and Booked get the Left brush.
        /// </summary>
        public static Brush Fill(BarKind kind)
        {
            switch (kind)
            {
                case BarKind.Recorded: return Recorded;
                case BarKind.Spent: return Spent;
                case BarKind.Booked: return Booked;
                default: return Left;
            }
        }

        public static Brush Ink(BarKind kind)
        {
            switch (kind)
            {
                case BarKind.Recorded: return RecordedInk;
                case BarKind.Spent: return SpentInk;
                case BarKind.Booked: return BookedInk;
                default: return LeftInk;
            }
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            return PickerField.Freeze(new SolidColorBrush(Color.FromRgb(r, g, b)));
        }
    }

    /// <summary>
    /// One day read along a single scaled line rather than as a row of labelled boxes: what has been recorded and
    /// what was spent, then what is still booked and what is left, on a span that steps up as the day grows.
    /// </summary>
    public sealed class TaskSizeBar : FrameworkElement
    {
        /// <summary>
        /// Id of the handle being dragged, or null when no drag is active.
        /// </summary>
        private string _dragging;
        private IReadOnlyList<BarSegment> _segments = Array.Empty<BarSegment>();
        /// <summary>
        /// Handles as (Id, position in minutes from the bar's left end).
        /// </summary>
        private readonly List<(string Id, int Left)> _handles = new List<(string Id, int Left)>();

        public double BarHeight { get; set; } = 30;
        public bool ShowTicks { get; set; } = true;
        /// <summary>
        /// Minutes the full width stands for. Show sets it from the segments and the estimate.
        /// </summary>
        public double ScaleMinutes { get; private set; } = 60;

        public TaskSizeBar()
        {
            Cursor = Cursors.SizeWE;
            SnapsToDevicePixels = true;
            Focusable = false;
        }

        public int? EstimateMinutes { get; private set; }
        public event Action<string, double> HandleDragged;

        /// <param name="handles">Named markers the user can drag along the line.</param>
        public void Show(IReadOnlyList<BarSegment> segments, int? estimateMinutes, params (string Id, int Left)[] handles)
        {
            _segments = segments ?? Array.Empty<BarSegment>();
            // A missing, zero or negative estimate is stored as null, so no estimate line is
            // drawn.
            EstimateMinutes = estimateMinutes > 0 ? estimateMinutes : null;
            _handles.Clear();
            _handles.AddRange(handles ?? Array.Empty<(string, int)>());
            double total = _segments.Sum(s => s.Minutes);
            // The scale covers the larger of the segment total and the estimate. Example: 100
            // minutes of segments and no estimate gives 120.
            ScaleMinutes = ScaleFor(Math.Max(total, EstimateMinutes ?? 0));
            InvalidateVisual();
        }

        public static double ScaleFor(double minutes)
        {
            double[] steps = { 60, 120, 180, 240, 360, 480, 720, 960, 1440, 1920, 2400 };
            foreach (var step in steps)
                if (minutes * 1.12 <= step) return step; // leave a little room past the last segment
            // Past the last step, 20% is added and the result is rounded up to whole 480s.
            // Example: 2200 gives ceil(2640 / 480) × 480 = 2880.
            return Math.Ceiling(minutes * 1.2 / 480) * 480;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // With unlimited width, 400 px is requested. The 17 px below the bar is the tick-label
            // row.
            return new Size(double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width,
                BarHeight + (ShowTicks ? 17 : 0));
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Exceptions during drawing are written to the trace instead of leaving OnRender.
            try { Render(dc); }
            catch (Exception ex) { PopupTrace.Write(GetType().Name + " could not draw: " + ex); }
        }

        private void Render(DrawingContext dc)
        {
            var width = ActualWidth;
            if (width <= 0) return;
            var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Pixels per minute. Every position below is minutes × unit.
            var unit = width / ScaleMinutes;
            var whole = new Rect(0, 0, width, BarHeight);
            // Segments are clipped to the rounded bar, so the first and last segments get rounded
            // ends.
            dc.PushClip(new RectangleGeometry(whole, 6, 6));
            dc.DrawRectangle(BarPalette.Track, null, whole);

            double x = 0;
            foreach (var segment in _segments)
            {
                if (segment.Minutes <= 0) continue;
                var span = segment.Minutes * unit;
                var rect = new Rect(x, 0, span, BarHeight);
                dc.DrawRectangle(BarPalette.Fill(segment.Kind), null, rect);
                if (!string.IsNullOrEmpty(segment.Label))
                {
                    var text = Text(segment.Label, BarPalette.Ink(segment.Kind), 11, dip);
                    // A label is drawn only if it fits with 10 px to spare and is no taller than
                    // the bar. Otherwise the segment shows colour alone.
                    if (text.Width + 10 <= span && text.Height <= BarHeight)
                        dc.DrawText(text, new Point(x + (span - text.Width) / 2, (BarHeight - text.Height) / 2));
                }
                x += span;
            }
            // The clip is removed before the estimate line and handles, so they can extend 6 px or
            // 3 px beyond the bar's top and bottom.
            dc.Pop();

            if (EstimateMinutes.HasValue)
            {
                // Rounding and adding half a pixel puts the thin line on a pixel centre.
                var px = Math.Round(EstimateMinutes.Value * unit) + 0.5;
                dc.DrawLine(EstimatePen, new Point(px, -6), new Point(px, BarHeight + 6));
            }
            foreach (var handle in _handles)
            {
                // Handle centres are kept 2 px inside each end, so a handle at 0 or past the scale
                // still shows.
                var px = Math.Min(width - 2, Math.Max(2, handle.Left * unit));
                dc.DrawRoundedRectangle(BarPalette.Handle, null,
                    new Rect(px - 3, -3, 6, BarHeight + 6), 3, 3);
            }

            if (!ShowTicks) return;
            // Tick spacing grows with the scale. Example: a scale of 120 gives 30-minute ticks
            // labelled 0, 30m, 1 h, 1½ h and 2 h.
            var minor = ScaleMinutes <= 60 ? 15 : ScaleMinutes <= 180 ? 30 : ScaleMinutes <= 480 ? 60 : ScaleMinutes <= 960 ? 120 : 480;
            // The 0.1 tolerance keeps the tick at the scale's end despite floating-point error in
            // the repeated additions.
            for (double at = 0; at <= ScaleMinutes + 0.1; at += minor)
            {
                var text = Text(TickLabel(at), BarPalette.Tick, 10.5, dip);
                var tick = at * unit - text.Width / 2;
                // Each label is centred on its tick and then moved back inside the control, so the
                // first and last labels are not cut off.
                tick = Math.Max(0, Math.Min(width - text.Width, tick));
                dc.DrawText(text, new Point(tick, BarHeight + 2));
            }
        }

        private static string TickLabel(double minutes)
        {
            if (minutes <= 0) return "0";
            if (minutes < 60) return minutes + "m";
            var whole = (int)minutes;
            // Whole hours plus a half are shown as a fraction. Other non-hour amounts of 60
            // minutes or more go to DurationEntry.Describe.
            if (whole % 60 == 30) return whole / 60 + "½ h";
            if (whole % 60 != 0) return DurationEntry.Describe(whole);
            return whole / 60 + " h";
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (_handles.Count == 0 || ActualWidth <= 0) return;
            // Converts the pointer's x to minutes. Example: with a width of 400 px and a scale of
            // 120, a click at 200 px is 60 minutes.
            var at = e.GetPosition(this).X / ActualWidth * ScaleMinutes;
            var nearest = _handles.OrderBy(h => Math.Abs(h.Left - at)).First();
            var nearPx = Math.Abs(nearest.Left - at) / ScaleMinutes * ActualWidth;
            // The nearest handle is taken only if it lies within 14 px. Otherwise the last handle
            // in the list is dragged.
            _dragging = nearPx <= 14 ? nearest.Id : _handles[_handles.Count - 1].Id;
            // Capture keeps move events coming while the pointer leaves the control, and the
            // position is reported right away so a click alone moves the handle.
            CaptureMouse();
            // Positions are clamped at 0 but not at the scale, so a drag past the right end can
            // report more minutes than ScaleMinutes.
            HandleDragged?.Invoke(_dragging, Math.Max(0, at));
            e.Handled = true;
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging == null || ActualWidth <= 0) return;
            var at = e.GetPosition(this).X / ActualWidth * ScaleMinutes;
            HandleDragged?.Invoke(_dragging, Math.Max(0, at));
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _dragging = null;
            ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Covers capture being taken away without a button release, so later moves stop
            // reporting.
            _dragging = null;
        }

        internal static FormattedText Text(string text, Brush ink, double size, double dip)
        {
            // The dip value makes text render at the monitor's current DPI scale.
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Face, size, ink, dip);
        }

        private static Pen MakeDashed()
        {
            var pen = new Pen(PickerCellGrid.Muted, 1.6);
            // WPF measures dash lengths in multiples of the pen thickness, so a dash is 2.5 × 1.6
            // px followed by a gap of 2 × 1.6 px.
            pen.DashStyle = new DashStyle(new[] { 2.5, 2 }, 0);
            pen.Freeze();
            return pen;
        }

        private static readonly Typeface Face = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        private static readonly Pen HandlePen = PickerField.Freeze(new Pen(BarPalette.Handle, 2));
        private static readonly Pen EstimatePen = MakeDashed();
    }
}

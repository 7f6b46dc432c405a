using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Tasks;
using Dx = MyPA.Tasks.DurationEntry;

namespace MyPA
{
  /// <summary>
  /// The free time of the coming days as one bar, each day's share weighted
  /// by its free minutes, filled up to the size being chosen — and past the
  /// free time where the size is larger. A drag along it picks the size.
  /// </summary>
  public sealed class FreeTimeBar : FrameworkElement
  {
    private int _minutes;
    private bool _dragging;
    private IReadOnlyList<FreeDay> _days = Array.Empty<FreeDay>();

    public FreeTimeBar ()
    {
      Cursor = Cursors.SizeWE;
      SnapsToDevicePixels = true;
      Focusable = false;
    }

    /// <summary>The bar's height, not counting the day labels under it.</summary>
    public double BarHeight { get; set; } = 34;

    /// <summary>The bar was pressed or dragged — gives the size there, in minutes.</summary>
    public event Action<double>? Dragged;

    /// <summary>The free time on all the days together.</summary>
    public int FreeMinutes => _days.Sum( d => d.FreeMinutes );

    /// <summary>Shows the days and the size being chosen against them.</summary>
    public void Show (IReadOnlyList<FreeDay>? days, int minutes)
    {
      _days = days ?? Array.Empty<FreeDay>();
      _minutes = Math.Max( 0, minutes );
      InvalidateVisual();
    }

    /// <summary>
    /// An unbounded width falls back to 400. The 17 added to the height leaves room for the day
    /// labels.
    /// </summary>
    protected override Size MeasureOverride (Size availableSize) =>
      new Size( double.IsInfinity( availableSize.Width ) ? 400 : availableSize.Width, BarHeight + 17 );

    /// <summary>Each day's weight on the bar — its free minutes, never under twelve.</summary>
    /// <param name="overWeight">The weight left over for the over-the-free-time portion, 0 if the whole fits.</param>
    private List<(FreeDay Day, double Weight)> Weights (out double overWeight)
    {
      // The twelve-minute floor keeps a day with no free time visible as a slot. Fills and drags
      // still use the real free minutes.
      var weights = _days.Select( d => (Day: d, Weight: (double) Math.Max( d.FreeMinutes, 12 )) ).ToList();
      var free = FreeMinutes;
      // The over portion is weighted by the excess. For example, a size of 360 against 300 free
      // gives 60.
      overWeight = _minutes > free ? _minutes - free : 0;
      return weights;
    }

    protected override void OnRender (DrawingContext dc)
    {
      try
      {
        Render( dc );
      }
      catch (Exception ex)
      {
        PopupTrace.Write( $"{GetType().Name} could not draw: {ex}" );
      }
    }

    private void Render (DrawingContext dc)
    {
      var width = ActualWidth;
      if (width <= 0) return;
      var pixelsPerDip = VisualTreeHelper.GetDpi( this ).PixelsPerDip;
      var weights = Weights( out var overWeight );
      var total = weights.Sum( w => w.Weight ) + overWeight;
      // This guard keeps the division below defined when there are no days.
      if (total <= 0) total = 1;
      var free = FreeMinutes;
      // Once the size exceeds the free time, every day's fill takes the over colour.
      var over = _minutes > free;
      var bar = new Rect( 0, 0, width, BarHeight );
      // The clip rounds the bar's corners. It is popped after the bar's drawing, before the
      // labels.
      dc.PushClip( new RectangleGeometry( bar, 6, 6 ) );
      dc.DrawRectangle( BarPalette.Track, null, bar );
      double x = 0;
      var left = _minutes;
      foreach (var (day, weight) in weights)
      {
        var dayWidth = weight / total * width;
        // The size fills the days in order. For example, 200 minutes over days of 120 and 180
        // fills all of the first and 80/180 of the second.
        var used = Math.Min( left, day.FreeMinutes );
        left -= used;
        // A day with no free time gets no fill, which also avoids dividing by zero.
        if (used > 0 && day.FreeMinutes > 0)
          dc.DrawRectangle( over ? BarPalette.Over : BarPalette.Left, null, new Rect( x, 0, dayWidth * used / day.FreeMinutes, BarHeight ) );
        // There is a divider before every day except the first.
        if (x > 0)
          dc.DrawRectangle( BarPalette.Divider, null, new Rect( x, 0, 1, BarHeight ) );
        x += dayWidth;
      }
      if (overWeight > 0)
      {
        var overWidth = overWeight / total * width;
        dc.DrawRectangle( BarPalette.OverTint, null, new Rect( x, 0, overWidth, BarHeight ) );
        var excess = TaskSizeBar.Text( "+" + Dx.Describe( _minutes - free ), BarPalette.Over, 11, pixelsPerDip );
        // The excess text is drawn only where it fits with 8 to spare.
        if (excess.Width + 8 <= overWidth)
          dc.DrawText( excess, new Point( x + (overWidth - excess.Width) / 2, (BarHeight - excess.Height) / 2 ) );
      }
      dc.Pop();

      // The labels under the bar: the day and its free time where they fit,
      // the day alone where only that does.
      x = 0;
      foreach (var (day, weight) in weights)
      {
        var dayWidth = weight / total * width;
        var name = day.Date.ToString( "ddd d", CultureInfo.CurrentCulture );
        var full = TaskSizeBar.Text( name + " · " + Dx.Describe( day.FreeMinutes ), PickerCellGrid.Faint, 10.5, pixelsPerDip );
        var brief = TaskSizeBar.Text( name, PickerCellGrid.Faint, 10.5, pixelsPerDip );
        // A day too narrow for either label gets none.
        var label = full.Width + 6 <= dayWidth ? full : brief.Width + 4 <= dayWidth ? brief : null;
        if (label != null)
          dc.DrawText( label, new Point( x + (dayWidth - label.Width) / 2, BarHeight + 2 ) );
        x += dayWidth;
      }
      if (overWeight > 0)
      {
        var overWidth = overWeight / total * width;
        var overLabel = TaskSizeBar.Text( "over", BarPalette.Over, 10.5, pixelsPerDip );
        if (overLabel.Width + 4 <= overWidth)
          dc.DrawText( overLabel, new Point( x + (overWidth - overLabel.Width) / 2, BarHeight + 2 ) );
      }
    }

    /// <summary>The size, in minutes, at a point along the bar.</summary>
    private double MinutesAt (double px)
    {
      var weights = Weights( out var overWeight );
      var total = weights.Sum( w => w.Weight ) + overWeight;
      if (total <= 0 || ActualWidth <= 0) return 0;
      double x = 0;
      double minutes = 0;
      foreach (var (day, weight) in weights)
      {
        var dayWidth = weight / total * ActualWidth;
        // Within a day, the position maps straight onto its free minutes, so a day with none adds
        // nothing.
        if (px <= x + dayWidth)
          return minutes + Math.Max( 0, (px - x) / dayWidth ) * day.FreeMinutes;
        x += dayWidth;
        minutes += day.FreeMinutes;
      }
      // Past the days, each pixel is worth total weight divided by width. With no over portion,
      // each pixel is worth one minute.
      var perPixel = overWeight > 0 ? overWeight / (overWeight / total * ActualWidth) : 1;
      return minutes + Math.Max( 0, px - x ) * perPixel;
    }

    protected override void OnMouseLeftButtonDown (MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown( e );
      _dragging = true;
      // Capturing keeps the drag going past the bar's ends. Left of the bar, the size is clamped
      // to 0.
      CaptureMouse();
      Dragged?.Invoke( MinutesAt( e.GetPosition( this ).X ) );
      e.Handled = true;
    }

    protected override void OnMouseMove (MouseEventArgs e)
    {
      base.OnMouseMove( e );
      if (_dragging)
        Dragged?.Invoke( MinutesAt( e.GetPosition( this ).X ) );
    }

    protected override void OnMouseLeftButtonUp (MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp( e );
      _dragging = false;
      ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture (MouseEventArgs e)
    {
      base.OnLostMouseCapture( e );
      // A lost capture, for example through focus moving away, also ends the drag.
      _dragging = false;
    }
  }
}

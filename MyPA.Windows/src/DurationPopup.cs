using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Planning;
using MyPA.Tasks;

namespace MyPA
{
  /// <summary>
  /// Small building blocks the duration popup is put together from.
  /// </summary>
  internal static class DurationParts
  {
    /// <summary>A chip — a size in the row to choose from.</summary>
    public static Chip Chip (string text, double size = 11.5) => new Chip( text, size );

    /// <summary>
    /// A primary action is filled with the accent and has white text, and the others are outlined.
    /// A size under 12 gets the tighter padding.
    /// </summary>
    public static PickerButton Action (string text, bool primary, Action click, double size = 12)
    {
      var button = new PickerButton( new TextBlock
      {
        Text = text,
        FontSize = size,
        FontWeight = FontWeights.SemiBold,
        Foreground = primary ? Brushes.White : PickerCellGrid.Ink,
        Margin = size < 12 ? new( 11, 3, 11, 3 ) : new( 16, 6, 16, 6 )
      }, primary ? PickerCellGrid.Accent : null, primary ? PickerCellGrid.AccentDark : null, 6 );
      // The left margin spaces the buttons apart when they stand in a row.
      button.Margin = new( 8, 0, 0, 0 );
      button.BorderBrush = primary ? null : PickerCellGrid.Line;
      button.BorderThickness = new( primary ? 0 : 1 );
      button.Click += click;
      return button;
    }

    public static TextBlock Muted (string? text = null, double size = 11) =>
      new TextBlock
      {
        Text = text ?? string.Empty,
        FontSize = size,
        Foreground = PickerCellGrid.Faint,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
      };

    public static TextBlock Secondary (string? text = null, double size = 12) =>
      new TextBlock
      {
        Text = text ?? string.Empty,
        FontSize = size,
        Foreground = PickerCellGrid.Muted,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
      };

    public static Border Rule (double top, double bottom)
    {
      var rule = PickerParts.Rule( false );
      rule.Margin = new( 0, top, 0, bottom );
      return rule;
    }

    /// <summary>
    /// The sizes worth offering: a run of small ones, the canned hours, then
    /// half a day and a day of the working hours.
    /// </summary>
    public static List<(string Label, int Minutes)> Sizes (int dayMinutes)
    {
      // The last two sizes follow the working day, with integer halving. For example, 480 gives
      // 240 and 480, and 455 gives 227. They can repeat a canned size: a 120-minute day gives a
      // half of 60, the same as "An hour".
      var sizes = new List<(string, int)>
      {
        ("5 min", 5),
        ("10 min", 10),
        ("15 min", 15),
        ("Half an hour", 30),
        ("An hour", 60),
        ("Two hours", 120),
        ("Half a day · " + DurationEntry.Describe(dayMinutes / 2), dayMinutes / 2),
        ("A day · " + DurationEntry.Describe(dayMinutes), dayMinutes)
      };
      return sizes;
    }

    /// <summary>
    /// Done against left and estimate, as each stands: the total, the share
    /// done, and whether the total is over the estimate (and how much over),
    /// under it, or on it.
    /// </summary>
    public static void Summary (TextBlock target, int doneMinutes, int leftMinutes, int estimateMinutes)
    {
      // Clearing first means each call replaces the text instead of adding to it.
      target.Inlines.Clear();
      var all = doneMinutes + leftMinutes;
      // Nothing left, or less than nothing, reads as finished and shows the done minutes alone.
      if (leftMinutes <= 0)
        target.Inlines.Add(new Run( $"Done · {DurationEntry.Describe( doneMinutes )} in all" ));
      else
      {
        target.Inlines.Add(new Run( $"{DurationEntry.Describe( all )} in all" ));
        // The share shows only once some work is done, and all > 0 keeps the division defined. For
        // example, 90 done and 30 left gives 75%.
        if (doneMinutes > 0 && all > 0)
          target.Inlines.Add(new Run( $" · {(int) Math.Round( doneMinutes * 100.0 / all )}% done" ));
      }
      // Without an estimate, no comparison is shown.
      if (estimateMinutes <= 0) return;
      // The comparison uses done plus left. For example, a total of 150 against 120 shows "30 min
      // over" in the warning colour.
      var against = all - estimateMinutes;
      if (against > 0)
      {
        target.Inlines.Add(new Run( " · " ));
        target.Inlines.Add(new Run( $"{DurationEntry.Describe( against )} over the estimate" ) { Foreground = Warning });
      }
      else if (against < 0)
        target.Inlines.Add(new Run( $" · {DurationEntry.Describe( -against )} under the estimate" ));
      else
        target.Inlines.Add(new Run( " · on the estimate" ));
    }

    /// <summary>The day-chart key: a swatch and its meaning, for each fill the chart can carry.</summary>
    public static FrameworkElement Key (params (Brush Fill, string Label)[] items)
    {
      var key = new WrapPanel { Margin = new( 0, 5, 0, 0 ) };
      var first = true;
      foreach (var (fill, label) in items)
      {
        key.Children.Add(new Border
        {
          Width = 9,
          Height = 9,
          CornerRadius = new( 2 ),
          Background = fill,
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new( first ? 0 : 9, 0, 4, 0 )
        });
        key.Children.Add(Muted( label ));
        first = false;
      }
      // The estimate entry always comes last, after the fills.
      key.Children.Add(Muted( "   ┆ estimate" ));
      return key;
    }

    /// <summary>
    /// These brushes are frozen because they are shared statics across every popup.
    /// </summary>
    public static readonly Brush Warning = PickerField.Freeze( new SolidColorBrush( Color.FromRgb( 0x8A, 0x5A, 0 ) ) );
    public static readonly Brush Danger = PickerField.Freeze( new SolidColorBrush( Color.FromRgb( 0xC4, 0x2B, 0x1C ) ) );

    /// <summary>The colour for done work.</summary>
    public static readonly Brush DoneFill = PickerField.Freeze( new SolidColorBrush( Color.FromRgb( 0x3B, 0x6D, 0x11 ) ) );

    /// <summary>A chip's edge against the white behind it.</summary>
    public static readonly Brush ChipBorder = PickerField.Freeze( new SolidColorBrush( Color.FromRgb( 0xC8, 0xCC, 0xD3 ) ) );
  }

  /// <summary>
  /// A choice in a row of them — a rounded, bordered label with an optional
  /// icon, filled when selected and tinted under the mouse.
  /// </summary>
  internal sealed class Chip : Border
  {
    private readonly TextBlock _label;
    private readonly TextBlock? _glyph;
    private bool _selected;
    private Brush _selectedFill = PickerCellGrid.Accent;

    public Chip (string text, double size, string? glyph = null)
    {
      // Chips smaller than 11.5 get 7 of side padding instead of 9.
      var pad = size < 11.5 ? 7 : 9;
      _label = new TextBlock
      {
        Text = text,
        FontSize = size,
        Foreground = PickerCellGrid.Muted,
        VerticalAlignment = VerticalAlignment.Center
      };
      if (glyph == null)
      {
        _label.Margin = new( pad, 2, pad, 2 );
        Child = _label;
      }
      else
      {
        _glyph = new TextBlock
        {
          Text = glyph,
          FontFamily = new( "Segoe MDL2 Assets" ),
          FontSize = size - 1,
          Foreground = PickerCellGrid.Muted,
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new( 0, 1, 5, 0 )
        };
        // With an icon, the left pad is one less to balance the glyph's own spacing.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new( pad - 1, 2, pad, 2 ) };
        content.Children.Add(_glyph);
        content.Children.Add(_label);
        Child = content;
      }
      CornerRadius = new( 10 );
      BorderBrush = DurationParts.ChipBorder;
      BorderThickness = new( 1 );
      Background = Brushes.Transparent;
      Cursor = Cursors.Hand;
      Margin = new( 0, 0, 4, 4 );
      SnapsToDevicePixels = true;
    }

    /// <summary>
    /// This is raised on the left button's release over the chip.
    /// </summary>
    public event Action? Click;

    /// <summary>The value the chip stands for.</summary>
    public object? Value { get; set; }

    /// <summary>The chip's label.</summary>
    public string Text
    {
      get => _label.Text;
      set => _label.Text = value;
    }

    /// <summary>
    /// The colour the chip is filled with when selected — the accent unless
    /// another is given.
    /// </summary>
    public Brush SelectedFill
    {
      get => _selectedFill;
      set
      {
        _selectedFill = value;
        Paint();
      }
    }

    /// <summary>Taken — filled in, so the ones in the row show which was chosen.</summary>
    public bool Selected
    {
      get => _selected;
      set
      {
        // The chip repaints only when the selection actually changes.
        if (_selected != value)
        {
          _selected = value;
          Paint();
        }
      }
    }

    private void Paint ()
    {
      // A selected chip keeps its fill under the mouse, because selection is checked before hover.
      Background = _selected ? _selectedFill : IsMouseOver ? PickerCellGrid.Hover : Brushes.Transparent;
      BorderBrush = _selected ? _selectedFill : IsMouseOver ? PickerCellGrid.Accent : DurationParts.ChipBorder;
      _label.Foreground = _selected ? Brushes.White : IsMouseOver ? PickerCellGrid.AccentDark : PickerCellGrid.Muted;
      // The icon takes the label's colour.
      if (_glyph != null) _glyph.Foreground = _label.Foreground;
    }

    protected override void OnMouseEnter (MouseEventArgs e)
    {
      base.OnMouseEnter( e );
      Paint();
    }

    protected override void OnMouseLeave (MouseEventArgs e)
    {
      base.OnMouseLeave( e );
      Paint();
    }

    protected override void OnMouseLeftButtonUp (MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp( e );
      // Marking this handled keeps the release from bubbling to the containers around the chip.
      e.Handled = true;
      Click?.Invoke();
    }
  }

  /// <summary>
  /// A wrapping line of chips — one panel's row of choices.
  /// </summary>
  internal sealed class ChipRow : WrapPanel
  {
    private readonly double _size;

    public ChipRow (double size = 11.5)
    {
      _size = size;
    }

    /// <summary>A chip was chosen — gives the value of the one that was.</summary>
    public event Action<object?>? Picked;

    /// <summary>Adds a chip and returns it — the caller formats the text and may size it its own way.</summary>
    public Chip Add (string text, object? value, Brush? selectedFill = null, string? glyph = null)
    {
      var chip = new Chip( text, _size, glyph ) { Value = value };
      if (selectedFill != null) chip.SelectedFill = selectedFill;
      // The handler captures the value given here, so a later change to Value does not change what
      // Picked reports.
      chip.Click += () => Picked?.Invoke( value );
      Children.Add(chip);
      return chip;
    }

    /// <summary>Selects the chip that stands for the value, and clears the rest.</summary>
    public void Select (object? value)
    {
      // Equals compares boxed values and handles null. Every chip whose value matches is selected,
      // not only the first.
      foreach (var chip in Children.OfType<Chip>())
        chip.Selected = Equals( chip.Value, value );
    }

    public void Clear () => Children.Clear();
  }
}

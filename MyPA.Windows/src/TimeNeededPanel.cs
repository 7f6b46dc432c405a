using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MyPA.Tasks;
using WpfColor = System.Windows.Media.Color;

namespace MyPA {
    // One text box that takes typed lengths such as "20", "1h30", "1.5h"
    // or "2d", with Enter to apply them.
    internal sealed class DurationEntryRow : StackPanel {
        private readonly TextBox _box;
        private readonly TextBlock _preview;
        private readonly Grid _row;

        private bool _silent;
        // The working day's length, handed to the parser for typed days.
        private int _dayMinutes = 480;
        private string _zeroText = "none";

        public DurationEntryRow(string hint, bool withSteps = true, double size = 12, bool withPreview = true) {
            _box = PickerParts.EntryBox(hint, out var row);
            // Smaller type gets the shorter box, so compact rows stay tight.
            _box.Height = size < 12 ? 24 : 30;
            _box.FontSize = size;

            // Read each edit back, unless the text is being set from code.
            _box.TextChanged += (s, e) => { if (!_silent) Preview(); };

            // Tabbing in selects it all, so the number you typed last
            // time is replaced rather than edited.
            _box.GotKeyboardFocus += (s, e) => _box.SelectAll();

            _box.KeyDown += (s, e) => {
                if (e.Key != System.Windows.Input.Key.Return) return;
                // The working day's length lets a typed "2d" become minutes of work time, so with
                // the default 480 it reads as 960.
                var minutes = DurationEntry.Parse(_box.Text, _dayMinutes);
                // Unreadable text is left in the box untouched and Enter is not marked handled, so
                // the key still bubbles on.
                if (minutes is null) return;

                // Apply it, not just write it down.
                Entered?.Invoke(minutes.Value);
                // Marking Enter handled keeps the panel's own Enter from also applying the old
                // amount.
                e.Handled = true;
            };

            // The row holds the box, with "−" and "+" beside it when asked for.
            _row = new Grid();
            _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _row.Children.Add(row);

            if (withSteps) {
                _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The row only reports a direction and leaves the size of each step to whoever
                // listens.
                var less = Step("−", "Less", delegate { Stepped?.Invoke(-1); });
                var more = Step("+", "More", delegate { Stepped?.Invoke(1); });
                Grid.SetColumn(less, 1);
                Grid.SetColumn(more, 2);
                _row.Children.Add(less);
                _row.Children.Add(more);
            }

            // Reads back what was typed, live, so a slip shows before
            // Enter rather than after it.
            _preview = DurationParts.Muted(null, 11);
            _preview.Margin = new Thickness(2, 2, 0, 0);
            _preview.MinHeight = 15;

            // The preview stays in the tree when hidden, so both children are always present and
            // in the same order.
            if (!withPreview) _preview.Visibility = Visibility.Collapsed;

            Children.Add(_row);
            Children.Add(_preview);
        }

        /// <summary>
        /// The text box itself.
        /// </summary>
        public TextBox Box { get { return _box; } }

        /// <summary>
        /// Enter was pressed on a readable length: commit the typed amount.
        /// </summary>
        public event Action<int> Entered;

        /// <summary>
        /// Fires while typing, on anything that reads as a length.
        /// </summary>
        public event Action<int> Previewed;

        /// <summary>The amount was stepped: -1 to a smaller estimate, +1 larger.</summary>
        public event Action<int> Stepped;

        /// <summary>
        /// Fresh start for a field: sets the day's length and the wording
        /// for zero, and clears the box.
        /// </summary>
        public void Reset(int dayMinutes, string zeroText) {
            _dayMinutes = dayMinutes;
            // A null wording falls back to "none" so the preview never shows an empty result for
            // zero.
            _zeroText = zeroText ?? "none";
            _box.Text = string.Empty;
            _preview.Text = string.Empty;
        }

        /// <summary>
        /// Show an amount without reading it back as typed input.
        /// </summary>
        public void ShowValue(string text) {
            // The flag stops the TextChanged handler from previewing this text and raising
            // Previewed back at the owner.
            _silent = true;
            try { _box.Text = text ?? string.Empty; }
            finally { _silent = false; }
            // Clearing the preview after the write keeps an old reading from sitting under a value
            // set from code.
            _preview.Text = string.Empty;
        }

        private void Preview() {
            // Empty means nothing typed yet, not the value zero.
            if (string.IsNullOrWhiteSpace(_box.Text)) {
                _preview.Text = string.Empty;
                return;
            }

            var minutes = DurationEntry.Parse(_box.Text, _dayMinutes);
            // Zero reads as a real length here, so typing "0" previews the zero wording and still
            // raises Previewed.
            if (minutes is int amount) {
                _preview.Text = "→ " + (amount > 0 ? DurationEntry.Describe(amount) : _zeroText) + " · Enter to set";
                _preview.Foreground = PickerCellGrid.Accent;
                Previewed?.Invoke(amount);
            } else {
                _preview.Text = "Not a length yet";
                _preview.Foreground = PickerCellGrid.Faint;
            }
        }

        // A small bordered button holding a single glyph.
        internal static PickerButton Step(string glyph, string name, Action click) {
            var button = new PickerButton(new TextBlock {
                Text = glyph,
                FontSize = 14,
                Foreground = PickerCellGrid.Ink,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }, null, null, 6);

            button.Width = 30;
            button.Margin = new Thickness(6, 0, 0, 0);
            button.BorderBrush = PickerCellGrid.Line;
            button.BorderThickness = new Thickness(1);

            // The glyph alone says nothing to someone using a screen reader.
            button.ToolTip = name;
            // Setting the automation name gives screen readers a word, since the glyph alone would
            // be read as a symbol.
            System.Windows.Automation.AutomationProperties.SetName(button, name);

            button.Click += delegate { click(); };
            return button;
        }
    }

    public sealed class TimeNeededRequest {
        public string? Title { get; set; }
        public List<float[,]> Hours { get; set; } = new List<float[,]>();

        /// <summary>
        /// Minutes already entered, or 0 for a task with no estimate.
        /// </summary>
        public int Minutes { get; set; }

        /// <summary>When the task is due; empty means no target.</summary>
        public DateTime? Target { get; set; }

        /// <summary>
        /// Free time the caller already worked out; when null the panel
        /// works it out from <see cref="Hours"/>.
        /// </summary>
        public IReadOnlyList<FreeDay>? FreeDays { get; set; }

        /// <summary>Show "No estimate" alongside the presets.</summary>
        public bool AllowNone { get; set; }

        public DateTime Now { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// A labelled size: step buttons, preset chips (or one quick chip when
    /// compact) and a box for typed lengths.
    /// </summary>
    internal sealed class SizePicker : StackPanel {
        private readonly bool _showValue;
        private readonly TextBlock _value;
        private readonly ChipRow _chips;
        private readonly Chip _quick;
        private readonly DurationEntryRow _entry;

        private int _minutes;
        private int? _quickMinutes;
        private bool _quiet;
        private string _zeroText = "none";

        public SizePicker(string label, string hint, bool compact, bool showValue = true) {
            _showValue = showValue;
            _value = new TextBlock {
                FontSize = compact ? 12 : 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = PickerCellGrid.Ink,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Compact pickers hide the live preview, so typed input only shows once Enter applies
            // it.
            _entry = new DurationEntryRow(hint, withSteps: false, size: compact ? 11.5 : 12, withPreview: !compact);
            _entry.Entered += minutes => Choose(minutes, true);
            // A live preview updates the amount without clearing the box, so typing is not
            // interrupted.
            _entry.Previewed += minutes => Choose(minutes, false);

            var steps = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var (glyph, name, step) in new[] { ("−", "Less", -1), ("+", "More", 1) }) {
                var button = DurationEntryRow.Step(glyph, name, () =>
                    Choose(step > 0 ? DurationEntry.StepUp(_minutes) : DurationEntry.StepDown(_minutes), true));
                button.Width = 24;
                button.Height = 22;
                // Only the second button gets a left gap, which keeps the pair flush with the
                // caption's edge.
                button.Margin = new Thickness(step < 0 ? 0 : 4, 0, 0, 0);
                steps.Children.Add(button);
            }

            var caption = PickerParts.Text(compact ? 11.5 : 12, PickerCellGrid.Muted, FontWeights.Normal, default(Thickness));
            caption.Text = label;

            if (compact) {
                _quick = DurationParts.Chip(string.Empty, 11);
                _quick.Click += () => {
                    // A quick chip with no amount set does nothing when clicked.
                    if (_quickMinutes.HasValue) Choose(_quickMinutes.Value, true);
                };
                _quick.VerticalAlignment = VerticalAlignment.Center;
                _quick.Margin = new Thickness(0, 0, 6, 0);

                var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                // The shared size group lines up the quick column across compact pickers placed in
                // one scope.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Quick" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                caption.VerticalAlignment = VerticalAlignment.Center;
                _entry.VerticalAlignment = VerticalAlignment.Center;
                steps.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(caption, 1);
                Grid.SetColumn(_quick, 2);
                Grid.SetColumn(_entry, 3);
                grid.Children.Add(caption);
                // The step buttons stay in column 0 by default, left of the caption.
                grid.Children.Add(steps);
                grid.Children.Add(_quick);
                grid.Children.Add(_entry);
                Children.Add(grid);
                // Compact pickers stop here, so _chips stays null, which Reset and Set both check
                // for.
                return;
            }

            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            caption.Margin = new Thickness(0, 0, 8, 0);
            steps.Margin = new Thickness(0, 0, 10, 0);
            header.Children.Add(steps);
            header.Children.Add(caption);
            if (showValue) header.Children.Add(_value);

            _chips = new ChipRow(11.5);
            _chips.Picked += value => {
                Choose((int)value, true);
                // PresetChosen fires after Choose, so listeners get the clamped amount that Set
                // stored.
                PresetChosen?.Invoke(_minutes);
            };

            Children.Add(header);
            Children.Add(_chips);
            _entry.Margin = new Thickness(0, 2, 0, 0);
            Children.Add(_entry);
        }

        /// <summary>The amount changed, by any means.</summary>
        public event Action<int> Changed;

        /// <summary>A preset chip was picked.</summary>
        public event Action<int> PresetChosen;

        public int Minutes { get { return _minutes; } }

        /// <summary>
        /// Fresh start: rebuilds the chips for the day's length and shows
        /// <paramref name="minutes"/>.
        /// </summary>
        public void Reset(int dayMinutes, int minutes, string? nothing, string zeroText, string? quickLabel = null, int? quickMinutes = null) {
            _zeroText = zeroText ?? "none";
            _entry.Reset(dayMinutes, _zeroText);

            // A quick amount without a label is dropped, so chip and button appear only with both.
            _quickMinutes = quickLabel == null ? null : quickMinutes;
            var quick = _quickMinutes.HasValue ? quickLabel + " · " + DurationEntry.Describe(_quickMinutes.Value) : null;

            if (_chips != null) {
                _chips.Clear();
                if (quick != null) _chips.Add(quick, _quickMinutes.Value, null, null);
                // The "nothing" chip carries 0 and its own fill, so picking it records no time
                // left.
                if (nothing != null) _chips.Add(nothing, 0, DurationParts.DoneFill, null);
                foreach (var (text, size) in DurationParts.Sizes(dayMinutes)) {
                    _chips.Add(text, size, null, null);
                }
            }

            if (_quick != null) {
                _quick.Text = quick ?? string.Empty;
                _quick.Visibility = quick != null ? Visibility.Visible : Visibility.Collapsed;
            }

            Set(minutes);
        }

        public void Set(int minutes) {
            // Negative amounts clamp to zero, so a drag or step below the start reads as zero.
            _minutes = Math.Max(0, minutes);
            _value.Text = _minutes > 0 ? DurationEntry.Describe(_minutes) : _zeroText;
            _value.Foreground = _minutes > 0 ? PickerCellGrid.Ink : PickerCellGrid.Muted;
            _chips?.Select(_minutes);
            // Both nullable sides compare equal only when a quick amount exists and matches.
            if (_quick != null) _quick.Selected = _quickMinutes == _minutes;

            // Without a value label the box shows the amount, unless a chip
            // already does or the box is being typed in.
            if (!_showValue && !_entry.Box.IsKeyboardFocusWithin) {
                var picked = _chips != null
                    ? _chips.Children.OfType<Chip>().Any(c => c.Selected)
                    : _quick?.Selected ?? false;
                _entry.ShowValue(picked ? string.Empty : _minutes > 0 ? DurationEntry.Describe(_minutes) : _zeroText);
            }
        }

        public void Focus(bool box) {
            if (box) _entry.Box.Focus();
        }

        private void Choose(int minutes, bool clearBox) {
            // Clearing the box below fires TextChanged, and this guard stops that echo from
            // choosing again.
            if (_quiet) return;

            if (clearBox && _entry.Box.Text.Length > 0) {
                _quiet = true;
                try { _entry.ShowValue(string.Empty); }
                finally { _quiet = false; }
            }

            // Hand focus back to the panel so the box can show the value.
            if (clearBox && !_showValue && _entry.Box.IsKeyboardFocusWithin) {
                DependencyObject panel = this;
                // Walking up the visual tree finds the enclosing panel, which is focusable;
                // without it, focus could stay in the box and Set would skip the value display.
                while (panel != null && !(panel is DurationPanelBase)) {
                    panel = VisualTreeHelper.GetParent(panel);
                }
                (panel as UIElement)?.Focus();
            }

            // Set runs after focus leaves the box so it can write the amount back into it.
            Set(minutes);
            Changed?.Invoke(_minutes);
        }
    }

    /// <summary>
    /// Shared frame of the time overlays: title, Cancel/Apply buttons,
    /// Escape to cancel and Enter to apply.
    /// </summary>
    public abstract class DurationPanelBase : Border {
        private protected readonly TextBlock TitleText;

        private protected DurationPanelBase(double width, bool compact) {
            Background = Brushes.Transparent;
            Padding = compact ? new Thickness(12, 10, 12, 10) : new Thickness(16, 12, 16, 12);
            Width = width;
            Focusable = true;
            // The panel takes focus to catch keys but draws no dotted focus outline.
            FocusVisualStyle = null;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            TitleText = PickerParts.Text(compact ? 11.5 : 12, PickerCellGrid.Muted, FontWeights.Normal, new Thickness(0, 0, 0, compact ? 6 : 8));
            TitleText.TextTrimming = TextTrimming.CharacterEllipsis;

            // Escape cancels; Enter applies unless a text box takes it.
            PreviewKeyDown += (s, e) => {
                if (e.Key == System.Windows.Input.Key.Escape) {
                    Cancelled?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    return;
                }
                // Enter from a text box is left to the box, which applies its own typed amount.
                if (e.Key == System.Windows.Input.Key.Return && !(e.OriginalSource is TextBox)) {
                    Commit();
                    e.Handled = true;
                }
            };
        }

        public event EventHandler Cancelled;

        private protected abstract void Commit();

        private protected void Cancel() {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        private protected void ShowTitle(string? title) {
            TitleText.Text = title ?? string.Empty;
            TitleText.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
        }

        private protected FrameworkElement Buttons(string apply, FrameworkElement? left, bool compact) {
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var size = compact ? 11.5 : 12;
            actions.Children.Add(DurationParts.Action("Cancel", false, Cancel, size));
            actions.Children.Add(DurationParts.Action(apply, true, Commit, size));

            var dock = new DockPanel { Margin = new Thickness(0, compact ? 8 : 12, 0, 0) };
            DockPanel.SetDock(actions, Dock.Right);
            dock.Children.Add(actions);
            // An empty element fills the dock's last slot so Cancel and Apply stay docked right
            // even with no left-hand link.
            dock.Children.Add(left ?? new FrameworkElement());
            return dock;
        }

        private protected static string Day(DateTime date, DateTime now) {
            if (date.Date == now.Date) return "today";
            if (date.Date == now.Date.AddDays(1)) return "tomorrow";
            // Dates within a week show the weekday name; later ones show day and month in the
            // user's culture.
            return date.ToString(date.Date < now.Date.AddDays(7) ? "dddd" : "ddd d MMM", System.Globalization.CultureInfo.CurrentCulture);
        }

        private protected static List<BarSegment> Segments(TaskTimeFacts facts, int spent, int left) {
            // Booked time is capped at what is left, so with 120 booked and 90 left the bar shows
            // 90 booked and 0 to plan.
            var booked = Math.Min(facts.BookedMinutes, left);
            return new List<BarSegment> {
                new BarSegment(BarKind.Recorded, facts.RecordedMinutes, facts.RecordedMinutes > 0 ? DurationEntry.Describe(facts.RecordedMinutes) : null),
                new BarSegment(BarKind.Spent, spent, spent > 0 ? DurationEntry.Describe(spent) : null),
                new BarSegment(BarKind.Booked, booked, booked > 0 ? DurationEntry.Describe(booked) + " booked" : null),
                new BarSegment(BarKind.Left, left - booked, left - booked > 0 ? DurationEntry.Describe(left - booked) : null)
            };
        }

        private protected static string BookedLine(TaskTimeFacts facts, int left, DateTime now) {
            if (left <= 0) return string.Empty;

            var booked = Math.Min(facts.BookedMinutes, left);
            if (booked <= 0) return "None of it is booked yet.";

            var days = facts.Booked
                .Where(b => b.Minutes > 0)
                .Select(b => Day(b.Date, now))
                .Distinct()
                .ToList();
            // Up to three day names are listed; more collapse to a count, such as "over 5 days".
            var where = days.Count <= 3 ? " " + string.Join(", ", days) : " over " + days.Count + " days";
            var line = DurationEntry.Describe(booked) + " booked" + where;

            // When booked covers all that is left, there is nothing still to plan to mention.
            if (left <= booked) return line + ".";
            return line + " · " + DurationEntry.Describe(left - booked) + " still to plan.";
        }
    }

    /// <summary>
    /// Overlay: "How much time does this need?" - presets, a text box for
    /// typed lengths, and a line on how the amount fits into the free time
    /// before the task is due, drawn on a draggable bar.
    /// </summary>
    public sealed class TimeNeededPanel : DurationPanelBase {
        private readonly SizePicker _size;
        private readonly TextBlock _words;
        private readonly TextBlock _sentence;
        private readonly FreeTimeBar _bar;
        private readonly PickerButton _none;

        private TimeNeededRequest? _request;
        private IReadOnlyList<FreeDay> _days = Array.Empty<FreeDay>();
        private int _dayMinutes = 480;

        public TimeNeededPanel() : base(480, compact: false) {
            _size = new SizePicker("Time needed", "Or type: 45, 1h30, 1.5h, 2d", compact: false);
            _size.Changed += delegate { Refresh(); };
            _size.PresetChosen += minutes => Chosen?.Invoke(minutes);
            _words = DurationParts.Muted(null, 11);
            _words.Margin = new Thickness(0, 0, 0, 2);

            _sentence = DurationParts.Secondary(null, 12);
            _sentence.Margin = new Thickness(0, 0, 0, 8);

            // Dragging across the bar sets the same amount as the picker.
            _bar = new FreeTimeBar();
            // The dragged amount is snapped to a step size and set directly, bypassing Changed, so
            // Refresh runs here.
            _bar.Dragged += at => { _size.Set(DurationEntry.Snap(at)); Refresh(); };

            _none = PickerButton.Link("No estimate", delegate { Chosen?.Invoke(0); });
            _none.Margin = new Thickness(-8, 0, 0, 0);

            var stack = new StackPanel();
            stack.Children.Add(TitleText);
            stack.Children.Add(_size);
            stack.Children.Add(DurationParts.Rule(4, 10));
            stack.Children.Add(_words);
            stack.Children.Add(_sentence);
            stack.Children.Add(_bar);
            stack.Children.Add(Buttons("Apply", _none, compact: false));
            Child = stack;
        }

        /// <summary>
        /// Minutes chosen: a preset, Apply, or 0 for "No estimate".
        /// </summary>
        public event Action<int>? Chosen;

        public int Minutes { get { return _size.Minutes; } }

        /// <summary>
        /// Opens the panel on a request: its working hours, free days before
        /// the due date and current estimate.
        /// </summary>
        public void Show(TimeNeededRequest request) {
            _request = request ?? throw new ArgumentNullException(nameof(request));

            ShowTitle(request.Title);
            // The average working day sizes the presets and the day-based wording for this
            // request.
            _dayMinutes = WorkingDay.AverageMinutes(request.Hours);
            // Free days from the caller win; otherwise they are worked out from now to the target.
            _days = request.FreeDays ?? DurationSource.FreeDays(request.Now, request.Target, request.Hours, null);
            _none.Visibility = request.AllowNone ? Visibility.Visible : Visibility.Collapsed;

            _size.Reset(_dayMinutes, request.Minutes, nothing: null, zeroText: "none");
            Refresh();
        }

        private void Refresh() {
            var minutes = _size.Minutes;

            _words.Text = minutes > 0 ? "That's " + DurationEntry.SizeWords(minutes, _dayMinutes) + "." : string.Empty;
            _words.Visibility = minutes > 0 ? Visibility.Visible : Visibility.Collapsed;
            _bar.Show(_days, minutes);

            var now = _request?.Now ?? DateTime.Now;
            var target = _request?.Target;
            var free = _days.Sum(d => d.FreeMinutes);
            // Without a target the window is the count of free days found, as in "in the next 5
            // working days".
            var window = target.HasValue ? "before " + Day(target.Value, now) : "in the next " + _days.Count + " working days";

            _sentence.Foreground = PickerCellGrid.Muted;
            // With no working days there is no free time to compare, so zero days is checked
            // before the amount.
            if (_days.Count == 0) {
                _sentence.Text = target.HasValue ? "No working days left before " + Day(target.Value, now) + "." : "No working days found.";
                return;
            }
            if (minutes <= 0) {
                _sentence.Text = "You have " + DurationEntry.Describe(free) + " free " + window + ". Pick a size, type one, or drag across.";
                return;
            }
            if (minutes <= free) {
                var when = TaskTime.DoneBy(_days, minutes);
                _sentence.Text = "Fits in the " + DurationEntry.Describe(free) + " you have free " + window
                    + (when is DateTime ready ? " · could be done " + Day(ready, now) + " if nothing else comes first." : ".");
                return;
            }
            // Over the free time the shortfall shows, as 600 needed against 480 free reads "8h
            // more" in the danger colour.
            _sentence.Text = DurationEntry.Describe(minutes - free) + " more than the " + DurationEntry.Describe(free) + " you have free " + window + ".";
            _sentence.Foreground = DurationParts.Danger;
        }

        private protected override void Commit() {
            Chosen?.Invoke(_size.Minutes);
        }
    }

    public sealed class TimeSpentRequest {
        public string? Title { get; set; }
        public int Minutes { get; set; }
        public int MeasuredMinutes { get; set; }
        public int DayMinutes { get; set; } = 480;
    }
}

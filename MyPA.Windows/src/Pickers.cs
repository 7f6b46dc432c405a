/*
 * Two pickers built on DurationPanelBase, each raising Chosen with what the user settled on.
 * TimeSpentPanel takes minutes from a SizePicker: a preset commits at once, and a typed value
 * commits through Commit. CompletionPanel keeps one CompletionState that every gesture (status
 * chip, spent or left picker, bar handle) changes first, then calls Refresh, which redraws the
 * chips, pickers, summary, bar and pick-up row from that state alone. Show must run before any
 * gesture, because it builds the state, the facts and the pick-up choices that the handlers read.
 * Commit turns the state into a CompletionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>
    /// Time spent on a task. A preset commits at once, a typed value waits for Apply, and
    /// "As timed" fills in the clock's reading when the clock recorded any.
    /// </summary>
    public sealed class TimeSpentPanel : DurationPanelBase
    {
        private readonly SizePicker _size;
        private readonly PickerButton _timed;
        /// <summary>
        /// The clock's reading from the last Show, never below zero; "As timed" copies it into the
        /// picker.
        /// </summary>
        private int _measured;

        public TimeSpentPanel() : base(460, false)
        {
            _size = new SizePicker("Time spent", "Or type: 12, 45, 1h30", false, true);

            // One click on a preset decides and commits; typing still goes through Apply.
            _size.PresetChosen += m => Chosen?.Invoke(m);

            // The lambda reads _measured when clicked, so it uses the value from the latest Show,
            // not the one at construction.
            _timed = PickerButton.Link("As timed", () => _size.Set(_measured));
            _timed.Margin = new Thickness(-8, 0, 0, 0);

            var panel = new StackPanel();
            panel.Children.Add(TitleText);
            panel.Children.Add(_size);
            panel.Children.Add(Buttons("Apply", _timed, false));
            Child = panel;
        }

        /// <summary>The committed minutes.</summary>
        public event Action<int> Chosen;

        public void Show(TimeSpentRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            ShowTitle(request.Title);
            // A negative reading clamps to 0 and hides the link; 90 shows it, labelled with
            // DurationEntry.Describe(90).
            _measured = Math.Max(0, request.MeasuredMinutes);
            ((TextBlock)_timed.Child).Text = "As timed · " + DurationEntry.Describe(_measured);
            _timed.Visibility = _measured > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Unlike the completion pickers, this reset passes no source tag and no suggested
            // value.
            _size.Reset(
                request.DayMinutes,
                request.Minutes,
                "None",
                "none",
                null,
                default(int?));
        }

        /// <summary>
        /// The typed path: raises Chosen with whatever the picker holds now, while presets have
        /// already committed through PresetChosen.
        /// </summary>
        private protected override void Commit() => Chosen?.Invoke(_size.Minutes);
    }

    /// <summary>
    /// Closing out a sitting on a task: its status, the time spent this sitting, the time
    /// left, and where a task left open is picked up again — all saved in one go.
    /// </summary>
    public sealed class CompletionPanel : DurationPanelBase
    {
        // The compact form: a narrower panel, smaller text, a plain bar without handles, and
        // a drop-down instead of chips for the pick-up choice.
        private readonly bool _compact;
        private readonly ChipRow _status;
        private readonly SizePicker _spent;
        private readonly SizePicker _left;
        private readonly TextBlock _summary;
        private readonly TaskSizeBar _bar;
        private readonly FrameworkElement _pickUpRow;
        private readonly ChipRow _pickUpChips;
        private readonly ComboBox _pickUpList;

        private CompletionRequest _request;
        /// <summary>
        /// The model every handler writes to before calling Refresh; Show replaces it for each
        /// request.
        /// </summary>
        private CompletionState _state;
        /// <summary>
        /// Recorded plus estimated minutes, set once per Show, which the bar and summary measure
        /// against. For example, 60 recorded and 90 estimated give 150.
        /// </summary>
        private int _estimateTotal;
        /// <summary>
        /// The current pick-up choice; Commit drops it when the task is done.
        /// </summary>
        private ContinuationPreference _pickUp;
        /// <summary>
        /// Set while FillPickUp rebuilds the drop-down, so the SelectionChanged events from Clear
        /// and Add cannot overwrite _pickUp.
        /// </summary>
        private bool _quiet;
        /// <summary>
        /// Show falls back to a fresh instance when the request has no facts, so this is never
        /// null.
        /// </summary>
        private TaskTimeFacts _facts = new TaskTimeFacts();

        /// <summary>
        /// The compact form is 320 wide and the full form 500.
        /// </summary>
        public CompletionPanel(bool compact) : base(compact ? 320 : 500, compact)
        {
            _compact = compact;

            _status = new ChipRow(compact ? 11 : 12);
            _status.Add("Done", CardCompletionStatus.Done, DurationParts.DoneFill, "" + '\uE10B');
            _status.Add("In progress", CardCompletionStatus.InProgress, null, "" + '\uE768');
            _status.Add("Waiting", CardCompletionStatus.Waiting, null, "" + '\uE769');
            // The chip's value is cast back to a status, and Refresh then reselects the chip from
            // the state.
            _status.Picked += value =>
            {
                _state.SetStatus((CardCompletionStatus)value);
                Refresh();
            };
            _status.Margin = new Thickness(0, 0, 0, compact ? 4 : 8);

            _spent = new SizePicker(
                compact ? "Spent" : "Spent this sitting",
                compact ? "45, 1h30" : "Or type: 45, 1h30, 1.5h",
                compact,
                false);
            // Refresh sets the picker back from the state, so it shows whatever SetSpent kept.
            _spent.Changed += m =>
            {
                _state.SetSpent(m);
                Refresh();
            };

            _left = new SizePicker(
                compact ? "Left" : "Time left",
                compact ? "45, 1h30, none" : "Or type: 45, 1h30, 1.5h, 2d, none",
                compact,
                false);
            _left.Changed += m =>
            {
                _state.SetLeft(m);
                Refresh();
            };
            _left.Margin = new Thickness(0, compact ? 0 : 10, 0, 0);

            _summary = compact ? DurationParts.Muted(null, 11) : DurationParts.Secondary(null, 12);
            _summary.Margin = new Thickness(0, 0, 0, compact ? 4 : 8);

            // The compact bar is 8 high with no ticks and no drag cursor, and Refresh gives it no
            // handles.
            _bar = new TaskSizeBar { BarHeight = compact ? 8 : 30, ShowTicks = !compact };
            if (compact)
            {
                _bar.Cursor = null;
            }
            _bar.HandleDragged += Bar_HandleDragged;

            var pickUpLabel = PickerParts.Text(compact ? 11.5 : 12, PickerCellGrid.Muted, FontWeights.Normal,
                new Thickness(0, 0, 8, 0));
            pickUpLabel.Text = "Pick up";

            if (compact)
            {
                pickUpLabel.Width = 48;
                _pickUpList = new ComboBox
                {
                    FontSize = 11.5,
                    Height = 24,
                    MinWidth = 140,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                // Only user changes count. Changes made while _quiet is set are ignored, and items
                // without a ComboBoxItem leave _pickUp as it is.
                _pickUpList.SelectionChanged += (s, e) =>
                {
                    if (_quiet) return;
                    if (_pickUpList.SelectedItem is ComboBoxItem item)
                    {
                        _pickUp = (ContinuationPreference)item.Tag;
                    }
                };

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                row.Children.Add(pickUpLabel);
                row.Children.Add(_pickUpList);
                _pickUpRow = row;
            }
            else
            {
                _pickUpChips = new ChipRow(11.5);
                // Chips do not select themselves, so the handler marks the picked one.
                _pickUpChips.Picked += value =>
                {
                    _pickUp = (ContinuationPreference)value;
                    _pickUpChips.Select(value);
                };

                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                pickUpLabel.VerticalAlignment = VerticalAlignment.Top;
                pickUpLabel.Margin = new Thickness(0, 3, 10, 0);
                DockPanel.SetDock(pickUpLabel, Dock.Left);
                row.Children.Add(pickUpLabel);
                row.Children.Add(_pickUpChips);
                _pickUpRow = row;
            }

            var stack = new StackPanel();
            // The rows share their label column.
            Grid.SetIsSharedSizeScope(stack, true);
            stack.Children.Add(TitleText);
            stack.Children.Add(_status);
            stack.Children.Add(_spent);
            stack.Children.Add(_left);
            stack.Children.Add(DurationParts.Rule(compact ? 2 : 4, compact ? 6 : 10));
            stack.Children.Add(_summary);
            stack.Children.Add(_bar);
            if (!compact)
            {
                // The colour key appears only in the full form.
                stack.Children.Add(DurationParts.Key(new (Brush, string)[]
                {
                    (BarPalette.Recorded, "before"),
                    (BarPalette.Spent, "this sitting"),
                    (BarPalette.Booked, "booked"),
                    (BarPalette.Left, "to plan")
                }));
            }
            stack.Children.Add(_pickUpRow);
            stack.Children.Add(Buttons("Save", null, compact));
            Child = stack;
        }

        /// <summary>Save pressed — the resulting state, and where a left-open task carries on.</summary>
        public event Action<CompletionResult> Chosen;

        /// <summary>The panel's whole model — the task as it stood plus what the gestures changed.</summary>
        public CompletionState State => _state;

        /// <summary>
        /// Order matters: the facts and estimate come first, then the state, then the pick-up
        /// choice, which FillPickUp may still change. The picker resets follow, and Refresh comes
        /// last.
        /// </summary>
        public void Show(CompletionRequest request)
        {
            _request = request ?? throw new ArgumentNullException(nameof(request));

            ShowTitle(request.Title);
            _facts = request.Facts ?? new TaskTimeFacts();
            _estimateTotal = _facts.RecordedMinutes + _facts.EstimateMinutes;

            _state = new CompletionState(request.Status, request.SpentMinutes, request.LeftMinutes,
                request.FallbackLeftMinutes);

            // KeepDue is swapped for NextWorkday only when the task cannot be picked up today. For
            // example, CanPickUpToday false with KeepDue gives NextWorkday, while any other choice
            // passes through unchanged.
            _pickUp = request.CanPickUpToday || request.PickUp != ContinuationPreference.KeepDue
                ? request.PickUp
                : ContinuationPreference.NextWorkday;

            // When the request offers no choices, they are built from today, tomorrow and Friday.
            IReadOnlyList<(ContinuationPreference, string)> choices = request.PickUpChoices
                ?? PickUpOptions.Choices(DateTime.Today, DateTime.Today.AddDays(1), DayOfWeek.Friday,
                    request.CanPickUpToday);
            FillPickUp(choices);

            // The spent picker is tagged "Timed" or "Estimate" by where the minutes came from, and
            // it is given a suggestion only when that is above zero.
            _spent.Reset(
                _facts.DayMinutes,
                _state.SpentMinutes,
                null,
                "none",
                request.SpentIsTimed ? "Timed" : "Estimate",
                request.SuggestedSpentMinutes > 0 ? request.SuggestedSpentMinutes : default(int?));
            // The "Nothing left" label appears only in the full form, and the estimate is
            // suggested only when it is positive.
            _left.Reset(
                _facts.DayMinutes,
                _state.LeftMinutes,
                _compact ? null : "Nothing left",
                "nothing - done",
                "Estimate",
                request.EstimatedLeftMinutes > 0 ? request.EstimatedLeftMinutes : default(int?));

            Refresh();
        }

        private void FillPickUp(IReadOnlyList<(ContinuationPreference, string)> offered)
        {
            // Each choice is flipped to (label, value) for the chip and list builders.
            var options = offered.Select(c => (c.Item2, c.Item1)).ToList();

            // The current choice is not on offer: take the first one that is.
            if (!options.Any(c => c.Item2 == _pickUp))
            {
                // The first offered choice other than KeepDue is taken. If none exists,
                // FirstOrDefault yields the enum's default value.
                _pickUp = options.Select(c => c.Item2).FirstOrDefault(c => c != ContinuationPreference.KeepDue);
            }

            if (_pickUpChips != null)
            {
                _pickUpChips.Clear();
                foreach (var (label, value) in options)
                {
                    _pickUpChips.Add(label, value, null, null);
                }
                _pickUpChips.Select(_pickUp);
                return;
            }

            // The flag is reset in finally, so a throw while filling cannot leave the list deaf to
            // the user.
            _quiet = true;
            try
            {
                _pickUpList.Items.Clear();
                foreach (var (label, value) in options)
                {
                    var item = new ComboBoxItem { Content = label, Tag = value };
                    _pickUpList.Items.Add(item);
                    if (value == _pickUp)
                    {
                        _pickUpList.SelectedItem = item;
                    }
                }
            }
            finally
            {
                _quiet = false;
            }
        }

        /// <summary>
        /// The value at is a minute position on the bar. The spent handle sits at recorded plus
        /// spent, and the left handle at recorded plus spent plus left. For example, with 60
        /// recorded, dragging spent to 105 sets Snap(45); with 45 spent, dragging left to 200 sets
        /// Snap(95).
        /// </summary>
        private void Bar_HandleDragged(string name, double at)
        {
            if (_compact) return;

            int recorded = _facts.RecordedMinutes;
            // Any handle name other than "spent" is treated as the left handle.
            if (name == "spent")
            {
                _state.SetSpent(DurationEntry.Snap(at - recorded));
            }
            else
            {
                _state.SetLeft(DurationEntry.Snap(at - recorded - _state.SpentMinutes));
            }
            Refresh();
        }

        private void Refresh()
        {
            _status.Select(_state.Status);
            _spent.Set(_state.SpentMinutes);
            _left.Set(_state.LeftMinutes);

            // Total time on the task so far: the minutes recorded before plus this sitting.
            int total = _facts.RecordedMinutes + _state.SpentMinutes;

            DurationParts.Summary(_summary, total, _state.LeftMinutes, _estimateTotal);
            // These handle positions are the ones Bar_HandleDragged subtracts from. The compact
            // form passes no handles at all.
            _bar.Show(
                Segments(_facts, _state.SpentMinutes, _state.LeftMinutes),
                _estimateTotal,
                _compact
                    ? Array.Empty<(string, int)>()
                    : new[] { ("spent", total), ("left", total + _state.LeftMinutes) });

            // Nothing left once it is done — the task is closed.
            _left.Visibility = _state.IsDone ? Visibility.Collapsed : Visibility.Visible;
            // The pick-up choice only matters for a task left open, so it hides together with the
            // time left.
            _pickUpRow.Visibility = _state.IsDone ? Visibility.Collapsed : Visibility.Visible;
        }

        private protected override void Commit()
        {
            // With no subscriber, Save does nothing.
            if (Chosen == null) return;

            Chosen(new CompletionResult
            {
                Status = _state.Status,
                SpentMinutes = _state.SpentMinutes,
                LeftMinutes = _state.LeftMinutes,

                // Nothing left once it is done — there is nothing left to plan either.
                PickUp = _state.IsDone ? default(ContinuationPreference?) : _pickUp
            });
        }
    }
}

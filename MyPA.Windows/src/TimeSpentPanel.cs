using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MyPA.Tasks;
using WpfColor = System.Windows.Media.Color;

namespace MyPA {
    public sealed class TimeLeftRequest {
        public string? Title { get; set; }

        /// <summary>Where the task stands: recorded, estimated and booked time.</summary>
        public TaskTimeFacts Facts { get; set; } = new TaskTimeFacts();

        /// <summary>
        /// What the picker opens at.
        /// </summary>
        public int LeftMinutes { get; set; }
    }

    public sealed class CompletionRequest {
        public string? Title { get; set; }

        public TaskTimeFacts Facts { get; set; } = new TaskTimeFacts();

        /// <summary>
        /// Prefills the time spent.
        /// </summary>
        public int SpentMinutes { get; set; }

        /// <summary>A suggested time spent.</summary>
        public int SuggestedSpentMinutes { get; set; }

        /// <summary>
        /// Marks <see cref="SpentMinutes"/> as a real measurement rather than
        /// an estimate.
        /// </summary>
        public bool SpentIsTimed { get; set; }

        /// <summary>
        /// Prefills what is left.
        /// </summary>
        public int LeftMinutes { get; set; }

        public CardCompletionStatus Status { get; set; } = CardCompletionStatus.Done;

        /// <summary>
        /// What is left when nothing else names an amount.
        /// </summary>
        public int FallbackLeftMinutes { get; set; } = 15;

        /// <summary>
        /// The estimate of what is left, in minutes.
        /// </summary>
        public int EstimatedLeftMinutes { get; set; }

        /// <summary>
        /// Ways to pick up the leftover time, each with its reason.
        /// </summary>
        public IReadOnlyList<(ContinuationPreference PickUp, string Why)>? PickUpChoices { get; set; }

        /// <summary>
        /// The task has somewhere to carry over to.
        /// </summary>
        public bool CanPickUpToday { get; set; } = true;

        /// <summary>
        /// The choice the panel opens on.
        /// </summary>
        public ContinuationPreference PickUp { get; set; } = ContinuationPreference.Unasked;
    }

    public sealed class CompletionResult {
        public CardCompletionStatus Status { get; set; }
        public int SpentMinutes { get; set; }

        /// <summary>Minutes left.</summary>
        public int LeftMinutes { get; set; }

        /// <summary>
        /// Null when the card never asked.
        /// </summary>
        public ContinuationPreference? PickUp { get; set; }
    }

    /// <summary>
    /// Overlay: "How much time is left?" - the task's recorded, booked and
    /// still-to-plan time on a draggable bar, with presets and a text box.
    /// </summary>
    public sealed class TimeLeftPanel : DurationPanelBase {
        private readonly SizePicker _size;
        private readonly TextBlock _summary;
        private readonly TextBlock _booked;
        private readonly TaskSizeBar _bar;

        private int _estimateTotal;
        private TaskTimeFacts _facts = new TaskTimeFacts();

        public TimeLeftPanel() : base(480, compact: false) {
            _size = new SizePicker("Time left", "Or type: 45, 1h30, 1.5h, 2d, none", compact: false);

            _size.PresetChosen += minutes => Chosen?.Invoke(minutes);
            _size.Changed += delegate { Refresh(); };

            _summary = DurationParts.Secondary(null, 12);
            _booked = DurationParts.Muted(null, 11);
            _booked.Margin = new Thickness(0, 2, 0, 10);

            _bar = new TaskSizeBar();
            _bar.HandleDragged += (name, at) => {
                // The bar counts from the start of the recorded time, so
                // what is left is the distance past it.
                _size.Set(DurationEntry.Snap(at - _facts.RecordedMinutes));
                Refresh();
            };

            var stack = new StackPanel();
            stack.Children.Add(TitleText);
            stack.Children.Add(_size);
            stack.Children.Add(DurationParts.Rule(4, 10));
            stack.Children.Add(_summary);
            stack.Children.Add(_booked);
            stack.Children.Add(_bar);
            stack.Children.Add(DurationParts.Key(new (System.Windows.Media.Brush, string)[] {
                (BarPalette.Recorded, "recorded"),
                (BarPalette.Booked, "booked"),
                (BarPalette.Left, "to plan")}));
            stack.Children.Add(Buttons("Apply", null, compact: false));
            Child = stack;
        }

        public event Action<int>? Chosen;

        public int Minutes { get { return _size.Minutes; } }

        public void Show(TimeLeftRequest request) {
            if (request == null) throw new ArgumentNullException(nameof(request));

            ShowTitle(request.Title);
            _facts = request.Facts ?? new TaskTimeFacts();
            // The total counts recorded time plus the estimate, so it is the full size the bar is
            // scaled against.
            _estimateTotal = _facts.RecordedMinutes + _facts.EstimateMinutes;
            // The "nothing" chip is offered here, so zero left can be chosen as a preset and means
            // done.
            _size.Reset(_facts.DayMinutes, request.LeftMinutes, nothing: "Nothing left", zeroText: "nothing - done");

            Refresh();
        }

        private void Refresh() {
            var left = _size.Minutes;
            DurationParts.Summary(_summary, _facts.RecordedMinutes, left, _estimateTotal);

            // Zero left is treated as finishing the task, so the booked line gives way to that
            // notice.
            _booked.Text = left <= 0 ? "Applying marks the task done." : BookedLine(_facts, left, DateTime.Now);

            // Spent is passed as 0 since this panel tracks only recorded, booked and left time.
            _bar.Show(Segments(_facts, 0, left), _estimateTotal,
                new[] { ("left", _facts.RecordedMinutes + left) });
        }

        private protected override void Commit() {
            Chosen?.Invoke(_size.Minutes);
        }
    }
}

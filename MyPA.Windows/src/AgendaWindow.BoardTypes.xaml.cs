/*
 * Holds helper types for the agenda task board and a switch to an alerts-only view. PlacementKey
 * compares and hashes a board column with an optional due group. Small context objects carry one
 * card's state through bulk defer, duration-update and deferred-settle steps.
 * SelectionContextScope temporarily installs a set of selection cards, suppresses selection
 * snapshots and opens a board bulk update; on dispose it replays any removal restore and settle
 * that were queued meanwhile. ApplyAlertsOnlyFilter sets the alert filter, moves the account
 * selection to the "all" entry and brings the window forward.
 */
using MyPA.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Office.Interop.Outlook;
using MyPA.Agenda;
using MyPA.Contacts;
using MyPA.Mail;
using MyPA.Planning;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA;

public partial class AgendaWindow : ModernWindow, ITaskMenuHost
{
    /// <summary>
    /// Value key for a board location: two keys are equal when their columns match and their groups
    /// are both null or equal.
    /// </summary>
    private readonly struct PlacementKey : IEquatable<PlacementKey>
    {
        public PlacementKey(TaskBoardColumn column, TaskDueGroup? group)
        {
            Column = column;
            Group = group;
        }

        public TaskBoardColumn Column { get; }
        public TaskDueGroup? Group { get; }

        public bool Equals(PlacementKey other)
            => Column == other.Column && Nullable.Equals(Group, other.Group);

        public override bool Equals(object? obj)
            => obj is PlacementKey other && Equals(other);

        public override int GetHashCode()
        {
            // Example: a column whose int value is 2 gives (2 * 397) ^ 17 = 794 ^ 17 = 779.
            var hash = ((int)Column * 397) ^ 17;
            // A null group leaves the column-only hash, which matches Equals treating two null
            // groups as equal.
            if (Group is { } value)
            {
                hash = (hash * 31) ^ value.GetHashCode();
            }
            return hash;
        }
    }

    /// <summary>
    /// Keeps the card's placement and dates from before the defer. NewStart, NewDue and Updated
    /// stay settable so they can be filled in as the update proceeds.
    /// </summary>
    private sealed class BulkDeferContext
    {
        public BulkDeferContext(TaskCardViewModel card, TaskPlacement previousPlacement, DateTime? originalStart, DateTime? originalDue)
        {
            Card = card;
            PreviousPlacement = previousPlacement;
            OriginalStart = originalStart;
            OriginalDue = originalDue;
        }

        public TaskCardViewModel Card { get; }
        public TaskCardViewModel Source => Card;
        public TaskPlacement PreviousPlacement { get; }
        public DateTime? OriginalStart { get; }
        public DateTime? OriginalDue { get; }
        public DateTime? NewStart { get; set; }
        public DateTime? NewDue { get; set; }
        public bool Updated { get; set; }
    }

    private sealed class DurationUpdateContext
    {
        public DurationUpdateContext(TaskCardViewModel card)
        {
            Card = card;
        }

        public TaskCardViewModel Card { get; }
        public bool Updated { get; set; }
    }

    /// <summary>
    /// Stored in the owner's _deferredSettle while a SelectionContextScope is open. When the scope
    /// is disposed, it is passed to HandlePlacementChange along with the card's location at that
    /// moment.
    /// </summary>
    private sealed class DeferredSettle
    {
        public DeferredSettle(TaskCardViewModel card, TaskPlacement from, bool scrollToCard)
        {
            Card = card;
            From = from;
            ScrollToCard = scrollToCard;
        }

        public TaskCardViewModel Card { get; }
        public TaskPlacement From { get; }
        public bool ScrollToCard { get; }
    }

    /// <summary>
    /// Floating label that shows a dragged card's title, or "(No title)" when the title is blank.
    /// It is not hit-test visible, so it does not catch mouse input during the drag.
    /// </summary>
    private sealed class DragAdorner : Adorner
    {
        private readonly ContentPresenter _contentPresenter;

        public DragAdorner(UIElement adornedElement, string text)
            : base(adornedElement)
        {
            var content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(text) ? "(No title)" : text,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 220
                }
            };
            _contentPresenter = new ContentPresenter { Content = content, Opacity = LargestPaneShare };
            AddVisualChild(_contentPresenter);
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Reuses the existing TranslateTransform. It creates a new one only when none is set or a
        /// different transform type is present.
        /// </summary>
        public void SetPosition(double left, double top)
        {
            if (_contentPresenter.RenderTransform is not TranslateTransform transform)
            {
                transform = new TranslateTransform();
                _contentPresenter.RenderTransform = transform;
            }

            transform.X = left;
            transform.Y = top;
        }

        protected override int VisualChildrenCount => 1;

        /// <summary>
        /// There is exactly one visual child, so the index is ignored.
        /// </summary>
        protected override Visual GetVisualChild(int index) => _contentPresenter;

        protected override Size MeasureOverride(Size constraint)
        {
            _contentPresenter.Measure(constraint);
            return _contentPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The label is always arranged at the origin. Its on-screen position comes only from
            // the render transform, so SetPosition moves it without a new layout pass.
            _contentPresenter.Arrange(new Rect(_contentPresenter.DesiredSize));
            return finalSize;
        }
    }

    private sealed class SelectionContextScope : IDisposable
    {
        private readonly AgendaWindow _owner;
        private readonly HashSet<TaskCardViewModel>? _previousCards;
        private readonly bool _previousSuppress;
        private readonly bool _applied;
        private readonly IDisposable? _batch;

        public SelectionContextScope(
            AgendaWindow owner,
            HashSet<TaskCardViewModel>? cards)
        {
            _owner = owner;
            _previousCards = owner._selectionContextCards;
            _previousSuppress = owner._suppressSelectionSnapshotUpdates;
            // A null or empty set applies nothing: owner state stays untouched and Dispose returns
            // at once.
            if (cards != null && cards.Count > 0)
            {
                owner._selectionContextCards = cards;
                owner._suppressSelectionSnapshotUpdates = true;
                _applied = true;
                // The batch is null when there is no board yet.
                _batch = owner._board?.BeginBulkUpdate();
            }
        }

        public void Dispose()
        {
            if (!_applied)
            {
                return;
            }
            // The bulk update is closed first, so the board is final before cards are located for
            // restore and settle.
            _batch?.Dispose();

            DeferredSettle? settle = _owner._deferredSettle;
            List<TaskPlacement>? decisions = _owner._deferredRemovalRestore;
            // The fields are cleared before use, so this scope handles each queued item once.
            _owner._deferredSettle = null;
            _owner._deferredRemovalRestore = null;
            if (decisions != null)
            {
                _owner.RestoreSelectionAfterRemovals(decisions);
            }

            if (settle?.Card != null && _owner._board != null)
            {
                // The target placement is looked up now, after the batch closes, not when the
                // settle was queued.
                _owner.HandlePlacementChange(
                    settle.Card,
                    settle.From,
                    _owner._board.LocateCard(settle.Card),
                    settle.ScrollToCard);
            }

            // Previous values are put back, so a nested scope returns to the outer scope's cards
            // and suppression flag.
            _owner._selectionContextCards = _previousCards;
            _owner._suppressSelectionSnapshotUpdates = _previousSuppress;
        }
    }

    private void ApplyAlertsOnlyFilter()
    {
        _board.SelectAlertFilter(AlertFilterMode.AlertsOnly);

        // Without an IsAll entry, the account selection is left as it is.
        var allAccounts = _board.Accounts.FirstOrDefault(a => a.IsAll);
        if (allAccounts != null)
        {
            var accountChanged = !Equals(_board.SelectedAccount, allAccounts);
            // When the combo exists and shows another item, only the combo is changed. The board's
            // account is set directly, with a refresh, only when the combo is missing or already
            // shows "all" while the board differs.
            if (accountCombo != null && !Equals(accountCombo.SelectedItem, allAccounts))
            {
                accountCombo.SelectedItem = allAccounts;
            }
            else if (accountChanged)
            {
                _board.SelectedAccount = allAccounts;
                if (!_isRefreshing)
                {
                    // The refresh is queued at Background priority and skipped if a refresh is
                    // already running.
                    Dispatcher.BeginInvoke(new Func<Task>(() => RefreshDataAsync(true, null, false)), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        // A minimized window is restored before Activate and Focus bring it forward.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        Focus();
    }
}

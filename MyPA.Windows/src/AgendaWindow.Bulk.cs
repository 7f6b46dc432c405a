/*
 * Handles bulk actions on task cards: status changes that move a set of cards to one column, and
 * helpers for bulk defer. A status change goes through StatusDrop, which opens one selection
 * context for all cards and drops each one into the column for the status. The answered variant
 * first records the work log for the tasks, then drops the cards. AppointmentTaskMatch and
 * GoneTaskFilter hold the state for LINQ predicates. The next working day and next week start are
 * looked up per task set through a dictionary the caller passes in, so the planner is asked once
 * per set for as long as the caller reuses that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Agenda;
using MyPA.Contacts;
using MyPA.Licensing;
using MyPA.Planning;
using MyPA.Tasks;
using MyPA.Timesheet;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfControl = System.Windows.Controls.Control;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Bulk actions

        /// <summary>Moves every card to the column for the status, in one selection context.</summary>
        private void UpdateTaskStatuses(IReadOnlyList<TaskCardViewModel> cards, Outlook.OlTaskStatus status)
            => new StatusDrop { window = this, cards = cards, status = status }.ApplyDrops();

        /// <summary>Records the answered work for the tasks, then moves every card on.</summary>
        private void ApplyStatusChangeWithAnswer(IReadOnlyList<TaskCardViewModel> cards, IReadOnlyList<OutlookTask> tasks,
            Outlook.OlTaskStatus status, WorkLogPromptResult answer)
            => new StatusDrop { window = this, cards = cards, tasks = tasks, status = status }.RecordAndApply(answer);

        /// <summary>
        /// Drops every selected card into the column for one task status,
        /// inside a single selection context.
        /// </summary>
        private sealed partial class StatusDrop
        {
            /// <summary>
            /// The window whose board receives the drops; it must be set before ApplyDrops runs.
            /// </summary>
            internal AgendaWindow window;
            internal IReadOnlyList<TaskCardViewModel> cards;
            /// <summary>
            /// Every card in cards goes to the one column for this status.
            /// </summary>
            internal Outlook.OlTaskStatus status;
            /// <summary>
            /// The id that IsOtherThanMeasured compares against, ignoring case.
            /// </summary>
            internal string measuredTaskId;
            /// <summary>
            /// The tasks handed to the work-log recorder by RecordAndApply; ApplyDrops reads cards
            /// only.
            /// </summary>
            internal IReadOnlyList<OutlookTask> tasks;

            internal void ApplyDrops()
            {
                // The context gets a copy of the card list and is disposed only after the last
                // card has been dropped, so all drops share one selection context.
                using (window.BeginSelectionContext(cards.ToList()))
                {
                    foreach (TaskCardViewModel c in cards)
                    {
                        // The column is looked up again for each card from the same status, and
                        // the last argument is null for every card.
                        window.HandleDropForCard(c, ColumnForStatus(status), null);
                    }
                }
            }

            /// <summary>
            /// True for a non-null task whose id differs from measuredTaskId, ignoring case; when
            /// measuredTaskId is null, every non-null task with a non-null id counts as other.
            /// </summary>
            internal bool IsOtherThanMeasured(OutlookTask t)
            {
                return t != null && !string.Equals(t.Id, measuredTaskId, StringComparison.OrdinalIgnoreCase);
            }

            internal void RecordAndApply(WorkLogPromptResult answer)
            {
                // Recording comes first, so if it throws, no card is moved.
                WorkLogRecorder.Record(tasks, answer);
                ApplyDrops();
            }
        }

        /// <summary>
        /// Matches appointments that have not ended yet and carry the given task.
        /// </summary>
        private sealed class AppointmentTaskMatch
        {
            /// <summary>
            /// Appointments that end at or after this instant count as not yet ended, so one ending
            /// exactly now still matches.
            /// </summary>
            public DateTime now;

            public OutlookTask task;

            /// <summary>
            /// Filled with IsTask on first use and reused after that; a caller may set its own
            /// filter beforehand.
            /// </summary>
            public Func<OutlookTask, bool> taskFilter;

            internal bool IsUpcomingWithTask(OutlookAppointment a)
            {
                // Null appointments and those without a task order never match.
                if (a != null && a.AgendaEnd >= now && a.AgendaTaskOrder != null)
                {
                    return a.AgendaTaskOrder.Any(taskFilter ?? (taskFilter = IsTask));
                }

                return false;
            }

            internal bool IsTask(OutlookTask t)
            {
                // Compares ids ignoring case, and a null t matches only when task.Id is null too;
                // task itself must be set before this runs.
                return string.Equals(t?.Id, task.Id, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Matches tasks whose ids are in the removed list.
        /// </summary>
        private sealed class GoneTaskFilter
        {
            /// <summary>
            /// Ids are compared ignoring case, so "ABC" and "abc" name the same task; the list must
            /// be set before either filter runs.
            /// </summary>
            public List<string> gone;

            internal bool IsGone(OutlookTask t)
            {
                return t != null && gone.Contains(t.Id, StringComparer.OrdinalIgnoreCase);
            }

            internal bool IsGoneFromOrder(OutlookTask t)
            {
                // Applies exactly the same test as IsGone.
                return t != null && gone.Contains(t.Id, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>The next working day of a task set, asked of the planner once a set per run.</summary>
        private DateTime ResolveNextWorkingDay(int? taskSetId, Dictionary<int, DateTime> cache)
        {
            // The holder carries a reference to the caller's dictionary, so a value added during
            // this lookup stays there for the next card of the same run.
            var cacheHolder = new WorkingDayCache { nextWorkingDayCache = cache };
            // A new helper is built for each call; only planner and the cache take part in the
            // lookup.
            return new NextWorkingDayDefer { window = this, today = DateTime.Today, planner = Planner.Singleton }
                .NextWorkingDay(taskSetId, ref cacheHolder);
        }

        /// <summary>The start of a task set's next working week, asked of the planner once a set per run.</summary>
        private DateTime ResolveNextWeekStart(int? taskSetId, Dictionary<int, DateTime> cache)
        {
            var cacheHolder = new WeekStartCache { nextWeekStartCache = cache };
            return new NextWeekDefer { window = this, today = DateTime.Today, planner = Planner.Singleton }
                .NextWeekStart(taskSetId, ref cacheHolder);
        }

        /// <summary>
        /// Wraps the shared cache so it can be passed by ref; copying the struct copies only the
        /// reference, and the dictionary stays shared.
        /// </summary>
        private struct WorkingDayCache
        {
            public Dictionary<int, DateTime> nextWorkingDayCache;
        }

        private struct WeekStartCache
        {
            public Dictionary<int, DateTime> nextWeekStartCache;
        }

        /// <summary>
        /// Bulk defer to the next working day of each card's task set.
        /// </summary>
        private sealed class NextWorkingDayDefer
        {
            public AgendaWindow window;

            public DateTime today;

            public Planner planner;

            /// <summary>
            /// Builds the defer context from where the card sits on the board and its start and due
            /// dates. The card's own dates are used first, falling back to the normalized dates of
            /// the underlying Outlook item.
            /// </summary>
            internal BulkDeferContext ToContext(TaskCardViewModel card)
            {
                TaskPlacement placement = window._board.LocateCard(card);
                DateTime? start = card.StartDate ?? NormalizeOutlookDate(card.Source.StartDate);
                return new BulkDeferContext(card, placement, start, card.DueDate ?? NormalizeOutlookDate(card.Source.DueDate));
            }

            /// <summary>
            /// A card with no start date has not started. Otherwise only the date part is compared,
            /// so a start of today at 17:00 counts as started.
            /// </summary>
            internal bool HasStarted(BulkDeferContext context)
            {
                if (context.OriginalStart.HasValue)
                {
                    return context.OriginalStart.Value.Date <= today;
                }

                return false;
            }

            internal DateTime NextWorkingDay(int? taskSetId, ref WorkingDayCache cache)
            {
                // A null set id and set 0 share key 0, so whichever is asked first fixes the
                // cached value for both.
                int key = taskSetId ?? 0;
                // Example: three cards in set 5 cause one planner call, and the second and third
                // cards read the cached date.
                if (!cache.nextWorkingDayCache.TryGetValue(key, out DateTime value))
                {
                    value = planner.GetNextWorkingDayForTaskSet(taskSetId);
                    cache.nextWorkingDayCache[key] = value;
                }

                return value;
            }
        }

        /// <summary>
        /// Bulk defer to the start of the next working week of each card's task set.
        /// </summary>
        private sealed class NextWeekDefer
        {
            public AgendaWindow window;

            public DateTime today;

            public Planner planner;

            /// <summary>
            /// Same context as the working-day defer: the card's dates first, then the normalized
            /// dates of the source item.
            /// </summary>
            internal BulkDeferContext ToContext(TaskCardViewModel card)
            {
                TaskPlacement placement = window._board.LocateCard(card);
                DateTime? start = card.StartDate ?? NormalizeOutlookDate(card.Source.StartDate);
                return new BulkDeferContext(card, placement, start, card.DueDate ?? NormalizeOutlookDate(card.Source.DueDate));
            }

            /// <summary>
            /// Same rule as the working-day defer: no start date means not started, and only the
            /// date part is compared with today.
            /// </summary>
            internal bool HasStarted(BulkDeferContext context)
            {
                if (context.OriginalStart.HasValue)
                {
                    return context.OriginalStart.Value.Date <= today;
                }

                return false;
            }

            internal DateTime NextWeekStart(int? taskSetId, ref WeekStartCache cache)
            {
                // Uses the same caching as NextWorkingDay, with null and 0 both keyed as 0; the
                // planner is asked only on a miss.
                int key = taskSetId ?? 0;
                if (!cache.nextWeekStartCache.TryGetValue(key, out DateTime value))
                {
                    value = planner.GetNextWorkingWeekStartForTaskSet(taskSetId);
                    cache.nextWeekStartCache[key] = value;
                }

                return value;
            }
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;

namespace MyPA.Board
{
    /// <summary>
    /// One predicate over a task, so that every grid surface gets the same
    /// answer to whether a task is shown.
    ///
    /// The account and category wells narrow the view; the alert mode is a
    /// further, separate selection within it rather than one slot competing
    /// with those wells for priority - so either can be worked in any order,
    /// and a category stays chosen when you temporarily look at alerts only.
    /// </summary>
    public sealed class BoardTaskFilter
    {
        /// <summary>
        /// Matches the value the status column uses for a finished task; a complete task is never
        /// overdue.
        /// </summary>
        private const int StatusComplete = 2;

        private readonly HashSet<string> _outOfTimeIds;
        private readonly HashSet<string> _reviewIds;

        // The Out-of-Time and Review sets are passed in rather than looked up,
        // so this stays a pure function of its inputs - no dependency on the
        // Board's plan or on Outlook.
        public BoardTaskFilter(
            string accountEntryId = null,
            string category = null,
            bool categoryIsAll = true,
            bool categoryIsNone = false,
            BoardAlertMode alertMode = BoardAlertMode.All,
            string searchText = null,
            IReadOnlyCollection<string> outOfTimeIds = null,
            IReadOnlyCollection<string> reviewIds = null,
            DateTime? today = null)
        {
            AccountEntryId = accountEntryId;
            Category = category;
            CategoryIsAll = categoryIsAll;
            CategoryIsNone = categoryIsNone;
            AlertMode = alertMode;
            SearchText = searchText;
            Today = (today ?? DateTime.Today).Date;

            // Ids are compared ignoring case, and a null set becomes empty, so no task is then out
            // of time or under review.
            _outOfTimeIds = new HashSet<string>(outOfTimeIds ?? None, StringComparer.OrdinalIgnoreCase);
            _reviewIds = new HashSet<string>(reviewIds ?? None, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or empty means every account. A task with no account of its own
        /// is compared as the empty account.
        /// </summary>
        public string AccountEntryId { get; }

        public string Category { get; }
        public bool CategoryIsAll { get; }

        /// <summary>
        /// Tasks with no category at all - not "tasks in a category called
        /// None". The wells offer it, so the filter has to honour it; testing
        /// <see cref="CategoryIsAll"/> alone would let None drop through and
        /// show everything, which is exactly what it does not mean.
        /// </summary>
        public bool CategoryIsNone { get; }

        public BoardAlertMode AlertMode { get; }
        public string SearchText { get; }
        public DateTime Today { get; }

        public bool IsOutOfTime(OutlookTask task) => task != null && task.Id != null && _outOfTimeIds.Contains(task.Id);
        public bool RequiresConfirmation(OutlookTask task) => task != null && task.Id != null && _reviewIds.Contains(task.Id);

        public bool Matches(OutlookTask task)
        {
            if (task == null) return false;
            // Every test must pass; a null task is never shown, whatever the other settings.
            return MatchesAccount(task) && MatchesCategory(task) && MatchesSearch(task) && MatchesAlertMode(task);
        }

        public bool MatchesAccount(OutlookTask task) =>
            string.IsNullOrEmpty(AccountEntryId) ||
            string.Equals(task?.AccountEntryId ?? string.Empty, AccountEntryId, StringComparison.OrdinalIgnoreCase);

        // A task can carry more than one category; a filter on one of them
        // should still turn that task up.
        public bool MatchesCategory(OutlookTask task)
        {
            // All wins over None and over the named category, so a stale Category value is ignored
            // while All is set.
            if (CategoryIsAll) return true;

            var categories = task?.Category;
            // None matches only a blank or whitespace category field; a named Category is not
            // consulted.
            if (CategoryIsNone) return string.IsNullOrWhiteSpace(categories);
            if (string.IsNullOrWhiteSpace(categories)) return false;

            // Both separators are accepted and each part is trimmed, so "Work; Home" matches a
            // filter on "Home".
            foreach (var part in categories.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(part.Trim(), Category, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        public bool MatchesSearch(OutlookTask task)
        {
            // A blank search box shows everything rather than nothing.
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            if (task == null) return false;

            // The subject, and for email the sender.
            return Contains(task.Title, SearchText) || Contains(task.SenderName, SearchText);
        }

        public bool MatchesAlertMode(OutlookTask task)
        {
            if (task == null) return false;

            switch (AlertMode)
            {
                // Red and amber modes test one set each; an id in both sets passes either mode.
                case BoardAlertMode.RedOnly:   return IsOutOfTime(task);
                case BoardAlertMode.AmberOnly: return RequiresConfirmation(task);

                case BoardAlertMode.AlertsOnly:
                    // Alerts covers both sets plus cards with a due date and no estimate.
                    return IsOutOfTime(task) || RequiresConfirmation(task) || IsDurationMissing(task);

                case BoardAlertMode.HighPriorityOrDueToday:
                    // Compared against the filter's Today, fixed when the filter was built, not
                    // the current clock.
                    return IsHighPriority(task) || IsDueOn(task, Today);

                case BoardAlertMode.EmailsOlderThan7Days:  return IsEmailOlderThan(task, TimeSpan.FromDays(7));
                case BoardAlertMode.EmailsOlderThan14Days: return IsEmailOlderThan(task, TimeSpan.FromDays(14));

                // All, and any mode added later without a case here, shows every task.
                default: return true;
            }
        }

        /// <summary>
        /// Only priority value 2 counts as high.
        /// </summary>
        public static bool IsHighPriority(OutlookTask task) => task != null && task.Priority == 2;

        /// <summary>A real due date - one that means something to a person reading it.</summary>
        public static bool HasDueDate(OutlookTask task) => Normalize(task?.DueDate) != null;

        /// <summary>A due date and no estimate to match it.</summary>
        public static bool IsDurationMissing(OutlookTask task) => task != null && HasDueDate(task) && task.EstimatedMinutes <= 0;

        // Outlook uses sentinel values for "no due date". Treating any of those
        // as real due dates flags every unscheduled task as overdue.
        public static bool IsOverdue(OutlookTask task, DateTime today)
        {
            if (task == null || task.Status == StatusComplete) return false;
            var due = Normalize(task.DueDate);
            // Strictly before today, so a task due today is not overdue.
            return due != null && due.Value < today.Date;
        }
        public static bool IsDueOn(OutlookTask task, DateTime date)
        {
            var due = Normalize(task?.DueDate);
            return due != null && due.Value == date.Date;
        }

        public static bool IsEmailTask(OutlookTask task) =>
            task != null && (task.Type == OutlookTaskType.ReceivedEmail || task.Type == OutlookTaskType.SentEmail);

        /// <summary>
        /// Only email cards, aged from when they were created.
        /// </summary>
        public static bool IsEmailOlderThan(OutlookTask task, TimeSpan age)
        {
            if (!IsEmailTask(task)) return false;

            var created = Normalize(task.CreatedDate);
            // Measured from the machine's today rather than the filter's Today. With age of 7 days
            // on the 15th, an email created on or before the 8th counts.
            return created != null && created.Value <= DateTime.Today.Subtract(age);
        }

        private static readonly IReadOnlyCollection<string> None = Array.Empty<string>();

        /// <summary>
        /// The date part of a real date, or null for the "no date" sentinels:
        /// <see cref="DateTime.MinValue"/> and anything before 1900 or from 2100 on.
        /// </summary>
        private static DateTime? Normalize(DateTime? value)
        {
            if (value == null) return null;

            var d = value.Value;
            // Year 1900 is kept and 2100 is dropped, so 31 Dec 2099 is the last real date.
            if (d == DateTime.MinValue || d.Year < 1900 || d.Year >= 2100) return null;

            return d.Date;
        }

        private static bool Contains(string haystack, string needle) =>
            !string.IsNullOrEmpty(haystack) &&
            haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

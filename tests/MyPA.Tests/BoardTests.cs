/*
 * Exercises the Task Board's card filter and its column clear-out. BoardTaskFilter is built from
 * an account, a category well with its All and None switches, an alert mode, a search term, the
 * out-of-time and review id lists, and today's date; Matches then decides each card, and IsOverdue
 * is checked on its own. BoardClearOut.Select splits the cards dated before a cut-off day into
 * tasks and messages, and reports counts and the oldest date. Dates are taken relative to
 * DateTime.Today, so the cases hold on whatever day they run.
 */
using System;
using System.Linq;
using MyPA.Board;
using Xunit;

namespace MyPA.Tests
{
    public class BoardTests
    {
        private static readonly DateTime Today = DateTime.Today;

        // Outlook's "no date".
        private static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        /// <summary>
        /// The helper sets no estimate, a due date of NoDate and a creation date of today; each
        /// case changes only the fields it tests.
        /// </summary>
        private static OutlookTask Task(string id, string title = "Task", string account = "A", string category = null) => new OutlookTask
        {
            Id = id,
            Title = title,
            AccountEntryId = account,
            Category = category,
            DueDate = NoDate,
            CreatedDate = Today,
        };

        // ---- Task Board filter, as the board builds it from its wells, alert mode and search ----

        [Fact]
        public void TheBoardShowsOnlyCardsInItsAccountCategorySearchAndAlertMode()
        {
            // Account "a" matches cards with account "A", and out-of-time id "T1" matches t1, so
            // both comparisons ignore case.
            var filter = new BoardTaskFilter("a", "home", false, false, BoardAlertMode.AlertsOnly, "ann",
                new[] { "T1" }, new[] { "t2" }, Today);
            var outOfTime = Task("t1", "Call Ann", category: "Work; Home");
            var review = Task("t2", "Reply", category: "Home");
            review.SenderName = "Ann Lee";
            var noEstimate = Task("t3", "Ann's notes", category: "home");
            noEstimate.DueDate = Today;

            // t4 fits the account, category and search but has neither an alert id nor a due date,
            // so AlertsOnly drops it. The B-account card, the Homework card (a whole category must
            // match, not a substring), Call Bob (no "ann" anywhere) and null are dropped too. The
            // review card is kept by its sender name, and "home" matches within "Work; Home".
            var shown = new[]
            {
                outOfTime, review, noEstimate,
                Task("t1", "Call Ann", account: "B", category: "Home"),
                Task("t2", "Call Ann", category: "Homework"),
                Task("t2", "Call Bob", category: "Home"),
                Task("t4", "Ann plain", category: "Home"),
                null,
            }.Where(filter.Matches).ToList();

            Assert.Equal(new[] { outOfTime, review, noEstimate }, shown);
        }

        /// <summary>
        /// Priority 2 passes HighPriorityOrDueToday on its own; priority 1 passes only when due
        /// today, not tomorrow.
        /// </summary>
        [Theory]
        [InlineData(BoardAlertMode.RedOnly, "out", 0, null, 0, null, true)]
        [InlineData(BoardAlertMode.RedOnly, "rev", 0, null, 0, null, false)]
        [InlineData(BoardAlertMode.AmberOnly, "REV", 0, null, 0, null, true)]
        // Alerts also take a card with a due date and no estimate, but not one with neither.
        [InlineData(BoardAlertMode.AlertsOnly, "x", 0, 3, 0, null, true)]
        [InlineData(BoardAlertMode.AlertsOnly, "x", 0, 3, 30, null, false)]
        [InlineData(BoardAlertMode.AlertsOnly, "x", 0, null, 0, null, false)]
        [InlineData(BoardAlertMode.HighPriorityOrDueToday, "x", 2, null, 0, null, true)]
        [InlineData(BoardAlertMode.HighPriorityOrDueToday, "x", 1, 0, 0, null, true)]
        [InlineData(BoardAlertMode.HighPriorityOrDueToday, "x", 1, 1, 0, null, false)]
        // Old email only, aged from when it was made.
        [InlineData(BoardAlertMode.EmailsOlderThan7Days, "x", 0, null, 0, 7, true)]
        [InlineData(BoardAlertMode.EmailsOlderThan7Days, "x", 0, null, 0, 6, false)]
        [InlineData(BoardAlertMode.EmailsOlderThan7Days, "x", 0, null, 30, null, false)]
        public void EachAlertModeLetsThroughItsOwnCards(BoardAlertMode mode, string id, int priority, int? dueInDays,
            int estimate, int? emailDaysOld, bool shown)
        {
            var filter = new BoardTaskFilter(alertMode: mode, outOfTimeIds: new[] { "out" }, reviewIds: new[] { "rev" }, today: Today);
            var task = Task(id);
            task.Priority = priority;
            task.EstimatedMinutes = estimate;
            if (dueInDays.HasValue) task.DueDate = Today.AddDays(dueInDays.Value);
            task.Type = emailDaysOld.HasValue ? OutlookTaskType.ReceivedEmail : OutlookTaskType.Loose;
            // Cards that are not email are dated 30 days back, so only their type keeps them out
            // of EmailsOlderThan7Days. The 15:00 hour checks that a card made seven calendar days
            // ago counts as old whatever time the test runs.
            task.CreatedDate = Today.AddDays(-(emailDaysOld ?? 30)).AddHours(15);

            Assert.Equal(shown, filter.Matches(task));
        }

        [Theory]
        // "None" means no category at all, and "All" wins over a stale category.
        [InlineData(null, false, true, "  ", true)]
        [InlineData(null, false, true, "Work", false)]
        [InlineData("Gone", true, false, "Work", true)]
        [InlineData("Home", false, false, null, false)]
        public void TheCategoryWellsAllAndNone(string category, bool all, bool none, string taskCategories, bool shown)
        {
            // A category of only spaces counts as none, and a card with no category fails a named
            // well.
            var filter = new BoardTaskFilter(category: category, categoryIsAll: all, categoryIsNone: none);

            Assert.Equal(shown, filter.Matches(Task("t", category: taskCategories)));
        }

        [Theory]
        [InlineData(-1, 0, true)]
        [InlineData(0, 0, false)]
        [InlineData(-1, 2, false)]
        [InlineData(null, 0, false)]
        public void OnlyAnUnfinishedTaskDueBeforeTodayIsOverdue(int? dueInDays, int status, bool overdue)
        {
            var task = Task("t");
            task.Status = status;
            // The 9:00 due time shows that only the date is compared. Status 2 (complete) keeps a
            // past-due card from being overdue, and the NoDate due date is never overdue.
            if (dueInDays.HasValue) task.DueDate = Today.AddDays(dueInDays.Value).AddHours(9);

            Assert.Equal(overdue, BoardTaskFilter.IsOverdue(task, Today));
        }

        // ---- Column clear-out: what the cut-off picks, as the clear-out window recounts ----

        [Fact]
        public void ClearOutTakesWhatIsDatedBeforeTheCutOffDaySplittingMailFromTasks()
        {
            // The cut-off falls at 18:00, but selection stops at the start of that day: a card
            // made at 23:00 the day before is taken, and one made at midnight on the cut-off day
            // is not.
            var cutoff = new DateTime(2026, 12, 10, 18, 0, 0);
            OutlookTask Made(string id, DateTime created, int status = 0, OutlookTaskType type = OutlookTaskType.Loose) =>
                new OutlookTask { Id = id, CreatedDate = created, Status = status, Type = type };
            var oldDone = Made("old", new DateTime(2026, 11, 2), status: 2);
            var dayBefore = Made("before", new DateTime(2026, 12, 9, 23, 0, 0), status: 2);
            var mail = Made("mail", new DateTime(2026, 12, 1), type: OutlookTaskType.SentEmail);
            // No creation date: the last change stands in for it.
            var modified = Made("modified", DateTime.MinValue);
            modified.LastModified = new DateTime(2026, 12, 3);

            // The NoDate card is counted in Undated rather than selected, and the card with a null
            // id and the null entry are skipped. The SentEmail card goes to Messages. The
            // unfinished cards make AnyIncomplete true, and Oldest is the earliest date taken, 2
            // November.
            ClearOutSelection selection = BoardClearOut.Select(new[]
            {
                oldDone, dayBefore, mail, modified,
                Made("cutoff day", new DateTime(2026, 12, 10)),
                Made("undated", NoDate), Made(null, new DateTime(2026, 1, 1)), null,
            }, cutoff);

            Assert.Equal(new[] { oldDone, dayBefore, modified }, selection.Tasks);
            Assert.Equal(new[] { mail }, selection.Messages);
            Assert.True(selection.AnyIncomplete);
            Assert.Equal(1, selection.Undated);
            Assert.Equal(new DateTime(2026, 11, 2), selection.Oldest);
        }

        [Theory]
        // By completion: the completion date, or failing it the last change.
        [InlineData("2026-12-01", "2026-12-20", true)]
        [InlineData(null, "2026-12-01", true)]
        [InlineData("2026-12-20", "2026-12-01", false)]
        public void ClearOutByCompletionDatesFromWhenItWasDone(string completed, string modified, bool selected)
        {
            var task = new OutlookTask
            {
                Id = "t",
                Status = 2,
                CreatedDate = new DateTime(2026, 1, 1),
                DateCompleted = completed == null ? (DateTime?)null : DateTime.Parse(completed),
                LastModified = DateTime.Parse(modified),
            };

            // With byCompletion, the completion date decides even when the last change is later,
            // and the January creation date plays no part. Every case is complete, so
            // AnyIncomplete stays false.
            ClearOutSelection selection = BoardClearOut.Select(new[] { task }, new DateTime(2026, 12, 10), byCompletion: true);

            Assert.Equal(selected, selection.Any);
            Assert.False(selection.AnyIncomplete);
        }
    }
}

/*
 * Checks how a replan's leftovers become alerts. PlanAlerts.From sorts out-of-time and review
 * tasks into id lists. PlanOutcome.For turns the counts into a summary or headline.
 * AlertsWindowDecision.ShouldShow decides whether the alerts window comes up, from an occasion,
 * whether the planner is on screen, whether there are alerts, and when the window last showed. The
 * times are fixed UTC values, so the cooldown arithmetic does not depend on the clock.
 */
using System;
using MyPA.Planning;
using Xunit;

namespace MyPA.Tests
{
    public class AlertsTests
    {
        private static readonly DateTime NowUtc = new DateTime(2026, 12, 9, 14, 0, 0, DateTimeKind.Utc);
        private static readonly TimeSpan Cooldown = TimeSpan.FromHours(3);

        /// <summary>
        /// The default estimate of 30 minutes counts as a duration; pass 0 to make a task that
        /// lands among the no-duration ids.
        /// </summary>
        private static OutlookTask Task(string id, int estimate = 30) => new OutlookTask { Id = id, EstimatedMinutes = estimate };

        // ---- After a replan: what the pass could not plan, and whether the alerts window comes up ----

        [Fact]
        public void AReplansAlertsAreCountedOnceAndInterruptOnlyAfterTheCooldown()
        {
            // The same id in another case, the null task and the empty id leave one out-of-time
            // id. In the second list, r1, which has an estimate, needs review; r2, with 0 minutes,
            // has no duration; and the task with no id is dropped. Total is 4 against three ids,
            // so the final 1 is counted into it.
            PlanAlerts alerts = PlanAlerts.From(
                new[] { Task("t1"), Task("T1"), null, Task("") },
                new[] { Task("r1"), Task("r2", estimate: 0), Task(null, estimate: 0) },
                1);

            Assert.Equal(new[] { "t1" }, alerts.OutOfTimeIds);
            Assert.Equal(new[] { "r1" }, alerts.NeedsReviewIds);
            Assert.Equal(new[] { "r2" }, alerts.NoDurationIds);
            Assert.Equal(4, alerts.Total);
            Assert.Equal(3, alerts.Interrupting);
            Assert.Equal(3, alerts.OnTheBoard);
            // 90 minutes over 3 tasks reads as 1.5 hours.
            Assert.Equal("Planned out 3 tasks totalling 1.5 hours.", PlanOutcome.For(true, true, alerts, 3, 90, 1).Summary);

            // Shown two hours ago under a three-hour cooldown, the window stays quiet; shown
            // exactly three hours ago, it shows again, so the end of the cooldown counts as over.
            Assert.False(AlertsWindowDecision.ShouldShow(false, false, alerts.Interrupting > 0, NowUtc, NowUtc.AddHours(-2), Cooldown));
            Assert.True(AlertsWindowDecision.ShouldShow(false, false, alerts.Interrupting > 0, NowUtc, NowUtc.AddHours(-3), Cooldown));
        }

        [Theory]
        // The planner on screen silences even an occasion; an occasion otherwise always shows.
        [InlineData(true, true, true, null, false)]
        [InlineData(true, false, false, 0.5, true)]
        [InlineData(false, false, false, null, false)]
        [InlineData(false, false, true, null, true)]
        public void TheAlertsWindowShowsForAnOccasionOrForAlertsNotShownLately(bool occasion, bool plannerOnScreen,
            bool hasAlerts, double? shownHoursAgo, bool shows)
        {
            DateTime? last = shownHoursAgo.HasValue ? NowUtc.AddHours(-shownHoursAgo.Value) : (DateTime?)null;

            Assert.Equal(shows, AlertsWindowDecision.ShouldShow(occasion, plannerOnScreen, hasAlerts, NowUtc, last, Cooldown));
        }

        [Theory]
        [InlineData(false, true, 0, 0, 0, false, "MyPA is set up and watching for work.")]
        [InlineData(true, false, 0, 2, 0, true, "2 tasks with no time needed set.")]
        [InlineData(true, false, 0, 0, 0, true, "No tasks have the time needed set.")]
        // Tasks without an estimate do not make a warning of a plan that fitted.
        [InlineData(true, true, 0, 1, 0, false, "All tasks planned in full")]
        [InlineData(true, true, 5, 1, 2, true, "5 tasks could not be planned out in full (including 2 tasks due today or overdue). 1 task with no time needed set.")]
        // When all of them are due, "including" says nothing.
        [InlineData(true, true, 2, 0, 2, true, "2 tasks could not be planned out in full.")]
        public void ThePlansOutcomeNamesWhatWentWrong(bool anyTasks, bool withDuration, int outOfTime, int noDuration,
            int dueOrOverdue, bool warning, string headline)
        {
            // Built directly from made-up ids such as o0 and n0, so only their counts reach the
            // headline.
            var alerts = new PlanAlerts(Ids("o", outOfTime), Array.Empty<string>(), Ids("n", noDuration), 0);

            PlanOutcome outcome = PlanOutcome.For(anyTasks, withDuration, alerts, 3, 90, dueOrOverdue);

            Assert.Equal(warning, outcome.IsWarning);
            Assert.Equal(headline, outcome.Headline);
        }

        private static string[] Ids(string prefix, int count)
        {
            var ids = new string[count];
            for (int i = 0; i < count; i++) ids[i] = prefix + i;
            return ids;
        }
    }
}

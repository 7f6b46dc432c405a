/*
 * Tests for the planning pieces around the planner: target-date windows, the day strip, time and
 * date text, free/busy maps and the meeting finder, the activity clock's work log, the write
 * queues and the Outlook drain, committing blocks to a calendar, Outlook health, and load progress
 * text. Most inputs are placed relative to one fixed Wednesday, with the working week ending on
 * Friday. The calendar and observer classes record every call in order, so the block-commit tests
 * can check the sequence of writes as well as their counts. Drain tests pass a writer delegate in
 * place of Outlook, and that delegate controls whether a write succeeds, throws or assigns an id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MyPA.Planning;
using MyPA.Tasks;
using Xunit;

namespace MyPA.Tests
{
    public class PlanningTests
    {
        // A Wednesday.
        private static readonly DateTime Wed = new DateTime(2026, 12, 9);

        /// <summary>
        /// The year defaults to the Wednesday's year, so the next-month rows pass the following
        /// year explicitly.
        /// </summary>
        private static DateTime D(int month, int day, int year = 2026) => new DateTime(year, month, day);

        // ---- Set a target date: the board's and the day plan's targets ----

        public static IEnumerable<object[]> Targets => new[]
        {
            new object[] { TaskTargetCommand.Today, D(12, 9), D(12, 9) },
            new object[] { TaskTargetCommand.Tomorrow, D(12, 10), D(12, 10) },
            new object[] { TaskTargetCommand.TodayAndTomorrow, D(12, 9), D(12, 10) },
            new object[] { TaskTargetCommand.ThisWeek, D(12, 9), D(12, 11) },
            new object[] { TaskTargetCommand.NextWeek, D(12, 14), D(12, 18) },
            new object[] { TaskTargetCommand.ThisWeekAndWeekend, D(12, 9), D(12, 13) },
            new object[] { TaskTargetCommand.ThisWeekend, D(12, 12), D(12, 13) },
            new object[] { TaskTargetCommand.NextWeekAndWeekend, D(12, 14), D(12, 20) },
            new object[] { TaskTargetCommand.EndOfNextWeek, null, D(12, 18) },
            new object[] { TaskTargetCommand.ThisMonth, D(12, 9), D(12, 31) },
            new object[] { TaskTargetCommand.NextMonth, D(1, 1, 2027), D(1, 31, 2027) },
        };

        [Theory]
        [MemberData(nameof(Targets))]
        public void TargetCommandsResolveToAWindow(TaskTargetCommand command, DateTime? start, DateTime due)
        {
            // Asked on Wednesday at 15:00 with the week ending on Friday, ThisWeek runs from
            // Wednesday to Friday, NextWeek runs from the next Monday to Friday, and ThisWeekend
            // runs from Saturday to Sunday. EndOfNextWeek has no start. The expected values are
            // midnights, so the time of day is dropped.
            var schedule = TaskScheduleResolver.Resolve(command, DayOfWeek.Friday, Wed.AddHours(15));
            Assert.Equal(start, schedule.Value.Start);
            Assert.Equal(due, schedule.Value.Due);
        }

        [Fact]
        public void AChosenDateLeavesTheCardsDatesAlone()
        {
            // A specific date has no window to work out, so null comes back and the card's own
            // dates stay as they are.
            Assert.Null(TaskScheduleResolver.Resolve(TaskTargetCommand.SpecificDate, DayOfWeek.Friday, Wed));
        }

        [Theory]
        // Saturday after a Friday week: this week is due today, never before it.
        [InlineData(TaskTargetCommand.ThisWeek, 12, 12, 12)]
        // Sunday: the weekend starts today rather than yesterday.
        [InlineData(TaskTargetCommand.ThisWeekend, 13, 13, 13)]
        // Monday: next week is the following Monday, not today.
        [InlineData(TaskTargetCommand.NextWeek, 14, 21, 25)]
        public void TargetWindowsNeverRunBackwards(TaskTargetCommand command, int today, int start, int due)
        {
            // On Saturday, ThisWeek's Friday has passed, so the due date is today. On Sunday, the
            // weekend starts today. On Monday, NextWeek is seven to eleven days ahead, not this
            // week.
            var schedule = TaskScheduleResolver.Resolve(command, DayOfWeek.Friday, D(12, today)).Value;
            Assert.Equal(D(12, start), schedule.Start);
            Assert.Equal(D(12, due), schedule.Due);
        }

        [Fact]
        public void EndOfNextWeekKeepsAStartButNotPastTheDueDate()
        {
            // The fourth argument is the card's current start: Thursday is before the next Friday
            // due date and is kept, but a start after the due date is pulled back to that Friday.
            Assert.Equal(D(12, 10), TaskScheduleResolver.Resolve(TaskTargetCommand.EndOfNextWeek, DayOfWeek.Friday, Wed, D(12, 10)).Value.Start);
            Assert.Equal(D(12, 18), TaskScheduleResolver.Resolve(TaskTargetCommand.EndOfNextWeek, DayOfWeek.Friday, Wed, D(12, 30)).Value.Start);
        }

        // ---- The day strip ----

        [Fact]
        public void DayStripLetsTheBusierEntryWinWhereTheyOverlap()
        {
            var nine = Wed.AddHours(9);
            // An hour from 9:00 holds a meeting from 9:30 to 9:45 inside a task block from 9:15 to
            // 10:00, so the task block is cut in two around the meeting.
            var strip = DayStripBuilder.Build(nine, nine.AddHours(1), new[]
            {
                new DayStripInterval(nine.AddMinutes(30), nine.AddMinutes(45), DayStripKind.Meeting),
                new DayStripInterval(nine.AddMinutes(15), nine.AddMinutes(60), DayStripKind.TaskBlock),
            });

            Assert.Equal(new[] { DayStripKind.Free, DayStripKind.TaskBlock, DayStripKind.Meeting, DayStripKind.TaskBlock },
                strip.Select(s => s.Kind).ToArray());
            // Starts are fractions of the span, so 9:30 within 9:00-10:00 is 0.5, and 45 committed
            // minutes out of 60 give 0.75.
            Assert.Equal(0.5, strip[2].Start, 3);
            Assert.Equal(0.75, DayStripBuilder.CommittedFraction(strip), 3);
            // An empty span gives an empty strip even when the interval list is null.
            Assert.Empty(DayStripBuilder.Build(nine, nine, null));
        }

        // ---- Time and date text ----

        [Theory]
        [InlineData("9am", 9, 0)]
        [InlineData("0930", 9, 30)]
        [InlineData("2.15pm", 14, 15)]
        [InlineData("12am", 0, 0)]
        [InlineData("noon", 12, 0)]
        public void TimeEntryReadsAClock(string text, int hour, int minute)
        {
            // The rows show the accepted forms: a bare hour with am, four digits, "." between hour
            // and minute, 12am as midnight, and the word noon.
            Assert.Equal(new TimeSpan(hour, minute, 0), TimeEntry.Parse(text, CultureInfo.InvariantCulture));
        }

        [Theory]
        [InlineData("13pm")]
        [InlineData("9:75")]
        [InlineData("")]
        public void TimeEntryRefusesWhatIsNoTime(string text)
        {
            // Text that is not a time gives null rather than an exception, including an hour past
            // 12 with pm and 75 minutes.
            Assert.Null(TimeEntry.Parse(text, CultureInfo.InvariantCulture));
        }

        [Theory]
        [InlineData("tomorrow", 12, 10)]
        [InlineData("+3d", 12, 12)]
        [InlineData("next month", 1, 1)]
        public void DateEntryReadsWordsAndOffsets(string text, int month, int day)
        {
            // Counted from the Wednesday: tomorrow is Thursday, +3d is Saturday, and next month
            // gives the first of the next month.
            var date = DateEntry.Parse(text, Wed, CultureInfo.InvariantCulture).Value;
            Assert.Equal((month, day), (date.Month, date.Day));
        }

        // ---- Availability and the meeting finder ----

        private static AvailabilityMap DayOfFreeBusy(DateTime day, params (int slot, char code)[] marks)
        {
            // 96 codes cover a day in quarter hours, all '0' at first; slot n starts at n × 15
            // minutes, so slot 36 is 9:00 and slot 40 is 10:00.
            var codes = Enumerable.Repeat('0', 96).ToArray();
            foreach (var (slot, code) in marks) codes[slot] = code;
            return AvailabilityMap.FromFreeBusy(new string(codes), day, 15);
        }

        [Fact]
        public void MeetingFinderOffersCleanSlotsFirstAndNeverABusyOne()
        {
            // Busy 09:00-10:00, tentative 10:00-10:30.
            var map = DayOfFreeBusy(Wed, (36, '2'), (37, '2'), (38, '2'), (39, '2'), (40, '1'), (41, '1'));
            // The organiser works only on Wednesday, 9:00 to 12:00; the two null arguments are
            // left unset.
            var organiser = new OrganiserProfile(
                new Dictionary<DayOfWeek, (TimeSpan, TimeSpan)> { [DayOfWeek.Wednesday] = (TimeSpan.FromHours(9), TimeSpan.FromHours(12)) },
                null, null);
            var ann = new Party("Ann", "ann@example.org", PartyKind.Person, map, null);

            // Results step by quarter hours here. The five clean starts, 10:30 to 11:30, come
            // first; 10:00 and 10:15 touch the tentative half hour and follow them; no start whose
            // half hour reaches into 9:00-10:00 appears at all.
            var slots = SlotFinder.Find(TimeSpan.FromMinutes(30), Wed.AddHours(9), Wed.AddHours(12), organiser, new[] { ann });

            Assert.Equal(Wed.AddHours(10.5), slots[0].Start);
            Assert.True(slots.Take(5).All(s => s.IsClean));
            Assert.Equal(new[] { Wed.AddHours(10), Wed.AddHours(10.25) }, slots.Skip(5).Select(s => s.Start));
            Assert.Equal(Availability.Tentative, slots[5].Verdicts[0].Status);
        }

        [Fact]
        public void AvailabilityMapTakesTheWorstStateAndKnowsItsEdges()
        {
            // The map covers 10:00 to 11:00 in slots 40 to 43, and slot 41 (10:15) gives the worse
            // state, so that slot is reported through at; a free hour reports null, and 23:00 to
            // 01:00 runs past the day's 96 slots, so the status is unknown.
            var map = DayOfFreeBusy(Wed, (40, '2'), (41, '3'), (44, '4'));
            Assert.Equal(Availability.OutOfOffice, map.StatusOver(Wed.AddHours(10), Wed.AddHours(11), out var at));
            Assert.Equal(Wed.AddHours(10.25), at.Start);
            Assert.Equal(Availability.WorkingElsewhere, map.StatusOver(Wed.AddHours(11), Wed.AddHours(11.25), out _));
            Assert.Equal(Availability.Free, map.StatusOver(Wed.AddHours(12), Wed.AddHours(13), out at));
            Assert.Null(at);
            Assert.Equal(Availability.Unknown, map.StatusOver(Wed.AddHours(23), Wed.AddHours(25), out _));
        }

        [Fact]
        public void SomebodysOwnWordsStandInForAMissingMap()
        {
            // This party has no free/busy map, only rules read from a phrase, so the finder must
            // judge the party by those rules alone.
            var bob = new Party("Bob", "bob@example.org", PartyKind.Person, null,
                AvailabilityPhraseParser.Parse("weekday mornings, not Wednesdays", Wed));
            var thursday = Wed.AddDays(1);
            var organiser = new OrganiserProfile(new Dictionary<DayOfWeek, (TimeSpan, TimeSpan)>
            {
                [DayOfWeek.Wednesday] = (TimeSpan.FromHours(9), TimeSpan.FromHours(17)),
                [DayOfWeek.Thursday] = (TimeSpan.FromHours(9), TimeSpan.FromHours(17)),
            }, null, null);

            // With hourly steps across Wednesday and Thursday, Wednesday is excluded outright and
            // only the Thursday starts 9, 10 and 11 fit a morning.
            var slots = SlotFinder.Find(TimeSpan.FromHours(1), Wed.AddHours(9), thursday.AddHours(17), organiser, new[] { bob }, stepMinutes: 60);

            // Blocking beats permission, and a morning is all he allowed.
            Assert.Equal(new[] { 9, 10, 11 }, slots.Select(s => s.Start.Hour));
            Assert.True(slots.All(s => s.Start.Date == thursday && s.IsClean));
        }

        [Fact]
        public void AnAfternoonRangeWithPmOnlyAtTheEndEndsThatAfternoon()
        {
            // A single "pm" at the end applies to both ends, giving 14:00 to 17:00 rather than a
            // 2am start.
            var rule = Assert.Single(AvailabilityPhraseParser.Parse("2-5pm", Wed).Rules);
            Assert.Equal((TimeSpan.FromHours(14), TimeSpan.FromHours(17)), (rule.StartTime, rule.EndTime));
        }

        [Fact]
        public void TwoDaysJoinedByAndShareTheTimeThatFollows()
        {
            // The afternoon named after the second day also applies to the first, 12:00 to 18:00
            // on each.
            var rules = AvailabilityPhraseParser.Parse("Monday and Tuesday afternoon", Wed).Rules;
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday }, rules.Select(r => r.Day.Value).ToArray());
            Assert.All(rules, r => Assert.Equal((TimeSpan.FromHours(12), TimeSpan.FromHours(18)), (r.StartTime, r.EndTime)));
        }

        [Theory]
        [InlineData("Sales", false)]
        [InlineData("Product Forum", false)]
        [InlineData("All Rooms", true)]
        [InlineData("Besprechungsräume", true)]
        [InlineData("Alle lokaler", true)]
        public void OnlyAWordForRoomMakesAListOfRooms(string name, bool rooms)
        {
            // A list name counts as a list of rooms only when it contains a word for rooms;
            // department or forum names do not.
            Assert.Equal(rooms, OutlookPlanningGateway.IsRoomsListName(name));
        }

        // ---- The work log the activity clock keeps ----

        [Fact]
        public void ActivityClockLogsTenMinutesOfEmail()
        {
            var clock = new PlannerActivityClock();
            var t = Wed.AddHours(9);
            var email = new PlannerActivityState { IsActive = true, Area = PlannerActivityArea.Email, AccountEntryId = "A" };

            // The first Observe opens the stretch and nothing is logged while the minute-by-minute
            // activity goes on; the inactive state at minute 10 closes the stretch as one
            // 10-minute timer entry.
            Assert.Empty(clock.Observe(t, email));
            for (int minute = 1; minute < 10; minute++) Assert.Empty(clock.NoteActivity(t.AddMinutes(minute), email));
            var logged = clock.Observe(t.AddMinutes(10), new PlannerActivityState());

            var entry = Assert.Single(logged);
            Assert.Equal((WorkLogKind.Email, "Email", 10, "A"), (entry.Kind, entry.Title, entry.Minutes, entry.AccountEntryId));
            Assert.Equal(WorkLogSource.Timer, entry.Source);
        }

        [Fact]
        public void ActivityClockChargesAMessageToItsTaskAndEndsAtTheLastActivity()
        {
            var clock = new PlannerActivityClock();
            var t = Wed.AddHours(9);
            // The message is charged to task t1, so the entry takes the task's id, its category
            // and its title trimmed of spaces, and is logged as ticketing rather than email.
            var message = new PlannerActivityMessage("m1", "Re: budget", null, "A").ForTask("t1", " Budget ", "Finance", "A");
            clock.Observe(t, new PlannerActivityState { IsActive = true, Area = PlannerActivityArea.Email, Message = message });
            for (int minute = 1; minute <= 6; minute++) clock.NoteActivity(t.AddMinutes(minute), null);

            // Long after the last activity: the stretch ends there, not now.
            var entry = Assert.Single(clock.EndIfIdle(t.AddMinutes(30)));
            // The last activity was at minute 6, so ending at minute 30 logs 6 minutes, not 30.
            Assert.Equal((WorkLogKind.Ticketing, "Budget", "t1", "Finance", 6), (entry.Kind, entry.Title, entry.TaskId, entry.Category, entry.Minutes));
        }

        [Fact]
        public void ActivityClockKeepsNothingOfAGlance()
        {
            var clock = new PlannerActivityClock();
            var t = Wed.AddHours(9);
            clock.Observe(t, new PlannerActivityState { IsActive = true, Area = PlannerActivityArea.Planning });
            // A 45-second stretch is too short to log anything.
            Assert.Empty(clock.End(t.AddSeconds(45)));
            // A running timer keeps its own entry, so the clock does not start.
            Assert.Empty(clock.Observe(t, new PlannerActivityState { IsActive = true, TimerRunning = true, Area = PlannerActivityArea.Planning }));
            // With a timer running, Observe logs nothing and no stretch is open afterwards.
            Assert.False(clock.InStretch);
        }

        [Theory]
        [InlineData(4, true)]
        [InlineData(6, false)]
        [InlineData(-1, true)]
        [InlineData(-2, false)]
        public void WorkLogEntriesCloseTogetherAreOnePieceOfWork(int gapMinutes, bool continues)
        {
            var earlier = new WorkLogEntry { Start = Wed.AddHours(9), End = Wed.AddHours(10), Title = "Email", Kind = WorkLogKind.Email };
            var later = new WorkLogEntry { Start = Wed.AddHours(10).AddMinutes(gapMinutes), End = Wed.AddHours(11), Title = "Email", Kind = WorkLogKind.Email };
            // The rows show the rule: a gap of 4 minutes or an overlap of 1 minute still continues
            // the same work, while a 6-minute gap or a 2-minute overlap does not.
            Assert.Equal(continues, PlannerActivityClock.Continues(earlier, later));
        }

        // ---- Writing back: the queues the drain empties ----

        [Fact]
        public void TaskWritesCoalescePerKindAndGiveUpAfterFiveFailures()
        {
            var queue = new TaskWriteQueue();
            queue.Enqueue(new TaskWrite("T", TaskWriteKind.Status, 1) { IntValue = 1 });
            queue.Enqueue(new TaskWrite("T", TaskWriteKind.Duration, 1) { IntValue = 30 });
            // Task ids match ignoring case, so "t" joins "T", and the later Status write takes the
            // place of the earlier one.
            queue.Enqueue(new TaskWrite("t", TaskWriteKind.Status, 2) { IntValue = 2 });

            // The batch returns only the Status write with the later value, 2, and the Duration
            // write stays queued.
            var first = Assert.Single(queue.TakeBatch(10));
            Assert.Equal((TaskWriteKind.Status, 2), (first.Kind, first.IntValue));
            Assert.Equal(1, queue.Count);

            // Retry accepts the write again MaxAttempts - 1 times; after that it refuses, and the
            // write is counted as failed.
            for (int i = 1; i < TaskWriteQueue.MaxAttempts; i++) Assert.True(queue.Retry(first));
            Assert.False(queue.Retry(first));
            Assert.Equal(1, queue.FailedCount);
        }

        [Fact]
        public void AppointmentUpdatesFoldTogetherSoNoFieldIsLost()
        {
            var queue = new AppointmentWriteQueue();
            queue.Enqueue(new AppointmentWrite("K", "A", AppointmentWriteKind.Update, 1) { Edit = new AppointmentEdit { Subject = "Review" } });
            // Two updates for key "K": each sets a different field, so folding must keep both
            // fields and the later revision.
            queue.Enqueue(new AppointmentWrite("K", "A", AppointmentWriteKind.Update, 2) { Edit = new AppointmentEdit { Location = "Room 4" } });

            var write = Assert.Single(queue.TakeBatch(10));
            Assert.Equal(("Review", "Room 4", 2L), (write.Edit.Subject, write.Edit.Location, write.Revision));
            // A change of subject or location changes the invitation; a change of categories alone
            // does not.
            Assert.True(write.Edit.ChangesInvitation);
            Assert.False(new AppointmentEdit { Categories = "Red" }.ChangesInvitation);

            // A failed update put back behind a newer one still hands its fields on.
            queue.Enqueue(new AppointmentWrite("K", "A", AppointmentWriteKind.Update, 3) { Edit = new AppointmentEdit { BusyStatus = 2 } });
            // The failed write goes back behind revision 3, yet the write found for "k" (matched
            // ignoring case) keeps the earlier subject as well as the new busy status.
            Assert.True(queue.Retry(write));
            Assert.Equal(("Review", 2), (queue.PeekFirstFor("k").Edit.Subject, queue.PeekFirstFor("k").Edit.BusyStatus));
        }

        [Fact]
        public void TheDrainWritesTheLatestEditOnceAndWaitsOutABusyOutlook()
        {
            var store = new PlanningStore();
            var task = new OutlookTask { Id = "T1", Title = "Report" };
            var busy = true;
            var written = new List<int>();
            var drain = new OutlookDrain(store, null, (t, w) =>
            {
                // While busy is set, every write throws a COMException with this HRESULT, which
                // the test treats as Outlook being busy.
                if (busy) throw new System.Runtime.InteropServices.COMException("busy", unchecked((int)0x80010001));
                written.Add(w.IntValue);
                return true;
            }) { Pacing = new WritePacing { RestShare = 0 } };

            drain.ApplyTaskEdit(task, new TaskWrite(task.Id, TaskWriteKind.Status) { IntValue = 1 });
            drain.ApplyTaskEdit(task, new TaskWrite(task.Id, TaskWriteKind.Status) { IntValue = 2 });
            // The two Status edits fold into one, and nothing is written while Outlook is busy.
            Assert.Equal(0, drain.DrainWrites());
            // A busy Outlook is waited for, not counted against the write.
            Assert.Equal(0, drain.Writes.PeekFirstFor("T1").Attempts);

            busy = false;
            // Once Outlook answers, one write goes through, carrying only the latest value, 2, and
            // the store entry loses its pending mark.
            Assert.Equal(1, drain.DrainWrites());
            Assert.Equal(new[] { 2 }, written);
            Assert.False(store.GetTaskEntry("T1").HasPendingLocalChange);
        }

        [Fact]
        public void FlushingANewTaskWritesTheEditsQueuedBehindItsCreate()
        {
            var store = new PlanningStore();
            var written = new List<TaskWriteKind>();
            var drain = new OutlookDrain(store, null, (t, w) =>
            {
                // The writer gives the task its Outlook id only when it performs the create, so
                // the status edit queued earlier depends on the create being written first.
                if (w.Kind == TaskWriteKind.Create) t.Id = "T1";
                written.Add(w.Kind);
                return true;
            });

            var task = drain.CreateTask(new OutlookTask { Title = "Report" });
            drain.ApplyTaskEdit(task, new TaskWrite(task.Id, TaskWriteKind.Status) { IntValue = 2 });

            // Flushing the new task writes the create and then the status edit within the
            // one-second limit.
            Assert.True(drain.FlushTask(task.Id, TimeSpan.FromSeconds(1)));
            Assert.Equal(new[] { TaskWriteKind.Create, TaskWriteKind.Status }, written.ToArray());
        }

        // ---- Committing a plan's blocks to a calendar ----

        private sealed class Calendar : IBlockCalendar
        {
            /// <summary>
            /// Log keeps each call in order; Named is what NamedBlocksAfter returns, block id to
            /// entry ids; an Update on an entry in Missing reports NotFound.
            /// </summary>
            public readonly List<string> Log = new List<string>();
            public Dictionary<string, IReadOnlyList<string>> Named = new Dictionary<string, IReadOnlyList<string>>();
            public HashSet<string> Missing = new HashSet<string>();

            public IReadOnlyDictionary<string, IReadOnlyList<string>> NamedBlocksAfter(DateTime after) => Named;
            public string Create(PlannedBlock block) { Log.Add("create " + block.BlockId); return "new-" + block.BlockId; }
            public BlockUpdateResult Update(string entryId, PlannedBlock block)
            {
                Log.Add("update " + entryId);
                return Missing.Contains(entryId) ? BlockUpdateResult.NotFound : BlockUpdateResult.Written;
            }
            public bool Delete(string entryId) { Log.Add("delete " + entryId); return true; }
            public TrimResult Trim(string entryId, DateTime end) { Log.Add("trim " + entryId); return TrimResult.Trimmed; }
        }

        private sealed class Observer : IBlockWriteObserver
        {
            /// <summary>
            /// Records each callback with its entry id, so the test can compare it with the
            /// calendar's log.
            /// </summary>
            public readonly List<string> Seen = new List<string>();
            public void Created(PlannedBlock block, string entryId) => Seen.Add("created " + entryId);
            public void Updated(PlannedBlock block, string entryId) => Seen.Add("updated " + entryId);
            public void Deleted(string entryId) => Seen.Add("deleted " + entryId);
            public void Trimmed(string entryId, DateTime end, bool removed) => Seen.Add("trimmed " + entryId);
        }

        /// <summary>
        /// A one-hour block on the Wednesday, starting at the given hour.
        /// </summary>
        private static PlannedBlock Block(string id, int hour) =>
            new PlannedBlock { BlockId = id, Subject = "Work " + id, Start = Wed.AddHours(hour), End = Wed.AddHours(hour + 1) };

        [Fact]
        public void ABlockCommitWritesOnlyWhatChanged()
        {
            var same = Block("same", 9);
            var moved = Block("moved", 10);
            var fresh = Block("fresh", 11);
            // The blocks here fall into four cases: a matching content hash leaves "same"
            // unchanged, an old hash makes "moved" an update, "fresh" has no entry and is created,
            // and "gone" has no planned block and is deleted.
            var existing = new[]
            {
                new ExistingBlock { EntryId = "e-same", BlockId = "same", ContentHash = same.ContentHash },
                new ExistingBlock { EntryId = "e-moved", BlockId = "moved", ContentHash = "old" },
                new ExistingBlock { EntryId = "e-gone", BlockId = "gone", ContentHash = "x" },
            };

            // The trim for "e-gone" is dropped because that entry is being deleted, so only the
            // trim for "e-running" stays.
            var plan = BlockCommitPlan.Build(new[] { same, moved, fresh }, existing,
                new[] { new BlockTrim { EntryId = "e-running", End = Wed.AddHours(8.5) }, new BlockTrim { EntryId = "e-gone" } });

            // WriteCount counts the four writes and leaves out the unchanged block.
            Assert.Equal((1, 1, 1, 1, 1), (plan.Unchanged, plan.Creates.Count, plan.Updates.Count, plan.Deletes.Count, plan.Trims.Count));
            Assert.Equal(4, plan.WriteCount);

            var calendar = new Calendar();
            var observer = new Observer();
            var timed = 0;
            var outcome = BlockCommitApplier.Apply(calendar, plan, Wed, _ => timed++, observer);

            // The writes go in the order delete, update, create, trim, and each write triggers one
            // observer callback and one timing callback.
            Assert.Equal(new[] { "delete e-gone", "update e-moved", "create fresh", "trim e-running" }, calendar.Log);
            Assert.Equal(new[] { "deleted e-gone", "updated e-moved", "created new-fresh", "trimmed e-running" }, observer.Seen);
            Assert.Equal((1, 2, 1), (outcome.Created, outcome.Updated, outcome.Deleted));
            Assert.True(outcome.PictureHolds);
            Assert.Equal(4, timed);
        }

        [Fact]
        public void ABlockCommitRemakesMissingBlocksAndAdoptsOnesAlreadyThere()
        {
            // The pinned block is written to the entry it names, even though that entry carries
            // another block id.
            var pinned = Block("p", 9);
            pinned.PinnedEntryId = "e-running";
            var lost = Block("lost", 10);
            var copied = Block("copied", 11);
            var plan = BlockCommitPlan.Build(new[] { pinned, lost, copied }, new[]
            {
                new ExistingBlock { EntryId = "e-lost", BlockId = "lost", ContentHash = "old" },
                new ExistingBlock { EntryId = "e-running", BlockId = "other", ContentHash = "old" },
            });
            // Updating "e-lost" reports NotFound, so the lost block is created again; two entries
            // already carry the "copied" block id, so one is deleted and the other is updated and
            // adopted.
            var calendar = new Calendar { Missing = { "e-lost" } };
            calendar.Named["copied"] = new[] { "c1", "c2" };

            var outcome = BlockCommitApplier.Apply(calendar, plan, Wed, null, null);

            Assert.Equal(new[] { "update e-running", "update e-lost", "create lost", "delete c2", "update c1" }, calendar.Log);
            Assert.Equal((1, 1, 1, 1), (outcome.Unexpected, outcome.Created, outcome.Adopted, outcome.Repaired));
            Assert.False(outcome.PictureHolds);
            // A plan built from nulls has nothing to write.
            Assert.Equal(0, BlockCommitApplier.Apply(calendar, BlockCommitPlan.Build(null, null), Wed).WriteCount);
        }

        // ---- Outlook's health, as the drain and the status line read it ----

        [Fact]
        public void ThreeSetbacksTakeOutlookOfflineAndOnlyAProbeGetsThrough()
        {
            var health = new OutlookHealth(backoffBase: TimeSpan.FromSeconds(30));
            var now = new DateTime(2026, 12, 9, 9, 0, 0, DateTimeKind.Utc);
            // Two abandoned calls make the health state Degraded; a third makes it Offline, and
            // with a 30-second base the retry time is set two minutes later.
            health.RecordAbandoned(now);
            health.RecordAbandoned(now);
            Assert.Equal(OutlookHealthState.Degraded, health.State);
            health.RecordAbandoned(now);
            Assert.Equal(OutlookHealthState.Offline, health.State);
            Assert.Equal(now.AddMinutes(2), health.RetryNotBeforeUtc);

            health.RecordConnectionState(false, now);
            // While disconnected, writes stay refused even after the retry time, a probe may still
            // start, and local work may start at once.
            Assert.False(health.MayStart(OutlookWorkKind.Write, now.AddMinutes(5)));
            Assert.True(health.MayStart(OutlookWorkKind.Probe, now.AddMinutes(5)));
            Assert.True(health.MayStart(OutlookWorkKind.Local, now));

            health.RecordConnectionState(true, now);
            // Reconnecting and then getting an answer make the health state healthy again.
            health.RecordAnswered(now);
            Assert.True(health.IsHealthy);
        }

        [Fact]
        public void LoadProgressSaysWhenOutlookStopsAnswering()
        {
            var progress = new StoreLoadProgress(StoreLoadPhase.ReadingTasks, 50, 40, 2, 3, "Work");
            // When Outlook is offline, the progress text adds the reason after the phase, store
            // and count.
            Assert.Equal("Scanning tasks - Work - 40 of 40 - Outlook is not responding: busy",
                StoreLoadProgressText.Describe(progress, OutlookHealthState.Offline, "busy"));
            // A finished load reads "Ready." and shows no reason.
            Assert.Equal("Ready.", StoreLoadProgressText.Describe(new StoreLoadProgress(StoreLoadPhase.Finished), OutlookHealthState.Online, "x"));
        }
    }
}

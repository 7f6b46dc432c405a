/*
 * Tests for the planner: each test builds a Planner from the settings NewPlanner fixes (no hours
 * on the first and last days of the week, 9 to 17 on the other five), gives it hand-made
 * appointments and tasks for one Monday, and checks the slots, blocks, queued appointments or
 * read-back values that come out. The Monday, Account and task set 2 are shared by every helper,
 * so the appointments and tasks they make fall inside the day, account and task set that
 * PlanMonday and PlanBlocksForTests plan. Tests that write to the store first install a drain
 * writer that always reports success, so no Outlook is needed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MyPA.Planning;
using MyPACore.Properties;
using Xunit;

namespace MyPA.Tests
{
    public class PlannerTests
    {
        /// <summary>
        /// One account serves as the lunch account, the commute account and every test
        /// appointment's account, so the fixed lunch and commute blocks are built for the same
        /// account being planned.
        /// </summary>
        private const string Account = "acct-work";

        // A Monday, 08:00; the work week runs 9 to 17.
        private static readonly DateTime Monday = new DateTime(2027, 1, 4, 8, 0, 0);

        /// <summary>
        /// The change runs on the settings before the Planner is built, so a test can only adjust
        /// settings through this callback, not afterwards.
        /// </summary>
        private static Planner NewPlanner(Action<Settings> change = null)
        {
            // Seven "start,end" hour pairs; the Monday tests expect 32 quarter-hour slots, which
            // matches the 9 to 17 pair, and the zero pairs at either end give no work hours.
            var settings = new Settings
            {
                PrimaryWorkHours = new StringCollection { "0,0", "9,17", "9,17", "9,17", "9,17", "9,17", "0,0" },
                LunchAccountEntryId = Account,
                CommuteAccountEntryId = Account,
            };
            change?.Invoke(settings);
            return new Planner(settings);
        }

        /// <summary>
        /// Times are built from Monday's midnight, so startHour is clock time, and the end adds
        /// startMinute and minutes together, letting a long meeting roll past the hour: 12:00 plus
        /// 120 minutes ends at 14:00.
        /// </summary>
        private static OutlookAppointment Meeting(int startHour, int startMinute, int minutes, string title = "Review") => new OutlookAppointment
        {
            Title = title,
            StartTime = Monday.Date.AddHours(startHour).AddMinutes(startMinute),
            EndTime = Monday.Date.AddHours(startHour).AddMinutes(startMinute + minutes),
            IsMeeting = true,
            TaskSetId = 2,
            AccountEntryId = Account,
        };

        /// <summary>
        /// With Monday's date as the last argument the tests expect exactly one day back;
        /// AnAllDayEventClearsItsOwnDayButNotTheNext passes the next day instead and gets two.
        /// </summary>
        private static IList<TaskDay> PlanMonday(Planner planner, params OutlookAppointment[] appts) =>
            planner.PlanWeekForTests(Monday, 8f, Account, 2, appts.ToList(), new List<OutlookTask>(), Monday.Date);

        /// <summary>
        /// FirstOrDefault gives null when no slot starts at that time, so a wrong time surfaces as
        /// a NullReferenceException in the caller rather than a clear assertion failure.
        /// </summary>
        private static TaskSlot At(TaskDay day, int hour, int minute) =>
            day.Slots.FirstOrDefault(s => s.Start == new TimeSpan(hour, minute, 0));

        // ---- Day plan: the fixed blocks built around appointments ----

        [Theory]
        // Free day: the preferred 12:30.
        [InlineData(-1, 0, 0, "12:30")]
        // The preferred half hour is taken: the first free pair in the lunch window.
        [InlineData(12, 30, 30, "12:00")]
        // The whole lunch window is taken: no lunch at all.
        [InlineData(12, 0, 120, null)]
        public void LunchTakesThePreferredHalfHourOrTheFirstFreeOneInItsWindow(int hour, int minute, int minutes, string expected)
        {
            // An hour below zero means no meeting at all, which gives the free-day case.
            var appts = hour < 0 ? new OutlookAppointment[0] : new[] { Meeting(hour, minute, minutes) };

            var day = PlanMonday(NewPlanner(), appts).Single();

            var lunch = day.Slots.Where(s => s.HasMarker(TaskSlotMarker.Lunch)).ToList();
            if (expected == null)
            {
                Assert.Empty(lunch);
                return;
            }
            // A lunch is two quarter-hour slots, each fully used and marked so nothing can be
            // added to it; only the first slot's start and title are checked.
            Assert.Equal(2, lunch.Count);
            Assert.Equal(TimeSpan.Parse(expected), lunch[0].Start);
            Assert.All(lunch, s => Assert.True(s.IsLunch && s.NoOverload && s.TimeUsedUp == 15));
            Assert.Equal("🥪 Lunch", lunch[0].Tasks.Single().Title);
        }

        [Fact]
        public void AMeetingFillsItsSlotsAndNamesThemButLeavesTheRestFree()
        {
            // With lunch switched off, only the meeting occupies slots: 10:00 to 10:45 fills three
            // of the 32 slots, leaving 480 - 45 = 435 minutes.
            var day = PlanMonday(NewPlanner(s => s.LunchEnabled = false), Meeting(10, 0, 45)).Single();

            Assert.Equal(32, day.Slots.Count);
            Assert.Equal(new[] { "Review", "Review", "Review" },
                day.Slots.Where(s => s.IsAppointment).Select(s => s.AppointmentTitle));
            // Eight hours less the three quarters the meeting takes.
            Assert.Equal(8 * 60 - 45, day.TotalMinutesAvailable);
        }

        [Theory]
        [InlineData(WorkLocation.Office, true)]
        [InlineData(WorkLocation.Home, false)]
        public void AnOfficeDayGetsTheCommuteBeforeWork(WorkLocation location, bool commutes)
        {
            // A whole-day work-location marker with BusyStatus 0, so it sets the day's location
            // without blocking any time.
            var marker = new OutlookAppointment
            {
                Title = "Office", StartTime = Monday.Date, EndTime = Monday.Date.AddDays(1),
                IsWorkLocation = true, WorkLocation = location, BusyStatus = 0,
            };

            var day = PlanMonday(NewPlanner(s => { s.CommuteEnabled = true; s.LunchEnabled = false; }), marker).Single();

            Assert.Equal(location, day.Location);
            var commute = day.Slots.Where(s => s.HasMarker(TaskSlotMarker.CommuteTo)).Select(s => s.Start).ToList();
            // For an office day the four commute slots fill the hour before the 9:00 start; a home
            // day has no commute slots at all.
            Assert.Equal(commutes ? new[] { new TimeSpan(8, 0, 0), new TimeSpan(8, 15, 0), new TimeSpan(8, 30, 0), new TimeSpan(8, 45, 0) } : new TimeSpan[0], commute);
        }

        [Fact]
        public void AnAllDayEventClearsItsOwnDayButNotTheNext()
        {
            // Outlook ends an all-day event at the next midnight.
            var allDay = new OutlookAppointment
            {
                Title = "Conference", StartTime = Monday.Date, EndTime = Monday.Date.AddDays(1),
                AllDayEvent = true, TaskSetId = 2, AccountEntryId = Account,
            };

            // The last date argument is the next day here, so two days are planned and both can be
            // checked.
            var days = NewPlanner(s => s.LunchEnabled = false).PlanWeekForTests(Monday, 8f, Account, 2,
                new List<OutlookAppointment> { allDay }, new List<OutlookTask>(), Monday.Date.AddDays(1));

            // Monday has no slots and Tuesday keeps all 32, so the all-day end at the next
            // midnight must be read as exclusive; read as inclusive, it would also clear Tuesday.
            Assert.Empty(days.Single(d => d.Date == Monday.Date).Slots);
            Assert.Equal(32, days.Single(d => d.Date == Monday.Date.AddDays(1)).Slots.Count);
        }

        [Fact]
        public void AnInPersonMeetingAwayGetsTravelEitherSide()
        {
            // A one-hour in-person meeting from 11:00; the test expects travel in the quarter
            // before it, 10:45, and in the quarter after it, 12:00.
            var away = Meeting(11, 0, 60, "Client visit");
            away.InPersonMeeting = true;

            var day = PlanMonday(NewPlanner(s => s.LunchEnabled = false), away).Single();

            Assert.Equal("🚶 Travel to Client visit", At(day, 10, 45).Tasks.Single().Title);
            Assert.True(At(day, 10, 45).HasMarker(TaskSlotMarker.CommuteTo));
            Assert.Equal("🚶 Travel from Client visit", At(day, 12, 0).Tasks.Single().Title);
            Assert.True(At(day, 12, 0).HasMarker(TaskSlotMarker.CommuteFrom));
        }

        // ---- Day plan: task blocks ----

        [Fact]
        public void AnHourTaskBecomesOneBlockInsideWorkHoursAndClearOfLunch()
        {
            // The test expects MinutesNotScheduled to drop from 60 to 0, so PlanBlocksForTests
            // writes back into the task objects it is given.
            var task = new OutlookTask
            {
                Id = "T1", Title = "Write report", EstimatedMinutes = 60, MinutesNotScheduled = 60, Priority = 1,
                StartDate = Monday.Date, DueDate = Monday.Date, TaskSetId = 2, AccountEntryId = Account,
            };

            var blocks = NewPlanner().PlanBlocksForTests(Monday, 8f, Account, 2, new List<OutlookAppointment>(),
                new List<OutlookTask> { task }, Monday.Date, out IList<TaskDay> days);

            // A block counts as this task's work when the task appears either in the block's
            // agenda order or in any of its agenda slots.
            var work = blocks.Where(b => b.Record?.AgendaTaskOrder?.Contains(task) == true
                                      || b.Record?.AgendaSlots?.Any(s => s.Tasks.Contains(task)) == true).ToList();
            Assert.Single(work);
            Assert.Equal(TimeSpan.FromMinutes(60), work[0].End - work[0].Start);
            Assert.True(work[0].Start >= Monday.Date.AddHours(9) && work[0].End <= Monday.Date.AddHours(17));
            // Lunch is on here, and the day's free lunch falls at 12:30 to 13:00; this is the
            // half-open overlap test, which is true only when the block starts before lunch ends
            // and ends after lunch starts.
            Assert.False(work[0].Start < Monday.Date.AddHours(13) && work[0].End > Monday.Date.AddHours(12.5));
            Assert.Equal(0, task.MinutesNotScheduled);
            Assert.NotEmpty(work[0].BlockId);
        }

        [Fact]
        public void ABlockOfTasksSharingOneCategoryIsNamedByThatCategoryAlone()
        {
            // Three quarter-hour tasks that share one category fit into a single block, named by
            // the count and that category.
            OutlookTask Task(string id) => new OutlookTask
            {
                Id = id, Title = "Admin " + id, Category = "Admin", EstimatedMinutes = 15, MinutesNotScheduled = 15, Priority = 1,
                StartDate = Monday.Date, DueDate = Monday.Date, TaskSetId = 2, AccountEntryId = Account,
            };
            var tasks = new List<OutlookTask> { Task("T1"), Task("T2"), Task("T3") };

            var blocks = NewPlanner(s => s.LunchEnabled = false).PlanBlocksForTests(Monday, 8f, Account, 2,
                new List<OutlookAppointment>(), tasks, Monday.Date, out IList<TaskDay> _);

            // Every task carries the category, so no "other" is added for them.
            Assert.Equal("3 Admin tasks", blocks.Single().Subject);
        }

        [Fact]
        public void TouchingBlocksOfATaskMergeIntoOne()
        {
            // The input is out of order: 10:00-10:30 and 9:00-10:00 touch, so they join into
            // 9:00-10:30 with 60 + 30 = 90 minutes, while 12:00-13:00 stays on its own.
            var at = new DateTime(2027, 1, 4, 9, 0, 0);
            var merged = Planner.MergeTaskBlocks(new List<TaskBlockReference>
            {
                new TaskBlockReference { Start = at.AddHours(1), End = at.AddHours(1.5), Minutes = 30 },
                new TaskBlockReference { Start = at, End = at.AddHours(1), Minutes = 60 },
                new TaskBlockReference { Start = at.AddHours(3), End = at.AddHours(4), Minutes = 60 },
            });

            Assert.Equal(new[] { (at, at.AddHours(1.5), 90), (at.AddHours(3), at.AddHours(4), 60) },
                merged.Select(b => (b.Start, b.End, b.Minutes)));
        }

        // ---- Schedule quality ----

        private static TaskDay DayWith(OutlookTask task, params int[] slots)
        {
            var day = new TaskDay { Date = Monday.Date };
            // Builds 32 quarter-hour slots from minute 540, that is 9:00, so slot i starts at 9:00
            // + 15i; slot 10, for example, starts at 11:30. Each listed slot gives the task 15
            // minutes and is marked fully used.
            for (int i = 0; i < 32; i++)
            {
                var slot = new TaskSlot { Start = TimeSpan.FromMinutes(540 + 15 * i), End = TimeSpan.FromMinutes(555 + 15 * i) };
                if (slots.Contains(i)) { slot.MinutesByTask[task] = 15; slot.TimeUsedUp = 15; }
                day.Slots.Add(slot);
            }
            return day;
        }

        /// <summary>
        /// The rows show the weights: an hour in one run costs 0, the same hour as slots 0-1 and
        /// 10-11 costs 0.25, half an hour of intensity-2 work costs 0.25, and 90 unplaced minutes
        /// cost 15, enough to outweigh any split.
        /// </summary>
        [Theory]
        // One hour in one piece costs nothing.
        [InlineData(null, 0, new[] { 0, 1, 2, 3 }, 0.0)]
        // The same hour in two pieces on one day is a split.
        [InlineData(null, 0, new[] { 0, 1, 10, 11 }, 0.25)]
        // Deep work in half an hour is too short.
        [InlineData(2, 0, new[] { 0, 1 }, 0.5 * 0.5)]
        // Ninety minutes nobody could place outweigh everything else.
        [InlineData(null, 90, new int[0], 15.0)]
        public void QualityWeighsSplitsShortDeepWorkAndUnplacedWork(int? intensity, int unplaced, int[] slots, double total)
        {
            var task = new OutlookTask { Id = "T", Intensity = intensity, MinutesNotScheduled = unplaced };

            var quality = ScheduleQuality.Measure(new[] { DayWith(task, slots) }, new[] { task });

            // Compares to six decimal places, so the weights may come out with floating-point
            // error.
            Assert.Equal(total, quality.Total, 6);
        }

        [Fact]
        public void TheSnapshotKnowsWhichDaysHeldATask()
        {
            var task = new OutlookTask { Id = "T" };
            // The task is in slot 4, at 10:00 on the Monday; Held is asked with Monday 08:00, so
            // the check goes by the day, not the exact time.
            var snapshot = PlanSnapshot.Of(new[] { DayWith(task, 4) }, new[] { task });

            Assert.True(snapshot.Held(task, Monday));
            Assert.False(snapshot.Held(task, Monday.AddDays(1)));
            Assert.False(snapshot.Knew(new OutlookTask { Id = "other" }));
        }

        // ---- Clear the day, block off time ----

        [Fact]
        public void ClearingADayDeletesOnlyTheUsersOwnBlocksAndCountsTheMeetingsKept()
        {
            var planner = NewPlanner();
            // The writer always reports success, so the deletes queued by ClearDayFromStore
            // complete without Outlook.
            planner.UseDrainForTests((task, write) => true);
            OutlookAppointment Item(string id, Action<OutlookAppointment> set)
            {
                // Every item starts as a 10:00-10:30 Monday meeting and then has IsMeeting
                // cleared, so it is a plain appointment unless set changes it back or adds another
                // mark.
                var a = Meeting(10, 0, 30, id);
                a.Id = id;
                a.IsMeeting = false;
                set?.Invoke(a);
                return a;
            }
            planner.Store.Hydrate(new OutlookTask[0], new[]
            {
                Item("focus", null),
                Item("standup", a => a.IsMeeting = true),
                Item("holiday", a => { a.AllDayEvent = true; a.EndTime = a.StartTime.AddDays(1); }),
                Item("block", a => a.Generated = true),
                Item("tomorrow", a => { a.StartTime = a.StartTime.AddDays(1); a.EndTime = a.EndTime.AddDays(1); }),
            });

            // Only "focus" is deleted: the kept items are the meeting, the all-day event, the
            // generated block and the next day's item, and two of the kept ones count as skipped
            // meetings.
            var result = planner.ClearDayFromStore(Monday);

            Assert.Equal(1, result.Cleared);
            Assert.Equal(2, result.SkippedMeetings);
            Assert.Equal(new[] { "block", "holiday", "standup", "tomorrow" },
                planner.Store.Snapshot().Appointments.Select(a => a.Id).OrderBy(id => id));
        }

        [Fact]
        public void BlockingOffLunchQueuesAnOutOfOfficeBlockOfAtLeastAQuarter()
        {
            var planner = NewPlanner();
            planner.UseDrainForTests((task, write) => true);

            // The start and end are the same, so the block is zero minutes long; the test expects
            // it to be stretched to 12:15.
            planner.BlockOffTimeForLunch(Account, Monday.Date.AddHours(12), Monday.Date.AddHours(12));

            var lunch = planner.Store.Snapshot().Appointments.Single();
            Assert.Equal("Lunch", lunch.Title);
            Assert.True(lunch.IsOutOfOffice);
            Assert.Equal(Monday.Date.AddHours(12.25), lunch.EndTime);
        }

        // ---- Task updates and their rules ----

        [Fact]
        public void AnUpdateWithAStartAfterItsDueIsRefusedBeforeOutlookIsTouched()
        {
            var planner = NewPlanner();
            // The start is two days after the due date, which the update must refuse.
            var request = new TaskUpdateRequest
            {
                ScheduleChange = TaskScheduleChange.SetSchedule,
                StartDate = Monday.AddDays(2),
                DueDate = Monday,
            };

            // No drain is installed on this planner, so throwing here shows the check runs before
            // any write; an empty request changes nothing and returns false.
            Assert.Throws<ArgumentException>(() => planner.UpdateTask(new OutlookTask { Id = "T" }, request));
            Assert.Throws<ArgumentNullException>(() => planner.UpdateTask(null, request));
            Assert.False(planner.UpdateTask(new OutlookTask { Id = "T" }, new TaskUpdateRequest()));
        }

        // An Outlook task item that only keeps what is set on it.
        private sealed class TaskItemStandIn : Microsoft.Office.Interop.Outlook.TaskItem
        {
            /// <summary>
            /// Read-only members return null or default, and settable ones only keep their value,
            /// so the dates FlagItemForNextWeek writes can be read straight back.
            /// </summary>
            public Microsoft.Office.Interop.Outlook.Attachments Attachments => null;
            public string Body { get; set; }
            public string Categories { get; set; }
            public bool Complete { get; set; }
            public DateTime CreationTime => default;
            public DateTime DateCompleted { get; set; }
            public DateTime DueDate { get; set; }
            public string EntryID => null;
            public Microsoft.Office.Interop.Outlook.Inspector GetInspector => null;
            public Microsoft.Office.Interop.Outlook.OlImportance Importance { get; set; }
            public bool IsRecurring => false;
            public DateTime LastModificationTime => default;
            public object Parent => null;
            public Microsoft.Office.Interop.Outlook.PropertyAccessor PropertyAccessor => null;
            public bool ReminderSet { get; set; }
            public DateTime ReminderTime { get; set; }
            public Microsoft.Office.Interop.Outlook.OlSensitivity Sensitivity { get; set; }
            public DateTime StartDate { get; set; }
            public Microsoft.Office.Interop.Outlook.OlTaskStatus Status { get; set; }
            public string Subject { get; set; }
            public int TotalWork { get; set; }
            public void Display(object Modal = null) { }
            public void MarkComplete() { }
            public void Save() { }
        }

        [Fact]
        public void NextWeekAndWeekendRunsTheTaskFromMondayToSunday()
        {
            var task = new TaskItemStandIn();

            // With the start date changed and the whole week rather than the work week, the task
            // runs from next Monday to six days later, the Sunday.
            NewPlanner().FlagItemForNextWeek(task, changeStartDate: true, workWeek: false);

            Assert.Equal(DayOfWeek.Monday, task.StartDate.DayOfWeek);
            Assert.Equal(task.StartDate.AddDays(6), task.DueDate);
        }

        [Fact]
        public void CategoriesAreSplitOnEitherSeparatorAndKeptOnceIgnoringCase()
        {
            var load = new TaskBoardLoadResult();
            // Both ";" and "," split the text, each part is trimmed, and "admin" is dropped as a
            // case-insensitive repeat of the first spelling "Admin"; a blank string adds nothing.
            load.RegisterCategories("Admin; design,admin");
            load.RegisterCategories(" ");

            Assert.Equal(new[] { "Admin", "design" }, load.Categories.OrderBy(c => c));
        }

        [Theory]
        // The reminder counts when it falls on the due day; otherwise the due day ends at 23:45.
        [InlineData(15, 0, "2027-01-04 15:00")]
        [InlineData(null, 0, "2027-01-04 23:45")]
        [InlineData(9, 1, "2027-01-04 23:45")]
        public void ATaskIsDueAtItsReminderOnlyOnTheDueDay(int? reminderHour, int daysLater, string due)
        {
            // A reminder on the due day sets the time of the due moment; with no reminder, or a
            // reminder on another day, the due moment is 23:45 on the due day.
            var task = new OutlookTask
            {
                DueDate = Monday.Date,
                ReminderTime = reminderHour.HasValue ? Monday.Date.AddDays(daysLater).AddHours(reminderHour.Value) : (DateTime?)null,
            };

            Assert.Equal(DateTime.Parse(due), task.DueDateAndTime);
        }

        [Fact]
        public void ItsOwnWritesAreRecognisedOnlyForTheItemWritten()
        {
            var echoes = new OwnWriteEchoes();
            echoes.Expect("E1");

            // Matching ignores case, so "e1" matches the expected "E1"; a null id is simply not
            // ours rather than an error.
            Assert.True(echoes.IsOurs("e1"));
            Assert.False(echoes.IsOurs("E2"));
            Assert.False(echoes.IsOurs(null));
        }

        [Fact]
        public void CalendarsToPlanAroundAreReadBackAsWritten()
        {
            // As the settings page writes the checked calendars, one of them marked busy.
            var setting = new StringCollection
            {
                new PlanAroundCalendar("store-a", "cal-a", "Team").ToSetting(),
                new PlanAroundCalendar("store-b", "cal-b", "Family", showAsBusy: true).ToSetting(),
            };
            // The setting format is store, calendar, an empty or "busy" flag, then the name,
            // joined by "|".
            Assert.Equal(new[] { "store-a|cal-a||Team", "store-b|cal-b|busy|Family" }, setting.Cast<string>());

            // Reading goes back through the planner's own settings, and the order and busy flags
            // come back as written.
            var read = NewPlanner(s => s.PlanAroundCalendars = setting).PlanAroundCalendars();

            Assert.Equal(new[] { "Team", "Family" }, read.Select(c => c.Name));
            Assert.Equal(new[] { false, true }, read.Select(c => c.ShowAsBusy));
            Assert.Equal("store-b", read[1].StoreId);
        }
    }
}

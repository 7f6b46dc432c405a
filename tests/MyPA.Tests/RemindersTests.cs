using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MyPA.Contacts;
using MyPA.Reminders;
using Xunit;

namespace MyPA.Tests
{
    public class RemindersTests
    {
        private static readonly DateTime Now = new DateTime(2026, 12, 9, 10, 0, 0);

        private static OutlookAppointment Appt(string title, int startsInMinutes, int minutes = 30, int reminder = 15) => new OutlookAppointment
        {
            Id = title,
            Title = title,
            StartTime = Now.AddMinutes(startsInMinutes),
            EndTime = Now.AddMinutes(startsInMinutes + minutes),
            ReminderMinutes = reminder,
        };

        // ---- Reminders takeover: the calendar read, offered to the board, shown and alerted once a stage ----

        [Fact]
        public void TheCalendarsRemindersAreShownAndAlertedOncePerStage()
        {
            var review = Appt("Review", 10);
            review.Body = "Join: https://teams.microsoft.com/l/meetup-join/abc";
            review.Attendees = new[] { new ContactRef("me@example.com", "Me", ContactRole.To), new ContactRef("ann@example.com", "Ann", ContactRole.To) };
            var visit = Appt("Site visit", 35, reminder: 0);
            var self = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "me@example.com" };
            Func<OutlookAppointment, int> travel = a => a.Title == "Site visit" ? 20 : 0;

            var board = new ReminderBoard();
            foreach (ReminderSubject subject in CalendarReminders.Due(new[] { review, visit }, Now, travel, true, self))
                Assert.True(board.Offer(subject));

            IReadOnlyList<ReminderCard> cards = board.Current(Now);
            Assert.Equal(new[] { "Review", "Site visit" }, cards.Select(c => c.Subject.Title));
            Assert.Equal(ReminderKind.Online, cards[0].Subject.Kind);
            Assert.Equal("https://teams.microsoft.com/l/meetup-join/abc", cards[0].Subject.JoinLink);
            Assert.Equal(new[] { "Ann" }, cards[0].Subject.People);
            // A journey counts down to the time to leave.
            Assert.Equal(ReminderKind.Travel, cards[1].Subject.Kind);
            Assert.Equal(TimeSpan.FromMinutes(15), cards[1].Left);

            Assert.Equal(2, board.TakeAlerts(cards).Count);
            Assert.Empty(board.TakeAlerts(board.Current(Now.AddMinutes(1))));
            // Five minutes to go: get ready, alerted once more.
            Assert.Equal("Review", board.TakeAlerts(board.Current(Now.AddMinutes(5))).Single().Subject.Title);

            // "Not now" holds the card back until its next stage.
            board.Quieten(cards[0].Subject.Key, Now.AddMinutes(5));
            Assert.Equal(new[] { "Site visit" }, board.Current(Now.AddMinutes(8)).Select(c => c.Subject.Title));
            Assert.Equal(2, board.Current(Now.AddMinutes(9.5)).Count);

            // Dismissed stays dismissed when the next poll offers it again.
            board.Dismiss(cards[0].Subject.Key);
            Assert.False(board.Offer(CalendarReminders.From(review, 0, Now, self)));
        }

        [Theory]
        [InlineData(10, 30, 15, 0, true, true)]
        // Outlook's own reminder times only when every reminder is taken over.
        [InlineData(10, 30, 15, 0, false, false)]
        // A journey shows fifteen minutes before the time to leave, whatever the setting.
        [InlineData(30, 30, 0, 20, false, true)]
        [InlineData(30, 30, 15, 0, true, false)]
        // Over, or past its first quarter hour, or more than a day away.
        [InlineData(-60, 30, 15, 0, true, false)]
        [InlineData(-20, 60, 30, 0, true, false)]
        [InlineData(25 * 60, 30, 26 * 60, 0, true, false)]
        public void OnlyTimedBusyItemsInTheirShowingWindowAreDue(int startsIn, int minutes, int reminder, int travel,
            bool everyReminder, bool due)
        {
            var appt = Appt("Meeting", startsIn, minutes, reminder);

            Assert.Equal(due, CalendarReminders.Due(new[] { appt }, Now, a => travel, everyReminder).Any());
        }

        [Fact]
        public void FreeAllDayGeneratedAndWorkLocationItemsAreNeverReminded()
        {
            var free = Appt("Free", 5);
            free.BusyStatus = 0;
            var allDay = Appt("Holiday", 5);
            allDay.AllDayEvent = true;
            var block = Appt("Focus", 5);
            block.Generated = true;
            var office = Appt("Office", 5);
            office.IsWorkLocation = true;

            Assert.Empty(CalendarReminders.Due(new[] { free, allDay, block, office, null }, Now, null, true));
        }

        [Theory]
        [InlineData(301, ReminderStage.ComingUp)]
        [InlineData(300, ReminderStage.GetReady)]
        [InlineData(60, ReminderStage.TimeToGo)]
        [InlineData(0, ReminderStage.Late)]
        public void TheStageFollowsTheTimeLeft(int secondsLeft, ReminderStage stage)
        {
            var subject = new ReminderSubject { Title = "Review", Start = Now.AddSeconds(secondsLeft) };

            Assert.Equal(stage, ReminderClock.StageAt(subject, Now));
        }

        [Theory]
        [InlineData(125.0, "2:05")]
        [InlineData(0.2, "0:01")]
        [InlineData(-0.8, "0:00")]
        [InlineData(-65.0, "+1:05")]
        [InlineData(90.4 * 60, "1 hr 30 min")]
        [InlineData(36 * 3600.0, "2 days")]
        public void TheCountdownReadsInMinutesHoursOrDays(double seconds, string text)
        {
            Assert.Equal(text, ReminderClock.Countdown(TimeSpan.FromSeconds(seconds)));
        }

        [Theory]
        [InlineData(35, ", straight after")]
        [InlineData(20, ", before this one ends")]
        [InlineData(40, "")]
        [InlineData(46, null)]
        public void WhatComesNextIsSaidWhenItFollowsTightly(int nextStartsIn, string says)
        {
            var subject = new ReminderSubject { Title = "Review", Start = Now, End = Now.AddMinutes(30) };
            var next = new ReminderSubject { Title = "Standup", Start = Now.AddMinutes(nextStartsIn) };

            string expected = says == null ? null : "Then: Standup at " + next.Start.ToString("t", CultureInfo.CurrentCulture) + says;
            Assert.Equal(expected, ReminderText.Then(subject, new[] { subject, next }));
        }
    }
}

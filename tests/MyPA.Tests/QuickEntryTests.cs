/*
 * Checks the one-line quick entry parsers against a fixed Monday. A task line is split into title,
 * start and due dates, duration, priority and categories. An appointment line gives subject,
 * start, end and location. Blank input, quoted text and vetoed phrases show which words stay in
 * the title or subject.
 */
using System;
using System.Linq;
using Xunit;

namespace MyPA.Tests
{
    public class QuickEntryTests
    {
        /// <summary>
        /// A fixed Monday at midnight; relative words such as tomorrow resolve against it.
        /// </summary>
        static readonly DateTime Monday = new DateTime(2026, 3, 9);

        [Fact]
        public void QuickTaskLineGivesTitleDateDurationAndPriority()
        {
            // Every recognised token is removed from the title: the date word, the 2h duration,
            // the !! priority mark and the #category.
            var info = QuickTaskParser.Parse("Write the report tomorrow 2h !! #Finance", Monday);

            Assert.Equal("Write the report", info.Title);
            Assert.Equal(Monday.AddDays(1), info.StartDate);
            Assert.Equal(Monday.AddDays(1), info.DueDate);
            Assert.Equal(120, info.DurationMinutes);
            // Two exclamation marks give priority 2.
            Assert.Equal(2, info.Priority);
            Assert.Equal(new[] { "Finance" }, info.Categories);
        }

        [Theory]
        [InlineData("Call Ann !", 1)]
        [InlineData("Call Ann p1", 2)]
        [InlineData("Call Ann p3", 0)]
        [InlineData("Call Ann !x", null)]
        public void PriorityMarks(string line, int? priority)
        {
            // A single ! gives 1, p1 gives 2 and p3 gives 0, so lower p-numbers mean higher
            // priority. "!x" is not a mark, so priority stays null.
            Assert.Equal(priority, QuickTaskParser.Parse(line, Monday).Priority);
        }

        [Fact]
        public void DueDateAloneStartsToday()
        {
            // "due" makes the date the due date only, and the start falls back to the parse date.
            var info = QuickTaskParser.Parse("Send invoice due tomorrow", Monday);
            Assert.Equal(Monday, info.StartDate);
            Assert.Equal(Monday.AddDays(1), info.DueDate);
        }

        [Theory]
        [InlineData("")]
        [InlineData("   ")]
        [InlineData(null)]
        public void BlankLineGivesAnEmptyTask(string line)
        {
            // Null, empty and whitespace input all give an empty title, not null, and no dates or
            // duration.
            var info = QuickTaskParser.Parse(line, Monday);
            Assert.Equal(string.Empty, info.Title);
            Assert.Null(info.StartDate);
            Assert.Null(info.DurationMinutes);
        }

        [Fact]
        public void QuotedTitleKeepsItsWords()
        {
            // Words inside quotes are title text and are never read as a date.
            var info = QuickTaskParser.Parse("\"Plan tomorrow\" #Ops", Monday);
            Assert.Equal("Plan tomorrow", info.Title);
            Assert.Null(info.StartDate);
        }

        [Fact]
        public void QuotedCategoryIsStoredWithoutItsQuotes()
        {
            // Quotes around a category name are removed before it is stored.
            Assert.Equal(new[] { "Ops" }, QuickTaskParser.Parse("Plan the week #'Ops'", Monday).Categories);
        }

        [Fact]
        public void QuickAppointmentLineGivesSubjectTimeAndPlace()
        {
            // The day comes from "tomorrow" and the times from the 2pm–3:30pm range. The text
            // after "at" becomes the location.
            var info = QuickAppointmentParser.Parse("Budget review tomorrow 2pm-3:30pm at Room 4", Monday.AddHours(9));

            Assert.Equal("Budget review", info.Subject);
            Assert.Equal(Monday.AddDays(1).AddHours(14), info.Start);
            Assert.Equal(Monday.AddDays(1).AddHours(15.5), info.End);
            Assert.Equal("Room 4", info.Location);
            Assert.False(info.AllDayEvent);
        }

        [Fact]
        public void RangeWithABareEndHourEndsTheSameDay()
        {
            // A bare end hour of 11 is read as 11:00 on the same day, not as 23:00.
            var info = QuickAppointmentParser.Parse("Budget review tomorrow 9:30-11", Monday.AddHours(8));
            Assert.Equal(Monday.AddDays(1).AddHours(9.5), info.Start);
            Assert.Equal(Monday.AddDays(1).AddHours(11), info.End);
        }

        [Fact]
        public void EmptyAppointmentLineTakesTheNextHalfHourForAnHour()
        {
            // At 09:10 the start rounds up to the next half hour, 09:30, and lasts one hour, to
            // 10:30.
            var info = QuickAppointmentParser.Parse("  ", Monday.AddHours(9).AddMinutes(10));
            Assert.Equal(Monday.AddHours(9.5), info.Start);
            Assert.Equal(Monday.AddHours(10.5), info.End);
        }

        [Fact]
        public void VetoedPhraseStaysInTheSubject()
        {
            var vetoes = new[] { new QuickTaskVeto("private", QuickTaskField.Private) };
            // The veto stops "private" from setting the private flag, so the word stays in the
            // subject.
            var info = QuickAppointmentParser.Parse("private lesson tomorrow 10am", Monday, vetoes);
            Assert.False(info.IsPrivate);
            Assert.StartsWith("private lesson", info.Subject);
        }
    }
}

/*
 * Tests UpdateReminderSnooze through a clock read from a captured local: each case dismisses a
 * reminder at a fixed time, moves the clock, then checks whether that version or a newer one may
 * show.
 */
using System;
using MyPA.Updates;
using Xunit;

namespace MyPA.Tests
{
    public class UpdatesTests
    {
        /// <summary>
        /// The version every theory case dismisses and checks again.
        /// </summary>
        private static readonly Version Offered = new Version(2, 4, 0);

        [Theory]
        // Dismissed at 15:00 on the 3rd: hidden until midnight starting the 4th.
        [InlineData(UpdateInstallationStatus.NotStarted, "2026-03-03 23:59", UpdateInstallationStatus.NotStarted, false)]
        [InlineData(UpdateInstallationStatus.NotStarted, "2026-03-04 00:00", UpdateInstallationStatus.NotStarted, true)]
        // Moving on to Failed or Completed ends the snooze at once; Running keeps waiting.
        [InlineData(UpdateInstallationStatus.NotStarted, "2026-03-03 16:00", UpdateInstallationStatus.Failed, true)]
        [InlineData(UpdateInstallationStatus.NotStarted, "2026-03-03 16:00", UpdateInstallationStatus.Running, false)]
        // A completed install is snoozed for good.
        [InlineData(UpdateInstallationStatus.Completed, "2026-04-01 09:00", UpdateInstallationStatus.Completed, false)]
        public void SnoozeHoldsTheSameUpdateUntilMidnightOrAChange(UpdateInstallationStatus dismissedIn, string at, UpdateInstallationStatus nowIn, bool mayShow)
        {
            DateTime now = new DateTime(2026, 3, 3, 15, 0, 0);
            // The lambda reads the captured local, so reassigning now later moves this instance's
            // clock.
            var snooze = new UpdateReminderSnooze(() => now);
            // The reminder shows before any dismissal, so a later false result comes from
            // Dismissed.
            Assert.True(snooze.MayShow(Offered, dismissedIn));

            snooze.Dismissed(Offered, dismissedIn);
            // Invariant culture keeps parsing these strings independent of the machine's locale.
            now = DateTime.Parse(at, System.Globalization.CultureInfo.InvariantCulture);

            Assert.Equal(mayShow, snooze.MayShow(Offered, nowIn));
        }

        [Fact]
        public void SnoozeNeverHoldsBackANewerVersion()
        {
            var snooze = new UpdateReminderSnooze(() => new DateTime(2026, 3, 3, 15, 0, 0));
            snooze.Dismissed(Offered, UpdateInstallationStatus.Completed);

            // 2.5.0 differs from the dismissed 2.4.0, so even a Completed snooze does not hide it.
            Assert.True(snooze.MayShow(new Version(2, 5, 0), UpdateInstallationStatus.NotStarted));
        }
    }
}

using System;
using MyPA.Licensing;
using MyPA.Planning;
using Xunit;

namespace MyPA.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void WithNoLicenceHeldReplanTrialAndActivationAreRefused()
        {
            LicenseManager.Initialize();
            LicenseStateSnapshot state = LicenseManager.GetState();

            Assert.Equal(LicenseStatus.Unlicensed, state.Status);
            Assert.False(state.HasLicenseKey);
            Assert.False(LicenseManager.CanUseReplan);

            Assert.False(LicenseManager.TryStartTrial(out string error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(LicenseManager.CanUseReplan);

            // With accounts set up, the only thing left to do is activate, and nothing has.
            Assert.Equal(PlanningBlocker.NotActivated, PlanningReadiness.For(true, state.Status, state.CanUseReplan).Blocker);
            Assert.False(PurchasePromptDecision.ShouldShow(state, DateTime.UtcNow, null));
        }

        [Theory]
        [InlineData(30, false, null, false)]   // a trial with a month left
        [InlineData(5, false, null, true)]     // ending soon, never shown
        [InlineData(5, false, 3, false)]       // ending soon, shown three hours ago
        [InlineData(5, false, 25, true)]       // ending soon, shown yesterday
        [InlineData(0, false, null, true)]     // the trial has ended
        [InlineData(20, true, null, true)]     // invalidated trial counts as ended
        public void PurchasePromptShowsForATrialEndingOrEndedAtMostDaily(int daysLeft, bool invalidated, int? hoursSinceShown, bool expected)
        {
            var now = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);
            var trial = new LicenseStateSnapshot(false, false, false, null, now.AddDays(-40), daysLeft, invalidated);
            DateTime? lastShown = hoursSinceShown.HasValue ? now.AddHours(-hoursSinceShown.Value) : (DateTime?)null;

            Assert.Equal(expected, PurchasePromptDecision.ShouldShow(trial, now, lastShown));
        }
    }
}

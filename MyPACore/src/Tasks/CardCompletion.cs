using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MyPA.Tasks
{
    /// <summary>
    /// The decisions behind finishing a card part-way through, separated from
    /// the card and the planner so they can be tested on their own.
    /// </summary>
    public static class CardCompletion
    {
        public const int MinimumTimeLeftMinutes = 5;
        public const int MaxSpentMinutes = 24 * 60;

        public static int DefaultTimeLeftMinutes(int taskTotalMinutes, int minutesScheduledOnCard)
        {
            // No total means no default time left, whatever is scheduled.
            if (taskTotalMinutes <= 0) return 0;

            // A negative scheduled amount counts as none, so it cannot raise the remainder above
            // the total.
            var remaining = taskTotalMinutes - Math.Max(0, minutesScheduledOnCard);
            return remaining > 0 ? remaining : 0;
        }

        /// <summary>
        /// Zero or negative time left reads as done.
        /// </summary>
        public static CardCompletionStatus StatusForTimeLeft(int minutesLeft) =>
            minutesLeft > 0 ? CardCompletionStatus.InProgress : CardCompletionStatus.Done;

        public static int TimeLeftFor(CardCompletionStatus status, int minutesLeft) =>
            status == CardCompletionStatus.Done
                ? 0
                : Math.Max(MinimumTimeLeftMinutes, minutesLeft);

        public static bool AllowsContinuation(CardCompletionStatus status) => status != CardCompletionStatus.Done;

        /// <summary>
        /// Whether half an hour of work still fits between now and the end of
        /// the working day - measured from now, not from the start of the day,
        /// so that a long morning cannot make an afternoon finish vanish.
        /// A working day that ends no later than it starts leaves no time.
        /// </summary>
        public static bool CanContinueLaterToday(DateTime now, DateTime startOfWorkingDay, DateTime endOfWorkingDay)
        {
            // Rejects a start equal to or after the end before the time check below.
            if (endOfWorkingDay <= startOfWorkingDay) return false;

            // Needs 30 whole minutes: with a 17:00 end, 16:30 fits and 16:31 does not. The start
            // of the day is not used here.
            return now + ShortestSittingWorthPlanning <= endOfWorkingDay;
        }

        public static readonly TimeSpan ShortestSittingWorthPlanning = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Finishing later today is offered as the default whenever it is
        /// actually possible, and never when nothing is left today.
        /// </summary>
        public static ContinuationPreference DefaultContinuation(bool canContinueLaterToday) =>
            canContinueLaterToday ? ContinuationPreference.LaterToday : ContinuationPreference.NextWorkingDay;

        /// <summary>
        /// Reads how long has actually been spent on a card - deliberately
        /// lenient ("1h20", "1:20", "80 min", "85" all mean what they appear
        /// to). Returns false rather than guessing when it cannot tell, so a
        /// half-typed box cannot move the plan about.
        /// </summary>
        public static bool TryParseSpentMinutes(string text, out int minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Anything in brackets is a note, not part of the value.
            var withoutAids = Regex.Replace(text, @"\([^)]*\)", " ").Trim();
            if (withoutAids.Length == 0) return false;

            // These two answers succeed with zero; other text with no numbers fails.
            if (withoutAids.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                withoutAids.Equals("none today", StringComparison.OrdinalIgnoreCase))
                return true;   // nothing logged yet - a valid answer, and zero minutes of it

            // The minutes after the colon must be 0 to 59: "1:20" gives 80, "1:75" falls through
            // to the number reading below.
            var clock = Regex.Match(withoutAids, @"^(\d+)\s*:\s*([0-5]?\d)$");
            if (clock.Success)
            {
                minutes = Clamp(int.Parse(clock.Groups[1].Value) * 60 + int.Parse(clock.Groups[2].Value));
                return true;
            }

            // "1h20", "1 h 20m", "30 m", "1.5h", "90" - every number in the
            // string, hours where the unit starts with "h", minutes otherwise.
            double total = 0;
            var found = false;
            foreach (Match match in Regex.Matches(withoutAids, @"(\d+(?:[.,]\d+)?)\s*([a-z]*)", RegexOptions.IgnoreCase))
            {
                if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    continue;

                var unit = match.Groups[2].Value;
                // Numbers are added together: "1h20" gives 80, "1.5h" gives 90, and a unit not
                // starting with h counts as minutes.
                total += unit.StartsWith("h", StringComparison.OrdinalIgnoreCase) ? value * 60 : value;
                found = true;
            }

            if (!found) return false;

            // Rounded half away from zero, then held between 0 and 1440.
            minutes = Clamp((int)Math.Round(total, MidpointRounding.AwayFromZero));
            return true;
        }

        private static int Clamp(int minutes)
        {
            if (minutes < 0) return 0;
            if (minutes > MaxSpentMinutes) return MaxSpentMinutes;
            return minutes;
        }
    }

    /// <summary>
    /// The progress editor panel's answers: a status, and the time left that
    /// follows it.
    /// </summary>
    public sealed class CompletionState
    {
        public const int DefaultUnfinishedMinutes = 15;

        private int _lastLeft;

        public CompletionState(
            CardCompletionStatus status,
            int spentMinutes,
            int leftMinutes,
            int fallbackLeftMinutes)
        {
            SpentMinutes = Math.Max(0, spentMinutes);
            // The fallback is never below 15 minutes, so a not-done card always gets some time
            // left.
            FallbackLeftMinutes = Math.Max(DefaultUnfinishedMinutes, fallbackLeftMinutes);
            LeftMinutes = Math.Max(0, leftMinutes);
            // Kept before the status rules below change LeftMinutes, so a done card keeps the time
            // it arrived with.
            _lastLeft = LeftMinutes;

            Status = status;

            if (Status == CardCompletionStatus.Done)
            {
                // A card that is done has nothing left.
                LeftMinutes = 0;
            }
            else if (LeftMinutes == 0)
            {
                // Not done with nothing left is impossible, so there is still
                // something to do, and the panel says what.
                LeftMinutes = FallbackLeftMinutes;
            }

            if (LeftMinutes > 0) _lastLeft = LeftMinutes;
        }

        public CardCompletionStatus Status { get; private set; }
        public int SpentMinutes { get; private set; }
        public int LeftMinutes { get; private set; }
        public int FallbackLeftMinutes { get; }

        public bool IsDone => Status == CardCompletionStatus.Done;

        /// <summary>
        /// Moving to Done clears the time left; moving away from Done gives
        /// back what was there before, or the fallback.
        /// </summary>
        public void SetStatus(CardCompletionStatus status)
        {
            if (status == CardCompletionStatus.Done)
            {
                // Remember what was there, so stepping back puts it back.
                if (LeftMinutes > 0) _lastLeft = LeftMinutes;
                LeftMinutes = 0;
            }
            else if (LeftMinutes == 0)
            {
                // An existing non-zero time left is kept when moving between not-done states.
                LeftMinutes = _lastLeft > 0 ? _lastLeft : FallbackLeftMinutes;
            }

            Status = status;
        }

        /// <summary>A typed number of minutes. Zero means done.</summary>
        public void SetLeft(int minutes)
        {
            LeftMinutes = Math.Max(0, minutes);

            // Zero and negative input both finish the card, and the earlier remembered time is
            // kept.
            if (LeftMinutes == 0)
            {
                Status = CardCompletionStatus.Done;
                return;
            }

            _lastLeft = LeftMinutes;

            // Time left means the card is not done.
            if (Status == CardCompletionStatus.Done) Status = CardCompletionStatus.InProgress;
        }

        /// <summary>
        /// Clamped to a day - without it one stray digit stores an impossible
        /// amount of work.
        /// </summary>
        public void SetSpent(int minutes)
        {
            SpentMinutes = Math.Max(0, Math.Min(minutes, CardCompletion.MaxSpentMinutes));
        }
    }
}

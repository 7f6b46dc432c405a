using System;

namespace MyPA.Planning
{
    /// <summary>
    /// Whether the notification window may appear, decided in one place so the
    /// cooldown has a single definition.
    /// </summary>
    public static class AlertsWindowDecision
    {
        /// <remarks>
        /// Three rules, in order:
        ///
        /// A - Nothing is shown while the planner is on screen.
        ///
        /// B - Otherwise an occasion is always shown.
        ///
        /// C - Otherwise alerts are shown only when there are any and the
        ///     cooldown has passed since the window was last shown.
        /// </remarks>
        public static bool ShouldShow(
            bool isOccasion,
            bool plannerOnScreen,
            bool hasAlerts,
            DateTime nowUtc,
            DateTime? lastShownUtc,
            TimeSpan cooldown)
        {
            // The planner on screen suppresses even an occasion.
            if (plannerOnScreen)
                return false;
            if (isOccasion)
                return true;
            if (!hasAlerts)
                return false;
            // Never shown before means shown now; at exactly the cooldown it is shown.
            return !lastShownUtc.HasValue || nowUtc - lastShownUtc.Value >= cooldown;
        }
    }
}

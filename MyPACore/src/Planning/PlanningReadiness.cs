using MyPA.Licensing;

namespace MyPA.Planning
{
    /// <summary>
    /// What stops MyPA from planning, if anything.
    /// </summary>
    public enum PlanningBlocker
    {
        /// <summary>Nothing is missing.</summary>
        None = 0,

        /// <summary>No account has been configured for planning.</summary>
        NoAccounts = 1,

        /// <summary>No trial or licence has been started.</summary>
        NotActivated = 2,

        /// <summary>The trial or licence has lapsed.</summary>
        Expired = 3,
    }

    /// <summary>
    /// Turns "can MyPA plan?" into the sentence the user is shown, with what
    /// is missing and the action that fixes it.
    /// </summary>
    /// <remarks>
    /// Pure on purpose: the caller reads the state and passes the booleans in,
    /// which makes the whole wording reachable by unit tests with no Outlook
    /// session.
    /// </remarks>
    public sealed class PlanningReadiness
    {
        /// <summary>
        /// Readiness that needs nothing said about it. Also a non-null value a
        /// field can start with.
        /// </summary>
        public static readonly PlanningReadiness Ready = new PlanningReadiness(PlanningBlocker.None, null, null, null, 0);

        private PlanningReadiness(
            PlanningBlocker blocker,
            string headline,
            string detail,
            string callToAction,
            int outstandingCount)
        {
            Blocker = blocker;
            Headline = headline;
            Detail = detail;
            CallToAction = callToAction;
            OutstandingCount = outstandingCount;
        }

        public PlanningBlocker Blocker { get; }

        public bool CanPlan => Blocker == PlanningBlocker.None;

        /// <summary>
        /// The one sentence, phrased as what the user can fix. Null exactly when
        /// <see cref="CanPlan"/>.
        /// </summary>
        public string Headline { get; }

        /// <summary>
        /// What to do about it, in the same non-technical terms. Null when
        /// <see cref="CanPlan"/>.
        /// </summary>
        public string Detail { get; }

        /// <summary>
        /// The label of the action that fixes it. Null when <see cref="CanPlan"/>.
        /// </summary>
        public string CallToAction { get; }

        /// <summary>
        /// How many prerequisites are still unmet: a missing account setup and
        /// an unusable licence count one each.
        /// </summary>
        public int OutstandingCount { get; }

        /// <summary>
        /// Builds the readiness for one evaluation.
        ///
        /// Missing accounts are said first; then an unusable licence.
        /// </summary>
        public static PlanningReadiness For(
            bool hasConfiguredAccounts,
            LicenseStatus licenseStatus,
            bool canUseReplan)
        {
            // Counts both unmet prerequisites even though only the first is named in the wording.
            int outstanding =
                (hasConfiguredAccounts ? 0 : 1)
                + (canUseReplan ? 0 : 1);

            // Missing accounts win even when the licence is also unusable.
            if (!hasConfiguredAccounts)
            {
                return new PlanningReadiness(
                    PlanningBlocker.NoAccounts,
                    "Choose which accounts you want MyPA to plan.",
                    "Choose your account, calendar and scheduling windows in Settings, and MyPA will start planning your tasks.",
                    "Open Settings",
                    outstanding);
            }

            // Once accounts exist, canUseReplan alone decides; licenseStatus is read only to word
            // the refusal.
            if (canUseReplan)
                return Ready;

            // Only Inactive is treated as not yet activated; every other status that cannot replan
            // is worded as expired.
            return licenseStatus == LicenseStatus.Inactive
                ? new PlanningReadiness(
                    PlanningBlocker.NotActivated,
                    "Activate MyPA to begin.",
                    "Start your free 45 day trial, or enter a licence key, and planning will begin.",
                    "Start free trial",
                    outstanding)
                : new PlanningReadiness(
                    PlanningBlocker.Expired,
                    "MyPA is no longer activated.",
                    "Enter a licence key to carry on planning your tasks.",
                    "Enter licence",
                    outstanding);
        }
    }
}

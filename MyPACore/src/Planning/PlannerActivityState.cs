namespace MyPA.Planning
{
    /// <summary>
    /// What the planner's screen shows at one moment, as handed to <see cref="PlannerActivityClock"/>.
    /// </summary>
    public sealed class PlannerActivityState
    {
        /// <summary>The planner window is in front and being looked at.</summary>
        public bool IsActive { get; set; }

        /// <summary>A task timer is running, which keeps its own entry.</summary>
        public bool TimerRunning { get; set; }

        public PlannerActivityArea Area { get; set; }

        /// <summary>The message being read or written, if any.</summary>
        public PlannerActivityMessage Message { get; set; }

        /// <summary>The account the screen is showing.</summary>
        public string AccountEntryId { get; set; }
    }
}

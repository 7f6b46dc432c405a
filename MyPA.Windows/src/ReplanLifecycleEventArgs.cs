using System;

namespace MyPA
{
    /// <summary>Raised as a replan starts or ends, with how it is shown.</summary>
    public sealed class ReplanLifecycleEventArgs : EventArgs
    {
        /// <summary>
        /// Carries how the replan is shown to whoever handles its start or end.
        /// </summary>
        public ReplanLifecycleEventArgs(ReplanVisibility visibility)
        {
            Visibility = visibility;
        }

        public ReplanVisibility Visibility { get; }
    }
}

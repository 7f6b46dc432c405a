namespace MyPA.Planning
{
    /// <summary>
    /// How usable Outlook is right now; see <see cref="OutlookHealth"/>.
    /// </summary>
    public enum OutlookHealthState
    {
        /// <summary>Answering normally.</summary>
        Online = 0,

        /// <summary>Slow or failing, but not yet given up on.</summary>
        Degraded = 1,

        /// <summary>Disconnected, or too many setbacks in a row.</summary>
        Offline = 2,
    }
}

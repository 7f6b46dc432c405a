namespace MyPA
{
    /// <summary>
    /// Where a message that arrives while the sweep is open belongs among the cards already on screen:
    /// beside a peer, or replacing it.
    /// </summary>
    internal struct SweepArrivalPlacement
    {
        /// <summary>Where no peer was found at all.</summary>
        public static readonly SweepArrivalPlacement None = default;

        public static SweepArrivalPlacement Beside(SweepSuggestion peer) => new SweepArrivalPlacement { Peer = peer, Folded = false };

        public static SweepArrivalPlacement Replacing(SweepSuggestion peer) => new SweepArrivalPlacement { Peer = peer, Folded = true };

        /// <summary>
        /// The card this arrival is judged against.
        /// </summary>
        public SweepSuggestion Peer { get; private set; }

        /// <summary>
        /// The arrival replaces the peer rather than sitting beside it.
        /// </summary>
        public bool Folded { get; private set; }
    }
}

namespace MyPA.MachineLearning
{
    /// <summary>Where a sweep example's action label came from.</summary>
    public enum SweepLabelSource
    {
        /// <summary>The user's own decision in the sweep: the default.</summary>
        Explicit = 0,
        ArchiveMined,
        DerivedArchiveHeuristic,
        DerivedFlag,
        NegativeFeedback
    }
}

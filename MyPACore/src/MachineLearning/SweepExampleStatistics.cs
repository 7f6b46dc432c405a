namespace MyPA.MachineLearning
{
    /// <summary>Counts of the stored sweep examples (see <see cref="SweepLearningStore.ComputeStatistics"/>).</summary>
    public sealed class SweepExampleStatistics
    {
        /// <summary>Every stored example.</summary>
        public int TotalCount { get; set; }

        /// <summary>Examples counted once per EntryId.</summary>
        public int UniqueCount { get; set; }
    }
}

using System;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// What is known about the stored sweep model and its training data, saved as JSON by
    /// <see cref="SweepLearningStore"/>.
    /// </summary>
    public sealed class SweepModelMetadata
    {
        public DateTime LastTrainedUtc { get; set; }
        public int ExampleCount { get; set; }
        public int DistinctSenders { get; set; }
        public int DistinctActions { get; set; }
        public int DistinctCategories { get; set; }

        /// <summary>When the archive seed finished; MinValue while it has not.</summary>
        public DateTime ArchiveSeedCompletedUtc { get; set; }

        /// <summary>Resume state of an unfinished archive seed; null when there is none.</summary>
        public ArchiveTrainingState ArchiveSeedState { get; set; }

        public DateTime LastRetentionSweepUtc { get; set; }
        public SweepEvaluationSummary ActionEvaluation { get; set; }
    }
}

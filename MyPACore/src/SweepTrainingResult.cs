using MyPA.MachineLearning;

namespace MyPA
{
    /// <summary>What one sweep training pass produced.</summary>
    public sealed class SweepTrainingResult
    {
        /// <summary>The model metadata after the pass: the new one when the model was rebuilt.</summary>
        public SweepModelMetadata Metadata { get; set; }

        /// <summary>A new model was built and saved, so the suggestion engine should reload it.</summary>
        public bool ModelUpdated { get; set; }
    }
}

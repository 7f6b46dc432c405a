using MyPACore.Properties;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// A flag-details prediction (schedule / duration / priority / intensity).
    /// </summary>
    internal sealed class SweepFlagDetailPrediction
    {
        /// <summary>
        /// Carries the same four flag fields that SweepModelPrediction keeps at their defaults.
        /// </summary>
        public SweepScheduleTarget ScheduleTarget { get; set; }
        public float DurationMinutes { get; set; }
        public float Priority { get; set; }
        public float Intensity { get; set; }
    }
}

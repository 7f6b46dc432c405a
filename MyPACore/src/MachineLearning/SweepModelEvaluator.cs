using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MyPACore.Properties;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Evaluation summary for the action model.
    /// </summary>
    public sealed class SweepEvaluationSummary
    {
        public DateTime EvaluatedUtc { get; set; }
        public int TrainCount { get; set; }
        public int HoldoutCount { get; set; }
        public double Accuracy { get; set; }
        public double MacroF1 { get; set; }

        /// <summary>
        /// Expected calibration error of the winning probability, before and
        /// after temperature scaling, on the holdout. Lower is better.
        /// </summary>
        public double EceBefore { get; set; }
        /// <summary>
        /// Both values come from the same holdout, so their difference shows the effect of the
        /// fitted temperature.
        /// </summary>
        public double EceAfter { get; set; }

        /// <summary>
        /// Fitted softmax temperature (1.0 = no change).
        /// </summary>
        public double CalibrationTemperature { get; set; } = 1.0;

        /// <summary>
        /// Class names are looked up ignoring case.
        /// </summary>
        public Dictionary<string, SweepClassMetrics> Classes { get; set; } =
            new Dictionary<string, SweepClassMetrics>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class SweepClassMetrics
    {
        /// <summary>
        /// Support is the number of holdout examples whose true action is this class.
        /// </summary>
        public int Support { get; set; }
        public double Precision { get; set; }
        public double Recall { get; set; }
        public double F1 { get; set; }
    }
}

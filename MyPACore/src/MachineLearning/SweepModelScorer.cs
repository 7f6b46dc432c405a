/*
 * Turns the output of a count model into prediction objects. The model is loaded once, when the
 * scorer is built, from the store's aggregate file plus its correspondence data. TryPredict asks
 * the model for an action; when an action other than None wins, it builds a prediction with the
 * flag details zeroed. It then resolves the example's account through SweepAccountHelper and asks
 * for a category in that account's space, keeping it only at confidence 0.25 or above and
 * recording diagnostics in every case. TryPredictFlagDetails is a separate call that returns
 * schedule, duration, priority and intensity. Both calls return false when the model is missing or
 * not ready.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MyPACore.Properties;

namespace MyPA.MachineLearning
{
    internal sealed class SweepModelScorer
    {
        private readonly SweepLearningStore _store;
        /// <summary>
        /// Settings are not null-checked; when null, no account resolves and predictions carry no
        /// category.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// This is null when no aggregates could be loaded, which keeps IsReady false for the
        /// scorer's whole life.
        /// </summary>
        private readonly SweepCountModel _model;

        /// <summary>
        /// Minimum model confidence required before a predicted category is
        /// attached to the prediction. Below this no category is set.
        /// </summary>
        private const float CategoryConfidenceThreshold = 0.25f;

        public SweepModelScorer(SweepLearningStore store, Settings settings)
        {
            if (store == null)
                throw new ArgumentNullException("store");
            _store = store;
            _settings = settings;
            // The model is read only here, so aggregates saved later are not seen until a new
            // scorer is created.
            _model = LoadModel(store);
        }

        /// <summary>
        /// Loads the aggregate model and attaches the correspondence data used
        /// for category prediction.
        /// </summary>
        private static SweepCountModel LoadModel(SweepLearningStore store)
        {
            var model = SweepCountModel.LoadAggregates(store.AggregateModelPath);
            if (model == null)
                return null;

            // Correspondence data is attached only after the aggregates load, because category
            // prediction runs on the same model instance.
            model.LoadCorrespondence(store.CorrespondenceDataPath);
            return model;
        }

        public bool IsReady
        {
            // Both checks are needed: a model can load and still report that it is not ready.
            get { return _model != null && _model.IsReady; }
        }

        public bool TryPredict(SweepLearningExample example, out SweepModelPrediction prediction)
        {
            prediction = null;
            if (!IsReady || example == null)
                return false;

            Dictionary<SweepAction, double> probabilities;
            SweepAction bestAction;
            float confidence;
            int senderEvidence;
            float senderFlagShare;
            if (!_model.TryPredictAction(
                    example, out probabilities, out bestAction, out confidence,
                    out senderEvidence, out senderFlagShare))
                return false;

            // A winning None is treated as no prediction, so callers never receive a None action.
            if (bestAction == SweepAction.None)
                return false;

            // Flag details stay at defaults here; see TryPredictFlagDetails.
            prediction = new SweepModelPrediction
            {
                Action = bestAction,
                ActionConfidence = confidence,
                DurationMinutes = 0f,
                ScheduleTarget = SweepScheduleTarget.None,
                Priority = 0f,
                Intensity = 0f,
                ActionProbabilities = probabilities,
                SenderEvidence = senderEvidence,
                SenderFlagShare = senderFlagShare
            };

            SweepAccountKind category_account;
            // The account picks the category space; without it no category lookup is attempted.
            if (SweepAccountHelper.TryResolveAccountKind(example.StoreId, _settings,
                    out category_account))
            {
                string category;
                float category_confidence;
                string category_diagnostics;
                bool categorized = _model.TryPredictCategory(
                    example, category_account, out category, out category_confidence,
                    out category_diagnostics);

                // Diagnostics are stored before the threshold test so the model's explanation
                // survives when the category is dropped.
                prediction.CategoryDiagnostics = category_diagnostics;

                // For example, a confidence of 0.30 passes and sets Category; 0.20 goes to the
                // branch below.
                if (categorized && !string.IsNullOrEmpty(category)
                    && category_confidence >= CategoryConfidenceThreshold)
                {
                    // The category is normalized before it is stored, so it matches the form
                    // SweepSuggestion uses.
                    prediction.Category = SweepSuggestion.NormalizeCategoryValue(category);
                    prediction.CategoryConfidence = category_confidence;
                    prediction.CategoryAccount = category_account;
                }
                else if (categorized && category_confidence < CategoryConfidenceThreshold)
                {
                    prediction.CategoryDiagnostics = string.Format(
                        "{0}; rejected: confidence {1:0.###} < scorer threshold {2:0.###}",
                        category_diagnostics, category_confidence,
                        CategoryConfidenceThreshold);
                }
            }
            else
            {
                prediction.CategoryDiagnostics =
                    "no category: could not resolve account kind for store";
            }

            // This returns true even when no category was set; callers test Category for null.
            return true;
        }

        /// <summary>
        /// Predicts flag details (schedule, duration, priority, intensity) for
        /// an example. Returns false when the model is not ready or cannot
        /// predict them.
        /// </summary>
        public bool TryPredictFlagDetails(SweepLearningExample example,
            out SweepFlagDetailPrediction flagPrediction)
        {
            flagPrediction = null;
            if (!IsReady || example == null)
                return false;

            SweepScheduleTarget schedule;
            float duration, priority, intensity;
            // Unlike TryPredict, this does not screen out any schedule value; whatever the model
            // reports is returned.
            if (!_model.TryPredictFlagDetails(example, out schedule, out duration,
                    out priority, out intensity))
                return false;

            flagPrediction = new SweepFlagDetailPrediction
            {
                ScheduleTarget = schedule,
                DurationMinutes = duration,
                Priority = priority,
                Intensity = intensity
            };
            return true;
        }
    }

    /// <summary>
    /// Holds one action prediction plus an optional category and the sender statistics the model
    /// reported.
    /// </summary>
    internal sealed class SweepModelPrediction
    {
        public SweepAction Action { get; set; }
        public float ActionConfidence { get; set; }
        /// <summary>
        /// TryPredict always leaves these four fields at zero or None; flag details come back
        /// separately from TryPredictFlagDetails.
        /// </summary>
        public float DurationMinutes { get; set; }
        public SweepScheduleTarget ScheduleTarget { get; set; }
        public float Priority { get; set; }
        public float Intensity { get; set; }
        public string Category { get; set; }
        public float CategoryConfidence { get; set; }
        /// <summary>
        /// This is meaningful only when Category is set; otherwise it keeps the enum default.
        /// </summary>
        public SweepAccountKind CategoryAccount { get; set; }
        public Dictionary<SweepAction, double> ActionProbabilities { get; set; }

        /// <summary>
        /// Human-readable explanation of the category decision.
        /// </summary>
        public string CategoryDiagnostics { get; set; }

        /// <summary>Total flag/response observations backing this sender (0 = new).</summary>
        public int SenderEvidence { get; set; }

        /// <summary>Observed flag+response rate for this sender (0 when unseen).</summary>
        public float SenderFlagShare { get; set; }
    }
}

/*
 * Builds the count model in one pass over the stored examples, dropping null ones and those whose
 * action is None. Along the way it counts distinct actions, senders and categories. It builds and
 * saves the aggregates only when at least 15 examples and 2 distinct actions remain. The returned
 * metadata carries the new counts and copies the seed, retention and evaluation fields from the
 * stored metadata, so a rebuild does not clear them. TryTrain logs any exception, including
 * cancellation, and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MyPACore.Properties;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Builds the sweep model. There is no iterative training: the model is a set
    /// of count tables, so "training" is a single aggregation pass followed by
    /// saving the aggregate model.
    /// </summary>
    internal sealed class SweepModelTrainer
    {
        /// <summary>
        /// With 14 usable examples, TryTrain returns false and saves nothing.
        /// </summary>
        private const int MinimumExamples = 15;
        /// <summary>
        /// A model needs at least two actions to choose between; examples that all share one action
        /// are rejected.
        /// </summary>
        private const int MinimumDistinctActions = 2;

        private readonly SweepLearningStore _store;
        private readonly Settings _settings;

        public SweepModelTrainer(SweepLearningStore store, Settings settings)
        {
            if (store == null)
                throw new ArgumentNullException("store");
            _store = store;
            _settings = settings;
        }

        public bool TryTrain(CancellationToken cancellationToken, out SweepModelMetadata metadata)
        {
            try
            {
                // A false result means the data was too thin, and metadata is then null.
                return TryTrainCore(cancellationToken, out metadata);
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("Sweep model aggregation was cancelled.");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("Sweep model aggregation failed with an exception.", ex);
                // Failures are logged, then rethrown rather than turned into a false result.
                throw;
            }
        }

        private bool TryTrainCore(CancellationToken cancellationToken, out SweepModelMetadata metadata)
        {
            metadata = null;
            // Checked before any store read so that an early cancel costs nothing.
            cancellationToken.ThrowIfCancellationRequested();

            // The fallback keeps the field copies below from reading a null object.
            SweepModelMetadata existingMetadata = _store.LoadMetadata() ?? new SweepModelMetadata();

            var examples = new List<SweepLearningExample>();
            var distinctActions = new HashSet<SweepAction>();
            var distinctSenders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var distinctCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (SweepLearningExample example in _store.EnumerateExamples(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Examples whose action is None are left out of every count as well as the model.
                if (example == null || example.Action == SweepAction.None)
                    continue;

                examples.Add(example);
                distinctActions.Add(example.Action);
                // Senders are counted ignoring case, so "A@x" and "a@x" count once.
                if (!string.IsNullOrEmpty(example.SenderAddress))
                    distinctSenders.Add(example.SenderAddress);
                if (!string.IsNullOrEmpty(example.Category))
                    distinctCategories.Add(example.Category);
            }

            Logger.LogInfo(
                string.Format("Sweep aggregation data: usableExamples={0}, distinctActions={1}, ",
                    examples.Count, distinctActions.Count) +
                string.Format("distinctSenders={0}, distinctCategories={1}.",
                    distinctSenders.Count, distinctCategories.Count));

            // The example count is checked first; for instance, 20 examples sharing one action
            // pass here but fail the next check.
            if (examples.Count < MinimumExamples)
            {
                Logger.LogInfo(string.Format(
                    "Sweep aggregation skipped: only {0} usable example(s) (need {1}).",
                    examples.Count, MinimumExamples));
                return false;
            }
            if (distinctActions.Count < MinimumDistinctActions)
            {
                Logger.LogInfo(string.Format(
                    "Sweep aggregation skipped: only {0} distinct action(s) (need {1}).",
                    distinctActions.Count, MinimumDistinctActions));
                return false;
            }

            // This is the last cancellation point; the build and save below run to completion.
            cancellationToken.ThrowIfCancellationRequested();

            var stopwatch = Stopwatch.StartNew();
            var model = SweepCountModel.Build(examples, _settings);
            // Aggregates are written before any metadata is built, so if the save throws, no
            // metadata is returned.
            model.SaveAggregates(_store.AggregateModelPath);
            stopwatch.Stop();

            Logger.LogInfo(
                string.Format("Sweep model aggregation completed in {0:F1}s ",
                    stopwatch.Elapsed.TotalSeconds) +
                string.Format("(examples={0}, senders={1}).",
                    examples.Count, distinctSenders.Count));

            metadata = new SweepModelMetadata
            {
                LastTrainedUtc = DateTime.UtcNow,
                ExampleCount = examples.Count,
                DistinctSenders = distinctSenders.Count,
                DistinctActions = distinctActions.Count,
                DistinctCategories = distinctCategories.Count,
                ArchiveSeedCompletedUtc = existingMetadata.ArchiveSeedCompletedUtc,
                ArchiveSeedState = existingMetadata.ArchiveSeedState,
                LastRetentionSweepUtc = existingMetadata.LastRetentionSweepUtc,
                ActionEvaluation = existingMetadata.ActionEvaluation
            };
            return true;
        }
    }
}

using System.Threading;
using System.Threading.Tasks;
using MyPACore.Properties;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// One sweep training pass: rebuilds the count model from the stored examples and saves the new
    /// metadata with it. Too little data leaves the old model and metadata in place.
    /// </summary>
    internal sealed class SweepTrainingEngine
    {
        private readonly SweepLearningStore _store;
        private readonly Settings _settings;

        public SweepTrainingEngine(SweepLearningStore store, Settings settings)
        {
            _store = store;
            _settings = settings;
        }

        public Task<SweepTrainingResult> RunAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var trainer = new SweepModelTrainer(_store, _settings);
                SweepModelMetadata metadata;
                if (!trainer.TryTrain(cancellationToken, out metadata))
                {
                    return new SweepTrainingResult { Metadata = _store.LoadMetadata(), ModelUpdated = false };
                }

                // The trainer leaves persisting the metadata to its caller.
                _store.SaveMetadata(metadata);
                return new SweepTrainingResult { Metadata = metadata, ModelUpdated = true };
            }, cancellationToken);
        }
    }
}

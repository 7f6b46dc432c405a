/*
 * Schedules and runs training of the sweep suggestion model, and seeds its example store from mail
 * already sitting in each account's archive folder. A one-shot timer drives the periodic checks.
 * Each check waits for out-of-hours time or an in-hours override. It then trains through
 * SweepTrainingEngine only when enough examples exist, archive seeding is finished, and the model
 * is stale, forced, or has enough new examples, reloading the planner's model when it changes.
 * Archive seeding runs on a background task, samples archived mail up to a fixed cap, labels each
 * mail as follow-up or archive, and saves resumable progress in the store's metadata as it goes,
 * using a scan of recent Sent Items for recipient counts and sent conversations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using MyPA.MachineLearning;
using Newtonsoft.Json;
using Exception = System.Exception;

namespace MyPA
{
    public sealed class SweepTrainingManager
    {
        /// <summary>
        /// A trained model counts as stale once this long has passed since its last training, and
        /// staleness alone is enough to start a background run.
        /// </summary>
        private static readonly TimeSpan SweepTrainingInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// During working hours a background run is still allowed once the last training is at
        /// least this old; for example, a model last trained eight days ago may retrain
        /// mid-morning.
        /// </summary>
        private static readonly TimeSpan InHoursTrainingOverrideInterval = TimeSpan.FromDays(7);
        /// <summary>
        /// Gap between ordinary background checks, and also the minimum spacing between two
        /// unforced checks that pass the gates.
        /// </summary>
        private static readonly TimeSpan SweepTrainingCheckInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// No background training starts until the store reports at least this many unique
        /// examples.
        /// </summary>
        private const int SweepTrainingMinimumExamples = 30;
        /// <summary>
        /// Number of unique examples added since the last training that by itself justifies
        /// retraining a model that is neither stale nor forced.
        /// </summary>
        private const int SweepTrainingMinimumDelta = 10;
        /// <summary>
        /// Minimum gap between two progress events of the same phase during archive training.
        /// </summary>
        private static readonly TimeSpan ProgressReportInterval = TimeSpan.FromMilliseconds(500);

        private readonly Planner _planner;
        private readonly Microsoft.Office.Interop.Outlook.Application _outlookApp;
        private readonly MyPACore.Properties.Settings _settings;
        private readonly SweepLearningStore _sweepLearningStore;
        /// <summary>
        /// Shared by all archive folders for picking random sample start positions; every use takes
        /// a lock on the instance itself.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Guards _trainingTask, whose presence is what IsArchiveTrainingInProgress reports.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Guards only the reference swap of _sentConversationHashes; each set is built first and
        /// replaced whole, not edited after it is published, so readers can search a captured
        /// reference outside the lock.
        /// </summary>
        private readonly object _sentConversationsLock = new object();
        private Task _trainingTask;
        private HashSet<ulong> _sentConversationHashes = new HashSet<ulong>();
        /// <summary>
        /// Identity of the mailbox user, taken from the first archive mail that yields one and
        /// reused for every later example in the same run; cleared at the start of each run.
        /// </summary>
        private SweepUserIdentity _archiveUserIdentity;
        /// <summary>
        /// Guards the timer, _nextBackgroundCheckUtc and _forceNextBackgroundCheck.
        /// </summary>
        private readonly object _backgroundTimerLock = new object();
        /// <summary>
        /// Guards _backgroundTrainingTask and the two background timestamps below it.
        /// </summary>
        private readonly object _backgroundTrainingSync = new object();
        private System.Threading.Timer _backgroundTrainingTimer;
        private Task _backgroundTrainingTask;
        /// <summary>
        /// Time of the last background check that got past the gates; unforced checks within
        /// SweepTrainingCheckInterval of it are put off.
        /// </summary>
        private DateTime _lastBackgroundTrainingCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Last training time, seeded from saved metadata in the constructor and updated after each
        /// training run.
        /// </summary>
        private DateTime _lastBackgroundTrainingUtc = DateTime.MinValue;
        /// <summary>
        /// Due time of the pending ordinary timer fire, or MinValue when none is pending; used so a
        /// later request never pushes an earlier check back.
        /// </summary>
        private DateTime _nextBackgroundCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Set while an immediate check is pending; ordinary scheduling requests are ignored until
        /// the timer callback consumes it.
        /// </summary>
        private bool _forceNextBackgroundCheck;
        /// <summary>
        /// These two fields throttle archive progress events and are touched only from the archive
        /// background thread.
        /// </summary>
        private DateTime _lastProgressRaisedUtc = DateTime.MinValue;
        private string _lastProgressPhase;
        // Sent items this far back are scanned to build the domain/recipient
        // correspondence signals.
        private const int CorrespondenceLookbackMonths = 6;
        // Safety valve for the correspondence scan: it stops once it has scanned this
        // many sent mails.
        private const int CorrespondenceScanLimit = 5000;
        /// <summary>
        /// An interval of 1 visits every mail in range; a larger interval is computed when the
        /// archive holds more mail than the example limit.
        /// </summary>
        private const int DefaultArchiveTrainingSampleInterval = 1;
        /// <summary>
        /// Upper bound on examples added by one archive seeding, enforced both by the sample
        /// interval and by stopping once the processed count reaches it.
        /// </summary>
        private const int ArchiveTrainingExampleLimit = 10000;
        /// <summary>
        /// Result of the folder survey for one account: where its archive folder lives and how many
        /// in-range mails its whole folder tree holds.
        /// </summary>
        private sealed class ArchiveFolderInfo
        {
            public string StoreId { get; set; }
            public string FolderEntryId { get; set; }
            public int MailCount { get; set; }
        }

        /// <summary>
        /// Fails fast on any missing dependency, then seeds the last training time from saved
        /// metadata so an existing model isn't treated as never trained. The store receives the
        /// live archive-training flag and the out-of-hours test as callbacks for its retention
        /// sweeps.
        /// </summary>
        public SweepTrainingManager(Planner planner, Microsoft.Office.Interop.Outlook.Application outlookApp, MyPACore.Properties.Settings settings, SweepLearningStore learningStore)
        {
            _planner = planner ?? throw new ArgumentNullException(nameof(planner));
            _outlookApp = outlookApp ?? throw new ArgumentNullException(nameof(outlookApp));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _sweepLearningStore = learningStore ?? throw new ArgumentNullException(nameof(learningStore));
            var metadata = _sweepLearningStore.LoadMetadata();
            if (metadata != null)
                _lastBackgroundTrainingUtc = metadata.LastTrainedUtc;

            _sweepLearningStore.ConfigureRetentionSweeps(
                () => IsArchiveTrainingInProgress,
                IsOutOfHours);

            // Check straight away rather than waiting for the first 30-minute tick.
            ScheduleBackgroundSweepTraining(forceCheck: true);
        }

        /// <summary>
        /// Raised when a background archive run starts and again when it ends; handlers run one by
        /// one and an exception in one is logged without stopping the others.
        /// </summary>
        public event EventHandler<ArchiveTrainingStatusEventArgs> ArchiveTrainingStatusChanged;

        /// <summary>
        /// Requests an ordinary check, which at most brings the next check forward to thirty
        /// minutes from now and never delays one already due sooner.
        /// </summary>
        public void NotifyExampleRecorded()
        {
            ScheduleBackgroundSweepTraining();
        }

        /// <summary>
        /// Requests a check that fires at once and skips the example-growth and staleness tests,
        /// though not the working-hours gate, the minimum example count or the archive-seed checks.
        /// </summary>
        public void TriggerSweepTrainingCheck()
        {
            ScheduleBackgroundSweepTraining(forceCheck: true);
        }

        /// <summary>
        /// Runs the training engine directly, outside the background gates, with the caller's
        /// cancellation. The last training time keeps its old value when the result carries no
        /// metadata, the planner reloads its model only when the engine reports a change, and an
        /// ordinary check is scheduled afterwards whether or not a result came back.
        /// </summary>
        public async Task<SweepTrainingResult> RunSweepLearningPassAsync(CancellationToken cancellationToken)
        {
            var engine = new SweepTrainingEngine(_sweepLearningStore, _settings);
            var result = await engine.RunAsync(cancellationToken).ConfigureAwait(false);
            if (result != null)
            {
                lock (_backgroundTrainingSync)
                {
                    _lastBackgroundTrainingUtc = result.Metadata?.LastTrainedUtc ?? _lastBackgroundTrainingUtc;
                }

                if (result.ModelUpdated)
                    _planner.ReloadSweepSuggestionModel();
            }

            ScheduleBackgroundSweepTraining();
            return result;
        }

        /// <summary>
        /// The timer is one-shot: it is created dormant and each request sets a single due time
        /// with no period. A forced request fires it at once. An ordinary request aims thirty
        /// minutes ahead but gives way when a forced check is pending or a sooner fire is already
        /// set; with a fire due in ten minutes, a new request for thirty minutes from now is
        /// dropped.
        /// </summary>
        private void ScheduleBackgroundSweepTraining(bool forceCheck = false)
        {
            try
            {
                lock (_backgroundTimerLock)
                {
                    if (_backgroundTrainingTimer == null)
                    {
                        // Infinite due time and period leave the timer created but not started.
                        _backgroundTrainingTimer = new System.Threading.Timer(BackgroundTrainingTimerCallback, null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
                    }

                    if (forceCheck)
                    {
                        _forceNextBackgroundCheck = true;
                        _nextBackgroundCheckUtc = DateTime.UtcNow;
                        _backgroundTrainingTimer.Change(TimeSpan.Zero, System.Threading.Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        if (_forceNextBackgroundCheck)
                        {
                            return;
                        }

                        var candidate = DateTime.UtcNow + SweepTrainingCheckInterval;
                        // MinValue means no ordinary fire is pending, so the new due time is
                        // accepted in that case.
                        if (_nextBackgroundCheckUtc != DateTime.MinValue && candidate >= _nextBackgroundCheckUtc)
                        {
                            return;
                        }

                        _nextBackgroundCheckUtc = candidate;
                        _backgroundTrainingTimer.Change(SweepTrainingCheckInterval, System.Threading.Timeout.InfiniteTimeSpan);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to schedule sweep training timer.", ex);
            }
        }

        /// <summary>
        /// Consumes the force flag and due time first, so any scheduling request made while this
        /// check runs arms a fresh timer. Gates follow in order: working hours without override, a
        /// run still in progress, and, for unforced checks, a previous check less than thirty
        /// minutes ago; each one reschedules an ordinary check and returns.
        /// </summary>
        private void BackgroundTrainingTimerCallback(object state)
        {
            bool forceCheck;
            lock (_backgroundTimerLock)
            {
                forceCheck = _forceNextBackgroundCheck;
                _forceNextBackgroundCheck = false;
                _nextBackgroundCheckUtc = DateTime.MinValue;
            }

            try
            {
                DateTime now = DateTime.Now;
                // A forced check that lands in working hours is rescheduled as an ordinary one,
                // because the force flag has already been cleared above.
                if (!IsOutOfHours(now) && !ShouldOverrideOutOfHours())
                {
                    Logger.LogInfo($"Sweep training deferred: within working hours and override not yet due (now={now:t}). " +
                        "Training will run out-of-hours or once the override interval elapses.");
                    ScheduleBackgroundSweepTraining();
                    return;
                }

                lock (_backgroundTrainingSync)
                {
                    // A run still in progress pushes this check back by an ordinary interval
                    // instead of starting a second run.
                    if (_backgroundTrainingTask != null && !_backgroundTrainingTask.IsCompleted)
                    {
                        ScheduleBackgroundSweepTraining();
                        return;
                    }

                    var nowUtc = DateTime.UtcNow;
                    if (!forceCheck
                        && _lastBackgroundTrainingCheckUtc != DateTime.MinValue
                        && (nowUtc - _lastBackgroundTrainingCheckUtc) < SweepTrainingCheckInterval)
                    {
                        ScheduleBackgroundSweepTraining();
                        return;
                    }

                    _lastBackgroundTrainingCheckUtc = nowUtc;
                    // The task is assigned while _backgroundTrainingSync is held; its finally
                    // block takes the same lock to clear the field, so it can't clear it before
                    // this assignment lands.
                    _backgroundTrainingTask = EvaluateSweepTrainingAsync(forceCheck);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to evaluate sweep training state.", ex);
                ScheduleBackgroundSweepTraining();
            }
        }

        /// <summary>
        /// Decides whether training may run during working hours. When no training time is known in
        /// memory the saved metadata is read. With no model trained yet it allows training only
        /// once the archive seed is recorded complete; otherwise it allows it once the last
        /// training is at least seven days old. Any error yields false, which keeps training to
        /// out-of-hours time.
        /// </summary>
        private bool ShouldOverrideOutOfHours()
        {
            try
            {
                DateTime lastTrainedUtc;
                SweepModelMetadata metadata = null;
                lock (_backgroundTrainingSync)
                {
                    lastTrainedUtc = _lastBackgroundTrainingUtc;
                }

                if (lastTrainedUtc == DateTime.MinValue)
                {
                    metadata = _sweepLearningStore.LoadMetadata();
                    if (metadata != null)
                    {
                        lastTrainedUtc = metadata.LastTrainedUtc;
                    }
                }

                if (lastTrainedUtc == DateTime.MinValue)
                {
                    // The first trained model isn't built yet. Hold off training until
                    // the archive seed is recorded complete; after that, build the first
                    // model during working hours instead of waiting out the 7-day
                    // override interval.
                    metadata = metadata ?? _sweepLearningStore.LoadMetadata();
                    if ((metadata?.ArchiveSeedCompletedUtc ?? DateTime.MinValue) == DateTime.MinValue)
                        return false;

                    Logger.LogInfo("Sweep training override: first model not yet trained; allowing training during working hours.");
                    return true;
                }

                return DateTime.UtcNow - lastTrainedUtc >= InHoursTrainingOverrideInterval;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to determine sweep training scheduling window.", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the decision on the thread pool. Training needs at least thirty unique examples, a
        /// completed archive seed with no leftover seed state, and no archive run in progress; past
        /// those gates it needs a forced check, a stale model, or at least ten new examples.
        /// </summary>
        private Task EvaluateSweepTrainingAsync(bool forceCheck)
        {
            return Task.Run(async () =>
            {
                try
                {
                    var stats = await _sweepLearningStore.ComputeStatisticsAsync(CancellationToken.None).ConfigureAwait(false);
                    // Null statistics count as zero examples.
                    if (stats == null || stats.UniqueCount < SweepTrainingMinimumExamples)
                    {
                        Logger.LogInfo($"Sweep training check: not enough examples yet ({stats?.UniqueCount ?? 0}/{SweepTrainingMinimumExamples}); skipping.");
                        return;
                    }

                    var metadata = _sweepLearningStore.LoadMetadata() ?? new SweepModelMetadata();
                    // The same test drives NeedsArchiveSweepTrainingPrompt, so training and the
                    // archive prompt agree on when seeding is finished.
                    if (metadata.ArchiveSeedCompletedUtc == DateTime.MinValue || metadata.ArchiveSeedState != null)
                    {
                        Logger.LogInfo($"Sweep training check: archive seeding not complete (completedUtc={metadata.ArchiveSeedCompletedUtc:o}, " +
                            $"seedStatePending={(metadata.ArchiveSeedState != null)}); skipping training.");
                        return;
                    }

                    // Archive training appends examples while it runs, so model training waits
                    // until it has finished.
                    if (IsArchiveTrainingInProgress)
                    {
                        Logger.LogInfo("Sweep training check: archive training still in progress; skipping.");
                        return;
                    }

                    var nowUtc = DateTime.UtcNow;
                    // Clamped at zero in case the store now holds fewer unique examples than the
                    // count saved with the last model. Example: 45 unique against 38 at last
                    // training gives 7, below the delta of ten, so with a model trained five hours
                    // ago and an unforced check nothing is trained.
                    var newExamples = Math.Max(0, stats.UniqueCount - metadata.ExampleCount);
                    // A model never trained, or last trained 24 hours or more ago, counts as
                    // stale.
                    var staleModel = metadata.LastTrainedUtc == DateTime.MinValue || (nowUtc - metadata.LastTrainedUtc) >= SweepTrainingInterval;
                    var hasEnoughDelta = newExamples >= SweepTrainingMinimumDelta;

                    if (!forceCheck && !staleModel && !hasEnoughDelta)
                    {
                        Logger.LogInfo($"Sweep training check: nothing to do (examples={stats.UniqueCount}, newSinceLastTrain={newExamples}, " +
                            $"staleModel={staleModel}, forceCheck={forceCheck}); skipping.");
                        return;
                    }

                    Logger.LogInfo($"Sweep training check: starting training (examples={stats.UniqueCount}, newSinceLastTrain={newExamples}, " +
                        $"staleModel={staleModel}, forceCheck={forceCheck}).");

                    await RunSweepTrainingBackgroundCoreAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to evaluate sweep training state.", ex);
                }
                finally
                {
                    // Runs on every exit path, including the early skips, so the task slot is
                    // freed and the next ordinary check is queued; stamping the check time here
                    // spaces the next unforced check thirty minutes from the end of this one.
                    lock (_backgroundTrainingSync)
                    {
                        _backgroundTrainingTask = null;
                        _lastBackgroundTrainingCheckUtc = DateTime.UtcNow;
                    }
                    ScheduleBackgroundSweepTraining();
                }
            });
        }

        /// <summary>
        /// Refreshes the Sent Items data first, so the correspondence file and the
        /// sent-conversation set are rebuilt before the engine runs. The planner reloads its model
        /// only on a reported change, and the training time is taken from the result's metadata,
        /// falling back to the saved metadata and then to a new metadata object.
        /// </summary>
        private async Task RunSweepTrainingBackgroundCoreAsync()
        {
            try
            {
                var correspondenceCancellation = CancellationToken.None;
                RefreshCorrespondence(correspondenceCancellation);

                var engine = new SweepTrainingEngine(_sweepLearningStore, _settings);
                var result = await engine.RunAsync(CancellationToken.None).ConfigureAwait(false);

                var metadata = result?.Metadata ?? _sweepLearningStore.LoadMetadata() ?? new SweepModelMetadata();

                if (result?.ModelUpdated == true)
                {
                    Logger.LogInfo("Background sweep training updated the model.");
                    _planner.ReloadSweepSuggestionModel();
                }
                else
                {
                    Logger.LogInfo("Background sweep training completed (no changes).");
                }

                lock (_backgroundTrainingSync)
                {
                    _lastBackgroundTrainingUtc = metadata.LastTrainedUtc;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Background sweep training failed", ex);
            }
        }

        // Out of hours when no account in use is within its configured work hours for
        // the current weekday. With no account in use at all, every time counts as
        // out of hours.
        private bool IsOutOfHours(DateTime localTime)
        {
            // DayOfWeek numbers Sunday as 0, so row 0 of each work-hours array is read as Sunday.
            var dayIndex = (int)localTime.DayOfWeek;
            var timeOfDay = localTime.TimeOfDay;

            var primaryConfigured = _settings.UsePrimaryAccount;
            // Personal and secondary accounts share the secondary work-hours array.
            var personalConfigured = _settings.UsePersonalAccount || _settings.UseSecondaryAccount;

            var inPrimaryHours = primaryConfigured && IsWithinConfiguredHours(_settings.PrimaryWorkHoursArray, dayIndex, timeOfDay);
            var inSecondaryHours = personalConfigured && IsWithinConfiguredHours(_settings.SecondaryWorkHoursArray, dayIndex, timeOfDay);

            if (!primaryConfigured && !personalConfigured)
            {
                return true;
            }

            return !(inPrimaryHours || inSecondaryHours);
        }

        /// <summary>
        /// Each row holds a day's start and end as fractional hours, with the end exclusive. A row
        /// of 8.5 and 17 means 08:30 up to 17:00, so 16:59 is inside and 17:00 is not. A missing
        /// array, a day beyond the array's rows, or a row whose end is not after its start counts
        /// as outside working hours, so a span past midnight can't be expressed.
        /// </summary>
        private static bool IsWithinConfiguredHours(float[,] hours, int dayIndex, TimeSpan timeOfDay)
        {
            if (hours == null)
            {
                return false;
            }

            if (dayIndex < 0 || dayIndex >= hours.GetLength(0))
            {
                return false;
            }

            var start = hours[dayIndex, 0];
            var end = hours[dayIndex, 1];
            if (end <= start)
            {
                return false;
            }

            var startTime = TimeSpan.FromHours(start);
            var endTime = TimeSpan.FromHours(end);

            return timeOfDay >= startTime && timeOfDay < endTime;
        }

        /// <summary>
        /// True when the archive seed hasn't been recorded complete or seed state is still saved,
        /// which also covers a seed stopped part way. A metadata read failure returns false.
        /// </summary>
        public bool NeedsArchiveSweepTrainingPrompt()
        {
            try
            {
                var metadata = _sweepLearningStore.LoadMetadata() ?? new SweepModelMetadata();
                return metadata.ArchiveSeedCompletedUtc == DateTime.MinValue || metadata.ArchiveSeedState != null;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to check archive training metadata.", ex);
                return false;
            }
        }

        /// <summary>
        /// True only while a run started by StartArchiveSweepTraining is alive; the synchronous
        /// RunArchiveSweepTraining does not set it.
        /// </summary>
        public bool IsArchiveTrainingInProgress
        {
            get
            {
                lock (_sync)
                {
                    return _trainingTask != null;
                }
            }
        }

        /// <summary>
        /// Restarts archive training only when saved seed state shows unfinished work; a metadata
        /// read failure is logged and nothing starts.
        /// </summary>
        public void ResumePendingTraining()
        {
            SweepModelMetadata metadata = null;
            try
            {
                metadata = _sweepLearningStore.LoadMetadata() ?? new SweepModelMetadata();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load archive training metadata.", ex);
            }

            if (metadata != null && HasPendingArchiveTraining(metadata))
            {
                Logger.LogInfo("Resuming archive sweep training from saved state.");
                StartArchiveSweepTraining();
            }
        }

        /// <summary>
        /// At most one background archive run can exist, because the check and the assignment share
        /// _sync; a second call returns false. The start event is raised after the lock is
        /// released.
        /// </summary>
        public bool StartArchiveSweepTraining()
        {
            lock (_sync)
            {
                if (_trainingTask != null)
                {
                    return false;
                }

                _trainingTask = Task.Run(() => RunArchiveSweepTrainingBackground());
            }

            RaiseArchiveTrainingStatusChanged(new ArchiveTrainingStatusEventArgs(true, false, false, null));
            return true;
        }

        /// <summary>
        /// Runs archive training synchronously on the caller's thread with the caller's progress
        /// and cancellation and discards the outcome; the in-progress flag and status events are
        /// not involved.
        /// </summary>
        public void RunArchiveSweepTraining(IProgress<SweepProgress> progress, CancellationToken cancellationToken)
        {
            RunArchiveSweepTrainingCore(progress, cancellationToken);
        }

        /// <summary>
        /// Seeds the example store from archived mail in resumable steps. A fresh run surveys each
        /// account's archive tree, picks a sample interval that keeps the total under the example
        /// limit and saves that plan. Each folder then records where its sampling started and how
        /// far it got, and the metadata is saved after every sampled mail, so an interrupted run
        /// resumes where it stopped. Cancellation escapes as OperationCanceledException with
        /// progress already saved.
        /// </summary>
        private ArchiveTrainingOutcome RunArchiveSweepTrainingCore(IProgress<SweepProgress> progress, CancellationToken cancellationToken)
        {
            Logger.LogCommand("Run archive sweep training", null);

            var metadata = _sweepLearningStore.LoadMetadata() ?? new SweepModelMetadata();
            if (metadata.ArchiveSeedCompletedUtc != DateTime.MinValue && metadata.ArchiveSeedState == null)
            {
                // Already done — nothing to queue, so it's finished either way.
                progress?.Report(new SweepProgress("Archive training already completed.", 0, 0));
                return ArchiveTrainingOutcome.Completed;
            }

            // Labelling relies on the sent-conversation set, so it is loaded, or rebuilt from Sent
            // Items, before any mail is examined.
            EnsureSentConversationsLoaded(cancellationToken);
            _archiveUserIdentity = null;

            var state = metadata.ArchiveSeedState;
            var stateCreated = false;
            if (state != null)
            {
                // Saved state with a non-positive interval or a total above the limit can't be
                // resumed under the current sampling rules, so it is dropped and a new plan is
                // built.
                if (state.SampleInterval <= 0
                    || state.TotalCount > ArchiveTrainingExampleLimit)
                {
                    metadata.ArchiveSeedState = null;
                    PersistArchiveTrainingState(metadata);
                    state = null;
                }
            }

            if (state == null || state.RootFolders == null || state.RootFolders.Count == 0)
            {
                // Only mail received in the last six months is counted here and later sampled; the
                // cutoff is kept in the saved state so a resumed run uses the same window.
                var cutoff = DateTime.Now.AddMonths(-6);
                var folders = CollectArchiveFolders(cancellationToken, cutoff, out var archiveFolderFound);
                // Folders whose count failed are left out while a folder with zero mails stays in,
                // so an empty list means either no archive folder opened or every count failed.
                if (folders.Count == 0)
                {
                    var missingFolderMessage = archiveFolderFound
                        ? "The archive folder holds no mail old enough to train from."
                        : "No archive folder is set. Choose one in Settings, under Email.";
                    progress?.Report(new SweepProgress(missingFolderMessage, 0, 0));
                    return archiveFolderFound ? ArchiveTrainingOutcome.NothingToTrain : ArchiveTrainingOutcome.NoArchiveFolder;
                }

                var sampleInterval = DefaultArchiveTrainingSampleInterval;
                // Negative counts are treated as zero. Example: folders of 12,001 and 11,499 mails
                // give 23,500, an interval of ceiling(2.35) = 3, and 4,001 + 3,833 = 7,834 planned
                // samples. Because each folder rounds up on its own, many small folders can push
                // the sum past the limit, which the loop corrects by raising the interval one step
                // at a time.
                var rawTotal = folders.Sum(info => Math.Max(0, info.MailCount));
                var totalCount = rawTotal;
                if (rawTotal > ArchiveTrainingExampleLimit)
                {
                    sampleInterval = Math.Max(1, (int)Math.Ceiling(rawTotal / (double)ArchiveTrainingExampleLimit));
                    totalCount = folders.Sum(info => CalculateArchiveSampleCount(info.MailCount, sampleInterval));
                    while (totalCount > ArchiveTrainingExampleLimit)
                    {
                        sampleInterval++;
                        totalCount = folders.Sum(info => CalculateArchiveSampleCount(info.MailCount, sampleInterval));
                    }
                }
                state = new ArchiveTrainingState
                {
                    CutoffLocal = cutoff,
                    TotalCount = Math.Min(totalCount, ArchiveTrainingExampleLimit),
                    SampleInterval = sampleInterval,
                    ProcessedCount = 0,
                    RootFolders = folders.Select(info => new ArchiveTrainingRootState
                    {
                        StoreId = info.StoreId,
                        FolderEntryId = info.FolderEntryId,
                        Completed = false
                    }).ToList(),
                    Folders = new List<ArchiveTrainingFolderState>()
                };
                metadata.ArchiveSeedState = state;
                stateCreated = true;
            }

            if (state == null)
            {
                return ArchiveTrainingOutcome.NothingToTrain;
            }

            if (state.Folders == null)
            {
                state.Folders = new List<ArchiveTrainingFolderState>();
            }

            if (state.RootFolders == null)
            {
                state.RootFolders = new List<ArchiveTrainingRootState>();
            }

            if (state.TotalCount < 0)
            {
                state.TotalCount = 0;
            }

            // A new plan is saved before any folder is touched, so an interruption from here on
            // resumes with the same plan.
            if (stateCreated)
            {
                PersistArchiveTrainingState(metadata);
            }

            // total is kept at or above processed so progress fractions never exceed one.
            var processed = Math.Max(0, state.ProcessedCount);
            var total = Math.Max(state.TotalCount, processed);

            // Saved state that lacks a cutoff falls back to four months back.
            var cutoffLocal = state.CutoffLocal != DateTime.MinValue
                ? state.CutoffLocal
                : DateTime.Now.AddMonths(-4);

            progress?.Report(new SweepProgress("Preparing archive training...", processed, total));

            Microsoft.Office.Interop.Outlook.NameSpace mapi = null;
            // The stop point is the example limit, or the planned total when that is smaller.
            var effectiveTotal = ArchiveTrainingExampleLimit;
            if (state.TotalCount > 0)
            {
                effectiveTotal = Math.Min(effectiveTotal, state.TotalCount);
            }

            try
            {
                // The MAPI namespace is held for the whole walk and released in the outer finally,
                // including on cancellation.
                mapi = _outlookApp.GetNamespace("MAPI");
                foreach (var rootFolder in state.RootFolders)
                {
                    if (rootFolder == null || rootFolder.Completed)
                        continue;

                    cancellationToken.ThrowIfCancellationRequested();

                    MAPIFolder folder = null;
                    try
                    {
                        // Roots are reopened from their entry and store IDs, so the saved plan
                        // holds no live COM objects.
                        folder = mapi.GetFolderFromID(rootFolder.FolderEntryId, rootFolder.StoreId);
                        ProcessArchiveFolder(folder, rootFolder.StoreId, cutoffLocal, state, metadata, ref processed, ref total, progress, cancellationToken);
                        // A root is marked complete and saved only after its whole tree has been
                        // walked; one that throws stays incomplete, is logged, and the loop moves
                        // on to the next root.
                        rootFolder.Completed = true;
                        state.ProcessedCount = processed;
                        state.TotalCount = Math.Max(state.TotalCount, total);
                        PersistArchiveTrainingState(metadata);

                        // Once the stop point is reached the remaining roots are marked complete
                        // too, so HasPendingArchiveTraining won't report them as unfinished.
                        if (processed >= effectiveTotal)
                        {
                            foreach (var trackedRoot in state.RootFolders)
                            {
                                if (trackedRoot != null)
                                {
                                    trackedRoot.Completed = true;
                                }
                            }

                            state.ProcessedCount = processed;
                            state.TotalCount = Math.Max(state.TotalCount, processed);
                            PersistArchiveTrainingState(metadata);
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation leaves this root incomplete and escapes after the COM
                        // release below; the saved per-folder positions let the next run continue
                        // from there.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Failed to process archive folder {rootFolder.FolderEntryId}.", ex);
                    }
                    finally
                    {
                        if (folder != null)
                        {
                            Marshal.ReleaseComObject(folder);
                        }
                    }
                }
            }
            finally
            {
                if (mapi != null)
                {
                    Marshal.ReleaseComObject(mapi);
                }
            }

            // ProcessArchiveMail stops adding at the limit, so processed can't exceed it; this
            // only pins the saved counts when the limit was reached.
            if (processed >= ArchiveTrainingExampleLimit)
            {
                processed = ArchiveTrainingExampleLimit;
                total = Math.Max(total, processed);
                state.ProcessedCount = processed;
                state.TotalCount = total;
                PersistArchiveTrainingState(metadata);
            }

            // Recording the completion time and dropping the state makes the early check at the
            // top of this method return on later calls, and opens the archive-seed gate for
            // background model training.
            metadata.ArchiveSeedCompletedUtc = DateTime.UtcNow;
            metadata.ArchiveSeedState = null;
            PersistArchiveTrainingState(metadata);

            progress?.Report(new SweepProgress("Archive training complete.", processed, Math.Max(total, processed)));
            return ArchiveTrainingOutcome.Completed;
        }

        /// <summary>
        /// Body of the task started by StartArchiveSweepTraining, run with no cancellation. The
        /// task slot is cleared before the final event so handlers see IsArchiveTrainingInProgress
        /// as false, and any outcome reached without an exception also forces an immediate training
        /// check.
        /// </summary>
        private void RunArchiveSweepTrainingBackground()
        {
            Exception caughtException = null;
            var outcome = ArchiveTrainingOutcome.Failed;
            try
            {
                // ForwardingProgress reports on this same thread, so throttling happens before any
                // handler runs.
                var progress = new ForwardingProgress(value => ReportArchiveTrainingProgress(value));
                outcome = RunArchiveSweepTrainingCore(progress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                caughtException = ex;
                Logger.LogError("Archive sweep training failed.", ex);
            }
            finally
            {
                lock (_sync)
                {
                    _trainingTask = null;
                }

                if (caughtException != null)
                {
                    // An exception is reported as Failed, and in that case no training check is
                    // forced.
                    RaiseArchiveTrainingStatusChanged(new ArchiveTrainingStatusEventArgs(ArchiveTrainingOutcome.Failed, caughtException));
                }
                else
                {
                    // Training ran without an exception but still left pending seed
                    // state: it was interrupted rather than failed, so report it as
                    // paused instead of complete.
                    if (outcome == ArchiveTrainingOutcome.Completed && NeedsArchiveSweepTrainingPrompt())
                    {
                        outcome = ArchiveTrainingOutcome.Paused;
                    }

                    RaiseArchiveTrainingStatusChanged(new ArchiveTrainingStatusEventArgs(outcome, null));
                    ScheduleBackgroundSweepTraining(forceCheck: true);
                }
            }
        }

        public event EventHandler<SweepProgress> ArchiveTrainingProgress;

        /// <summary>
        /// Raises an event when the phase text changes, when 500 ms have passed since the last
        /// event, or when processed reaches a positive total. Example: mail-by-mail reports
        /// arriving every 100 ms in one phase pass about one in five, while the final completion
        /// report passes because its phase text differs from the per-mail reports.
        /// </summary>
        private void ReportArchiveTrainingProgress(SweepProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (!string.Equals(progress.Phase, _lastProgressPhase, StringComparison.Ordinal)
                || (now - _lastProgressRaisedUtc) >= ProgressReportInterval
                || (progress.Total > 0 && progress.Processed >= progress.Total))
            {
                _lastProgressRaisedUtc = now;
                _lastProgressPhase = progress.Phase;
                try
                {
                    ArchiveTrainingProgress?.Invoke(this, progress);
                }
                catch (Exception ex)
                {
                    Logger.LogError("ArchiveTrainingProgress handler failed.", ex);
                }
            }
        }

        /// <summary>
        /// Unlike NeedsArchiveSweepTrainingPrompt, true only when saved seed state exists and still
        /// shows unfinished folders or a processed count short of a positive total.
        /// </summary>
        public bool IsArchiveTrainingPaused
        {
            get
            {
                try
                {
                    var metadata = _sweepLearningStore.LoadMetadata();
                    return metadata != null && HasPendingArchiveTraining(metadata);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to check archive training metadata.", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Pending when any root or sub-folder state is incomplete, or when a positive total hasn't
        /// been reached; with no saved state nothing is pending.
        /// </summary>
        private static bool HasPendingArchiveTraining(SweepModelMetadata metadata)
        {
            var state = metadata?.ArchiveSeedState;
            if (state == null)
            {
                return false;
            }

            if (state.RootFolders != null && state.RootFolders.Any(folder => folder != null && !folder.Completed))
            {
                return true;
            }

            if (state.Folders != null && state.Folders.Any(folder => folder != null && !folder.Completed))
            {
                return true;
            }

            if (state.TotalCount > 0 && state.ProcessedCount < state.TotalCount)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the delegate first so a concurrent unsubscribe can't null it mid-call, then calls
        /// each subscriber separately so one handler's exception is logged without skipping the
        /// rest.
        /// </summary>
        private void RaiseArchiveTrainingStatusChanged(ArchiveTrainingStatusEventArgs args)
        {
            var handlers = ArchiveTrainingStatusChanged;
            if (handlers == null)
                return;

            foreach (EventHandler<ArchiveTrainingStatusEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    Logger.LogError("ArchiveTrainingStatusChanged handler failed.", ex);
                }
            }
        }

        /// <summary>
        /// Calls the action directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
        /// each report to the synchronization context captured when it was created.
        /// </summary>
        private sealed class ForwardingProgress : IProgress<SweepProgress>
        {
            private readonly Action<SweepProgress> _report;

            public ForwardingProgress(Action<SweepProgress> report)
            {
                _report = report;
            }

            public void Report(SweepProgress value)
            {
                _report(value);
            }
        }

        /// <summary>
        /// Rebuilds both Sent Items signals from each configured account's store: hashed counts per
        /// recipient address and per non-generic domain, and the set of hashed conversation IDs.
        /// Store IDs are deduplicated ignoring case, so an account configured twice is scanned
        /// once. A store that can't be opened or scanned is logged and skipped while the others'
        /// results are still saved; cancellation is the only error that escapes.
        /// </summary>
        private void RefreshCorrespondence(CancellationToken cancellationToken)
        {
            try
            {
                var counts = new Dictionary<ulong, int>();
                var conversationHashes = new HashSet<ulong>();

                var storeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                void AddStore(string entryId)
                {
                    if (!string.IsNullOrEmpty(entryId))
                        storeIds.Add(entryId);
                }
                AddStore(_settings.PrimaryAccountEntryId);
                AddStore(_settings.PersonalAccountEntryId);
                AddStore(_settings.SecondaryAccountEntryId);

                // This history only builds the domain/recipient correspondence signals.
                var cutoff = DateTime.Now.AddMonths(-CorrespondenceLookbackMonths);

                foreach (var storeId in storeIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    Microsoft.Office.Interop.Outlook.Store store = null;
                    MAPIFolder sentFolder = null;
                    try
                    {
                        store = _planner.LookupStoreForAccount(storeId);
                        if (store == null) continue;

                        // The Sent Items folder is language independent and always
                        // present, so this avoids relying on a store's localized name.
                        try
                        {
                            sentFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                        }
                        catch
                        {
                            continue;
                        }
                        if (sentFolder == null) continue;

                        ScanSentFolder(sentFolder, cutoff, counts, conversationHashes, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Failed to scan Sent Items for store " + storeId + ".", ex);
                    }
                    finally
                    {
                        if (sentFolder != null) Marshal.ReleaseComObject(sentFolder);
                        if (store != null) Marshal.ReleaseComObject(store);
                    }
                }

                // The correspondence file and the conversation set, in memory and on disk, are
                // replaced whole rather than merged with earlier scans.
                new SweepCountModel { Correspondence = counts }.SaveCorrespondence(_sweepLearningStore.CorrespondenceDataPath);
                StoreSentConversations(conversationHashes);
                Logger.LogInfo($"Sweep correspondence scan complete: {counts.Count} distinct recipient key(s), " +
                    $"{conversationHashes.Count} sent conversation(s).");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to refresh sweep correspondence data.", ex);
            }
        }

        /// <summary>
        /// Sorting by SentOn descending is attempted before the date restriction, and a failure of
        /// either step is ignored. When the restriction fails the walk covers the whole folder,
        /// bounded only by the scan limit.
        /// </summary>
        private void ScanSentFolder(MAPIFolder folder, DateTime cutoff, Dictionary<ulong, int> counts, HashSet<ulong> conversationHashes,
            CancellationToken cancellationToken)
        {
            Items items = null;
            Items restrictedItems = null;
            try
            {
                items = folder.Items;
                if (items == null) return;
                try { items.Sort("[SentOn]", true); } catch { }

                try
                {
                    // The date is formatted with the current culture's short date and short time
                    // pattern.
                    var filter = string.Format("[SentOn] >= '{0:g}'", cutoff);
                    restrictedItems = items.Restrict(filter);
                    // Once the restricted view exists the original collection is released and only
                    // the view is tracked, so the finally block releases each wrapper once.
                    Marshal.ReleaseComObject(items);
                    items = restrictedItems;
                    restrictedItems = null;
                }
                catch
                {
                }

                var scanned = 0;
                // Only mail items count toward the scan limit; other item types are released and
                // skipped.
                foreach (var raw in items)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (raw is MailItem mail)
                    {
                        try
                        {
                            CollectRecipientKeys(mail, counts);
                            CollectConversationHash(mail, conversationHashes);
                            scanned++;
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(mail);
                        }
                    }
                    else if (raw != null && Marshal.IsComObject(raw))
                    {
                        Marshal.ReleaseComObject(raw);
                    }

                    if (scanned >= CorrespondenceScanLimit)
                        break;
                }
            }
            finally
            {
                if (items != null) Marshal.ReleaseComObject(items);
                if (restrictedItems != null) Marshal.ReleaseComObject(restrictedItems);
            }
        }

        private static void CollectRecipientKeys(MailItem mail, Dictionary<ulong, int> counts)
        {
            Recipients recipients = null;
            try
            {
                recipients = mail.Recipients;
                if (recipients == null) return;
                var count = recipients.Count;
                for (var index = 1; index <= count; index++)
                {
                    Recipient recipient = null;
                    try
                    {
                        recipient = recipients[index];
                        if (recipient == null) continue;
                        var address = ResolveRecipientSmtp(recipient);
                        if (string.IsNullOrWhiteSpace(address)) continue;
                        AddCorrespondenceKey(counts, address);
                        var domain = ExtractCorrespondenceDomain(address);
                        if (!string.IsNullOrEmpty(domain) && !SweepGenericDomains.IsGeneric(domain))
                            AddCorrespondenceKey(counts, domain);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (recipient != null) Marshal.ReleaseComObject(recipient);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (recipients != null) Marshal.ReleaseComObject(recipients);
            }
        }

        /// <summary>
        /// Returns the address only when it contains an @; other address forms, such as Exchange
        /// directory addresses, yield null and the recipient adds nothing.
        /// </summary>
        private static string ResolveRecipientSmtp(Recipient recipient)
        {
            try
            {
                var address = recipient.Address;
                if (!string.IsNullOrWhiteSpace(address) && address.Contains("@"))
                {
                    return address;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A zero hash is treated as no key and ignored.
        /// </summary>
        private static void AddCorrespondenceKey(Dictionary<ulong, int> counts, string value)
        {
            var hash = SweepFrequencyHasher.Hash(value);
            if (hash == 0UL) return;
            counts[hash] = counts.TryGetValue(hash, out var existing) ? existing + 1 : 1;
        }

        private static string ExtractCorrespondenceDomain(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return null;
            var at = address.LastIndexOf('@');
            if (at < 0 || at == address.Length - 1) return null;
            return address.Substring(at + 1).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Conversation IDs are kept only as hashes; a mail without an ID, a zero hash or a read
        /// failure adds nothing.
        /// </summary>
        private static void CollectConversationHash(MailItem mail, HashSet<ulong> conversationHashes)
        {
            if (conversationHashes == null) return;
            try
            {
                var id = mail.ConversationID;
                if (string.IsNullOrEmpty(id)) return;
                var hash = SweepFrequencyHasher.Hash(id);
                if (hash != 0UL) conversationHashes.Add(hash);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The in-memory set is swapped before the file write, so a failed write still leaves the
        /// new set in use.
        /// </summary>
        private void StoreSentConversations(HashSet<ulong> conversationHashes)
        {
            var set = conversationHashes ?? new HashSet<ulong>();
            lock (_sentConversationsLock)
            {
                _sentConversationHashes = set;
            }

            try
            {
                var path = _sweepLearningStore.SentConversationsDataPath;
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Saved as a JSON array of the hash values.
                File.WriteAllText(path, JsonConvert.SerializeObject(set));
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to save sweep sent-conversation data.", ex);
            }
        }

        /// <summary>
        /// Replaces the in-memory set only when the file exists and deserializes to a non-null set;
        /// read or parse failures are logged and the current set stays.
        /// </summary>
        private void LoadSentConversations()
        {
            try
            {
                var path = _sweepLearningStore.SentConversationsDataPath;
                if (!File.Exists(path)) return;
                var loaded = JsonConvert.DeserializeObject<HashSet<ulong>>(File.ReadAllText(path));
                if (loaded != null)
                {
                    lock (_sentConversationsLock)
                    {
                        _sentConversationHashes = loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load sweep sent-conversation data.", ex);
            }
        }

        /// <summary>
        /// Tries the cheapest source first: the set already in memory, then the saved file, then a
        /// full Sent Items scan. An empty set counts as not loaded, so a mailbox with no sent
        /// conversations triggers the scan on every call.
        /// </summary>
        private void EnsureSentConversationsLoaded(CancellationToken cancellationToken)
        {
            lock (_sentConversationsLock)
            {
                if (_sentConversationHashes.Count > 0) return;
            }

            LoadSentConversations();

            lock (_sentConversationsLock)
            {
                if (_sentConversationHashes.Count > 0) return;
            }

            RefreshCorrespondence(cancellationToken);
        }

        /// <summary>
        /// The set reference is read under the lock and searched outside it, which holds because
        /// sets are published whole. An empty set or an unreadable conversation ID means no match.
        /// </summary>
        private bool IsInSentConversation(MailItem mail)
        {
            HashSet<ulong> hashes;
            lock (_sentConversationsLock)
            {
                hashes = _sentConversationHashes;
            }

            if (hashes == null || hashes.Count == 0) return false;

            try
            {
                var id = mail.ConversationID;
                if (string.IsNullOrEmpty(id)) return false;
                return hashes.Contains(SweepFrequencyHasher.Hash(id));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds each configured account's archive folder through the planner and counts its
        /// in-range mail. archiveFolderFound becomes true once any archive folder opens, even if
        /// its count then fails; a store that can't be resolved or has no archive folder is
        /// skipped.
        /// </summary>
        private List<ArchiveFolderInfo> CollectArchiveFolders(CancellationToken cancellationToken, DateTime cutoff, out bool archiveFolderFound)
        {
            var results = new List<ArchiveFolderInfo>();
            var accountStoreIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddAccount(string entryId)
            {
                if (!string.IsNullOrEmpty(entryId))
                    accountStoreIds.Add(entryId);
            }
            archiveFolderFound = false;
            AddAccount(_settings.PrimaryAccountEntryId);
            AddAccount(_settings.PersonalAccountEntryId);
            AddAccount(_settings.SecondaryAccountEntryId);

            foreach (var storeId in accountStoreIds)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Microsoft.Office.Interop.Outlook.Store store = null;
                MAPIFolder inbox = null;
                MAPIFolder archiveFolder = null;

                try
                {
                    store = _planner.LookupStoreForAccount(storeId);
                    if (store == null)
                    {
                        continue;
                    }

                    archiveFolder = _planner.MailFolders?.OpenArchiveFolder(store.StoreID, false);

                    if (archiveFolder == null)
                    {
                        continue;
                    }

                    archiveFolderFound = true;

                    var itemCount = CountArchiveMailItems(archiveFolder, cancellationToken, cutoff);
                    if (itemCount >= 0)
                    {
                        results.Add(new ArchiveFolderInfo
                        {
                            StoreId = store.StoreID,
                            FolderEntryId = archiveFolder.EntryID,
                            MailCount = itemCount
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to evaluate archive folder for store {storeId}.", ex);
                }
                finally
                {
                    if (archiveFolder != null)
                    {
                        Marshal.ReleaseComObject(archiveFolder);
                    }

                    if (inbox != null)
                    {
                        Marshal.ReleaseComObject(inbox);
                    }

                    if (store != null)
                    {
                        Marshal.ReleaseComObject(store);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Counts mail received on or after the cutoff in this folder and, recursively, every
        /// sub-folder. When the date restriction fails the folder's full item count is used
        /// instead. A failure while counting returns -1, which CollectArchiveFolders reads as a
        /// folder to leave out.
        /// </summary>
        private int CountArchiveMailItems(MAPIFolder folder, CancellationToken cancellationToken, DateTime cutoff)
        {
            if (folder == null)
                return 0;

            var count = 0;
            Items items = null;
            Items restrictedItems = null;
            Folders childFolders = null;

            try
            {
                items = folder.Items;
                if (items != null)
                {
                    var filter = string.Format("[ReceivedTime] >= '{0:g}'", cutoff);
                    try
                    {
                        restrictedItems = items.Restrict(filter);
                        Marshal.ReleaseComObject(items);
                        items = restrictedItems;
                        restrictedItems = null;
                    }
                    catch
                    {
                        // fall back to original collection
                    }

                    var itemCount = items.Count;
                    count += itemCount;
                }

                childFolders = folder.Folders;
                if (childFolders != null)
                {
                    var childCount = childFolders.Count;
                    // Child folders are visited by 1-based index and each is released right after
                    // it is counted.
                    for (var i = 1; i <= childCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        MAPIFolder childFolder = null;
                        try
                        {
                            childFolder = childFolders[i];
                            if (childFolder != null)
                            {
                                count += CountArchiveMailItems(childFolder, cancellationToken, cutoff);
                            }
                        }
                        finally
                        {
                            if (childFolder != null)
                            {
                                Marshal.ReleaseComObject(childFolder);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to count archive mail items.", ex);
                return -1;
            }
            finally
            {
                if (items != null)
                {
                    Marshal.ReleaseComObject(items);
                }

                if (restrictedItems != null)
                {
                    Marshal.ReleaseComObject(restrictedItems);
                }

                if (childFolders != null)
                {
                    Marshal.ReleaseComObject(childFolders);
                }
            }

            return count;
        }

        /// <summary>
        /// Ceiling division gives an upper bound on how many items one folder yields at this
        /// interval. Example: 10 items at interval 3 give 4, matching positions 1, 4, 7 and 10 when
        /// sampling starts at 1; a start of 3 yields only 3, 6 and 9.
        /// </summary>
        private static int CalculateArchiveSampleCount(int itemCount, int sampleInterval)
        {
            if (itemCount <= 0)
            {
                return 0;
            }

            var interval = Math.Max(1, sampleInterval);
            return (itemCount + interval - 1) / interval;
        }

        /// <summary>
        /// Picks a 1-based start within the first interval, so sampling doesn't always begin on
        /// item 1. Example: 10 items at interval 3 give a window of 3 and a start of 1, 2 or 3. An
        /// empty folder gets 1. The shared Random is locked because it is not thread-safe.
        /// </summary>
        private int GetArchiveSampleStartIndex(int itemCount, int sampleInterval)
        {
            if (itemCount <= 0)
            {
                return 1;
            }

            var interval = Math.Max(1, sampleInterval);
            var window = Math.Min(itemCount, interval);
            int offset;
            lock (_random)
            {
                offset = _random.Next(window);
            }

            return offset + 1;
        }

        /// <summary>
        /// Folder state is matched by store and entry ID ignoring case; a new entry starts with
        /// StartIndex 0, meaning no sample start has been chosen yet, and is saved at once.
        /// </summary>
        private ArchiveTrainingFolderState GetOrCreateArchiveFolderState(ArchiveTrainingState state, SweepModelMetadata metadata, string storeId, string folderEntryId)
        {
            if (state == null)
            {
                return null;
            }

            if (state.Folders == null)
            {
                state.Folders = new List<ArchiveTrainingFolderState>();
            }

            var existing = state.Folders.FirstOrDefault(f =>
                string.Equals(f.StoreId, storeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.FolderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                existing = new ArchiveTrainingFolderState
                {
                    StoreId = storeId,
                    FolderEntryId = folderEntryId,
                    StartIndex = 0,
                    NextIndex = 0,
                    Completed = false
                };

                state.Folders.Add(existing);
                PersistArchiveTrainingState(metadata);
            }

            return existing;
        }

        /// <summary>
        /// Save failures are logged, not thrown, so training carries on with the in-memory state.
        /// </summary>
        private void PersistArchiveTrainingState(SweepModelMetadata metadata)
        {
            if (metadata == null)
            {
                return;
            }

            try
            {
                _sweepLearningStore.SaveMetadata(metadata);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to persist archive training state.", ex);
            }
        }

        /// <summary>
        /// Walks one folder's in-range mail, then its sub-folders depth first, all sharing the
        /// running processed and total counts through ref. The folder's sample start is chosen once
        /// and saved, and NextIndex moves forward after each mail item, so a resumed run skips
        /// positions already visited. A folder is marked complete once its mail and all its
        /// children are done, or as soon as the stop point is reached.
        /// </summary>
        private void ProcessArchiveFolder(MAPIFolder folder, string storeId, DateTime cutoff, ArchiveTrainingState state, SweepModelMetadata metadata, ref int processed, ref int total, IProgress<SweepProgress> progress, CancellationToken cancellationToken)
        {
            if (folder == null)
            {
                return;
            }

            var folderState = GetOrCreateArchiveFolderState(state, metadata, storeId, folder.EntryID);
            if (folderState == null)
            {
                return;
            }

            if (folderState.Completed)
            {
                return;
            }

            var effectiveTotal = ArchiveTrainingExampleLimit;
            if (state != null && state.TotalCount > 0)
            {
                effectiveTotal = Math.Min(effectiveTotal, state.TotalCount);
            }

            // A folder reached after the stop point is marked complete without opening its items.
            if (processed >= effectiveTotal)
            {
                folderState.Completed = true;
                PersistArchiveTrainingState(metadata);
                return;
            }

            Items items = null;
            Items restrictedItems = null;
            Folders childFolders = null;

            try
            {
                items = folder.Items;
                if (items != null)
                {
                    var filter = string.Format("[ReceivedTime] >= '{0:g}'", cutoff);
                    try
                    {
                        restrictedItems = items.Restrict(filter);
                        Marshal.ReleaseComObject(items);
                        items = restrictedItems;
                        restrictedItems = null;
                    }
                    catch
                    {
                        // fall back to original collection
                    }

                    var itemCount = items.Count;
                    // An interval below 1 is raised to 1 so the sampling loop always advances.
                    var sampleInterval = Math.Max(1, state?.SampleInterval ?? DefaultArchiveTrainingSampleInterval);

                    if (itemCount > 0)
                    {
                        // StartIndex 0 means this folder hasn't been sampled yet; once chosen it
                        // is saved before the first mail so a resume reuses it.
                        if (folderState.StartIndex <= 0)
                        {
                            folderState.StartIndex = GetArchiveSampleStartIndex(itemCount, sampleInterval);
                            folderState.NextIndex = folderState.StartIndex;
                            PersistArchiveTrainingState(metadata);
                        }

                        // Example: StartIndex 2, NextIndex 8 and interval 3 resume at item 8, then
                        // 11, 14 and so on up to the item count.
                        for (var i = Math.Max(folderState.NextIndex, folderState.StartIndex); i <= itemCount; i += sampleInterval)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // Checked before each item is read, so no extra mail is fetched once
                            // the stop point is reached.
                            if (processed >= effectiveTotal)
                            {
                                break;
                            }

                            object raw = null;
                            try
                            {
                                raw = items[i];
                                if (raw is MailItem mail)
                                {
                                    ProcessArchiveMail(mail, cutoff, ref processed, total, progress);
                                    // NextIndex advances for every mail item ProcessArchiveMail
                                    // returns from, including those it skipped without adding an
                                    // example, so skipped mail isn't revisited on resume.
                                    folderState.NextIndex = i + sampleInterval;
                                    state.ProcessedCount = processed;
                                    if (processed > total)
                                    {
                                        total = processed;
                                        state.TotalCount = total;
                                    }
                                    // Saving after each mail keeps the resume point at most one
                                    // mail behind.
                                    PersistArchiveTrainingState(metadata);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError("Failed to analyse archive mail.", ex);
                            }
                            finally
                            {
                                if (raw is MailItem mail)
                                {
                                    Marshal.ReleaseComObject(mail);
                                }
                                else if (raw != null)
                                {
                                    Marshal.ReleaseComObject(raw);
                                }
                            }
                        }

                        // When the stop point is reached inside this folder's own items, its
                        // children are not visited.
                        if (processed >= effectiveTotal)
                        {
                            folderState.Completed = true;
                            PersistArchiveTrainingState(metadata);
                            return;
                        }
                    }
                }

                childFolders = folder.Folders;
                if (childFolders != null)
                {
                    var childCount = childFolders.Count;
                    for (var i = 1; i <= childCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        MAPIFolder childFolder = null;
                        try
                        {
                            childFolder = childFolders[i];
                            if (childFolder != null)
                            {
                                // Children reuse the root's store ID and keep their own folder
                                // state entries.
                                ProcessArchiveFolder(childFolder, storeId, cutoff, state, metadata, ref processed, ref total, progress, cancellationToken);

                                if (processed >= effectiveTotal)
                                {
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            if (childFolder != null)
                            {
                                Marshal.ReleaseComObject(childFolder);
                            }
                        }

                        if (processed >= effectiveTotal)
                        {
                            break;
                        }
                    }
                }

                // Reached once every sampled position and every child has been walked, or after a
                // child reached the stop point.
                folderState.Completed = true;
                PersistArchiveTrainingState(metadata);
            }
            finally
            {
                if (items != null)
                {
                    Marshal.ReleaseComObject(items);
                }

                if (restrictedItems != null)
                {
                    Marshal.ReleaseComObject(restrictedItems);
                }

                if (childFolders != null)
                {
                    Marshal.ReleaseComObject(childFolders);
                }
            }
        }

        /// <summary>
        /// Adds at most one example per mail and counts only mail that produced one. The mail's
        /// date is its received time, else its sent time; mail dated before the cutoff is skipped,
        /// while mail with no readable date is kept. The user identity is taken once from the first
        /// mail and reused for the rest of the run.
        /// </summary>
        private void ProcessArchiveMail(MailItem mail, DateTime cutoff, ref int processed, int total, IProgress<SweepProgress> progress)
        {
            if (mail == null)
            {
                return;
            }

            // A second guard on the hard limit, independent of the planned total.
            if (processed >= ArchiveTrainingExampleLimit)
            {
                return;
            }

            DateTime? received = null;
            try
            {
                var candidate = mail.ReceivedTime;
                if (candidate != DateTime.MinValue)
                {
                    received = candidate;
                }
            }
            catch
            {
            }

            if (!received.HasValue)
            {
                try
                {
                    var candidate = mail.SentOn;
                    if (candidate != DateTime.MinValue)
                    {
                        received = candidate;
                    }
                }
                catch
                {
                }
            }

            // When the received-time restriction falls back to the full folder, this check is what
            // keeps older mail out.
            if (received.HasValue && received.Value < cutoff)
            {
                return;
            }

            if (_archiveUserIdentity == null)
            {
                try
                {
                    _archiveUserIdentity = SweepLearningExample.CreateUserIdentity(mail);
                }
                catch
                {
                    _archiveUserIdentity = null;
                }
            }

            var example = SweepLearningExample.Capture(mail, null, _archiveUserIdentity);
            // A null example means the mail couldn't be captured; it is skipped and not counted.
            if (example == null)
            {
                return;
            }

            var action = DetermineArchiveTrainingAction(mail, example);
            // With a non-null mail and example the action is Flag or Archive, so None only arises
            // from the null guard.
            if (action == SweepAction.None)
            {
                return;
            }

            example.ApplyOutcome(action, mail, null, false);
            // Follow-up examples are labelled as derived from flags and all others as derived from
            // the archive heuristic.
            example.LabelSource = action == SweepAction.Flag ? SweepLabelSource.DerivedFlag : SweepLabelSource.DerivedArchiveHeuristic;

            _sweepLearningStore.AppendExample(example, false);

            processed++;
            progress?.Report(new SweepProgress("Training from archive...", processed, total));
        }

        /// <summary>
        /// Decides whether an archived mail is a FollowUp (Flag) or a plain
        /// bulk-triage Archive example for training. Any follow-up evidence — Outlook
        /// flag set, marked complete, task state, reply or forward, or a
        /// ConversationID from mail you also sent — trains FollowUp/Flag. Mail with no
        /// such evidence trains Archive.
        /// </summary>
        private SweepAction DetermineArchiveTrainingAction(MailItem mail, SweepLearningExample example)
        {
            if (mail == null || example == null)
            {
                return SweepAction.None;
            }

            if (IsArchiveFollowUpCandidate(mail))
            {
                return SweepAction.Flag;
            }

            return SweepAction.Archive;
        }

        /// <summary>
        /// Returns true as soon as any check shows follow-up: flag marked or completed, marked as a
        /// task, a reply or forward verb, then membership in the sent-conversation set. A failed
        /// read of the flag or task state counts as no evidence and the next check runs.
        /// </summary>
        private bool IsArchiveFollowUpCandidate(MailItem mail)
        {
            try
            {
                if (mail.FlagStatus == OlFlagStatus.olFlagMarked || mail.FlagStatus == OlFlagStatus.olFlagComplete)
                {
                    return true;
                }
            }
            catch
            {
                // Ignore flag read failures
            }

            try
            {
                if (mail.IsMarkedAsTask)
                {
                    return true;
                }
            }
            catch
            {
                // Ignore task state read failures
            }

            if (HasBeenRepliedOrForwarded(mail))
            {
                return true;
            }

            if (IsInSentConversation(mail))
            {
                return true;
            }

            return false;
        }

        // PR_LAST_VERB_EXECUTED (0x10810003) records which response action was last
        // applied to a message — 102 Reply, 103 Reply All, 104 Forward.
        // PropertyAccessor errors when the property was never set, which is treated
        // as false.
        private static bool HasBeenRepliedOrForwarded(MailItem mail)
        {
            PropertyAccessor accessor = null;
            try
            {
                accessor = mail?.PropertyAccessor;
                if (accessor == null)
                {
                    return false;
                }

                object value;
                try
                {
                    value = accessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x10810003");
                }
                catch
                {
                    return false;
                }

                // A value that isn't a boxed int makes this cast throw, which the outer catch
                // turns into false.
                var verb = (int)value;
                return verb == 102 || verb == 103 || verb == 104;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (accessor != null)
                {
                    // The accessor is released on every path, including the early false returns.
                    Marshal.ReleaseComObject(accessor);
                }
            }
        }
    }
}

/*
 * Persists sweep training examples for one process-wide instance in an append-only file of
 * length-prefixed, AES-encrypted JSON chunks, alongside cached model metadata and hashed sender
 * frequency counts. AppendExample buffers examples in memory. A full chunk of 100, or whatever is
 * buffered after a five-second quiet timer, is handed to a serial task chain that appends it under
 * the file's write lock, and frequency-count saves are queued on the same chain behind those
 * writes. Readers first call FlushPendingWrites, then stream chunks under the read lock and skip
 * examples older than the retention period. A background sweep, started from appends and reads and
 * spaced at least seven days apart, rewrites the file without expired examples and subtracts them
 * from the frequency counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Stores sweep training data on disk. Uses binary length-prefixed chunks with periodic flushes
    /// and time-based expiry pruning to avoid rewriting entire files on every append.
    /// </summary>
    public sealed class SweepLearningStore
    {
        /// <summary>
        /// All file names below are resolved inside RootDirectory; DeleteAll removes every file
        /// there except the one named by KeyFileName.
        /// </summary>
        private const string TrainingFileName = "training.bin";
        private const string MetadataFileName = "metadata.json";
        private const string ActionModelFileName = "action.bin";
        private const string DurationModelFileName = "duration.bin";
        private const string ScheduleModelFileName = "schedule.bin";
        private const string PriorityModelFileName = "priority.bin";
        private const string IntensityModelFileName = "intensity.bin";
        private const string CategoryPrimaryModelFileName = "category-work.bin";
        private const string CategoryPersonalModelFileName = "category-personal.bin";
        private const string CategorySecondaryModelFileName = "category-secondary.bin";
        private const string FrequencyFileName = "frequency.bin";
        private const string AggregateModelFileName = "aggregates.json";
        private const string CorrespondenceFileName = "correspondence.json";
        private const string SentConversationsFileName = "sent-conversations.json";
        private const string KeyFileName = "training.key";

        /// <summary>
        /// One-shot delay that is restarted on each buffered append, so a partial chunk is written
        /// once appends pause for five seconds.
        /// </summary>
        private static readonly TimeSpan ChunkFlushDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// As soon as the buffer holds this many examples they are written as one chunk, without
        /// waiting for the timer.
        /// </summary>
        private const int ChunkSize = 100;
        /// <summary>
        /// Examples received more than 183 days before now are hidden from readers and removed by
        /// the sweep; an email received 200 days ago is skipped, one received 100 days ago is
        /// returned.
        /// </summary>
        private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(183);
        /// <summary>
        /// Minimum spacing between pruning runs, enforced both through LastRetentionSweepUtc in the
        /// metadata and through _lastRetentionSweepTicks in memory.
        /// </summary>
        private static readonly TimeSpan RetentionSweepInterval = TimeSpan.FromDays(7);

        /// <summary>
        /// Single shared store; its constructor creates the folder and loads or creates the
        /// encryption key, so first use may do file I/O.
        /// </summary>
        public static SweepLearningStore Instance { get; } = new SweepLearningStore();

        private Timer _chunkFlushTimer;
        /// <summary>
        /// UTC ticks of the last sweep start or finish in this process; zero means none yet. It is
        /// read and written only through Interlocked.
        /// </summary>
        private long _lastRetentionSweepTicks;
        private SweepFrequencyData _frequencyData;
        /// <summary>
        /// Set when the in-memory counts differ from the saved file; SaveFrequencyData sets it
        /// again when a save fails.
        /// </summary>
        private bool _frequencyDirty;
        /// <summary>
        /// True while a counts save is queued on _writeQueue, so at most one such save waits on the
        /// chain at a time.
        /// </summary>
        private bool _frequencyWritePending;
        private readonly SweepFileProtector _protector;
        private SweepModelMetadata _metadata;
        private Func<bool> _isArchiveTrainingInProgress;
        private Func<DateTime, bool> _isOutOfHours;
        /// <summary>
        /// Guards the training file: AppendChunk and pruning take the write lock, and
        /// EnumerateExamples keeps the read lock for a whole enumeration. A default
        /// ReaderWriterLockSlim does not allow recursion, so queued writes are awaited and counts
        /// rebuilt only while this lock is not held.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// EntryIds already accepted by AppendExample in this process, compared ignoring case; the
        /// set is not persisted and is cleared only by DeleteAll.
        /// </summary>
        private readonly HashSet<string> _sessionExampleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sessionGate = new object();
        private readonly object _writeQueueLock = new object();
        /// <summary>
        /// Tail of a continuation chain; each write is attached to the current tail, so writes run
        /// one at a time in the order they were queued.
        /// </summary>
        private Task _writeQueue = Task.CompletedTask;
        private readonly object _chunkBufferLock = new object();
        /// <summary>
        /// Examples accepted but not yet serialized, guarded by _chunkBufferLock.
        /// </summary>
        private readonly List<SweepLearningExample> _pendingChunk = new List<SweepLearningExample>(ChunkSize);
        private readonly object _chunkFlushLock = new object();
        private readonly object _retentionTaskLock = new object();
        /// <summary>
        /// Current pruning task; no second sweep starts while it is running.
        /// </summary>
        private Task _retentionTask = Task.CompletedTask;
        private readonly object _frequencyLock = new object();

        private SweepLearningStore()
        {
            // The root folder is created before the protector runs, so the key file and all data
            // files have a place to go.
            RootDirectory = AppDataFolders.SweepModel;
            Directory.CreateDirectory(RootDirectory);
            _protector = new SweepFileProtector(Path.Combine(RootDirectory, KeyFileName));
        }

        public string RootDirectory { get; }
        public string TrainingDataPath => Path.Combine(RootDirectory, TrainingFileName);
        public string KeyPath => Path.Combine(RootDirectory, KeyFileName);
        public string MetadataPath => Path.Combine(RootDirectory, MetadataFileName);
        public string ActionModelPath => Path.Combine(RootDirectory, ActionModelFileName);
        public string DurationModelPath => Path.Combine(RootDirectory, DurationModelFileName);
        public string ScheduleModelPath => Path.Combine(RootDirectory, ScheduleModelFileName);
        public string PriorityModelPath => Path.Combine(RootDirectory, PriorityModelFileName);
        public string IntensityModelPath => Path.Combine(RootDirectory, IntensityModelFileName);
        public string FrequencyDataPath => Path.Combine(RootDirectory, FrequencyFileName);
        public string AggregateModelPath => Path.Combine(RootDirectory, AggregateModelFileName);
        public string CorrespondenceDataPath => Path.Combine(RootDirectory, CorrespondenceFileName);
        /// <summary>
        /// Contact data uses the same key and the same version, IV and ciphertext layout as
        /// training chunks.
        /// </summary>
        public byte[] ProtectContactData(string plaintext) => _protector.Encrypt(plaintext);
        public string UnprotectContactData(byte[] encoded) => _protector.Decrypt(encoded);
        public string SentConversationsDataPath => Path.Combine(RootDirectory, SentConversationsFileName);

        /// <summary>
        /// Until this is called both callbacks are null, which MaybeStartRetentionSweep reads as
        /// not training and not out of hours.
        /// </summary>
        public void ConfigureRetentionSweeps(Func<bool> isArchiveTrainingInProgress, Func<DateTime, bool> isOutOfHours)
        {
            _isArchiveTrainingInProgress = isArchiveTrainingInProgress;
            _isOutOfHours = isOutOfHours;
        }

        /// <summary>
        /// Only the three account kinds below have a category model file; any other value throws.
        /// </summary>
        public string GetCategoryModelPath(SweepAccountKind accountKind)
        {
            switch (accountKind)
            {
                case SweepAccountKind.Primary:
                    return Path.Combine(RootDirectory, CategoryPrimaryModelFileName);
                case SweepAccountKind.Personal:
                    return Path.Combine(RootDirectory, CategoryPersonalModelFileName);
                case SweepAccountKind.Secondary:
                    return Path.Combine(RootDirectory, CategorySecondaryModelFileName);
                default:
                    throw new InvalidOperationException();
            }
        }

        public void AppendExample(SweepLearningExample example, bool allowDuplicate = false)
        {
            // A null example is ignored without touching counts or the buffer.
            if (example == null)
                return;

            // Deduplicate on EntryId so the same email isn't counted twice when it appears in multiple folders
            // (e.g. a conversation depicted in both Archive and Sent Items).
            if (!allowDuplicate && !string.IsNullOrEmpty(example.EntryId))
            {
                // Examples without an EntryId, and those passed with allowDuplicate, skip this
                // check and are always stored.
                lock (_sessionGate)
                {
                    if (!_sessionExampleIds.Add(example.EntryId))
                        return;
                }
            }

            // Counts are adjusted before the example joins the buffer. If counts must first be
            // rebuilt from disk, that rebuild therefore leaves this example out and the +1 below
            // is not applied twice.
            AdjustFrequencyData(example, 1);

            List<SweepLearningExample> snapshot = null;
            bool scheduleTimer = false;
            // Under the buffer lock the example is added, and reaching ChunkSize copies and
            // empties the buffer so only this caller writes those examples; the 100th append moves
            // all 100 out at once.
            lock (_chunkBufferLock)
            {
                _pendingChunk.Add(example);
                if (_pendingChunk.Count >= ChunkSize)
                {
                    snapshot = new List<SweepLearningExample>(_pendingChunk);
                    _pendingChunk.Clear();
                }
                else
                {
                    scheduleTimer = true;
                }
            }

            if (snapshot != null)
            {
                // The timer is stopped because the buffer was just emptied; the next partial
                // append restarts it.
                StopChunkFlushTimer();
            }

            if (snapshot != null)
            {
                // The chunk write is queued before the counts save, so on the chain the examples
                // reach disk first.
                QueueChunk(snapshot);
                QueueFrequencyFlushIfDirty();
            }
            else if (scheduleTimer)
            {
                // Each partial append pushes the timer back five seconds, so a steady trickle
                // below 100 examples is written only after a pause or once the buffer fills.
                ScheduleChunkFlush();
            }

            // Appends also give the retention sweep a chance to start; on most calls the checks
            // inside return at once.
            MaybeStartRetentionSweep();
        }

        public IReadOnlyList<SweepLearningExample> LoadExamples()
        {
            // Flushes buffered examples, waits for queued writes and reads the whole file into a
            // list on the calling thread.
            return LoadExamplesInternal(CancellationToken.None);
        }

        public Task<IReadOnlyList<SweepLearningExample>> LoadExamplesAsync(CancellationToken cancellationToken)
            => Task.Run(() => LoadExamplesInternal(cancellationToken), cancellationToken);

        /// <summary>
        /// Streams stored examples one at a time without materializing the full list.
        /// Flushes pending writes first so the on-disk file is complete.
        /// </summary>
        public IEnumerable<SweepLearningExample> EnumerateExamples(CancellationToken cancellationToken)
        {
            // Because the body is an iterator, this check and the flush run on the first MoveNext,
            // not when the method is called.
            MaybeStartRetentionSweep();
            // Queued appends are awaited before the read lock is taken, since AppendChunk needs
            // the write lock and would otherwise block while this method waits for it.
            FlushPendingWrites();
            // The cutoff is fixed when enumeration starts, so an example that crosses the boundary
            // during a long read is still returned.
            DateTime cutoffUtc = DateTime.UtcNow - RetentionPeriod;

            // The read lock stays held across every yield until enumeration ends or the enumerator
            // is disposed, so appends and pruning wait for the consumer to finish.
            _lock.EnterReadLock();
            try
            {
                if (!File.Exists(TrainingDataPath))
                    yield break;

                using (var stream = new FileStream(TrainingDataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false))
                {
                    byte[] chunk;
                    // Reading stops at the first missing, non-positive or truncated length prefix,
                    // and nothing after that point is returned.
                    while (TryReadChunk(reader, out chunk))
                    {
                        // Cancellation is checked once per chunk, before that chunk is decrypted.
                        cancellationToken.ThrowIfCancellationRequested();

                        foreach (var example in ReadExamplesFromChunk(chunk))
                        {
                            if (example == null)
                                continue;
                            // Expired examples are only skipped here; they stay in the file until
                            // a sweep removes them.
                            if (NormalizeToUtc(example.ReceivedTime) < cutoffUtc)
                                continue;
                            yield return example;
                        }
                    }
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public void DeleteAll()
        {
            // Waits up to ten seconds for queued writes and ignores any failure from them before
            // clearing state.
            Task pending;
            lock (_writeQueueLock)
            {
                pending = _writeQueue;
            }

            try { pending?.Wait(TimeSpan.FromSeconds(10)); } catch { }

            lock (_chunkFlushLock)
            {
                // The timer is halted so a buffered flush cannot fire while files are being
                // removed.
                _chunkFlushTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }

            lock (_chunkBufferLock)
            {
                // Buffered examples that were not yet written are discarded, not flushed.
                _pendingChunk.Clear();
            }

            lock (_sessionGate)
            {
                // Clearing the seen ids lets the same emails be appended again after deletion.
                _sessionExampleIds.Clear();
            }

            _lock.EnterWriteLock();
            try
            {
                // Every file in the root folder is removed except the key, so data written
                // afterwards uses the same key as before; a file that fails to delete is logged
                // and the loop goes on.
                foreach (string path in Directory.GetFiles(RootDirectory))
                {
                    if (string.Equals(Path.GetFileName(path), KeyFileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Could not delete Smart Sweep training file '{Path.GetFileName(path)}'.", ex);
                    }
                }
                // Cached metadata and counts are reset under the write lock, so later reads fall
                // back to defaults or rebuild counts from whatever is left.
                _metadata = null;
                lock (_frequencyLock)
                {
                    _frequencyData = null;
                    _frequencyDirty = false;
                    _frequencyWritePending = false;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            Logger.LogInfo("Smart Sweep training data deleted at the user's request.");
        }

        public void SaveMetadata(SweepModelMetadata metadata)
        {
            // The cache is updated before the write; a null argument is cached as null but written
            // as default metadata, so the next LoadMetadata reads that file back.
            _metadata = metadata;
            string json = JsonConvert.SerializeObject(metadata ?? new SweepModelMetadata(), Formatting.Indented);
            File.WriteAllText(MetadataPath, json, Encoding.UTF8);
        }

        public SweepModelMetadata LoadMetadata()
        {
            // The cached object is returned when present; a missing or unreadable file yields a
            // new default object that is cached too, so the file is not read again.
            if (_metadata != null)
                return _metadata;

            if (!File.Exists(MetadataPath))
            {
                _metadata = new SweepModelMetadata();
                return _metadata;
            }

            try
            {
                string json = File.ReadAllText(MetadataPath, Encoding.UTF8);
                _metadata = JsonConvert.DeserializeObject<SweepModelMetadata>(json) ?? new SweepModelMetadata();
            }
            catch
            {
                _metadata = new SweepModelMetadata();
            }

            return _metadata;
        }

        private IReadOnlyList<SweepLearningExample> LoadExamplesInternal(CancellationToken cancellationToken)
        {
            var results = new List<SweepLearningExample>();
            foreach (var example in EnumerateExamples(cancellationToken))
            {
                // EnumerateExamples already checks cancellation per chunk; this adds a check per
                // example.
                cancellationToken.ThrowIfCancellationRequested();
                if (example != null)
                    results.Add(example);
            }
            return results;
        }

        /// <summary>
        /// Computes raw and de-duplicated example counts without materializing the dataset. Counts are taken
        /// from each example's EntryId so the same email appearing in multiple folders (or across retraining
        /// passes) only counts once toward the de-duplicated total.
        /// </summary>
        public SweepExampleStatistics ComputeStatistics(CancellationToken cancellationToken)
        {
            var stats = new SweepExampleStatistics();
            var seenEntryIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Each call walks the whole file once, including the flush and the sweep check that
            // EnumerateExamples performs.
            foreach (var example in EnumerateExamples(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (example == null)
                    continue;

                stats.TotalCount++;

                // Examples without an EntryId can't be deduplicated; treat each as unique.
                if (string.IsNullOrEmpty(example.EntryId))
                {
                    stats.UniqueCount++;
                    continue;
                }

                // With EntryIds "A", "a" and "B" plus one example without an id, TotalCount is 4
                // and UniqueCount is 3, because "a" matches "A" ignoring case.
                if (seenEntryIds.Add(example.EntryId))
                    stats.UniqueCount++;
            }

            return stats;
        }

        public Task<SweepExampleStatistics> ComputeStatisticsAsync(CancellationToken cancellationToken)
            => Task.Run(() => ComputeStatistics(cancellationToken), cancellationToken);

        private void QueueChunk(IReadOnlyList<SweepLearningExample> examples)
        {
            // Each chunk becomes one encrypted record; an empty list produces nothing to queue.
            byte[] data = SerializeChunk(examples);
            if (data == null || data.Length == 0)
                return;

            QueueWrite(data);
        }

        private byte[] SerializeChunk(IReadOnlyList<SweepLearningExample> examples)
        {
            if (examples == null || examples.Count == 0)
                return null;

            // The examples are wrapped in a version-1 chunk and encrypted; every call uses a new
            // IV, so identical examples produce different bytes.
            string json = JsonConvert.SerializeObject(new SweepLearningChunk
            {
                Version = 1,
                Examples = new List<SweepLearningExample>(examples)
            });

            return _protector.Encrypt(json);
        }

        private void QueueWrite(byte[] data)
        {
            if (data == null || data.Length == 0)
                return;

            lock (_writeQueueLock)
            {
                // ContinueWith with no options runs after the previous task whatever its outcome,
                // and AppendChunk catches its own exceptions, so one failed write does not stop
                // later ones.
                _writeQueue = _writeQueue.ContinueWith(_ => AppendChunk(data), TaskScheduler.Default);
            }
        }

        private void AppendChunk(byte[] chunk)
        {
            try
            {
                _lock.EnterWriteLock();
                try
                {
                    // Append mode creates the file when it is absent; a failure is logged and that
                    // chunk is lost.
                    using (var stream = new FileStream(TrainingDataPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false))
                    {
                        WriteChunk(writer, chunk);
                    }
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to append sweep learning example.", ex);
            }
        }

        private static void WriteChunk(BinaryWriter writer, byte[] chunkData)
        {
            if (writer == null || chunkData == null || chunkData.Length == 0)
                return;

            // A record is a 4-byte little-endian length followed by that many bytes, so a 48-byte
            // encrypted chunk adds 52 bytes to the file.
            writer.Write(chunkData.Length);
            writer.Write(chunkData);
        }

        /// <summary>
        /// Returns false at end of file, on a non-positive length, a short read or an I/O error,
        /// and callers treat false as the end of the data.
        /// </summary>
        private static bool TryReadChunk(BinaryReader reader, out byte[] chunkData)
        {
            chunkData = null;
            if (reader == null)
                return false;

            Stream input = reader.BaseStream;
            if (input == null || input.Position >= input.Length)
                return false;

            try
            {
                int length = reader.ReadInt32();
                if (length <= 0)
                    return false;

                byte[] buffer = reader.ReadBytes(length);
                // ReadBytes returns fewer bytes at end of stream instead of throwing, so a
                // truncated last record is caught here: a length of 64 with 40 bytes left returns
                // false.
                if (buffer.Length != length)
                    return false;

                chunkData = buffer;
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private void MaybeStartRetentionSweep()
        {
            // No sweep starts while the archive-training callback reports work in progress.
            if (_isArchiveTrainingInProgress?.Invoke() == true)
                return;

            DateTime now = DateTime.Now;
            SweepModelMetadata metadata = LoadMetadata() ?? new SweepModelMetadata();
            DateTime lastRun = metadata.LastRetentionSweepUtc;
            DateTime utcNow = DateTime.UtcNow;
            // A sweep is due when metadata records none or the last one is at least seven days
            // old.
            bool forceDueToStaleness = lastRun == DateTime.MinValue || utcNow - lastRun >= RetentionSweepInterval;
            bool outOfHours = _isOutOfHours?.Invoke(now) == true;
            if (!outOfHours && !forceDueToStaleness)
                return;

            // This returns whenever metadata shows a sweep within the last seven days: a sweep
            // three days ago stops here, one eight days ago passes.
            if (lastRun != DateTime.MinValue && utcNow - lastRun < RetentionSweepInterval)
                return;

            long utcTicks = utcNow.Ticks;
            long lastTicks = Interlocked.Read(ref _lastRetentionSweepTicks);
            // The in-memory ticks cover the time between starting a sweep and its metadata save,
            // so a second call right after a start returns here.
            if (lastTicks != 0 && TimeSpan.FromTicks(utcTicks - lastTicks) < RetentionSweepInterval)
                return;

            lock (_retentionTaskLock)
            {
                // Under the lock a running sweep blocks a second start, and the ticks are set
                // before Task.Run so concurrent callers that pass the lock later see the new time.
                if (_retentionTask != null && !_retentionTask.IsCompleted)
                    return;

                Interlocked.Exchange(ref _lastRetentionSweepTicks, utcTicks);
                _retentionTask = Task.Run(() =>
                {
                    try
                    {
                        PruneExpiredExamples();
                    }
                    finally
                    {
                        // The ticks are refreshed when pruning ends, whether it succeeded or
                        // threw, so within this process the next attempt waits another seven days.
                        Interlocked.Exchange(ref _lastRetentionSweepTicks, DateTime.UtcNow.Ticks);
                    }
                });
            }
        }

        private void ScheduleChunkFlush()
        {
            lock (_chunkFlushLock)
            {
                // The timer is created lazily as one-shot, with an infinite period, and each later
                // call moves its due time to five seconds from now.
                if (_chunkFlushTimer == null)
                {
                    _chunkFlushTimer = new Timer(FlushChunkTimerCallback, null, ChunkFlushDelay, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    _chunkFlushTimer.Change(ChunkFlushDelay, Timeout.InfiniteTimeSpan);
                }
            }
        }

        private void StopChunkFlushTimer()
        {
            lock (_chunkFlushLock)
            {
                // The timer object is kept for reuse; only its schedule is cancelled.
                if (_chunkFlushTimer == null)
                    return;

                _chunkFlushTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void FlushChunkTimerCallback(object state)
        {
            // This runs on a thread-pool thread, where an unhandled exception would end the
            // process, so failures are logged instead.
            try
            {
                FlushPendingChunk();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to flush sweep learning chunk.", ex);
            }
        }

        private void FlushPendingChunk()
        {
            List<SweepLearningExample> snapshot = null;
            // Whatever is buffered, any count below 100, becomes one chunk; an empty buffer skips
            // the chunk write but still checks the counts.
            lock (_chunkBufferLock)
            {
                if (_pendingChunk.Count > 0)
                {
                    snapshot = new List<SweepLearningExample>(_pendingChunk);
                    _pendingChunk.Clear();
                }
            }

            if (snapshot != null)
            {
                QueueChunk(snapshot);
            }

            // A counts save is queued even with no buffered examples, which is how counts changed
            // by pruning reach disk.
            QueueFrequencyFlushIfDirty();
            StopChunkFlushTimer();
        }

        private string DecryptChunkSafe(byte[] chunk, out bool requiresRewrite)
        {
            requiresRewrite = false;
            // Empty input gives empty text without error; a decryption failure also gives empty
            // text but sets requiresRewrite, which only pruning looks at.
            if (chunk == null || chunk.Length == 0)
                return string.Empty;

            try
            {
                return _protector.Decrypt(chunk);
            }
            catch (Exception)
            {
                requiresRewrite = true;
                return string.Empty;
            }
        }

        private IEnumerable<SweepLearningExample> ReadExamplesFromChunk(byte[] chunkData)
        {
            // Each record is read as a versioned chunk of examples, then as a single example
            // object, then as nothing; a record that fails both yields no examples.
            if (chunkData == null || chunkData.Length == 0)
                yield break;

            bool requiresRewrite;
            string payload = DecryptChunkSafe(chunkData, out requiresRewrite);

            if (string.IsNullOrWhiteSpace(payload))
                yield break;

            // A chunk with zero examples fails this test and goes down the single-example path.
            if (TryParseChunk(payload, out var examples))
            {
                foreach (var example in examples)
                {
                    if (example != null)
                        yield return example;
                }
            }
            else
            {
                SweepLearningExample legacyExample = null;
                try
                {
                    legacyExample = JsonConvert.DeserializeObject<SweepLearningExample>(payload);
                }
                catch
                {
                    yield break;
                }

                if (legacyExample != null)
                    yield return legacyExample;
            }
        }

        private bool TryParseChunk(string payload, out List<SweepLearningExample> examples)
        {
            // Returns true only when the JSON parses and holds at least one example; parse errors
            // are swallowed and give false.
            examples = null;
            try
            {
                var chunk = JsonConvert.DeserializeObject<SweepLearningChunk>(payload);
                if (chunk?.Examples != null && chunk.Examples.Count > 0)
                {
                    examples = chunk.Examples;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private void PruneExpiredExamples()
        {
            List<SweepLearningExample> pruned = null;
            // This is the cached instance when one exists, so setting LastRetentionSweepUtc below
            // also updates the cache.
            SweepModelMetadata metadata = LoadMetadata() ?? new SweepModelMetadata();
            bool shouldPersistMetadata = false;
            try
            {
                // Buffered and queued writes are completed before the write lock is taken, since
                // the queued AppendChunk calls need that same lock.
                FlushPendingWrites();

                _lock.EnterWriteLock();
                try
                {
                    if (!File.Exists(TrainingDataPath))
                    {
                        // A missing file still counts as a finished sweep, so the next one waits a
                        // full interval.
                        metadata.LastRetentionSweepUtc = DateTime.UtcNow;
                        shouldPersistMetadata = true;
                        return;
                    }

                    DateTime cutoffUtc = DateTime.UtcNow - RetentionPeriod;
                    // Surviving records are written to a temporary file beside the original and
                    // copied over it only if something changed.
                    string tempPath = TrainingDataPath + ".tmp";
                    bool fileChanged = false;
                    pruned = new List<SweepLearningExample>();

                    // FileShare.None on both files keeps other handles out during the rewrite.
                    using (var source = new FileStream(TrainingDataPath, FileMode.Open, FileAccess.Read, FileShare.None))
                    using (var reader = new BinaryReader(source, Encoding.UTF8, leaveOpen: false))
                    using (var destination = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var writer = new BinaryWriter(destination, Encoding.UTF8, leaveOpen: false))
                    {
                        byte[] chunk;
                        while (TryReadChunk(reader, out chunk))
                        {
                            bool chunkNeedsRewrite;
                            string payload = DecryptChunkSafe(chunk, out chunkNeedsRewrite);

                            if (string.IsNullOrWhiteSpace(payload))
                            {
                                // Keep unreadable chunks instead of dropping them silently.
                                WriteChunk(writer, chunk);
                                // fileChanged is set only when decryption threw; the original
                                // bytes are still written unchanged.
                                if (chunkNeedsRewrite)
                                    fileChanged = true;
                                continue;
                            }

                            if (TryParseChunk(payload, out var chunkExamples))
                            {
                                // Survivors are re-serialized as a new chunk, so a chunk of 100
                                // with 30 expired examples is written back as a chunk of 70.
                                var keep = new List<SweepLearningExample>();
                                foreach (var example in chunkExamples)
                                {
                                    if (example == null)
                                        continue;

                                    if (NormalizeToUtc(example.ReceivedTime) < cutoffUtc)
                                    {
                                        pruned?.Add(example);
                                        fileChanged = true;
                                        continue;
                                    }

                                    keep.Add(example);
                                }

                                if (keep.Count > 0)
                                {
                                    byte[] encryptedChunk = SerializeChunk(keep);
                                    if (encryptedChunk != null && encryptedChunk.Length > 0)
                                        WriteChunk(writer, encryptedChunk);

                                    if ((chunkNeedsRewrite) || (keep.Count != chunkExamples.Count))
                                        fileChanged = true;
                                }
                                else
                                {
                                    // Every example in the chunk had expired, so the whole record
                                    // is left out.
                                    fileChanged = true;
                                }
                                continue;
                            }

                            // Legacy or unexpected payload. Retain and move forward.
                            SweepLearningExample legacyExample = null;
                            try
                            {
                                legacyExample = JsonConvert.DeserializeObject<SweepLearningExample>(payload);
                            }
                            catch
                            {
                                legacyExample = null;
                            }

                            if (legacyExample == null)
                            {
                                // A payload that is neither chunk nor example is kept as its
                                // original encrypted bytes.
                                WriteChunk(writer, chunk);
                            }
                            else if (NormalizeToUtc(legacyExample.ReceivedTime) < cutoffUtc)
                            {
                                pruned?.Add(legacyExample);
                                fileChanged = true;
                            }
                            else
                            {
                                // A surviving single example is rewritten as a one-example chunk;
                                // this alone does not set fileChanged, so the conversion persists
                                // only when some other record changed.
                                byte[] encryptedLegacyChunk = SerializeChunk(new List<SweepLearningExample> { legacyExample });
                                if (encryptedLegacyChunk != null && encryptedLegacyChunk.Length > 0)
                                    WriteChunk(writer, encryptedLegacyChunk);

                                if (chunkNeedsRewrite)
                                    fileChanged = true;
                            }
                        }
                    }

                    if (fileChanged)
                    {
                        // The copy overwrites the original in place, and the temporary file is
                        // deleted in every case that reaches the next line.
                        File.Copy(tempPath, TrainingDataPath, overwrite: true);
                    }
                    if (File.Exists(tempPath)) File.Delete(tempPath);

                    // The sweep time is recorded only after a full pass; if anything above throws,
                    // shouldPersistMetadata stays false and metadata is not saved.
                    metadata.LastRetentionSweepUtc = DateTime.UtcNow;
                    shouldPersistMetadata = true;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to prune sweep learning store.", ex);
            }
            finally
            {
                // Metadata is saved before counts are adjusted, and both happen after the write
                // lock is released, because a count rebuild reads the file under the read lock and
                // checks the sweep time in metadata.
                if (shouldPersistMetadata)
                {
                    SaveMetadata(metadata);
                }
                // Pruned examples are subtracted from the sender counts, with -1 for each example.
                if (pruned != null && pruned.Count > 0)
                {
                    AdjustFrequencyData(pruned, -1);
                }
            }
        }

        private void FlushPendingWrites()
        {
            // Buffered examples are moved onto the write chain first, so the wait below covers
            // them too.
            FlushPendingChunk();

            Task pending;
            lock (_writeQueueLock)
            {
                // Only the tail seen now is awaited; writes queued after this point are not.
                pending = _writeQueue;
            }

            if (pending == null)
                return;

            try
            {
                // Only an AggregateException from the wait is caught and logged.
                pending.Wait();
            }
            catch (AggregateException ex)
            {
                Logger.LogError("Failed to flush pending sweep learning writes.", ex);
            }
        }

        public SweepFrequencyData LoadFrequencyData()
        {
            // Loads counts without cancellation; a rebuild from the training file can take as long
            // as a full read.
            return LoadFrequencyData(CancellationToken.None);
        }

        public SweepFrequencyData LoadFrequencyData(CancellationToken cancellationToken)
        {
            lock (_frequencyLock)
            {
                // Counts are taken from the cache, then the counts file, and only then rebuilt
                // from every stored example and saved at once.
                if (_frequencyData != null)
                    return _frequencyData;
            }

            SweepFrequencyData data = LoadFrequencyDataFromFile();
            if (data == null)
            {
                // The rebuild goes through EnumerateExamples, so it flushes pending writes and may
                // start a sweep.
                data = RebuildFrequencyDataInternal(cancellationToken) ?? new SweepFrequencyData();
                SaveFrequencyData(data);
            }

            lock (_frequencyLock)
            {
                // The file is read outside the lock, so if another thread stored counts first its
                // object is kept and this one is dropped.
                if (_frequencyData == null)
                {
                    _frequencyData = data ?? new SweepFrequencyData();
                    _frequencyDirty = false;
                    _frequencyWritePending = false;
                }
                return _frequencyData;
            }
        }

        private void AdjustFrequencyData(SweepLearningExample example, int delta)
        {
            // A zero delta changes nothing and is ignored.
            if (example == null || delta == 0)
                return;

            AdjustFrequencyData(new[] { example }, delta);
        }

        private void AdjustFrequencyData(IEnumerable<SweepLearningExample> examples, int delta)
        {
            if (examples == null || delta == 0)
                return;

            if (_frequencyData == null)
            {
                // Counts rebuilt from the stored examples already leave out the ones just pruned.
                bool rebuilt = delta < 0 && LoadFrequencyDataFromFile() == null;
                // For positive deltas, or when a counts file exists, the loaded counts do not yet
                // include these examples, so the adjustment below still applies.
                LoadFrequencyData();
                if (rebuilt)
                    return;
            }

            bool mutated = false;
            lock (_frequencyLock)
            {
                if (_frequencyData == null)
                {
                    // Falls back to the file or to empty counts if the cache was reset, for
                    // example by DeleteAll, since the load above.
                    _frequencyData = LoadFrequencyDataFromFile() ?? new SweepFrequencyData();
                }

                foreach (var example in examples)
                {
                    if (example == null)
                        continue;
                    // AdjustAddress and AdjustDomain report whether anything changed, and the |=
                    // keeps both calls running for every example.
                    mutated |= _frequencyData.AdjustAddress(example.SenderAddress, delta);
                    mutated |= _frequencyData.AdjustDomain(example.SenderDomain, delta);
                }

                if (mutated)
                {
                    _frequencyDirty = true;
                }
            }

            if (!mutated)
                return;

            // When a partial chunk is buffered its timer will also save the counts; otherwise the
            // timer is started just for that save.
            if (!HasPendingChunk())
            {
                ScheduleChunkFlush();
            }
        }

        private SweepFrequencyData RebuildFrequencyDataInternal(CancellationToken cancellationToken)
        {
            var data = new SweepFrequencyData();

            // Counts are rebuilt from the examples a reader would see, so expired examples still
            // in the file are not counted.
            foreach (var example in EnumerateExamples(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (example == null)
                    continue;

                data.AdjustAddress(example.SenderAddress, 1);
                data.AdjustDomain(example.SenderDomain, 1);
            }

            return data;
        }

        /// <summary>
        /// Layout: int32 version 1, int32 address count, that many uint64 hash and int32 count
        /// pairs, then the same for domains. Zero hashes and non-positive counts are dropped, and
        /// any other version or any error returns null so the caller rebuilds.
        /// </summary>
        private SweepFrequencyData LoadFrequencyDataFromFile()
        {
            try
            {
                if (!File.Exists(FrequencyDataPath))
                    return null;

                using (var stream = new FileStream(FrequencyDataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false))
                {
                    int version = reader.ReadInt32();
                    if (version != 1)
                    {
                        return null;
                    }

                    int savedAddressCount = reader.ReadInt32();
                    var addressCounts = new Dictionary<ulong, int>();
                    for (int i = 0; i < savedAddressCount; i++)
                    {
                        ulong hash = reader.ReadUInt64();
                        int count = reader.ReadInt32();
                        if (hash != 0 && count > 0)
                        {
                            addressCounts[hash] = count;
                        }
                    }

                    int savedDomainCount = reader.ReadInt32();
                    var domainCounts = new Dictionary<ulong, int>();
                    for (int i = 0; i < savedDomainCount; i++)
                    {
                        ulong hash = reader.ReadUInt64();
                        int count = reader.ReadInt32();
                        if (hash != 0 && count > 0)
                        {
                            domainCounts[hash] = count;
                        }
                    }

                    return new SweepFrequencyData(addressCounts, domainCounts);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The whole file is overwritten from snapshots of both tables; on failure the counts are
        /// marked dirty so a later flush tries again.
        /// </summary>
        private void SaveFrequencyData(SweepFrequencyData data)
        {
            if (data == null)
                return;

            try
            {
                string directory = Path.GetDirectoryName(FrequencyDataPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var addressSnapshot = data.SnapshotAddressEntries();
                var domainSnapshot = data.SnapshotDomainEntries();

                using (var stream = new FileStream(FrequencyDataPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false))
                {
                    // This version number is checked by LoadFrequencyDataFromFile; a file with any
                    // other value is ignored and rebuilt.
                    writer.Write(1); // format version
                    writer.Write(addressSnapshot.Length);
                    foreach (var kvp in addressSnapshot)
                    {
                        writer.Write(kvp.Key);
                        writer.Write(kvp.Value);
                    }

                    writer.Write(domainSnapshot.Length);
                    foreach (var kvp in domainSnapshot)
                    {
                        writer.Write(kvp.Key);
                        writer.Write(kvp.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to save sweep frequency data.", ex);
                lock (_frequencyLock)
                {
                    _frequencyDirty = true;
                }
            }
        }

        private void QueueFrequencyFlushIfDirty()
        {
            bool shouldSchedule;
            lock (_frequencyLock)
            {
                // At most one save is queued at a time, and it runs behind any chunk writes
                // already on the chain.
                shouldSchedule = _frequencyData != null && _frequencyDirty && !_frequencyWritePending;
                if (shouldSchedule)
                {
                    _frequencyWritePending = true;
                }
            }

            if (!shouldSchedule)
                return;

            lock (_writeQueueLock)
            {
                _writeQueue = _writeQueue.ContinueWith(_ => FlushFrequencyDataWorker(), TaskScheduler.Default);
            }
        }

        private void FlushFrequencyDataWorker()
        {
            SweepFrequencyData snapshot = null;
            lock (_frequencyLock)
            {
                // Dirty is cleared and the pending flag released before writing, so changes made
                // during the save mark the counts dirty again and can queue another save.
                if (_frequencyData != null && _frequencyDirty)
                {
                    snapshot = _frequencyData;
                    _frequencyDirty = false;
                }
                _frequencyWritePending = false;
            }

            if (snapshot == null)
                return;

            SaveFrequencyData(snapshot);
        }

        private bool HasPendingChunk()
        {
            lock (_chunkBufferLock)
            {
                return _pendingChunk.Count > 0;
            }
        }

        private static DateTime NormalizeToUtc(DateTime value)
        {
            // Local times are converted; Unspecified times are relabelled as UTC without shifting,
            // so an Unspecified 09:00 is compared as 09:00 UTC.
            if (value.Kind == DateTimeKind.Utc)
                return value;
            if (value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>
        /// JSON shape of one chunk record; Version is written but never checked when reading.
        /// </summary>
        private sealed class SweepLearningChunk
        {
            public int Version { get; set; } = 1;
            public List<SweepLearningExample> Examples { get; set; } = new List<SweepLearningExample>();
        }

        /// <summary>
        /// Encrypts text with a per-user AES key kept in the key file; every output starts with a
        /// format version byte and a 16-byte IV.
        /// </summary>
        private sealed class SweepFileProtector
        {
            private const byte CurrentVersion = 1;
            private readonly string _keyPath;
            private readonly byte[] _key;

            public SweepFileProtector(string keyPath)
            {
                _keyPath = keyPath ?? throw new ArgumentNullException(nameof(keyPath));
                string parent = Path.GetDirectoryName(_keyPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                _key = LoadOrCreateKey();
            }

            public byte[] Encrypt(string plaintext)
            {
                // Each call generates a fresh IV, and the output is the version byte, then the IV,
                // then the CBC ciphertext of the UTF-8 text; a null string encrypts as empty text.
                using (var aes = CreateCipher())
                {
                    aes.GenerateIV();
                    using (var ms = new MemoryStream())
                    {
                        // format: [version][iv][cipher]
                        ms.WriteByte(CurrentVersion);
                        ms.Write(aes.IV, 0, aes.IV.Length);
                        using (var encryptor = aes.CreateEncryptor())
                        using (var cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (var writer = new StreamWriter(cryptoStream, Encoding.UTF8))
                        {
                            writer.Write(plaintext ?? string.Empty);
                        }
                        return ms.ToArray();
                    }
                }
            }

            public string Decrypt(byte[] encoded)
            {
                if (encoded == null || encoded.Length == 0)
                    return string.Empty;

                // Input must hold at least the version byte and a full 16-byte IV; anything
                // shorter or with another version throws, and errors from the decryptor reach the
                // caller.
                if (encoded.Length < 1 + 16)
                    throw new InvalidOperationException("Encrypted sweep learning entry is too short.");

                int offset = 0;
                byte version = encoded[offset++];
                if (version != CurrentVersion)
                {
                    throw new InvalidOperationException($"Unsupported sweep learning format version: {version}.");
                }

                byte[] iv = new byte[16];
                Buffer.BlockCopy(encoded, offset, iv, 0, iv.Length);
                offset += iv.Length;

                using (var aes = CreateCipher())
                {
                    aes.IV = iv;
                    using (var ms = new MemoryStream(encoded, offset, encoded.Length - offset))
                    using (var decryptor = aes.CreateDecryptor())
                    using (var cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cryptoStream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            private Aes CreateCipher()
            {
                // Uses the loaded 256-bit key with CBC and PKCS7 padding, the same settings for
                // encryption and decryption.
                var aes = Aes.Create();
                aes.Key = _key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                return aes;
            }

            private byte[] LoadOrCreateKey()
            {
                // If the key file exists but can't be unwrapped, for example under a different
                // Windows user, a new key is generated for this process only and the file is kept.
                bool keyFileExisted = File.Exists(_keyPath);
                if (keyFileExisted)
                {
                    try
                    {
                        byte[] wrapped = File.ReadAllBytes(_keyPath);
                        // The key file holds the key wrapped with Windows DPAPI for the current
                        // user, so only that user can unwrap it.
                        return ProtectedData.Unprotect(wrapped, null, DataProtectionScope.CurrentUser);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Failed to load sweep training key.", ex);
                    }
                }

                byte[] keyBytes;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.GenerateKey();
                    keyBytes = aes.Key;
                }

                // A newly generated key never overwrites an existing key file.
                if (keyFileExisted)
                    return keyBytes;

                // A failure to wrap or write the key is logged, and the key is still used for this
                // process.
                try
                {
                    byte[] wrapped = ProtectedData.Protect(keyBytes, null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(_keyPath, wrapped);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to persist sweep training key.", ex);
                }

                return keyBytes;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// Turns the planner's screen state into work records after the fact, for
    /// days when nobody started a timer.
    ///
    /// The planner already knows what is on screen — which message is open,
    /// whether mail is being read or a task worked — so the same evidence can
    /// stand in for the forgotten timer. This class is deliberately simple:
    /// observe the planner's current activity, keep a running clock while it is
    /// the same activity, and close it when the screen changes to something
    /// else or goes quiet.
    /// </summary>
    public sealed class PlannerActivityClock
    {
        /// <summary>How long the planner must be away before the stretch ends.</summary>
        public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2);

        /// <summary>A stretch no longer than this is not kept.</summary>
        public static readonly TimeSpan ShortestStretch = TimeSpan.FromSeconds(45);

        /// <summary>A message without a task that was on screen for no longer
        /// than this is counted as plain Email time.</summary>
        public static readonly TimeSpan ShortestMessage = TimeSpan.FromSeconds(30);

        /// <summary>Two entries for the same thing, this close together, are one
        /// piece of work.</summary>
        public static readonly TimeSpan MergeGap = TimeSpan.FromMinutes(5);

        /// <summary>The smallest run without a message that is kept on its own.</summary>
        public static readonly TimeSpan ShortestRun = TimeSpan.FromMinutes(1);

        /// <summary>One run of a stretch: the same thing on screen from Start for Length.</summary>
        private sealed class Slice
        {
            public string Key;
            public PlannerActivityArea Area;
            public PlannerActivityMessage Message;
            public string AccountEntryId;
            public DateTime Start;
            public TimeSpan Length;
        }

        private readonly List<Slice> _slices = new List<Slice>();
        private Slice _open;
        private DateTime _lastActivity;

        /// <summary>Minutes the planner has put on the open work himself. They
        /// are taken off the Email screen's share so nothing is counted twice.</summary>
        private int _attributedMinutes;

        /// <summary>True while a stretch is being kept.</summary>
        public bool InStretch => _open != null || _slices.Count > 0;

        /// <summary>The last time there was real activity. The idle timeout is
        /// measured from here, not from wall time.</summary>
        public DateTime LastActivity => _lastActivity;

        /// <summary>Move the stretch's history by the same amount the work clock
        /// moved.</summary>
        public void Shift(TimeSpan shift)
        {
            if (_lastActivity != default) _lastActivity += shift;
            if (_open != null) _open.Start += shift;
            foreach (var s in _slices) s.Start += shift;
        }

        /// <summary>
        /// Feed the current evidence in and get back anything that has finished.
        /// The caller records those; this class does no I/O.
        /// </summary>
        public IReadOnlyList<WorkLogEntry> Observe(DateTime now,
            PlannerActivityState state)
        {
            var closed = new List<WorkLogEntry>();

            // Silence ends the stretch. Checked before anything else so the
            // first observation after a long gap does not extend the previous
            // entry across it.
            closed.AddRange(EndIfIdle(now));

            // Anything that is not the planner working unaided ends the stretch: no state,
            // inactive, a timer already running (so its own entry is not counted twice), or no
            // area on screen.
            if (state == null || !state.IsActive || state.TimerRunning
                || state.Area == PlannerActivityArea.None)
            {
                // A reason to close the stretch.
                closed.AddRange(End(now));
                return closed;
            }

            var key = KeyFor(state);
            // The same thing still on screen changes nothing; the open slice keeps running from
            // its original start.
            if (_open != null && _open.Key == key) return closed;

            // A new stretch starts its idle clock here.
            Close(now);
            // Only a fresh stretch seeds the idle clock here; a change of screen within a stretch
            // is not activity on its own and leaves it alone.
            if (!InStretch) _lastActivity = now;
            _open = new Slice
            {
                Key = key,
                Area = state.Message != null ? PlannerActivityArea.Email : state.Area,
                Message = state.Message,
                AccountEntryId = (state.Message?.HasTask == true
                    ? state.Message.TaskAccountEntryId
                    : null) ?? state.Message?.AccountEntryId ?? state.AccountEntryId,
                Start = now
            };
            return closed;
        }

        /// <summary>
        /// Note that the planner did something, without changing what is on
        /// screen. Returns what that ends.
        /// </summary>
        public IReadOnlyList<WorkLogEntry> NoteActivity(DateTime now,
            PlannerActivityState state)
        {
            var closed = new List<WorkLogEntry>(EndIfIdle(now));
            // Never moves backwards, so an out-of-order call cannot shorten the idle window.
            if (now > _lastActivity) _lastActivity = now;

            // With nothing open, the current screen starts a new slice.
            if (_open == null) closed.AddRange(Observe(now, state));
            return closed;
        }

        /// <summary>
        /// Close the stretch if the planner has been away longer than the idle
        /// timeout.
        /// </summary>
        public IReadOnlyList<WorkLogEntry> EndIfIdle(DateTime now)
        {
            // Under the timeout nothing ends. At exactly IdleTimeout the stretch ends, ending at
            // the last activity, not now.
            if (!InStretch || now - _lastActivity < IdleTimeout)
                return Array.Empty<WorkLogEntry>();
            // End at the last thing the planner did, not at the tick that noticed
            // the silence.
            return End(_lastActivity);
        }

        /// <summary>End whatever is open and return what came out of it.</summary>
        public IReadOnlyList<WorkLogEntry> End(DateTime at)
        {
            if (!InStretch) return Array.Empty<WorkLogEntry>();
            Close(at);
            // Resolve reads the slices and attributed minutes, so both are cleared only after it;
            // clearing first would resolve an empty stretch.
            var resolved = Resolve();
            _slices.Clear();
            _attributedMinutes = 0;
            return resolved;
        }

        /// <summary>Record that the open work has had this many minutes put on
        /// it explicitly.</summary>
        public void Attribute(int minutes)
        {
            if (minutes > 0) _attributedMinutes += minutes;
        }

        /// <summary>
        /// How long the open stretch has been running, and how much of that
        /// belongs to what is on screen now.
        /// </summary>
        public (TimeSpan Stretch, TimeSpan Current) Running(DateTime now)
        {
            var stretch = TimeSpan.FromTicks(_slices.Sum(s => s.Length.Ticks));
            var current = TimeSpan.Zero;
            if (_open != null)
            {
                // A clock moved back behind the open slice's start counts the open slice as zero
                // rather than negative.
                var open = now > _open.Start ? now - _open.Start : TimeSpan.Zero;
                stretch += open;
                // Earlier slices with the same key count towards Current, so returning to the same
                // task adds its earlier time back in.
                current = open + TimeSpan.FromTicks(_slices
                    .Where(s => s.Key == _open.Key)
                    .Sum(s => s.Length.Ticks));
            }
            return (stretch, current);
        }

        private static string KeyFor(PlannerActivityState state)
        {
            if (state.Message != null)
                return state.Message.HasTask
                    ? "task:" + state.Message.TaskId
                    : "message:" + state.Message.EntryId;
            return state.Area.ToString();
        }

        private void Close(DateTime at)
        {
            if (_open == null) return;
            // An end before the start is pinned to the start; a zero-length slice is then dropped
            // rather than kept.
            var end = at > _open.Start ? at : _open.Start;
            _open.Length = end - _open.Start;
            if (_open.Length > TimeSpan.Zero) _slices.Add(_open);
            _open = null;
        }

        /// <summary>
        /// Would <paramref name="later"/> be the same piece of work as
        /// <paramref name="earlier"/>.
        /// </summary>
        public static bool Continues(WorkLogEntry earlier, WorkLogEntry later)
        {
            if (earlier == null || later == null) return false;
            if (earlier.Kind != later.Kind
                || earlier.Start.Date != later.Start.Date) return false;
            if (!string.Equals(earlier.Title ?? "", later.Title ?? "", StringComparison.Ordinal))
                return false;
            if (!string.Equals(earlier.Category ?? "", later.Category ?? "", StringComparison.Ordinal))
                return false;
            if (!string.Equals(earlier.AccountEntryId ?? "", later.AccountEntryId ?? "",
                StringComparison.OrdinalIgnoreCase)) return false;
            // Up to one minute of overlap is tolerated, so a later entry starting slightly before
            // the earlier one ended still continues it. Example: earlier ends 10:00, later starts
            // 10:04 gives a 4-minute gap and merges; 10:06 does not.
            var gap = later.Start - earlier.End;
            return gap >= TimeSpan.FromMinutes(-1) && gap <= MergeGap;
        }

        /// <summary>
        /// Fold short runs without a message into their neighbours, so a
        /// stretch does not come out as a row of slivers.
        /// </summary>
        private static List<Slice> Fold(List<Slice> runs)
        {
            var output = new List<Slice>();
            foreach (var run in runs)
            {
                var last = output.LastOrDefault();
                // No message and under a minute is not a piece of work on its
                // own; it goes to the run before it.
                var negligible = run.Message == null && run.Length < ShortestRun;
                if (last != null && (last.Key == run.Key || negligible))
                {
                    last.Length += run.Length;
                    continue;
                }
                // Only the very first output run can be taken over this way; later short runs are
                // caught by the negligible rule above.
                if (last != null && output.Count == 1 && last.Message == null
                    && last.Length < ShortestRun)
                {
                    // A short first run is taken over by the one that follows it
                    // rather than standing alone.
                    output[0] = new Slice
                    {
                        Key = run.Key, Area = run.Area, Message = run.Message,
                        AccountEntryId = run.AccountEntryId, Start = last.Start,
                        Length = last.Length + run.Length
                    };
                    continue;
                }
                output.Add(new Slice
                {
                    Key = run.Key, Area = run.Area, Message = run.Message,
                    AccountEntryId = run.AccountEntryId, Start = run.Start,
                    Length = run.Length
                });
            }
            return output;
        }

        private IReadOnlyList<WorkLogEntry> Resolve()
        {
            var total = TimeSpan.FromTicks(_slices.Sum(s => s.Length.Ticks));
            // A stretch of exactly ShortestStretch (45 seconds) or less yields nothing at all,
            // including no one-minute fallback.
            if (total <= ShortestStretch) return Array.Empty<WorkLogEntry>();

            // Total time per message across the stretch.
            var onAMessage = new Dictionary<string, TimeSpan>();
            // Totals are per message across the whole stretch, so a message opened twice for 20
            // seconds each (40 seconds) is over ShortestMessage and keeps its own run.
            foreach (var g in _slices.Where(s => s.Message != null)
                .GroupBy(s => s.Key))
                onAMessage[g.Key] = TimeSpan.FromTicks(
                    g.Sum(s => s.Length.Ticks));

            var runs = new List<Slice>();
            foreach (var s in _slices)
            {
                // A message that was only opened and closed, without a task,
                // counts as plain Email time.
                var run = s;
                if (s.Message != null && !s.Message.HasTask
                    && onAMessage[s.Key] <= ShortestMessage)
                    run = new Slice
                    {
                        Key = PlannerActivityArea.Email.ToString(),
                        Area = PlannerActivityArea.Email,
                        AccountEntryId = s.AccountEntryId,
                        Start = s.Start,
                        Length = s.Length
                    };

                var last = runs.LastOrDefault();
                // Adjacent runs that now share a key, such as two brief messages both turned into
                // Email, merge into one.
                if (last != null && last.Key == run.Key)
                {
                    last.Length += run.Length;
                    continue;
                }
                // Keep the area, message and account this run was opened with.
                runs.Add(new Slice
                {
                    Key = run.Key,
                    Area = run.Area,
                    Message = run.Message,
                    AccountEntryId = run.AccountEntryId,
                    Start = run.Start,
                    Length = run.Length
                });
            }
            runs = Fold(runs);

            var finished = new List<WorkLogEntry>();
            // Attributed minutes are spent across Email runs in order until used up. Example: 12
            // attributed minutes against Email runs of 8 and 10 minutes leaves 0 and 6.
            var remainingAttributed = TimeSpan.FromMinutes(_attributedMinutes);
            foreach (var run in runs)
            {
                var length = run.Length;

                // What he typed moves off the running clock, from the Email
                // screen only.
                if (run.Message == null && run.Area == PlannerActivityArea.Email
                    && remainingAttributed > TimeSpan.Zero)
                {
                    var given = length < remainingAttributed
                        ? length : remainingAttributed;
                    length -= given;
                    remainingAttributed -= given;
                }

                // Runs cut below 30 seconds, usually by attributed time, are dropped.
                if (length < TimeSpan.FromSeconds(30)) continue;
                finished.Add(new WorkLogEntry
                {
                    AccountEntryId = run.AccountEntryId,
                    Start = run.Start,
                    End = run.Start + length,
                    Title = run.Message?.HasTask == true
                        ? (string.IsNullOrWhiteSpace(run.Message.TaskTitle) ? "(No subject)" : run.Message.TaskTitle.Trim())
                        : run.Message != null
                            ? (string.IsNullOrWhiteSpace(run.Message.Subject) ? "(No subject)" : run.Message.Subject.Trim())
                            : run.Area == PlannerActivityArea.Email
                                ? "Email"
                                : "Planning",
                    Category = run.Message?.HasTask == true
                        ? run.Message.TaskCategory ?? ""
                        : run.Message?.Category ?? "",
                    TaskId = run.Message?.TaskId,
                    Kind = run.Message != null ? WorkLogKind.Ticketing
                        : run.Area == PlannerActivityArea.Email ? WorkLogKind.Email
                        : WorkLogKind.Planning,
                    Source = WorkLogSource.Timer
                });
            }

            // If nothing survived and nothing was typed, the longest run is kept
            // as a one-minute entry so the stretch is not lost entirely.
            if (finished.Count == 0 && _attributedMinutes == 0)
            {
                // The fallback entry is always one minute long, whatever the run's real length.
                var r = runs.OrderByDescending(s => s.Length).First();
                finished.Add(new WorkLogEntry
                {
                    AccountEntryId = r.AccountEntryId,
                    Start = r.Start,
                    End = r.Start.AddMinutes(1),
                    Title = r.Message?.HasTask == true
                        ? r.Message.TaskTitle
                        : r.Area == PlannerActivityArea.Email ? "Email" : "Planning",
                    Category = r.Message?.HasTask == true ? r.Message.TaskCategory ?? "" : "",
                    TaskId = r.Message?.TaskId,
                    Kind = r.Message?.HasTask == true ? WorkLogKind.Ticketing
                        : r.Area == PlannerActivityArea.Email ? WorkLogKind.Email
                        : WorkLogKind.Planning,
                    Source = WorkLogSource.Timer
                });
            }
            return finished;
        }
    }
}

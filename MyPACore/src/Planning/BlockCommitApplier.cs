using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// Carries out a <see cref="BlockCommitPlan"/> against one calendar and counts how it went.
    /// </summary>
    /// <remarks>
    /// Deletes go first, so the time they held is free, then rewrites, creates and trims. A block
    /// to rewrite that is no longer there is made again. Before a block is created the calendar is
    /// asked once for the named blocks already in it: one with the same block id is taken over
    /// instead of making a second, and any surplus copies of it are removed.
    /// </remarks>
    internal static class BlockCommitApplier
    {
        public static BlockCommitOutcome Apply(IBlockCalendar calendar, BlockCommitPlan plan, DateTime now,
            Action<TimeSpan> wrote = null, IBlockWriteObserver observer = null)
        {
            var outcome = new BlockCommitOutcome();
            if (calendar == null || plan == null || plan.IsEmpty) return outcome;

            var clock = new Stopwatch();
            // Every write is timed on its own and reported, so the pass can pace the next one.
            T Timed<T>(Func<T> write)
            {
                clock.Restart();
                try { return write(); }
                finally
                {
                    clock.Stop();
                    wrote?.Invoke(clock.Elapsed);
                }
            }

            foreach (var gone in plan.Deletes)
            {
                if (Timed(() => calendar.Delete(gone.EntryId)))
                {
                    outcome.Deleted++;
                    observer?.Deleted(gone.EntryId);
                }
                else outcome.Failed++;
            }

            foreach (var update in plan.Updates)
            {
                var entryId = update.Existing.EntryId;
                var result = Timed(() => calendar.Update(entryId, update.Block));
                if (result == BlockUpdateResult.Written)
                {
                    outcome.Updated++;
                    observer?.Updated(update.Block, entryId);
                }
                else if (result == BlockUpdateResult.NotFound)
                {
                    // Gone from where the plan expected it: made again.
                    outcome.Unexpected++;
                    Create(update.Block);
                }
                else outcome.Failed++;
            }

            // Entries this commit has already deleted or rewritten are not taken over again.
            var settled = new HashSet<string>(
                plan.Deletes.Select(d => d.EntryId).Concat(plan.Updates.Select(u => u.Existing.EntryId)),
                StringComparer.OrdinalIgnoreCase);
            IReadOnlyDictionary<string, IReadOnlyList<string>> named = null;
            var namedRead = false;
            foreach (var block in plan.Creates)
            {
                if (!string.IsNullOrEmpty(block.BlockId))
                {
                    if (!namedRead)
                    {
                        named = calendar.NamedBlocksAfter(now);
                        namedRead = true;
                    }
                    if (named != null && named.TryGetValue(block.BlockId, out var ids) && Adopt(block, ids))
                        continue;
                }
                Create(block);
            }

            foreach (var trim in plan.Trims)
            {
                var result = Timed(() => calendar.Trim(trim.EntryId, trim.End));
                if (result == TrimResult.Trimmed)
                {
                    outcome.Updated++;
                    observer?.Trimmed(trim.EntryId, trim.End, false);
                }
                else if (result == TrimResult.Removed)
                {
                    outcome.Deleted++;
                    observer?.Trimmed(trim.EntryId, trim.End, true);
                }
            }

            return outcome;

            void Create(PlannedBlock block)
            {
                var entryId = Timed(() => calendar.Create(block));
                if (string.IsNullOrEmpty(entryId))
                {
                    outcome.Failed++;
                    return;
                }
                outcome.Created++;
                observer?.Created(block, entryId);
            }

            // True when the block was found already in the calendar and brought to the plan.
            bool Adopt(PlannedBlock block, IReadOnlyList<string> ids)
            {
                var copies = (ids ?? Array.Empty<string>())
                    .Where(id => !string.IsNullOrEmpty(id) && !settled.Contains(id)).ToList();
                if (copies.Count == 0) return false;

                // The first copy is kept; the others are surplus.
                foreach (var surplus in copies.Skip(1))
                {
                    if (Timed(() => calendar.Delete(surplus)))
                    {
                        outcome.Repaired++;
                        observer?.Deleted(surplus);
                    }
                    else outcome.Failed++;
                }

                var kept = copies[0];
                var result = Timed(() => calendar.Update(kept, block));
                if (result == BlockUpdateResult.NotFound) return false;
                if (result == BlockUpdateResult.Failed)
                {
                    outcome.Failed++;
                    return true;
                }
                settled.Add(kept);
                outcome.Adopted++;
                observer?.Updated(block, kept);
                return true;
            }
        }
    }
}

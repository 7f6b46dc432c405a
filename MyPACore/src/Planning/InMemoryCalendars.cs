/*
 * Keeps one calendar per account in memory, keyed by account entry id ignoring case, each a
 * dictionary from entry id to the calendar's own copy of a planned block. ApplyBlockCommit finds
 * or makes the account's dictionary and passes it, wrapped in the nested Calendar, to
 * BlockCommitApplier.Apply with the current time. The whole Apply call runs inside one lock.
 * Calendar answers the applier's reads and writes straight from that dictionary. Scopes and
 * release do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// Calendars held in memory, one per account, that an offline drain writes its planned
    /// blocks into in place of Outlook. Block commits are carried out by the same
    /// <see cref="BlockCommitApplier"/> that writes to Outlook.
    /// </summary>
    internal sealed class InMemoryCalendars : IBlockCommitTarget
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, Dictionary<string, PlannedBlock>> _calendars =
            new Dictionary<string, Dictionary<string, PlannedBlock>>(StringComparer.OrdinalIgnoreCase);

        // Nothing is opened, so there is nothing to hold or let go.
        public IDisposable UseCalendars() => new Scope();

        public void ReleaseCalendars() { }

        public BlockCommitOutcome ApplyBlockCommit(string accountEntryId, BlockCommitPlan commit,
            WritePass pass = null, IBlockWriteObserver observer = null)
        {
            // A null or empty commit returns an empty outcome before any calendar is made for the
            // account.
            if (commit == null || commit.IsEmpty) return new BlockCommitOutcome();
            lock (_gate)
            {
                Dictionary<string, PlannedBlock> blocks;
                // A null account id is filed under the empty string, so all null and empty ids
                // share one calendar.
                if (!_calendars.TryGetValue(accountEntryId ?? string.Empty, out blocks))
                {
                    blocks = new Dictionary<string, PlannedBlock>(StringComparer.OrdinalIgnoreCase);
                    _calendars[accountEntryId ?? string.Empty] = blocks;
                }
                // The pass's Wrote method is handed on as the callback only when a pass is given;
                // otherwise the applier gets null.
                return BlockCommitApplier.Apply(new Calendar(blocks), commit, DateTime.Now,
                    pass == null ? null : new Action<TimeSpan>(pass.Wrote), observer);
            }
        }

        private sealed class Scope : IDisposable
        {
            public void Dispose() { }
        }

        private sealed class Calendar : IBlockCalendar
        {
            private readonly Dictionary<string, PlannedBlock> _blocks;

            public Calendar(Dictionary<string, PlannedBlock> blocks)
            {
                _blocks = blocks;
            }

            /// <summary>
            /// Only blocks with a block id that start at or after the given time are listed.
            /// Sorting before grouping keeps each block id's entry ids in start order, because
            /// GroupBy keeps source order within a group. The result is never null.
            /// </summary>
            public IReadOnlyDictionary<string, IReadOnlyList<string>> NamedBlocksAfter(DateTime after) =>
                _blocks.Where(e => !string.IsNullOrEmpty(e.Value.BlockId) && e.Value.Start >= after)
                    .OrderBy(e => e.Value.Start)
                    .GroupBy(e => e.Value.BlockId, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(e => e.Key).ToList(), StringComparer.Ordinal);

            public string Create(PlannedBlock block)
            {
                // A fresh GUID behind a fixed prefix gives every create its own entry id, so
                // Create never returns null.
                string entryId = "offline-block:" + Guid.NewGuid().ToString("N");
                _blocks[entryId] = Copy(block);
                return entryId;
            }

            public BlockUpdateResult Update(string entryId, PlannedBlock block)
            {
                if (string.IsNullOrEmpty(entryId) || !_blocks.ContainsKey(entryId)) return BlockUpdateResult.NotFound;
                _blocks[entryId] = Copy(block);
                return BlockUpdateResult.Written;
            }

            public bool Delete(string entryId)
            {
                // Returns true even when the entry is absent, since a block already gone counts as
                // deleted.
                if (!string.IsNullOrEmpty(entryId)) _blocks.Remove(entryId);
                return true;
            }

            public TrimResult Trim(string entryId, DateTime end)
            {
                // For a 9:00–10:00 block, an end of 10:00 or later changes nothing. An end of 9:30
                // cuts it to 9:00–9:30. An end of 9:00 or earlier removes it.
                if (string.IsNullOrEmpty(entryId) || !_blocks.TryGetValue(entryId, out var block) || end >= block.End)
                    return TrimResult.Unchanged;
                if (end <= block.Start)
                {
                    _blocks.Remove(entryId);
                    return TrimResult.Removed;
                }
                // The stored block is the calendar's own copy, so shortening it in place leaves
                // the plan's block as it was.
                block.End = end;
                return TrimResult.Trimmed;
            }

            // The calendar keeps its own copy, as Outlook would, so later changes to the plan's
            // block do not reach into it.
            private static PlannedBlock Copy(PlannedBlock block) => new PlannedBlock
            {
                BlockId = block.BlockId,
                Start = block.Start,
                End = block.End,
                Subject = block.Subject,
                Categories = block.Categories,
                Body = block.Body,
                BusyStatus = block.BusyStatus,
                Importance = block.Importance,
                Sensitivity = block.Sensitivity,
                ReminderMinutes = block.ReminderMinutes
            };
        }
    }
}

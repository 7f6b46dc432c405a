using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// What one planning pass means to write into one calendar: the blocks to create, the
    /// existing blocks to rewrite or delete, and the blocks in progress to cut short. Blocks whose
    /// content has not changed are left alone.
    /// </summary>
    public sealed class BlockCommitPlan
    {
        public List<PlannedBlock> Creates { get; } = new List<PlannedBlock>();

        public List<BlockUpdate> Updates { get; } = new List<BlockUpdate>();

        public List<ExistingBlock> Deletes { get; } = new List<ExistingBlock>();

        public List<BlockTrim> Trims { get; } = new List<BlockTrim>();

        /// <summary>Planned blocks already in the calendar exactly as planned.</summary>
        public int Unchanged { get; private set; }

        public int WriteCount => Creates.Count + Updates.Count + Deletes.Count + Trims.Count;

        public bool IsEmpty => WriteCount == 0;

        /// <summary>
        /// Matches the planned blocks to the existing ones and works out the writes between them.
        /// </summary>
        /// <remarks>
        /// A block pinned to an entry takes that entry; any other block takes the first unclaimed
        /// existing block with its block id. A match with the same content hash needs no write, one
        /// with another hash is rewritten, and a planned block with no match is created. Existing
        /// blocks nothing claimed are deleted. A trim of a block that is rewritten or deleted here
        /// is dropped, since that write settles the block anyway.
        /// </remarks>
        public static BlockCommitPlan Build(IEnumerable<PlannedBlock> planned, IEnumerable<ExistingBlock> existing,
            IEnumerable<BlockTrim> trims = null)
        {
            var plan = new BlockCommitPlan();
            var blocks = (planned ?? Enumerable.Empty<PlannedBlock>()).Where(b => b != null).ToList();
            var unclaimed = (existing ?? Enumerable.Empty<ExistingBlock>())
                .Where(e => e != null && !string.IsNullOrEmpty(e.EntryId))
                .GroupBy(e => e.EntryId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            var matches = new Dictionary<PlannedBlock, ExistingBlock>();

            // Pinned blocks first, so a block id match never takes the entry a block is pinned to.
            foreach (var block in blocks.Where(b => !string.IsNullOrEmpty(b.PinnedEntryId)))
            {
                var match = unclaimed.FirstOrDefault(e =>
                    string.Equals(e.EntryId, block.PinnedEntryId, StringComparison.OrdinalIgnoreCase));
                if (match == null) continue;
                unclaimed.Remove(match);
                matches[block] = match;
            }
            foreach (var block in blocks.Where(b => string.IsNullOrEmpty(b.PinnedEntryId) && !string.IsNullOrEmpty(b.BlockId)))
            {
                var match = unclaimed.FirstOrDefault(e => string.Equals(e.BlockId, block.BlockId, StringComparison.Ordinal));
                if (match == null) continue;
                unclaimed.Remove(match);
                matches[block] = match;
            }

            foreach (var block in blocks)
            {
                if (!matches.TryGetValue(block, out var match))
                    plan.Creates.Add(block);
                else if (string.Equals(match.ContentHash, block.ContentHash, StringComparison.Ordinal)
                         && string.Equals(match.BlockId, block.BlockId, StringComparison.Ordinal))
                    plan.Unchanged++;
                else
                    plan.Updates.Add(new BlockUpdate(match, block));
            }
            plan.Deletes.AddRange(unclaimed);

            var settled = new HashSet<string>(
                plan.Deletes.Select(d => d.EntryId).Concat(plan.Updates.Select(u => u.Existing.EntryId)),
                StringComparer.OrdinalIgnoreCase);
            foreach (var trim in trims ?? Enumerable.Empty<BlockTrim>())
            {
                if (trim != null && !string.IsNullOrEmpty(trim.EntryId) && !settled.Contains(trim.EntryId))
                    plan.Trims.Add(trim);
            }
            return plan;
        }

        public override string ToString()
            => $"{Creates.Count} to create, {Updates.Count} to rewrite, {Deletes.Count} to delete, " +
               $"{Trims.Count} to trim, {Unchanged} unchanged";
    }
}

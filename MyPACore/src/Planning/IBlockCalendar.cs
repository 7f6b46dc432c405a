using System;
using System.Collections.Generic;

namespace MyPA.Planning
{
    /// <summary>
    /// One calendar as <see cref="BlockCommitApplier"/> writes planned blocks into it.
    /// </summary>
    public interface IBlockCalendar
    {
        /// <summary>
        /// The entry ids of every named block from <paramref name="after"/> on, by block id, in
        /// start order; null when the calendar cannot be read.
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<string>> NamedBlocksAfter(DateTime after);

        /// <summary>Creates the block; its entry id, or null when it could not be created.</summary>
        string Create(PlannedBlock block);

        BlockUpdateResult Update(string entryId, PlannedBlock block);

        /// <summary>Deletes the block; a block already gone counts as deleted.</summary>
        bool Delete(string entryId);

        TrimResult Trim(string entryId, DateTime end);
    }
}

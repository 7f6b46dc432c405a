using System;

namespace MyPA.Planning
{
    /// <summary>
    /// Told of each block write as it lands, so what the calendar now holds can be confirmed
    /// without reading it back.
    /// </summary>
    public interface IBlockWriteObserver
    {
        void Created(PlannedBlock block, string entryId);

        void Updated(PlannedBlock block, string entryId);

        void Deleted(string entryId);

        /// <summary>A block was cut to <paramref name="end"/>, or removed when that left it no length.</summary>
        void Trimmed(string entryId, DateTime end, bool removed);
    }
}

using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>
    /// Resume state of the archive seed, saved with the sweep model metadata so that an
    /// interrupted run continues with the same folders, cutoff and stride.
    /// </summary>
    public sealed class ArchiveTrainingState
    {
        public DateTime CutoffLocal { get; set; }
        public int TotalCount { get; set; }
        public int SampleInterval { get; set; }
        public int ProcessedCount { get; set; }
        public List<ArchiveTrainingRootState> RootFolders { get; set; }
        public List<ArchiveTrainingFolderState> Folders { get; set; }
    }

    /// <summary>One archive folder the seed started from.</summary>
    public sealed class ArchiveTrainingRootState
    {
        public string StoreId { get; set; }
        public string FolderEntryId { get; set; }
        public bool Completed { get; set; }
    }

    /// <summary>How far the seed got through one folder (a root or any of its subfolders).</summary>
    public sealed class ArchiveTrainingFolderState
    {
        public string StoreId { get; set; }
        public string FolderEntryId { get; set; }
        public int StartIndex { get; set; }
        public int NextIndex { get; set; }
        public bool Completed { get; set; }
    }
}

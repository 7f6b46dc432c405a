using System;
using System.Collections.Generic;
using System.Threading;

namespace MyPA
{
    /// <summary>
    /// Where the sweep reads its suggestions from: the Outlook-backed
    /// <see cref="SweepSuggestionEngine"/>, or the <see cref="OfflineSweepInbox"/>.
    /// </summary>
    public interface ISweepSuggestionSource
    {
        bool HasModel { get; }

        IList<SweepSuggestion> CollectSuggestions(string folderEntryId, string storeId, int maxItems,
            IProgress<SweepProgress> progress, CancellationToken cancellationToken, bool useModel = true,
            ISet<string> excludeEntryIds = null);
    }
}

/*
 * Gathers what the task board needs in one background pass and returns it as a BoardSnapshot.
 * LoadAsync reads the task board for the completed-date range, the planner's three alert-state id
 * lists and the Outlook categories of each listed account, then turns the categories into a map
 * from name to brush. Each set and dictionary it builds compares keys ordinal and
 * case-insensitively. Missing or failing sources become empty collections, and a null planner
 * yields the snapshot's empty defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace MyPA
{
    /// <summary>
    /// Mutable holder filled in by LoadAsync; its defaults are empty collections, which is what a
    /// null planner gets back.
    /// </summary>
    internal sealed class BoardSnapshot
    {
        public TaskBoardLoadResult? Data { get; set; } = new();

        public HashSet<string> OutOfTimeIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> ReviewIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> FullyScheduledIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, Brush> CategoryBrushes { get; set; } = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by account id; an account whose category lookup failed maps to an empty list.
        /// </summary>
        public Dictionary<string, IReadOnlyList<OutlookCategoryInfo>> AccountCategories { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    internal static class BoardLoader
    {
        public static async Task<BoardSnapshot> LoadAsync(Planner planner, DateTime completedStart, DateTime completedEnd, IEnumerable<string> categoryAccountIds)
        {
            var snapshot = new BoardSnapshot();
            if (planner == null) return snapshot;

            // Materialized on the calling thread, before the background run, so the caller's
            // sequence is enumerated only once.
            var accountIds = categoryAccountIds?.ToList() ?? new List<string>();

            // All planner calls run on a thread-pool thread; the snapshot fields are assigned
            // there and read only after the await.
            await Task.Run(() =>
            {
                var taskBoard = planner.LoadTaskBoard(string.Empty, completedStart, completedEnd);
                var (outOfTimeIds, reviewIds, fullyScheduledIds) = CaptureAlertStateSnapshot(planner);
                var categories = BuildAccountCategoryCache(planner, accountIds);
                var brushes = BuildCategoryColorMap(categories);

                // A null board becomes an empty result.
                snapshot.Data = taskBoard ?? new TaskBoardLoadResult();
                snapshot.OutOfTimeIds = outOfTimeIds;
                snapshot.ReviewIds = reviewIds;
                snapshot.FullyScheduledIds = fullyScheduledIds;
                snapshot.AccountCategories = categories;
                snapshot.CategoryBrushes = new Dictionary<string, Brush>(brushes, StringComparer.OrdinalIgnoreCase);
            }).ConfigureAwait(true);

            // The await resumes on the caller's context (ConfigureAwait(true)), so when LoadAsync
            // is called from a UI thread the snapshot is returned there.
            return snapshot;
        }

        /// <summary>
        /// Copies each of the planner's three lists into a new set, skipping null tasks and empty
        /// ids; a null list gives an empty set, and ids that differ only in case, such as "A" and
        /// "a", count once.
        /// </summary>
        public static (HashSet<string> OutOfTimeIds, HashSet<string> ReviewIds, HashSet<string> FullyScheduledIds) CaptureAlertStateSnapshot(Planner? planner)
        {
            var emptyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (planner == null)
            {
                return (emptyIds, new HashSet<string>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }

            var outOfTimeIds = planner.OutOfTimeTasks?
                .Where(task => !string.IsNullOrEmpty(task?.Id))
                .Select(task => task.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (outOfTimeIds == null)
            {
                outOfTimeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            var reviewIds = planner.ReviewTasks?
                .Where(task => !string.IsNullOrEmpty(task?.Id))
                .Select(task => task.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (reviewIds == null)
            {
                reviewIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            var fullyScheduledIds = planner.FullyScheduledTaskIds?
                .Where(id => !string.IsNullOrEmpty(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (fullyScheduledIds == null)
            {
                fullyScheduledIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            return (outOfTimeIds, reviewIds, fullyScheduledIds);
        }

        public static Dictionary<string, IReadOnlyList<OutlookCategoryInfo>> BuildAccountCategoryCache(Planner? planner, IEnumerable<string> accountEntryIds)
        {
            var result = new Dictionary<string, IReadOnlyList<OutlookCategoryInfo>>(StringComparer.OrdinalIgnoreCase);
            if (planner == null || accountEntryIds == null) return result;

            // Null or empty ids are skipped; a repeated id, in any case, is looked up again and
            // overwrites the earlier entry.
            foreach (var accountId in accountEntryIds.Where(id => !string.IsNullOrEmpty(id)))
            {
                try
                {
                    var categories = planner.GetOutlookCategories(accountId) ?? Array.Empty<OutlookCategoryInfo>();
                    result[accountId] = categories;
                }
                catch
                {
                    // A failing lookup is caught, so one bad account leaves an empty list instead
                    // of failing the whole load.
                    result[accountId] = Array.Empty<OutlookCategoryInfo>();
                }
            }

            return result;
        }

        public static IDictionary<string, Brush> BuildCategoryColorMap(Dictionary<string, IReadOnlyList<OutlookCategoryInfo>>? accountCategories)
        {
            var colors = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
            if (accountCategories == null) return colors;

            foreach (var categories in accountCategories.Values)
            {
                if (categories == null) continue;
                foreach (var category in categories)
                {
                    if (string.IsNullOrWhiteSpace(category?.Name)) continue;
                    // The first enumerated account wins: when two accounts define the same name in
                    // any case, the later brush is ignored.
                    if (!colors.ContainsKey(category.Name))
                    {
                        // Colour values are turned into brushes by
                        // AgendaWindow.ResolveCategoryBrush.
                        colors[category.Name] = AgendaWindow.ResolveCategoryBrush(category.Color);
                    }
                }
            }

            return colors;
        }
    }
}

/*
 * Turns the Outlook categories named on tasks, appointments or plain strings into frozen WPF
 * brushes, and picks readable text ink for a given background. A fixed table maps each
 * OlCategoryColor to a colour, and the static constructor builds one frozen brush per entry.
 * Per-account maps from category name to brush come from Planner.Singleton.GetOutlookCategories,
 * are built through GetCategoryBrushes and MergeCategoryBrushes, and are kept per account key for
 * five minutes under CacheLock. The item overloads return the brush of the first known name in the
 * category string; the string overload searches every configured account.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using MyPACore.Properties;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    internal static class CategoryBrushHelper
    {
        /// <summary>
        /// Cache slot for the map merged across all configured accounts, used when no account id is
        /// given.
        /// </summary>
        private const string DefaultCacheKey = "__default__";
        /// <summary>
        /// Source colours for the brush cache; olCategoryColorNone maps to transparent so
        /// uncategorised blocks draw no colour.
        /// </summary>
        private static readonly Dictionary<Outlook.OlCategoryColor, Color> CategoryColorMap = new Dictionary<Outlook.OlCategoryColor, Color>
        {
            { Outlook.OlCategoryColor.olCategoryColorNone, Colors.Transparent },
            { Outlook.OlCategoryColor.olCategoryColorRed, Color.FromRgb(0xE8, 0x11, 0x23) },
            { Outlook.OlCategoryColor.olCategoryColorOrange, Color.FromRgb(0xFF, 0x8C, 0x00) },
            { Outlook.OlCategoryColor.olCategoryColorPeach, Color.FromRgb(0xF7, 0x63, 0x0C) },
            { Outlook.OlCategoryColor.olCategoryColorYellow, Color.FromRgb(0xFF, 0xB9, 0x00) },
            { Outlook.OlCategoryColor.olCategoryColorGreen, Color.FromRgb(0x10, 0x7C, 0x10) },
            { Outlook.OlCategoryColor.olCategoryColorTeal, Color.FromRgb(0x00, 0x82, 0x72) },
            { Outlook.OlCategoryColor.olCategoryColorOlive, Color.FromRgb(0x84, 0x75, 0x45) },
            { Outlook.OlCategoryColor.olCategoryColorBlue, Color.FromRgb(0x00, 0x63, 0xB1) },
            { Outlook.OlCategoryColor.olCategoryColorPurple, Color.FromRgb(0x80, 0x34, 0xAD) },
            { Outlook.OlCategoryColor.olCategoryColorMaroon, Color.FromRgb(0xA4, 0x26, 0x2C) },
            { Outlook.OlCategoryColor.olCategoryColorSteel, Color.FromRgb(0x00, 0x5B, 0x70) },
            { Outlook.OlCategoryColor.olCategoryColorDarkSteel, Color.FromRgb(0x34, 0x43, 0x4B) },
            { Outlook.OlCategoryColor.olCategoryColorGray, Color.FromRgb(0x76, 0x76, 0x76) },
            { Outlook.OlCategoryColor.olCategoryColorDarkGray, Color.FromRgb(0x4C, 0x4A, 0x48) },
            { Outlook.OlCategoryColor.olCategoryColorBlack, Colors.Black },
            { Outlook.OlCategoryColor.olCategoryColorDarkRed, Color.FromRgb(0x75, 0x0B, 0x1C) },
            { Outlook.OlCategoryColor.olCategoryColorDarkOrange, Color.FromRgb(0xC7, 0x5C, 0x0E) },
            { Outlook.OlCategoryColor.olCategoryColorDarkPeach, Color.FromRgb(0xC6, 0x4A, 0x11) },
            { Outlook.OlCategoryColor.olCategoryColorDarkYellow, Color.FromRgb(0x98, 0x6F, 0x0B) },
            { Outlook.OlCategoryColor.olCategoryColorDarkGreen, Color.FromRgb(0x0B, 0x6A, 0x0B) },
            { Outlook.OlCategoryColor.olCategoryColorDarkTeal, Color.FromRgb(0x00, 0x4F, 0x59) },
            { Outlook.OlCategoryColor.olCategoryColorDarkOlive, Color.FromRgb(0x61, 0x55, 0x31) },
            { Outlook.OlCategoryColor.olCategoryColorDarkBlue, Color.FromRgb(0x00, 0x4E, 0x8C) },
            { Outlook.OlCategoryColor.olCategoryColorDarkPurple, Color.FromRgb(0x5C, 0x2E, 0x91) },
            { Outlook.OlCategoryColor.olCategoryColorDarkMaroon, Color.FromRgb(0x6B, 0x22, 0x32) }
        };

        /// <summary>
        /// Filled once in the static constructor and only read afterwards, so lookups need no lock.
        /// </summary>
        private static readonly Dictionary<Outlook.OlCategoryColor, SolidColorBrush> CategoryBrushCache;
        private static readonly SolidColorBrush DefaultBorderBrush;
        /// <summary>
        /// Age after which a cached per-account map is rebuilt from Outlook on the next lookup.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Keyed by trimmed account id or DefaultCacheKey; ids differing only in letter case share
        /// one entry.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> CachedCategories = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards CachedCategories only; the Outlook query itself runs outside the lock.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Static field initialisers run before the static constructor body, so these brushes exist
        /// before any method runs.
        /// </summary>
        private static readonly Brush DefaultForeground = Frozen(Color.FromRgb(0x22, 0x22, 0x22));
        private static readonly Brush LightForeground = Frozen(Colors.White);

        static CategoryBrushHelper()
        {
            CategoryBrushCache = new Dictionary<Outlook.OlCategoryColor, SolidColorBrush>();

            foreach (KeyValuePair<Outlook.OlCategoryColor, Color> pair in CategoryColorMap)
            {
                // Freezing makes each brush immutable, so the same instance can be handed to any
                // thread and any number of elements.
                SolidColorBrush brush = new SolidColorBrush(pair.Value);
                brush.Freeze();
                CategoryBrushCache[pair.Key] = brush;
            }

            // Keeps TransparentCategoryBrush's indexer from throwing even if the table lacks a
            // None entry.
            if (!CategoryBrushCache.ContainsKey(Outlook.OlCategoryColor.olCategoryColorNone))
            {
                SolidColorBrush transparentBrush = new SolidColorBrush(Colors.Transparent);
                transparentBrush.Freeze();
                CategoryBrushCache[Outlook.OlCategoryColor.olCategoryColorNone] = transparentBrush;
            }

            DefaultBorderBrush = new SolidColorBrush(Color.FromRgb(0x76, 0x76, 0x76));
            DefaultBorderBrush.Freeze();
        }

        /// <summary>
        /// Task category colours come from the task's own account; an empty AccountEntryId falls
        /// back to the merge across configured accounts.
        /// </summary>
        public static Brush ResolveBrush(OutlookTask task)
        {
            if (task == null)
            {
                return TransparentCategoryBrush;
            }

            string categoryValue = task.Category;

            if (string.IsNullOrWhiteSpace(categoryValue))
            {
                return TransparentCategoryBrush;
            }

            // Category colours are looked up on the task's own account; a category that
            // account doesn't know falls back to the default border brush.
            Dictionary<string, SolidColorBrush> brushes = GetCategoryBrushes(task.AccountEntryId);
            // Both ';' and ',' separate names. For "  Work; Urgent" the parts are "  Work" and "
            // Urgent", tried in that order after trimming.
            char[] separators = new[] { ';', ',' };

            foreach (string raw in categoryValue.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = raw.Trim();

                // Name matching ignores case because the map is built with OrdinalIgnoreCase; a
                // part made only of spaces trims to "" and never matches, since blank names are
                // never stored.
                if (brushes.TryGetValue(trimmed, out SolidColorBrush category))
                {
                    return category;
                }
            }

            // A categorised item whose names are all unknown still gets a visible border, unlike
            // an uncategorised one, which stays transparent.
            return DefaultCategoryBorderBrush;
        }

        /// <summary>
        /// Same lookup as the task overload, with the appointment's category string and account.
        /// </summary>
        public static Brush ResolveBrush(OutlookAppointment appointment)
        {
            if (appointment == null)
            {
                return TransparentCategoryBrush;
            }

            string categoryValue = appointment.Category;

            if (string.IsNullOrWhiteSpace(categoryValue))
            {
                return TransparentCategoryBrush;
            }

            Dictionary<string, SolidColorBrush> brushes = GetCategoryBrushes(appointment.AccountEntryId);
            char[] separators = new[] { ';', ',' };

            foreach (string raw in categoryValue.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = raw.Trim();

                if (brushes.TryGetValue(trimmed, out SolidColorBrush category))
                {
                    return category;
                }
            }

            return DefaultCategoryBorderBrush;
        }

        /// <summary>
        /// The static constructor guarantees the None key, so this indexer cannot throw.
        /// </summary>
        public static Brush TransparentCategoryBrush => CategoryBrushCache[Outlook.OlCategoryColor.olCategoryColorNone];

        /// <summary>
        /// The ink to put on a block of the given colour: past the luminance threshold a dark
        /// colour gets white ink. A non-solid background, or a mostly transparent one, keeps
        /// the default ink.
        /// </summary>
        public static Brush ForegroundOn(Brush background)
        {
            // Gradient, image and null backgrounds all land here.
            if (!(background is SolidColorBrush brush))
            {
                return DefaultForeground;
            }

            Color colour = brush.Color;

            // Alpha below 96 of 255 lets the underlying surface dominate, so the background colour
            // isn't judged.
            if (colour.A < 96)
            {
                return DefaultForeground;
            }

            // The weights sum to 1.0, so luminance runs from 0 to 255. For R=G=B=118 it is 118,
            // and 118/255 ≈ 0.46.
            double luminance = (0.299 * colour.R) + (0.587 * colour.G) + (0.114 * colour.B);

            // 0.46 is below 0.6, so that background gets white ink; the cut-off sits at a
            // luminance of 153, and white (255) keeps the default ink.
            return (luminance / 255.0) < 0.6 ? LightForeground : DefaultForeground;
        }

        private static Brush Frozen(Color colour)
        {
            SolidColorBrush brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }

        public static Brush DefaultCategoryBorderBrush => DefaultBorderBrush;

        /// <summary>
        /// Searches every configured account and, unlike the item overloads, returns transparent
        /// rather than the default border brush when the name is unknown.
        /// </summary>
        public static Brush ResolveBrush(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return TransparentCategoryBrush;
            }

            Dictionary<string, SolidColorBrush> brushes = GetCategoryBrushes(string.Empty);
            string trimmed = categoryName.Trim();

            if (brushes.TryGetValue(trimmed, out SolidColorBrush category))
            {
                return category;
            }

            return TransparentCategoryBrush;
        }

        private static Dictionary<string, SolidColorBrush> GetCategoryBrushes(string accountEntryId)
        {
            // Whitespace-only and null ids both resolve to empty and so share the DefaultCacheKey
            // slot.
            string resolvedAccountId = ResolveAccountEntryId(accountEntryId);
            string cacheKey = string.IsNullOrEmpty(resolvedAccountId) ? DefaultCacheKey : resolvedAccountId;

            lock (CacheLock)
            {
                // An entry older than CacheDuration is ignored here and replaced only by a later
                // successful build.
                if (CachedCategories.TryGetValue(cacheKey, out CacheEntry entry) && DateTime.UtcNow - entry.TimestampUtc < CacheDuration)
                {
                    return entry.Brushes;
                }
            }

            // Reading the category list is a live Outlook COM call per account, so the map is
            // cached per account for five minutes instead of being rebuilt for every block.
            Planner planner = Planner.Singleton;
            // The case-insensitive comparer makes both lookups and MergeCategoryBrushes' duplicate
            // check ignore letter case.
            Dictionary<string, SolidColorBrush> result = new Dictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);

            // With no Planner the result stays empty and is returned uncached.
            if (planner != null)
            {
                try
                {
                    if (string.IsNullOrEmpty(resolvedAccountId))
                    {
                        // Accounts come in primary, secondary, personal order, and
                        // MergeCategoryBrushes never overwrites a name, so the earliest account's
                        // colour wins.
                        foreach (string accountId in EnumerateConfiguredAccountEntryIds())
                        {
                            MergeCategoryBrushes(planner, accountId, result);
                        }
                    }
                    else
                    {
                        MergeCategoryBrushes(planner, resolvedAccountId, result);
                    }
                }
                catch
                {
                    // Keep fallback colours when Outlook categories cannot be resolved.
                }
            }

            // An empty result is a failed lookup, not a verdict: it is not cached, so the next
            // call tries again.
            if (result.Count == 0)
            {
                // A later call retries Outlook; any expired entry stays in the dictionary but is
                // not returned.
                return result;
            }

            // The timestamp is taken now, after the Outlook calls, so the five minutes count from
            // when the map was built.
            CacheEntry newEntry = new CacheEntry(result);

            lock (CacheLock)
            {
                // Two callers that miss at once can each build a map; the later store replaces the
                // earlier one.
                CachedCategories[cacheKey] = newEntry;
            }

            // Callers get the cached dictionary instance itself, and the callers here only read
            // from it.
            return newEntry.Brushes;
        }

        /// <summary>
        /// Yields only accounts that are both enabled and have a non-empty id; with none, the
        /// merged map is empty and never cached.
        /// </summary>
        private static IEnumerable<string> EnumerateConfiguredAccountEntryIds()
        {
            Settings settings = Settings.Default;

            if (settings.UsePrimaryAccount && !string.IsNullOrEmpty(settings.PrimaryAccountEntryId))
            {
                yield return settings.PrimaryAccountEntryId;
            }

            if (settings.UseSecondaryAccount && !string.IsNullOrEmpty(settings.SecondaryAccountEntryId))
            {
                yield return settings.SecondaryAccountEntryId;
            }

            if (settings.UsePersonalAccount && !string.IsNullOrEmpty(settings.PersonalAccountEntryId))
            {
                yield return settings.PersonalAccountEntryId;
            }
        }

        private static string ResolveAccountEntryId(string requestedAccountId)
        {
            if (!string.IsNullOrWhiteSpace(requestedAccountId))
            {
                // Trimming lets " id " and "id" share one cache entry.
                return requestedAccountId.Trim();
            }

            // Empty means "across every configured account": the first account that defines
            // a category name supplies its colour.
            return string.Empty;
        }

        private static void MergeCategoryBrushes(Planner planner, string accountEntryId, IDictionary<string, SolidColorBrush> target)
        {
            // An empty id is skipped rather than passed on to Outlook.
            if (planner == null || target == null || string.IsNullOrEmpty(accountEntryId))
            {
                return;
            }

            IReadOnlyList<OutlookCategoryInfo> categories = planner.GetOutlookCategories(accountEntryId);

            if (categories == null)
            {
                return;
            }

            foreach (OutlookCategoryInfo category in categories)
            {
                // Skipping names already present keeps the first account's colour when several
                // accounts define the same name.
                if (category == null || string.IsNullOrWhiteSpace(category.Name) || target.ContainsKey(category.Name))
                {
                    continue;
                }

                // Enum values absent from the colour table resolve to the default border brush.
                target[category.Name] = ResolveBrush(category.Color);
            }
        }

        public static SolidColorBrush ResolveBrush(Outlook.OlCategoryColor color)
        {
            // Reads the prebuilt frozen brush, so no brush is created per call.
            if (CategoryBrushCache.TryGetValue(color, out SolidColorBrush brush))
            {
                return brush;
            }

            return DefaultBorderBrush;
        }

        /// <summary>
        /// Pairs a built map with its build time so GetCategoryBrushes can check its age against
        /// CacheDuration.
        /// </summary>
        private sealed class CacheEntry
        {
            public CacheEntry(Dictionary<string, SolidColorBrush> brushes)
            {
                Brushes = brushes;
                TimestampUtc = DateTime.UtcNow;
            }

            public Dictionary<string, SolidColorBrush> Brushes { get; }

            public DateTime TimestampUtc { get; }
        }
    }
}

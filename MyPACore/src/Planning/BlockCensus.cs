using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// What the generated blocks still to come look like, and whether any of them are repeated.
    ///
    /// Copies are told apart by BLOCK ID where there is one; an entry without an identity is
    /// keyed by its exact start, end and title instead.
    /// </summary>
    public sealed class BlockCensus
    {
        private BlockCensus(int counted, IReadOnlyList<string> repeatedNames, int surplusCopies)
        {
            Counted = counted;
            RepeatedNames = repeatedNames;
            SurplusCopies = surplusCopies;
        }

        /// <summary>Generated blocks still to come.</summary>
        public int Counted { get; }

        /// <summary>Each name repeated, phrased for somebody tidying up by hand. Empty when clean.</summary>
        public IReadOnlyList<string> RepeatedNames { get; }

        /// <summary>Copies beyond the first of every repeated block.</summary>
        public int SurplusCopies { get; }

        /// <summary>True when no block is repeated.</summary>
        public bool IsClean => SurplusCopies == 0;

        public static BlockCensus Take(IEnumerable<OutlookAppointment> appointments, DateTime now)
        {
            var future = (appointments ?? Enumerable.Empty<OutlookAppointment>())
                .Where(a => a != null && a.Generated && a.StartTime > now)
                .ToList();

            var repeated = future
                .GroupBy(KeyOf, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .OrderBy(g => g.Min(a => a.StartTime))
                .ToList();

            var names = repeated
                .Select(g => string.Format("{0} x{1}", Describe(g.First()), g.Count()))
                .ToList();

            // Three copies of one block give a surplus of 2.
            int surplus = repeated.Sum(g => g.Count() - 1);

            return new BlockCensus(future.Count, names, surplus);
        }

        private static string KeyOf(OutlookAppointment block)
        {
            // The prefixes keep a block ID from ever colliding with a start/end/title key.
            if (!string.IsNullOrEmpty(block.BlockId))
            {
                return "name:" + block.BlockId;
            }
            // Ticks are exact, so a copy shifted by even one tick is not counted as a duplicate.
            return "unnamed:" + block.StartTime.Ticks.ToString() + "|" + block.EndTime.Ticks.ToString() + "|" + (block.Title ?? string.Empty);
        }

        private static string Describe(OutlookAppointment block)
        {
            string title = string.IsNullOrWhiteSpace(block.Title) ? "(untitled)" : block.Title.Trim();
            string when = string.Format("'{0}' at {1:ddd d MMM HH:mm}", title, block.StartTime);
            // The unnamed marker tells the reader the copies were matched on time and title, not
            // on an ID.
            return when + (string.IsNullOrEmpty(block.BlockId) ? " (unnamed)" : string.Empty);
        }
    }
}

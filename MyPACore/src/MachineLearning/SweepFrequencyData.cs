/*
 * Keeps two thread-safe tallies, one for addresses and one for domains, keyed by a 64-bit hash of
 * the text. Lookups return 0 for unknown or blank input. Adjustments add a signed delta through a
 * compare-and-swap retry loop, storing only positive counts and deleting an entry once it would
 * fall to zero or below. Internal callers can take copies of the raw hashed entries.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.MachineLearning
{
    public sealed class SweepFrequencyData
    {
        private readonly ConcurrentDictionary<ulong, int> _addressCounts;
        private readonly ConcurrentDictionary<ulong, int> _domainCounts;

        public SweepFrequencyData()
            : this(new ConcurrentDictionary<ulong, int>(), new ConcurrentDictionary<ulong, int>())
        {
        }

        /// <summary>
        /// Each dictionary is copied, so later changes to the caller's dictionary don't reach this
        /// instance. Keys are taken as already hashed, and null gives an empty tally.
        /// </summary>
        public SweepFrequencyData(
            IDictionary<ulong, int> addressCounts,
            IDictionary<ulong, int> domainCounts)
        {
            _addressCounts = addressCounts != null
                ? new ConcurrentDictionary<ulong, int>(addressCounts)
                : new ConcurrentDictionary<ulong, int>();
            _domainCounts = domainCounts != null
                ? new ConcurrentDictionary<ulong, int>(domainCounts)
                : new ConcurrentDictionary<ulong, int>();
        }

        public int GetAddressFrequency(string address)
        {
            return TryGet(address, _addressCounts);
        }

        public int GetDomainFrequency(string domain)
        {
            return TryGet(domain, _domainCounts);
        }

        public bool AdjustAddress(string address, int delta)
        {
            return Adjust(address, delta, _addressCounts);
        }

        public bool AdjustDomain(string domain, int delta)
        {
            return Adjust(domain, delta, _domainCounts);
        }

        /// <summary>
        /// ConcurrentDictionary's own ToArray takes a point-in-time copy, so later adjustments
        /// don't change the returned array.
        /// </summary>
        internal KeyValuePair<ulong, int>[] SnapshotAddressEntries()
        {
            return _addressCounts.ToArray();
        }

        internal KeyValuePair<ulong, int>[] SnapshotDomainEntries()
        {
            return _domainCounts.ToArray();
        }

        private static int TryGet(string input, ConcurrentDictionary<ulong, int> dictionary)
        {
            if (dictionary == null)
            {
                return 0;
            }

            ulong hash = SweepFrequencyHasher.Hash(input);
            // The hasher returns zero for null or blank text, so such input counts as never seen.
            if (hash == 0UL)
            {
                return 0;
            }

            int value;
            return dictionary.TryGetValue(hash, out value) ? value : 0;
        }

        /// <summary>
        /// Returns true when the stored count changed. With a count of 3 and a delta of -5, the sum
        /// is -2, so the entry is removed and true is returned. A missing key with a negative delta
        /// stores nothing and returns false.
        /// </summary>
        private static bool Adjust(string input, int delta, ConcurrentDictionary<ulong, int> dictionary)
        {
            if (dictionary == null || delta == 0)
            {
                return false;
            }

            ulong hash = SweepFrequencyHasher.Hash(input);
            if (hash == 0UL)
            {
                return false;
            }

            // Optimistic retry loop: each branch either commits with a single atomic TryAdd,
            // value-matched remove or TryUpdate, or goes round again after another thread changed the entry
            // since it was read.
            while (true)
            {
                int current;
                if (!dictionary.TryGetValue(hash, out current))
                {
                    if (delta <= 0)
                    {
                        return false;
                    }

                    if (dictionary.TryAdd(hash, delta))
                    {
                        return true;
                    }

                    continue;
                }

                int updated = current + delta;
                if (updated <= 0)
                {
                    // The ICollection Remove succeeds only while the value still equals current,
                    // so a concurrent increment is not lost.
                    if (((ICollection<KeyValuePair<ulong, int>>)dictionary).Remove(new KeyValuePair<ulong, int>(hash, current)))
                    {
                        // A zero count loaded through the constructor is removed but reported as
                        // unchanged.
                        return current != 0;
                    }

                    continue;
                }

                if (dictionary.TryUpdate(hash, updated, current))
                {
                    return updated != current;
                }
            }
        }
    }
}

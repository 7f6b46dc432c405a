/*
 * Maps an address or domain to the 64-bit tally key, ignoring case and outer whitespace, with 0
 * meaning blank input.
 */
using System;

namespace MyPA.MachineLearning
{
    internal static class SweepFrequencyHasher
    {
        public static ulong Hash(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return 0UL;
            }

            const ulong offset = 1469598103934665603UL;
            const ulong prime = 1099511628211UL;

            ulong hash = offset;
            string normalized = input.Trim().ToLowerInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                // Each whole UTF-16 character is XORed in, then the hash is multiplied by the
                // prime.
                hash ^= normalized[i];
                hash *= prime;
            }

            if (hash == 0UL)
            {
                // Keeps 0 reserved for blank input.
                hash = prime;
            }

            return hash;
        }
    }
}

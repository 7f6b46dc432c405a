/*
 * Splits text into maximal runs of letters and digits, hashing each run case-insensitively and
 * recording where it starts, counted in non-whitespace characters so that extra spaces or line
 * breaks do not shift positions.
 */
using System;
using System.Collections.Generic;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Shared tokenisation logic for sweep training and classification, so the training
    /// vocabulary and inference features are always formed identically.
    /// </summary>
    internal static class SweepTokenization
    {
        /// <summary>
        /// Tokenises input into (hash, startIndex) pairs.
        /// </summary>
        public static List<SweepTokenInfo> Tokenize(string input, out int nonWhitespaceLength)
        {
            var tokens = new List<SweepTokenInfo>();
            nonWhitespaceLength = 0;
            // Null or empty input yields an empty list and a length of zero.
            if (string.IsNullOrEmpty(input)) return tokens;

            bool inToken = false;
            int hash = 0;
            int tokenStart = 0;
            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c))
                {
                    if (!inToken)
                    {
                        inToken = true;
                        hash = 17;
                        // The start is a count of non-whitespace characters, not a string index:
                        // in "a, b" the comma counts but the space does not, so "b" starts at 2.
                        tokenStart = nonWhitespaceLength;
                    }
                    // Wraps on overflow; "A" hashes to 17*31+97 = 624, the same as "a".
                    hash = unchecked(hash * 31 + char.ToLowerInvariant(c));
                }
                else if (inToken)
                {
                    tokens.Add(new SweepTokenInfo(hash, tokenStart));
                    inToken = false;
                }
                if (!char.IsWhiteSpace(c))
                    nonWhitespaceLength++;
            }
            // A run that reaches the end of the input has no separator to close it, so it is added
            // here.
            if (inToken)
                tokens.Add(new SweepTokenInfo(hash, tokenStart));
            return tokens;
        }
    }

    internal readonly struct SweepTokenInfo
    {
        public SweepTokenInfo(int hash, int startIndex)
        {
            Hash = hash;
            StartIndex = startIndex;
        }
        public int Hash { get; }
        public int StartIndex { get; }
    }
}

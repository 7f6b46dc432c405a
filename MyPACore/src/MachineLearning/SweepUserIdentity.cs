using System;
using System.Collections.Generic;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// The user's own addresses and mail domains, read once per scan, so that recipients can be
    /// told apart as the user or others.
    /// </summary>
    public sealed class SweepUserIdentity
    {
        public SweepUserIdentity(HashSet<string> identifiers, HashSet<string> domains)
        {
            Identifiers = identifiers ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Domains = domains ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public HashSet<string> Identifiers { get; }
        public HashSet<string> Domains { get; }
    }
}

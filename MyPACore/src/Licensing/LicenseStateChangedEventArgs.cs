using System;

namespace MyPA.Licensing
{
    public sealed class LicenseStateChangedEventArgs : EventArgs
    {
        public LicenseStateChangedEventArgs(LicenseStateSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        /// <summary>The licence as it stands after the change.</summary>
        public LicenseStateSnapshot Snapshot { get; }
    }
}

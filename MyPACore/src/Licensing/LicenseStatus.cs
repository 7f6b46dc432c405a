namespace MyPA.Licensing
{
    /// <summary>
    /// Where the licence stands. The windows name the state with no trial and no key in three
    /// ways; all three are the one value.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>No trial has been started and no licence key is held.</summary>
        Unlicensed = 0,

        /// <summary>The same state as <see cref="Unlicensed"/>.</summary>
        NotActivated = Unlicensed,

        /// <summary>The same state as <see cref="Unlicensed"/>.</summary>
        Inactive = Unlicensed,

        /// <summary>A trial is running.</summary>
        Trial = 1,

        /// <summary>A valid licence key is held.</summary>
        Licensed = 2,

        /// <summary>The trial has ended, or the licence has lapsed.</summary>
        Expired = 3,
    }
}

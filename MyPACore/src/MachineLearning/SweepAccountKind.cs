namespace MyPA.MachineLearning
{
    /// <summary>
    /// The configured account a sweep example belongs to; each keeps its own category space
    /// (see <see cref="SweepAccountHelper"/>).
    /// </summary>
    public enum SweepAccountKind
    {
        Primary,
        Personal,
        Secondary
    }
}

namespace MyPA
{
    /// <summary>The group a triage card is placed in (see <see cref="TriageGrouping.BucketFor"/>).</summary>
    public enum TriageBucket
    {
        NeedsYou,
        Confident
    }
}

namespace MyPA
{
    /// <summary>How a segment with several categories books its minutes: split evenly, or all to the first.</summary>
    public enum TimesheetMultiCategoryPolicy
    {
        SplitEven,
        FirstCategory
    }
}

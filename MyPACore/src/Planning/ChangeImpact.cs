namespace MyPA.Planning
{
    /// <summary>
    /// What a change to the store means for the plan: Cosmetic changes only need a redraw,
    /// Invalidating ones change an input of the plan and call for a replan.
    /// </summary>
    public enum ChangeImpact
    {
        Cosmetic = 0,
        Invalidating = 1,
    }
}

namespace MyPA.Planning
{
    /// <summary>Which part of the planner is on screen, for the activity clock.</summary>
    public enum PlannerActivityArea
    {
        None = 0,
        Planning,
        Email,
    }
}

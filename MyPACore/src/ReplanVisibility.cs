namespace MyPA
{
    /// <summary>
    /// How a replan shows itself: Quiet runs in the background and is skipped while background
    /// replanning is off; Announced shows its progress and refreshes the views when done; Silent
    /// is asked for by the user but shows nothing of its own.
    /// </summary>
    public enum ReplanVisibility
    {
        Quiet = 0,
        Announced,
        Silent,
    }
}

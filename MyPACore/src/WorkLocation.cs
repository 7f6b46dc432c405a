namespace MyPA
{
    /// <summary>
    /// Where the user works on a day. The numeric values are stored in the body of the day's
    /// "Work Location" appointment and follow the order of the location pickers, so they must not
    /// be reordered.
    /// </summary>
    public enum WorkLocation
    {
        Home = 0,
        Office = 1,
        Travelling = 2,
        NotWorking = 3
    }
}

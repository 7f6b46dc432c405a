namespace MyPA
{
    /// <summary>
    /// How demanding a task is; the number is what the task's intensity field stores.
    /// </summary>
    public enum TaskIntensity
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}

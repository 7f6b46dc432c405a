/*
 * Read-only meeting details: subject, location, reminder lead time in minutes, and a privacy flag.
 */
namespace MyPA
{
    public interface ITentativeMeetingInfo
    {
        string Subject { get; }

        string Location { get; }

        int ReminderMinutesBeforeStart { get; }

        bool IsPrivate { get; }
    }
}

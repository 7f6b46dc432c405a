/*
 * Turns a numeric task status into words; any code other than 1 to 4, including 0, reads as "not
 * started".
 */
using System.Globalization;

namespace MyPA.Tasks
{
    public static class TaskStatusText
    {
        public static string Status(int status)
        {
            switch (status)
            {
                case 1: return "in progress";
                case 2: return "complete";
                case 3: return "waiting";
                case 4: return "deferred";
                default: return "not started";
            }
        }

        public static string Leading(int status)
        {
            var text = Status(status);
            // Every Status text is non-empty, so its first character always exists.
            return char.ToUpper(text[0], CultureInfo.CurrentCulture) + text.Substring(1);
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace MyPA
{
    /// <summary>How long the user has left the keyboard and mouse alone, anywhere in the session.</summary>
    internal static class UserActivity
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>Time since the last input; null when Windows cannot say.</summary>
        public static TimeSpan? IdleFor()
        {
            var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            if (!GetLastInputInfo(ref info)) return null;
            // Both counts are milliseconds since boot and wrap together, so the unsigned
            // difference stays right across the wrap.
            uint elapsed = unchecked((uint)Environment.TickCount - info.dwTime);
            return TimeSpan.FromMilliseconds(elapsed);
        }
    }
}

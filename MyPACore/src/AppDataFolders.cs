using System;
using System.IO;

namespace MyPA
{
    /// <summary>
    /// Central knowledge of where the app keeps files and folders under the user's LOCAL application
    /// data directory (%LOCALAPPDATA%).
    /// </summary>
    public static class AppDataFolders
    {
        /// <summary>The app's root folder under LOCAL application data: <c>Zennotor\MyPA</c>.</summary>
        public static string Root => Path.Combine(LocalAppData(), "Zennotor", "MyPA");

        public static string Log => Path.Combine(Root, "Log");

        public static string Licence => Path.Combine(Root, "Licence");

        public static string Updates => Path.Combine(Root, "Updates");

        public static string SweepModel => Path.Combine(Root, "SweepModel");

        private static string LocalAppData()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // An empty folder path falls back to the temp folder, so every path built from Root
            // stays rooted and logging still has somewhere to write.
            return string.IsNullOrEmpty(root) ? Path.GetTempPath() : root;
        }
    }
}

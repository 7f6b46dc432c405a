using System;
using System.IO;
using System.Threading;

namespace MyPA
{
    /// <summary>
    /// A diagnostic trace of what the popups were asked to do and where they came out, kept in a
    /// file of its own rather than the operating log. One file for the session, written as it
    /// goes so that a hang or a crash still leaves the lines that led to it.
    /// </summary>
    internal static class PopupTrace
    {
        private const int MostLinesPerSession = 2000;

        /// <summary>
        /// Bounded across sessions too: a file grown past this is started afresh.
        /// </summary>
        private const long MostBytes = 512 * 1024;
        private static readonly object Gate = new object();
        private static string _path;
        private static int _lines;

        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    // Once 2000 lines are written, the rest of the session writes nothing, not
                    // even the file check.
                    if (_lines >= MostLinesPerSession) return;
                    if (_path == null)
                    {
                        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zennotor", "MyPA", "Log");
                        Directory.CreateDirectory(folder);
                        // The test driver's process writes to a file of its own, so its runs do
                        // not mix with the app's trace.
                        var driver = string.Equals(System.Diagnostics.Process.GetCurrentProcess().ProcessName, "MyPADriver", StringComparison.OrdinalIgnoreCase);
                        _path = Path.Combine(folder, driver ? "popups-test.log" : "popups.log");
                        var info = new FileInfo(_path);
                        // Checked only once a session, at the first write; a file can grow past
                        // 512 KB by up to 2000 lines before it is next cleared.
                        if (info.Exists && info.Length > MostBytes)
                            File.Delete(_path);
                        File.AppendAllText(_path, Environment.NewLine + "---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " session, version " + typeof(PopupTrace).Assembly.GetName().Version + Environment.NewLine);
                    }
                    _lines++;
                    File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff") + " [T" + Thread.CurrentThread.ManagedThreadId + "] " + line + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>An element's type and, when it has one, its name, for the trace.</summary>
        public static string Describe(object element)
        {
            if (element == null) return "nothing";
            var name = (element as System.Windows.FrameworkElement)?.Name;
            return element.GetType().Name + (string.IsNullOrEmpty(name) ? string.Empty : " '" + name + "'");
        }
    }
}

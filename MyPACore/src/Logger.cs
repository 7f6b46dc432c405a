using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace MyPA
{
    /// <summary>Lightweight application logger writing to the user's log folder.</summary>
    public static class Logger
    {
        /// <summary>
        /// Guards the file path, the roll-over and the append, so lines written from different
        /// threads never interleave or race a rename.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// AsyncLocal keeps each async flow's scope separate; setting it in one flow does not
        /// change what another flow sees.
        /// </summary>
        private static readonly AsyncLocal<string> _scope = new AsyncLocal<string>();
        private static MyPACore.Properties.Settings _settings;
        private static string _logDirectory;
        private static string _logFilePath;
        private static bool _initialized;

        /// <summary>Maximum size of the log file before it is rolled over.</summary>
        public static long MaxFileBytes { get; set; } = 10 * 1024 * 1024;

        /// <summary>Called once at startup with the application settings.</summary>
        public static void Initialize(MyPACore.Properties.Settings settings)
        {
            // A null settings object is refused here, so the level checks never have to run
            // against missing settings.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _initialized = true;
        }

        /// <summary>
        /// Directs the logger at an explicit file - test-only, so a test does not write to the
        /// real log.
        /// </summary>
        internal static void UseFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            lock (_sync)
            {
                // Setting the directory as well stops EnsurePaths from later replacing this file
                // with the default log path.
                _logFilePath = path;
                _logDirectory = Path.GetDirectoryName(path);
            }
        }

        /// <summary>Full path of the current log file.</summary>
        public static string LogFilePath
        {
            get
            {
                EnsurePaths();
                return _logFilePath;
            }
        }

        /// <summary>Folder that holds the log files.</summary>
        public static string LogDirectory
        {
            get
            {
                EnsurePaths();
                return _logDirectory;
            }
        }

        /// <summary>
        /// Names the unit of work that might be logging: "SWEEP run 14" while a sweep runs,
        /// "REPLAN refresh" while the Planner refreshes. Every line written under the returned
        /// scope carries the name, and so does the thread id, so two passes that overlap on
        /// different threads do not read as one. Dispose it to put the previous scope back.
        /// The scope flows with the async context, so a pass on a background thread leaves a
        /// refresh on the UI thread alone.
        /// </summary>
        public static IDisposable BeginScope(string name)
        {
            // The previous value is captured so nested scopes unwind in order when each one is
            // disposed.
            var previous = _scope.Value;
            _scope.Value = name;
            return new ScopeRestorer(previous);
        }

        private sealed class ScopeRestorer : IDisposable
        {
            private readonly string _previous;
            private bool _disposed;
            public ScopeRestorer(string previous) { _previous = previous; }
            public void Dispose()
            {
                // Disposing twice must not restore the outer scope a second time, because a newer
                // scope may have been set in between.
                if (_disposed) return;
                _disposed = true;
                _scope.Value = _previous;
            }
        }

        /// <summary>
        /// Writes a session (start-up) line - recorded at any level but None, so it appears
        /// even at Errors, when nothing else is logged.
        /// </summary>
        public static void LogSession(string message)
        {
            // Errors is the lowest level that records anything, so a session line is written at
            // every level except None.
            if (!TryPrepare(LoggingLevel.Errors)) return;
            Write("SESSION", message);
        }

        /// <summary>Writes an informational message.</summary>
        public static void LogInfo(string message)
        {
            if (!TryPrepare(LoggingLevel.Basic)) { return; }
            Write("INFO", message);
        }

        /// <summary>
        /// Writes a verbose diagnostic message - only recorded at LoggingLevel.Verbose.
        /// </summary>
        public static void LogVerbose(string message)
        {
            if (!TryPrepare(LoggingLevel.Verbose)) { return; }
            Write("VERBOSE", message);
        }

        /// <summary>Writes a warning, optionally with exception detail.</summary>
        public static void LogWarning(string message, Exception exception = null)
        {
            if (!TryPrepare(LoggingLevel.Warnings)) { return; }
            Write("WARNING", Describe(message, exception));
        }

        /// <summary>
        /// Records a menu or ribbon action. Always held in memory - so the last few actions are
        /// available for any diagnostic, whatever the logging level - and written to the log only
        /// at Basic and above. <paramref name="commandName"/> is a stable identifier,
        /// e.g. "tabPlan_Click", "Agenda_Refresh".
        /// </summary>
        public static void LogCommand(string commandName, string details = null)
        {
            // The command is queued before the level check, so the recent list fills even when
            // logging is off.
            var entry = string.IsNullOrWhiteSpace(details) ? commandName : commandName + ": " + details;
            lock (_recentCommands)
            {
                // Kept at RecentCommandCapacity entries; the oldest entry is dropped first.
                _recentCommands.Enqueue(string.Format("{0:HH:mm:ss} {1}", DateTime.Now, entry));
                while (_recentCommands.Count > RecentCommandCapacity) _recentCommands.Dequeue();
            }
            if (!TryPrepare(LoggingLevel.Basic)) { return; }
            Write("COMMAND", entry);
        }

        private const int RecentCommandCapacity = 30;
        private static readonly Queue<string> _recentCommands = new Queue<string>();

        /// <summary>
        /// The most recent menu / ribbon commands, oldest first.
        /// </summary>
        public static IReadOnlyList<string> RecentCommands
        {
            // Returns a copy, so callers can enumerate it while other threads keep enqueuing.
            get { lock (_recentCommands) { return _recentCommands.ToArray(); } }
        }

        /// <summary>Writes an error, optionally with exception detail.</summary>
        public static void LogError(string message, Exception exception = null)
        {
            if (!TryPrepare(LoggingLevel.Errors)) { return; }
            Write("ERROR", Describe(message, exception));
        }

        private static string Describe(string message, Exception exception)
        {
            if (exception == null) { return message; }
            var builder = new StringBuilder();
            builder.Append(message);
            builder.AppendLine();
            builder.Append(exception);
            return builder.ToString();
        }

        /// <summary>Whether the given verbosity level is currently being recorded.</summary>
        public static bool IsEnabled(LoggingLevel level)
        {
            // Before Initialize, nothing counts as enabled.
            if (!_initialized || _settings == null) { return false; }
            try
            {
                // A settings read that throws, or an undefined value, counts as not enabled rather
                // than being raised to the caller.
                return Rank((LoggingLevel)_settings.LoggingLevel) >= Rank(level);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ordering of verbosity: each level records itself plus everything more
        /// significant.
        /// </summary>
        internal static int Rank(LoggingLevel level)
        {
            // Unknown values rank as None, so a corrupt setting silences logging instead of
            // recording everything.
            switch (level)
            {
                case LoggingLevel.None: return 0;
                case LoggingLevel.Errors: return 1;
                case LoggingLevel.Warnings: return 2;
                case LoggingLevel.Basic: return 3;
                case LoggingLevel.Verbose: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Returns false, without throwing, when logging is off, the level is too low or the folder
        /// cannot be created, so each log method just skips the line.
        /// </summary>
        private static bool TryPrepare(LoggingLevel requiredLevel)
        {
            if (!_initialized || _settings == null) { return false; }
            LoggingLevel current;
            try
            {
                current = (LoggingLevel)_settings.LoggingLevel;
            }
            catch
            {
                return false;
            }
            if (Rank(current) < Rank(requiredLevel)) { return false; }
            EnsurePaths();
            try
            {
                if (!Directory.Exists(_logDirectory)) { Directory.CreateDirectory(_logDirectory); }
            }
            catch
            {
                return false;
            }
            return true;
        }

        private static void EnsurePaths()
        {
            // Paths are resolved once; after UseFile or the first call they stay fixed for the
            // rest of the process.
            if (!string.IsNullOrEmpty(_logDirectory)) { return; }
            // Under LOCAL appdata, alongside the licence and update folders.
            _logDirectory = AppDataFolders.Log;
            // Real runs and the automated test host log to separate files.
            _logFilePath = Path.Combine(_logDirectory, IsTestHost() ? "tests.log" : "planner.log");
        }

        private static bool IsTestHost()
        {
            try
            {
                // GetEntryAssembly can be null under some hosts, hence the null-conditional call.
                var entryName = Assembly.GetEntryAssembly()?.GetName().Name;
                if (entryName != null && entryName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // The test runners load xunit or the VSTest platform; the application never does.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = assembly.GetName().Name;
                    if (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Microsoft.VisualStudio.TestPlatform", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static void Write(string severity, string message)
        {
            try
            {
                var scope = _scope.Value;
                // The thread id is always included, so overlapping passes on different threads can
                // be told apart even when they share a scope name.
                var context = scope == null
                    ? "T" + Thread.CurrentThread.ManagedThreadId
                    : "T" + Thread.CurrentThread.ManagedThreadId + " " + scope;
                lock (_sync)
                {
                    // Runs under the lock, so no other write can append while the file is being
                    // renamed.
                    RollOverIfLarge();
                    var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}",
                        DateTime.Now, severity, context, message, Environment.NewLine);
                    File.AppendAllText(_logFilePath, line);
                }
            }
            catch
            {
                // Logging must never break the application.
            }
        }

        private static int _writesSinceSizeCheck;

        private static void RollOverIfLarge()
        {
            // The size check stats the file, so it runs only on every fiftieth write.
            if (++_writesSinceSizeCheck % 50 != 1) return;
            try
            {
                var info = new FileInfo(_logFilePath);
                // A missing file or one under the limit is left alone. With the 10 MiB default, a
                // file of 10,485,760 bytes or more rolls over.
                if (!info.Exists || info.Length < MaxFileBytes) return;
                var backup = Path.Combine(Path.GetDirectoryName(_logFilePath) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(_logFilePath) + ".1" + Path.GetExtension(_logFilePath));
                // Only one backup is kept: planner.log becomes planner.1.log, and any older backup
                // is deleted first.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(_logFilePath, backup);
            }
            catch { }
        }
    }
}

/*
 * Checks a plain-text manifest for a version newer than the running assembly, downloads the MSI it
 * names over https, and records it in user settings so that it survives restarts. It can then run
 * that MSI silently through msiexec when asked. Initialize captures the caller's
 * SynchronizationContext and callback, restores any persisted pending update, runs one background
 * check and starts a timer that repeats it. CheckForUpdatesNowAsync forces a check past the
 * seven-day throttle, and the _isChecking flag lets only one check run at a time. _current,
 * _installationState and _installationTask are read and replaced under SyncRoot. Change events are
 * posted to the captured context when there is one and otherwise run on the thread pool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using MyPACore.Properties;

namespace MyPA.Updates
{
    /// <summary>
    /// Immutable description of an update whose installer has been saved to disk. The version is
    /// required, and null notes or download URL become empty strings. The installer path is stored
    /// as given, even null, and InstallUpdateAsync checks it before running anything.
    /// </summary>
    public sealed class UpdateAvailability
    {
        public UpdateAvailability(Version version, string installerPath, string releaseNotes, string downloadUrl)
        {
            Version = version ?? throw new ArgumentNullException(nameof(version));
            InstallerPath = installerPath;
            ReleaseNotes = releaseNotes ?? string.Empty;
            DownloadUrl = downloadUrl ?? string.Empty;
        }

        public Version Version { get; }

        public string InstallerPath { get; }

        public string ReleaseNotes { get; }

        public string DownloadUrl { get; }
    }

    /// <summary>
    /// Immutable snapshot of one install attempt. Each change builds a new instance and swaps it
    /// in, so a reader holding a reference never sees a mix of old and new values. ExitCode stays
    /// null when the installer never ran or its exit code could not be read.
    /// </summary>
    public sealed class UpdateInstallationState
    {
        public UpdateInstallationState(UpdateInstallationStatus status, Version version, string installerPath, int? exitCode, string message)
        {
            Status = status;
            Version = version;
            InstallerPath = installerPath;
            ExitCode = exitCode;
            Message = message ?? string.Empty;
        }

        public UpdateInstallationStatus Status { get; }

        public Version Version { get; }

        public string InstallerPath { get; }

        public int? ExitCode { get; }

        public string Message { get; }

        /// <summary>
        /// Used both for the idle state, with null version and path, and for a freshly found update
        /// that has not been installed yet.
        /// </summary>
        public static UpdateInstallationState NotStarted(Version version, string installerPath)
        {
            return new UpdateInstallationState(UpdateInstallationStatus.NotStarted, version, installerPath, null, string.Empty);
        }
    }

    /// <summary>
    /// Carries the new state to UpdateInstallationStateChanged subscribers; the sender passed with
    /// it is always null, since the raising class is static.
    /// </summary>
    public sealed class UpdateInstallationStateChangedEventArgs : EventArgs
    {
        public UpdateInstallationStateChangedEventArgs(UpdateInstallationState state)
        {
            State = state;
        }

        public UpdateInstallationState State { get; }
    }

    public static class UpdateManager
    {
        private const string DefaultManifestUrl = "https://downloads.example/installer/latest.txt";
        /// <summary>
        /// Parsed manifest contents. ParseManifest builds one only with a parsed version and a
        /// non-blank installer URL; ReleaseNotes may be null.
        /// </summary>
        private sealed class UpdateManifest
        {
            public UpdateManifest(Version version, string installerUrl, string releaseNotes)
            {
                Version = version;
                InstallerUrl = installerUrl;
                ReleaseNotes = releaseNotes;
            }

            public Version Version { get; }

            public string InstallerUrl { get; }

            public string ReleaseNotes { get; }
        }

        /// <summary>
        /// Timer checks fire one minute after start and then every six hours, but a non-forced
        /// check only goes past the throttle once seven days have passed since LastUpdateCheckUtc.
        /// A check stamped three days ago returns Skipped; one stamped eight days ago proceeds to
        /// the manifest download.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(7);
        private static readonly TimeSpan TimerInterval = TimeSpan.FromHours(6);
        private static readonly TimeSpan TimerInitialDelay = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Guards _initialized, _updateTimer, _current, _installationState and _installationTask;
        /// _isChecking is handled with Interlocked instead.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Set on the first Initialize call. When that thread has no context, this stays null and
        /// notifications fall back to the thread pool or a WinForms timer.
        /// </summary>
        private static SynchronizationContext _synchronizationContext;
        private static Action _updateAvailableCallback;
        private static UpdateAvailability _current;
        /// <summary>
        /// Starts as a not-started state with null version and path, so CurrentInstallationState
        /// does not return null before the first check.
        /// </summary>
        private static UpdateInstallationState _installationState = UpdateInstallationState.NotStarted(null, null);
        private static Task<UpdateInstallationState> _installationTask;
        private static System.Threading.Timer _updateTimer;
        /// <summary>
        /// 0 when idle and 1 while a manual or timer check runs; it is written only through
        /// Interlocked and read with Volatile.
        /// </summary>
        private static int _isChecking;
        private static bool _initialized;

        public static event EventHandler UpdateAvailabilityChanged;

        public static event EventHandler<UpdateInstallationStateChangedEventArgs> UpdateInstallationStateChanged;

        public static bool HasPendingUpdate
        {
            get
            {
                lock (SyncRoot)
                {
                    return _current != null;
                }
            }
        }

        public static UpdateAvailability Current
        {
            get
            {
                lock (SyncRoot)
                {
                    return _current;
                }
            }
        }

        public static UpdateInstallationState CurrentInstallationState
        {
            get
            {
                lock (SyncRoot)
                {
                    return _installationState;
                }
            }
        }

        /// <summary>
        /// Covers both manual checks and timer checks, since both take the same flag.
        /// </summary>
        public static bool IsCheckInProgress => Volatile.Read(ref _isChecking) != 0;

        /// <summary>
        /// The first call does the full setup. Later calls only swap the callback, and fire it at
        /// once if an update is already known, so a newly shown window can still learn of it.
        /// </summary>
        public static void Initialize(Action onUpdateAvailable)
        {
            if (onUpdateAvailable == null)
                throw new ArgumentNullException(nameof(onUpdateAvailable));

            bool shouldStart;
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    _updateAvailableCallback = onUpdateAvailable;
                    if (_current != null)
                    {
                        NotifyUpdateAvailable();
                    }
                    return;
                }

                _initialized = true;
                shouldStart = true;
            }

            // The context comes from whichever thread makes the first call. Calling from the UI
            // thread therefore makes the callback and events run on that thread.
            _synchronizationContext = SynchronizationContext.Current;
            _updateAvailableCallback = onUpdateAvailable;

            // A persisted update is announced before any network check, so the install can be
            // offered right after a restart without waiting for the manifest.
            if (TryLoadPersistedUpdate())
            {
                RaiseUpdateAvailabilityChanged();
                NotifyUpdateAvailable();
            }

            if (shouldStart)
            {
                // The immediate check still obeys the seven-day throttle. If it is still running
                // when the timer's first tick arrives, that tick returns at the _isChecking gate.
                TriggerUpdateCheck();
                StartTimer();
            }
        }

        /// <summary>
        /// Passing true bypasses the throttle. If another check holds the flag, this returns
        /// InProgress at once instead of waiting, and the flag is released in the finally block
        /// whatever the outcome.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdatesNowAsync()
        {
            if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
                return UpdateCheckResult.InProgress();

            try
            {
                return await CheckForUpdatesInternalAsync(true).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref _isChecking, 0);
            }
        }

        /// <summary>
        /// Repeat calls return early under the lock, so one timer is created at most. Holding it in
        /// a static field keeps it alive for the life of the process.
        /// </summary>
        private static void StartTimer()
        {
            lock (SyncRoot)
            {
                if (_updateTimer != null)
                    return;

                _updateTimer = new System.Threading.Timer(_ =>
                {
                    TriggerUpdateCheck();

                }, null, TimerInitialDelay, TimerInterval);
            }
        }

        /// <summary>
        /// Fire-and-forget: the result is discarded, and errors are logged inside
        /// CheckForUpdatesInternalAsync, so nothing surfaces from the Task.Run task.
        /// </summary>
        private static void TriggerUpdateCheck()
        {
            if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
                return;

            Task.Run(async () =>
            {
                try
                {
                    await CheckForUpdatesInternalAsync(false).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Exchange(ref _isChecking, 0);
                }
            });
        }

        private static bool TryLoadPersistedUpdate()
        {
            try
            {
                string version = Settings.Default.PendingUpdateVersion;
                string path = Settings.Default.PendingUpdateInstallerPath;

                if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(path))
                    return false;

                if (!Version.TryParse(version, out var parsedVersion))
                {
                    ClearPendingUpdate();
                    return false;
                }

                // When the assembly has no version, the comparison is skipped and the stored
                // update is kept.
                var current = Assembly.GetExecutingAssembly().GetName().Version;
                if (current != null && current >= parsedVersion)
                {
                    // MyPA already runs this version or a later one, so the recorded update is no longer pending.

                    ClearPendingUpdate();

                    return false;

                }

                // The saved installer may have been deleted from the update folder since it was
                // recorded.
                if (!File.Exists(path))
                {
                    ClearPendingUpdate();
                    return false;
                }

                lock (SyncRoot)
                {
                    // Notes and URL come straight from settings; UpdateAvailability turns null
                    // values into empty strings.
                    _current = new UpdateAvailability(
                        parsedVersion,
                        path,
                        Settings.Default.PendingUpdateReleaseNotes,
                        Settings.Default.PendingUpdateDownloadUrl);
                    _installationState = UpdateInstallationState.NotStarted(parsedVersion, path);
                    _installationTask = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception while reading or restoring is logged and the record erased, so the
                // same bad data is not reloaded on every start.
                Logger.LogError("Failed to restore persisted update information.", ex);
                ClearPendingUpdate();
                return false;
            }
        }

        /// <summary>
        /// Runs one check in order: throttle, manifest, version comparison, installer download,
        /// then in-memory state, persisted record and notifications. Every expected failure returns
        /// a Failed result with a user-facing message instead of throwing.
        /// </summary>
        private static async Task<UpdateCheckResult> CheckForUpdatesInternalAsync(bool force)
        {
            try
            {
                if (!force)
                {
                    // DateTime.MinValue means no check was ever recorded, so the first automatic
                    // check is never skipped.
                    var lastCheckUtc = Settings.Default.LastUpdateCheckUtc;
                    if (lastCheckUtc != DateTime.MinValue && DateTime.UtcNow - lastCheckUtc < CheckInterval)
                    {
                        return UpdateCheckResult.Skipped();
                    }
                }

                // A URL stored in settings takes precedence over the built-in default.
                string manifestUrl = Settings.Default.UpdateManifestUrl;

                if (string.IsNullOrWhiteSpace(manifestUrl))
                {
                    manifestUrl = DefaultManifestUrl;
                }

                if (string.IsNullOrWhiteSpace(manifestUrl))
                {
                    UpdateLastCheck();
                    return UpdateCheckResult.Failed("MyPA couldn't find the update manifest location.");
                }

                // The OR adds these protocols, process-wide, to whatever is already enabled
                // without removing any.
                ServicePointManager.SecurityProtocol |=
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;

                var manifest = await DownloadManifestAsync(manifestUrl).ConfigureAwait(false);
                // A null manifest covers network errors, empty content and a missing version or
                // installer URL. The check is still stamped, so the timer waits a full interval
                // before trying again; manual checks are not affected.
                if (manifest == null)
                {
                    UpdateLastCheck();
                    return UpdateCheckResult.Failed("MyPA couldn't retrieve update information. Please try again later.");
                }

                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (manifest.Version <= currentVersion)
                {
                    // This also drops a previously recorded pending update, because the running
                    // version has reached or passed the manifest. It raises
                    // UpdateAvailabilityChanged.
                    ClearPendingUpdate();
                    UpdateLastCheck();
                    return UpdateCheckResult.UpToDate();
                }

                string installerPath = await DownloadInstallerAsync(manifest).ConfigureAwait(false);
                // A failed download leaves any earlier pending update untouched, both in memory
                // and in settings.
                if (string.IsNullOrEmpty(installerPath))
                {
                    UpdateLastCheck();
                    return UpdateCheckResult.Failed("MyPA couldn't download the latest installer. Please try again later.");
                }

                // The in-memory state is replaced before the settings are saved, so Current
                // already shows the new update even if saving fails.
                lock (SyncRoot)
                {
                    _current = new UpdateAvailability(
                        manifest.Version,
                        installerPath,
                        manifest.ReleaseNotes,
                        manifest.InstallerUrl);
                    _installationState = UpdateInstallationState.NotStarted(manifest.Version, installerPath);
                    _installationTask = null;
                }

                // Persisted so that TryLoadPersistedUpdate can restore it after a restart. The
                // check time is set here directly, so a single save writes all five values.
                Settings.Default.PendingUpdateVersion = manifest.Version.ToString();
                Settings.Default.PendingUpdateInstallerPath = installerPath;
                Settings.Default.PendingUpdateDownloadUrl = manifest.InstallerUrl ?? string.Empty;
                Settings.Default.PendingUpdateReleaseNotes = manifest.ReleaseNotes ?? string.Empty;
                Settings.Default.LastUpdateCheckUtc = DateTime.UtcNow;
                TrySaveSettings();

                // The event is raised before the callback. Both are dispatched asynchronously, so
                // neither runs inside this method.
                RaiseUpdateAvailabilityChanged();
                NotifyUpdateAvailable();

                return UpdateCheckResult.UpdateAvailable(Current);
            }
            catch (Exception ex)
            {
                Logger.LogError("Automatic update check failed.", ex);
                return UpdateCheckResult.Failed("MyPA couldn't check for updates due to an unexpected error.");
            }
        }

        /// <summary>
        /// Also called on failure paths, so failed checks count toward the seven-day throttle just
        /// like successful ones.
        /// </summary>
        private static void UpdateLastCheck()
        {
            Settings.Default.LastUpdateCheckUtc = DateTime.UtcNow;
            TrySaveSettings();
        }

        /// <summary>
        /// A save failure is logged and swallowed; the values stay changed in memory for the rest
        /// of the session.
        /// </summary>
        private static void TrySaveSettings()
        {
            try
            {
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to persist update settings.", ex);
            }
        }

        /// <summary>
        /// With settingsOnly set, after a completed install, _current and the Completed state stay
        /// in memory, but the persisted record is erased so the next start does not offer the
        /// update again. Both paths save the settings, but only the full clear raises
        /// UpdateAvailabilityChanged.
        /// </summary>
        private static void ClearPendingUpdate(bool settingsOnly = false)
        {
            if (!settingsOnly)
            {
                lock (SyncRoot)
                {
                    _current = null;
                    _installationState = UpdateInstallationState.NotStarted(null, null);
                    _installationTask = null;
                }
            }

            Settings.Default.PendingUpdateVersion = string.Empty;
            Settings.Default.PendingUpdateInstallerPath = string.Empty;
            Settings.Default.PendingUpdateDownloadUrl = string.Empty;
            Settings.Default.PendingUpdateReleaseNotes = string.Empty;
            TrySaveSettings();

            if (!settingsOnly)
            {
                RaiseUpdateAvailabilityChanged();
            }
        }

        /// <summary>
        /// Deduplicates installs. While the stored state is Running for the same version and a task
        /// exists, callers get that same task instead of starting a second msiexec. Equals handles
        /// null versions.
        /// </summary>
        public static Task<UpdateInstallationState> InstallUpdateAsync(UpdateAvailability availability)
        {
            if (availability == null)
                throw new ArgumentNullException(nameof(availability));

            lock (SyncRoot)
            {
                if (_installationState != null &&
                    _installationState.Status == UpdateInstallationStatus.Running &&
                    _installationTask != null &&
                    Equals(_installationState.Version, availability.Version))
                {
                    return _installationTask;
                }
            }

            // A missing installer yields a Failed state and an already-completed task without
            // launching anything.
            if (string.IsNullOrWhiteSpace(availability.InstallerPath) || !File.Exists(availability.InstallerPath))
            {
                var failureState = new UpdateInstallationState(
                    UpdateInstallationStatus.Failed,
                    availability.Version,
                    availability.InstallerPath,
                    null,
                    "MyPA couldn't find the downloaded installer. Please check for updates again.");
                SetInstallationState(failureState);
                return Task.FromResult(failureState);
            }

            // The task is stored so that calls made while the install is Running receive it
            // through the check above.
            var installationTask = RunInstallerAsync(availability);
            lock (SyncRoot)
            {
                _installationTask = installationTask;
            }

            return installationTask;
        }

        /// <summary>
        /// Runs on the thread pool and always returns a state instead of faulting: Completed,
        /// Failed with an exit code, or Failed after an exception.
        /// </summary>
        private static Task<UpdateInstallationState> RunInstallerAsync(UpdateAvailability availability)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // msiexec comes from the system directory. /i installs the package, /qn shows
                    // no UI and /norestart suppresses any restart; with no shell and no window,
                    // nothing is shown.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                        Arguments = $"/i \"{availability.InstallerPath}\" /qn /norestart",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = Process.Start(startInfo))
                    {
                        if (process == null)
                            throw new InvalidOperationException("Failed to start installer process.");

                        // Running is published only after the process has started, so a launch
                        // failure goes straight from NotStarted to Failed.
                        SetInstallationState(new UpdateInstallationState(
                            UpdateInstallationStatus.Running,
                            availability.Version,
                            availability.InstallerPath,
                            null,
                            string.Empty));

                        var exitCode = await WaitForInstallerAsync(process).ConfigureAwait(false);

                        // Exit codes 0 and 3010 both count as completed. Any other code, or a null
                        // code, becomes Failed with the exit code attached.
                        if (exitCode == 0 || exitCode == 3010)
                        {
                            var completedState = new UpdateInstallationState(
                                UpdateInstallationStatus.Completed,
                                availability.Version,
                                availability.InstallerPath,
                                exitCode,
                                string.Empty);
                            SetInstallationState(completedState);
                            ClearPendingUpdate(settingsOnly: true);
                            return completedState;
                        }

                        var failedState = new UpdateInstallationState(
                            UpdateInstallationStatus.Failed,
                            availability.Version,
                            availability.InstallerPath,
                            exitCode,
                            "The MyPA installer closed before finishing. Please try installing the update again.");
                        SetInstallationState(failedState);
                        return failedState;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to launch the MyPA installer.", ex);

                    var erroredState = new UpdateInstallationState(
                        UpdateInstallationStatus.Failed,
                        availability.Version,
                        availability.InstallerPath,
                        null,
                        "MyPA couldn't open the installer automatically. Please try again later.");
                    SetInstallationState(erroredState);
                    return erroredState;
                }
            });
        }

        /// <summary>
        /// Moves the blocking WaitForExit onto a pool thread. It returns null when the process
        /// reports it has not exited or the Process object throws InvalidOperationException.
        /// </summary>
        private static async Task<int?> WaitForInstallerAsync(Process process)
        {
            try
            {
                await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                return process.HasExited ? (int?)process.ExitCode : null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Null states are ignored. Leaving Running drops the stored task, so a later
        /// InstallUpdateAsync starts a fresh attempt. The event args are built inside the lock, but
        /// the event is raised after the lock is released.
        /// </summary>
        private static void SetInstallationState(UpdateInstallationState state)
        {
            if (state == null)
                return;

            UpdateInstallationStateChangedEventArgs eventArgs;
            lock (SyncRoot)
            {
                _installationState = state;
                if (state.Status != UpdateInstallationStatus.Running)
                {
                    _installationTask = null;
                }
                eventArgs = new UpdateInstallationStateChangedEventArgs(state);
            }

            RaiseUpdateInstallationStateChanged(eventArgs);
        }

        /// <summary>
        /// Any exception, including a non-success HTTP status from GetStringAsync, is logged and
        /// returned as null, which the caller reports as a failed check.
        /// </summary>
        private static async Task<UpdateManifest> DownloadManifestAsync(string manifestUrl)
        {
            try
            {
                using (var client = new HttpClient())

                {
                    var content = await client.GetStringAsync(manifestUrl).ConfigureAwait(false);

                    return ParseManifest(content, manifestUrl);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to download update manifest from {manifestUrl}.", ex);
                return null;
            }
        }
        /// <summary>
        /// Expects key=value lines; blank lines and lines starting with # are skipped. Keys are
        /// case-insensitive and a later duplicate overwrites an earlier one. For example, "Version
        /// = 2.3.1" yields key "Version" and value "2.3.1", which the lookup for "version" finds. A
        /// line "=x" is skipped because the separator sits at index 0, and a value may contain
        /// further '=' characters.
        /// </summary>
        private static UpdateManifest ParseManifest(string content, string manifestUrl)
        {
            if (string.IsNullOrWhiteSpace(content))

                return null;

            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = new StringReader(content))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {

                    line = line.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    var separatorIndex = line.IndexOf('=');
                    if (separatorIndex <= 0)
                        continue;

                    var key = line.Substring(0, separatorIndex).Trim();
                    var value = line.Substring(separatorIndex + 1).Trim();
                    if (!string.IsNullOrEmpty(key))
                    {
                        values[key] = value;
                    }
                }
            }

            // Version.TryParse needs two to four numeric parts, so "2" alone is rejected and the
            // whole manifest returns null.
            if (!values.TryGetValue("version", out var versionText) || !Version.TryParse(versionText, out var parsedVersion))
            {
                Logger.LogError($"Update manifest at {manifestUrl} did not contain a valid version.", null);
                return null;
            }

            var installerUrl = TryGetInstallerUrl(values);
            if (string.IsNullOrWhiteSpace(installerUrl))
            {
                Logger.LogError($"Update manifest at {manifestUrl} did not specify an installer URL.", null);
                return null;
            }

            // Notes are optional and null when absent. Because each line is parsed on its own,
            // they can only be a single line.
            values.TryGetValue("notes", out var notes);

            return new UpdateManifest(parsedVersion, installerUrl, notes);
        }

        /// <summary>
        /// Returns the first non-blank value in the listed order, trimmed. If both "msi" and "url"
        /// are present, the "msi" value wins; with none present, the result is null.
        /// </summary>
        private static string TryGetInstallerUrl(System.Collections.Generic.IDictionary<string, string> values)
        {
            string[] keys =
            {
                "msi",
                "msi_url",
                "download",
                "url"
            };

            foreach (var key in keys)
            {
                if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }
        private static async Task<string> DownloadInstallerAsync(UpdateManifest manifest)
        {
            // The installer is run silently once saved, so it is only fetched over https.
            if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installerUri) || installerUri.Scheme != Uri.UriSchemeHttps)
            {
                Logger.LogError($"Update installer URL {manifest.InstallerUrl} does not use https, so it was not downloaded.", null);
                return null;
            }

            try
            {
                using (var client = new HttpClient())
                {
                    using (var response = await client.GetAsync(manifest.InstallerUrl).ConfigureAwait(false))
                    {
                        // A non-success status throws here and lands in the catch, which returns
                        // null so no path is recorded.
                        response.EnsureSuccessStatusCode();

                        string updateDirectory = GetUpdateDirectory();
                        // CreateDirectory does nothing when the folder already exists.
                        Directory.CreateDirectory(updateDirectory);

                        string fileName = GetInstallerFileName(manifest);
                        string targetPath = Path.Combine(updateDirectory, fileName);

                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var file = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await stream.CopyToAsync(file).ConfigureAwait(false);
                        }

                        return targetPath;

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to download update installer from {manifest.InstallerUrl}.", ex);

                return null;
            }
        }



        private static string GetInstallerFileName(UpdateManifest manifest)
        {
            try
            {
                var uri = new Uri(manifest.InstallerUrl);
                var fileName = Path.GetFileName(uri.LocalPath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return fileName;
                }
            }
            catch
            {
                // ignore invalid URI parsing and fall back to the default name
            }

            return $"MyPA_{manifest.Version.ToString(3)}.msi";

        }

        private static string GetUpdateDirectory()
        {
            return AppDataFolders.Updates;
        }
        /// <summary>
        /// Reads the callback without the lock and picks one of three routes. With a captured
        /// context it posts to that context. With no message loop on the calling thread it runs on
        /// the thread pool. Otherwise a one-shot WinForms timer runs it on this thread's message
        /// loop at the next tick.
        /// </summary>
        private static void NotifyUpdateAvailable()

        {
            var callback = _updateAvailableCallback;
            if (callback == null)
            {

                return;
            }

            var context = _synchronizationContext;
            if (context != null)
            {
                context.Post(_ => callback(), null);
                return;
            }

            if (!Application.MessageLoop)
            {
                Task.Run(callback);
                return;
            }

            var timer = new System.Windows.Forms.Timer
            {
                Interval = 1

            };
            EventHandler handler = null;
            // The handler unhooks, stops and disposes the timer before invoking the callback, so
            // it fires once even if the callback throws or pumps messages.
            handler = (s, e) =>

            {
                timer.Tick -= handler;
                timer.Stop();
                timer.Dispose();
                callback();
            };
            timer.Tick += handler;
            timer.Start();
        }

        /// <summary>
        /// Copies the delegate before invoking, so a subscriber leaving during dispatch cannot
        /// cause a null call. Unlike NotifyUpdateAvailable there is no message-loop route, so
        /// without a context the handlers run on a pool thread; the sender is null.
        /// </summary>
        private static void RaiseUpdateAvailabilityChanged()
        {
            var handler = UpdateAvailabilityChanged;
            if (handler == null)
            {
                return;
            }

            var context = _synchronizationContext;
            if (context != null)
            {
                context.Post(_ => handler(null, EventArgs.Empty), null);
                return;
            }

            Task.Run(() => handler(null, EventArgs.Empty));
        }
        /// <summary>
        /// Dispatched the same way as UpdateAvailabilityChanged; null args are dropped without
        /// raising.
        /// </summary>
        private static void RaiseUpdateInstallationStateChanged(UpdateInstallationStateChangedEventArgs args)
        {
            var handler = UpdateInstallationStateChanged;
            if (handler == null || args == null)
            {
                return;
            }

            var context = _synchronizationContext;
            if (context != null)
            {
                context.Post(_ => handler(null, args), null);
                return;
            }

            Task.Run(() => handler(null, args));
        }
    }

    /// <summary>
    /// Can only be built through the factory methods. Availability is set only for UpdateAvailable
    /// and ErrorMessage only for Failed; both are null for every other status.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        private UpdateCheckResult(UpdateCheckStatus status, UpdateAvailability availability, string errorMessage)
        {
            Status = status;
            Availability = availability;
            ErrorMessage = errorMessage;
        }

        public UpdateCheckStatus Status { get; }

        public UpdateAvailability Availability { get; }

        public string ErrorMessage { get; }

        public static UpdateCheckResult UpdateAvailable(UpdateAvailability availability)
        {
            return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, availability, null);
        }

        public static UpdateCheckResult UpToDate()
        {
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, null, null);
        }

        public static UpdateCheckResult Skipped()
        {
            return new UpdateCheckResult(UpdateCheckStatus.Skipped, null, null);
        }

        public static UpdateCheckResult Failed(string message)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, message);
        }

        public static UpdateCheckResult InProgress()
        {
            return new UpdateCheckResult(UpdateCheckStatus.InProgress, null, null);
        }
    }
}

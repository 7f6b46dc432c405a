using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace MyPA.Planning
{
    /// <summary>
    /// The known online meeting providers (Teams, Zoom and the rest), how a location is
    /// recognised as belonging to one of them, and which of them are installed.
    /// </summary>
    public static class OnlineMeetingProviders
    {
        /// <summary>The providers, in the order the options offer them.</summary>
        public static readonly IReadOnlyList<OnlineMeetingProvider> All =
            new[]
            {
                new OnlineMeetingProvider(
                    key: "teams",
                    name: "Microsoft Teams",
                    placeholder: "Microsoft Teams Meeting",
                    words: new[] { "microsoft teams", "ms teams", "teams" },
                    addinMarks: new[] { "teams" },
                    clientPaths: new[]
                    {
                        @"%LOCALAPPDATA%\Microsoft\Teams\current\Teams.exe",
                        @"%LOCALAPPDATA%\Microsoft\WindowsApps\ms-teams.exe",
                        @"%LOCALAPPDATA%\Microsoft\Teams\Update.exe"
                    }),
                new OnlineMeetingProvider(
                    key: "zoom",
                    name: "Zoom",
                    placeholder: "Zoom Meeting",
                    words: new[] { "zoom" },
                    addinMarks: new[] { "zoom" },
                    clientPaths: new[]
                    {
                        @"%APPDATA%\Zoom\bin\Zoom.exe",
                        @"%ProgramFiles%\Zoom\bin\Zoom.exe",
                        @"%ProgramFiles(x86)%\Zoom\bin\Zoom.exe"
                    }),
                new OnlineMeetingProvider(
                    key: "webex",
                    name: "Webex",
                    placeholder: "Webex Meeting",
                    words: new[] { "cisco webex", "webex" },
                    addinMarks: new[] { "webex", "cisco" },
                    clientPaths: new[]
                    {
                        @"%LOCALAPPDATA%\WebEx\CiscoCollabHost.exe",
                        @"%ProgramFiles%\Webex\Webex.exe",
                        @"%LOCALAPPDATA%\Programs\Cisco Spark\CiscoCollabHost.exe",
                        @"%LOCALAPPDATA%\CiscoSparkLauncher\CiscoCollabHost.exe"
                    }),
                new OnlineMeetingProvider(
                    key: "googlemeet",
                    name: "Google Meet",
                    placeholder: "Google Meet",
                    words: new[] { "google meet", "gmeet" },
                    addinMarks: new[] { "google" },
                    clientPaths: new string[0]),
                new OnlineMeetingProvider(
                    key: "skype",
                    name: "Skype",
                    placeholder: "Skype Meeting",
                    words: new[] { "skype for business", "skype" },
                    addinMarks: new[] { "skype", "lync", "ucaddin" },
                    clientPaths: new[]
                    {
                        @"%LOCALAPPDATA%\Microsoft\WindowsApps\Skype.exe",
                        @"%ProgramFiles(x86)%\Microsoft\Skype for Desktop\Skype.exe"
                    }),
                new OnlineMeetingProvider(
                    key: "goto",
                    name: "GoTo Meeting",
                    placeholder: "GoTo Meeting",
                    words: new[] { "gotomeeting", "goto meeting", "goto" },
                    addinMarks: new[] { "goto", "g2m", "logmein" },
                    clientPaths: new[]
                    {
                        @"%LOCALAPPDATA%\GoTo\GoTo.exe",
                        @"%LOCALAPPDATA%\GoToMeeting",
                        @"%ProgramFiles%\GoTo\GoTo.exe"
                    })
            };

        /// <summary>A provider by its key, or null; used to read back which one was chosen.</summary>
        public static OnlineMeetingProvider Find(string key)
        {
            // A null or empty key finds nothing rather than matching a provider with an empty key.
            if (string.IsNullOrEmpty(key)) return null;
            return All.FirstOrDefault(p =>
                string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A provider by one of its words, matched exactly after trimming and lower-casing, or null.
        /// </summary>
        public static OnlineMeetingProvider FindByWord(string text)
        {
            // Only whole words match here, so "Teams meeting" finds nothing; use IsOnlineLocation
            // for text that merely contains a word.
            string key = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (key.Length == 0) return null;
            // Words are stored lower-case, so an ordinal compare against the lower-cased text is
            // enough; the first provider in All wins if two share a word.
            return All.FirstOrDefault(p => p.Words.Any(w => string.Equals(w, key, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Does this location look like an online meeting rather than a room.
        ///
        /// <para>An empty location is not online. A location holding a web link, a
        /// provider's location text, one of its words as a whole word, or one of the
        /// extra keywords is.</para>
        /// </summary>
        public static bool IsOnlineLocation(string location, IEnumerable<string> extraKeywords = null)
        {
            string text = (location ?? string.Empty).Trim();
            if (text.Length == 0) return false;

            // Lower-cased once so every later check can compare ordinally; the provider words are
            // all written in lower case for this reason.
            string lower = text.ToLowerInvariant();
            // Any web link counts as online, whichever provider it belongs to.
            if (lower.Contains("http://") || lower.Contains("https://")) return true;

            // Location text is matched anywhere in the text, but words only as whole words, so
            // "teams" does not match inside "steamship" while "Microsoft Teams Meeting" still
            // matches as a phrase.
            bool any = All.Any(p =>
                lower.Contains(p.LocationText.ToLowerInvariant()) ||
                p.Words.Any(w => WordIn(lower, w)));
            if (any) return true;

            // Extra keywords are plain substrings with no word boundary, so a short keyword such
            // as "web" also matches "Webster Hall". Blank and null keywords are skipped, since an
            // empty string is contained in every text.
            foreach (string keyword in extraKeywords ?? Enumerable.Empty<string>())
            {
                string k = (keyword ?? string.Empty).Trim().ToLowerInvariant();
                if (k.Length > 0 && lower.Contains(k)) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the word occurs in the text with no letter or digit directly before or
        /// after it.
        /// </summary>
        private static bool WordIn(string lower, string word)
        {
            // The search restarts one character after each hit rather than after the whole word,
            // so overlapping occurrences are still tried; in "xteams teams" the first hit fails
            // its boundary check and the second succeeds.
            for (int i = lower.IndexOf(word, StringComparison.Ordinal); i >= 0;
                i = lower.IndexOf(word, i + 1, StringComparison.Ordinal))
            {
                bool boundaryBefore = i == 0 || !char.IsLetterOrDigit(lower[i - 1]);
                // Running off the end of the text counts as a boundary, so a word at the very end
                // matches.
                bool boundaryAfter = i + word.Length >= lower.Length ||
                                     !char.IsLetterOrDigit(lower[i + word.Length]);
                if (boundaryBefore && boundaryAfter) return true;
            }
            return false;
        }

        /// <summary>
        /// Which of them are installed on this machine. Checked at most once per run, as the
        /// registry and the file system are slow to ask.
        /// </summary>
        public static IReadOnlyList<OnlineMeetingProvider> Installed()
        {
            // The first call fills the cache and every later call returns it, even if a client is
            // installed meanwhile. Two threads racing here may both scan, but each stores a
            // complete list.
            return _installed ?? (_installed = All.Where(IsInstalled).ToList());
        }
        private static IReadOnlyList<OnlineMeetingProvider> _installed;

        /// <summary>
        /// Pretend exactly these providers are installed; fills the cache Installed() reads,
        /// so the machine is not asked.
        /// </summary>
        public static void PretendInstalled(IEnumerable<string> keys)
        {
            // Replaces the cache outright, so a later Installed() never looks at the machine. Keys
            // are compared without case; null means none are installed.
            var wanted = new HashSet<string>(keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _installed = All.Where(p => wanted.Contains(p.Key)).ToList();
        }

        /// <summary>The client on disk, or an Outlook add-in registered for it, in either registry hive.</summary>
        private static bool IsInstalled(OnlineMeetingProvider provider)
        {
            try
            {
                foreach (string path in provider.ClientPaths)
                {
                    string expanded = Environment.ExpandEnvironmentVariables(path);
                    // Directories count too, because one path names a folder rather than an
                    // executable.
                    if (File.Exists(expanded) || Directory.Exists(expanded)) return true;
                }

                // Both hives and both the 64-bit and WOW6432Node views are searched, since an
                // add-in may be registered for the current user or the machine and for either
                // bitness of Outlook.
                RegistryKey[] hives = { Registry.CurrentUser, Registry.LocalMachine };
                string[] keys = { @"Software\Microsoft\Office\Outlook\Addins",
                                  @"Software\WOW6432Node\Microsoft\Office\Outlook\Addins" };
                foreach (RegistryKey hive in hives)
                {
                    foreach (string keyName in keys)
                    {
                        using (var key = hive.OpenSubKey(keyName))
                        {
                            // A missing Addins key is normal and only skips that place.
                            if (key == null) continue;
                            foreach (string addin in key.GetSubKeyNames())
                            {
                                string lower = addin.ToLowerInvariant();
                                // Marks are substrings of the add-in's registry name, so a broad
                                // mark such as "google" matches any add-in whose name contains it.
                                if (provider.AddinMarks.Any(mark => lower.Contains(mark))) return true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A machine that cannot be read counts as not having the client.
            }
            return false;
        }
    }
}

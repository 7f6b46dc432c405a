/*
 * Spell-checks mail text through the Windows Spell Checking API over COM interop. Checker starts
 * the engine lazily, once per thread: it creates a factory, picks a language with ChooseLanguage,
 * creates and caches a checker, then releases the factory. Misspelled, IsMisspelled, Suggest and
 * Add all go through Checker and return an empty list or false when no engine exists. Misspelled
 * blanks links with Unlinked first, so the engine's offsets still point into the text it was
 * given. COM objects taken during a call are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using MyPACore;

namespace MyPA.Mail
{
    /// <summary>
    /// The spelling check on mail text, through the Windows Spell Checking API and the
    /// dictionaries installed in Windows.
    /// </summary>
    public static class MailSpelling
    {
        /// <summary>The engine's corrective action for a finding.</summary>
        private enum CorrectiveAction
        {
            /// <summary>
            /// Misspelled only tells None, which is skipped, from any other action, which flags the
            /// word.
            /// </summary>
            None = 0,
            GetSuggestions = 1,
            Replace = 2,
            Delete = 3
        }

        /// <summary>
        /// Interop maps the methods of these interfaces to vtable slots in the order they are
        /// declared, so reordering or removing one would call the wrong native method. PreserveSig
        /// returns the raw HRESULT, where zero is success, instead of throwing.
        /// </summary>
        [ComImport]
        [Guid("8E018A9D-2415-4677-BF08-794EA61F94BB")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellCheckerFactory
        {
            [PreserveSig]
            int get_SupportedLanguages([MarshalAs(UnmanagedType.Interface)] out IEnumString value);

            [PreserveSig]
            int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag,
                            [MarshalAs(UnmanagedType.Bool)] out bool value);

            [PreserveSig]
            int CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag,
                                   [MarshalAs(UnmanagedType.Interface)] out ISpellChecker value);
        }

        [ComImport]
        [Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellChecker
        {
            [PreserveSig]
            int get_LanguageTag([MarshalAs(UnmanagedType.LPWStr)] out string value);

            [PreserveSig]
            int Check([MarshalAs(UnmanagedType.LPWStr)] string text,
                      [MarshalAs(UnmanagedType.Interface)] out IEnumSpellingError value);

            [PreserveSig]
            int Suggest([MarshalAs(UnmanagedType.LPWStr)] string word,
                        [MarshalAs(UnmanagedType.Interface)] out IEnumString value);

            [PreserveSig]
            int Add([MarshalAs(UnmanagedType.LPWStr)] string word);

            [PreserveSig]
            int Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);

            [PreserveSig]
            int AutoCorrect([MarshalAs(UnmanagedType.LPWStr)] string from,
                            [MarshalAs(UnmanagedType.LPWStr)] string to);

            [PreserveSig]
            int GetOptionValue([MarshalAs(UnmanagedType.LPWStr)] string optionId, out byte value);

            [PreserveSig]
            int get_OptionIds([MarshalAs(UnmanagedType.Interface)] out IEnumString value);

            [PreserveSig]
            int get_Id([MarshalAs(UnmanagedType.LPWStr)] out string value);

            [PreserveSig]
            int get_LocalizedName([MarshalAs(UnmanagedType.LPWStr)] out string value);

            /// <summary>
            /// The handler travels as a raw pointer; the declaration must stay so that the later
            /// slots line up.
            /// </summary>
            [PreserveSig]
            int add_SpellCheckerChanged(IntPtr handler, out uint eventCookie);

            [PreserveSig]
            int remove_SpellCheckerChanged(uint eventCookie);

            [PreserveSig]
            int GetOptionDescription([MarshalAs(UnmanagedType.LPWStr)] string optionId,
                                     out IntPtr value);

            [PreserveSig]
            int ComprehensiveCheck([MarshalAs(UnmanagedType.LPWStr)] string text,
                                   [MarshalAs(UnmanagedType.Interface)] out IEnumSpellingError value);
        }

        [ComImport]
        [Guid("803E3BD4-2828-4410-8290-418D1D73C762")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEnumSpellingError
        {
            /// <summary>
            /// Returns zero with an error while findings remain; any other result ends the loop in
            /// Misspelled.
            /// </summary>
            [PreserveSig]
            int Next([MarshalAs(UnmanagedType.Interface)] out ISpellingError value);
        }

        [ComImport]
        [Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellingError
        {
            /// <summary>
            /// These getters lack PreserveSig, so a failing HRESULT throws; Misspelled's outer
            /// catch then ends the check and returns the words found so far.
            /// </summary>
            uint StartIndex { get; }
            uint Length { get; }

            CorrectiveAction CorrectiveAction { get; }

            string Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        }

        /// <summary>
        /// Each thread keeps its own checker and tried flag, so a thread that has not tried yet
        /// starts its own engine.
        /// </summary>
        [ThreadStatic]
        private static ISpellChecker _checker;

        [ThreadStatic]
        private static bool _tried;

        /// <summary>
        /// Not per thread: it holds the tag chosen by whichever thread last created a checker.
        /// </summary>
        private static string _language;

        /// <summary>
        /// The dictionary being used, or null when the engine could not be started.
        /// </summary>
        public static string Language => Checker() == null ? null : _language;

        /// <summary>
        /// The distinct words the engine flags in a piece of text, in the order they
        /// first appear. URLs and e-mail addresses are blanked before checking.
        /// </summary>
        public static IReadOnlyList<string> Misspelled(string text)
        {
            var checker = Checker();

            if (checker == null || string.IsNullOrWhiteSpace(text))
                return Array.Empty<string>();

            // The set ignores case, so "Teh" then "teh" is reported once, in its first spelling;
            // the list keeps first-appearance order.
            var words = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var cleaned = Unlinked(text);
            IEnumSpellingError errors = null;

            try
            {
                // A non-zero HRESULT or no enumerator gives the empty list.
                if (checker.Check(cleaned, out errors) != 0 || errors == null)
                    return words;

                while (errors.Next(out var error) == 0 && error != null)
                {
                    try
                    {
                        // continue still runs the finally, so every error object is released.
                        if (error.CorrectiveAction == CorrectiveAction.None)
                            continue;

                        // The unsigned values are cast; one beyond int.MaxValue turns negative and
                        // the check below skips it.
                        int start = (int)error.StartIndex, length = (int)error.Length;

                        // Keeps Substring from throwing on a span outside the text.
                        if (start < 0 || length <= 0 || start + length > cleaned.Length)
                            continue;

                        var word = cleaned.Substring(start, length);

                        if (word.Trim().Length > 0 && seen.Add(word))
                            words.Add(word);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not check the spelling: " + ex.Message);
            }
            finally
            {
                if (errors != null)
                    Marshal.ReleaseComObject(errors);
            }

            return words;
        }

        /// <summary>Whether one word is flagged; used to show only current offenders.</summary>
        public static bool IsMisspelled(string word)
        {
            // The trimmed word is checked on its own; a link-shaped word is blanked by Unlinked
            // and so is never reported as misspelled.
            return !string.IsNullOrWhiteSpace(word) && Misspelled(word.Trim()).Count > 0;
        }

        /// <summary>
        /// The engine's own suggestions, in its own order, at most the given number.
        /// </summary>
        public static IReadOnlyList<string> Suggest(string word, int most = 5)
        {
            var checker = Checker();

            if (checker == null || string.IsNullOrWhiteSpace(word))
                return Array.Empty<string>();

            var suggestions = new List<string>();
            IEnumString enumerator = null;

            try
            {
                if (checker.Suggest(word.Trim(), out enumerator) != 0 || enumerator == null)
                    return suggestions;

                // A one-element buffer receives one string per call to Next, which returns zero
                // while it filled that element.
                var batch = new string[1];

                // The count check comes first, so a limit of zero or less reads nothing.
                while (suggestions.Count < most && enumerator.Next(1, batch, IntPtr.Zero) == 0)
                {
                    if (!string.IsNullOrEmpty(batch[0]))
                        suggestions.Add(batch[0]);
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not suggest spellings: " + ex.Message);
            }
            finally
            {
                if (enumerator != null)
                    Marshal.ReleaseComObject(enumerator);
            }

            return suggestions;
        }

        /// <summary>Teaches the engine a word.</summary>
        public static bool Add(string word)
        {
            var checker = Checker();

            if (checker == null || string.IsNullOrWhiteSpace(word))
                return false;

            try
            {
                // True only on a zero HRESULT; a thrown exception is logged and gives false.
                return checker.Add(word.Trim()) == 0;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not add '" + word + "' to the dictionary.", ex);
                return false;
            }
        }

        internal static string Unlinked(string text)
        {
            return Regex.Replace((text ?? string.Empty), @"(?:https?://|www\.)\S+|\S+@\S+\.\S+", m => new string(' ', m.Length),
                                 RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The engine, started once per thread: current culture first, then current UI
        /// culture, then an installed dictionary of the same language, then the first
        /// one there is.
        /// </summary>
        private static ISpellChecker Checker()
        {
            // The flag is set before the attempt, so a failure caches null for this thread and is
            // never retried on it.
            if (_tried)
                return _checker;

            _tried = true;

            // If the class cannot be created or cast to the factory interface, the catch logs and
            // returns null.
            var coType = Type.GetTypeFromCLSID(new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"));
            ISpellCheckerFactory factory = null;

            try
            {
                factory = (ISpellCheckerFactory)Activator.CreateInstance(coType);

                string language = ChooseLanguage(factory);

                if (language == null)
                    return null;

                // On failure the language is not recorded and the thread keeps null.
                if (factory.CreateSpellChecker(language, out var checker) != 0)
                    return null;

                _language = language;
                _checker = checker;
                return checker;
            }
            catch (Exception ex)
            {
                Logger.LogError("Windows' spell checker could not be started; spelling is not checked.", ex);
                return null;
            }
            finally
            {
                // Only the factory is released; the checker stays cached for later calls.
                if (factory != null)
                    Marshal.ReleaseComObject(factory);
            }
        }

        private static string ChooseLanguage(ISpellCheckerFactory factory)
        {
            // Current culture, then UI culture, dropping empty names such as the invariant
            // culture's and merging duplicates, so "en-GB" and "en-GB" become one tag.
            var wanted = new[] { CultureInfo.CurrentCulture.Name, CultureInfo.CurrentUICulture.Name }
                .Where(t => !string.IsNullOrEmpty(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var tag in wanted)
            {
                // An exact tag the engine supports wins over any fallback.
                if (factory.IsSupported(tag, out var supported) == 0 && supported)
                    return tag;
            }

            // No dictionary for the reader's own language — fall back through the
            // installed ones, own language family first.
            var installed = new List<string>();
            IEnumString enumerator = null;

            try
            {
                // An exception here still releases the enumerator and then reaches Checker's
                // catch.
                if (factory.get_SupportedLanguages(out enumerator) == 0 && enumerator != null)
                {
                    var batch = new string[1];

                    while (enumerator.Next(1, batch, IntPtr.Zero) == 0)
                    {
                        if (!string.IsNullOrEmpty(batch[0]))
                            installed.Add(batch[0]);
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                    Marshal.ReleaseComObject(enumerator);
            }

            foreach (var tag in wanted)
            {
                // Falls back to the language family: wanting "de-AT" with "en-US" and "de-DE"
                // installed, family "de" picks "de-DE". Earlier wanted tags win.
                var family = tag.Split('-')[0];
                var match = installed.FirstOrDefault(l => l.Split('-')[0].Equals(family, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                    return match;
            }

            // With no family match, the first installed dictionary is used; with none installed,
            // this is null and Checker returns null.
            return installed.FirstOrDefault();
        }
    }
}

using System;

namespace MyPA.Mail
{
    /// <summary>
    /// The reader's own mail autocorrect options, as Outlook's Word editor keeps them:
    /// whether straight quotes are replaced with smart quotes while typing.
    /// </summary>
    public static class MailComposeOptions
    {
        private static bool? _smartQuotes;

        /// <summary>
        /// Smart quotes count as on until an editor has been asked.
        /// </summary>
        public static bool SmartQuotes => _smartQuotes ?? true;

        /// <summary>
        /// Asked from the Word application behind the compose editor.
        /// </summary>
        public static void NoteFrom(object wordEditor)
        {
            if (wordEditor == null)
                return;

            try
            {
                // Late-bound, so any editor lacking this chain throws and leaves the previous
                // value in place.
                _smartQuotes =
                    (bool)((dynamic)wordEditor).Application.Options.AutoFormatAsYouTypeReplaceQuotes;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read Outlook's smart quotes setting: " + ex.Message);
            }
        }
    }
}

using System;

namespace MyPA
{
    /// <summary>
    /// Outlook meeting-item rules reused by scheduled sweep suggestions and the manual
    /// Classify action.
    /// </summary>
    public static class MeetingMailRules
    {
        private const string MeetingClassPrefix = "IPM.Schedule.Meeting";
        private const string ResponseClassPrefix = "IPM.Schedule.Meeting.Resp";
        private const string CancellationClassPrefix = "IPM.Schedule.Meeting.Canceled";

        /// <summary>Returns null for ordinary (non-meeting) mail.</summary>
        public static SweepAction? ActionForClass(string messageClass)
        {
            if (string.IsNullOrEmpty(messageClass)
                || !messageClass.StartsWith(MeetingClassPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Response and cancellation prefixes are tested after the general meeting prefix;
            // every other meeting class, requests included, is flagged.
            if (messageClass.StartsWith(ResponseClassPrefix, StringComparison.OrdinalIgnoreCase)
                || messageClass.StartsWith(CancellationClassPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return SweepAction.Archive;
            }

            return SweepAction.Flag;
        }

        /// <summary>
        /// Counter-proposal handling used by the per-message Classify action. A response
        /// that proposes a new time asks a question and is flagged instead of archived.
        /// </summary>
        public static SweepAction? ActionForMeetingMessage(string messageClass, bool proposesNewTime)
        {
            SweepAction? classAction = ActionForClass(messageClass);
            // A counter-proposal turns only an Archive into Flag; non-meeting mail stays null.
            if (classAction == SweepAction.Archive && proposesNewTime)
            {
                return SweepAction.Flag;
            }

            return classAction;
        }

        /// <summary>
        /// Subject prefixes used by Outlook for counter-proposal notifications. These mails
        /// ask a question and therefore need an attention flag rather than the automatic
        /// informational Archive applied to accept/decline/cancellation notices.
        /// </summary>
        private static readonly string[] CounterProposalSubjectPrefixes =
        {
            "New Time Proposed:",
            "New Time Proposed -",
            "Proposed New Time:"
        };

        /// <summary>
        /// Subject prefixes Outlook uses when it reports that a meeting has been answered or
        /// cancelled. Such reports that carry calendar content are archived.
        /// </summary>
        private static readonly string[] InformationalSubjectPrefixes =
        {
            "Accepted:",
            "Declined:",
            "Tentative:",
            "Tentatively Accepted:",
            "Canceled:",
            "Cancelled:",
            "Canceled event:",
            "Cancelled event:"
        };

        /// <summary>
        /// True when the subject matches one of Outlook's counter-proposal prefixes
        /// ("New Time Proposed:", "New Time Proposed -", etc.). Case-insensitive and
        /// trimmed of leading whitespace.
        /// </summary>
        public static bool IsCounterProposalSubject(string subject)
        {
            return StartsWithAny(subject, CounterProposalSubjectPrefixes);
        }

        /// <summary>
        /// Identifies calendar files by their extension (.ics or .vcs).
        /// </summary>
        public static bool IsCalendarFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            // Only the ends are trimmed; the extension test ignores case, so "INVITE.ICS " counts.
            string trimmed = fileName.Trim();
            return trimmed.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)
                || trimmed.EndsWith(".vcs", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Archive only confirmed informational subjects with calendar content; every other
        /// mail carrying calendar content, counter-proposals included, is flagged.
        /// </summary>
        public static SweepAction ActionForCalendarAttachmentMail(string subject)
        {
            // Counter-proposals are checked even after an informational prefix, so any subject
            // matching both lists is flagged.
            if (!StartsWithAny(subject, InformationalSubjectPrefixes)
                || IsCounterProposalSubject(subject))
            {
                return SweepAction.Flag;
            }

            return SweepAction.Archive;
        }

        private static bool StartsWithAny(string subject, string[] prefixes)
        {
            if (string.IsNullOrWhiteSpace(subject))
            {
                return false;
            }

            // Only leading whitespace is removed, so a subject with text before the prefix never
            // matches.
            string trimmed = subject.TrimStart();
            foreach (string prefix in prefixes)
            {
                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

/*
 * Works out how an agenda appointment should be drawn. Evaluate first merges the markers of the
 * appointment's agenda slots. If any marker is set, the markers alone decide which kind of block
 * it is. Otherwise it falls back to the GeneratedBlockKinds title and settings checks, which apply
 * only to generated appointments. The flags are packed into an immutable
 * AgendaAppointmentDisplayInfo: lunch and commute blocks hide their card, all five block kinds are
 * highlighted, and generated blocks whose titles contain a configured out-of-office or busy title
 * are flagged separately.
 */
using System;
using MyPA.Planning;
using MyPA.Tasks;
using MyPACore;

namespace MyPA.Agenda
{
    internal static class AgendaAppointmentDisplayHelper
    {
        public static AgendaAppointmentDisplayInfo Evaluate(OutlookAppointment appointment)
        {
            if (appointment == null)
                return AgendaAppointmentDisplayInfo.Empty;

            var markers = GetMarkers(appointment);
            // Markers are all-or-nothing: an appointment whose slots carry only Checkpoint gets
            // isLunch false even if its title would pass LooksLikeLunch.
            bool authoritative = markers != TaskSlotMarker.None;

            bool isLunch = authoritative
                ? (markers & TaskSlotMarker.Break) != 0
                : LooksLikeLunch(appointment);

            bool isCommute = authoritative
                ? ((markers & TaskSlotMarker.CommuteInbound) != 0 || (markers & TaskSlotMarker.CommuteOutbound) != 0)
                : LooksLikeCommute(appointment);

            // Night out and dinner have no heuristic fallback, so without markers they are always
            // false.
            bool isNightOut = authoritative ? (markers & TaskSlotMarker.NightOut) != 0 : false;
            bool isDinner = authoritative ? (markers & TaskSlotMarker.Dinner) != 0 : false;

            bool isCheckpoint = authoritative
                ? (markers & TaskSlotMarker.Checkpoint) != 0
                : LooksLikeCheckpoint(appointment);

            bool highlight = isCommute || isLunch || isCheckpoint || isNightOut || isDinner;
            bool highlightAsCommute = isCommute;
            // This value is passed in the constructor's hideBlock position, so callers read it as
            // HideBlock.
            bool crossAccountMirror = IsCrossAccountMirror(appointment);

            // Checkpoint, night out and dinner blocks stay visible and are only highlighted.
            bool hideCard = isLunch || isCommute;
            return new AgendaAppointmentDisplayInfo(hideCard, highlight, highlightAsCommute, crossAccountMirror,
                                                    IsWorkSession(appointment), IsMeetingHold(appointment));
        }

        public static bool IsWorkSession(OutlookAppointment appointment)
        {
            return appointment != null && appointment.WorkingElsewhere;
        }

        public static bool IsMeetingHold(OutlookAppointment appointment)
        {
            // A tentative appointment that is not a meeting counts as a hold, for example a block
            // the user pencilled in for themselves.
            return appointment != null && appointment.IsTentative && !appointment.IsMeeting;
        }

        private static bool IsCrossAccountMirror(OutlookAppointment appointment)
        {
            // Only generated appointments can be mirrors, whatever their title.
            if (!appointment.Generated)
                return false;

            string title = appointment.Title;
            if (string.IsNullOrWhiteSpace(title))
                return false;

            var settings = MyPACore.Properties.Settings.Default;
            return TitleMatches(title, settings.OOOApptTitle)
                || TitleMatches(title, settings.BlockBusyApptTitle);
        }

        private static bool TitleMatches(string title, string configured)
        {
            // The blank check matters because IndexOf with an empty string returns 0, which would
            // make every title match an unset setting; the match is a case-insensitive substring
            // test.
            return !string.IsNullOrWhiteSpace(configured)
                && title.IndexOf(configured, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsOurs(OutlookAppointment appointment)
        {
            return appointment != null && appointment.Generated;
        }

        internal static bool LooksLikeCheckpoint(OutlookAppointment appointment)
        {
            return IsOurs(appointment) && GeneratedBlockKinds.IsCheckpoint(appointment, MyPACore.Properties.Settings.Default);
        }

        internal static bool LooksLikeLunch(OutlookAppointment appointment)
        {
            return IsOurs(appointment) && GeneratedBlockKinds.IsLunch(appointment, MyPACore.Properties.Settings.Default);
        }

        internal static bool LooksLikeCommute(OutlookAppointment appointment)
        {
            return IsOurs(appointment) && GeneratedBlockKinds.IsCommute(appointment, MyPACore.Properties.Settings.Default);
        }

        internal static TaskSlotMarker GetMarkers(OutlookAppointment appointment)
        {
            // Returning None here makes Evaluate use the heuristic checks instead of markers.
            if (appointment?.AgendaSlots == null || appointment.AgendaSlots.Count == 0)
                return TaskSlotMarker.None;

            var combined = TaskSlotMarker.None;
            foreach (var slot in appointment.AgendaSlots)
            {
                // Null slots are skipped, and the flags of all the others are ORed together.
                if (slot != null)
                    combined |= slot.Markers;
            }

            return combined;
        }
    }

    /// <summary>
    /// Read-only result of Evaluate; Empty, with every flag false, is returned for a null
    /// appointment.
    /// </summary>
    internal sealed class AgendaAppointmentDisplayInfo
    {
        public static readonly AgendaAppointmentDisplayInfo Empty = new AgendaAppointmentDisplayInfo(false, false, false, false, false, false);
        public AgendaAppointmentDisplayInfo(bool hideCard, bool highlight, bool highlightAsCommute, bool hideBlock,
                                            bool isWorkSession = false, bool isMeetingHold = false)
        {
            HideCard = hideCard;
            Highlight = highlight;
            HighlightAsCommute = highlightAsCommute;
            HideBlock = hideBlock;
            IsWorkSession = isWorkSession;
            IsMeetingHold = isMeetingHold;
        }

        public bool HideCard { get; }

        public bool Highlight { get; }

        public bool HighlightAsCommute { get; }

        public bool HideBlock { get; }

        public bool IsWorkSession { get; }

        public bool IsMeetingHold { get; }

        /// <summary>
        /// True for working-elsewhere sessions and meeting holds alike.
        /// </summary>
        public bool IsBackdrop
        {
            get { return IsWorkSession || IsMeetingHold; }
        }
    }
}

using System;

namespace MyPA
{
    /// <summary>
    /// The time-critical content of a meeting invitation: invitations for a meeting
    /// that still takes place today.
    ///
    /// <para>The paired signature is what keeps this narrow. A normal meeting request is
    /// itself an "IPM.Schedule.Meeting.Request" with a start in the future, so class plus
    /// start alone would flag every invitation; the start must also fall on today.</para>
    /// </summary>
    public static class MeetingUrgency
    {
        /// <summary>True for an actual invitation (by class), as opposed to the
        /// replies Outlook shows as the same calendar item.</summary>
        public static bool IsInvitation(string messageClass)
        {
            if (string.IsNullOrEmpty(messageClass))
            {
                return false;
            }

            // Outlook reports its own meeting items as this family
            // ("IPM.Schedule.Meeting.Request.1"), so a prefix is the honest test.
            return messageClass.StartsWith("IPM.Schedule.Meeting.Request", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when responding can no longer be left to chase: the meeting starts
        /// today and has not yet ended. A meeting that starts on a later day gets at
        /// most the same flag as any other message.
        /// </summary>
        public static bool DisruptsToday(
            string messageClass,
            DateTime? start,
            DateTime? end,
            DateTime now)
        {
            if (!IsInvitation(messageClass) || start == null)
            {
                return false;
            }

            // Judged against the date the start is actually in: a meeting a week
            // away is not today.
            DateTime startDay = start.Value.Date;
            // Compared by calendar date, so a meeting at 00:30 tomorrow is not today even if it is
            // only minutes away.
            if (startDay != now.Date)
            {
                return false;
            }

            DateTime finish = end ?? start.Value;
            // A missing or earlier end is treated as the start, making the meeting zero-length
            // rather than already finished.
            if (finish < start.Value)
            {
                finish = start.Value;
            }

            // Still on today's clock even if it has already started - a meeting that
            // began an hour ago still needs its reply acted on, while one that ended
            // an hour ago is history.
            return finish > now;
        }

        /// <summary>
        /// The latest local date a reply to a meeting starting at
        /// <paramref name="meetingStart"/> can be chased - the working day before
        /// the meeting whenever the meeting is on a later day. For a meeting later
        /// today the reply is due today, by the meeting's start.
        /// </summary>
        public static DateTime ReplyBy(DateTime meetingStart, DateTime now, out DateTime? byTime)
        {
            DateTime today = now.Date;
            DateTime meetingDay = meetingStart.Date;
            byTime = null;

            // A meeting today or already past is due today; only one still ahead today carries a
            // by-time.
            if (meetingDay <= today)
            {
                if (meetingDay == today && meetingStart > now)
                {
                    byTime = meetingStart;
                }

                return today;
            }

            DateTime eve = meetingDay.AddDays(-1);
            // Weekends are skipped backwards: a Monday meeting gives the preceding Friday.
            while (eve.DayOfWeek == DayOfWeek.Saturday || eve.DayOfWeek == DayOfWeek.Sunday)
            {
                eve = eve.AddDays(-1);
            }

            // For a Monday meeting seen on Saturday, Friday is past, so the reply is due on Monday
            // by the meeting start.
            if (eve >= today)
            {
                return eve;
            }

            // The working day before the meeting is already behind us, so the
            // reply is due by the meeting itself.
            byTime = meetingStart;
            return meetingDay;
        }

        /// <summary>
        /// Aim a disrupting invitation at the dates its reply must meet: start
        /// today (or the next working day, if that is not later than the reply
        /// date) and fall due on the reply date.
        /// </summary>
        public static void ScheduleReply(SweepSuggestion suggestion, DateTime now)
        {
            if (suggestion == null)
            {
                return;
            }

            DateTime today = now.Date;
            DateTime replyBy = today;
            DateTime? byTime = null;
            if (suggestion.MeetingStart != null)
            {
                replyBy = ReplyBy(suggestion.MeetingStart.Value, now, out byTime);
            }

            // Starting on the next working day is clipped to the reply date so the start never
            // falls after the due date.
            DateTime replyDate = SweepScheduleHelper.EnsureWorkingDay(today);
            if (replyDate > replyBy)
            {
                replyDate = replyBy;
            }

            suggestion.SuggestedStartDate = replyDate;
            suggestion.SuggestedDueDate = replyBy;
            suggestion.SuggestedTargetTime = byTime;
            // A same-day reply sits at the top of the Mail view like any other
            // flag; moving it is only earned when the meeting is what has a date.
            suggestion.SuggestedTarget = replyBy == today
                ? SweepScheduleTarget.TopOfInbox
                : SweepScheduleTarget.SomedayMaybe;
        }
    }
}

// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the item kinds MyPA reads and writes
// (mail, appointment, task, contact, meeting, journal, report, post), their recipients, attachments,
// recurrence and conversation, with only the members MyPA calls. No behaviour.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _MailItem
    {
        Attachments Attachments { get; }
        string BCC { get; set; }
        string Body { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        string CC { get; set; }
        string Categories { get; set; }
        string ConversationID { get; }
        string ConversationIndex { get; }
        string ConversationTopic { get; }
        DateTime CreationTime { get; }
        DateTime DeferredDeliveryTime { get; set; }
        string EntryID { get; }
        DateTime FlagDueBy { get; set; }
        string FlagRequest { get; set; }
        OlFlagStatus FlagStatus { get; set; }
        Inspector GetInspector { get; }
        string HTMLBody { get; set; }
        OlImportance Importance { get; set; }
        bool IsMarkedAsTask { get; }
        DateTime LastModificationTime { get; }
        string MessageClass { get; set; }
        object Parent { get; }
        PropertyAccessor PropertyAccessor { get; }
        string ReceivedByName { get; }
        string ReceivedOnBehalfOfName { get; }
        DateTime ReceivedTime { get; }
        Recipients Recipients { get; }
        bool ReminderSet { get; set; }
        DateTime ReminderTime { get; set; }
        Account SendUsingAccount { get; set; }
        AddressEntry Sender { get; set; }
        string SenderEmailAddress { get; }
        string SenderEmailType { get; }
        string SenderName { get; }
        OlSensitivity Sensitivity { get; set; }
        bool Sent { get; }
        DateTime SentOn { get; }
        NameSpace Session { get; }
        string Subject { get; set; }
        DateTime TaskCompletedDate { get; set; }
        DateTime TaskDueDate { get; set; }
        DateTime TaskStartDate { get; set; }
        string TaskSubject { get; set; }
        string To { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        void ClearTaskFlag();
        void Delete();
        void Display(object Modal = null);
        MailItem Forward();
        Conversation GetConversation();
        void MarkAsTask(OlMarkInterval MarkInterval);
        object Move(MAPIFolder DestFldr);
        MailItem Reply();
        MailItem ReplyAll();
        void Save();
        void Send();
    }

    /// <summary>
    /// In Outlook's interop, MailItem also takes ItemEvents_10_Event; this stub's MailItem adds
    /// nothing to _MailItem, so its Open and Unload events cannot be reached through it.
    /// </summary>
    public interface MailItem : _MailItem { }

    public interface _AppointmentItem
    {
        bool AllDayEvent { get; set; }
        string Body { get; set; }
        OlBusyStatus BusyStatus { get; set; }
        string Categories { get; set; }
        int Duration { get; set; }
        DateTime End { get; set; }
        DateTime EndInEndTimeZone { get; set; }
        TimeZone EndTimeZone { get; set; }
        string EntryID { get; }
        Inspector GetInspector { get; }
        OlImportance Importance { get; set; }
        bool IsRecurring { get; }
        DateTime LastModificationTime { get; }
        string Location { get; set; }
        OlMeetingStatus MeetingStatus { get; set; }
        string OptionalAttendees { get; set; }
        string Organizer { get; }
        object Parent { get; }
        PropertyAccessor PropertyAccessor { get; }
        Recipients Recipients { get; }
        OlRecurrenceState RecurrenceState { get; }
        int ReminderMinutesBeforeStart { get; set; }
        bool ReminderSet { get; set; }
        string RequiredAttendees { get; set; }
        OlResponseStatus ResponseStatus { get; }
        OlSensitivity Sensitivity { get; set; }
        DateTime Start { get; set; }
        DateTime StartInStartTimeZone { get; set; }
        TimeZone StartTimeZone { get; set; }
        string Subject { get; set; }
        object Copy();
        void Delete();
        void Display(object Modal = null);
        AddressEntry GetOrganizer();
        RecurrencePattern GetRecurrencePattern();
        MeetingItem Respond(OlMeetingResponse Response, object fNoUI = null, object fAdditionalTextDialog = null);
        void Save();
    }

    /// <summary>
    /// As with MailItem, Outlook's AppointmentItem also takes ItemEvents_10_Event, which this stub
    /// leaves out.
    /// </summary>
    public interface AppointmentItem : _AppointmentItem { }

    /// <summary>
    /// Outlook splits this into _TaskItem and a TaskItem that adds ItemEvents_10_Event; this stub
    /// declares the members directly and has no item events.
    /// </summary>
    public interface TaskItem
    {
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        bool Complete { get; set; }
        DateTime CreationTime { get; }
        DateTime DateCompleted { get; set; }
        DateTime DueDate { get; set; }
        string EntryID { get; }
        Inspector GetInspector { get; }
        OlImportance Importance { get; set; }
        bool IsRecurring { get; }
        DateTime LastModificationTime { get; }
        object Parent { get; }
        PropertyAccessor PropertyAccessor { get; }
        bool ReminderSet { get; set; }
        DateTime ReminderTime { get; set; }
        OlSensitivity Sensitivity { get; set; }
        DateTime StartDate { get; set; }
        OlTaskStatus Status { get; set; }
        string Subject { get; set; }
        int TotalWork { get; set; }
        void Display(object Modal = null);
        void MarkComplete();
        void Save();
    }

    public interface ContactItem
    {
        string BusinessTelephoneNumber { get; set; }
        string Categories { get; set; }
        string CompanyName { get; set; }
        string Email1Address { get; set; }
        string Email2Address { get; set; }
        string Email3Address { get; set; }
        string EntryID { get; }
        string FileAs { get; set; }
        string FullName { get; set; }
        string HomeTelephoneNumber { get; set; }
        string MobileTelephoneNumber { get; set; }
        object Parent { get; }
        void Delete();
        void Display(object Modal = null);
        void Save();
    }

    public interface MeetingItem
    {
        Attachments Attachments { get; }
        string Body { get; set; }
        string ConversationID { get; }
        string EntryID { get; }
        Inspector GetInspector { get; }
        string MessageClass { get; set; }
        object Parent { get; }
        PropertyAccessor PropertyAccessor { get; }
        DateTime ReceivedTime { get; }
        Recipients Recipients { get; }
        string SenderEmailAddress { get; }
        string SenderName { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        void Delete();
        void Display(object Modal = null);
        MeetingItem Forward();
        AppointmentItem GetAssociatedAppointment(bool AddToCalendar);
        Conversation GetConversation();
        MailItem Reply();
        MailItem ReplyAll();
        void Save();
        void Send();
    }

    public interface JournalItem
    {
        string Categories { get; set; }
        int Duration { get; set; }
        string EntryID { get; }
        DateTime Start { get; set; }
        string Subject { get; set; }
        string Type { get; set; }
        UserProperties UserProperties { get; }
        void Delete();
        void Save();
    }

    public interface ReportItem
    {
        object Parent { get; }
    }

    public interface PostItem
    {
        object Parent { get; }
    }

    /// <summary>
    /// Outlook's Recipients can be walked with foreach; this stub does not implement IEnumerable,
    /// so only Count and the indexer reach its members.
    /// </summary>
    public interface Recipients
    {
        int Count { get; }
        Recipient this[object Index] { get; }
        Recipient Add(string Name);
        void Remove(int Index);
        bool ResolveAll();
    }

    public interface Recipient
    {
        string Address { get; }
        AddressEntry AddressEntry { get; set; }
        string Name { get; }
        PropertyAccessor PropertyAccessor { get; }
        bool Resolved { get; }
        int Type { get; set; }
        string FreeBusy(DateTime Start, int MinPerChar, object CompleteFormat = null);
        bool Resolve();
    }

    /// <summary>
    /// Not IEnumerable here either, unlike Outlook's Attachments.
    /// </summary>
    public interface Attachments
    {
        int Count { get; }
        Attachment this[object Index] { get; }
        Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null);
    }

    public interface Attachment
    {
        string DisplayName { get; set; }
        string FileName { get; }
        PropertyAccessor PropertyAccessor { get; }
        int Size { get; }
        OlAttachmentType Type { get; }
        void Delete();
        void SaveAsFile(string Path);
    }

    public interface RecurrencePattern
    {
        int DayOfMonth { get; set; }
        OlDaysOfWeek DayOfWeekMask { get; set; }
        int Duration { get; set; }
        Exceptions Exceptions { get; }
        int Instance { get; set; }
        int Interval { get; set; }
        int MonthOfYear { get; set; }
        bool NoEndDate { get; set; }
        int Occurrences { get; set; }
        DateTime PatternEndDate { get; set; }
        DateTime PatternStartDate { get; set; }
        OlRecurrenceType RecurrenceType { get; set; }
        DateTime StartTime { get; set; }
        AppointmentItem GetOccurrence(DateTime StartDate);
    }

    public interface Exceptions
    {
        int Count { get; }
        Exception this[object Index] { get; }
    }

    public interface Exception
    {
        AppointmentItem AppointmentItem { get; }
        bool Deleted { get; }
    }

    public interface Conversation
    {
        Table GetTable();
    }
}

// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the enums MyPA names.
// Numbers are given only where the code casts ints to these enums or compares them with numbers.
namespace Microsoft.Office.Interop.Outlook
{
    // olTaskDeferred is never named, but statuses read from Outlook are checked with Enum.IsDefined.
    public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }

    public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3, olWorkingElsewhere = 4 }

    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }

    /// <summary>
    /// Outlook also defines olPersonal = 1 and olConfidential = 3; this stub has neither.
    /// </summary>
    public enum OlSensitivity { olNormal = 0, olPrivate = 2 }

    public enum OlMailRecipientType { olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlMeetingRecipientType { olRequired = 1, olResource = 3 }

    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1 }

    public enum OlFlagStatus { olNoFlag = 0, olFlagComplete = 1, olFlagMarked = 2 }

    /// <summary>
    /// Outlook numbers this enum from olCategoryColorNone = -1 and olCategoryColorRed = 0, so each
    /// member here is one higher than in Outlook.
    /// </summary>
    public enum OlCategoryColor
    {
        olCategoryColorNone, olCategoryColorRed, olCategoryColorOrange, olCategoryColorPeach, olCategoryColorYellow,
        olCategoryColorGreen, olCategoryColorTeal, olCategoryColorOlive, olCategoryColorBlue, olCategoryColorPurple,
        olCategoryColorMaroon, olCategoryColorSteel, olCategoryColorDarkSteel, olCategoryColorGray, olCategoryColorDarkGray,
        olCategoryColorBlack, olCategoryColorDarkRed, olCategoryColorDarkOrange, olCategoryColorDarkPeach, olCategoryColorDarkYellow,
        olCategoryColorDarkGreen, olCategoryColorDarkTeal, olCategoryColorDarkOlive, olCategoryColorDarkBlue, olCategoryColorDarkPurple,
        olCategoryColorDarkMaroon
    }

    public enum OlDefaultFolders
    {
        olFolderDeletedItems, olFolderOutbox, olFolderSentMail, olFolderInbox, olFolderCalendar, olFolderContacts,
        olFolderJournal, olFolderTasks, olFolderDrafts, olFolderJunk, olFolderToDo
    }

    public enum OlItemType { olMailItem, olAppointmentItem, olContactItem, olTaskItem, olJournalItem }

    public enum OlAddressListType { olExchangeGlobalAddressList }

    public enum OlAttachmentType { olByValue, olEmbeddeditem }

    public enum OlBodyFormat { olFormatPlain, olFormatHTML }

    public enum OlCalendarViewMode { olCalendarViewDay }

    public enum OlExchangeStoreType { }

    /// <summary>
    /// Empty in this stub; Outlook's OlDaysOfWeek has a flag for each weekday.
    /// </summary>
    [System.Flags]
    public enum OlDaysOfWeek { }

    public enum OlExchangeConnectionMode { olOffline, olDisconnected }

    public enum OlInspectorClose { olSave, olDiscard, olPromptForSave }

    public enum OlMarkInterval { olMarkToday, olMarkComplete, olMarkNoDate }

    public enum OlMeetingResponse { olMeetingTentative, olMeetingAccepted, olMeetingDeclined }

    public enum OlNavigationModuleType { olModuleCalendar }

    public enum OlRecurrenceState { olApptNotRecurring, olApptMaster, olApptOccurrence, olApptException }

    public enum OlRecurrenceType { olRecursDaily, olRecursWeekly, olRecursMonthly, olRecursMonthNth, olRecursYearly, olRecursYearNth }

    public enum OlResponseStatus { olResponseOrganized, olResponseTentative, olResponseAccepted, olResponseDeclined }

    public enum OlSearchScope { olSearchScopeAllFolders }

    public enum OlUserPropertyType { olText }

    public enum OlViewType { olCalendarView }

    public enum OlWindowState { olMinimized, olNormalWindow }
}

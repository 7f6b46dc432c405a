/*
 * Gathers the Outlook property schema names and the category label that the planning code reads
 * and writes, plus small helpers for categories and dates. Most custom MyPA properties share one
 * string-property prefix, so each name is that prefix plus a property label. The date helpers
 * treat values outside a fixed year window as "no date", so stored sentinel values become null
 * instead of real dates.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    internal static class OutlookProperties
    {
        /// <summary>
        /// Compile-time prefix joined to each MyPA label below, so every custom name is a full
        /// schema path under the same namespace.
        /// </summary>
        private const string StringNamespace = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";

        /// <summary>
        /// Uses a different namespace prefix from StringNamespace, so it is written out in full
        /// rather than built from it.
        /// </summary>
        public const string XMentions = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-Mentions";
        public const string MyPaDuration = StringNamespace + "MyPA-Duration";
        public const string MyPaStatus = StringNamespace + "MyPA-Status";
        public const string MyPaIntensity = StringNamespace + "MyPA-Intensity";
        public const string MyPaReminder = StringNamespace + "MyPA-Reminder";
        public const string MyPaBlockId = StringNamespace + "MyPA-BlockId";
        public const string MyPaBlockHash = StringNamespace + "MyPA-BlockHash";
        public const string MyPaContacts = StringNamespace + "MyPA-Contacts";
        public const string MyPaTaskKey = StringNamespace + "MyPA-TaskKey";
        public const string MyPaLinkedTask = StringNamespace + "MyPA-LinkedTask";
        public const string MyPaLinkedAppointment = StringNamespace + "MyPA-LinkedAppointment";
        public const string MyPaWorkRecorded = StringNamespace + "MyPA-WorkRecorded";
        public const string MyPaWorkRecordedOn = StringNamespace + "MyPA-WorkRecordedOn";
        public const string SenderName = "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F";
        public const string SenderEmailAddress = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F";
        public const string SenderSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
        public const string SentRepresentingSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x5D02001F";
        public const string DisplayTo = "http://schemas.microsoft.com/mapi/proptag/0x0E04001F";
        public const string DisplayCc = "http://schemas.microsoft.com/mapi/proptag/0x0E03001F";
        public const string Subject = "http://schemas.microsoft.com/mapi/proptag/0x0037001F";
        public const string Body = "http://schemas.microsoft.com/mapi/proptag/0x1000001F";
        public const string HasAttachment = "http://schemas.microsoft.com/mapi/proptag/0x0E1B000B";
        public const string DeliveryTime = "http://schemas.microsoft.com/mapi/proptag/0x0E060040";
        public const string SubmitTime = "http://schemas.microsoft.com/mapi/proptag/0x00390040";
        public const string SmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001F";
        public const string TableColumnTypeInt32 = "/0x00000003";
        public const string TableColumnTypeString = "/0x0000001F";
        public const string TableColumnTypeTime = "/0x00000040";
        public const string TaskStartDate = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81040040";
        public const string TaskDueDate = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040";
        public const string TaskCompletedDate = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/810F0040";
        public const string TaskRecurring = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/8126000B";
        public const string LongTermEntryId = "http://schemas.microsoft.com/mapi/proptag/0x66700102";
        public const string ReceivedTime = "urn:schemas:httpmail:datereceived";
        public const string ReceivedByName = "http://schemas.microsoft.com/mapi/proptag/0x0040001E";
        /// <summary>
        /// IsGeneratedCategory compares against this label without regard to case.
        /// </summary>
        public const string GeneratedCategory = "MyPA Scheduled Time";

        /// <summary>
        /// Compares the whole trimmed string, so " mypa scheduled time " matches but a list such as
        /// "Work, MyPA Scheduled Time" does not. Null, empty or whitespace input returns false.
        /// </summary>
        public static bool IsGeneratedCategory(string categories)
        {
            return !string.IsNullOrWhiteSpace(categories) &&
                string.Equals(categories.Trim(), GeneratedCategory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns only the date part, so a value at 15:30 comes back as midnight of that same day.
        /// </summary>
        public static DateTime? NoDateToNull(DateTime? date)
        {
            if (!date.HasValue) return null;
            // Any year from 2100 on is treated as "no date" and gives null.
            if (date.Value.Year >= 2100) return null;
            return date.Value.Date;
        }

        /// <summary>
        /// Rounds to the closer midnight: 11:59 goes back to the same day's start, and noon or
        /// later goes forward to the next day.
        /// </summary>
        public static DateTime NearestMidnight(DateTime time)
        {
            return time.TimeOfDay.TotalHours >= 12 ? time.Date.AddDays(1) : time.Date;
        }

        /// <summary>
        /// Both missing values and years outside 1900–2099 give null.
        /// </summary>
        public static DateTime? TableUtcToLocal(DateTime? value)
        {
            if (!value.HasValue) return null;
            var utc = value.Value;
            if (utc.Year < 1900 || utc.Year >= 2100) return null;
            // The input's Kind is overwritten with Utc before converting, so even a value already
            // marked Local is read as UTC and shifted.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        }
    }
}

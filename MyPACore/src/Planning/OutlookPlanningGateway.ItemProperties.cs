/*
 * Gathers the people a mail names, reads and writes the planner's own named MAPI properties on
 * Outlook items through the PropertyAccessor, and collects link keys across a conversation. It
 * also reads the calendar for a date range, either as a cheap fingerprint of EntryIDs and
 * modification times or as full appointments. For a commit that needs only generated blocks, it
 * can split the calendar: after three restriction counts confirm the category filter divides the
 * range exactly, the blocks come from a Table and only the rest are walked as items. Every COM
 * object it obtains is released in a finally, and failures end in null slots, empty sets, false or
 * -1 rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using MyPA.Contacts;

namespace MyPA.Planning
{
    /// <summary>
    /// The Outlook adapter for the planning gateway: reads and stamps
    /// calendar, mail and task items over the Outlook object model.
    /// </summary>
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        #region Contact attribution

        /// <summary>
        /// The people a message names: the sender, unless the user sent the
        /// message, and the To and Cc recipients. Other recipients are skipped.
        /// </summary>
        private static IReadOnlyList<ContactRef> ReadMailPeople(MailItem mail, bool isSent, string senderSmtp)
        {
            // The list holds the sender first, when included, then To and Cc recipients in the
            // order Outlook returns them; it is never null.
            List<ContactRef> people = new List<ContactRef>();
            if (!isSent)
            {
                String email = null;
                String name = null;
                // Each sender property is read in its own guard, so a failure on one still lets
                // the other reach FromRecipient; a null result from FromRecipient adds nothing.
                try { email = mail.SenderEmailAddress; } catch { }
                try { name = mail.SenderName; } catch { }
                ContactRef from = MessagePeople.FromRecipient(name, email, senderSmtp,
                    ContactRole.From);
                if (from != null)
                    people.Add(from);
            }
            Recipients recips = null;
            try
            {
                recips = mail.Recipients;
                // A null Recipients collection counts as zero, so the loop is skipped and only the
                // sender, if any, is returned.
                int n = recips != null ? recips.Count : 0;
                // Outlook collections are 1-based, so i runs from 1 to Count; the loop also stops
                // once the list holds ProgressRowInterval entries, the sender included.
                for (int i = 1; i <= n && people.Count < ProgressRowInterval; i++)
                {
                    Recipient r = null;
                    try
                    {
                        r = recips[i];
                        ContactRole role;
                        // Any type other than To or Cc, Bcc for one, hits continue; the continue
                        // sits inside the try, so the finally still releases r.
                        switch (r.Type)
                        {
                            case (int)OlMailRecipientType.olTo: role = ContactRole.To; break;
                            case (int)OlMailRecipientType.olCC: role = ContactRole.Cc; break;
                            default: continue;
                        }
                        // For an Exchange recipient the address is an X.500
                        // path; read PR_SMTP_ADDRESS as well and let
                        // FromRecipient pick.
                        String addr = r.Address;
                        // The extra property read runs only when the normalized address is X.500;
                        // ReadStrings turns a missing or blank value into null, so [0] is null
                        // when nothing usable was found.
                        String smtp = ContactKey.IsX500(ContactKey.Normalize(addr))
                            ? ReadStrings(r, "http://schemas.microsoft.com/mapi/proptag/0x39FE001F")[0]
                            : null;
                        ContactRef p = MessagePeople.FromRecipient(r.Name, addr, smtp, role);
                        if (p != null)
                            people.Add(p);
                    }
                    catch { }
                    finally { if (r != null) Marshal.ReleaseComObject(r); }
                }
            }
            catch (System.Exception e) { Logger.LogVerbose("Could not read the recipients of a message: " + e.Message); }
            finally { if (recips != null) Marshal.ReleaseComObject(recips); }
            return people;
        }
        #endregion Contact attribution

        #region Implementation

        // Read several MAPI properties in one PropertyAccessor.GetProperties call.
        // Values come back in the order of 'names'; a slot stays null where
        // nothing could be read.
        internal static Object[] ReadValues(Object item, params String[] names)
        {
            // The result always has one slot per name, so callers can index it by position; null
            // names give an empty array.
            Object[] result = new Object[names != null ? names.Length : 0];
            if (item == null || result.Length == 0)
                return result;
            PropertyAccessor pa = null;
            try
            {
                // Going through dynamic reaches PropertyAccessor on any item type; an object
                // without it throws, and the catch returns all nulls.
                pa = ((dynamic)item).PropertyAccessor as PropertyAccessor;
                if (pa == null)
                    return result;
                Object[] raw = pa.GetProperties(names) as Object[];
                if (raw == null)
                    return result;
                // Only as many values as both arrays hold are copied: with three names and two raw
                // values, the third slot stays null.
                Array.Copy(raw, result, Math.Min(raw.Length, result.Length));
            }
            catch { }
            finally { if (pa != null) Marshal.ReleaseComObject(pa); }
            // An exception before the copy leaves every slot null.
            return result;
        }

        // A string value as text, or null for anything else, blank text included.
        internal static String AsText(Object value)
        {
            String s = value as String;
            // Non-strings, null, empty and whitespace-only text all map to null, so callers test
            // only for null.
            return !String.IsNullOrWhiteSpace(s) ? s : null;
        }

        // A date value taken as UTC and returned in local time, or null for
        // anything that is not a date or whose year falls outside the range used.
        internal static DateTime? AsLocalDate(Object value)
        {
            // The year check rejects out-of-range values: a date in 1899 gives null, as does any
            // year at or above NameScanLimit.
            if (!(value is DateTime utc) || utc.Year < 1900 || utc.Year >= OutlookPlanningGateway.NameScanLimit)
                return null;
            // Forcing the kind to UTC makes the conversion happen whatever Kind the value arrived
            // with; a Local-kind value would otherwise come back unchanged.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        }

        // Read several MAPI string properties in one call; blank or missing
        // values come back as null.
        internal static String[] ReadStrings(Object item, params String[] names)
        {
            // Unlike ReadValues, every slot here is a non-blank string or null, so a non-string
            // value from GetProperties never reaches the caller.
            String[] result = new String[names != null ? names.Length : 0];
            if (item == null || result.Length == 0)
                return result;
            PropertyAccessor pa = null;
            try
            {
                pa = ((dynamic)item).PropertyAccessor as PropertyAccessor;
                if (pa == null)
                    return result;
                Object[] raw = pa.GetProperties(names) as Object[];
                if (raw == null)
                    return result;
                for (int i = 0; i < result.Length && i < raw.Length; i++)
                {
                    String s = raw[i] as String;
                    // With names A and B where A reads as "  " and B as a number, the result is {
                    // null, null }.
                    result[i] = String.IsNullOrWhiteSpace(s) ? null : s;
                }
            }
            catch { }
            finally { if (pa != null) Marshal.ReleaseComObject(pa); }
            return result;
        }

        /// <summary>
        /// Record on the item which contacts a task is about. Reports whether
        /// the write succeeded.
        /// </summary>
        public static bool WriteDeclaredContacts(Object item, IEnumerable<String> keys)
            => PropertyReads.WriteInts(item,
                new[] { "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Contacts" },
                new Object[] { ContactList.Format(keys) });

        /// <summary>
        /// Record the minutes of work done against the task and when, in UTC;
        /// without a date the current time is used, and negative minutes count
        /// as none.
        /// </summary>
        public static bool WriteRecordedWork(Object item, int minutes, DateTime? recordedOn)
        {
            // DateTime.Now and any recordedOn of Local or Unspecified kind are shifted to UTC
            // before storing; a UTC value is kept as is.
            DateTime when = (recordedOn ?? DateTime.Now).ToUniversalTime();
            // Both properties go in one write; minutes of -5 are stored as 0.
            return PropertyReads.WriteInts(item,
                new[] { "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecorded",
                    "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecordedOn" },
                new Object[] { Math.Max(0, minutes), when });
        }

        /// <summary>
        /// Record which task an item belongs to, on the item itself. An empty
        /// key writes nothing.
        /// </summary>
        public static bool WriteTaskKey(Object item, String key)
        {
            // A null or empty key returns false without touching the item, so false means either
            // nothing to write or a failed write.
            if (String.IsNullOrEmpty(key))
                return false;
            return PropertyReads.WriteInts(item,
                new[] { "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-TaskKey" },
                new Object[] { key });
        }

        /// <summary>
        /// A null key is written as the empty string, which ReadLinkedTask and the conversation
        /// reads both treat as no link, so passing null clears the link.
        /// </summary>
        public static bool WriteLinkedTask(Object item, String taskKey)
            => PropertyReads.WriteInts(item,
                new[] { "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask" },
                new Object[] { taskKey ?? String.Empty });

        /// <summary>
        /// Same as WriteLinkedTask for the appointment link: null is stored as empty, which the
        /// readers take as no link.
        /// </summary>
        public static bool WriteLinkedAppointment(Object item, String appointmentKey)
            => PropertyReads.WriteInts(item,
                new[] { "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedAppointment" },
                new Object[] { appointmentKey ?? String.Empty });

        // The keys recorded on the messages of a mail's conversation, read
        // through the conversation's table.
        public static IReadOnlyCollection<String> LinkedTaskKeysInConversation(MailItem mail)
            => LinkedKeysInConversation(mail,
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask");

        /// <summary>
        /// Same walk as the task variant, over the LinkedAppointment property.
        /// </summary>
        public static IReadOnlyCollection<String> LinkedAppointmentKeysInConversation(MailItem mail)
            => LinkedKeysInConversation(mail,
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedAppointment");

        /// <summary>
        /// The set ignores case, so keys differing only in case count once; a null mail, no
        /// conversation or no table gives an empty set.
        /// </summary>
        static IReadOnlyCollection<String> LinkedKeysInConversation(MailItem mail, String property)
        {
            HashSet<String> keys = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            if (mail == null)
                return keys;
            Conversation conv = null;
            Table table = null;
            // The /0x0000001F suffix gives the named property its Unicode string type, which a
            // Table column needs to name it.
            String column = property + "/0x0000001F";
            try
            {
                conv = mail.GetConversation();
                if (conv == null)
                    return keys;
                table = conv.GetTable();
                if (table == null)
                    return keys;
                // The column has to be added before the first GetNextRow for rows to carry it.
                table.Columns.Add(column);
                while (!table.EndOfTable)
                {
                    Row row = table.GetNextRow();
                    if (row == null)
                        break;
                    try
                    {
                        // Messages without the property, or with blank text, add nothing; a row
                        // that throws is skipped and its row object still released.
                        String value = row[column] as String;
                        if (value != null && !String.IsNullOrWhiteSpace(value))
                            keys.Add(value);
                    }
                    catch { }
                    finally { Marshal.ReleaseComObject(row); }
                }
            }
            catch (System.Exception e) { Logger.LogVerbose("Could not read the links on a thread: " + e.Message); }
            finally
            {
                // The table is released before the conversation it came from.
                if (table != null) Marshal.ReleaseComObject(table);
                if (conv != null) Marshal.ReleaseComObject(conv);
            }
            return keys;
        }

        public static String ReadLinkedTask(Object item)
        {
            // ReadStrings already maps blank or missing to null, so this returns the stamped key
            // or null.
            String key = ReadStrings(item,
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask")[0];
            return !String.IsNullOrWhiteSpace(key) ? key : null;
        }

        #endregion Implementation

        #region Appointment scheduling — persistence, recurrence, stamping

        /// <summary>
        /// Fingerprint the calendar over the week without reading the items:
        /// the EntryIDs and the latest modification time of the appointments,
        /// the planner's own blocks left out, from one restricted Table with
        /// two columns.
        /// </summary>
        public AppointmentFingerprint ReadAppointmentFingerprint(MAPIFolder folder, DateTime startDate, DateTime endDate)
        {
            // A fingerprint comes back in every case; IsUsable is set only after the whole walk
            // finishes, so after a failure callers can tell a partial Ids set apart.
            AppointmentFingerprint fp = new AppointmentFingerprint();
            if (folder == null)
                return fp;
            // The window is every appointment overlapping the range: with startDate Monday 14:00
            // and endDate Sunday, it runs from Monday 00:00 to Sunday 23:59, and the planner's own
            // category is excluded.
            String outlookFilter = "[Start] <= '" + JetDate(endDate.Date.AddDays(1).AddMinutes(-1)) +
                "' And [End] > '" + JetDate(startDate.Date) + "'" +
                " And Not ([Categories] = 'MyPA Scheduled Time')";
            Table table = null;
            try
            {
                table = folder.GetTable(outlookFilter);
                if (table == null)
                    return fp;
                // Only the two columns the fingerprint needs.
                Columns columns = null;
                try
                {
                    columns = table.Columns;
                    // RemoveAll drops the default columns so each row carries only the two values
                    // read below.
                    columns.RemoveAll();
                    columns.Add("EntryID");
                    columns.Add("LastModificationTime");
                }
                finally { if (columns != null) Marshal.ReleaseComObject(columns); }
                // No catch inside the loop: a row that throws ends the walk through the outer
                // catch, leaving IsUsable false.
                while (!table.EndOfTable)
                {
                    Row row = table.GetNextRow();
                    if (row == null)
                        break;
                    try
                    {
                        String id = row["EntryID"] as String;
                        if (!String.IsNullOrEmpty(id))
                            fp.Ids.Add(id);
                        DateTime? modified = GetRowDateTime(row, "LastModificationTime");
                        // LastModified keeps the latest time seen, starting from whatever the new
                        // fingerprint holds.
                        if (modified.HasValue && modified.Value > fp.LastModified)
                            fp.LastModified = modified.Value;
                    }
                    finally { Marshal.ReleaseComObject(row); }
                }
                fp.IsUsable = true;
            }
            catch (System.Exception ex) { Logger.LogVerbose("Could not fingerprint the calendar: " + ex.Message); }
            finally { if (table != null) Marshal.ReleaseComObject(table); }
            return fp;
        }

        /// <summary>
        /// Read the appointments of the week from startDate to endDate into
        /// list. A read of the generated blocks for a commit tries the split
        /// read first and falls back to walking the items.
        /// </summary>
        public void ReadAppointments(MAPIFolder folder, DateTime startDate, DateTime endDate, IList<OutlookAppointment> list,
            int taskSetId = 0, string accountEntryId = null, bool keepOutlookItemRefs = false,
            DateTime? agendaReferenceTime = default(DateTime?),
            bool generatedBlocksForCommitOnly = false,
            IReadOnlyDictionary<String, OutlookAppointment> carryForward = null)
        {
            bool generatedOnly = generatedBlocksForCommitOnly;
            NoteIfInsideReplan("ReadAppointments");
            // From the start date to the last minute of the end date.
            String dateFilter = "[Start] <= '" + JetDate(endDate.Date.AddDays(1).AddMinutes(-1)) +
                "' And [End] > '" + JetDate(startDate.Date) + "'";
            // The split path runs only for a generated-blocks read with a reference time and
            // without item references, because the table path builds appointments from row columns
            // alone.
            if (generatedOnly && agendaReferenceTime.HasValue && !keepOutlookItemRefs)
            {
                List<OutlookAppointment> viaTable = TryReadSplit(folder, dateFilter, taskSetId, accountEntryId,
                    keepOutlookItemRefs, agendaReferenceTime, carryForward);
                // A null result means the split was refused or failed; the caller's list has not
                // been touched, so the one-way read below starts clean.
                if (viaTable != null)
                {
                    foreach (OutlookAppointment split in viaTable)
                        list.Add(split);
                    return;
                }
            }
            // The fallback walks every item in the range once, passing generatedOnly through.
            ReadAppointmentItems(folder, dateFilter, list, taskSetId, accountEntryId, keepOutlookItemRefs, agendaReferenceTime, generatedOnly, carryForward);
        }

        /// <summary>
        /// Read one calendar as two: the planner's blocks straight from a
        /// Table, and everything else walked as items. Runs only once counts
        /// confirm that the category filter splits the calendar in two; null
        /// where it does not or the table read fails, so the caller reads the
        /// calendar the one way.
        /// </summary>
        List<OutlookAppointment> TryReadSplit(MAPIFolder folder, String dateFilter,
            int taskSetId, String accountEntryId, bool keepOutlookItemRefs,
            DateTime? agendaReferenceTime, IReadOnlyDictionary<String, OutlookAppointment> carryForward)
        {
            // One stopwatch spans both halves so the log can show the table time and the walk time
            // separately.
            Stopwatch sw = Stopwatch.StartNew();
            String ours = dateFilter + " And [Categories] = 'MyPA Scheduled Time'";
            String notOurs = dateFilter + " And Not ([Categories] = 'MyPA Scheduled Time')";
            // The partition check comes first: if the counts disagree, no table or item reads are
            // made.
            if (!SplitPartitionsTheFolder(folder, dateFilter, ours, notOurs, accountEntryId))
                return null;
            List<OutlookAppointment> list = new List<OutlookAppointment>();
            // A failed table read returns null before the walk, so the fallback in
            // ReadAppointments is the only read that happens.
            if (!TryReadGeneratedBlocksFromTable(folder, ours, taskSetId, accountEntryId, list))
                return null;
            long blocksMs = sw.ElapsedMilliseconds;
            List<OutlookAppointment> rest = new List<OutlookAppointment>();
            // The items outside the category are walked with generatedOnly set to true.
            ReadAppointmentItems(folder, notOurs, rest, taskSetId, accountEntryId, keepOutlookItemRefs, agendaReferenceTime, true, carryForward);
            sw.Stop();
            Logger.LogVerbose($"Split read for {Describe(accountEntryId)}: {sw.ElapsedMilliseconds}ms total = {blocksMs}ms for " +
                $"{list.Count} block(s) from the table, {sw.ElapsedMilliseconds - blocksMs}ms for " +
                $"{rest.Count} appointment(s) walked.");
            // The result lists the blocks first, then the walked appointments.
            list.AddRange(rest);
            return list;
        }

        // The number of items a restriction matches, or -1 where the count
        // could not be taken.
        static int CountAppointments(MAPIFolder folder, String filter)
        {
            Items items = null;
            Items restricted = null;
            try
            {
                items = folder.Items;
                restricted = items.Restrict(filter);
                // The count comes from a fresh restriction on the folder's Items, released with it
                // in the finally.
                return restricted.Count;
            }
            catch (System.Exception e)
            {
                Logger.LogVerbose("Could not count a calendar for the split check. " + e.Message);
                return -1;
            }
            finally
            {
                if (restricted != null) Marshal.ReleaseComObject(restricted);
                if (items != null) Marshal.ReleaseComObject(items);
            }
        }

        // Whether the blocks and the rest together are exactly what the date
        // range holds.
        static bool SplitPartitionsTheFolder(MAPIFolder folder, String dateFilter, String ours, String notOurs,
            String accountEntryId)
        {
            // Three separate counts: with total 40, members 12 and others 27, the sum 39 misses 40
            // and the split is refused.
            int total = CountAppointments(folder, dateFilter);
            int members = CountAppointments(folder, ours);
            int others = CountAppointments(folder, notOurs);
            // Any count of -1 means it could not be taken, and the split is refused.
            if (total < 0 || members < 0 || others < 0)
            {
                Logger.LogError("Could not count " + Describe(accountEntryId) + "'s calendar to check the split read; reading it the one way instead.", null);
                return false;
            }
            if (members + others != total)
            {
                Logger.LogError($"The split of {Describe(accountEntryId)} does not partition the calendar: {members} block(s) plus " +
                    $"{others} appointment(s) is not the {total} it holds. The category filter is not doing " +
                    "what it reads as. Reading it the one way instead.", null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills list with one appointment per table row matching ours and reports success; a false
        /// result leaves list partly filled, and TryReadSplit then discards it.
        /// </summary>
        bool TryReadGeneratedBlocksFromTable(MAPIFolder folder, String ours,
            int taskSetId, String accountEntryId, List<OutlookAppointment> list)
        {
            Table table = null;
            int idHits = 0;
            try
            {
                table = folder.GetTable(ours);
                if (table == null)
                    return false;

                Columns columns = null;
                try
                {
                    columns = table.Columns;
                    columns.RemoveAll();
                    columns.Add("EntryID");
                    columns.Add("Start");
                    columns.Add("End");
                    columns.Add("Subject");
                    columns.Add(BlockIdColumn);
                    columns.Add(BlockHashColumn);
                }
                finally { if (columns != null) Marshal.ReleaseComObject(columns); }

                while (!table.EndOfTable)
                {
                    Row row = table.GetNextRow();
                    if (row == null)
                        break;
                    try
                    {
                        // Every row becomes a generated block in the planner's category for this
                        // task set and account, keyed by its EntryID.
                        OutlookAppointment appt = new OutlookAppointment {
                            AccountEntryId = accountEntryId, TaskSetId = taskSetId, Generated = true,
                            Category = "MyPA Scheduled Time",
                            Id = row["EntryID"] as String,
                        };
                        appt.Title = row["Subject"] as String ?? String.Empty;
                        // A missing or unreadable start or end becomes DateTime.MinValue rather
                        // than dropping the row.
                        appt.StartTime = GetRowDateTime(row, "Start") ?? DateTime.MinValue;
                        appt.EndTime = GetRowDateTime(row, "End") ?? DateTime.MinValue;
                        appt.BlockId = row[BlockIdColumn] as String;
                        appt.BlockContentHash = row[BlockHashColumn] as String;
                        // Display times copy the stored times unchanged.
                        appt.DisplayStartTime = appt.StartTime;
                        appt.DisplayEndTime = appt.EndTime;
                        // idHits counts rows whose block id column came back non-empty, for the
                        // check after the walk.
                        if (!String.IsNullOrEmpty(appt.BlockId))
                            idHits++;
                        list.Add(appt);
                    }
                    finally { Marshal.ReleaseComObject(row); }
                }
                // Five rows with no block id among them fail the read; an empty table passes, as
                // does any mix where at least one row has an id.
                if (list.Count > 0 && idHits == 0)
                {
                    Logger.LogError($"Read {list.Count} block(s) for {Describe(accountEntryId)} from a table and not one carried a " +
                        "block id. The stamp columns are not being read - most likely the property type suffix no longer matches what the PropertyAccessor writes. Reading the one way instead.", null);
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from a single row, fails the whole table read so
                // the caller falls back.
                Logger.LogError("Could not read " + Describe(accountEntryId) + "'s blocks from a table.", ex);
                return false;
            }
            finally
            {
                if (table != null)
                    Marshal.ReleaseComObject(table);
            }
        }

        #endregion Appointment scheduling — persistence, recurrence, stamping
    }
}

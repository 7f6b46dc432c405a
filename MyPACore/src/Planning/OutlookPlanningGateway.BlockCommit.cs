/*
 * Writes planned blocks into an Outlook calendar and reads Outlook tasks and flagged mail back as
 * OutlookTask records. ApplyBlockCommit opens the account's calendar and checks it can take new
 * items. It then hands BlockCommitApplier an OutlookBlockCalendar built on this gateway, the
 * folder and its Items, which applies the commit. The private create, update and delete helpers
 * each touch one appointment, and WriteBlock ends every write with StampBlock so the block id and
 * content hash that ReadExistingBlock reads back travel with the item. Task reads resolve items by
 * entry id, or list to-do ids through a Table, and map task and mail fields into OutlookTask, with
 * any date in year 2100 or later treated as unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    using MyPA.Contacts;

    /// <summary>
    /// The gateway to Outlook calendars and tasks: planned blocks are written into a
    /// calendar, and tasks and flagged mail are read back as task records.
    /// </summary>
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// The subject of a task, mail or appointment, for log lines; never throws.
        /// </summary>
        private static string SafeSubject(object item)
        {
            // The casts are tried in turn: a TaskItem whose Subject is null falls through the
            // other two casts, which yield null, and ends as "(unknown)"; any other item type ends
            // there as well.
            try
            {
                return (item as Outlook.TaskItem)?.Subject
                    ?? (item as Outlook.MailItem)?.Subject
                    ?? (item as Outlook.AppointmentItem)?.Subject
                    ?? "(unknown)";
            }
            catch
            {
                // A COM failure while reading Subject lands here, so a log line can always be
                // built.
                return "(unreadable)";
            }
        }

        /// <summary>
        /// Read one known appointment back by its entry id, or null when Outlook cannot
        /// deliver it.
        ///
        /// Provisional block ids are not sent: the gateway cannot rebind one.
        /// </summary>
        public Outlook.AppointmentItem ResolveAppointment(string entryId)
        {
            // This runs before the guards, so calls with an empty id or a provisional id are noted
            // too.
            NoteIfInsideReplan(nameof(ResolveAppointment));
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return null;
            // A provisional id gets null without asking the session. UpdateBlockItem then reports
            // NotFound and DeleteBlockItem counts the block as deleted.
            if (OutlookDrain.IsProvisional(entryId)) return null;
            try
            {
                // An item that exists but is not an appointment also comes back as null. A
                // returned appointment belongs to the caller to release; UpdateBlockItem and
                // DeleteBlockItem do so in their finally blocks.
                return _outlook.Session.GetItemFromID(entryId) as Outlook.AppointmentItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The stamp on one block the caller already holds.
        ///
        /// A known entry id or start is used as given instead of being read from the item.
        /// </summary>
        public ExistingBlock ReadExistingBlock(Outlook.AppointmentItem item,
                                               string knownEntryId = null,
                                               DateTime? knownStart = null)
        {
            // Callers always get an object: on a null item or a failed identity read, its fields
            // stay unset.
            var result = new ExistingBlock();
            if (item == null) return result;

            try
            {
                // Known values skip a COM round trip and take precedence even when the item holds
                // something different.
                result.EntryId = knownEntryId ?? item.EntryID;
                result.Start = knownStart ?? item.Start;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read a planned block's identity. " + ex.Message);
                // Without an identity the stamp is not read, so BlockId and ContentHash stay null.
                return result;
            }

            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                // Both stamp properties are read in one call, and the values come back in the
                // requested order: index 0 is the block id and index 1 is the hash. Any value that
                // is not a string leaves its field null.
                var values = accessor.GetProperties(new[] { DaslBlockId, DaslBlockHash }) as object[];
                if (values != null && values.Length >= 2)
                {
                    result.BlockId = values[0] as string;
                    result.ContentHash = values[1] as string;
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read a planned block's stamp. " + ex.Message);
            }
            finally
            {
                // Only the accessor is released here. The item belongs to the caller.
                if (accessor != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
            }

            return result;
        }

        /// <summary>
        /// Apply a whole reconciliation plan to one account's calendar.
        ///
        /// A calendar this user cannot write to is reported once and left alone.
        /// </summary>
        public BlockCommitOutcome ApplyBlockCommit(string accountEntryId, BlockCommitPlan commit, WritePass pass = null, IBlockWriteObserver observer = null)
        {
            // A null or empty commit returns a zero outcome, so nothing is counted as failed.
            var outcome = new BlockCommitOutcome();

            NoteIfInsideReplan(nameof(ApplyBlockCommit));

            if (commit == null || commit.IsEmpty) return outcome;

            var folder = CalendarFor(accountEntryId);
            if (folder == null)
            {
                Logger.LogError(
                    $"Cannot write {commit.WriteCount} block change(s) for {Describe(accountEntryId)}: " +
                    "its calendar could not be opened. Check the calendar chosen for this account in Settings > Accounts.");
                // Every intended write is counted as failed. Nothing is attempted against a
                // calendar that cannot be opened.
                outcome.Failed = commit.WriteCount;
                return outcome;
            }

            if (IsReadOnlyCalendar(folder))
            {
                // The error is logged once per account for the life of the set. A null account id
                // is keyed as the empty string, because dictionary keys cannot be null.
                if (_reportedReadOnly.TryAdd(accountEntryId ?? string.Empty, true))
                {
                    Logger.LogError(
                        $"The calendar for {accountEntryId} is read-only to this user, so the plan will " +
                        "not be written to it. Choose a calendar you can edit in Settings > Accounts.");
                }
                // A read-only calendar is reported through ReadOnly and not through Failed, which
                // stays 0.
                outcome.ReadOnly = true;
                return outcome;
            }

            Outlook.Items items = null;
            try
            {
                items = folder.Items;
                // The write time comes from the local clock. The write pass, when there is one, is
                // passed on as its Wrote callback; without one the callback is null.
                outcome = BlockCommitApplier.Apply(
                    new OutlookBlockCalendar(this, folder, items), commit, DateTime.Now,
                    pass == null ? null : new Action<TimeSpan>(pass.Wrote), observer);
            }
            finally
            {
                // Items is released even when Apply throws, and the exception still propagates.
                // The folder itself is not released here.
                if (items != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
            }

            return outcome;
        }

        /// <summary>
        /// Whether the account cannot take a write to its own calendar.
        ///
        /// PR_ACCESS on the folder says what this user may do with it. Bit 0x10 is
        /// create contents; without it the plan cannot be written.
        ///
        /// A failed read counts as "unknown", and the write goes ahead.
        /// </summary>
        private static bool IsReadOnlyCalendar(Outlook.MAPIFolder folder)
        {
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = folder.PropertyAccessor;
                object lookup = accessor.GetProperty(PrAccess);
                // Worked example: rights 0x13 & 0x10 gives 0x10, so the folder is writable. Rights
                // 0x03 & 0x10 gives 0, so it is read-only. A value that is not an int counts as
                // writable.
                if (lookup is int rights)
                {
                    return (rights & MapiAccessCreateContents) == 0;
                }
                return false;
            }
            catch
            {
                // Unknown is not a reason to refuse a write the session can still take.
                return false;
            }
            finally
            {
                if (accessor != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
            }
        }

        /// <summary>
        /// Every named block in one calendar from <paramref name="after"/> onwards, grouped
        /// by block id, each group in start order; null when the calendar cannot be read.
        ///
        /// <para>Only items in the application's block category are read. Items without a
        /// block id or an entry id are left out.</para>
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyList<string>> ReadNamedBlocks(
            Outlook.MAPIFolder folder, DateTime after)
        {
            // JET, unlike the task read's DASL: square brackets, and date literals
            // come from JetDate.
            var filter = $"[Start] > '{JetDate(after)}' And [Categories] = 'MyPA Scheduled Time'";

            // A null result means the table could not be read, which is distinct from an empty
            // dictionary, meaning no named blocks exist.
            var records = new List<OutlookAppointment>();
            if (!TryReadGeneratedBlocksFromTable(folder, filter, 0, null, records))
            {
                return null;
            }

            // The start bound is checked again on the records, and records without a block id or
            // entry id are dropped. Grouping is ordinal, so ids differing only in case stay apart.
            // For example, two items with block id A starting at 10:00 and 09:00 give A mapped to
            // the 09:00 entry id, then the 10:00 one.
            return records
                .Where(a => a.StartTime > after
                       && !string.IsNullOrEmpty(a.BlockId) && !string.IsNullOrEmpty(a.Id))
                .GroupBy(a => a.BlockId, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => (IReadOnlyList<string>)g.OrderBy(a => a.StartTime).Select(a => a.Id).ToList(),
                    StringComparer.Ordinal);
        }

        /// <summary>
        /// Create one planned block in the calendar; its entry id, or null when it could
        /// not be created.
        /// </summary>
        private string CreateBlockItem(Outlook.Items items, PlannedBlock block)
        {
            Outlook.AppointmentItem item = null;
            try
            {
                // WriteBlock saves the new appointment, so EntryID is read only after that save.
                item = (Outlook.AppointmentItem)items.Add(Outlook.OlItemType.olAppointmentItem);
                WriteBlock(item, block);
                var entryId = item.EntryID;
                // An empty entry id is treated like a failed create, so the caller never receives
                // an id it cannot resolve later.
                return string.IsNullOrEmpty(entryId) ? null : entryId;
            }
            catch (Exception ex)
            {
                // Any failure in Add, the field writes or Save is logged and turned into null. The
                // finally block still releases the appointment.
                Logger.LogError($"Could not create the planned block '{block.Subject}' ({block.BlockId}) at {block.Start:g}.", ex);
                return null;
            }
            finally
            {
                if (item != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Rewrite one existing planned block.
        /// </summary>
        private BlockUpdateResult UpdateBlockItem(string entryId, PlannedBlock block)
        {
            // A missing, provisional or non-appointment id all give NotFound, which is logged at
            // info level rather than as an error.
            var item = ResolveAppointment(entryId);
            if (item == null)
            {
                Logger.LogInfo($"A block the plan expected at {block.Start:g} was not where it was expected.");
                return BlockUpdateResult.NotFound;
            }
            try
            {
                // The rewrite overwrites every field WriteBlock sets, including the stamp, and
                // saves the item.
                WriteBlock(item, block);
                return BlockUpdateResult.Written;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not update the planned block '{block.Subject}' ({block.BlockId}, {entryId}) at {block.Start:g}.", ex);
                return BlockUpdateResult.Failed;
            }
            finally
            {
                // The item cannot be null here, because the early return handled that case.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Delete one planned block. A block that is already gone counts as deleted.
        /// </summary>
        private bool DeleteBlockItem(string entryId)
        {
            var item = ResolveAppointment(entryId);
            // A block that cannot be resolved counts as deleted, so repeating a delete returns
            // true.
            if (item == null) return true;
            try
            {
                // Only a COMException is turned into false. Any other exception propagates to the
                // caller after the item is released.
                item.Delete();
                return true;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Logger.LogError("Outlook refused to delete a planned block that is no longer wanted (" + entryId + ").", ex);
                return false;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Copies every field of a planned block onto the appointment, stamps it and saves it once.
        /// Enum values are cast directly, so the block's numbers must use Outlook's numbering. Null
        /// texts become empty strings.
        /// </summary>
        private static void WriteBlock(Outlook.AppointmentItem item, PlannedBlock block)
        {
            item.Subject = block.Subject ?? string.Empty;
            item.Categories = block.Categories ?? string.Empty;
            item.BusyStatus = (Outlook.OlBusyStatus)block.BusyStatus;
            item.Importance = (Outlook.OlImportance)block.Importance;
            item.Sensitivity = (Outlook.OlSensitivity)block.Sensitivity;
            item.Body = block.Body ?? string.Empty;
            // End is assigned after Start, so the item ends with the block's own End whatever the
            // Start assignment did to it.
            item.Start = block.Start;
            item.End = block.End;
            // A reminder of 0 or fewer minutes clears the reminder, and the stored minutes are
            // then left as they were. For example, 15 sets the reminder 15 minutes before start.
            item.ReminderSet = block.ReminderMinutes > 0;
            if (block.ReminderMinutes > 0)
            {
                item.ReminderMinutesBeforeStart = block.ReminderMinutes;
            }
            // The stamp is written before Save, so one save persists fields and stamp together. A
            // failed stamp is only logged, so the block is still saved unstamped.
            StampBlock(item, block);
            item.Save();
        }

        /// <summary>
        /// Write the block id and content hash onto the item. A block without an id
        /// gets no hash either.
        /// </summary>
        private static void StampBlock(Outlook.AppointmentItem item, PlannedBlock block)
        {
            var blockId = block.BlockId ?? string.Empty;
            // A block without an id gets empty strings for both properties. They are written as
            // empty rather than deleted.
            var hash = string.IsNullOrEmpty(block.BlockId) ? string.Empty : block.ContentHash;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                accessor.SetProperties(new[] { DaslBlockId, DaslBlockHash }, new object[] { blockId, hash });
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so WriteBlock goes on to save the item.
                Logger.LogError("Could not stamp the planned block '" + block?.Subject + "' (" + block?.BlockId + ").", ex);
            }
            finally
            {
                if (accessor != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
            }
        }

        /// <summary>
        /// The ids of the to-do items of one account that match a Table filter, as hex
        /// without separators.
        /// </summary>
        public HashSet<string> ReadTaskIds(string accountEntryId, string filter)
        {
            const string DaslTaskId = "http://schemas.microsoft.com/mapi/proptag/0x66700102";
            // Matching ignores case, so ids in upper- or lower-case hex compare equal.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Outlook.Store store = null; Outlook.Folder folder = null; Outlook.Table table = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                // A missing store, To-Do folder or table yields an empty set, which callers cannot
                // tell apart from no matching items.
                if (store == null) return ids;
                folder = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderToDo) as Outlook.Folder;
                if (folder == null) return ids;
                table = folder.GetTable(filter);
                if (table == null) return ids;
                Outlook.Columns columns = null;
                try
                {
                    columns = table.Columns;
                    // The table is narrowed to this single column before any row is read.
                    columns.RemoveAll();
                    columns.Add(DaslTaskId);
                }
                finally
                {
                    if (columns != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(columns);
                }
                while (!table.EndOfTable)
                {
                    Outlook.Row row = null;
                    try
                    {
                        row = table.GetNextRow();
                        // A null row ends the loop early, even if EndOfTable has not been reached.
                        if (row == null) break;
                        var value = row[DaslTaskId] as byte[];
                        // Rows without a byte-array value are skipped. Bytes 0x0A, 0x1B become
                        // "0A-1B" and then "0A1B", in upper case.
                        if (value != null) ids.Add(BitConverter.ToString(value).Replace("-", string.Empty));
                    }
                    finally { if (row != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(row); }
                }
            }
            finally
            {
                // Objects are released in the reverse of the order they were obtained.
                if (table != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(table);
                if (folder != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                if (store != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(store);
            }
            return ids;
        }
        /// <summary>
        /// Opens one item by entry id and maps it to an OutlookTask. The account and task set come
        /// from the caller's callbacks, which default to null and 0 when absent. Items that are
        /// neither tasks nor mail, failed opens and failed reads all return null, with the failure
        /// logged at verbose level.
        /// </summary>
        public OutlookTask ReadTaskById(string entryId, Func<object, string> accountFor, Func<object, int> taskSetFor)
        {
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return null;
            object item = null;
            try { item = _outlook.Session.GetItemFromID(entryId); }
            catch (Exception ex) { Logger.LogVerbose("Could not open item " + entryId + ": " + ex.Message); return null; }
            if (item == null) return null;
            try
            {
                var account = accountFor?.Invoke(item);
                var taskSetId = taskSetFor?.Invoke(item) ?? 0;
                if (item is Outlook.TaskItem ti) return CreateOutlookTask(ti, account, taskSetId);
                if (item is Outlook.MailItem mi) return CreateOutlookTask(mi, account, taskSetId);
            }
            catch (Exception ex) { Logger.LogVerbose("Could not read task " + entryId + ": " + ex.Message); }
            finally { if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(item); }
            return null;
        }

        /// <summary>
        /// Convert an Outlook task or mail item into an OutlookTask.
        /// </summary>
        public static OutlookTask ReadTask(object item, string accountEntryId, int taskSetId)
        {
            // The caller keeps ownership of the item; nothing is released here.
            if (item is Outlook.TaskItem ti)   return CreateOutlookTask(ti, accountEntryId, taskSetId);
            if (item is Outlook.MailItem mi)   return CreateOutlookTask(mi, accountEntryId, taskSetId);
            return null;
        }
        private static OutlookTask CreateOutlookTask(Outlook.TaskItem taskItem,
                                                                string accountEntryId, int taskSetId)
        {
            // Any date whose year is 2100 or later is read as "not set".
            const int PostEpoch = 2100;
            // The returned numbers are nullable and follow the requested order: index 0 is
            // intensity and index 1 is recorded work.
            var numbers = PropertyReads.ReadInts(taskItem, new[]
            {
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Intensity",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecorded",
            });
            // The reminder is used only when it is set and before 2100. Otherwise, accounts known
            // not to support reminders fall back to the shadow copy, and all others get null.
            // CreatedDate falls back to DateTime.MinValue when the creation time is unusable.
            var t = new OutlookTask
            {
                Id               = taskItem.EntryID,
                Title            = string.IsNullOrWhiteSpace(taskItem.Subject) ? "(Untitled)" : taskItem.Subject,
                Category         = taskItem.Categories ?? string.Empty,
                EstimatedMinutes = taskItem.TotalWork,
                Priority         = (int)taskItem.Importance,
                Intensity        = numbers[0],
                Status           = (int)taskItem.Status,
                // Never set means post-epoch, and that is "not set", not a deadline.
                ReminderTime     = taskItem.ReminderSet && taskItem.ReminderTime.Year < PostEpoch
                                    ? taskItem.ReminderTime
                                    : (ReminderSupport.IsKnownUnsupported(accountEntryId)
                                        ? ReminderSupport.ReadShadow(taskItem)
                                        : (DateTime?)null),
                CreatedDate      = FirstUsableDate(taskItem.CreationTime) ?? DateTime.MinValue,
                Type             = OutlookTaskType.Todo,
                Private          = taskItem.Sensitivity != Outlook.OlSensitivity.olNormal,
                TaskSetId        = taskSetId,
                AccountEntryId   = accountEntryId,
                DateCompleted    = (taskItem.DateCompleted.Year < PostEpoch ? taskItem.DateCompleted.Date : (DateTime?)null),
                LastModified     = taskItem.LastModificationTime,
                Recurring        = taskItem.IsRecurring,
            };
            // Unset start and due dates become DateTime.MinValue, while an unset completion date
            // above is null.
            t.StartDate      = taskItem.StartDate.Year < PostEpoch ? taskItem.StartDate.Date : DateTime.MinValue;
            t.DueDate        = taskItem.DueDate.Year < PostEpoch ? taskItem.DueDate.Date : DateTime.MinValue;
            // The texts follow the requested order: contacts, task key, then the date work was
            // recorded.
            var texts = ReadValues(taskItem, new[]
            {
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Contacts",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-TaskKey",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecordedOn",
            });
            t.DeclaredContacts = ContactList.Parse(AsText(texts[0]));
            t.TaskKey = AsText(texts[1]);
            // Missing or negative recorded work becomes 0; for example, -15 becomes 0 and 40 stays
            // 40.
            t.RecordedMinutes = Math.Max(0, numbers[1] ?? 0);
            t.RecordedOn = AsLocalDate(texts[2]);
            return t;
        }

        /// <summary>Flagged mail, mapped to a task.</summary>
        private static OutlookTask CreateOutlookTask(Outlook.MailItem mailItem,
                                                                string accountEntryId, int taskSetId)
        {
            const int PostEpoch = 2100;
            // The numbers follow this order: duration, intensity, status, recorded work. A missing
            // duration or status becomes 0.
            var numbers = PropertyReads.ReadInts(mailItem, new[]
            {
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Duration",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Intensity",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Status",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecorded",
            });
            // A mail with no ReceivedByName is typed as sent mail, and that type later decides how
            // ReadMailPeople reads participants. CreatedDate takes the first usable of received,
            // sent and creation times.
            var t = new OutlookTask
            {
                Id               = mailItem.EntryID,
                // An empty subject is titled "(No subject)", as Outlook shows it.
                Title            = string.IsNullOrWhiteSpace(mailItem.Subject) ? "(No subject)" : mailItem.Subject,
                Category         = mailItem.Categories ?? string.Empty,
                SenderName       = mailItem.SenderName,
                EstimatedMinutes = numbers[0] ?? 0,
                Priority         = (int)mailItem.Importance,
                Intensity        = numbers[1],
                Status           = numbers[2] ?? 0,
                // A reminder is included only when not "post epoch"
                ReminderTime     = mailItem.ReminderSet && mailItem.ReminderTime.Year < PostEpoch
                                    ? mailItem.ReminderTime
                                    : (ReminderSupport.IsKnownUnsupported(accountEntryId)
                                        ? ReminderSupport.ReadShadow(mailItem)
                                        : (DateTime?)null),
                CreatedDate      = FirstUsableDate(mailItem.ReceivedTime, mailItem.SentOn, mailItem.CreationTime) ?? DateTime.MinValue,
                Type             = mailItem.ReceivedByName == null ? OutlookTaskType.SentEmail : OutlookTaskType.Email,
                Private          = mailItem.Sensitivity != Outlook.OlSensitivity.olNormal,
                TaskSetId        = taskSetId,
                AccountEntryId   = accountEntryId,
                DateCompleted    = mailItem.TaskCompletedDate.Year < PostEpoch ? mailItem.TaskCompletedDate.Date : (DateTime?)null,
                LastModified     = mailItem.LastModificationTime,
            };
            // The stored status is reconciled with the completion date and the task flag.
            t.Status = MailTaskStatus.Reconcile(t.Status, t.DateCompleted, mailItem.IsMarkedAsTask);
            // These use the mail's task dates, with the same 2100 cutoff and MinValue fallback as
            // for tasks.
            t.StartDate      = mailItem.TaskStartDate.Year < PostEpoch ? mailItem.TaskStartDate.Date : DateTime.MinValue;
            t.DueDate        = mailItem.TaskDueDate.Year < PostEpoch ? mailItem.TaskDueDate.Date : DateTime.MinValue;
            // The first two texts feed ReadMailPeople as one fallback address: the first when
            // present, otherwise the second.
            var texts = ReadValues(mailItem, new[]
            {
                "http://schemas.microsoft.com/mapi/proptag/0x5D01001F",
                "http://schemas.microsoft.com/mapi/proptag/0x5D02001F",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Contacts",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecordedOn",
            });
            t.DeclaredContacts = ContactList.Parse(AsText(texts[2]));
            // As for tasks, missing or negative recorded work becomes 0.
            t.RecordedMinutes = Math.Max(0, numbers[3] ?? 0);
            t.RecordedOn = AsLocalDate(texts[3]);
            // The participant reading depends on Type, so it must come after the initializer has
            // set it.
            t.Participants = ReadMailPeople(mailItem, t.Type == OutlookTaskType.SentEmail, AsText(texts[0]) ?? AsText(texts[1]));
            return t;
        }

        /// <summary>
        /// Who a message involves, resolved from its SMTP address properties; empty when
        /// there is no message or it cannot be read.
        /// </summary>
        public static IReadOnlyList<ContactRef> PeopleOf(Outlook.MailItem mail)
        {
            // A null mail gives an empty list, not null, so callers can enumerate the result
            // directly.
            if (mail == null) return System.Array.Empty<ContactRef>();
            try
            {
                // As in the mail mapping, a missing ReceivedByName marks the message as sent.
                var isSent = mail.ReceivedByName == null;
                var strings = ReadStrings(mail, new[]
                {
                    "http://schemas.microsoft.com/mapi/proptag/0x5D01001F",
                    "http://schemas.microsoft.com/mapi/proptag/0x5D02001F",
                });
                // The first address is preferred; the second is used only when the first is null.
                return ReadMailPeople(mail, isSent, strings[0] ?? strings[1]);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read who a message is with: " + ex.Message);
                // Any failure while reading gives an empty list and a verbose log line.
                return System.Array.Empty<ContactRef>();
            }
        }
    }
}

/*
 * Reads the To-Do folder of one Outlook store into OutlookTask objects through a MAPI table, and
 * resolves single items so callers can write to them. ReadTasksForAccount finds the store with
 * LookupStoreForAccount and opens a filtered table with OpenTaskTable and AddTaskTableColumns.
 * When progress is wanted it first counts the matches with CountMatching, then turns each row into
 * a task through CreateOutlookTask, which sends task-class rows and mail-like rows to separate
 * builders. The row helpers turn loosely typed cells into strings, ints, bools and dates and
 * swallow read failures, so a refused or empty column gives a default instead of ending the load.
 * COM objects taken here are released with Marshal.ReleaseComObject in finally blocks, and
 * ReadTasksForAccount releases the store, folder and table it obtained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// Resolves the MAPI store behind a settings account entry id.
        /// Returns null when the id does not belong to a reachable store.
        /// </summary>
        public Outlook.Store LookupStoreForAccount(string storeEntryId)
        {
            // The matching store is returned without being released, so the caller owns it and
            // must release it; ReadTasksForAccount does this in its finally block.
            Outlook.Store foundStore = null;
            // With no Outlook application object there are no stores to search, so the lookup
            // returns null before touching the session.
            if (_outlook == null)
            {
                return null;
            }

            Outlook.NameSpace session = null;
            Outlook.Stores stores = null;
            try
            {
                session = _outlook.Session;
                if (session == null)
                {
                    return null;
                }

                stores = session.Stores;
                if (stores == null)
                {
                    return null;
                }

                foreach (Outlook.Store store in stores)
                {
                    // Store ids are compared case-insensitively, and the loop breaks on the first
                    // match, so later stores are neither examined nor released here.
                    if (string.Compare(store.StoreID, storeEntryId, true) == 0)
                    {
                        foundStore = store;
                        break;
                    }

                    // Each non-matching store is released as soon as it has been checked; the
                    // match skips this line through break and stays alive for the caller.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(store);
                }
            }
            finally
            {
                // The Stores collection and the session are released whether or not a store was
                // found, including on the early returns above.
                if (stores != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(stores);
                }

                if (session != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
                }
            }

            return foundStore;
        }

        /// <summary>
        /// Reads tasks for one account. When progress is wanted, the total is counted first with a
        /// separate restriction over the same folder, so the loading bar knows the real figure from
        /// the start.
        /// </summary>
        public IReadOnlyList<OutlookTask> ReadTasksForAccount(
            string accountEntryId,
            int taskSetId,
            string filter,
            Action<int, int> onProgress = null,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // This list is what each return hands back, so a store that cannot be found or a To-Do
            // folder that yields no table gives an empty result rather than null.
            List<OutlookTask> tasks = new List<OutlookTask>();
            Outlook.Store store = null;
            Outlook.Folder folder = null;
            Outlook.Table table = null;

            try
            {
                store = LookupStoreForAccount(accountEntryId);
                if (store == null)
                {
                    return tasks;
                }

                ReminderSupport.StoreSupportsReminders(store);

                // OpenTaskTable sets folder through the out parameter and clears it when it has
                // already released it, so the finally block below releases only what is still
                // held.
                table = OpenTaskTable(store, filter, out folder);
                if (table == null)
                {
                    return tasks;
                }

                // total stays 0 when no callback is given, and CountMatching also returns 0 when
                // counting fails, so a callback can receive a total of 0 while rows keep arriving.
                int total = 0;
                if (onProgress != null)
                {
                    // The count comes from a separate Items.Restrict over the same filter, so it
                    // can differ from rowsRead if the folder changes between the two reads.
                    total = CountMatching(folder, filter);
                }

                int rowsRead = 0;
                int skippedNoEntryId = 0;
                int skippedUnrecognized = 0;
                if (onProgress != null)
                {
                    onProgress(0, total);
                }

                // Cancellation is checked before each row; a cancelled read stops, still sends the
                // final progress report below, and returns the tasks built so far.
                while (!table.EndOfTable)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    Outlook.Row row = null;
                    try
                    {
                        row = table.GetNextRow();
                        if (row == null)
                        {
                            break;
                        }

                        // rowsRead counts every row fetched, including rows skipped below, so
                        // progress follows table position rather than tasks kept. If
                        // ProgressRowInterval were 50 and the table held 120 rows, the callback
                        // would see 0, 50, 100 and then 120 from the final report.
                        rowsRead++;
                        if (onProgress != null && rowsRead % ProgressRowInterval == 0)
                        {
                            onProgress(rowsRead, total);
                        }

                        // Rows whose long-term entry id cell is not a byte array are skipped here,
                        // because EntryIdFrom casts that cell to byte[] without checking when it
                        // builds the task id.
                        object entryIdValue = row["http://schemas.microsoft.com/mapi/proptag/0x66700102"];
                        if (!(entryIdValue is byte[]))
                        {
                            skippedNoEntryId++;
                            Logger.LogVerbose($"Task read skipped a row with no long-term entry id: '{row["Subject"]}'.");
                            continue;
                        }

                        OutlookTask outlookTask = CreateOutlookTask(row, accountEntryId, taskSetId);
                        if (outlookTask != null)
                        {
                            tasks.Add(outlookTask);
                        }
                        else
                        {
                            // Rows that are neither tasks nor flagged mail are declined, but logged.
                            skippedUnrecognized++;
                            Logger.LogVerbose($"Task read skipped a row that is neither a task nor flagged mail: '{row["Subject"]}' ({row["MessageClass"]}).");
                        }
                    }
                    finally
                    {
                        // Each row is released in this inner finally, including on the continue
                        // path, so skipped rows do not hold COM references until the table is
                        // released.
                        if (row != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(row);
                        }
                    }
                }

                // The final report carries the real row count, so the last partial interval and a
                // cancelled read still reach the callback.
                if (onProgress != null)
                {
                    onProgress(rowsRead, total);
                }

                // The summary is logged only when something was skipped; a read that kept every
                // row logs nothing here.
                if (skippedNoEntryId > 0 || skippedUnrecognized > 0)
                {
                    Logger.LogInfo(
                        $"Task read returned {tasks.Count} of {rowsRead} row(s): " +
                        $"{skippedNoEntryId} had no long-term entry id, {skippedUnrecognized} were neither tasks nor flagged mail.");
                }
            }
            finally
            {
                // Release runs in reverse order of acquisition: table, then folder, then store.
                if (table != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(table);
                }

                if (folder != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                }

                if (store != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(store);
                }
            }

            return tasks;
        }

        /// <summary>
        /// How many rows the same restriction will deliver, counted with Items.Restrict.
        /// Best-effort: on any failure it returns 0 rather than failing the load.
        /// </summary>
        private static int CountMatching(Outlook.Folder folder, string filter)
        {
            Outlook.Items items = null;
            Outlook.Items matching = null;
            try
            {
                // A null folder or a null Items collection counts as zero.
                items = folder?.Items;
                if (items == null)
                {
                    return 0;
                }

                // With no filter, the whole folder's item count is returned, which is what an
                // unfiltered table would deliver.
                if (string.IsNullOrEmpty(filter))
                {
                    return items.Count;
                }

                // Restrict yields a second collection, which the finally block releases along with
                // items.
                matching = items.Restrict(filter);
                return matching?.Count ?? 0;
            }
            catch (Exception ex)
            {
                // Any failure, such as a filter that Items.Restrict rejects, is logged at verbose
                // level and counted as zero so the load itself continues.
                Logger.LogVerbose("Could not count the task folder: " + ex.Message);
                return 0;
            }
            finally
            {
                if (matching != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(matching);
                }

                if (items != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
                }
            }
        }

        /// <summary>
        /// Opens a table over the store's To-Do folder with the columns the task read needs. The
        /// folder is handed back so the caller can release it after the table.
        /// </summary>
        private Outlook.Table OpenTaskTable(Outlook.Store store, string filter, out Outlook.Folder folder)
        {
            // folder is assigned before any early return so the out parameter always has a value;
            // the caller releases it after the table.
            folder = null;
            if (store == null)
            {
                return null;
            }

            // The To-Do folder is used, so the table can hold flagged mail as well as task items,
            // which is why CreateOutlookTask handles both kinds of row.
            folder = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderToDo) as Outlook.Folder;
            if (folder == null)
            {
                return null;
            }

            // Type.Missing leaves the table-contents argument at its default.
            Outlook.Table table = folder.GetTable(filter, Type.Missing);
            if (table == null)
            {
                // When no table comes back the folder is released here and set to null, so the
                // caller's finally block does not release it a second time.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                folder = null;
                return null;
            }

            Outlook.Columns columns = null;
            try
            {
                // Columns is a COM object of its own; it is released once the columns are added,
                // and the table keeps the added columns.
                columns = table.Columns;
                AddTaskTableColumns(columns);
            }
            finally
            {
                if (columns != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(columns);
                }
            }

            return table;
        }

        /// <summary>
        /// Optional columns are added one at a time inside their own guard, so a column Outlook
        /// refuses leaves the rest of the table read usable.
        /// </summary>
        private static void AddTaskTableColumns(Outlook.Columns columns)
        {
            if (columns == null)
            {
                return;
            }

            // Columns added without a guard are required: if Outlook refuses one, the exception
            // leaves OpenTaskTable and ends the read. The long-term entry id column matters most,
            // because the skip test in ReadTasksForAccount and every task id depend on it.
            columns.Add("http://schemas.microsoft.com/mapi/proptag/0x66700102");
            columns.Add("MessageClass");
            columns.Add("Subject");
            columns.Add("Categories");
            columns.Add("TotalWork");
            // 0 = olImportanceLow, 1 = olImportanceNormal, 2 = olImportanceHigh.
            columns.Add("Importance");
            columns.Add("Status");
            columns.Add("ReminderSet");
            columns.Add("ReminderTime");
            try
            {
                // The program's own properties are named by string with a type suffix, and the row
                // readers use the same full names, so a change to any name must be made in both
                // places. This one is the stored reminder used when Outlook's reminder is off or
                // out of range.
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Reminder/0x00000040");
            }
            catch
            {
                // Optional column.
            }

            columns.Add("CreationTime");
            columns.Add("Sensitivity");
            columns.Add("DateCompleted");
            columns.Add("LastModificationTime");
            try
            {
                // Of the guarded columns, only this recurrence flag logs its failure, at error
                // level; the others fail silently, and their cells then read as the helpers'
                // defaults.
                columns.Add("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/8126000B");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to add task recurrence column to the task table.", ex);
            }

            columns.Add("StartDate");
            columns.Add("DueDate");
            // These three named properties are read for mail rows as the flag start date, flag due
            // date and completion time; the first two also mark a row as mail in
            // HasMailIndicators.
            columns.Add("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81040040");
            columns.Add("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040");
            columns.Add("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/810F0040");

            // Mail-as-task columns.
            columns.Add("urn:schemas:httpmail:datereceived");
            // Whether this cell holds a string decides between Mail and SentEmail in
            // CreateMailItemOutlookTask, and a non-null value also counts as a mail indicator.
            columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0040001E");

            try
            {
                columns.Add("SentOn");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("ReceivedTime");
            }
            catch
            {
                // Received mail still has the httpmail:datereceived fallback.
            }

            try
            {
                // Intensity is read as a nullable int for both task and mail rows, so a row
                // without it keeps Intensity null.
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Intensity/0x00000003");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                // Duration and status stamped by the program stand in for TotalWork and Status on
                // mail rows, and either one marks a non-task row as mail.
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Duration/0x00000003");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Status/0x00000003");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Contacts/0x0000001F");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                // The task key is read as text only; a blank value becomes null through
                // GetRowString.
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-TaskKey/0x0000001F");
            }
            catch
            {
                // Optional column.
            }

            // The elapsed time the user has recorded against the task, in minutes, and when.
            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecorded/0x00000003");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecordedOn/0x00000040");
            }
            catch
            {
                // Optional column.
            }

            // Sender and recipient headers for the people on a mail.
            try
            {
                // These six header columns feed SenderName and MessagePeople.FromHeaders; a
                // refused one reads as null, and that header then adds nobody to the participants.
                columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/proptag/0x5D01001F");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/proptag/0x5D02001F");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0E04001F");
            }
            catch
            {
                // Optional column.
            }

            try
            {
                columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0E03001F");
            }
            catch
            {
                // Optional column.
            }
        }

        private static OutlookTask CreateOutlookTask(Outlook.Row row, string accountEntryId, int taskSetId)
        {
            if (row == null)
            {
                return null;
            }

            // A MessageClass that is not a string becomes empty, which never matches IPM.Task, so
            // that row is judged by its mail indicators alone.
            string messageClass = row["MessageClass"] as string ?? string.Empty;
            // The case-insensitive prefix test also accepts derived classes such as
            // IPM.Task.Custom as task items.
            bool isTaskItem = messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase);

            if (isTaskItem)
            {
                return CreateTaskItemOutlookTask(row, accountEntryId, taskSetId);
            }
            // A non-task row with no mail indicators returns null, which ReadTasksForAccount
            // counts as unrecognized.
            if (!HasMailIndicators(row))
            {
                return null;
            }
            return CreateMailItemOutlookTask(row, accountEntryId, taskSetId);
        }

        private static OutlookTask CreateTaskItemOutlookTask(Outlook.Row row, string accountEntryId, int taskSetId)
        {
            // Outlook's reminder is used only when ReminderSet is true and its year is below 2100;
            // otherwise the program's own reminder property, stored in UTC, is converted to local
            // time. For example, ReminderSet false with a valid ReminderTime still falls back to
            // the stored property.
            DateTime? reminderTime = GetRowDateTime(row, "ReminderTime");
            bool reminderSet = GetRowBool(row, "ReminderSet");
            // Task items take estimate and status from Outlook's TotalWork and Status fields and
            // their creation date from CreationTime alone; start and due dates use
            // DateTime.MinValue for none, and SenderName and Participants are not set for task
            // items.
            var task = new OutlookTask
            {
                Id = EntryIdFrom(row),
                Title = NormalizeTitle(row["Subject"] as string, "(Untitled)"),
                Category = row["Categories"] as string ?? string.Empty,
                EstimatedMinutes = GetRowInt(row, "TotalWork"),
                Priority = GetRowInt(row, "Importance"),
                Intensity = GetRowNullableInt(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Intensity/0x00000003"),
                Status = GetRowInt(row, "Status"),
                ReminderTime = reminderSet && reminderTime.HasValue && reminderTime.Value.Year < 2100
                    ? reminderTime
                    : OutlookProperties.TableUtcToLocal(GetRowDateTime(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Reminder/0x00000040")),
                CreatedDate = FirstUsableDate(GetRowDateTime(row, "CreationTime")) ?? DateTime.MinValue,
                Type = OutlookTaskType.Todo,
                Private = GetRowInt(row, "Sensitivity") != 0,
                TaskSetId = taskSetId,
                AccountEntryId = accountEntryId,
                DateCompleted = OutlookProperties.NoDateToNull(GetRowDateTime(row, "DateCompleted")),
                LastModified = GetRowDateTime(row, "LastModificationTime") ?? DateTime.MinValue,
                Recurring = GetRowBool(row, "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/8126000B"),
                StartDate = OutlookProperties.NoDateToNull(GetRowDateTime(row, "StartDate")) ?? DateTime.MinValue,
                DueDate = OutlookProperties.NoDateToNull(GetRowDateTime(row, "DueDate")) ?? DateTime.MinValue,
                DeclaredContacts = MyPA.Contacts.ContactList.Parse(GetRowString(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Contacts/0x0000001F")),
                TaskKey = GetRowString(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-TaskKey/0x0000001F")
            };
            // Recorded work is read after the initializer because it assigns two more fields on
            // the built task.
            ReadRecordedWork(row, task);
            return task;
        }

        private static OutlookTask CreateMailItemOutlookTask(Outlook.Row row, string accountEntryId, int taskSetId)
        {
            // The reminder is chosen by the same rule as for task items.
            DateTime? reminderTime = GetRowDateTime(row, "ReminderTime");
            bool reminderSet = GetRowBool(row, "ReminderSet");

            // CreatedDate takes the first of received time, the UTC received header converted to
            // local, sent time and creation time whose year lies from 1900 through 2099.
            // DateCompleted prefers the flag completion property, converted from UTC, over the
            // plain DateCompleted field.
            var task = new OutlookTask
            {
                Id = EntryIdFrom(row),
                Title = NormalizeTitle(row["Subject"] as string, "(No subject)"),
                Category = row["Categories"] as string ?? string.Empty,
                SenderName = GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F"),
                EstimatedMinutes = GetRowInt(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Duration/0x00000003"),
                Priority = GetRowInt(row, "Importance"),
                Intensity = GetRowNullableInt(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Intensity/0x00000003"),
                Status = GetRowInt(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Status/0x00000003"),
                ReminderTime = reminderSet && reminderTime.HasValue && reminderTime.Value.Year < 2100
                    ? reminderTime
                    : OutlookProperties.TableUtcToLocal(GetRowDateTime(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Reminder/0x00000040")),
                CreatedDate = FirstUsableDate(
                                  GetRowDateTime(row, "ReceivedTime"),
                                  OutlookProperties.TableUtcToLocal(GetRowDateTime(row, "urn:schemas:httpmail:datereceived")),
                                  GetRowDateTime(row, "SentOn"),
                                  GetRowDateTime(row, "CreationTime")) ?? DateTime.MinValue,
                Type = row["http://schemas.microsoft.com/mapi/proptag/0x0040001E"] is string ? OutlookTaskType.Mail : OutlookTaskType.SentEmail,
                Private = GetRowInt(row, "Sensitivity") != 0,
                TaskSetId = taskSetId,
                AccountEntryId = accountEntryId,
                LastModified = GetRowDateTime(row, "LastModificationTime") ?? DateTime.MinValue,
                DateCompleted = OutlookProperties.NoDateToNull(OutlookProperties.TableUtcToLocal(GetRowDateTime(row, "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/810F0040")))
                                ?? OutlookProperties.NoDateToNull(GetRowDateTime(row, "DateCompleted"))
            };
            // Status is reconciled after the initializer because it needs DateCompleted, which is
            // assigned in that same initializer and cannot be read from inside it.
            task.Status = MailTaskStatus.Reconcile(task.Status, task.DateCompleted, true);
            // A flagged mail keeps its follow-up dates in the flag properties; the task fields are
            // only the fallback.
            task.StartDate = OutlookProperties.NoDateToNull(GetRowDateTime(row, "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81040040")) ?? OutlookProperties.NoDateToNull(GetRowDateTime(row, "StartDate")) ?? DateTime.MinValue;
            task.DueDate = OutlookProperties.NoDateToNull(GetRowDateTime(row, "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040")) ?? OutlookProperties.NoDateToNull(GetRowDateTime(row, "DueDate")) ?? DateTime.MinValue;

            // The Type chosen above is passed as the sent flag, followed by the sender, three
            // recipient header strings and two further header strings.
            task.Participants = MyPA.Contacts.MessagePeople.FromHeaders(
                task.Type == OutlookTaskType.SentEmail,
                GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F"),
                new[]
                {
                    GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x5D01001F"),
                    GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x5D02001F"),
                    GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F")
                },
                GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x0E04001F"),
                GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x0E03001F"));

            // Declared contacts are parsed from the program's own contacts property, the same one
            // task items use.
            task.DeclaredContacts = MyPA.Contacts.ContactList.Parse(GetRowString(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Contacts/0x0000001F"));
            ReadRecordedWork(row, task);
            return task;
        }

        /// <summary>
        /// Work recorded against the task in the program's own properties rather than in Outlook's
        /// TimeSpent. Zero when none has been recorded, which is not an error.
        /// </summary>
        private static void ReadRecordedWork(Outlook.Row row, OutlookTask task)
        {
            // An absent value becomes 0 and a negative stored value is clamped to 0, so -15 reads
            // as 0 while 45 stays 45; RecordedOn is stored in UTC and converted to local.
            task.RecordedMinutes = Math.Max(0, GetRowNullableInt(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecorded/0x00000003") ?? 0);
            task.RecordedOn = OutlookProperties.TableUtcToLocal(GetRowDateTime(row, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-WorkRecordedOn/0x00000040"));
        }

        /// <summary>
        /// Reads one DASL-named table cell as text, null when it is unset or empty.
        /// </summary>
        private static string GetRowString(Outlook.Row row, string columnName)
        {
            if (row == null)
            {
                return null;
            }

            try
            {
                // Cells that are not strings, and blank or whitespace-only text, become null; a
                // read that throws also gives null through the catch.
                var value = row[columnName] as string;
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A non-task row counts as mail to plan when it has a sender, a received date, a follow-up
        /// flag date, or a duration or status stamped on it by the program.
        /// </summary>
        private static bool HasMailIndicators(Outlook.Row row)
        {
            if (row == null)
            {
                return false;
            }

            try
            {
                // The checks return on the first hit; if a read throws before any hit, the catch
                // makes the row not mail.
                if (row["http://schemas.microsoft.com/mapi/proptag/0x0040001E"] != null)
                {
                    return true;
                }

                if (GetRowDateTime(row, "urn:schemas:httpmail:datereceived").HasValue)
                {
                    return true;
                }

                if (GetRowDateTime(row, "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81040040").HasValue)
                {
                    return true;
                }

                if (GetRowDateTime(row, "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040").HasValue)
                {
                    return true;
                }

                // These column names carry the same type suffix as the ones added to the table.
                object duration = row["http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Duration/0x00000003"];
                // DBNull is rejected as well as null, so only a value actually stamped on the item
                // marks the row as mail.
                if (duration != null && !(duration is DBNull))
                {
                    return true;
                }

                object status = row["http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Status/0x00000003"];
                if (status != null && !(status is DBNull))
                {
                    return true;
                }
            }
            catch
            {
                // An unreadable row is quietly not a task.
            }

            return false;
        }

        // ---- table row helpers ----

        private static string EntryIdFrom(Outlook.Row row)
        {
            // BitConverter gives dash-separated uppercase hex, so bytes 0x0A and 0xFF become
            // "0A-FF" and then "0AFF". The cast throws when the cell is not a byte array, so
            // callers must check the cell first, as ReadTasksForAccount does.
            return BitConverter.ToString((byte[])row["http://schemas.microsoft.com/mapi/proptag/0x66700102"]).Replace("-", string.Empty);
        }

        private static string NormalizeTitle(string title, string fallback)
        {
            // Whitespace-only subjects also take the fallback, so a subject of two spaces shows as
            // "(Untitled)" or "(No subject)".
            return string.IsNullOrWhiteSpace(title) ? fallback : title;
        }

        private static bool GetRowBool(Outlook.Row row, string columnName)
        {
            if (row == null)
            {
                return false;
            }

            try
            {
                // Accepts bool, int or short, and strings parsed as true/false or as integers; "1"
                // fails bool.TryParse and then reads as true through int.TryParse. Null, DBNull,
                // other types and read failures all give false.
                object value = row[columnName];
                if (value is bool)
                {
                    return (bool)value;
                }

                if (value is int)
                {
                    return (int)value != 0;
                }

                if (value is short)
                {
                    return (short)value != 0;
                }

                if (value is string && bool.TryParse((string)value, out bool parsed))
                {
                    return parsed;
                }

                if (value is string && int.TryParse((string)value, out int parsedInt))
                {
                    return parsedInt != 0;
                }
            }
            catch
            {
                // Treat an unreadable boolean as false.
            }

            return false;
        }

        private static int GetRowInt(Outlook.Row row, string columnName)
        {
            if (row == null)
            {
                return 0;
            }

            try
            {
                // Null and DBNull read as 0, so callers cannot tell an unset cell from a stored 0;
                // GetRowNullableInt keeps that difference.
                object value = row[columnName];
                if (value == null || value is DBNull)
                {
                    return 0;
                }

                if (value is int)
                {
                    return (int)value;
                }

                if (value is short)
                {
                    return (short)value;
                }

                if (value is long)
                {
                    return (int)(long)value;
                }

                // Floating values are truncated toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
                if (value is double)
                {
                    return (int)(double)value;
                }

                if (value is float)
                {
                    return (int)(float)value;
                }

                // A decimal outside the int range makes this cast throw OverflowException, which
                // the catch turns into 0.
                if (value is decimal)
                {
                    return (int)(decimal)value;
                }

                if (value is string stringValue && int.TryParse(stringValue, out int parsed))
                {
                    return parsed;
                }
            }
            catch
            {
                // Treat an unreadable integer as zero.
            }

            return 0;
        }

        private static int? GetRowNullableInt(Outlook.Row row, string columnName)
        {
            if (row == null)
            {
                return null;
            }

            try
            {
                object value = row[columnName];
                // Conversions match GetRowInt, but unset, unconvertible or unreadable cells give
                // null, which lets Intensity stay absent and lets ReadRecordedWork pick its own
                // default.
                if (value == null || value is DBNull)
                {
                    return null;
                }

                if (value is int)
                {
                    return (int)value;
                }

                if (value is short)
                {
                    return (short)value;
                }

                if (value is long)
                {
                    return (int)(long)value;
                }

                if (value is double)
                {
                    return (int)(double)value;
                }

                if (value is float)
                {
                    return (int)(float)value;
                }

                if (value is decimal)
                {
                    return (int)(decimal)value;
                }

                if (value is string s && int.TryParse(s, out int parsed))
                {
                    return parsed;
                }
            }
            catch
            {
                // Treat an unreadable integer as absent.
            }

            return null;
        }

        /// <summary>
        /// The first candidate that falls between 1900 and 2099; unset dates and out-of-range
        /// placeholders are skipped.
        /// </summary>
        internal static DateTime? FirstUsableDate(params DateTime?[] candidates)
        {
            // A null params array is treated as empty and gives null. Candidates are tried in
            // order, so for null, then a year-4501 value, then a year-2015 value, the third is
            // returned.
            foreach (DateTime? candidate in candidates ?? Array.Empty<DateTime?>())
            {
                if (candidate.HasValue && candidate.Value.Year >= 1900 && candidate.Value.Year < 2100)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static DateTime? GetRowDateTime(Outlook.Row row, string columnName)
        {
            if (row == null)
            {
                return null;
            }

            try
            {
                object value = row[columnName];
                // DateTime cells are returned unchanged with no time-zone conversion; callers wrap
                // UTC-stored properties in TableUtcToLocal themselves.
                if (value is DateTime dateTime)
                {
                    return dateTime;
                }

                // String cells are parsed with DateTime.TryParse, which uses the current culture.
                if (value is string stringValue && DateTime.TryParse(stringValue, out DateTime parsed))
                {
                    return parsed;
                }
            }
            catch
            {
                // Treat an unreadable date as absent.
            }

            return null;
        }

        // ---------------------------------------------- commit (destructive) ----------------------------------------------

        /// <summary>
        /// Resolves an Outlook item by id and hands it to the caller. Resolving once per item means
        /// the guard the caller supplies, and every write, act on the same instance.
        /// </summary>
        public bool WithTaskItem(string entryId, Action<object> action)
        {
            // A null action is a caller error and throws; every other failure below returns false
            // instead.
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            if (string.IsNullOrEmpty(entryId) || _outlook == null)
            {
                return false;
            }

            object item = null;
            try
            {
                // Any exception while resolving the id returns false without logging.
                item = _outlook.Session.GetItemFromID(entryId);
            }
            catch
            {
                return false;
            }

            if (item == null)
            {
                return false;
            }

            try
            {
                // The item is released in the finally block as soon as the action returns, so the
                // action must not keep the reference for later use.
                action(item);
                return true;
            }
            // COMException only: a programming error in a write step should surface rather than be
            // reported as Outlook refusing the update.
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM exceptions are caught; any other exception from the action propagates
                // after the item is released.
                Logger.LogError($"Outlook refused an update to '{SafeSubject(item)}'.", ex);
                return false;
            }
            finally
            {
                // IsComObject keeps ReleaseComObject from being called on an item that is not a
                // COM wrapper.
                if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                }
            }
        }
    }
}

using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Newtonsoft.Json;
using MyPA.Planning;
using System;
using System.Collections.Generic;
using System.Linq;
using OlTaskStatus = Microsoft.Office.Interop.Outlook.OlTaskStatus;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;

namespace MyPA
{
    public partial class Planner
    {
        private void IngestChangedTasks(Microsoft.Office.Interop.Outlook.Store store, PlannerAccountInfo account,
            string scopeFilter, SweepResult result)
        {
            // The watermark trails real time by a few minutes: a provider stamps its own time, and one
            // running behind would otherwise hide a task it changed since the last read.
            DateTime watermark = _store.Watermark(account.EntryId);
            // MinValue means no read has happened for this account yet, so the full scope is read
            // rather than subtracting the slack, which would underflow DateTime.
            DateTime modifiedSince = watermark == DateTime.MinValue
                ? DateTime.MinValue
                : watermark - SweepWatermarkSlack;

            // On a first read the scope filter goes out unchanged; afterwards it is wrapped in
            // brackets so its ORs bind before the added AND.
            string filter = modifiedSince == DateTime.MinValue
                ? scopeFilter
                : $"({scopeFilter}) AND [LastModificationTime]>='{JetDate(modifiedSince)}'";

            int read = 0;
            int invalidated = 0;
            foreach (var outlookTask in Outlook.ReadTasksForAccount(account.EntryId, account.TaskSetId, filter))
            {
                // Rows without an id cannot be matched to a store entry, so they are neither
                // counted nor ingested.
                if (string.IsNullOrEmpty(outlookTask.Id)) continue;

                read++;
                // One invalidating change is enough to mark the whole plan for rebuilding; the
                // count only feeds the log line.
                if (_store.IngestFromOutlook(outlookTask) == ChangeImpact.Invalidating)
                {
                    invalidated++;
                    result.PlanInvalidated = true;
                }
                result.Ingested++;
            }

            if (read > 0)
                Logger.LogInfo($"Sweep read {read} task(s) modified since {modifiedSince:g} for {account.DisplayName}, " +
                               $"{invalidated} of them changing the plan.");
        }

        /// <summary>
        /// Looks for appointments added, moved or deleted outside this add-in since the last check,
        /// by comparing what is there with what was there before.
        /// </summary>
        private void SweepAppointments(PlannerAccountInfo account, SweepResult result)
        {
            if (string.IsNullOrEmpty(account?.EntryId)) return;

            DateTime dayStart = DateTime.Today;
            DateTime dayEnd = AppointmentHorizonEnd(dayStart);

            MAPIFolder calendar = null;
            try
            {
                calendar = OpenConfiguredCalendar(account.EntryId);
                if (calendar == null) return;

                AppointmentFingerprint current = Outlook.ReadAppointmentFingerprint(calendar, dayStart, dayEnd);
                // An unusable read leaves the stored fingerprint untouched, so the next good read
                // is still compared with the last good one.
                if (!current.IsUsable) return;

                // On the first check for an account, previous is the default value; DiffersFrom
                // and previous.Ids are read with that default, so the first sighting is compared
                // against it.
                _appointmentFingerprints.TryGetValue(account.EntryId, out AppointmentFingerprint previous);
                // The new fingerprint is stored before comparing, so the same change is reported
                // once, not on every sweep.
                _appointmentFingerprints[account.EntryId] = current;

                if (!current.DiffersFrom(previous)) return;

                Logger.LogInfo($"Sweep: the calendar for {account.EntryId} has changed " +
                               $"({previous.Ids.Count} appointment(s) to {current.Ids.Count}); re-reading it.");
                // Only marks the appointments stale; the re-read itself happens elsewhere.
                _store.MarkAppointmentsStale(account.EntryId);
                result.PlanInvalidated = true;
            }
            catch (Exception ex)
            {
                // A check that cannot complete is not a reason to re-read the calendar.
                Logger.LogError($"Could not check the calendar for {account.EntryId}.", ex);
            }
            finally
            {
                // The calendar COM object is released on every path, including the early returns
                // above.
                if (calendar != null) Marshal.ReleaseComObject(calendar);
            }
        }

        /// <summary>
        /// Drops store tasks the query no longer returns: moved into another folder, deleted, or no
        /// longer in scope.
        ///
        /// Provisional items are never removed for being unmatched, and nor are items with a local
        /// change still to be written back. Without that guard, a task created in the last few moments
        /// would be deleted before Outlook had finished giving it an identity.
        /// </summary>
        private void RemoveTasksNoLongerInScope(Microsoft.Office.Interop.Outlook.Store store,
            PlannerAccountInfo account, string scopeFilter, SweepResult result)
        {
            HashSet<string> seenIds = Outlook.ReadTaskIds(account.EntryId, scopeFilter);

            // Ids are compared without regard to case, as entry ids are everywhere else in this
            // class.
            var pendingIds = new HashSet<string>(
                _store.PendingWrites().Select(e => e.EntryId).Where(id => !string.IsNullOrEmpty(id)),
                StringComparer.OrdinalIgnoreCase);

            IReadOnlyList<string> toRemove = IdsToRemove(
                _store.TasksForAccount(account.EntryId), seenIds, pendingIds);
            if (toRemove.Count == 0) return;

            // Removal is tagged as coming from Outlook, so it is recorded as a change seen there
            // rather than a local one.
            _store.RemoveMany(toRemove, ChangeOrigin.Outlook);
            result.Removed += toRemove.Count;
            result.PlanInvalidated = true;
        }

        /// <summary>
        /// Which store tasks no longer belong in scope. Provisional items are never removed for being
        /// unmatched, and nor are items with a local change still to be written back: deleting either
        /// before Outlook has finished assigning an identity would lose the task.
        /// </summary>
        internal static IReadOnlyList<string> IdsToRemove(
            IEnumerable<OutlookTask> storeTasks, ISet<string> seenIds, ISet<string> pendingIds = null)
        {
            var removable = new List<string>();
            // A null seen-set means the id read gave nothing to compare against; nothing is
            // removed rather than everything.
            if (storeTasks == null || seenIds == null) return removable;

            foreach (OutlookTask storeTask in storeTasks)
            {
                if (string.IsNullOrEmpty(storeTask?.Id)) continue;
                if (OutlookDrain.IsProvisional(storeTask.Id)) continue;   // identity not assigned yet
                if (pendingIds != null && pendingIds.Contains(storeTask.Id)) continue;   // local change unsaved
                // The skip order matters only for clarity; any one of these guards keeps a task,
                // and only tasks failing all of them are removed.
                if (seenIds.Contains(storeTask.Id)) continue;
                removable.Add(storeTask.Id);
            }
            return removable;
        }

        /// <summary>
        /// Incomplete tasks, completed tasks modified since the start date, and completed meeting tasks
        /// modified up to 180 days before it.
        /// </summary>
        // A task filed under the meeting category alone, as the third clause of TaskScopeFilter
        // reads it.
        private static bool IsMeetingTask(OutlookTask task) =>
            task != null && string.Equals(task.Category?.Trim(), MeetingTaskCategory, StringComparison.OrdinalIgnoreCase);

        internal static string TaskScopeFilter(DateTime completedStart)
        {
            // Uses the date part only, so the time of day of completedStart never shifts the
            // window. Example: completedStart 10 June 15:30 gives a floor of 12 December the year
            // before.
            DateTime modifiedFloor = completedStart.Date.AddDays(-180);

            // Status 2 is OlTaskStatus.olTaskComplete. The query keeps every incomplete item
            // regardless of age; completed items are limited by last modification, not by
            // completion date, so ProcessLoadedTask still filters them by completion date
            // afterwards.
            return "[Status] <> 2 OR " +
                   $"([Status]=2 and [LastModificationTime]>='{OutlookPlanningGateway.JetDate(completedStart.Date)}') OR " +
                   $"([Status]=2 and [Categories]='Meetings' and [LastModificationTime]>='{OutlookPlanningGateway.JetDate(modifiedFloor)}')";
        }

        /// <summary>
        /// Explains why a particular item is, or is not, where it should be in the list. MyPA can only
        /// show items inside the To-Do search folder of a configured account.
        /// </summary>
        public string DiagnoseTaskVisibility(object item)
        {
            var report = new StringBuilder();
            if (item == null) return "Nothing selected.";

            string entryId = null, subject = null, storeId = null;
            int taskSetId = 0;

            try
            {
                // Read through dynamic binding so any Outlook item kind can be diagnosed; the
                // first failing property stops this block and leaves the later values null.
                entryId = (string)((dynamic)item).EntryID;
                subject = (string)((dynamic)item).Subject;

                report.AppendLine($"Item: '{subject}'");
                report.AppendLine($"  Kind: {(item is TaskItem ? "task" : item is MailItem ? "email" : item.GetType().Name)}, message class {(object)((dynamic)item).MessageClass}");
                report.AppendLine($"  Entry id: {entryId}");
                object parent = ((dynamic)item).Parent;
                if (parent is MAPIFolder parentFolder)
                    report.AppendLine($"  Folder: {parentFolder.FolderPath}");
            }
            catch (Exception ex)
            {
                report.AppendLine($"  Could not read the item: {ex.Message}");
            }

            // Which mailbox holds it, and whether MyPA reads that mailbox at all.
            try
            {
                storeId = GetAccountEntryIdFromItem(item);
                IReadOnlyList<PlannerAccountInfo> accounts = GetConfiguredAccounts();
                PlannerAccountInfo owner = accounts.FirstOrDefault(a =>
                    string.Equals(a.EntryId, storeId, StringComparison.OrdinalIgnoreCase));

                if (owner != null)
                {
                    taskSetId = owner.TaskSetId;
                    report.AppendLine($"  Account: '{owner.DisplayName}' (configured, task set {owner.TaskSetId}).");
                }
                else
                {
                    report.AppendLine("  Account: NOT one of the configured accounts. MyPA reads the To-Do folder of each " +
                                      "configured account only, so an item in another mailbox, archive or shared folder is never loaded.");
                    report.AppendLine($"  Configured: {string.Join(", ", accounts.Select(a => $"'{a.DisplayName}'"))}");
                }
            }
            catch (Exception ex)
            {
                report.AppendLine($"  Could not resolve the item's store: {ex.Message}");
            }

            // What the item itself says. This is what Outlook's own UI is reading, so it is the check
            // for "why does the todo card show this item but MyPA does not list it".
            try
            {
                if (item is MailItem diagMail)
                {
                    int?[] diagProps = PropertyReads.ReadInts(diagMail, DASL_MyPA_Duration, DASL_MyPA_Intensity, DASL_MyPA_Status);

                    report.AppendLine("Outlook's view of the email:");
                    report.AppendLine($"  Flag: {diagMail.FlagStatus}, marked as task: {diagMail.IsMarkedAsTask}, request: '{diagMail.FlagRequest}'");
                    report.AppendLine($"  Task start {Describe(diagMail.TaskStartDate)}, due {Describe(diagMail.TaskDueDate)}, completed {Describe(diagMail.TaskCompletedDate)}");
                    report.AppendLine($"  Received by: {diagMail.ReceivedByName ?? "(nobody - reads as a sent email)"}, received {Describe(diagMail.ReceivedTime)}, sent {Describe(diagMail.SentOn)}");
                    report.AppendLine($"  Categories: '{diagMail.Categories}', last modified {Describe(diagMail.LastModificationTime)}");
                    report.AppendLine($"  MyPA properties: duration {(diagProps[0]?.ToString() ?? "unset")}, intensity {(diagProps[1]?.ToString() ?? "unset")}, status {(diagProps[2].HasValue ? $"{diagProps[2]} ({(OlTaskStatus)diagProps[2].Value})" : "unset")}");

                    // A completion date in year 2100 or later is how a missing date reads here, so
                    // this catches a Complete status property on an email with a live flag.
                    if (diagProps[2] == (int)OlTaskStatus.olTaskComplete &&
                        diagMail.TaskCompletedDate.Year >= 2100)
                    {
                        report.AppendLine("  >> MyPA's own status on this email says Complete but the flag is live with no completion date: it was completed once and flagged again. The flag wins, so the reader now treats it as Not Started.");
                    }
                }
                else if (item is TaskItem diagTask)
                {
                    report.AppendLine("Outlook's view of the task:");
                    report.AppendLine($"  Status {diagTask.Status}, complete {diagTask.Complete}, completed {Describe(diagTask.DateCompleted)}");
                    report.AppendLine($"  Start {Describe(diagTask.StartDate)}, due {Describe(diagTask.DueDate)}, work {diagTask.TotalWork} min, recurring {diagTask.IsRecurring}");
                    report.AppendLine($"  Categories: '{diagTask.Categories}', last modified {Describe(diagTask.LastModificationTime)}");
                }
            }
            catch (Exception ex)
            {
                report.AppendLine($"  Could not read the item's properties: {ex.Message}");
            }

            // What the reader makes of it, from the item itself.
            OutlookTask readOutlookTask = null;
            try
            {
                readOutlookTask = OutlookPlanningGateway.ReadTask(item, storeId, taskSetId);
                if (readOutlookTask == null)
                    report.AppendLine("Reader: does not recognise this item as a task at all.");
                else
                {
                    report.AppendLine($"Reader's task:");
                    report.AppendLine($"  Type {readOutlookTask.Type}, status {readOutlookTask.Status} ({(OlTaskStatus)readOutlookTask.Status}), " +
                                      $"start {Describe(readOutlookTask.StartDate)}, due {Describe(readOutlookTask.DueDate)}, completed {Describe(readOutlookTask.DateCompleted)}, " +
                                      $"{readOutlookTask.EstimatedMinutes} min, account {(string.IsNullOrEmpty(readOutlookTask.AccountEntryId) ? "none" : "set")}");
                }
            }
            catch (Exception ex)
            {
                report.AppendLine($"  Reader failed: {ex.Message}");
            }

            // Whether the To-Do folder query returns it at all, and whether the load filter keeps it.
            DateTime completedStart;
            // The completed-from date is read under the store lock; MaxValue means no window has
            // been set, and the report then assumes the last 14 days.
            lock (_storeGate)
            {
                completedStart = _storeCompletedFrom == DateTime.MaxValue
                    ? DateTime.Today.AddDays(-14)
                    : _storeCompletedFrom;
            }
            // Tomorrow's midnight, so the Done window includes all of today.
            DateTime completedEnd = DateTime.Today.AddDays(1);

            // The folder query needs a configured account, a task set and the item's own id;
            // without them this section is left out of the report.
            if (!string.IsNullOrEmpty(storeId) && taskSetId > 0 && !string.IsNullOrEmpty(entryId))
            {
                try
                {
                    // Single quotes are doubled for the filter string. The subject is normalized
                    // before matching, then the exact item is picked from the results by entry id.
                    string filter = $"[Subject] = '{NormalizedSubject(subject).Replace("'", "''")}'";
                    IReadOnlyList<OutlookTask> found = Outlook.ReadTasksForAccount(storeId, taskSetId, filter);
                    OutlookTask match = found.FirstOrDefault(t => string.Equals(t.Id, entryId, StringComparison.OrdinalIgnoreCase));

                    if (match == null)
                    {
                        report.AppendLine($"To-Do folder: does NOT return this item ({found.Count} other item(s) share the subject). " +
                                          "The To-Do search folder holds tasks and flagged mail; an email whose flag is not set, or a row the reader rejected, will not be here - see the Basic log for 'Task read skipped'.");
                    }
                    else
                    {
                        report.AppendLine($"To-Do folder: returns it. Table read says status {match.Status} ({(OlTaskStatus)match.Status}), completed {Describe(match.DateCompleted)}, due {Describe(match.DueDate)}.");

                        // Runs the same scope filter the load uses, narrowed by subject, so the
                        // answer matches what a real load would admit.
                        bool admitted = Outlook.ReadTasksForAccount(storeId, taskSetId, $"({TaskScopeFilter(completedStart)}) AND ({filter})")
                            .Any(t => string.Equals(t.Id, entryId, StringComparison.OrdinalIgnoreCase));
                        report.AppendLine(admitted
                            ? "Load filter: admits it."
                            : $"Load filter: REJECTS it. The load keeps incomplete items, and completed ones modified since {completedStart:d}.");
                    }
                }
                catch (Exception ex)
                {
                    report.AppendLine($"  Could not query the To-Do folder: {ex.Message}");
                }
            }

            OutlookTask storedTask = null;
            try
            {
                storedTask = _store.GetTask(entryId);
                report.AppendLine(storedTask == null
                    ? $"Store: does NOT hold it ({_store.TaskCount} tasks held, hydrated: {_store.IsHydrated})."
                    : $"Store: holds it - status {storedTask.Status} ({(OlTaskStatus)storedTask.Status}), completed {Describe(storedTask.DateCompleted)}, " +
                      $"due {Describe(storedTask.DueDate)}, pending local change: {_store.PendingWrites().Any(e => string.Equals(e.EntryId, entryId, StringComparison.OrdinalIgnoreCase))}.");
            }
            catch (Exception ex)
            {
                report.AppendLine($"  Could not read the store: {ex.Message}");
            }

            // The store's copy is judged first, as it is what the board is built from; the fresh
            // read is used only when the store holds nothing.
            OutlookTask judging = storedTask ?? readOutlookTask;
            if (judging != null)
            {
                var result = new TaskBoardLoadResult();
                ProcessLoadedTask(judging, completedStart, completedEnd, result);
                if (result.ActiveTasks.Count > 0)
                    report.AppendLine("Board projection: an active task - it should be on Backlog, Scheduled, In Progress or Waiting.");
                else if (result.CompletedTasks.Count > 0)
                    report.AppendLine("Board projection: a completed task inside the Done window - it should be in Done.");
                else
                    report.AppendLine($"Board projection: DROPPED. Its status is {(OlTaskStatus)judging.Status} and its completion date " +
                                      $"({Describe(judging.DateCompleted)}) is outside the Done window {completedStart:d} to {completedEnd:d}, " +
                                      "so it belongs on no column. If Outlook shows it flagged and open, MyPA's status property on it is stale: " +
                                      "set the status again from the ribbon (for example Not Started) and it will come back.");
            }

            return report.ToString().TrimEnd();
        }
        private static string Describe(DateTime? date)
        {
            // MinValue, years before 1900 and years from 2100 on all read as "none", so Outlook's
            // placeholder dates are shown as absent.
            if (!date.HasValue || date.Value == DateTime.MinValue || date.Value.Year < 1900 || date.Value.Year >= 2100) return "none";
            // Midnight values show as a date only, so all-day dates carry no 00:00.
            return date.Value.TimeOfDay == TimeSpan.Zero ? date.Value.ToString("d") : date.Value.ToString("g");
        }

        private static string Describe(DateTime date) { return Describe((DateTime?)date); }

        internal static string NormalizedSubject(string subject)
        {
            return ConversationText.NormalizeSubject(subject);
        }

        private TaskBoardLoadResult ReadTaskBoardFromOutlook(
            string accountEntryId,
            DateTime completedStart,
            DateTime completedEnd,
            IProgress<StoreLoadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            var result = new TaskBoardLoadResult();

            // A null account reads every configured mailbox. Keeping the list in one type lets the
            // per-mailbox loop below serve both the whole board and a single account's refresh.
            IReadOnlyList<PlannerAccountInfo> accounts = string.IsNullOrEmpty(accountEntryId)
                ? GetConfiguredAccounts()
                : GetConfiguredAccounts().Where(a => string.Equals(a.EntryId, accountEntryId, StringComparison.OrdinalIgnoreCase)).ToList();

            if (accounts.Count == 0)
            {
                return result;
            }

            for (int i = 0; i < accounts.Count; i++)
            {
                // Cancellation between mailboxes returns the partial result; cancellation inside a
                // read is rethrown below.
                if (cancellationToken.IsCancellationRequested) break;

                PlannerAccountInfo account = accounts[i];
                // The filter depends only on completedStart, so it is the same for every account.
                string taskFilter = TaskScopeFilter(completedStart);

                // Closed over loop-local copies: the callback fires later, so it must report this
                // mailbox's position, not wherever the loop has got to by then.
                int accountNumber = i + 1;
                int accountCount = accounts.Count;
                string accountName = account.DisplayName;
                Action<int, int> callback = progress == null
                    ? (Action<int, int>)null
                    : (read, total) => progress.Report(new StoreLoadProgress(
                        StoreLoadPhase.ReadingTasks, read, total,
                        accountNumber, accountCount, accountName));

                try
                {
                    var watch = Stopwatch.StartNew();
                    int read = 0;
                    foreach (var outlookTask in Outlook.ReadTasksForAccount(
                        account.EntryId, account.TaskSetId, taskFilter, callback, cancellationToken))
                    {
                        ProcessLoadedTask(outlookTask, completedStart, completedEnd, result);
                        read++;
                    }
                    Logger.LogInfo($"Read {read} task(s) for {account.DisplayName} in {watch.ElapsedMilliseconds}ms " +
                                   $"with filter {taskFilter}");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // One unreadable mailbox must not strand the rest of the board: without its tasks
                    // every dependency edge in the plan is reported broken.
                    Logger.LogError($"Could not read the tasks of {account.DisplayName} ({account.EntryId}); " +
                                    "the other accounts are loaded without them.", exception);

                    // A task table held by a bulk change is a condition the wait retries, not a reason
                    // to show an empty board: every task would be written off as deleted.
                    if (OutlookBusy.IsBusy(exception))
                        result.WantsRetry = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a board from tasks already in memory, with no Outlook calls, so the rule has a test
        /// seat independent of this class.
        /// </summary>
        internal static TaskBoardLoadResult ProjectTaskBoard(
            IEnumerable<OutlookTask> tasks, string accountEntryId, DateTime completedStart, DateTime completedEnd)
        {
            var result = new TaskBoardLoadResult();
            // Null input gives an empty board rather than an exception.
            if (tasks == null) return result;

            // A null account keeps every configured mailbox; a single account's refresh keeps its own.
            bool wholeBoard = string.IsNullOrEmpty(accountEntryId);

            foreach (OutlookTask item in tasks)
            {
                if (item == null) continue;
                // A single-account projection matches on the task's account id without regard to
                // case.
                if (!wholeBoard && !string.Equals(item.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase)) continue;

                ProcessLoadedTask(item, completedStart, completedEnd, result);
            }

            return result;
        }

        /// <summary>
        /// Whether a single task belongs on the task board, and so under the categories list, using
        /// the same rule the whole-board load applies. Every load path shared it already; this is the
        /// copy for code that has one task in hand and must not invent its own.
        /// </summary>
        public static bool BelongsOnTaskBoard(OutlookTask task, DateTime completedStart, DateTime completedEnd, out bool completed)
        {
            completed = false;
            if (task == null) return false;

            var classification = new TaskBoardLoadResult();
            ProcessLoadedTask(task, completedStart, completedEnd, classification);

            // A completed task that fails the Done window lands in neither list and so returns
            // false with completed left false.
            if (classification.CompletedTasks.Count > 0) { completed = true; return true; }
            return classification.ActiveTasks.Count > 0;
        }


        /// <summary>
        /// Sorts one task into the board: every non-complete status counts as active whatever its
        /// dates, and a completed task counts only if its completion date lies in [start, end). A
        /// completed task with no completion date is dropped. Categories are registered before the
        /// status test, so a dropped task still contributes its categories.
        /// </summary>
        private static void ProcessLoadedTask(OutlookTask outlookTask, DateTime completedStart, DateTime completedEnd, TaskBoardLoadResult result)
        {
            if (outlookTask == null)
            {
                return;
            }

            result.RegisterCategories(outlookTask.Category);

            if (outlookTask.Status == (int)OlTaskStatus.olTaskComplete)
            {
                // Meeting tasks get a Done window reaching 180 days further back, matching the
                // third clause of TaskScopeFilter; change one without the other and the query and
                // the board disagree. Example: start 1 March gives meeting tasks a floor of 2
                // September the year before.
                DateTime effectiveCompletedStart = IsMeetingTask(outlookTask) ? completedStart.AddDays(-180) : completedStart;
                // The end bound is exclusive, so with completedEnd at tomorrow's midnight anything
                // completed at any time today is kept.
                if (outlookTask.DateCompleted.HasValue &&
                    outlookTask.DateCompleted.Value >= effectiveCompletedStart &&
                    outlookTask.DateCompleted.Value < completedEnd)
                {
                    result.CompletedTasks.Add(outlookTask);
                }
            }
            else
            {
                result.ActiveTasks.Add(outlookTask);
            }
        }
        private MailItem MoveMailItemToReference(MailItem mailItem)
        {
            // Sent items are returned unchanged before any COM object is taken, so there is
            // nothing to release on that path.
            if (IsSentMailItem(mailItem))
            {
                // Sent items never become tasks, so do not move them into the task folder.
                return mailItem;
            }

            Folder sourceFolder = null;
            Microsoft.Office.Interop.Outlook.Store sourceStore = null;
            MAPIFolder targetFolder = null;

            // The source folder's EntryID, captured before any move.
            string sourceFolderId = null;
            // The store id of the email's own store, used to open and forget the task folder.
            string configuredAccountEntryId = null;

            try
            {
                try
                {
                    sourceFolder = mailItem.Parent as Folder;
                    sourceFolderId = sourceFolder?.EntryID;
                }
                catch { sourceFolder = null; sourceFolderId = null; }

                // Nothing to move it from.
                if (sourceFolder == null) return mailItem;

                try
                {
                    sourceStore = sourceFolder.Store;
                    configuredAccountEntryId = sourceStore?.StoreID;
                }
                catch { sourceStore = null; configuredAccountEntryId = null; }

                // Opens the task folder in the email's own store, so filing never moves mail
                // between mailboxes.
                targetFolder = MailFolders?.OpenTaskFolder(configuredAccountEntryId, true);

                if (targetFolder == null) return mailItem;

                // Already in the target folder if the EntryIDs match.
                string targetFolderId = null;
                try { targetFolderId = targetFolder.EntryID; }
                catch { targetFolderId = null; }

                // Moves only when the target id is known and differs, so a mail already in the
                // task folder is not moved onto itself.
                if (!String.IsNullOrEmpty(targetFolderId) && !String.Equals(sourceFolderId, targetFolderId))
                {
                    var moved = mailItem.Move(targetFolder) as MailItem;
                    if (moved != null)
                    {
                        MailFilingLog.Record(MailFilingKind.Marked, targetFolder);

                        // After a successful move the original reference is released and the moved
                        // item is returned; callers must use the returned item from then on.
                        Marshal.ReleaseComObject(mailItem);
                        moved.UnRead = false;
                        moved.Save();
                        return moved;
                    }
                }

                return mailItem;
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not file '{SafeSubject(mailItem)}' into the email task folder; it has been left where it was.", exception);
                // After a failure the cached task folder for this store is dropped, so the next
                // attempt opens it afresh.
                if (!string.IsNullOrEmpty(configuredAccountEntryId)) MailFolders?.ForgetTaskFolder(configuredAccountEntryId);
                return mailItem;
            }
            finally
            {
                // Released in the reverse order of opening, whether the move succeeded, was
                // skipped or failed.
                if (targetFolder != null) Marshal.ReleaseComObject(targetFolder);
                if (sourceStore != null) Marshal.ReleaseComObject(sourceStore);
                if (sourceFolder != null) Marshal.ReleaseComObject(sourceFolder);

            }
        }
    }
}

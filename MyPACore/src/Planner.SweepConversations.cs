/*
 * Smart Sweep's follow-up work on whole conversations and their task flags, plus the date, account
 * and task-board helpers the planner uses around it. Delete suggestions are grouped per
 * conversation into member lists, and related messages are archived or deleted one by one. Any
 * message carrying an open flag is filed as a task in the reference folder instead. Callers pass
 * an answered map (entry id to the user's action) that decides which members may be touched, a
 * created list that collects new task records, and a retired collection that gathers entry ids
 * that no longer stand for a live task. Every Outlook item opened here is released in a finally
 * block, and failures are logged per item so one bad member does not stop the rest.
 */
using MyPA.Planning;
using MyPA.MachineLearning;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Exception = System.Exception;
using OutlookApp = Microsoft.Office.Interop.Outlook.Application;
using Outlook = Microsoft.Office.Interop.Outlook;
namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Whether a conversation member may be acted on by entry id. An entry the
        /// user has not answered is always reachable; an answered one only when its
        /// answer is the same (non-None) action.
        /// </summary>
        internal static bool MayReachAcross(
            IReadOnlyDictionary<string, SweepAction> answered,
            string entryId,
            SweepAction sameAs)
        {
            // With no answers to consult, or no id to look up, nothing stops the caller.
            if (answered == null || string.IsNullOrEmpty(entryId))
            {
                return true;
            }
            if (!answered.TryGetValue(entryId, out var prior))
            {
                return true;
            }
            // Passing None as sameAs therefore excludes every answered entry. With answered {X:
            // Delete}, X is reachable for sameAs Delete but not for Archive or None.
            return sameAs != SweepAction.None && prior == sameAs;
        }

        // MARK: Smart Sweep conversation wrappers

        private Dictionary<string, List< SweepConversationItem>> BuildConversationMemberMap(
            IEnumerable<SweepSuggestion> suggestions,
            IReadOnlyDictionary<string, SweepAction> answered)
        {
            // Maps conversation id to its member list, and compares ids case-insensitively so ids
            // differing only in case fall in one group.
            var map = new Dictionary<string, List< SweepConversationItem>>(StringComparer.OrdinalIgnoreCase);
            // Per-conversation set of entry ids already listed, so a member named by several
            // suggestions is added once.
            var seen = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            if (suggestions == null)
            {
                return map;
            }

            foreach (var suggestion in suggestions)
            {
                // Only suggestions whose effective action is Delete contribute; archive and task
                // suggestions are handled elsewhere.
                if (suggestion == null
                    || string.IsNullOrEmpty(suggestion.ConversationId)
                    || suggestion.EffectiveAction != SweepAction.Delete)
                {
                    continue;
                }

                if (!map.TryGetValue(suggestion.ConversationId, out var list))
                {
                    list = new List<SweepConversationItem>();
                    map[suggestion.ConversationId] = list;
                }

                if (!seen.TryGetValue(suggestion.ConversationId, out var ids))
                {
                    ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    seen[suggestion.ConversationId] = ids;
                }

                // The suggestion's own message is added without the answered check; only related
                // members are filtered below.
                AddConversationMember(ids, list, suggestion.EntryId, suggestion.StoreId, suggestion.ReceivedTime);

                if (suggestion.RelatedConversationItems != null)
                {
                    foreach (var member in suggestion.RelatedConversationItems)
                    {
                        // Skip members the user has already answered with another action.
                        if (member != null && MayReachAcross(answered, member.EntryId, SweepAction.Delete))
                        {
                            AddConversationMember(ids, list, member.EntryId, member.StoreId, member.ReceivedTime);
                        }
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Appends one member unless its id is empty or already in ids. A null ids set turns off
        /// de-duplication.
        /// </summary>
        private static void AddConversationMember(
            HashSet<string> ids,
            List< SweepConversationItem> list,
            string entryId,
            string storeId,
            DateTime receivedTime)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }

            // HashSet.Add returns false for an id already present, which ends the call as a
            // duplicate.
            if (ids != null && !ids.Add(entryId))
            {
                return;
            }

            list.Add(new SweepConversationItem
            {
                EntryId = entryId,
                StoreId = storeId,
                ReceivedTime = receivedTime
            });
        }

        /// <summary>
        /// Archives the suggestion's related messages after the main one has been handled,
        /// optionally writing task or meeting links onto each. Flagged members are completed when
        /// completeFlagged is set and then archived; without it they are filed as tasks.
        /// </summary>
        private void ArchiveAdditionalConversationItems(
            SweepSuggestion suggestion,
            IReadOnlyDictionary<string, SweepAction> answered,
            List<OutlookTask> created,
            bool completeFlagged = false,
            string linkToTaskKey = null,
            string skipEntryId = null,
            ICollection<string> retired = null,
            string linkToAppointmentKey = null)
        {
            if (suggestion?.RelatedConversationItems == null || suggestion.RelatedConversationItems.Count == 0)
            {
                return;
            }

            // Works on a copy of the list, so the loop does not enumerate the suggestion's live
            // collection.
            foreach (var item in suggestion.RelatedConversationItems.ToList())
            {
                // The main message (skipEntryId) and any member the user answered with any action
                // are left alone, since sameAs None rejects every answered entry.
                if (item == null
                    || string.IsNullOrEmpty(item.EntryId)
                    || string.Equals(item.EntryId, skipEntryId, StringComparison.OrdinalIgnoreCase)
                    || !MayReachAcross(answered, item.EntryId, SweepAction.None))
                {
                    continue;
                }

                Outlook.MailItem relatedMail = null;
                try
                {
                    // Without a store id the session searches by entry id alone; otherwise the
                    // store narrows the lookup.
                    relatedMail = string.IsNullOrEmpty(item.StoreId)
                        ? _outlookApp.Session.GetItemFromID(item.EntryId) as Outlook.MailItem
                        : _outlookApp.Session.GetItemFromID(item.EntryId, item.StoreId) as Outlook.MailItem;

                    if (relatedMail == null)
                    {
                        continue;
                    }

                    // Outlook reports an unset date as a far-future sentinel, so a completed date
                    // in year 4000 or later means the flag is still open.
                    if (relatedMail.IsMarkedAsTask && relatedMail.TaskCompletedDate.Year >= 4000)
                    {
                        if (completeFlagged)
                        {
                            // The id is retired before completion, so the task record for this
                            // message is dropped once its flag is closed.
                            if (retired != null) retired.Add(item.EntryId);
                            SetMailItemTaskStatus((int)OlTaskStatus.olTaskComplete, relatedMail);
                            // Mark the message's own flag complete as well.
                            relatedMail.MarkAsTask(OlMarkInterval.olMarkComplete);
                            // The completed message then falls through to linking, marking read
                            // and archiving like any other member.
                            TrySaveMailItem(relatedMail);
                        }
                        else
                        {
                            // Flagged but not yet done: file it as a task rather
                            // than archiving it.
                            relatedMail = FileAsTask(relatedMail, created, retired);
                            continue;
                        }
                    }

                    if (!string.IsNullOrEmpty(linkToTaskKey))
                    {
                        OutlookPlanningGateway.WriteLinkedTask(relatedMail, linkToTaskKey);
                    }

                    if (!string.IsNullOrEmpty(linkToAppointmentKey))
                    {
                        OutlookPlanningGateway.WriteLinkedAppointment(relatedMail, linkToAppointmentKey);
                        // Counts one more message linked to the meeting.
                        NoteAppointmentLinks(linkToAppointmentKey, 1);
                    }

                    // The message is saved here only when EnsureMailItemIsRead returns false.
                    if (!EnsureMailItemIsRead(relatedMail))
                    {
                        TrySaveMailItem(relatedMail);
                    }

                    // The archive move can return a different object; holding it in relatedMail
                    // lets finally release it.
                    relatedMail = MoveItemToArchive(relatedMail, true) as MailItem;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to archive related conversation item", ex);
                }
                finally
                {
                    if (relatedMail != null && Marshal.IsComObject(relatedMail))
                    {
                        Marshal.ReleaseComObject(relatedMail);
                    }
                }
            }
        }

        /// <summary>
        /// Files a flagged message to the reference folder as a task, records the
        /// task, and retires the entry id the message had before the move.
        /// </summary>
        private Outlook.MailItem FileAsTask(Outlook.MailItem mail, List<OutlookTask> created, ICollection<string> retired)
        {
            // Read before the move, because the message's entry id can change when it moves to
            // another folder.
            var oldEntryId = SafeGetEntryId(mail);
            Logger.LogInfo(
                $"Smart Sweep: '{SafeSubject(mail)}' is flagged, so it was filed as a task rather than archived or deleted.");

            EnsureMailItemIsRead(mail);
            // If the move yields nothing, the message is recorded where it is.
            var moved = MoveMailItemToReference(mail) ?? mail;
            var record = RecordSweptTask(moved);
            if (record != null)
            {
                created?.Add(record);
            }

            // The old id is retired only when it differs from the new task record's id, so a task
            // whose id survived the move is not dropped.
            if (!string.IsNullOrEmpty(oldEntryId)
                && !string.Equals(oldEntryId, record?.Id, StringComparison.OrdinalIgnoreCase)
                && retired != null)
            {
                retired.Add(oldEntryId);
            }
            // The caller owns the returned item and must release it.
            return moved;
        }

        /// <summary>
        /// The thread's task key, or null when the suggestion has no thread.
        /// </summary>
        private static string ThreadLinkKey(SweepSuggestion suggestion)
        {
            // Any ThreadKind other than None counts as a thread.
            return suggestion != null && suggestion.ThreadKind != SweepThreadKind.None
                ? suggestion.LinkTaskKey
                : null;
        }

        /// <summary>
        /// The thread's meeting key, or null when the suggestion has no thread.
        /// </summary>
        private static string ThreadLinkAppointmentKey(SweepSuggestion suggestion)
        {
            return suggestion != null && suggestion.ThreadKind != SweepThreadKind.None
                ? suggestion.LinkAppointmentKey
                : null;
        }

        /// <summary>
        /// Archives a message, or files it as a task when it carries an open flag. Returns the
        /// filed item, which the caller must release, and null after a normal archive.
        /// </summary>
        private Outlook.MailItem ApplySweepArchiveKeepingFlags(
            Outlook.MailItem mail,
            SweepSuggestion suggestion,
            SweepLearningExample capture,
            string linkToTaskKey,
            List<OutlookTask> created,
            ICollection<string> retired,
            string linkToAppointmentKey = null)
        {
            if (mail == null)
            {
                return null;
            }

            // A message with an open flag is filed as a task instead of archived.
            if (mail.IsMarkedAsTask && mail.TaskCompletedDate.Year >= 4000)
            {
                // The learning example records Archive as the outcome even though the message
                // becomes a task.
                capture?.ApplyOutcome(SweepAction.Archive, mail, suggestion);
                RecordSweepExample(capture);
                UpdateMailCategory(mail, suggestion);
                return FileAsTask(mail, created, retired);
            }

            // Link writing is wrapped on its own so a failure to link does not stop the archive
            // below.
            if (!string.IsNullOrEmpty(linkToTaskKey) || !string.IsNullOrEmpty(linkToAppointmentKey))
            {
                try
                {
                    if (!string.IsNullOrEmpty(linkToTaskKey))
                    {
                        OutlookPlanningGateway.WriteLinkedTask(mail, linkToTaskKey);
                    }

                    if (!string.IsNullOrEmpty(linkToAppointmentKey))
                    {
                        OutlookPlanningGateway.WriteLinkedAppointment(mail, linkToAppointmentKey);
                        NoteAppointmentLinks(linkToAppointmentKey, 1);
                    }

                    // Saved before ApplySweepArchive so the link properties travel with the
                    // message.
                    mail.Save();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Could not file '{SafeSubject(mail)}' under its thread's task or meeting; archived it anyway.", ex);
                }
            }

            ApplySweepArchive(mail, suggestion, capture);
            return null;
        }

        /// <summary>
        /// Turns a Flag or Hold answer into a task. The flag goes on the thread's anchor message
        /// when one exists; otherwise it goes on this message. Expects a non-null suggestion and
        /// created list, and returns the message the caller should keep referring to.
        /// </summary>
        private Outlook.MailItem ApplySweepTaskAction(
            Outlook.MailItem mail,
            SweepSuggestion suggestion,
            SweepLearningExample capture,
            SweepAction action,
            List<OutlookTask> created,
            ICollection<string> retired)
        {
            Outlook.MailItem targetMail = null;

            // The anchor is the thread message that already holds the task.
            var anchorId = suggestion.FlagAnchorEntryId;

            if (action == SweepAction.Flag
                && string.IsNullOrEmpty(anchorId)
                && !suggestion.IsFlagged)
            {
                // Without a known anchor, the thread is checked again for a flag set after the
                // suggestions were loaded, so a second task is not started on the thread.
                anchorId = ThreadTaskFlaggedSinceLoad(mail, suggestion);
            }

            // An anchor equal to this message's own id means no other message is involved.
            if (!string.IsNullOrEmpty(anchorId)
                && !string.Equals(anchorId, suggestion.EntryId, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The anchor is looked up in the suggestion's store; if it is missing, the
                    // catch leaves targetMail null and the flag goes on this message.
                    targetMail = _outlookApp.Session.GetItemFromID(anchorId, suggestion.StoreId) as Outlook.MailItem;
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose($"Sweep: the flagged message on '{suggestion.Subject}' is gone; flagging the newest instead ({ex.Message}).");
                }
            }

            if (targetMail == null)
            {
                // The task goes on this message itself.
                if (suggestion.IsFlagged && retired != null)
                {
                    // A message that was already flagged has its id retired before the task is
                    // recorded again below.
                    retired.Add(suggestion.EntryId);
                }

                // Hold and Flag helpers may return a moved item; a null result keeps the original.
                mail = (action == SweepAction.Hold ? ApplySweepHold(mail, suggestion, capture) : ApplySweepFlag(mail, suggestion, capture)) ?? mail;

                var record = RecordSweptTask(mail);
                if (record != null) created.Add(record);
                return mail;
            }

            try
            {
                if (retired != null)
                {
                    // The anchor's old id is retired because the hold or flag step below can
                    // replace its task record.
                    retired.Add(anchorId);
                }

                var flagged = action == SweepAction.Hold
                    ? ApplySweepHold(targetMail, suggestion, capture)
                    : ApplySweepFlag(targetMail, suggestion, capture);
                // The item returned by the helper is the one released in finally.
                targetMail = flagged ?? targetMail;

                var record = RecordSweptTask(targetMail);
                if (record != null) created.Add(record);
            }
            finally
            {
                if (targetMail != null && Marshal.IsComObject(targetMail))
                {
                    Marshal.ReleaseComObject(targetMail);
                }
            }

            EnsureMailItemIsRead(mail);

            UpdateMailCategory(mail, suggestion);

            TrySaveMailItem(mail);
            // The task lives on the anchor message, so this one is archived.
            return MoveItemToArchive(mail) as MailItem ?? mail;
        }

        /// <summary>
        /// The entry id of an open flag in the message's thread, or null when the
        /// message itself carries an open flag, when there is none, or when the
        /// thread cannot be read.
        /// </summary>
        private string ThreadTaskFlaggedSinceLoad(Outlook.MailItem mail, SweepSuggestion suggestion)
        {
            try
            {
                // A message that carries its own open flag needs no anchor.
                if (mail.IsMarkedAsTask && mail.TaskCompletedDate.Year >= 4000)
                {
                    return null;
                }

                // Only the first open flag found in the thread is used.
                var open = FindOpenThreadFlags(mail).FirstOrDefault();
                if (open == null)
                {
                    return null;
                }

                Logger.LogInfo($"Smart Sweep: '{suggestion.Subject}' became a task as '{open.Subject}' after it was read; the flag goes on that.");
                return open.EntryId;
            }
            catch (Exception ex)
            {
                // Errors reading the thread are logged and treated as no anchor.
                Logger.LogVerbose($"Sweep: could not read the thread of '{suggestion.Subject}' again; flagging it as read ({ex.Message}).");
                return null;
            }
        }

        /// <summary>
        /// Completes the thread's flagged tasks that are not in the swept folder.
        /// </summary>
        private void CompleteThreadTask(SweepSuggestion suggestion, ICollection<string> retired)
        {
            // Flags inside the swept folder are skipped. The query is copied to a list before any
            // status is changed.
            foreach (var thread in suggestion.ThreadFlags.Where(f => f != null && !f.InSweptFolder).ToList())
            {
                Logger.LogInfo($"Smart Sweep: completing '{thread.Subject}', the task '{suggestion.Subject}' belongs to.");
                SetThreadFlagStatus(thread, OlTaskStatus.olTaskComplete, retired);
            }
        }

        /// <summary>
        /// Puts the thread's waiting tasks that are not in the swept folder back
        /// to In progress.
        /// </summary>
        private void ReturnThreadTaskToUser(SweepSuggestion suggestion)
        {
            foreach (var thread in suggestion.ThreadFlags
                .Where(f => f != null && f.IsWaiting && !f.InSweptFolder)
                .ToList())
            {
                Logger.LogInfo($"Smart Sweep: '{thread.Subject}' was waiting on a reply; back to In progress.");
                // No retired collection is passed, because only completion retires an id.
                SetThreadFlagStatus(thread, OlTaskStatus.olTaskInProgress, null);
            }
        }

        /// <summary>
        /// Sets a thread flag's status, through the planner's stored record when possible, else
        /// directly on the Outlook item.
        /// </summary>
        private void SetThreadFlagStatus(SweepThreadFlag flag, Outlook.OlTaskStatus status, ICollection<string> retired)
        {
            // Prefer the stored record and the drain; fall back to the Outlook item.
            var live = _store.GetTaskEntry(flag.EntryId)?.Value;
            // Both a stored record and a drain are required; the drain path returns without
            // touching the Outlook item and without retiring the id.
            if (live != null && Drain != null)
            {
                live.Status = (int)status;
                // Completion stamps the current time; any other status clears the completed date.
                live.DateCompleted = status == OlTaskStatus.olTaskComplete ? (DateTime?)DateTime.Now : null;
                Drain.ApplyTaskEdit(live, new TaskWrite(live.Id, TaskWriteKind.Status) { IntValue = (int)status });
                return;
            }

            object item = null;
            try
            {
                item = _outlookApp.Session.GetItemFromID(flag.EntryId, flag.StoreId);
                if (item == null)
                {
                    return;
                }

                if (status == OlTaskStatus.olTaskComplete && retired != null)
                {
                    retired.Add(flag.EntryId);
                }

                // UpdateTaskStatus may return another object, which finally releases in place of
                // the original.
                item = UpdateTaskStatus(item, status, true);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not update the thread's task '{flag.Subject}'.", ex);
            }
            finally
            {
                if (item != null && Marshal.IsComObject(item))
                {
                    Marshal.ReleaseComObject(item);
                }
            }
        }

        /// <summary>
        /// Deletes each member of a conversation once, recording a learning example for every mail
        /// deleted. Members with open flags are filed as tasks instead, and meeting items are
        /// deleted without an example.
        /// </summary>
        private void ApplySweepDeleteConversation(
            SweepSuggestion suggestion,
            IEnumerable<SweepConversationItem> members,
            List<OutlookTask> created,
            ICollection<string> retired)
        {
            if (members == null)
            {
                return;
            }
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var member in members)
            {
                // Duplicate ids are skipped case-insensitively, so a member listed twice is
                // deleted once.
                if (member == null
                    || string.IsNullOrEmpty(member.EntryId)
                    || !processed.Add(member.EntryId))
                {
                    continue;
                }

                Outlook.MailItem mail = null;
                object item = null;
                try
                {
                    item = string.IsNullOrEmpty(member.StoreId)
                        ? _outlookApp.Session.GetItemFromID(member.EntryId)
                        : _outlookApp.Session.GetItemFromID(member.EntryId, member.StoreId);
                    mail = item as Outlook.MailItem;
                    if (mail == null)
                    {
                        // A meeting item is deleted without a capture.
                        if (item is Outlook.MeetingItem meetingItem)
                        {
                            meetingItem.Delete();
                        }
                        continue;
                    }

                    // An open-flagged member is kept as a task rather than deleted.
                    if (mail.IsMarkedAsTask && mail.TaskCompletedDate.Year >= 4000)
                    {
                        mail = FileAsTask(mail, created, retired);
                        continue;
                    }

                    // The example is captured before Delete, while the message's properties can
                    // still be read.
                    var memberCapture = SweepLearningExample.Capture(mail);
                    memberCapture?.ApplyOutcome(
                        SweepAction.Delete,
                        mail,
                        suggestion);
                    RecordSweepExample(memberCapture);
                    mail.Delete();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to delete conversation member", ex);
                }
                finally
                {
                    // Releases the mail reference when there is one, otherwise the raw item.
                    if (mail != null && Marshal.IsComObject(mail))
                    {
                        Marshal.ReleaseComObject(mail);
                    }
                    else if (item != null && Marshal.IsComObject(item))
                    {
                        Marshal.ReleaseComObject(item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an empty id, for an item that is not mail, and when Outlook fails to
        /// open it.
        /// </summary>
        private Outlook.MailItem OpenMailItem(string entryId, string storeId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return null;
            }

            try
            {
                return string.IsNullOrEmpty(storeId)
                    ? _outlookApp.Session.GetItemFromID(entryId) as Outlook.MailItem
                    : _outlookApp.Session.GetItemFromID(entryId, storeId) as Outlook.MailItem;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"Could not open {entryId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reading a COM property can throw on a removed item, so failures become null.
        /// </summary>
        private static string SafeGetEntryId(Outlook.MailItem item)
        {
            try
            {
                return item?.EntryID;
            }
            catch
            {
                return null;
            }
        }

        private static string SafeFolderEntryId(Outlook.MAPIFolder folder)
        {
            try
            {
                return folder?.EntryID;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A message whose time cannot be read sorts as DateTime.MinValue.
        /// </summary>
        private static DateTime SafeReceivedTime(Outlook.MailItem item)
        {
            try
            {
                return item.ReceivedTime;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Lazy iterator: nothing runs until it is enumerated. It yields at most one id, the
        /// store's task folder, and never creates that folder.
        /// </summary>
        private IEnumerable<string> ResolveReferenceFolderIds(string storeId)
        {
            if (string.IsNullOrEmpty(storeId))
            {
                yield break;
            }

            var taskFolderId = MailFolders?.TaskFolderEntryId(storeId, create: false);
            if (!string.IsNullOrEmpty(taskFolderId))
            {
                yield return taskFolderId;
            }
        }

        private static string BuildConversationFilter(string conversationId)
        {
            if (string.IsNullOrEmpty(conversationId))
            {
                return null;
            }

            // Doubling each quote escapes it inside the filter: an id of ab"c gives
            // [ConversationID] = "ab""c".
            var escaped = conversationId.Replace("\"", "\"\"");
            return $"[ConversationID] = \"{escaped}\"";
        }

        private static string GetConversationId(Outlook.MailItem mail)
        {
            try
            {
                return mail.ConversationID;
            }
            catch
            {
                return null;
            }
        }

        private static bool SubjectLooksLikeReply(string subject)
        {
            return MyPA.Planning.ConversationText.IsReplyOrForward(subject);
        }

        /// <summary>
        /// A past date becomes today; if today is a Saturday the result is the following Monday.
        /// </summary>
        private static DateTime NormalizeSweepStart(DateTime received)
        {
            // No earlier than today, and moved off a weekend.
            return EnsureWorkingDay((received.Date < DateTime.Today ? DateTime.Today : received.Date));
        }

        /// <summary>
        /// Resolves a suggestion's scheduled start and due dates at Apply time.
        ///
        /// A custom target with a pinned date keeps its dates as given; otherwise
        /// start and due are moved off weekends. A due date before the start is
        /// moved up to the start.
        /// </summary>
        private static (DateTime start, DateTime due) SweepFlagDates(
            SweepSuggestion suggestion,
            DateTime start,
            DateTime due)
        {
            // A custom target with a due date counts as pinned, and its dates are not moved off
            // weekends.
            var explicitDate = suggestion != null
                && suggestion.SuggestedTarget == SweepScheduleTarget.Custom
                && suggestion.SuggestedDueDate.HasValue;
            if (!explicitDate)
            {
                start = EnsureWorkingDay(start);
            }

            // Example: not pinned, start on a Saturday and due the Friday before: start moves to
            // Monday, due is raised to that Monday and stays there. When pinned, only this raise
            // applies.
            if (due < start)
            {
                due = start;
            }

            if (!explicitDate)
            {
                due = EnsureWorkingDay(due);
            }

            return (start, due);
        }

        /// <summary>
        /// Push a calendar date forward, if it happens to land on a weekend, to the
        /// next working day.
        /// </summary>
        private static DateTime EnsureWorkingDay(DateTime date)
        {
            var d = date;
            // Only Saturday and Sunday are skipped, so at most two days are added; holidays are
            // not considered.
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday)
            {
                d = d.AddDays(1);
            }

            return d;
        }

        /// <summary>
        /// The first day after the given one that has working hours in the task set's calendar:
        /// set 1 (personal and secondary) uses the secondary hours, every other set the primary
        /// ones. Without any working day configured, the next weekday.
        /// </summary>
        private DateTime FindNextWorkingDay(DateTime from, int taskSetId)
        {
            // Rows are indexed by DayOfWeek (Sunday is 0), with column 0 the start and column 1
            // the end of the day's hours.
            float[,] hours = taskSetId == 1 ? _settings.SecondaryWorkHoursArray : _settings.PrimaryWorkHoursArray;
            // Looks at the seven days after from, never from itself. Example: from a Friday with
            // no weekend hours and Monday 9 to 17, the result is that Monday.
            for (int i = 1; i <= 7 && hours != null; i++)
            {
                DateTime d = from.Date.AddDays(i);
                int row = (int)d.DayOfWeek;
                // A day counts only when its end is after its start; rows beyond the array's
                // length are skipped.
                if (row < hours.GetLength(0) && hours[row, 1] > hours[row, 0])
                {
                    return d;
                }
            }

            // Reached when there is no hours table or none of the seven days has hours.
            return SweepScheduleHelper.NextWorkingDay(from.Date);
        }

        /// <summary>The first working day after today (or after the given day) in the task set's calendar; the work calendar without a set.</summary>
        public DateTime GetNextWorkingDayForTaskSet(int? taskSetId, DateTime? after = null) => FindNextWorkingDay(after ?? DateTime.Today, taskSetId ?? 0);

        /// <summary>The first working day of next week (from its Monday on) in the task set's calendar.</summary>
        public DateTime GetNextWorkingWeekStartForTaskSet(int? taskSetId) =>
            FindNextWorkingDay(MyPA.Tasks.TaskScheduleResolver.GetStartOfNextWeek(DateTime.Today).AddDays(-1), taskSetId ?? 0);

        /// <summary>The earliest next working day among the calendars of the configured accounts.</summary>
        public DateTime GetNextWorkingDayAcrossAccounts()
        {
            // Each distinct task set is checked once; with no accounts the primary calendar (set
            // 0) is used.
            var sets = GetConfiguredAccounts().Select(a => a.TaskSetId).Distinct().ToList();
            if (sets.Count == 0) sets.Add(0);
            return sets.Min(set => FindNextWorkingDay(DateTime.Today, set));
        }

        /// <summary>
        /// The last weekday with working hours in the task set's calendar; Friday when the
        /// calendar has none.
        /// </summary>
        public DayOfWeek GetLastWorkingDayOfWeekForTaskSet(int taskSetId)
        {
            float[,] hours = taskSetId == 1 ? _settings.SecondaryWorkHoursArray : _settings.PrimaryWorkHoursArray;
            // Saturday back to Monday: Sunday ends no working week.
            for (int day = (int)DayOfWeek.Saturday; day >= (int)DayOfWeek.Monday && hours != null; day--)
            {
                if (day < hours.GetLength(0) && hours[day, 1] > hours[day, 0])
                {
                    return (DayOfWeek)day;
                }
            }

            return DayOfWeek.Friday;
        }

        // The calendar used when none is named: the first configured account in use, the work
        // account before the personal and secondary ones; null when none is set up.
        private string GetFallbackCalendarAccountEntryId() => GetConfiguredAccounts().FirstOrDefault()?.EntryId;

        /// <summary>
        /// Returns the work, personal and secondary accounts in that order, cached until any use
        /// flag or entry id in the settings changes. The returned list is the shared cached
        /// instance.
        /// </summary>
        public IReadOnlyList<PlannerAccountInfo> GetConfiguredAccounts()
        {
            var cacheKey = BuildConfiguredAccountsCacheKey();

            // The lock is held only to read and to write the cache, not while the list is built.
            // Two callers may build at once; the last write wins.
            lock (_configuredAccountsCacheLock)
            {
                if (_configuredAccountsCache != null
                    && string.Equals(_configuredAccountsCacheKey, cacheKey, StringComparison.Ordinal))
                {
                    return _configuredAccountsCache;
                }
            }

            var results = new List<PlannerAccountInfo>();

            var state = new AccountListState { results = results };
            AddAccount(_settings.PrimaryAccountEntryId, "Work",
                GetTaskSetIdForAccount(_settings.PrimaryAccountEntryId), _settings.UsePrimaryAccount, ref state);
            AddAccount(_settings.PersonalAccountEntryId, ExternalAccountPersonal,
                GetTaskSetIdForAccount(_settings.PersonalAccountEntryId), _settings.UsePersonalAccount, ref state);
            AddAccount(_settings.SecondaryAccountEntryId, ExternalAccountSecondary,
                GetTaskSetIdForAccount(_settings.SecondaryAccountEntryId), _settings.UseSecondaryAccount, ref state);

            lock (_configuredAccountsCacheLock)
            {
                _configuredAccountsCacheKey = cacheKey;
                _configuredAccountsCache = results;
            }

            return results;
        }

        /// <summary>
        /// Example key for primary and secondary in use: True:A|False:|True:C, with a null id
        /// written as empty.
        /// </summary>
        private string BuildConfiguredAccountsCacheKey()
        {
            return $"{_settings.UsePrimaryAccount}:{_settings.PrimaryAccountEntryId ?? string.Empty}|" +
                   $"{_settings.UsePersonalAccount}:{_settings.PersonalAccountEntryId ?? string.Empty}|" +
                   $"{_settings.UseSecondaryAccount}:{_settings.SecondaryAccountEntryId ?? string.Empty}";
        }

        /// <summary>
        /// Resolves an account's name from its store, preferring the mailbox SMTP address over the
        /// display name, and caches any non-blank result, including the fallback. The first
        /// fallback cached for an id is what later calls get.
        /// </summary>
        public string GetAccountDisplayName(string entryId, string fallbackName = null)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return fallbackName;
            }

            lock (_accountDisplayNameCacheLock)
            {
                if (_accountDisplayNameCache.TryGetValue(entryId, out var cachedValue))
                {
                    return cachedValue;
                }
            }

            // Offline, the fallback is returned without caching, so the lookup is tried again once
            // online.
            if (IsOffline)
            {
                return fallbackName;
            }

            string resolvedName = null;
            Outlook.Store store = null;

            try
            {
                store = LookupStoreForAccount(entryId);
                if (store != null)
                {
                    // Prefer the mailbox SMTP address over the raw store display
                    // name — for an Exchange account the store display name is
                    // often a server URL (https://...) rather than an email
                    // address, which makes a poor target badge.
                    resolvedName = TryGetStoreSmtpAddress(store);
                    if (string.IsNullOrWhiteSpace(resolvedName))
                    {
                        resolvedName = store.DisplayName;
                    }
                }
            }
            catch
            {
                // Fall through to returning the supplied fallback.
            }
            finally
            {
                if (store != null)
                {
                    Marshal.ReleaseComObject(store);
                }
            }

            // A blank resolved name gives way to the fallback, which may itself be null.
            resolvedName = string.IsNullOrWhiteSpace(resolvedName)
                ? fallbackName
                : resolvedName;

            if (!string.IsNullOrWhiteSpace(resolvedName))
            {
                lock (_accountDisplayNameCacheLock)
                {
                    _accountDisplayNameCache[entryId] = resolvedName;
                }
            }

            return resolvedName;
        }

        private static string TryGetStoreSmtpAddress(Outlook.Store store)
        {
            if (store == null)
            {
                return null;
            }

            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = store.PropertyAccessor;
                if (accessor != null)
                {
                    // PR_SMTP_ADDRESS — returns the primary SMTP for the mailbox.
                    var raw = accessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E");
                    // A non-string or blank value counts as no address.
                    if (raw is string smtp && !string.IsNullOrWhiteSpace(smtp))
                    {
                        return smtp;
                    }
                }
            }
            catch
            {
                // Not every store type exposes the property; just fall through.
            }
            finally
            {
                if (accessor != null)
                {
                    Marshal.ReleaseComObject(accessor);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the task board from a snapshot of the store's tasks for one account and a
        /// completed-date range. An end equal to the start is allowed.
        /// </summary>
        public TaskBoardLoadResult LoadTaskBoard(string accountEntryId, DateTime completedStart, DateTime completedEnd)
        {
            if (completedEnd < completedStart)
            {
                throw new ArgumentException("Completed range end must be after start.", nameof(completedEnd));
            }

            // An unloaded store is logged, not refused; the board is built from whatever the
            // snapshot holds.
            if (!_store.IsHydrated)
            {
                Logger.LogInfo("Task board asked for before the store was loaded; returning what there is.");
            }

            return ProjectTaskBoard(_store.Snapshot().Tasks, accountEntryId, completedStart, completedEnd);
        }

        /// <summary>
        /// The tasks the plan works from: not completed, already written to Outlook,
        /// and either starting before the horizon or, without a start, having a due date.
        /// </summary>
        internal static bool IsPlannable(OutlookTask task, DateTime horizon)
        {
            if (task == null)
            {
                return false;
            }

            // Completed: will never become schedulable.
            if (task.Status == (int)OlTaskStatus.olTaskComplete)
            {
                return false;
            }

            // A placeholder that has not been written to Outlook has no id to
            // reserve time under.
            if (OutlookDrain.IsProvisional(task.Id))
            {
                return false;
            }

            // A task with a real start is judged by its start alone, even if it has a due date. A
            // task without one qualifies by having a real due date, whatever the horizon.
            if (HasRealDate(task.StartDate))
            {
                return task.StartDate < horizon;
            }

            return HasRealDate(task.DueDate);
        }

        private static bool HasRealDate(DateTime value)
        {
            // Rejects MinValue and any date outside 1900 to 2099, which also rules out Outlook's
            // far-future "none" date.
            return value != DateTime.MinValue && value.Year >= 1900 && value.Year < 2100;
        }

        /// <summary>
        /// The start of the working day: the configured hours when that day has a valid span,
        /// otherwise the local block start hour clamped to 0 to 23 (8 when there are no settings).
        /// A setting of 25 gives 23.
        /// </summary>
        private TimeSpan WorkdayStart(float[,] workingHours, DateTime date)
        {
            var (first, last) = TimesheetWorkingHours.ForDay(workingHours, date);
            if (last > first)
            {
                return first;
            }

            return TimeSpan.FromHours(Math.Max(
                0,
                Math.Min(23, _settings?.LocalBlockWorkStartHour ?? 8)));
        }
    }
}

/*
 * Exposes the background archive-training run and turns sweep and triage decisions into Outlook
 * mail operations, on the Planner side of the class. Training calls are handed to
 * `_sweepTrainingManager` and do nothing when it is null. `ApplySweepSuggestions` resolves each
 * chosen item through the Outlook session and dispatches it by action. `ArchiveMessagesOlderThan`
 * restricts a folder by received date, collects entry ids, then moves each one to the archive.
 * Both apply and archive paths release every COM object they obtain, and they remove affected
 * entry ids from `_store` only after Outlook work has finished.
 */
using MyPA.Planning;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using MyPA.MachineLearning;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Raised as the background archive-training run progresses.
        /// </summary>
        public event EventHandler<SweepProgress> ArchiveTrainingProgress
        {
            add
            {
                // Handlers added while `_sweepTrainingManager` is null are not stored anywhere, so
                // they never receive progress even if a manager exists later.
                if (_sweepTrainingManager != null)
                {
                    _sweepTrainingManager.ArchiveTrainingProgress += value;
                }
            }
            remove
            {
                // Removal is also skipped when there is no manager, which mirrors the add
                // accessor.
                if (_sweepTrainingManager != null)
                {
                    _sweepTrainingManager.ArchiveTrainingProgress -= value;
                }
            }
        }

        public bool StartArchiveSweepTraining()
        {
            // Returns false when there is no training manager; otherwise it returns whatever the
            // manager reports.
            return _sweepTrainingManager?.StartArchiveSweepTraining() ?? false;
        }

        /// <summary>
        /// Continues a training run that was interrupted earlier.
        /// </summary>
        public void ResumeArchiveTrainingIfNeeded()
        {
            _sweepTrainingManager?.ResumePendingTraining();
        }

        /// <summary>
        /// Trains models from previously archived mail, reporting progress as it goes.
        /// </summary>
        public void RunArchiveSweepTraining(IProgress<SweepProgress> progress, CancellationToken cancellationToken)
        {
            _sweepTrainingManager?.RunArchiveSweepTraining(progress, cancellationToken);
        }

        /// <summary>
        /// Applies the user's chosen actions to the sweep suggestions: delete, move to
        /// Archive, flag as a task, hold, link, complete, or leave.
        /// </summary>
        public SweepApplyResult ApplySweepSuggestions(IEnumerable<SweepSuggestion> suggestions, IProgress<SweepProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // `newTasks` and `appliedEntryIds` are filled by the per-action helpers and returned
            // to the caller. `leftInPlace` collects entry ids that could no longer be resolved.
            List<OutlookTask> newTasks = new List<OutlookTask>();
            List<string> leftInPlace = new List<string>();
            List<string> appliedEntryIds = new List<string>();
            var selected = new List<SweepSuggestion>();
            // A null sequence is treated as empty. Null suggestions and those whose effective
            // action is None are dropped before any work starts.
            foreach (var suggestion in suggestions ?? Enumerable.Empty<SweepSuggestion>())
            {
                if (suggestion != null && suggestion.EffectiveAction != SweepAction.None)
                {
                    selected.Add(suggestion);
                }
            }

            if (selected.Count == 0)
            {
                // With nothing selected, the result carries a null left-in-place list rather than
                // an empty one.
                return new SweepApplyResult(newTasks, appliedEntryIds, null);
            }
            Logger.LogCommand("Apply sweep suggestions", "count=" + selected.Count);

            if (IsOffline)
            {
                // Offline mode goes down a separate path and never touches the Outlook session
                // below.
                return ApplySweepSuggestionsOffline(selected);
            }

            // A conversation can come up more than once in the list; it is deleted as a
            // whole only the first time.
            var answeredActions = BuildAnsweredActionMap(selected);
            // Built from the same selected list and answered-action map, so conversation deletes
            // below can reach conversation members that were not resolved individually.
            var memberEntryIds = BuildConversationMemberMap(selected, answeredActions);
            // Case-insensitive, so conversation ids that differ only in letter case count as the
            // same conversation.
            var handledConversations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var linkedTasks = new Dictionary<string, OutlookTask>(StringComparer.OrdinalIgnoreCase);

            // The wait cursor is reset in the outer finally, including when cancellation or an
            // error escapes the loop.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                progress?.Report(new SweepProgress("Applying sweep actions", 0, selected.Count));
                for (int index = 0; index < selected.Count; index++)
                {
                    // This throws out of the method before the inner try. The outer finally
                    // restores the cursor, but the store removal after the loop does not run for
                    // items already handled.
                    cancellationToken.ThrowIfCancellationRequested();
                    SweepSuggestion suggestion = selected[index];
                    SweepAction action = suggestion.EffectiveAction;
                    string conversationId = suggestion.ConversationId;
                    bool applyCategory = suggestion.ShouldApplyCategory;
                    // Leave with no category left nothing to do at all.
                    if (action == SweepAction.Leave && !applyCategory)
                    {
                        // The user overrode a suggested action with Leave; recording that
                        // lets the model learn from it.
                        if (suggestion.FinalAction == SweepAction.Leave && suggestion.SuggestedAction != SweepAction.Leave && suggestion.SuggestedAction != SweepAction.None)
                        {
                            // Only a real override is recorded: the final action is Leave, and the
                            // model had suggested some other action.
                            RecordSweepRejection(suggestion);
                        }
                        progress?.Report(new SweepProgress("Applying sweep actions", index + 1, selected.Count));
                        continue;
                    }
                    if (action == SweepAction.Delete && !string.IsNullOrEmpty(conversationId))
                    {
                        // The first Delete for a conversation removes the whole conversation.
                        // Later Delete suggestions for that id only advance progress. For example,
                        // three selected messages from one thread produce one conversation delete.
                        if (handledConversations.Add(conversationId))
                        {
                            List<SweepConversationItem> others;
                            // A conversation with no other collected members is still deleted,
                            // using an empty list.
                            if (!memberEntryIds.TryGetValue(conversationId, out others)) others = new List<SweepConversationItem>();
                            ApplySweepDeleteConversation(suggestion, others, newTasks, appliedEntryIds);
                        }
                        progress?.Report(new SweepProgress("Applying sweep actions", index + 1, selected.Count));
                        continue;
                    }
                    MailItem mail = null;
                    object resolved = null;
                    try
                    {
                        // An empty entry id skips the item without adding it to `leftInPlace`. The
                        // finally block still runs.
                        if (string.IsNullOrEmpty(suggestion.EntryId))
                        {
                            continue;
                        }
                        try
                        {
                            // The store id is passed when known; otherwise `Type.Missing` lets the
                            // session search its default lookup.
                            resolved = !string.IsNullOrEmpty(suggestion.StoreId)
                                ? _outlookApp.Session.GetItemFromID(suggestion.EntryId, suggestion.StoreId)
                                : _outlookApp.Session.GetItemFromID(suggestion.EntryId, System.Type.Missing);
                        }
                        catch (System.Exception missing)
                        {
                            // GetItemFromID throws, rather than returning null, when the item
                            // is no longer in the folder. That is expected, not a failure, so
                            // it gets a routine log entry.
                            Logger.LogVerbose("Sweep: '" + suggestion.Subject + "' is no longer in the folder; skipped (" + missing.Message + ").");
                            leftInPlace.Add(suggestion.EntryId);
                            progress?.Report(new SweepProgress("Applying sweep actions", index + 1, selected.Count));
                            continue;
                        }
                        // A null result is treated like a vanished item and counted in
                        // `leftInPlace`.
                        if (resolved == null)
                        {
                            leftInPlace.Add(suggestion.EntryId);
                            progress?.Report(new SweepProgress("Applying sweep actions", index + 1, selected.Count));
                            continue;
                        }
                        mail = resolved as MailItem;
                        if (mail == null)
                        {
                            // Meeting items get their own handling; anything else is skipped.
                            var meeting = resolved as MeetingItem;
                            // Items that are neither mail nor meetings are skipped silently and
                            // are not counted in `leftInPlace`.
                            if (meeting != null)
                            {
                                ApplySweepMeetingItem(meeting, action, suggestion);
                            }
                            progress?.Report(new SweepProgress("Applying sweep actions", index + 1, selected.Count));
                            continue;
                        }
                        // Captured before any action runs, so the learning example reflects the
                        // message as it was before it was moved, flagged or deleted.
                        SweepLearningExample learningExample = SweepLearningExample.Capture(mail, null, null);
                        // Leave with a category only applies the category.
                        if (action == SweepAction.Leave)
                        {
                            ApplySweepCategoryOnly(mail, suggestion, learningExample);
                            progress?.Report(new SweepProgress("Applying sweep actions", index + 1, selected.Count));
                            continue;
                        }
                        switch (action)
                        {
                            case SweepAction.Delete:
                                ApplySweepDelete(mail, suggestion, learningExample);
                                break;
                            case SweepAction.Archive:
                                // The archive helper may return a different object for the moved
                                // item. Reassigning `mail` and `resolved` makes the finally block
                                // release the object actually held, and `?? mail` keeps the
                                // original when nothing is returned.
                                var archived = ApplySweepArchiveKeepingFlags(mail, suggestion, learningExample, ThreadLinkKey(suggestion), newTasks, appliedEntryIds, ThreadLinkAppointmentKey(suggestion)) ?? mail;
                                mail = archived;
                                resolved = archived;
                                // Every non-delete action passes the same answered-action map.
                                // This lets other items in the conversation be archived alongside,
                                // carrying whatever link or anchor keys that action needs.
                                ArchiveAdditionalConversationItems(suggestion, answeredActions, newTasks, false, ThreadLinkKey(suggestion), null, appliedEntryIds, ThreadLinkAppointmentKey(suggestion));
                                break;
                            case SweepAction.Flag:
                            case SweepAction.Hold:
                                var flaggedItem = ApplySweepTaskAction(mail, suggestion, learningExample, action, newTasks, appliedEntryIds) ?? mail;
                                mail = flaggedItem;
                                resolved = flaggedItem;
                                // Flag and Hold pass the flag anchor entry id instead of a thread
                                // link key.
                                ArchiveAdditionalConversationItems(suggestion, answeredActions, newTasks, false, null, suggestion.FlagAnchorEntryId, appliedEntryIds, null);
                                break;
                            case SweepAction.Complete:
                                ApplySweepComplete(mail, suggestion, learningExample, appliedEntryIds);
                                ArchiveAdditionalConversationItems(suggestion, answeredActions, newTasks, true, null, null, appliedEntryIds, null);
                                break;
                            case SweepAction.LinkToTask:
                                // Other conversation items are archived only when the link
                                // succeeded. They are tied to either the task key or the
                                // appointment key, depending on what the link points at.
                                if (ApplySweepLink(mail, suggestion, learningExample, linkedTasks))
                                {
                                    ArchiveAdditionalConversationItems(suggestion, answeredActions, newTasks, false,
                                        suggestion.LinksToAppointment ? null : suggestion.LinkTaskKey, null,
                                        appliedEntryIds, suggestion.LinkAppointmentKey);
                                }
                                break;
                            case SweepAction.CompleteTask:
                                // The thread's task is completed first, then the message itself
                                // goes through the same completion path as Complete.
                                CompleteThreadTask(suggestion, appliedEntryIds);
                                ApplySweepComplete(mail, suggestion, learningExample, appliedEntryIds);
                                ArchiveAdditionalConversationItems(suggestion, answeredActions, newTasks, true, null, null, appliedEntryIds, null);
                                break;
                            case SweepAction.BackToMe:
                                // The thread task is handed back before the message is archived
                                // with its thread link keys, as in the Archive case.
                                ReturnThreadTaskToUser(suggestion);
                                var returned = ApplySweepArchiveKeepingFlags(mail, suggestion, learningExample, ThreadLinkKey(suggestion), newTasks, appliedEntryIds, ThreadLinkAppointmentKey(suggestion)) ?? mail;
                                mail = returned;
                                resolved = returned;
                                ArchiveAdditionalConversationItems(suggestion, answeredActions, newTasks, false, ThreadLinkKey(suggestion), null, appliedEntryIds, ThreadLinkAppointmentKey(suggestion));
                                break;
                        }
                    }
                    catch (System.Exception itemError)
                    {
                        // A failure on one item is logged and the loop moves on, so the remaining
                        // suggestions are still applied.
                        Logger.LogError(string.Format("Failed to apply the sweep action {0} to '{1}'.", action, suggestion?.Subject), itemError);
                    }
                    finally
                    {
                        // This releases whichever object `resolved` ends up pointing to, including
                        // one handed back by a helper.
                        if (resolved != null && Marshal.IsComObject(resolved))
                        {
                            Marshal.ReleaseComObject(resolved);
                        }
                    }
                    progress?.Report(new SweepProgress("Applying sweep actions", index + 1, selected.Count));
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            foreach (string entryId in appliedEntryIds)
            {
                // Each applied entry id is dropped from the planning store with a Local origin. An
                // id appended twice by helpers is simply removed twice.
                _store.Remove(entryId, ChangeOrigin.Local);
            }
            if (leftInPlace.Count > 0)
            {
                Logger.LogInfo(string.Format("Sweep: {0} message(s) had already left the folder and were skipped.", leftInPlace.Count));
            }
            return new SweepApplyResult(newTasks, appliedEntryIds, leftInPlace);
        }

        public int CountMessagesOlderThan(string folderEntryId, string storeId, DateTime cutoff)
        {
            // Offline, the count comes from the offline inbox, or is -1 when that inbox is absent.
            if (IsOffline)
            {
                return OfflineInbox?.CountOlderThan(storeId, cutoff) ?? -1;
            }
            MAPIFolder folder = null;
            Items items = null;
            Items restricted = null;
            try
            {
                folder = OpenFolder(folderEntryId, storeId);
                if (folder == null)
                {
                    // -1 marks failure, meaning the folder could not be opened, the restriction
                    // returned null, or an exception occurred. It is distinct from a genuine count
                    // of zero.
                    return -1;
                }
                items = folder.Items;
                restricted = items?.Restrict(OlderThanFilter(cutoff));
                return restricted?.Count ?? -1;
            }
            catch (System.Exception error)
            {
                Logger.LogError("Triage: failed to count the messages older than the cutoff.", error);
                return -1;
            }
            finally
            {
                // Released in reverse order of acquisition: restricted view, then items, then
                // folder.
                if (restricted != null && Marshal.IsComObject(restricted)) Marshal.ReleaseComObject(restricted);
                if (items != null && Marshal.IsComObject(items)) Marshal.ReleaseComObject(items);
                if (folder != null && Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
            }
        }

        /// <summary>
        /// Archives every mail item in the folder received before the cutoff, clearing any
        /// task flag on it first.
        /// </summary>
        public ArchiveOlderResult ArchiveMessagesOlderThan(string folderEntryId, string storeId,
            DateTime cutoff, IProgress<SweepProgress> progress = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            List<string> retired = new List<string>();
            int archived = 0;
            int failed = 0;
            bool cancelled = false;
            Logger.LogCommand("Archive messages older than", "cutoff=" + cutoff.ToString("d"));

            if (IsOffline)
            {
                // Offline removal reports its count as archived, with zero failures and an empty
                // retired list.
                int removed = OfflineInbox?.RemoveOlderThan(storeId, cutoff) ?? 0;
                return new ArchiveOlderResult(removed, 0, false, retired);
            }

            MAPIFolder folder = null;
            Items items = null;
            Items restricted = null;
            try
            {
                folder = OpenFolder(folderEntryId, storeId);
                if (folder == null)
                {
                    return new ArchiveOlderResult(0, 0, false, retired);
                }
                items = folder.Items;
                restricted = items?.Restrict(OlderThanFilter(cutoff));
                if (restricted == null)
                {
                    return new ArchiveOlderResult(0, 0, false, retired);
                }

                // Collect the ids first and do the moving afterwards, so the restricted
                // collection does not change while it is being enumerated.
                List<string> queued = new List<string>();
                // Each enumerated item is released right after its id is read. Non-mail items and
                // unreadable items are skipped and are not counted as failures.
                foreach (object raw in restricted)
                {
                    try
                    {
                        MailItem mail = raw as MailItem;
                        if (mail != null) queued.Add(mail.EntryID);
                    }
                    catch (System.Exception readError)
                    {
                        Logger.LogVerbose("Triage: could not read an item to archive: " + readError.Message);
                    }
                    finally
                    {
                        if (raw != null && Marshal.IsComObject(raw)) Marshal.ReleaseComObject(raw);
                    }
                }

                progress?.Report(new SweepProgress("Archiving older mail", 0, queued.Count));
                for (int index = 0; index < queued.Count; index++)
                {
                    // Cancellation stops between messages, so a move already in progress
                    // completes. The partial counts and the retired list are still returned.
                    if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
                    if (ArchiveOneOlderMessage(queued[index], retired)) archived++; else failed++;
                    // Progress fires every `ArchiveProgressInterval` items and on the last one.
                    // With an interval of 10 and 23 queued, reports arrive at 10, 20 and 23.
                    if ((index + 1) % ArchiveProgressInterval == 0 || index == queued.Count - 1)
                    {
                        progress?.Report(new SweepProgress("Archiving older mail", index + 1, queued.Count));
                    }
                }
            }
            catch (System.Exception error)
            {
                // A failure while opening or enumerating the folder is logged, and the method
                // still returns what was archived up to that point.
                Logger.LogError("Triage: archiving older mail did not finish.", error);
            }
            finally
            {
                if (restricted != null && Marshal.IsComObject(restricted)) Marshal.ReleaseComObject(restricted);
                if (items != null && Marshal.IsComObject(items)) Marshal.ReleaseComObject(items);
                if (folder != null && Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
            }

            // Runs after COM cleanup, so flags cleared before the error or cancellation still have
            // their planning entries retired.
            _store.RemoveMany(retired, ChangeOrigin.Local);
            Logger.LogInfo(string.Format("Triage: archived {0} message(s) older than {1:d}, ", archived, cutoff)
                + string.Format("retiring {0} flag(s). Failed={1}, cancelled={2}.", retired.Count, failed, cancelled));
            return new ArchiveOlderResult(archived, failed, cancelled, retired);
        }

        private bool ArchiveOneOlderMessage(string entryId, ICollection<string> retired)
        {
            // An empty id counts as a failure in the caller's tally.
            if (string.IsNullOrEmpty(entryId)) return false;
            object raw = null;
            MailItem mail = null;
            object movedItem = null;
            bool sent = false;
            try
            {
                // Looked up without a store id, so the session resolves the id on its own.
                raw = _outlookApp?.Session?.GetItemFromID(entryId);
                mail = raw as MailItem;
                // Non-mail items return false and are counted as failed.
                if (mail == null) return false;

                // Clear the task flag before the move and remember the entry id so its
                // planning entry is retired.
                if (mail.IsMarkedAsTask)
                {
                    // The reminder is switched off as well as the flag, and the change is saved
                    // before the move. The id goes into `retired` even if the move that follows
                    // throws.
                    mail.ClearTaskFlag();
                    mail.ReminderSet = false;
                    mail.Save();
                    retired?.Add(entryId);
                }

                movedItem = MoveItemToArchive(mail, true);
                // When the move hands back an object other than the fetched one, that returned
                // object is released here. The fetched `raw` object is then left unreleased by the
                // finally block.
                sent = !ReferenceEquals(movedItem, raw);
                if (sent && movedItem != null && Marshal.IsComObject(movedItem)) Marshal.ReleaseComObject(movedItem);
                // Success is reported whenever no exception was thrown, whatever
                // `MoveItemToArchive` returned.
                return true;
            }
            catch (System.Exception error)
            {
                Logger.LogVerbose("Triage: could not archive " + entryId + ": " + error.Message);
                return false;
            }
            finally
            {
                // The original item is released only when the move did not hand back a
                // separate object.
                if (!sent && raw != null && Marshal.IsComObject(raw)) Marshal.ReleaseComObject(raw);
            }
        }

        private static string OlderThanFilter(DateTime cutoff)
        {
            // `cutoff.Date` drops the time of day, so the filter compares against midnight. A
            // cutoff of 3 June at 14:30 matches mail received before 3 June began.
            return "[ReceivedTime] < '" + OutlookPlanningGateway.JetDate(cutoff.Date) + "'";
        }
    }
}

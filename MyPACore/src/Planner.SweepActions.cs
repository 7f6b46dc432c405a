using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using MyPA.Planning;
using Exception = System.Exception;

#nullable disable

namespace MyPA
{
    public partial class Planner
    {
        // Opens a MAPIFolder by its EntryID, if it is still valid. With a StoreID, resolves in that store; otherwise
        // resolves in the default store. Returns null if the folder is gone or can't be resolved.
        private MAPIFolder OpenFolder(string folderEntryId, string storeId)
        {
            if (string.IsNullOrEmpty(folderEntryId)) return null;
            MAPIFolder folder = null;
            try
            {
                if (!string.IsNullOrEmpty(storeId))
                    folder = _outlookApp?.Session?.GetFolderFromID(folderEntryId, storeId);
                else
                    folder = _outlookApp?.Session?.GetFolderFromID(folderEntryId);
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: could not open the folder.", ex);
                folder = null;
            }
            return folder;
        }

        // Applies one sweep action to a meeting item / appointment. Delete/Archive are genuine Outlook deletes/moves; Flag marks
        // it mine; Complete marks its flag complete and files it. Hold and Leave leave it as it is.
        private void ApplySweepMeetingItem(MeetingItem meeting, SweepAction action, SweepSuggestion suggestion)
        {
            if (meeting == null) return;
            // Hold, Leave and any other action fall through with no change to the meeting.
            switch (action)
            {
                case SweepAction.Delete:
                    meeting.Delete();
                    break;
                case SweepAction.Archive:
                    MoveItemToArchive(meeting);
                    break;
                case SweepAction.Flag:
                    FlagMeetingItem(meeting, suggestion);
                    break;
                case SweepAction.Complete:
                    CompleteMeetingItem(meeting);
                    break;

            }
        }

        private object CompleteMeetingItem(MeetingItem meeting)
        {
            if (meeting == null)
                return null;

            try
            {
                dynamic dynMeeting = meeting;
                bool alreadyTask = false;
                // A failed read of IsMarkedAsTask counts as not flagged, so the item is still
                // marked read and filed.
                try { alreadyTask = (bool)dynMeeting.IsMarkedAsTask; } catch { alreadyTask = false; }

                if (alreadyTask)
                {
                    // The custom status is written before MarkAsTask completes the flag, matching
                    // the order used for mail items.
                    MyPA.Planning.PropertyReads.WriteInts(meeting, new[] { DASL_MyPA_Status }, new object[] { (int)OlTaskStatus.olTaskComplete });
                    dynMeeting.MarkAsTask(OlMarkInterval.olMarkComplete); // the user is done with it — no longer needs a response
                }

                try { dynMeeting.UnRead = false; } catch { }
                dynMeeting.Save();
            }
            catch (Exception ex)
            {
                // Any failure while completing the flag is logged at verbose level only; the item
                // is archived regardless.
                Logger.LogVerbose($"Could not complete the meeting item's flag; filing it anyway: {ex.Message}");
            }

            return MoveItemToArchive(meeting);
        }

        private void FlagMeetingItem(MeetingItem meeting, SweepSuggestion suggestion)
        {
            try
            {
                dynamic dynMeeting = meeting;
                if (!(bool)dynMeeting.IsMarkedAsTask)
                    dynMeeting.MarkAsTask(OlMarkInterval.olMarkToday);

                // With no suggestion, start and due are both the working day EnsureWorkingDay
                // returns for today.
                DateTime today = EnsureWorkingDay(DateTime.Today);
                DateTime planStart = today, planDue = today;
                if (suggestion != null)
                {
                    // Custom and Leave targets do not resolve to fixed dates, so they fall through
                    // to the suggested or received-time dates. ApplySweepFlag excludes the same two
                    // targets here.
                    if (suggestion.SuggestedTarget.HasValue && suggestion.SuggestedTarget != SweepScheduleTarget.Custom && suggestion.SuggestedTarget != SweepScheduleTarget.Leave)
                    {
                        (planStart, planDue) = SweepScheduleHelper.ResolveDates(suggestion.ReceivedTime, suggestion.SuggestedTarget.Value);
                    }
                    else if (suggestion.SuggestedStartDate is DateTime sugStart)
                    {
                        planStart = sugStart;
                        planDue = suggestion.SuggestedDueDate ?? sugStart;
                    }
                    else
                    {
                        planStart = NormalizeSweepStart(suggestion.ReceivedTime);
                        planDue = suggestion.SuggestedDueDate ?? planStart;
                    }

                    (planStart, planDue) = SweepFlagDates(suggestion, planStart, planDue);

                    suggestion.SuggestedStartDate = planStart;
                    suggestion.SuggestedDueDate = planDue;
                }

                dynMeeting.TaskStartDate = planStart;
                dynMeeting.TaskDueDate = planDue;

                // With no suggestion, or no reminder time for the due date, any existing reminder
                // is switched off instead of being left stale.
                DateTime? reminderTarget = suggestion?.TargetTimeFor(planDue, DateTime.Now);
                if (reminderTarget.HasValue)
                    ReminderSupport.Apply(meeting, reminderTarget);
                else
                    dynMeeting.ReminderSet = false;

                dynMeeting.Save();
            }
            catch (Exception ex)
            {
                // Non-fatal for the sweep run, but a flagging failure ("leave it to me") shouldn't be silent.
                Logger.LogError($"Failed to flag meeting item; leaving it in place.", ex);
            }
        }

        // The sweep's "Delete": record the outcome for learning, then a genuine Outlook delete.
        private void ApplySweepDelete(MailItem mail, SweepSuggestion suggestion, MyPA.MachineLearning.SweepLearningExample capture)
        {
            capture?.ApplyOutcome(SweepAction.Delete, mail, suggestion);
            RecordSweepExample(capture);
            // The example is recorded before the delete, while the item's properties can still be
            // read.
            mail.Delete();
        }

        // Tag the original message so the user can see which category was applied without
        // changing the mailbox outcome. Saves the item only when the category actually changed.
        private void ApplySweepCategoryOnly(MailItem mail, SweepSuggestion suggestion, MyPA.MachineLearning.SweepLearningExample capture)
        {
            if (mail == null || suggestion == null)
                return;

            if (UpdateMailCategory(mail, suggestion))
                TrySaveMailItem(mail);

            capture?.ApplyOutcome(SweepAction.Leave, mail, suggestion);
            RecordSweepExample(capture);
        }

        // Apply the suggested category to an email. Returns true when the category was changed
        // (the caller saves the item).
        private static bool UpdateMailCategory(MailItem mail, SweepSuggestion suggestion)
        {
            if (mail == null || suggestion == null)
                return false;

            try
            {
                string wanted = SweepSuggestion.NormalizeCategoryValue(suggestion.EffectiveCategory);
                string current = null;
                // A failure reading the current categories counts as none, so the wanted value is
                // then written.
                try { current = SweepSuggestion.NormalizeCategoryValue(mail.Categories); }
                catch { current = null; }

                // The comparison ignores case, so a change in case alone is not a change and
                // triggers no save.
                if (string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                    return false;

                // An empty wanted category clears every category on the item.
                mail.Categories = string.IsNullOrEmpty(wanted) ? string.Empty : wanted;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not set the category on '{SafeSubject(mail)}' for the sweep.", ex);
                return false;
            }
        }

        private static void TrySaveMailItem(MailItem mail)
        {
            if (mail == null)
                return;

            try { mail.Save(); }
            catch (Exception ex)
            {
                Logger.LogError($"Outlook would not save '{SafeSubject(mail)}' after the sweep changed it.", ex);
            }
        }

        // True only when this call flipped the message from unread to read and saved it.
        private static bool EnsureMailItemIsRead(MailItem mail)
        {
            if (mail == null)
                return false;

            try
            {
                if (!mail.UnRead)
                    return false;

                mail.UnRead = false;
                mail.Save();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not mark '{SafeSubject(mail)}' as read.", ex);
                return false;
            }
        }

        private void ApplySweepArchive(MailItem mail, SweepSuggestion suggestion, MyPA.MachineLearning.SweepLearningExample capture)
        {
            capture?.ApplyOutcome(SweepAction.Archive, mail, suggestion);
            // A Flag suggestion that was opened while flagged is archived without recording an
            // example at this point, so only the outcome is applied to capture.
            if (!(suggestion?.SuggestedAction == SweepAction.Flag && suggestion.WasOpenedWhileFlagged)) RecordSweepExample(capture);

            bool categoryUpdated = UpdateMailCategory(mail, suggestion);

            // Mark it read (which saves it); save separately only when the category
            // changed and nothing has been saved yet.
            bool read = EnsureMailItemIsRead(mail);

            if (categoryUpdated && !read)
                TrySaveMailItem(mail);

            MoveItemToArchive(mail);
        }

        private MailItem ApplySweepHold(MailItem mail, SweepSuggestion suggestion, MyPA.MachineLearning.SweepLearningExample capture)
        {
            // Clearing before re-marking replaces any dated or completed flag with a flag that has
            // no date.
            mail.ClearTaskFlag();
            mail.MarkAsTask(OlMarkInterval.olMarkNoDate);
            mail.ReminderSet = false;
            UpdateMailCategory(mail, suggestion);
            mail.Save();

            capture?.ApplyOutcome(SweepAction.Hold, mail, suggestion);
            RecordSweepExample(capture);

            // Like "Flag", "Hold" means handling it is mine: move it to Reference so it leaves the Inbox.
            // If the move fails, the item stays in place.

            return MoveMailItemToReference(mail) ?? mail;
        }

        private MailItem ApplySweepFlag(MailItem mail, SweepSuggestion suggestion, MyPA.MachineLearning.SweepLearningExample capture)
        {
            if (!mail.IsMarkedAsTask)
                mail.MarkAsTask(OlMarkInterval.olMarkNoDate);
            else
            {
                // An existing flag whose completed date falls before year 2100 counts as already
                // completed, so it is cleared and re-marked to give a fresh open flag rather than
                // reusing the finished one.
                if (mail.TaskCompletedDate.Year < 2100)
                {
                    mail.ClearTaskFlag();
                    mail.MarkAsTask(OlMarkInterval.olMarkNoDate);
                }
            }

            DateTime planStart, planDue;
            if (suggestion.SuggestedTarget.HasValue && suggestion.SuggestedTarget != SweepScheduleTarget.Custom && suggestion.SuggestedTarget != SweepScheduleTarget.Leave)
            {
                (planStart, planDue) = SweepScheduleHelper.ResolveDates(suggestion.ReceivedTime, suggestion.SuggestedTarget.Value);
            }
            else if (suggestion.SuggestedStartDate is DateTime sugStart)
            {
                planStart = sugStart;
                planDue = suggestion.SuggestedDueDate ?? sugStart;
            }
            else
            {
                planStart = NormalizeSweepStart(suggestion.ReceivedTime);
                planDue = suggestion.SuggestedDueDate ?? planStart;
            }

            (planStart, planDue) = SweepFlagDates(suggestion, planStart, planDue);

            suggestion.SuggestedStartDate = planStart;
            suggestion.SuggestedDueDate = planDue;

            // A duration of zero or less falls back to MaxCheckpointMinutes, so every flagged mail
            // carries a positive duration.
            int sweepMinutes = suggestion.SuggestedDurationMinutes > 0 ? suggestion.SuggestedDurationMinutes : MaxCheckpointMinutes;

            mail.TaskStartDate = planStart;
            mail.TaskDueDate = planDue;

            DateTime? reminderTarget2 = suggestion.TargetTimeFor(planDue, DateTime.Now);
            if (reminderTarget2.HasValue)
                ReminderSupport.Apply(mail, reminderTarget2);
            else
                mail.ReminderSet = false;

            SetMailItemTaskDuration(sweepMinutes, mail);

            if (suggestion.SuggestedPriority is int prio)
            {
                try { mail.Importance = (Microsoft.Office.Interop.Outlook.OlImportance)prio; } catch { }
            }

            if (suggestion.SuggestedIntensity is int intensity)
                SetItemTaskIntensity(intensity, mail);

            UpdateMailCategory(mail, suggestion);
            // The item is saved before the task status is written so the flag, dates and category
            // are persisted first; the status then gets its own save, whose failure is only
            // logged.
            mail.Save();
            SetMailItemTaskStatus((int)NormalizeTaskStatus(suggestion.FinalTaskStatus ?? suggestion.SuggestedTaskStatus), mail);
            TrySaveMailItem(mail);

            // The target is derived from the final dates unless a real target other than Leave was
            // supplied; for example, no target at all, or Leave, is replaced by whatever the
            // resolved start and due dates map to.
            if (!(suggestion.SuggestedTarget.HasValue && suggestion.SuggestedTarget != SweepScheduleTarget.Leave))
            {
                suggestion.SuggestedTarget = SweepScheduleHelper.DetermineScheduleTarget(suggestion.ReceivedTime, planStart, planDue);
            }

            capture?.ApplyOutcome(SweepAction.Flag, mail, suggestion);
            RecordSweepExample(capture);

            // Only an item with a ReceivedByName is moved to Reference; any other item is returned
            // where it is. A failed move yields null here, unlike Hold, which falls back to the
            // original item.
            return mail.ReceivedByName != null ? MoveMailItemToReference(mail) : mail;
        }

        // Settles a timed message that is not flagged yet. When it is no longer open, it is marked complete and
        // filed in the archive (a sent item stays where it is); when it is still open, it becomes a task for today,
        // in progress, and moves to Reference. Returns the resulting OutlookTask, or null when nothing was settled.
        public OutlookTask SettleTimedMail(string entryId, bool stillOpen)
        {
            if (string.IsNullOrEmpty(entryId) || _outlookApp == null)
                return null;

            MailItem mail = null;
            try
            {
                mail = _outlookApp.Session.GetItemFromID(entryId) as MailItem;
                // An ID that resolves to a non-mail item, such as a meeting, yields null and
                // settles nothing.
                if (mail == null)
                    return null;

                // Already flagged: nothing to settle.
                if (mail.IsMarkedAsTask)
                    return null;

                if (!stillOpen)
                {
                    // ---- Completion ----
                    Logger.LogCommand("Complete a timed message", entryId);
                    SetMailItemTaskStatus((int)OlTaskStatus.olTaskComplete, mail);
                    mail.MarkAsTask(OlMarkInterval.olMarkComplete);
                    mail.Save();

                    // A sent item is completed in place; only received mail is archived.
                    if (!IsSentMailItem(mail)) // a sent item stays where it is
                    {
                        if (MoveItemToArchive(mail) is MailItem moved)
                            mail = moved;
                    }

                    return RecordSweptTask(mail);
                }
                else
                {
                    // ---- Still open: turn it into a task ----
                    Logger.LogCommand("Flag a timed message with work left", entryId);
                    mail.MarkAsTask(OlMarkInterval.olMarkToday);
                    mail.ReminderSet = false;
                    // The flag is saved before the task status is written and before the move, so
                    // the item that arrives in Reference already carries both.
                    mail.Save();                               // persist the flag before the move so it travels with the item
                    SetMailItemTaskStatus((int)OlTaskStatus.olTaskInProgress, mail);
                    TrySaveMailItem(mail);

                    if (mail.ReceivedByName != null)
                        mail = MoveMailItemToReference(mail) ?? mail;

                    return RecordSweptTask(mail);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not turn a timed message into a task.", ex);
                return null;
            }
            finally
            {
                // The finally block releases the local RCW on every path, including early returns;
                // after a move, mail refers to the moved item, so that copy is the one released.
                if (mail != null && Marshal.IsComObject(mail))
                    Marshal.ReleaseComObject(mail);
            }
        }

        // The shared tail of SettleTimedMail: given a settled message (already at its kept location),
        // read it as an OutlookTask and hand it to the planner's task intake. Null if it can't be read.
        private OutlookTask RecordSweptTask(MailItem mail)
        {
            if (mail == null)
                return null;

            try
            {
                var plannerTask = OutlookPlanningGateway.ReadTask(mail, GetAccountEntryIdFromItem(mail), GetTaskSetId(mail));
                
                // A task without an Id is not ingested and counts as unsettled.
                if (plannerTask == null || string.IsNullOrEmpty(plannerTask.Id))
                    return null;

                IngestTaskFromOutlook(plannerTask);

                return plannerTask;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not record a swept mail as a task.", ex);
                return null;
            }
        }

        // The sweep's "Complete" outcome: set the category, record the example, mark a still-open
        // flag complete (queuing it for retirement), save, and archive the message.
        private void ApplySweepComplete(MailItem mail, SweepSuggestion suggestion, MyPA.MachineLearning.SweepLearningExample capture, ICollection<string> retired)
        {
            if (mail == null)
                return;

            UpdateMailCategory(mail, suggestion);

            capture?.ApplyOutcome(SweepAction.Complete, mail, suggestion);
            RecordSweepExample(capture);

            try
            {
                if (mail.IsMarkedAsTask)
                {
                    // A completed date at year 4000 or later is treated as having no completion
                    // yet; only such a flag is queued for retirement, so a flag finished earlier
                    // is never added to retired twice.
                    if (mail.TaskCompletedDate.Year >= 4000)
                    {
                        // A flag with no completion date yet: queue it for retirement and
                        // write the completed task status before marking the flag complete.
                        retired?.Add(SafeGetEntryId(mail));
                        SetMailItemTaskStatus((int)OlTaskStatus.olTaskComplete, mail);
                        mail.MarkAsTask(OlMarkInterval.olMarkComplete);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not mark a completed message's flag complete.", ex);
            }

            TrySaveMailItem(mail);

            MoveItemToArchive(mail);
        }

        // Maps each suggestion's EntryID (case-insensitively) to the action the user settled on.
        internal static Dictionary<string, SweepAction> BuildAnsweredActionMap(IEnumerable<SweepSuggestion> suggestions)
        {
            var answered = new Dictionary<string, SweepAction>(StringComparer.OrdinalIgnoreCase);
            if (suggestions == null)
                return answered;

            foreach (SweepSuggestion suggestion in suggestions)
            {
                if (suggestion != null && !string.IsNullOrEmpty(suggestion.EntryId))
                    answered[suggestion.EntryId] = suggestion.EffectiveAction;
            }

            return answered;
        }
    }
}

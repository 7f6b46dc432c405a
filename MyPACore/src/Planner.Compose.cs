/*
 * Composes Outlook items for the planner: it opens new, unsaved emails and appointments for the
 * user to finish, creates quick appointments through the write pipeline (`Drain`), and lists or
 * fills attach targets for emails and tasks. The display methods create a COM item, fill each
 * field inside its own try so that one failure is logged without stopping the rest, then call
 * `Display`. Their finally blocks release the COM references they obtained. For emails, the
 * sending account is set before recipients, subject and extras, and the intent handler runs only
 * after the email is shown. Attaching tasks goes in a fixed order: embed each task, save the
 * target, delete the originals that were embedded, then show the target. The shared state is
 * `_outlookApp`, `_settings`, `Drain` and the `NewMailIntentApplier` delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using HtmlAgilityPack;
using Microsoft.Office.Interop.Outlook;
using MyPA.Planning;
using MyPACore.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WindowsTimer = System.Windows.Forms.Timer;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Opens a new, empty email in Outlook (never sent anywhere), seeded with any of the given
        /// recipients, subject, body and attachments. Returns false if Outlook couldn't open it.
        /// </summary>
        /// <param name="accountEntryId">EntryID of the configured mailbox/store to use; null/blank = the default Outlook profile account.</param>
        public bool DisplayNewMailInOutlook(string accountEntryId, IReadOnlyList<string> to, string subject, NewMailIntent intent, NewMailExtras extras = null)
        {
            Logger.LogCommand("Open a new email in Outlook", accountEntryId);
            // Both are declared outside the try so the finally can release them on every exit,
            // including the early return when the created item is not a mail item.
            MailItem mail = null;
            Account account = null;
            try
            {
                // The `as` cast gives null if Outlook returns anything other than a MailItem, and
                // the method then returns false; the finally still runs with nothing to release.
                mail = _outlookApp.CreateItem(OlItemType.olMailItem) as MailItem;
                if (mail == null) return false;

                // Choose the sending account BEFORE anything else, so the message is from the same
                // mailbox as the configured calendar.
                try
                {
                    // A null result, from a blank id or no matching account, leaves
                    // `SendUsingAccount` untouched, so Outlook's default account stays as the
                    // sender.
                    account = FindAccountForStore(accountEntryId);
                    if (account != null) mail.SendUsingAccount = account;
                }
                catch (Exception e) { Logger.LogError("Could not choose the account for a new email; using the default.", e); }

                // `AddRecipients` releases the Recipients collection it is given, so the
                // collection is read fresh from the mail here. Each field has its own try, so a
                // bad address or a failed subject is logged and the email still opens.
                try { AddRecipients(mail.Recipients, to, (int)OlMailRecipientType.olTo); } catch (Exception e) { Logger.LogError("Could not address a new email.", e); }
                try { if (!string.IsNullOrWhiteSpace(subject)) mail.Subject = subject; } catch (Exception e) { Logger.LogError("Could not set a new email's subject.", e); }
                if (extras != null) ApplyNewMailExtras(mail, extras);

                // `Display(false)` opens the inspector without a modal wait, so the call returns
                // at once and the intent can then be applied to the visible item.
                mail.Display(false);

                if (intent != null && !intent.IsNone)
                {
                    try
                    {
                        // If no applier delegate is registered, the null-conditional call skips
                        // the intent without logging anything.
                        NewMailIntentApplier?.Invoke(mail, intent);
                    }
                    catch (Exception e) { Logger.LogError("Could not set up the new email's follow-up or link.", e); }
                }

                // Returns true once the email is displayed, even if the account, recipients,
                // subject or intent steps failed and were only logged.
                return true;
            }
            catch (Exception e)
            {
                // Reached when `CreateItem`, `Display` or `ApplyNewMailExtras` throws; the caller
                // sees false.
                Logger.LogError("Could not open a new email in Outlook.", e);
                return false;
            }
            finally
            {
                // Release the account we grabbed for the sender (the mail item keeps its own reference).
                if (account != null && Marshal.IsComObject(account)) Marshal.ReleaseComObject(account);
                // The account is released before the mail item.
                if (mail != null && Marshal.IsComObject(mail)) Marshal.ReleaseComObject(mail);
            }
        }

        // Looks up the signed-in Outlook account (mailbox) whose delivery store has the given store EntryID.
        private Account FindAccountForStore(string storeEntryId)
        {
            // A blank id, or no Outlook application, means the default account is used: null is
            // returned without touching the session.
            if (string.IsNullOrEmpty(storeEntryId) || _outlookApp == null) return null;
            Accounts accounts = null;
            try
            {
                accounts = _outlookApp.Session.Accounts;
                // Outlook collections are 1-based, so the index runs from 1 to Count inclusive.
                for (int i = 1; i <= accounts.Count; i++)
                {
                    Account account = accounts[i];
                    Store delivery = null;
                    try
                    {
                        delivery = account.DeliveryStore;
                        // The StoreID match ignores case. A matching account is returned
                        // unreleased, so the caller owns it; `DisplayNewMailInOutlook` releases it
                        // in its finally. An account whose delivery store can't be read is treated
                        // as a non-match.
                        if (string.Equals(delivery?.StoreID, storeEntryId, StringComparison.OrdinalIgnoreCase)) return account;
                    }
                    catch { }
                    finally { if (delivery != null) Marshal.ReleaseComObject(delivery); }
                    // Each non-matching account is released before the loop moves on, so only the
                    // returned account stays referenced.
                    Marshal.ReleaseComObject(account);
                }
            }
            catch (Exception e) { Logger.LogVerbose("Could not find the account to send from: " + e.Message); }
            finally { if (accounts != null) Marshal.ReleaseComObject(accounts); }
            // Null when no account's delivery store matches or the enumeration itself throws.
            return null;
        }

        /// <summary>
        /// The type is an int so that it can take values from both `OlMailRecipientType` and
        /// `OlMeetingRecipientType`; the meeting path passes `olResource` through here.
        /// </summary>
        private static void AddRecipients(Recipients recipients, IEnumerable<string> addresses, int type)
        {
            // With a null collection there is nothing to add and nothing to release.
            if (recipients == null) return;
            try
            {
                // A null address list counts as empty, so the collection is still released.
                foreach (string a in addresses ?? Enumerable.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(a)) continue;
                    Recipient r = null;
                    // Each address is added, typed and resolved in turn. A failure on one address
                    // is logged verbosely, and the loop continues with the next.
                    try { r = recipients.Add(a); r.Type = type; r.Resolve(); }
                    catch (Exception e) { Logger.LogVerbose("Could not add a recipient: " + e.Message); }
                    finally { if (r != null) Marshal.ReleaseComObject(r); }
                }
            }
            finally { Marshal.ReleaseComObject(recipients); }
        }

        // Opens a new (unsaved) Outlook appointment prefilled with a subject and time - the same way a new
        // email opens. Never saved or sent.
        private bool DisplayNewCalendarItemInOutlook(string accountEntryId, string subject, DateTime? start, DateTime? end,
            IReadOnlyList<string> attendees, QuickAppointmentInfo details, IReadOnlyList<string> resources = null)
        {
            // Any non-null attendee list, even an empty one, counts as a meeting for logging.
            // Resources alone also make the item a meeting further down, but they are still logged
            // as an appointment.
            bool isMeeting = attendees != null;
            Logger.LogCommand(isMeeting ? "Open a new meeting in Outlook" : "Open a new appointment in Outlook", accountEntryId);
            MAPIFolder scheduleFolder = null;
            AppointmentItem appt = null;
            try
            {
                // The configured calendar first, then the fallback calendar.
                scheduleFolder = OpenConfiguredCalendar(accountEntryId) ?? OpenConfiguredCalendar(GetFallbackCalendarAccountEntryId());
                // Both the configured calendar and the fallback calendar failed to open, so no
                // item can be created.
                if (scheduleFolder == null) { Logger.LogError("Could not open a calendar to create an appointment in.", null); return false; }
                // The item is created inside the chosen calendar folder, so it belongs to that
                // mailbox's calendar rather than the default one.
                appt = AddItemTo(scheduleFolder, OlItemType.olAppointmentItem) as AppointmentItem;
                if (appt == null)
                {
                    return false;
                }

                // The scheduling fields. Stops at Display - no Save/Send.
                try { if (!string.IsNullOrWhiteSpace(subject)) appt.Subject = subject; } catch (Exception e) { Logger.LogError("Could not set a new appointment's subject.", e); }
                // The end is used only if it comes after the start; otherwise it is one hour after
                // the start. For example, with a start of 9:00, an end of 9:30 is kept, while an
                // end of 9:00 or none gives 10:00.
                try { if (start.HasValue) { appt.Start = start.Value; appt.End = end.HasValue && end.Value > start.Value ? end.Value : start.Value.AddHours(1); } }
                catch (Exception e) { Logger.LogError("Could not set a new appointment's time.", e); }

                // The richer details (location, notes, all-day, private, reminder, etc.).
                if (details != null)
                {
                    try
                    {
                        // All-day is applied only when a start exists. The time-zone step below
                        // uses the same rule of one hour after the start when the end is missing
                        // or not later.
                        if (details.AllDayEvent && start.HasValue) appt.AllDayEvent = true;
                        if (!string.IsNullOrWhiteSpace(details.Location)) appt.Location = details.Location;
                        if (!string.IsNullOrWhiteSpace(details.Notes)) appt.Body = details.Notes;
                        if (details.Categories != null && details.Categories.Count > 0) appt.Categories = string.Join(", ", details.Categories);
                        // The int is cast straight to `OlBusyStatus`, so callers must pass
                        // Outlook's own enum numbers.
                        if (details.BusyStatus.HasValue) appt.BusyStatus = (OlBusyStatus)details.BusyStatus.Value;
                        if (details.IsPrivate) appt.Sensitivity = OlSensitivity.olPrivate;

                        // Clock-time events keep their time zone.
                        if (!string.IsNullOrEmpty(details.TimeZoneId) && !details.AllDayEvent && start.HasValue)
                            Planning.OutlookPlanningGateway.ApplyTimeZones(_outlookApp, appt, details.TimeZoneId,
                                details.TimeZoneId, start.Value, (end.HasValue && end.Value > start.Value) ? end.Value : start.Value.AddHours(1));

                        // The reminder also sets the reminder flag, not just the minutes.
                        int rem = Math.Max(details.ReminderMinutes ?? _settings.NewAppointmentReminderMinutes, 0);
                        // The reminder comes from the details or, if absent, from the settings
                        // default, and is clamped at 0. A null value with a default of 15 gives a
                        // 15-minute reminder; -5 becomes 0, which turns the reminder flag off. All
                        // details share one try, so a throw, for example in the time-zone step,
                        // skips every step after it.
                        appt.ReminderSet = rem > 0;
                        if (rem > 0) appt.ReminderMinutesBeforeStart = rem;
                    }
                    catch (Exception e) { Logger.LogError("Could not fill in a new appointment's details.", e); }
                }

                // A meeting: invite the attendees and any resources.
                bool hasResources = resources != null && resources.Count > 0;
                // Resources without attendees still switch the item to a meeting.
                if (attendees != null || hasResources)
                {
                    try
                    {
                        appt.MeetingStatus = OlMeetingStatus.olMeeting;
                        // A null attendee list adds no one. The Recipients collection is read
                        // again for the resources because `AddRecipients` releases the collection
                        // it receives.
                        AddRecipients(appt.Recipients, attendees, (int)OlMailRecipientType.olTo);
                        if (hasResources) AddRecipients(appt.Recipients, resources, (int)OlMeetingRecipientType.olResource);
                    }
                    catch (Exception e) { Logger.LogError("Could not invite everybody to a new meeting.", e); }
                }

                // The item is shown non-modally and is never saved, so closing it without saving
                // discards it.
                appt.Display(false);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(isMeeting ? "Could not open a new meeting in Outlook." : "Could not open a new appointment in Outlook.", e);
                return false;
            }
            finally
            {
                // The item is released before the folder that contains it.
                if (appt != null && Marshal.IsComObject(appt)) Marshal.ReleaseComObject(appt);
                if (scheduleFolder != null && Marshal.IsComObject(scheduleFolder)) Marshal.ReleaseComObject(scheduleFolder);
            }
        }

        /// <summary>
        /// Creates an appointment from the quick appointment composer: the captured subject, times, notes, categories and
        /// the chosen calendar account flow through an OutlookAppointment into the write pipeline's CreateAppointment().
        /// Returns the created item, or null on failure.
        /// </summary>
        public OutlookAppointment CreateQuickAppointment(string accountEntryId, QuickAppointmentInfo info)
        {
            // A subject is required; a missing info object or a blank subject ends the call before
            // anything is logged as a command.
            if (info == null || string.IsNullOrWhiteSpace(info.Subject)) { Logger.LogError("Quick appointment creation aborted because no appointment information was provided.", null); return null; }
            // `Drain` is the write pipeline; without it nothing can be created.
            if (Drain == null) { Logger.LogError("Quick appointment creation aborted because the write pipeline is not running.", null); return null; }
            Logger.LogCommand("Create quick appointment", "account=" + (accountEntryId ?? "none") + ", subject=" + info.Subject);

            // A blank account id falls back to the fallback calendar's store. If that is also
            // blank, the creation is aborted.
            string storeId = string.IsNullOrEmpty(accountEntryId) ? GetFallbackCalendarAccountEntryId() : accountEntryId;
            if (string.IsNullOrEmpty(storeId)) { Logger.LogError("Quick appointment creation aborted because no calendar was available.", null); return null; }

            DateTime start = info.LocalStart;
            // The test compares `End` with `Start`, but the stored values are the local ones. For
            // example, if `Start` is 10:00 and `End` is 10:00, the end becomes the local start
            // plus 60 minutes.
            DateTime end = info.End > info.Start ? info.LocalEnd : start.AddMinutes(60);
            // The actual times and the display times are set to the same local values.
            OutlookAppointment appt = new OutlookAppointment
            {
                Title = info.Subject,
                StartTime = start, EndTime = end, DisplayStartTime = start, DisplayEndTime = end,
                // All-day events carry no time zone.
                StartTimeZoneId = info.AllDayEvent ? null : info.TimeZoneId,
                EndTimeZoneId = info.AllDayEvent ? null : (info.EndTimeZoneId ?? info.TimeZoneId),
                AllDayEvent = info.AllDayEvent,
                Location = info.Location ?? string.Empty,
                Body = info.Notes,
                Category = (info.Categories != null && info.Categories.Count > 0) ? string.Join(", ", info.Categories) : string.Empty,
                IsPrivate = info.IsPrivate,
                ReminderMinutes = Math.Max(info.ReminderMinutes ?? _settings.NewAppointmentReminderMinutes, 0)
            };
            // The busy status is expressed as appointment flags rather than a single field.
            ApplyBusyStatus(appt, info.BusyStatus);

            // Whatever the pipeline returns is passed straight back to the caller.
            return Drain.CreateAppointment(appt, storeId);
        }

        // Applies the requested working-elsewhere / tentative / out-of-office state to a composer appointment;
        // busy and free need nothing.
        private static void ApplyBusyStatus(OutlookAppointment appointment, int? busyStatus)
        {
            // A null appointment or no requested status changes nothing.
            if (appointment == null || !busyStatus.HasValue) return;
            // Only these three statuses set a flag, and flags are only ever set to true, never
            // cleared. Busy, free and any other number leave the appointment as it is.
            switch ((OlBusyStatus)busyStatus.Value)
            {
                case OlBusyStatus.olWorkingElsewhere: appointment.WorkingElsewhere = true; break;
                case OlBusyStatus.olTentative: appointment.IsTentative = true; break;
                case OlBusyStatus.olOutOfOffice: appointment.IsOutOfOffice = true; break;
            }
        }

        // Lists the attach targets in the mailbox of the first email.
        public IReadOnlyList<AttachTargetDescriptor> GetAttachTargetsForEmails(IEnumerable<MailItem> newMails)
        {
            // The sequence is materialized once so that the count and the first element come from
            // the same enumeration.
            var mails = newMails?.ToList();
            Logger.LogCommand("Get email attach targets", $"count={(mails?.Count ?? 0)}");
            if (mails == null || mails.Count == 0) return Array.Empty<AttachTargetDescriptor>();

            try
            {
                // `Parent` is typed as object, so `dynamic` is used to reach the folder's `Store`.
                // Only the first email's store is used, even when the other emails live in
                // different stores.
                var store = (Store)((dynamic)mails[0].Parent).Store;
                return BuildAttachTargetList(store, true);
            }
            catch (Exception ex)
            {
                // Any failure yields an empty list instead of an exception.
                Logger.LogError("Error while building email attach targets", ex);
                return Array.Empty<AttachTargetDescriptor>();
            }
        }

        // Attaches the email(s) to an existing target.
        public bool AttachEmailsToExistingTarget(IEnumerable<MailItem> newMails, AttachTargetDescriptor targetDescriptor)
        {
            var mails = newMails?.ToList();
            Logger.LogCommand("Attach emails to existing target", $"count={(mails?.Count ?? 0)}");
            if (mails == null || mails.Count == 0 || targetDescriptor == null) return false;

            try
            {
                // Whatever `ResolveAttachTarget` returns is handed on unchecked; the internal
                // attach method decides what a null or unsuitable target means.
                object target = ResolveAttachTarget(targetDescriptor);
                return AttachEmailsToTargetInternal(mails, target);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error while associating emails with an existing task.", ex);
                return false;
            }
        }

        // The attach targets in the store of the first task that names an account, else in the default store.
        public IReadOnlyList<AttachTargetDescriptor> GetAttachTargetsForTasks(IEnumerable<OutlookTask> tasks)
        {
            var plannerTasks = tasks?.Where(t => t != null).ToList();
            Logger.LogCommand("Get task attach targets", $"count={(plannerTasks?.Count ?? 0)}");
            if (plannerTasks == null || plannerTasks.Count == 0) return Array.Empty<AttachTargetDescriptor>();

            Store store = null;
            Stores stores = null;
            try
            {
                // The first task carrying an account id decides the store; the account ids on the
                // other tasks are ignored.
                string accountId = plannerTasks.FirstOrDefault(t => !string.IsNullOrEmpty(t.AccountEntryId))?.AccountEntryId;
                if (!string.IsNullOrEmpty(accountId))
                {
                    stores = _outlookApp.Session.Stores;
                    // Stores are scanned linearly, with a StoreID match that ignores case. The
                    // Stores collection is released in the finally, but the matched store is kept
                    // for later use.
                    store = stores.Cast<Store>().FirstOrDefault(s => string.Equals(s.StoreID, accountId, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch { }
            finally { if (stores != null && Marshal.IsComObject(stores)) Marshal.ReleaseComObject(stores); }

            // No account id, no match, or a failed lookup all fall back to the session's default
            // store.
            if (store == null)
            {
                try { store = _outlookApp.Session.DefaultStore; } catch { }
            }
            // Even the default store is unavailable, so there are no targets to offer.
            if (store == null) return Array.Empty<AttachTargetDescriptor>();

            try
            {
                return BuildAttachTargetList(store, true);
            }
            finally
            {
                // The store is released after the list is built, whether it came from the Stores
                // collection or from `DefaultStore`.
                if (Marshal.IsComObject(store)) Marshal.ReleaseComObject(store);
            }
        }

        // Embeds the task(s) in an existing task/email and then deletes the original task(s).
        public bool AttachTasksToExistingTarget(IEnumerable<OutlookTask> tasks, AttachTargetDescriptor targetDescriptor)
        {
            var plannerTasks = tasks?.Where(t => t != null).ToList();
            Logger.LogCommand("Attach tasks to existing target", $"count={(plannerTasks?.Count ?? 0)}");
            if (plannerTasks == null || plannerTasks.Count == 0 || targetDescriptor == null) return false;

            // Only a TaskItem or a MailItem can receive the tasks; a null or any other kind of
            // item returns false before anything is changed.
            object target = ResolveAttachTarget(targetDescriptor);
            if (target == null) return false;
            TaskItem targetTask = target as TaskItem;
            MailItem targetMail = target as MailItem;
            if (targetTask == null && targetMail == null) return false;

            try
            {
                // Each task is embedded, and after the save its original is deleted from its folder;
                // if the delete fails, the embedded copy stays and so does the original.
                var attached = new List<OutlookTask>();
                // A task counts as attached only when `TryWithTaskItem` reports success. Its
                // subject becomes the embedded attachment's display name.
                foreach (var ot in plannerTasks)
                {
                    if (TryWithTaskItem(ot, item =>
                    {
                        if (targetTask != null) targetTask.Attachments.Add(item, OlAttachmentType.olEmbeddeditem, Type.Missing, item.Subject);
                        else targetMail.Attachments.Add(item, OlAttachmentType.olEmbeddeditem, Type.Missing, item.Subject);
                    })) attached.Add(ot);
                }
                // The target is saved before any originals are deleted, so the embedded copies are
                // stored first. Reversing these steps could lose a task if the save failed.
                targetTask?.Save();          // persists the attachment(s)
                targetMail?.Save();
                // Only the tasks whose embedding went through are deleted.
                foreach (var ot in attached)
                    TryWithTaskItem(ot, item => { try { item.Delete(); } catch { } });
                // Delete failures are swallowed, so the method still goes on to show the target.
                // The inspector is opened non-modally and then released.
                if (targetTask != null) { var insp = targetTask.GetInspector; try { insp.Display(false); } finally { if (insp != null && Marshal.IsComObject(insp)) Marshal.ReleaseComObject(insp); } }
                if (targetMail != null) { var insp = targetMail.GetInspector; try { insp.Display(false); } finally { if (insp != null && Marshal.IsComObject(insp)) Marshal.ReleaseComObject(insp); } }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error while attaching tasks to an existing target.", ex);
                return false;
            }
            finally
            {
                // The resolved target is released on every exit that passes through the try, both
                // success and error.
                if (target != null && Marshal.IsComObject(target)) Marshal.ReleaseComObject(target);
            }
            // This returns true only when embedding, saving and displaying all succeed.
            return true;
        }
    }
}

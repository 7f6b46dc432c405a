/*
 * Caches the hyperlinks and attachments read for tasks, and the hyperlinks read for appointments,
 * keyed by id with case ignored. TryGetKnown answers from values already on the object, or else
 * from the cache, and copies any cached values onto the object. It returns false only when nothing
 * is known yet. Load then reads the values inside work queued on OutlookWorkQueue, stores them in
 * the cache, and hands the callback and the calling thread's dispatcher to the queue. Every cache
 * access takes one lock, because stores happen inside the queued work while lookups can happen
 * elsewhere.
 */
using System;
using System.Windows.Threading;
using MyPA.Mail;
using MyPA.Planning;

namespace MyPA.Agenda
{
    internal static class TaskPreviews
    {
        /// <summary>
        /// A map that has reached this many ids is cleared completely when a new id arrives. For
        /// example, the 4001st distinct task id empties ByTaskId, which then holds only that id.
        /// </summary>
        private const int MaxEntries = 4000;
        private static readonly object Gate = new object();
        private static readonly System.Collections.Generic.Dictionary<string, Entry> ByTaskId =
            new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>> ByAppointmentId =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public System.Collections.Generic.IReadOnlyList<string> Hyperlinks;
            public System.Collections.Generic.IReadOnlyList<OutlookTaskAttachment> Attachments;
        }

        public static bool TryGetKnown(OutlookTask task,
            out System.Collections.Generic.IReadOnlyList<string> hyperlinks,
            out System.Collections.Generic.IReadOnlyList<OutlookTaskAttachment> attachments)
        {
            hyperlinks = Array.Empty<string>();
            attachments = Array.Empty<OutlookTaskAttachment>();
            // A null task counts as known, with nothing to show.
            if (task == null) return true;

            // An email may have no links, but it can still have attachments. Its links are
            // therefore known only when `Attachments` has been read too.
            if (IsEmail(task) ? task.Attachments != null : task.Hyperlinks != null)
            {
                hyperlinks = task.Hyperlinks ?? Array.Empty<string>();
                attachments = task.Attachments ?? Array.Empty<OutlookTaskAttachment>();
                // Values already read on the task are cached too, so another object with the same
                // id can find them.
                Remember(task.Id, hyperlinks, attachments);
                return true;
            }
            // An id is needed to look up the cache, so an unread task with no id is reported as
            // known and empty.
            if (string.IsNullOrEmpty(task.Id)) return true;

            lock (Gate)
            {
                // Missing means unknown, not empty.
                if (!ByTaskId.TryGetValue(task.Id, out Entry entry)) return false;
                hyperlinks = entry.Hyperlinks ?? Array.Empty<string>();
                attachments = entry.Attachments ?? Array.Empty<OutlookTaskAttachment>();
            }
            // Cached values are copied onto the task, so later calls take the first branch without
            // taking the lock.
            task.Hyperlinks = hyperlinks;
            task.Attachments = attachments;
            return true;
        }

        public static bool TryGetKnown(OutlookAppointment appointment,
            out System.Collections.Generic.IReadOnlyList<string> hyperlinks)
        {
            hyperlinks = Array.Empty<string>();
            if (appointment == null) return true;
            if (appointment.Hyperlinks != null)
            {
                hyperlinks = appointment.Hyperlinks;
                return true;
            }
            if (string.IsNullOrEmpty(appointment.Id)) return true;
            lock (Gate)
            {
                if (!ByAppointmentId.TryGetValue(appointment.Id, out System.Collections.Generic.IReadOnlyList<string> known))
                    return false;
                hyperlinks = known;
            }
            appointment.Hyperlinks = hyperlinks;
            return true;
        }

        public static void Load(OutlookTask task, Action onLoaded)
        {
            if (task == null || string.IsNullOrEmpty(task.Id) || onLoaded == null) return;
            // No work is queued for a provisional id, and onLoaded is not called.
            if (OutlookDrain.IsProvisional(task.Id)) return;
            // Captured before the work is queued, so it is the dispatcher of the thread that
            // called Load.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            string taskId = task.Id;
            // The work key contains the task id. Appointment keys add an "appointment:" prefix.
            OutlookWorkQueue.Run("task-previews:" + taskId, () =>
            {
                Planner planner = Planner.Singleton;
                if (planner == null) return;
                System.Collections.Generic.IReadOnlyList<string> hyperlinks = Array.Empty<string>();
                // Emails read only `Attachments`.
                System.Collections.Generic.IReadOnlyList<OutlookTaskAttachment> attachments = Array.Empty<OutlookTaskAttachment>();
                try
                {
                    if (IsEmail(task))
                        attachments = planner.GetTaskAttachments(task) ?? attachments;
                    else
                        hyperlinks = planner.GetTaskHyperlinks(task) ?? hyperlinks;
                }
                catch (Exception exp) { Logger.LogVerbose($"Could not read the previews for '{task.Title}': {exp.Message}"); }
                // Stored even when the read failed, so later lookups report the task as known,
                // with empty lists.
                Remember(taskId, hyperlinks, attachments);
            }, onLoaded, dispatcher);
        }

        public static void Load(OutlookAppointment appointment, Action onLoaded)
        {
            if (appointment == null || string.IsNullOrEmpty(appointment.Id) || onLoaded == null) return;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            string key = $"appointment:{appointment.Id}";
            OutlookWorkQueue.Run($"task-previews:{key}", () =>
            {
                Planner planner = Planner.Singleton;
                if (planner == null) return;
                System.Collections.Generic.IReadOnlyList<string> hyperlinks = Array.Empty<string>();
                try { hyperlinks = planner.GetAppointmentHyperlinks(appointment) ?? hyperlinks; }
                catch (Exception exp) { Logger.LogVerbose($"Could not read the links for '{appointment.Title}': {exp.Message}"); }
                lock (Gate)
                {
                    // Same bound as Remember: a full map is cleared before a new id is added.
                    if (ByAppointmentId.Count >= MaxEntries && !ByAppointmentId.ContainsKey(appointment.Id)) ByAppointmentId.Clear();
                    ByAppointmentId[appointment.Id] = hyperlinks;
                }
            }, onLoaded, dispatcher);
        }

        /// <summary>
        /// Replaces any earlier entry for the id. A null or empty id is ignored.
        /// </summary>
        private static void Remember(string id,
            System.Collections.Generic.IReadOnlyList<string> hyperlinks,
            System.Collections.Generic.IReadOnlyList<OutlookTaskAttachment> attachments)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (Gate)
            {
                if (ByTaskId.Count >= MaxEntries && !ByTaskId.ContainsKey(id)) ByTaskId.Clear();
                ByTaskId[id] = new Entry { Hyperlinks = hyperlinks, Attachments = attachments };
            }
        }

        /// <summary>
        /// Received and sent emails both count. Their previews come from attachments.
        /// </summary>
        private static bool IsEmail(OutlookTask task)
            => task.Type == OutlookTaskType.Email || task.Type == OutlookTaskType.EmailSent;
    }
}

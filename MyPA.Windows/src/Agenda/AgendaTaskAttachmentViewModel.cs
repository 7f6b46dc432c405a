/*
 * Pairs a task with one of its attachments for display and opens that attachment through the
 * shared planner on request. TryOpen returns false instead of throwing when there is no planner or
 * when opening fails.
 */
using System;

namespace MyPA.Agenda
{
    internal sealed class AgendaTaskAttachmentViewModel
    {
        public AgendaTaskAttachmentViewModel(OutlookTask task, OutlookTaskAttachment attachment)
        {
            Task = task ?? throw new ArgumentNullException(nameof(task));
            Attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
            // DisplayName is never null, because a missing attachment name becomes an empty
            // string.
            DisplayName = attachment.DisplayName ?? string.Empty;
        }

        public OutlookTask Task { get; }
        public OutlookAppointment Appointment { get; }
        public OutlookTaskAttachment Attachment { get; }
        public string DisplayName { get; }

        public bool TryOpen()
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
                return false;
            try
            {
                return Task != null && planner.OpenTaskAttachment(Task, Attachment);
            }
            catch
            {
                return false;
            }
        }
    }
}

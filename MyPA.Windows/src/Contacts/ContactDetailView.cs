using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Planning;

namespace MyPA.Contacts
{
    /// <summary>
    /// The header of one contact section: its title, how many contacts it holds, and whether it is expanded.
    /// </summary>
    internal sealed class ContactSectionHeaderViewModel : INotifyPropertyChanged
    {
        private int _count;
        private bool _isExpanded = true;

        public ContactSectionHeaderViewModel(ContactSection section)
        {
            Section = section;
            // Only the Names section is titled "Active now"; every other section is titled
            // "Everyone else".
            Title = section == ContactSection.Active ? "Active now" : "Everyone else";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ContactSection Section { get; }
        public string Title { get; }

        /// <summary>
        /// Setting Count also raises CountText, since that text is derived from the count.
        /// </summary>
        public int Count
        {
            get => _count;
            set
            {
                if (_count == value) return;
                _count = value;
                OnPropertyChanged(nameof(Count));
                OnPropertyChanged(nameof(CountText));
            }
        }

        /// <summary>
        /// The count uses group separators, for example "1,234" in an English culture.
        /// </summary>
        public string CountText => _count.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>
        /// Setting IsExpanded also raises ChevronGlyph, so the chevron flips together with the
        /// section.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                OnPropertyChanged(nameof(ChevronGlyph));
            }
        }

        public string ChevronGlyph => _isExpanded ? "\uE70D" : "\uE76C";

        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One row in a contact's detail: a task, an appointment, or an email. Built once when the
    /// detail is assembled and bound as-is, so the list never creates a view-model per render.
    /// </summary>
    internal sealed class ContactItemCard : INotifyPropertyChanged
    {
        private const string TaskGlyph = "\uF0E4";
        private const string MailTaskGlyph = "\uE715";    // Mail
        private const string SentGlyph = "\uE724";        // Send
        private const string RecurringGlyph = "\uE117";   // Refresh
        private const string MeetingGlyph = "\uE787";
        private const string AttachmentGlyph = "\uE723";  // Attach

        /// <summary>The border painted around a card with no category at all.</summary>
        private static readonly Brush NoCategoryBorder = Frozen(Color.FromRgb(200, 206, 214));

        private bool _isSelected;

        private ContactItemCard(string title, string detail, string meta, string glyph,
            string glyphTooltip, string category, string entryId, bool isDone)
        {
            // A blank or whitespace subject is shown as "(No subject)".
            Title = string.IsNullOrWhiteSpace(title) ? "(No subject)" : title;
            Detail = detail;
            Meta = meta;
            Glyph = glyph;
            GlyphTooltip = glyphTooltip;
            EntryId = entryId;
            IsDone = isDone;

            // Only the first of the categories picks the colour, while the tooltip lists the full
            // category string. A blank or empty category gives a transparent fill with a 1px grey
            // border, so the swatch stays visible.
            var first = ContactFilter.SplitCategories(category).FirstOrDefault();
            bool known = !string.IsNullOrEmpty(first);
            CategoryBrush = known ? CategoryBrushHelper.ResolveBrush(first) : CategoryBrushHelper.TransparentCategoryBrush;
            CategoryBorderBrush = known ? Brushes.Transparent : NoCategoryBorder;
            CategoryBorderThickness = known ? new Thickness(0) : new Thickness(1);
            CategoryTooltip = known ? category : "No category";
        }

        public string Title { get; }
        public string Detail { get; }
        public string Meta { get; }
        public string Glyph { get; }
        public string GlyphTooltip { get; }
        public Brush CategoryBrush { get; }
        public Brush CategoryBorderBrush { get; }
        public Thickness CategoryBorderThickness { get; }
        public string CategoryTooltip { get; }
        public string EntryId { get; }
        public bool IsDone { get; }
        /// <summary>
        /// Completed tasks and past meetings are drawn at 60% opacity.
        /// </summary>
        public double Opacity => IsDone ? 0.60 : 1.0;

        public bool IsUnread { get; private set; }
        /// <summary>
        /// An unread email title is bold; every other card uses SemiBold.
        /// </summary>
        public FontWeight TitleWeight => IsUnread ? FontWeights.Bold : FontWeights.SemiBold;

        /// <summary>Whether the email has attachments.</summary>
        public bool HasAttachments { get; private set; }

        /// <summary>Fixed attachment glyph; its visibility carries whether the email has any.</summary>
        public string AttachmentGlyphText => AttachmentGlyph;

        /// <summary>Collapsed - not invisible - on a card with no attachments.</summary>
        public Visibility AttachmentVisibility => HasAttachments ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The underlying task, when this card is one. Null for appointments and mail.</summary>
        public OutlookTask Task { get; private set; }
        public OutlookAppointment Appointment { get; private set; }

        /// <summary>True for a mail hit, or for a task flagged on a received or sent email.</summary>
        public bool IsEmail => Mail != null || (Task != null && (Task.Type == OutlookTaskType.ReceivedEmail || Task.Type == OutlookTaskType.SentEmail));

        /// <summary>Only an email card offers <b>Open email</b>.</summary>
        public Visibility EmailOpenVisibility => IsEmail ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The underlying mail hit, when this card is one.</summary>
        public MailHit Mail { get; private set; }

        /// <summary>Only a task card offers <b>Show in board</b>.</summary>
        public Visibility ShowInBoardVisibility => Task == null ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Task and appointment cards offer Day plan.</summary>
        public Visibility ShowInDayPlanVisibility =>
            Task == null && Appointment == null ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Whether this row is the one the contact window has selected. Toggled in bulk by the
        /// detail view model; every card raises on its own, so the row repaints without a rebind.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            internal set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static ContactItemCard ForTask(OutlookTask task)
        {
            // Status 2 is complete; every other status counts as open.
            bool done = task.Status == 2; // OlTaskStatus: 0 not started, 1 in progress, 2 complete, 3 waiting

            string glyph;
            string glyphTooltip;
            // Recurrence takes priority over the mail type, so a recurring flagged email shows the
            // recurring glyph.
            if (task.Recurring) { glyph = RecurringGlyph; glyphTooltip = "Recurring task"; }
            else if (task.Type == OutlookTaskType.ReceivedEmail) { glyph = MailTaskGlyph; glyphTooltip = "Flagged email"; }
            else if (task.Type == OutlookTaskType.SentEmail) { glyph = SentGlyph; glyphTooltip = "Flagged sent email"; }
            else { glyph = TaskGlyph; glyphTooltip = "Task"; }

            string detail;
            // A completed task shows its completion day when one is recorded, otherwise just
            // "Done". A due date counts only if it is after MinValue and before the year 4500; a
            // later year is treated as "No due date".
            if (done) detail = task.DateCompleted is { } done0 ? "Done " + Day(done0) : "Done";
            else if (task.DueDate > DateTime.MinValue && task.DueDate.Year < 4500) detail = "Due " + Day(task.DueDate);
            else detail = "No due date";
            // The status suffix is added only to open tasks: status 3 appends "waiting" and status
            // 1 appends "in progress".
            if (!done && task.Status == 3) detail += " · waiting";
            else if (!done && task.Status == 1) detail += " · in progress";

            string meta = task.EstimatedMinutes > 0 ? QuickTaskParser.DescribeDuration(task.EstimatedMinutes) : null;

            return new ContactItemCard(task.Title, detail, meta, glyph, glyphTooltip, task.Category, task.Id, done) { Task = task };
        }

        public static ContactItemCard ForAppointment(OutlookAppointment appointment, DateTime now)
        {
            // The agenda range, not the raw start.
            DateTime start = appointment.AgendaStart, end = appointment.AgendaEnd;
            // For example, an all-day event shows "Tomorrow · all day", and a timed one shows
            // "Today, 09:00–10:30".
            string detail = appointment.AllDayEvent
                ? Day(start) + " · all day"
                : Day(start) + ", " + start.ToString("HH:mm", CultureInfo.CurrentCulture) + "–" + end.ToString("HH:mm", CultureInfo.CurrentCulture);

            // A meeting is shown as done (dimmed) once its agenda end is before the given now.
            return new ContactItemCard(appointment.Title, detail, string.IsNullOrWhiteSpace(appointment.Location) ? null : appointment.Location,
                appointment.Recurring ? RecurringGlyph : MeetingGlyph, appointment.Recurring ? "Recurring meeting" : "Meeting",
                appointment.Category, appointment.Id, end < now) { Appointment = appointment };
        }

        public static ContactItemCard ForEmail(MailHit hit)
        {
            string who = string.IsNullOrWhiteSpace(hit.Counterpart) ? "?" : hit.Counterpart;
            string placeText = (hit.IsSent ? "To " : "From ") + who;
            if (hit.FromFiledFolder && !string.IsNullOrEmpty(hit.FolderName)) placeText += " · " + hit.FolderName;

            // Email cards never carry a category, so they always get the bordered "No category"
            // look, and they are never dimmed.
            return new ContactItemCard(hit.Subject, placeText, When(hit.When),
                hit.IsSent ? "\uE724" : "\uE715", hit.IsSent ? "Sent" : (hit.IsUnread ? "Received - unread" : "Received"),
                null, hit.EntryId, false)
            { IsUnread = hit.IsUnread, HasAttachments = hit.HasAttachments, Mail = hit };
        }

        /// <summary>
        /// The brush is frozen so the one shared static instance can be used from any thread
        /// without being changed.
        /// </summary>
        private static Brush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

        /// <summary>
        /// Days relative to today (Today, Tomorrow, Yesterday) are compared by date alone. Any
        /// other day drops the year only when it falls in the current year, for example "Mon 3 Mar"
        /// against "3 Mar 2023".
        /// </summary>
        private static string Day(DateTime when)
        {
            var today = DateTime.Today;
            if (when.Date == today) return "Today";
            if (when.Date == today.AddDays(1)) return "Tomorrow";
            if (when.Date == today.AddDays(-1)) return "Yesterday";
            return when.ToString(when.Year == today.Year ? "ddd d MMM" : "d MMM yyyy", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Today's mail shows only the time. MinValue means no date and produces an empty string
        /// rather than year 1.
        /// </summary>
        private static string When(DateTime when)
        {
            if (when == DateTime.MinValue) return string.Empty;
            var today = DateTime.Today;
            if (when.Date == today) return when.ToString("HH:mm", CultureInfo.CurrentCulture);
            if (when.Year == today.Year) return when.ToString("d MMM", CultureInfo.CurrentCulture);
            return when.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>One icon-labelled line in a contact's detail header.</summary>
    internal sealed class ContactDetailField
    {
        public ContactDetailField(string label, string value, bool isValue = true)
        {
            Label = label;
            Value = value;
            IsValue = isValue;
        }

        public string Label { get; }
        public string Value { get; }
        /// <summary>True for a value row, false for an explanatory note.</summary>
        public bool IsValue { get; }
        public Visibility ValueVisibility => IsValue ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NoteVisibility => IsValue ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Everything the detail pane shows about a person: who they are, and the tasks, appointments and
    /// correspondence MyPA has linked to them. Built once per selection.
    ///
    /// Cards are not created per render. The activity index hands over the linked ids, and each is
    /// resolved from the plan MyPA has already read; an id the plan doesn't hold is left out.
    /// </summary>
    internal sealed class ContactDetailViewModel : INotifyPropertyChanged
    {
        public IReadOnlyList<ContactItemCard> Tasks { get; } = Array.Empty<ContactItemCard>();
        public IReadOnlyList<ContactItemCard> Appointments { get; } = Array.Empty<ContactItemCard>();

        /// <summary>
        /// <paramref name="people"/> is the selection the user made - one contact, or several. The
        /// tasks, appointments and mail below always belong to <i>one</i> person, so a
        /// multi-selection shows count-only aggregate views rather than guessing whose history they are.
        /// </summary>
        public ContactDetailViewModel(IReadOnlyList<Contact> people, ActivityIndex activity, PlanningSnapshot plan, Dispatcher dispatcher,
            Func<MailRequest, CancellationToken, MailSearchResult> searchMail,
            Func<IReadOnlyList<string>> allAccounts,
            ContactDetailViewModel previous = null, Action<string, string> searchInOutlook = null)
        {
            People = people ?? Array.Empty<Contact>();
            // Person and Chip are set only for exactly one contact, so IsSingle is false for both
            // zero and many.
            if (People.Count == 1)
            {
                Person = People[0];
                Chip = ContactChipViewModel.ForPerson(Person);
            }

            ContactEmailsViewModel emailCache = previous?.Emails;
            // The email view is reused only when the same single person, matched by key, is
            // selected again; otherwise the previous one is cancelled so its pending search cannot
            // fill the new view.
            if (emailCache != null && Person != null && previous.Person?.Key == Person.Key)
            {
                Emails = emailCache;
            }
            else
            {
                emailCache?.Cancel();
                // A new email view is built even when Person is null (for no selection or for
                // several), so Emails is never null after construction.
                Emails = new ContactEmailsViewModel(Person, searchMail, allAccounts, dispatcher, emailCache, searchInOutlook);
            }

            // A multi-selection or an empty selection stops here, which leaves Tasks and
            // Appointments as empty arrays.
            if (Person == null) return;

            var history = (activity ?? ActivityIndex.Empty).For(Person.Key);

            // The person's linked tasks, resolved from the plan MyPA already read; ids it doesn't hold are dropped.
            var planning = plan?.Tasks ?? Array.Empty<OutlookTask>();
            // The plan can hold the same id more than once; grouping keeps the first task for each
            // id, so ToDictionary never throws on a duplicate key. Null tasks and null ids are
            // skipped first.
            var tasks = planning
                .Where(t => t?.Id != null)
                .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Linked ids are deduplicated without regard to case, and an id the plan does not hold
            // resolves to null and is dropped. Open tasks sort before completed ones (status 2),
            // and a task with no due date sorts last within its group.
            Tasks = history.TaskIds
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => tasks.TryGetValue(id, out var t) ? t : null)
                .Where(t => t != null)
                .OrderBy(t => t.Status == 2 ? 1 : 0)                                  // open before done
                .ThenBy(t => t.DueDate == DateTime.MinValue ? DateTime.MaxValue : t.DueDate)
                .Select(ContactItemCard.ForTask)
                .ToList();

            // The now value is read once and shared by the upcoming/past split and by each card's
            // done state, so the list order and the dimming always agree.
            var now = DateTime.Now;

            // Upcoming appointments soonest first, then past ones most recent first.
            var appointments = (plan?.Appointments ?? Array.Empty<OutlookAppointment>())
                .Where(a => a != null && a.StoreKey != null)
                .GroupBy(a => a.StoreKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var includedAppointments = history.AppointmentKeys
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(k => appointments.TryGetValue(k, out var a) ? a : null)
                .Where(a => a != null)
                .ToList();
            // Upcoming meetings come first, soonest at the top, followed by past ones with the
            // most recent at the top. An appointment counts as past only once its agenda end is
            // before now, so a meeting that is still running stays upcoming.
            Appointments = includedAppointments
                .Where(a => a.AgendaEnd >= now)
                .OrderBy(a => a.AgendaStart)
                .Concat(includedAppointments.Where(a => a.AgendaEnd < now).OrderByDescending(a => a.AgendaStart))
                .Select(a => ContactItemCard.ForAppointment(a, now))
                .ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>Every selected person - a one-element list for a single selection, whose
        /// <see cref="Person"/> alone drives the detail below.</summary>
        public IReadOnlyList<Contact> People { get; }
        /// <summary>The single contact the detail belongs to - null for a multi-selection, whose detail
        /// is intentionally a count.</summary>
        public Contact Person { get; }
        public bool IsSingle => Person != null;
        public Visibility SingleVisibility => IsSingle ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Zero selected people shows the none view rather than the many view, and each of the
        /// three visibilities is exclusive.
        /// </summary>
        public Visibility ManyVisibility => People.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NoneVisibility => People.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// N0 adds group separators to the count, for example "1,234 people selected".
        /// </summary>
        public string ManyText => string.Format("{0:N0} people selected", People.Count);
        public ContactChipViewModel Chip { get; }

        public string DisplayName => Person?.DisplayName;
        public string Organisation => Person?.Organisation;
        public Visibility OrganisationVisibility => string.IsNullOrEmpty(Person?.Organisation) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Every SMTP address (the primary first) and phone number on the card, one pane row
        /// each. Constructed per read rather than cached so a row reflects the person as they are now.</summary>
        public IReadOnlyList<ContactDetailField> Fields
        {
            get
            {
                var fields = new List<ContactDetailField>();
                if (Person == null) return fields;

                // Only SMTP addresses are listed, with the primary first; OrderBy is stable, so
                // the others keep their order. When the contact has addresses but none of them is
                // SMTP, a single note row replaces them all.
                var smtpAddresses = Person.Addresses.Where(ContactKey.IsSmtp).ToList();
                string primary = Person.PrimaryAddress;
                // With no addresses at all, no email row is added.
                if (smtpAddresses.Count == 0 && Person.Addresses.Count > 0)
                {
                    fields.Add(new ContactDetailField("Email", "Internal address only", false));
                }
                else
                {
                    var ordered = smtpAddresses
                        .OrderBy(address => string.Equals(address, primary, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                        .ToList();
                    for (int i = 0; i < ordered.Count; i++)
                        fields.Add(new ContactDetailField(i == 0 ? "Email" : "Also", ordered[i]));
                }
                foreach (var phone in Person.Phones)
                    fields.Add(new ContactDetailField(phone.Label ?? "Phone", phone.Number));

                return fields;
            }
        }

        public string SourceText =>
            Person == null ? null
            : Person.Source == ContactSource.OutlookContacts ? "In your Outlook contacts"
            : Person.IsHidden ? "Hidden - found in your mail" : "Found in your mail - not saved";
        public string Category => Person?.Category;
        /// <summary>
        /// The badge colour comes from the first category only.
        /// </summary>
        public Brush CategoryBrush => string.IsNullOrEmpty(Person?.Category)
            ? CategoryBrushHelper.TransparentCategoryBrush
            : CategoryBrushHelper.ResolveBrush(ContactFilter.SplitCategories(Person.Category).FirstOrDefault());
        public Visibility CategoryVisibility => string.IsNullOrEmpty(Person?.Category) ? Visibility.Collapsed : Visibility.Visible;

        public string TasksHeader => $"Tasks ({Tasks.Count})";
        public string AppointmentsHeader => $"Appointments ({Appointments.Count})";
        public Visibility NoTasksVisibility => Tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NoAppointmentsVisibility => Appointments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>The tasks, then the appointments, as one list of lines.</summary>
        public IReadOnlyList<ContactItemCard> Items => Tasks.Concat(Appointments).ToList();

        /// <summary>Marks which row the window has selected, by setting each card's own
        /// <see cref="ContactItemCard.IsSelected"/> - so the highlight moves without rebinding a
        /// thing.</summary>
        public void Select(ContactItemCard card)
        {
            // Every card, including the email cards, is updated, so selecting one card clears the
            // highlight on any other. Passing null clears them all.
            foreach (var c in Tasks.Concat(Appointments).Concat(Emails?.Cards ?? System.Linq.Enumerable.Empty<ContactItemCard>()))
                c.IsSelected = c == card;
        }

        /// <summary>
        /// Correspondence with this person. Kept when the same person is selected again, otherwise
        /// the previous one is cancelled and a new one is built.
        /// </summary>
        public ContactEmailsViewModel Emails { get; }

        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One mail read, as the per-person view asks for it.
    /// </summary>
    internal sealed class MailRequest
    {
        public string AccountEntryId { get; set; }
        public IReadOnlyList<string> Addresses { get; set; }
        public string DisplayName { get; set; }
        public int Max { get; set; }
        public MailSearchOptions Options { get; set; }
    }

    /// <summary>
    /// One row of a filter shell's choice list. Raises its own change event - the same contract as
    /// <see cref="ContactItemCard"/> - so the checkbox bound to <see cref="IsSelected"/> follows
    /// when the shell changes it.
    /// </summary>
    internal sealed class EmailFilterChoice<T> : INotifyPropertyChanged
    {
        private bool _isSelected;

        public EmailFilterChoice(string label, T value)
        {
            Label = label;
            Value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Label { get; }
        public T Value { get; }

        /// <summary>Set, in bulk, by the shell when a selection is applied or cleared.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            internal set
            {
                // The event is raised only on a real change, so setting every choice in bulk
                // notifies only the rows that actually changed.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>The choice's label.</summary>
        public override string ToString() => Label;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Planning;

namespace MyPA.Contacts
{
    /// <summary>
    /// Carries <see cref="PlanningStore"/>'s change notifications to the Contact
    /// Book, and runs its first sweep.
    /// </summary>
    public sealed class ContactFeed : IDisposable
    {
        private readonly PlanningStore _store;
        private readonly ContactBook _book;
        private readonly Func<DateTime> _now;

        /// <param name="now">What counts as the current moment; defaults to
        /// <see cref="DateTime.Now"/> when nothing is passed.</param>
        public ContactFeed(PlanningStore store, ContactBook book, Func<DateTime> now = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _book = book ?? throw new ArgumentNullException(nameof(book));
            _now = now ?? (() => DateTime.Now);
            // The handler stays subscribed until Dispose, which must be called to stop the store
            // keeping this feed alive.
            _store.Changed += OnStoreChanged;
        }

        public void Dispose()
            => _store.Changed -= OnStoreChanged;

        /// <summary>
        /// Sweeps every task and appointment in the store's snapshot into the book.
        /// </summary>
        public void ObserveAll()
        {
            // now is read once, so every appointment in one sweep is judged against the same
            // moment.
            var snapshot = _store.Snapshot();
            var now = _now();

            _book.Observe(snapshot.Tasks.SelectMany(t => Observations(t))
                .Concat(snapshot.Appointments.SelectMany(a => Observations(a, now)))
                .ToList());
        }

        private void OnStoreChanged(object sender, StoreChangedEventArgs e)
        {
            // A change that names no items means whole folders changed: sweep
            // everything. Otherwise only the named items are read.
            try
            {
                // Falls back to a full sweep, which can be costly on large stores.
                if (e.TaskIds.Count == 0 && e.AppointmentIds.Count == 0)
                {
                    ObserveAll();
                    return;
                }

                var now = _now();
                var observed = new List<ContactObservation>();
                foreach (string id in e.TaskIds)
                {
                    var task = _store.GetTask(id);
                    if (task != null)
                    {
                        observed.AddRange(Observations(task));
                    }
                }
                foreach (string id in e.AppointmentIds)
                {
                    var appointment = _store.GetAppointment(id);
                    if (appointment != null)
                    {
                        observed.AddRange(Observations(appointment, now));
                    }
                }
                // Ids whose items no longer exist are skipped; the book is not called when nothing
                // was found.
                if (observed.Count > 0)
                {
                    _book.Observe(observed);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not pass a store change on to the contact book.", ex);
            }
        }

        /// <summary>
        /// Every contact a task names: its participants, seen when the task was
        /// created, and its declared contacts, which carry no name and no date.
        /// </summary>
        public static IEnumerable<ContactObservation> Observations(OutlookTask task)
        {
            if (task == null)
            {
                yield break;
            }

            // An unset creation date yields no seen date rather than MinValue.
            DateTime? seenAt = task.CreatedDate > DateTime.MinValue ? task.CreatedDate : (DateTime?)null;

            foreach (var participant in task.Participants ?? Array.Empty<ContactRef>())
            {
                if (participant?.Key != null)
                {
                    yield return new ContactObservation(
                        participant.Key, participant.DisplayName, task.AccountEntryId,
                        seenAt, participant.AlsoKnownAs);
                }
            }

            foreach (var key in task.DeclaredContacts ?? Array.Empty<string>())
            {
                // Declared keys are passed as they are, with no name, date or other names, and are
                // not checked for null.
                yield return new ContactObservation(key, null, task.AccountEntryId, null, null);
            }
        }

        /// <summary>
        /// The attendees of an appointment, each as the contact the add-in built.
        /// </summary>
        public static IEnumerable<ContactObservation> Observations(OutlookAppointment appointment, DateTime now)
        {
            if (appointment == null)
            {
                yield break;
            }

            // Only a start that has already arrived becomes a seen date.
            DateTime? seenAt = appointment.StartTime <= now ? appointment.StartTime : (DateTime?)null;

            foreach (var person in appointment.Attendees ?? Array.Empty<ContactRef>())
            {
                if (person?.Key != null)
                {
                    yield return new ContactObservation(
                        person.Key, person.DisplayName, appointment.AccountEntryId, seenAt,
                        person.AlsoKnownAs);
                }
            }
        }
    }

    /// <summary>
    /// The sent-mail marks for one mailbox.
    /// </summary>
    public sealed class SentMailMark
    {
        public DateTime? High { get; set; }
        public DateTime? Floor { get; set; }
        public bool BackfillDone { get; set; }
        public int BackfillCount { get; set; }

        public DateTime? NamesScannedOn { get; set; }

        /// <summary>
        /// A shallow copy; all members are values, so the copy is independent.
        /// </summary>
        public SentMailMark Copy() => (SentMailMark)MemberwiseClone();
    }

    /// <summary>
    /// What the contact file held: every record, and every mailbox's marks.
    /// </summary>
    public sealed class ContactFileRecords
    {
        public static readonly ContactFileRecords Empty = new ContactFileRecords(null, null);

        public ContactFileRecords(IReadOnlyList<ContactRecord> records,
            IReadOnlyDictionary<string, SentMailMark> marks)
        {
            Records = records ?? Array.Empty<ContactRecord>();
            // A missing map is replaced by one that ignores case in mailbox ids; a map passed in
            // keeps its own comparer.
            Marks = marks
                ?? new Dictionary<string, SentMailMark>(StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyList<ContactRecord> Records { get; }

        /// <summary>Keyed by mailbox entry id.</summary>
        public IReadOnlyDictionary<string, SentMailMark> Marks { get; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MyPA;

namespace MyPA.Contacts
{
    /// <summary>
    /// The "People on this task" screen for one or several tasks: a header and a chip editor whose
    /// additions and removals are written to every task through the host's write path.
    /// </summary>
    internal sealed class AssociatedContactsViewModel
    {
        private readonly IReadOnlyList<OutlookTask> _tasks;
        private readonly Func<ContactBookSnapshot> _snapshot;
        private readonly Func<OutlookTask, IReadOnlyList<string>, bool> _apply;

        public AssociatedContactsViewModel(
            IReadOnlyList<OutlookTask> tasks,
            Func<ContactBookSnapshot> snapshot,
            Func<OutlookTask, IReadOnlyList<string>, bool> apply)
        {
            // Null tasks are dropped and the list is copied. Later task counts therefore match
            // what was passed at construction.
            _tasks = (tasks ?? Array.Empty<OutlookTask>()).Where(t => t != null).ToList();
            _snapshot = snapshot ?? (() => ContactBookSnapshot.Empty);
            // A host without a write path gets a screen that can watch but never change anything.
            _apply = apply ?? ((task, keys) => false);

            // With no tasks at all, this reads "People on 0 tasks".
            Header = _tasks.Count == 1
                ? "People on “" + _tasks[0].Title + "”"
                : $"People on {_tasks.Count} tasks";

            Editor = new ContactChipEditorViewModel(_snapshot);
            Editor.Added += (s, key) => AddToAll(key);
            // A coverage chip asks for its person on every task. Tasks that already have them come
            // back unchanged and are not written.
            Editor.CoverageClicked += (s, chip) => AddToAll(chip.Key);
            Editor.Removed += (s, chip) => RemoveFromAll(chip.Key);

            // Chips are shown from the start, before any gesture.
            Rebuild();
        }

        public string Header { get; }

        /// <summary>The chips and the type-ahead.</summary>
        public ContactChipEditorViewModel Editor { get; }

        /// <summary>
        /// Adds the person to every task at once; a task whose row comes back unchanged is not written.
        /// Resolved against the snapshot in hand.
        /// </summary>
        private void AddToAll(string key)
        {
            if (key == null) return;
            // One snapshot serves the whole gesture, so every task resolves the key the same way.
            var personOf = PersonOf(_snapshot());
            foreach (var task in _tasks)
            {
                var next = DeclaredContactsEdit.Add(task.DeclaredContacts, key, personOf);
                // An unchanged row is signalled by the same list instance coming back. Anything
                // else is handed to the host.
                if (!ReferenceEquals(next, task.DeclaredContacts)) _apply(task, next);
            }
            Rebuild();
        }

        /// <summary>Removing one person's chip removes every spelling of them in one gesture.</summary>
        private void RemoveFromAll(string personKey)
        {
            if (personKey == null) return;
            // The person's key is resolved through the same snapshot, so every spelling in the
            // book maps to it.
            var personOf = PersonOf(_snapshot());
            foreach (var task in _tasks)
            {
                var next = DeclaredContactsEdit.Remove(task.DeclaredContacts, personKey, personOf);
                if (!ReferenceEquals(next, task.DeclaredContacts)) _apply(task, next);
            }
            Rebuild();
        }

        private void Rebuild()
        {
            var snapshot = _snapshot();
            // Participants are shown only for a single task. Across several there are no fixed
            // chips.
            var fixedChips = _tasks.Count == 1 ? FixedChips(_tasks[0].Participants, snapshot) : new List<ContactChipViewModel>();

            // One task, its chips exactly; several, the union of what they declare, so a person is
            // addressable once even when only some of the selection has them.
            var declared = new List<ContactChipViewModel>();
            foreach (var coverage in DeclaredContactsEdit.Union(_tasks.Select(t => t.DeclaredContacts), PersonOf(snapshot)))
            {
                // Anyone not in the book still gets a chip built from the raw key, so they can be
                // removed.
                var person = snapshot.Find(coverage.PersonKey);
                var chip = person != null
                    ? ContactChipViewModel.ForPerson(person, null, canRemove: true)
                    : ContactChipViewModel.ForKey(coverage.PersonKey, canRemove: true);
                // Partial coverage only, for example "2 of 3" when one of three tasks lacks the
                // person. Full coverage shows no label.
                if (coverage.Count < _tasks.Count) chip.Coverage = $"{coverage.Count} of {_tasks.Count}";
                declared.Add(chip);
            }

            Editor.SetPeople(fixedChips, declared);
        }

        /// <summary>
        /// Read-only chips from a task's <c>Participants</c>: resolved against the directory, duplicates
        /// collapsed, and the user themselves left out.
        /// </summary>
        internal static List<ContactChipViewModel> FixedChips(IEnumerable<ContactRef> participants, ContactBookSnapshot snapshot)
        {
            var chips = new List<ContactChipViewModel>();
            // Unresolved participants are keyed by display name. Two of them with the same name
            // become one chip, and the first one's role is kept.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var participant in participants ?? Array.Empty<ContactRef>())
            {
                if (participant == null) continue;
                var contact = snapshot.Resolve(participant);
                if (contact != null && contact.IsSelf) continue; // the user never chips themselves on their own task
                // Someone outside the book is still shown, by name, under the role of their first
                // entry.
                var key = contact?.Key ?? "name:" + participant.DisplayName;
                if (!seen.Add(key)) continue;
                var role = RoleLabel(participant.Role);
                chips.Add(contact != null
                    ? ContactChipViewModel.ForPerson(contact, role, canRemove: false)
                    : ContactChipViewModel.ForName(participant, role));
            }
            return chips;
        }

        /// <summary>
        /// Canonicalises through the snapshot in hand, handing back null for anyone outside the book.
        /// The snapshot is read once per operation so one gesture resolves consistently.
        /// </summary>
        internal static Func<string, string> PersonOf(ContactBookSnapshot snapshot) => key => snapshot.Find(key)?.Key;

        private static string RoleLabel(ContactRole role)
        {
            switch (role)
            {
                case ContactRole.From: return "From";
                case ContactRole.To: return "To";
                case ContactRole.Cc: return "Cc";
                case ContactRole.Organizer: return "Host";
                // Roles not listed here give no label, so those chips land in the With group.
                default: return null;
            }
        }
    }

    /// <summary>
    /// A people field: read-only chips from participants and editable chips for declared keys.
    /// Nothing is written anywhere; the host reads <see cref="Keys"/> when it decides to.
    /// </summary>
    internal sealed class PeopleFieldViewModel
    {
        private readonly Func<ContactBookSnapshot> _snapshot;
        private IReadOnlyList<ContactRef> _participants = Array.Empty<ContactRef>();
        private IReadOnlyList<string> _original = Array.Empty<string>();
        private IReadOnlyList<string> _keys = Array.Empty<string>();

        public PeopleFieldViewModel(Func<ContactBookSnapshot> snapshot)
        {
            _snapshot = snapshot ?? (() => ContactBookSnapshot.Empty);
            Editor = new ContactChipEditorViewModel(_snapshot);
            // This only computes the next list; nothing leaves the view model until the host reads
            // Keys.
            Editor.Added += (s, key) => Change(DeclaredContactsEdit.Add(_keys, key, PersonOf()));
            Editor.Removed += (s, chip) => Change(DeclaredContactsEdit.Remove(_keys, chip.Key, PersonOf()));
        }

        public ContactChipEditorViewModel Editor { get; }

        /// <summary>The declared keys as currently edited.</summary>
        public IReadOnlyList<string> Keys => _keys;

        /// <summary>Raised when the declared keys change.</summary>
        public event EventHandler Changed;

        /// <summary>Reloading resets to the given row, which is how a host undoes an abandoned edit.</summary>
        public void Load(IReadOnlyList<ContactRef> participants, IReadOnlyList<string> declared)
        {
            _participants = participants ?? Array.Empty<ContactRef>();
            _original = declared ?? Array.Empty<string>();
            // The edited list starts as the same instance as the original. Edits replace it and
            // never change it in place.
            _keys = _original;
            // Text left from an abandoned edit is cleared before the chips are rebuilt.
            Editor.Query = string.Empty;
            Rebuild();
        }

        /// <summary>
        /// Case differences alone never mark the field dirty. Order still counts, as far as
        /// Normalise leaves it.
        /// </summary>
        public bool IsDirty => !ContactList.Normalise(_keys).SequenceEqual(ContactList.Normalise(_original), StringComparer.OrdinalIgnoreCase);

        private void Change(IReadOnlyList<string> next)
        {
            // An edit that hands back the same list is a no-op and raises no Changed.
            if (next == null || ReferenceEquals(next, _keys)) return;
            _keys = next;
            Rebuild();
            // Raised after the rebuild, so listeners see chips that match Keys.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void Rebuild()
        {
            var snapshot = _snapshot();
            var fixedChips = AssociatedContactsViewModel.FixedChips(_participants, snapshot);
            var declared = new List<ContactChipViewModel>();
            // With a single list each person appears once. No coverage label applies.
            foreach (var coverage in DeclaredContactsEdit.Union(new[] { _keys }, AssociatedContactsViewModel.PersonOf(snapshot)))
            {
                var person = snapshot.Find(coverage.PersonKey);
                declared.Add(person != null
                    ? ContactChipViewModel.ForPerson(person, null, canRemove: true)
                    : ContactChipViewModel.ForKey(coverage.PersonKey, canRemove: true));
            }
            Editor.SetPeople(fixedChips, declared);
        }

        private Func<string, string> PersonOf() => AssociatedContactsViewModel.PersonOf(_snapshot());
    }
}

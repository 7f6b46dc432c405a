using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace MyPA.Contacts
{
    /// <summary>
    /// The state behind a contact well: chips for people already on it, and a type-ahead to add more.
    /// It decides nothing about where the chips come from or where they go; hosts feed it people and
    /// listen for what was added, removed or asked to be filled.
    /// </summary>
    internal sealed class ContactChipEditorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Caps the book matches only; the new-address row is added after them, so up to nine rows
        /// can show.
        /// </summary>
        private const int MaxSuggestions = 8;

        /// <summary>
        /// Group order for fixed chips; any other label is grouped after these.
        /// </summary>
        private static readonly string[] RoleOrder = { "From", "To", "Cc", "Bcc", "With" };

        private readonly Func<ContactBookSnapshot> _snapshot;
        private string _query = string.Empty;
        /// <summary>
        /// -1 means nothing is highlighted, which a refresh always resets to before picking a row.
        /// </summary>
        private int _highlighted = -1;

        public ObservableCollection<ContactChipViewModel> Fixed { get; } =
            new ObservableCollection<ContactChipViewModel>();
        public ObservableCollection<ContactChipGroupViewModel> FixedGroups { get; } =
            new ObservableCollection<ContactChipGroupViewModel>();
        public ObservableCollection<ContactChipViewModel> People { get; } =
            new ObservableCollection<ContactChipViewModel>();
        public ObservableCollection<ContactSuggestionViewModel> Suggestions { get; } =
            new ObservableCollection<ContactSuggestionViewModel>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>A person was chosen or a free-text address entered.</summary>
        public event EventHandler<string> Added;
        /// <summary>An editable person was asked to leave; the host owns the model.</summary>
        public event EventHandler<ContactChipViewModel> Removed;
        /// <summary>A missing-coverage chip asked to be filled.</summary>
        public event EventHandler<ContactChipViewModel> CoverageClicked;

        /// <summary>
        /// Takes a delegate for the snapshot rather than asking the store at construction, so people learned
        /// after the book loaded are still found.
        /// </summary>
        public ContactChipEditorViewModel(Func<ContactBookSnapshot> snapshot)
        {
            // With no snapshot the book is empty, so only a typed address is ever offered.
            _snapshot = snapshot ?? (() => ContactBookSnapshot.Empty);
        }

        public Visibility FixedVisibility => Fixed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NobodyVisibility => People.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SuggestionsVisibility => Suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public bool HasSuggestions => Suggestions.Count > 0;

        public string Query
        {
            get { return _query; }
            set
            {
                // Null is treated as an empty box. The ordinal compare means a change in case
                // alone still refreshes the suggestions.
                var next = value ?? string.Empty;
                if (string.Equals(_query, next, StringComparison.Ordinal)) return;
                _query = next;
                Notify(nameof(Query));
                Notify(nameof(PlaceholderVisibility));
                RefreshSuggestions();
            }
        }

        /// <summary>The placeholder shows only while the box is empty.</summary>
        public Visibility PlaceholderVisibility => string.IsNullOrEmpty(_query)
            ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Chips are built by whoever owns the model: read-only fixed people and editable declared people.
        /// </summary>
        public void SetPeople(
            IEnumerable<ContactChipViewModel> fixedPeople,
            IEnumerable<ContactChipViewModel> people)
        {
            // Both lists are filled before the groups are rebuilt, because the groups read Fixed.
            Replace(Fixed, fixedPeople);
            Replace(People, people);
            RebuildFixedGroups();
            Notify(nameof(FixedVisibility));
            Notify(nameof(NobodyVisibility));
            // Refreshed last, because suggestions leave out keys already on either list, so
            // someone just added drops out of the rows.
            RefreshSuggestions();
        }

        /// <summary>From, To, Cc, Bcc, With in that order, then anything else by label; empty groups omitted.</summary>
        private void RebuildFixedGroups()
        {
            FixedGroups.Clear();
            foreach (var label in RoleOrder)
            {
                // A chip with no role, or a blank one, counts as With here.
                var group = Fixed.Where(c => Labelled(c) == label).ToList();
                if (group.Count > 0) FixedGroups.Add(new ContactChipGroupViewModel(label, group));
            }
            // Labels outside RoleOrder, such as Host, follow in the order each one first appears
            // among the fixed chips.
            foreach (var group in Fixed.Where(c => !RoleOrder.Contains(Labelled(c)))
                .GroupBy(Labelled))
                FixedGroups.Add(new ContactChipGroupViewModel(group.Key, group.ToList()));
        }

        private static string Labelled(ContactChipViewModel chip) =>
            string.IsNullOrWhiteSpace(chip?.RoleLabel) ? "With" : chip.RoleLabel;

        /// <summary>
        /// Enter takes what is in front of you: the highlighted suggestion if there is one, otherwise
        /// the first. Returns true when something was added, so the host can keep its Enter for other uses.
        /// </summary>
        public bool Commit()
        {
            // The bounds check guards the -1 state and any index left over from a shorter list.
            if (_highlighted >= 0 && _highlighted < Suggestions.Count)
            {
                Choose(Suggestions[_highlighted]);
                return true;
            }
            if (Suggestions.Count > 0)
            {
                Choose(Suggestions[0]);
                return true;
            }
            return false;
        }

        public void Choose(ContactSuggestionViewModel suggestion)
        {
            // A row without a key is ignored rather than raised as an empty addition.
            if (suggestion?.Key == null) return;
            // The box is cleared before hosts hear of the addition, so any rebuild they do in
            // response sees no query. The suggestion is still readable because the method holds
            // its own reference to it.
            Query = string.Empty;
            Added?.Invoke(this, suggestion.Key);
        }

        public void Remove(ContactChipViewModel chip)
        {
            // Read-only chips never raise Removed, whatever the caller asks.
            if (chip != null && chip.CanRemove) Removed?.Invoke(this, chip);
        }

        /// <summary>
        /// Backspace on an empty box takes the last removable chip, as other recipient boxes do.
        /// </summary>
        public void RemoveLast()
        {
            // Only editable people are candidates; fixed chips are never taken this way.
            var last = People.LastOrDefault(p => p.CanRemove);
            if (last != null) Remove(last);
        }

        public void ClickCoverage(ContactChipViewModel chip)
        {
            if (chip != null) CoverageClicked?.Invoke(this, chip);
        }

        /// <summary>Arrow keys move the highlight and clamp at the ends, which is what a combo box does.</summary>
        public void MoveHighlight(int delta)
        {
            // With no rows there is nothing to move, and _highlighted stays -1.
            if (Suggestions.Count == 0) return;
            var next = _highlighted + delta;
            // For example, with three rows and the highlight on the last, +1 leaves it there. From
            // -1, +1 lands on the first row.
            if (next < 0) next = 0;
            if (next >= Suggestions.Count) next = Suggestions.Count - 1;
            SetHighlight(next);
        }

        private void RefreshSuggestions()
        {
            Suggestions.Clear();
            _highlighted = -1;
            // The search uses trimmed text, so a box holding only spaces offers nothing.
            var query = _query.Trim();

            if (query.Length > 0)
            {
                var book = _snapshot();
                // Keys already on the well are excluded from both the book matches and the
                // new-address row. Null keys are dropped so they cannot exclude anything.
                var already = People.Select(p => p.Key)
                    .Concat(Fixed.Select(p => p.Key))
                    .Where(k => k != null)
                    .ToList();
                foreach (var person in ContactSearch.Suggest(book, query, already, MaxSuggestions))
                    Suggestions.Add(ContactSuggestionViewModel.ForPerson(person));

                // The escape hatch: whatever is in the box, committable as itself when it normalises to a key
                // that is neither in the book nor already on the well.
                var address = ContactKey.Normalize(query);
                // Only text that normalises to a key is offered as itself. The row is also skipped
                // when the book already holds that key, since the book match covers it.
                if (address != null && book.Find(address) == null && !already.Contains(address))
                    Suggestions.Add(ContactSuggestionViewModel.ForNewAddress(address));

                // The first row starts highlighted, so arrow keys begin from it.
                if (Suggestions.Count > 0) SetHighlight(0);
            }

            Notify(nameof(SuggestionsVisibility));
            Notify(nameof(HasSuggestions));
        }

        private void SetHighlight(int index)
        {
            // Every row is rewritten so that at most one is highlighted.
            for (var i = 0; i < Suggestions.Count; i++) Suggestions[i].IsHighlighted = i == index;
            _highlighted = index;
        }

        private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            // The items are copied before Clear, so a sequence that reads the target itself is not
            // emptied halfway through.
            var snapshot = (items ?? Enumerable.Empty<T>()).ToList();
            target.Clear();
            foreach (var item in snapshot) target.Add(item);
        }

        private void Notify([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One fixed group, e.g. To with its people, so the label is printed once. Chips without a role
    /// are grouped under With.
    /// </summary>
    internal sealed class ContactChipGroupViewModel
    {
        public ContactChipGroupViewModel(string label, System.Collections.Generic.IReadOnlyList<ContactChipViewModel> people)
        {
            Label = label;
            People = people;
        }

        public string Label { get; }
        public System.Collections.Generic.IReadOnlyList<ContactChipViewModel> People { get; }
    }

    /// <summary>One suggestion row: who they are, in what colour, and the detail that tells rows apart.</summary>
    internal sealed class ContactSuggestionViewModel : INotifyPropertyChanged
    {
        private bool _isHighlighted;

        private ContactSuggestionViewModel(string key, string displayName, string detail, string nameForInitials)
        {
            Key = key;
            DisplayName = displayName;
            Detail = detail;
            Initials = ContactAvatar.Initials(nameForInitials, key);
            // The colour is taken from the key alone, so a person keeps one colour whatever name
            // is shown.
            Background = ContactPalette.For(key);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Key { get; }
        public string DisplayName { get; }
        public string Detail { get; }
        public string Initials { get; }
        public Brush Background { get; }
        public Brush Foreground => ContactPalette.Initials;

        public bool IsHighlighted
        {
            get { return _isHighlighted; }
            set
            {
                if (_isHighlighted == value) return;
                _isHighlighted = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHighlighted)));
            }
        }

        public static ContactSuggestionViewModel ForPerson(Contact person)
        {
            // The organisation tells apart people who share a display name; it is left out when it merely
            // restates the address's domain.
            var detail = person.PrimaryAddress;
            // The match ignores case. When it applies, the row reads "Organisation · address";
            // otherwise the address alone is shown.
            if (!string.IsNullOrEmpty(person.Organisation)
                && !string.Equals(person.Organisation, ContactKey.DomainOf(person.PrimaryAddress), StringComparison.OrdinalIgnoreCase))
                detail = person.Organisation + " · " + detail;
            return new ContactSuggestionViewModel(person.Key, person.DisplayName, detail, person.DisplayName);
        }

        public static ContactSuggestionViewModel ForNewAddress(string key) =>
            new ContactSuggestionViewModel(key, "Add " + key, "Not in your contacts yet", null);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Planning;

namespace MyPA.Contacts
{
    /// <summary>What somebody has on the planner: open tasks, meetings and waiting mail.</summary>
    public sealed class ContactActivity
    {
        /// <summary>The activity of somebody with nothing recorded.</summary>
        public static readonly ContactActivity Nothing = new ContactActivity(null);

        internal ContactActivity(string personKey) => PersonKey = personKey;

        public string PersonKey { get; }

        /// <summary>Any open business with them right now: an open task, a meeting
        /// that is not over yet, or waiting mail.</summary>
        public bool IsLive { get; internal set; }

        /// <summary>The most recent activity, which orders the active list.</summary>
        public DateTime? LastActivity { get; internal set; }

        public int OpenTasks { get; internal set; }
        public int UpcomingMeetings { get; internal set; }
        public int WaitingEmails { get; internal set; }

        /// <summary>Every task they are on.</summary>
        public List<string> TaskIds { get; } = new List<string>();

        /// <summary>The store keys of the appointments they are on.</summary>
        public List<string> AppointmentKeys { get; } = new List<string>();
    }

    /// <summary>
    /// One waiting email, reduced to the People it involves and when it arrived.
    /// </summary>
    public sealed class WaitingMessage
    {
        public WaitingMessage(IReadOnlyList<ContactRef> people, DateTime received)
        {
            People = people ?? Array.Empty<ContactRef>();
            Received = received;
        }

        public IReadOnlyList<ContactRef> People { get; }
        public DateTime Received { get; }
    }

    /// <summary>
    /// What hangs off each person, worked out from the planning snapshot and the
    /// waiting mail handed in.
    /// </summary>
    public sealed class ActivityIndex
    {
        /// <summary>The task status meaning "Complete".</summary>
        private const int TaskStatusComplete = 2;

        /// <summary>
        /// Everything Build cannot work out falls back to this shared, empty index.
        /// </summary>
        public static readonly ActivityIndex Empty =
            new ActivityIndex(new Dictionary<string, ContactActivity>(StringComparer.Ordinal));

        private ActivityIndex(Dictionary<string, ContactActivity> byPerson) => _byPerson = byPerson;

        private readonly Dictionary<string, ContactActivity> _byPerson;

        /// <summary>
        /// An unknown or null key gets the shared Nothing instance, never a fresh one, so callers
        /// must not change it.
        /// </summary>
        public ContactActivity For(string personKey)
            => personKey != null && _byPerson.TryGetValue(personKey, out var activity)
                ? activity : ContactActivity.Nothing;

        /// <summary>Works out what each person has.</summary>
        public static ActivityIndex Build(ContactBookSnapshot book, PlanningSnapshot plan,
            IEnumerable<WaitingMessage> waiting, DateTime now)
        {
            if (book == null)
            {
                return Empty;
            }

            var byPerson = new Dictionary<string, ContactActivity>(StringComparer.Ordinal);

            // The first time a person turns up, their activity starts from the book's last-seen
            // date, so planner items only ever move it later.
            ContactActivity Of(Contact person)
            {
                if (!byPerson.TryGetValue(person.Key, out var activity))
                {
                    activity = new ContactActivity(person.Key) { LastActivity = person.LastSeen };
                    byPerson[person.Key] = activity;
                }
                return activity;
            }

            foreach (var task in plan?.Tasks ?? Array.Empty<OutlookTask>())
            {
                if (task == null)
                {
                    continue;
                }
                // Every task a person is on is recorded in TaskIds, but only those not Complete
                // count as open and make the person live.
                bool open = task.Status != TaskStatusComplete;
                // The later of creation and modification stands for when the task was last
                // touched.
                var when = new[] { task.CreatedDate, task.LastModified }.Max();
                foreach (var person in PeopleOn(book, task.Participants, task.DeclaredContacts))
                {
                    var activity = Of(person);
                    activity.TaskIds.Add(task.Id);
                    if (open)
                    {
                        activity.OpenTasks++;
                        activity.IsLive = true;
                    }
                    // Unset dates and dates after now are ignored, so a clock ahead or a future
                    // edit cannot push someone to the top.
                    if (when > DateTime.MinValue && when <= now)
                    {
                        Touch(activity, when);
                    }
                }
            }

            // Generated copies are skipped; only meetings not yet over count as live.
            foreach (var meeting in plan?.Appointments ?? Array.Empty<OutlookAppointment>())
            {
                if (meeting == null || meeting.Generated)
                {
                    continue;
                }
                // A meeting still running or yet to start counts as coming; a meeting ending
                // exactly now still counts.
                bool coming = meeting.AgendaEnd >= now;
                foreach (var person in PeopleOn(book, meeting.Attendees, null))
                {
                    var activity = Of(person);
                    activity.AppointmentKeys.Add(meeting.StoreKey);
                    if (coming)
                    {
                        activity.UpcomingMeetings++;
                        activity.IsLive = true;
                        // A coming meeting ranks as happening now, ahead of any past activity.
                        Touch(activity, now);
                    }
                    else
                    {
                        Touch(activity, meeting.AgendaStart);
                    }
                }
            }

            foreach (var message in waiting ?? Enumerable.Empty<WaitingMessage>())
            {
                if (message == null)
                {
                    continue;
                }
                foreach (var person in PeopleOn(book, message.People, null))
                {
                    var activity = Of(person);
                    activity.WaitingEmails++;
                    activity.IsLive = true;
                    // A future received time is clamped to now for the same reason as task dates.
                    Touch(activity, message.Received <= now ? message.Received : now);
                }
            }

            return new ActivityIndex(byPerson);

            // Declared contacts are resolved first, then references; each person is yielded once
            // per item, so a person listed both ways is counted once.
            IEnumerable<Contact> PeopleOn(
                ContactBookSnapshot snapshot,
                IEnumerable<ContactRef> refs,
                IEnumerable<string> declared)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string text in declared ?? Enumerable.Empty<string>())
                {
                    var person = snapshot.Find(text);
                    if (person != null && !person.IsSelf && seen.Add(person.Key))
                    {
                        yield return person;
                    }
                }
                foreach (var r in refs ?? Enumerable.Empty<ContactRef>())
                {
                    var person = snapshot.Resolve(r);
                    if (person != null && !person.IsSelf && seen.Add(person.Key))
                    {
                        yield return person;
                    }
                }
            }
        }

        private static void Touch(ContactActivity activity, DateTime when)
        {
            // Only a later moment replaces the current one; Touch never moves LastActivity
            // backwards.
            if (!activity.LastActivity.HasValue || when > activity.LastActivity.Value)
            {
                activity.LastActivity = when;
            }
        }
    }

    /// <summary>
    /// One line of a list: a section header, or one or two People.
    /// </summary>
    public sealed class ContactRow
    {
        private ContactRow(ContactSection section, Contact person, Contact second, int count)
        {
            Section = section;
            Person = person;
            Second = second;
            Count = count;
        }

        /// <summary>
        /// A section header carrying how many People are under it.
        /// </summary>
        public static ContactRow Header(ContactSection section, int count)
            => new ContactRow(section, null, null, count);

        /// <summary>One person, or two when the list is two to a row.</summary>
        public static ContactRow For(Contact person, ContactSection section, Contact second = null)
            => new ContactRow(section, person, second, 0);

        public ContactSection Section { get; }
        public Contact Person { get; }
        public Contact Second { get; }
        public int Count { get; }
        /// <summary>
        /// A header is exactly a row with no person; For must therefore always be given a person.
        /// </summary>
        public bool IsHeader => Person == null;

        /// <summary>Stable across reorders, so a selection does not travel with
        /// whoever is currently first.</summary>
        public string Key => IsHeader
            ? "section:" + Section
            : Second == null ? Person.Key : Person.Key + "|" + Second.Key;
    }

    /// <summary>
    /// Filters, sorts, groups and lays out the Contact Book's rows, as a pure
    /// function of the People, their activity, the filter and the order.
    /// </summary>
    public static class ContactBookList
    {
        /// <summary>
        /// Rows for a list.
        ///
        /// Alphabetical order has no sections. Otherwise the live People come
        /// first under an active header, most recent activity first, and everyone
        /// else follows alphabetically; an empty section is left out.
        ///
        /// <paramref name="columns"/> > 1 puts two People on a row.
        /// </summary>
        public static IReadOnlyList<ContactRow> Build(
            IEnumerable<Contact> people,
            ActivityIndex activity,
            ContactFilter filter,
            ContactOrder order,
            ICollection<ContactSection> collapsed = null,
            int columns = 1)
        {
            activity = activity ?? ActivityIndex.Empty;
            filter = filter ?? ContactFilter.Everyone;

            var visible = (people ?? Enumerable.Empty<Contact>()).Where(filter.Matches).ToList();

            if (order == ContactOrder.Alphabetical)
            {
                // Alphabetical order returns only person rows, with no headers, and ignores
                // collapsed sections.
                return Lay(visible
                        .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(p => p.Key, StringComparer.Ordinal)
                        .ToList(),
                    ContactSection.Everyone, columns).ToList();
            }

            // Most recent activity first, ties by name.
            var active = visible
                .Where(p => activity.For(p.Key).IsLive)
                .OrderByDescending(p => activity.For(p.Key).LastActivity ?? DateTime.MinValue)
                .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // The second section is the complement of the first, so nobody appears twice.
            var activeKeys = new HashSet<string>(active.Select(p => p.Key), StringComparer.Ordinal);
            var everyone = visible
                .Where(p => !activeKeys.Contains(p.Key))
                .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .ToList();

            // Capacity covers one row per visible person plus both headers.
            var rows = new List<ContactRow>(visible.Count + 2);
            if (active.Count > 0)
            {
                // The header count is the number of People, not rows, so two columns still show
                // the full count.
                rows.Add(ContactRow.Header(ContactSection.Active, active.Count));
                // A collapsed section keeps its header, so it can be reopened and its count still
                // shows.
                if (collapsed == null || !collapsed.Contains(ContactSection.Active))
                {
                    rows.AddRange(Lay(active, ContactSection.Active, columns));
                }
            }
            if (everyone.Count > 0)
            {
                rows.Add(ContactRow.Header(ContactSection.Everyone, everyone.Count));
                if (collapsed == null || !collapsed.Contains(ContactSection.Everyone))
                {
                    rows.AddRange(Lay(everyone, ContactSection.Everyone, columns));
                }
            }
            return rows;
        }

        private static IEnumerable<ContactRow> Lay(
            IReadOnlyList<Contact> people, ContactSection section, int columns)
        {
            if (columns <= 1)
            {
                foreach (var person in people)
                {
                    yield return ContactRow.For(person, section);
                }
                yield break;
            }
            // Pairs people two to a row; an odd count leaves the last row with no second person.
            for (int i = 0; i < people.Count; i += 2)
            {
                yield return ContactRow.For(people[i], section,
                    i + 1 < people.Count ? people[i + 1] : null);
            }
        }

        /// <summary>
        /// The distinct organisations among the People given, once each, with how
        /// many of them carry it; hidden People and the user are left out.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, int>> Organisations(
            IEnumerable<Contact> people)
            => (people ?? Enumerable.Empty<Contact>())
                .Where(p => !p.IsSelf && !p.IsHidden && p.Organisation != null)
                .GroupBy(p => p.Organisation, StringComparer.OrdinalIgnoreCase)
                .Select(g => new KeyValuePair<string, int>(g.First().Organisation, g.Count()))
                .OrderByDescending(p => p.Value)            // the biggest first…
                .ThenBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase)    // …the rest alphabetical
                .ToList();
    }

    /// <summary>
    /// The words the search box offers and the filter tests: name, organisation
    /// and every address. One function, so the suggestions shown and the People
    /// a list keeps agree.
    /// </summary>
    public static class ContactSearch
    {
        /// <summary>
        /// A null query or one that is blank after trimming matches everyone.
        /// </summary>
        public static bool Matches(Contact person, string query)
        {
            if (person == null)
            {
                return false;
            }

            string text = query?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            // IndexOf with CurrentCultureIgnoreCase is what a person means by "contains".
            if (Contains(person.DisplayName, text)) return true;
            if (Contains(person.Organisation, text)) return true;

            // Addresses are tested one by one; Addresses must not be null.
            foreach (string address in person.Addresses)
            {
                if (Contains(address, text)) return true;
            }

            return false;
        }

        /// <summary>
        /// The People the box offers beneath itself, given the letters typed: name
        /// matches first, then address prefixes, then the rest, most recently seen
        /// first within each.
        /// </summary>
        public static IReadOnlyList<Contact> Suggest(
            ContactBookSnapshot snapshot,
            string query,
            IEnumerable<string> alreadyChosen = null,
            int max = 8)
        {
            string text = query?.Trim();
            if (snapshot == null || string.IsNullOrEmpty(text) || max <= 0)
            {
                return Array.Empty<Contact>();
            }

            // Already chosen keys go through Find so a different spelling of a chosen person still
            // excludes them.
            var chosen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string key in alreadyChosen ?? Enumerable.Empty<string>())
            {
                var person = snapshot.Find(key);
                if (person != null)
                {
                    chosen.Add(person.Key);
                }
            }

            return snapshot.People
                .Where(p => !p.IsHidden && !p.IsSelf && !chosen.Contains(p.Key) && Matches(p, text))
                .OrderBy(p => Rank(p, text))                    // a name word first; then an address
                .ThenByDescending(p => p.LastSeen ?? DateTime.MinValue)     // recently seen first
                .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Take(max)
                .ToList();
        }

        /// <summary>0 starts a name or one of its words; 1 starts an address;
        /// 2 is the rest of what matches.</summary>
        private static int Rank(Contact person, string text)
        {
            string name = person.DisplayName ?? string.Empty;
            if (name.StartsWith(text, StringComparison.CurrentCultureIgnoreCase))
            {
                return 0;
            }

            // "Smith, Anna" splits to "Smith" and "Anna", so typing "an" ranks as a name match.
            var words = name.Split(new[] { ' ', ',', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].StartsWith(text, StringComparison.CurrentCultureIgnoreCase))
                {
                    return 0;
                }
            }

            foreach (string address in person.Addresses)
            {
                // Addresses are compared ordinally, unlike names, which use the current culture.
                if (address.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
            }

            return 2;
        }

        private static bool Contains(string value, string text)
            => value != null && value.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    /// <summary>
    /// How declared-contact lists are merged, and what the picker adds and
    /// removes, as pure functions. The lists hold keys; a caller-supplied lookup
    /// maps a key to its person.
    /// </summary>
    public static class DeclaredContactsEdit
    {
        /// <summary>One person and how many of the lists named them.</summary>
        public sealed class Coverage
        {
            public Coverage(string personKey, int count)
            { PersonKey = personKey; Count = count; }

            public string PersonKey { get; }

            /// <summary>How many of the row's lists named the person.</summary>
            public int Count { get; }
        }

        /// <summary>
        /// The People the lists mean, each once, in order of first appearance,
        /// with keys grouped through their person. <paramref name="personOf"/>
        /// answers the book's person lookup.
        /// </summary>
        public static IReadOnlyList<Coverage> Union(
            IEnumerable<IReadOnlyList<string>> lists,
            Func<string, string> personOf)
        {
            var order = new List<string>();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var keys in lists ?? Enumerable.Empty<IReadOnlyList<string>>())
            {
                // A person named twice on one list counts once for that list, so Count is never
                // more than the number of lists.
                var onThisList = new HashSet<string>(StringComparer.Ordinal);
                foreach (string key in keys ?? Array.Empty<string>())
                {
                    string p = PersonOf(key, personOf);
                    if (p == null || !onThisList.Add(p))
                    {
                        continue;
                    }
                    if (!counts.ContainsKey(p))
                    {
                        counts[p] = 0;
                        order.Add(p);
                    }
                    counts[p]++;
                }
            }
            // Order is first appearance across all lists, not by count.
            return order.Select(p => new Coverage(p, counts[p])).ToList();
        }

        /// <summary>
        /// Adds a key the way the picker does: if it is already one of the list's
        /// people nothing changes; otherwise the list gains the normalized key.
        /// </summary>
        public static IReadOnlyList<string> Add(
            IReadOnlyList<string> declared,
            string key,
            Func<string, string> personOf)
        {
            var current = declared ?? Array.Empty<string>();
            // A key that does not normalize leaves the list unchanged.
            string normalized = ContactKey.Normalize(key);
            if (normalized == null)
            {
                return current;
            }
            string person = PersonOf(normalized, personOf);
            // The comparison goes through the person, so adding another address of someone already
            // listed changes nothing.
            if (current.Any(k => string.Equals(PersonOf(k, personOf), person, StringComparison.Ordinal)))
            {
                return current;
            }
            return current.Concat(new[] { normalized }).ToList();
        }

        /// <summary>
        /// Removes what the picker's checkbox unticks: every key of that
        /// person from the list, in whatever spelling they are recorded.
        /// </summary>
        public static IReadOnlyList<string> Remove(
            IReadOnlyList<string> declared,
            string personKey,
            Func<string, string> personOf)
        {
            var current = declared ?? Array.Empty<string>();
            string person = PersonOf(personKey, personOf);
            if (person == null)
            {
                return current;
            }
            var kept = current
                .Where(k => !string.Equals(PersonOf(k, personOf), person, StringComparison.Ordinal))
                .ToList();
            // The same list instance comes back when nothing was removed, so callers can test by
            // reference for a change.
            return kept.Count == current.Count ? current : kept;
        }

        private static string PersonOf(string key, Func<string, string> personOf)
        {
            string normalized = ContactKey.Normalize(key);
            if (normalized == null)
            {
                return null;
            }
            string person = personOf?.Invoke(normalized);
            // With no lookup or no known person, the normalized key stands for itself.
            return person ?? normalized;
        }
    }
}

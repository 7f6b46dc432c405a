using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MyPA.MachineLearning;

namespace MyPA.Contacts {
	
	/// <summary>
	/// Every sighting of every person the address books, the mail headers and the signature miner
	/// know about, folded into one book.
	///
	/// The address books, the sightings and the mined records feed in as independent streams
	/// (ReplaceAddressBook / Observe / UpsertMined) and each stream owns its own slice; the book
	/// recombines them on demand.  Snapshot() rebuilds only when something changed since the last
	/// build, so readers always see one consistent view.
	/// </summary>
	[SuppressMessage("Style", "IDE0090:Use 'new(...)'", Justification = "https://github.com/dotnet/runtime/issues/126358")]
	public sealed partial class ContactBook {
		public event EventHandler Changed;
		
		public long Version {
			get {
				lock ( _gate)
					return _version;
			}
		}
		
		public ContactDecisions Decisions {
			get {
				lock ( _gate)
					return _decisions;
			}
		}
		
		// ───────────── inputs ─────────────
		
		/// <summary>
		/// Replaces everything learned from ONE Outlook account's address book.  Called once per
		/// account — each book is its own stream, so no account's absence in a given call can
		/// forget another's contribution.  0 entries is a real value; a failed read must not call
		/// this at all, so no slice is dropped or duplicated.
		/// </summary>
		public void ReplaceAddressBook(string accountEntryId, IEnumerable<AddressBookEntry>entries) {
			lock ( _gate) {
				// The stale ids are materialised with ToList before any removal, because removing
				// from _addressBook while enumerating its Values would throw. Account ids compare
				// case-insensitively.
				foreach ( var stale in _addressBook.Values.Where(e => string.Equals(e.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase)).Select(e => e.EntryId).ToList())
					_addressBook.Remove(stale);
				// Null entries and entries without an EntryId are skipped. A duplicate EntryId
				// keeps the last entry given.
				foreach ( var entry in entries ?? Enumerable.Empty<AddressBookEntry>())
					if ( !string.IsNullOrEmpty(entry?.EntryId))
						_addressBook[ entry.EntryId] = entry;
				Touch();
			}
			// The event is raised after the lock is released, so handlers run without holding
			// _gate.
			RaiseChanged();
		}
		
		/// <summary>Folds ONE entry in immediately — what a tracking sweep does as it discovers a contact.</summary>
		public void UpsertAddressBookEntry(AddressBookEntry entry) {
			if ( string.IsNullOrEmpty(entry?.EntryId))
				return;
			
			lock ( _gate) {
				_addressBook[ entry.EntryId] = entry;
				Touch();
			}
			
			RaiseChanged();
		}
		
		/// <summary>
		/// Forgets an address-book entry that no longer exists — a deleted contact.  Unknown ids are
		/// a no-op, so a delete that never made it into the book cannot disturb anything.
		/// </summary>
		public void RemoveAddressBookEntry(string entryId) {
			if ( string.IsNullOrEmpty(entryId))
				return;
			
			bool removed;
			lock ( _gate) {
				removed = _addressBook.Remove(entryId);
				if ( removed)
					Touch();
			}
			
			if ( removed)
				RaiseChanged();
		}
		
		/// <summary>
		/// Re-keys an address-book entry whose EntryId changed while it stayed the same contact (Outlook's
		/// address-book EntryId can change as the account syncs, e.g. when an entry moves onto another
		/// container).  Keyed by EntryId, the old entry would otherwise dangle forever.
		/// Returns false when the old id is unknown or either id is empty.
		/// </summary>
		public bool RekeyAddressBookEntry(string oldEntryId, string newEntryId) {
			if ( string.IsNullOrEmpty(oldEntryId) || string.IsNullOrEmpty(newEntryId))
				return false;
			
			lock ( _gate) {
				if ( !_addressBook.TryGetValue(oldEntryId, out var entry))
					return false;
				
				_addressBook.Remove(oldEntryId);
				// The entry is rebuilt under the new id, with every other field carried over from
				// the old entry.
				_addressBook[ newEntryId] = new AddressBookEntry(newEntryId, entry.AccountEntryId, entry.DisplayName, entry.Keys, entry.CompanyName, entry.Categories, entry.Phones);
				Touch();
			}
			
			RaiseChanged();
			return true;
		}
		
		public void Observe(IEnumerable<ContactObservation>observations) {
			var changed = false;
			lock ( _gate) {
				foreach ( var observation in observations ?? Enumerable.Empty<ContactObservation>())
					if ( observation?.Key != null) {
						// Create the sighting first: even MESSAGE HEADERS must give a key a profile to
						// live in, so that when the sent/seen mining later reads the same mail it
						// already has a home and never opens the message body for it.  A header proves
						// the address exists; a name we have seen before but now arrive without is
						// still simply that name (supplement, don't discard).
						if ( !_sightings.TryGetValue(observation.Key, out var sighting)) {
							sighting = new Sighting();
							_sightings[ observation.Key] = sighting;
							changed = true;
						}
						
						changed |= sighting.Add(observation);
						
						// The alias is sighted too, with the same name, account and time.
						if ( observation.AlsoKnownAs != null && !string.Equals(observation.AlsoKnownAs, observation.Key, StringComparison.Ordinal)) {
							if ( !_sightings.TryGetValue(observation.AlsoKnownAs, out var alias)) {
								alias = new Sighting();
								_sightings[ observation.AlsoKnownAs] = alias;
								changed = true;
							}
							
							// The alias copy is passed a null AlsoKnownAs, so it adds no alias
							// entry of its own. The link is already held in the primary key's
							// Aliases.
							changed |= alias.Add(new ContactObservation(observation.AlsoKnownAs, observation.DisplayName, observation.AccountEntryId, observation.SeenAt, null));
						}
					}
				
				if ( changed)
					Touch();
			}
			
			if ( changed)
				RaiseChanged();
		}
		
		/// <summary>
		/// Supplements names only, and only where the book ALREADY KNOWS THE PERSON — an existing
		/// profile, or a key it already files a name against.
		///
		/// Routing every GAL entry through Observe() would turn the book into an image of the whole
		/// directory; routing none of them would leave a lookup blind to everyone it had not yet
		/// emailed or met.  So this pass carries no identity: an address names a contact only once
		/// something else has done so.  A person corresponding with us already has that evidence, so
		/// their GAL entry lands here and improves their name; the other rows are discarded at the door.
		/// </summary>
		public void ObserveNames(IEnumerable<ContactObservation>observations) {
			var changed = false;
			lock ( _gate) {
				foreach ( var observation in observations ?? Enumerable.Empty<ContactObservation>())
					if ( observation?.Key != null
						&& observation.DisplayName != null
						&& ContactKey.Normalize(observation.DisplayName) == null
						&& KnownLocked(observation.Key)) {
						// Creating the sighting does not set changed by itself. Only a name that
						// sighting.Add actually records counts as a change.
						if ( !_sightings.TryGetValue(observation.Key, out var sighting)) {
							sighting = new Sighting();
							_sightings[ observation.Key] = sighting;
						}
						
						// Deliberately no sighting for AlsoKnownAs: the address the GAL resolved to
						// gains no profile of its own from this pass.
						changed |= sighting.Add(observation);
					}
				
				if ( changed)
					Touch();
			}
			
			if ( changed)
				RaiseChanged();
		}
		
		/// <summary>
		/// "The book already knows this person" — the same three sources Snapshot() folds together,
		/// tested one key at a time and without materialising a snapshot per GAL row.
		/// </summary>
		private bool KnownLocked(string key) => _sightings.ContainsKey(key) || _mined.ContainsKey(key)
			|| _addressBook.Values.Any(e => e.Keys.Contains(key, StringComparer.Ordinal));

		public void ReplaceMined(IEnumerable<ContactRecord>records) {
			lock ( _gate) {
				// This replaces the whole mined set. MergeMined overwrites per key, whereas
				// AddMined combines with what is held.
				_mined.Clear();
				MergeMined(records);
				Touch();
			}
			
			RaiseChanged();
		}
		
		public void UpsertMined(IEnumerable<ContactRecord>records) {
			lock ( _gate) {
				MergeMined(records);
				Touch();
			}
			
			RaiseChanged();
		}
		
		/// <summary>Merges SIGNATURE-MINED facts; a record already held for the key is combined with the new one.</summary>
		public void AddMined(IEnumerable<ContactRecord>records) {
			var changed = false;
			lock ( _gate) {
				foreach ( var record in records ?? Enumerable.Empty<ContactRecord>())
					if ( record?.Key != null) {
						// A record already held for the key is folded together with the new one
						// through ContactRecord.Combine rather than overwritten.
						_mined[ record.Key] = _mined.TryGetValue(record.Key, out var existing) ? ContactRecord.Combine(existing, record) : record;
						changed = true;
					}
				
				if ( changed)
					Touch();
			}
			
			if ( changed)
				RaiseChanged();
		}
		
		/// <summary>Concurrent read of the mined set — a copy taken under the lock.</summary>
		public IReadOnlyList<ContactRecord>MinedRecords() {
			lock ( _gate)
				return _mined.Values.ToList();
		}
		
		public void SetDecisions(ContactDecisions decisions) {
			lock ( _gate) {
				// A null decision set is treated as no decisions.
				_decisions = decisions ?? ContactDecisions.None;
				Touch();
			}
			
			RaiseChanged();
		}
		
		/// <summary>
		/// One email domain per Outlook account, used only to organise the owner's own people.
		/// An account often relays for its whole domain (one domain sent from several logins, all
		/// naming a relay operator as company) so the relay operator defines NONE of the
		/// organisations in it.  The domain does - within that account only, which is what keeps an
		/// organisation that is merely *addressed* out of the way.
		/// </summary>
		public void SetAccountDomains(IEnumerable<KeyValuePair<string, string>>domains) {
			lock ( _gate) {
				_accountDomains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach ( var d in domains ?? Enumerable.Empty<KeyValuePair<string, string>>())
					if ( !string.IsNullOrEmpty(d.Key) && !string.IsNullOrWhiteSpace(d.Value))
						_accountDomains[ d.Key ] = d.Value.Trim().ToLowerInvariant();
				
				Touch();
			}
			
			RaiseChanged();
		}
		
		/// <summary>Keys that are me. Feeds Ownership; never refiles a name against an email.</summary>
		public IReadOnlyCollection<string> OwnKeys {
			get {
				lock ( _gate)
					return _ownKeys.ToList();
			}
		}
		
		/// <summary>Everything the local account domains map to, as given - including generics such as gmail.com.</summary>
		public IReadOnlyCollection<string> OwnDomains {
			get {
				lock ( _gate)
					return _accountDomains.Values.Distinct().ToList();
			}
		}
		
		public void SetOwnAddresses(IEnumerable<string>addresses) {
			lock ( _gate) {
				// Addresses that do not normalise to a key are dropped from the own-key set.
				_ownKeys = new HashSet<string>((addresses ?? Enumerable.Empty<string>())
					.Select(ContactKey.Normalize)
					.Where(k => k != null), StringComparer.Ordinal);
				Touch();
			}
			
			RaiseChanged();
		}
		
		public ContactBookSnapshot Snapshot() {
			lock ( _gate) {
				// Rebuilds only when some input has called Touch() since the last build. Because
				// the check and the build both run under _gate, a reader never gets a snapshot
				// half-built from streams that are still changing.
				if ( _snapshot.Version != _version)
_snapshot = Build();
				
				return _snapshot;
			}
		}
		
		/// <summary>
		/// Trims the display name and any surrounding quote marks and collapses inner whitespace;
		/// a name that would clean up to nothing is no name at all.
		/// </summary>
		public static string NormalizeName(string displayName) {
			if (string.IsNullOrWhiteSpace(displayName))
				return null;
			
			// The name is trimmed, stripped of quote marks at either end, then trimmed again. For
			// example, " 'Ann  Lee' " becomes "Ann  Lee" before its inner spaces are collapsed.
			var clean = displayName.Trim().Trim('\'', '"').Trim();
			if ( clean.Length == 0)
				return null;
			
			// A null separator splits on any whitespace. Together with RemoveEmptyEntries this
			// collapses runs of whitespace, so "Ann  Lee" becomes "Ann Lee".
			return string.Join(" ", clean.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries));
		}
		
		// ───────────── folding ─────────────
		
		private void Touch() => ++_version;
		
		private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
		
		private void MergeMined(IEnumerable<ContactRecord>records) {
			foreach ( var record in records ?? Enumerable.Empty<ContactRecord>())
				if ( record?.Key != null)
					_mined[ record.Key ] = record;
		}
		
		private ContactBookSnapshot Build() {
			// ACTIVE keys only.  A key with no current evidence minted no profile and has
			// no tile, and a merge endpoint that does not resolve is already ignored below.
			// Carrying a retired key as a member would be worse than missing it: no tile could
			// ever claim it, so the operator's decision about a tile would be cast from beyond it.
			var all = new HashSet<string>(StringComparer.Ordinal);
			foreach ( var entry in _addressBook.Values)
				all.UnionWith(entry.Keys);
			
			all.UnionWith(_sightings.Keys);
			all.UnionWith(_mined.Keys);
			var forest = new UnionFind(all);
			
			// 1. Alias rings: every key a live source co-listed with another one.  Address-book
			//    entries and sightings join their keys unconditionally; the miner's aliases join
			//    only keys some live source holds, so a key never seen in any live source is never
			//    invented a partner (the self-alias trap).
			foreach ( var entry in _addressBook.Values)
				forest.UnionAll(entry.Keys);
			
			foreach ( var kv in _sightings)
				foreach ( var alias in kv.Value. Aliases)
					forest.Union(kv.Key, alias);
			
			foreach ( var record in _mined.Values)
				foreach ( var alias in record.Aliases)
					if ( all.Contains(alias))
						forest.Union(record.Key, alias);
			
			// 2. The operator's merge decisions, restricted to keys the book currently holds.
			foreach ( var merge in _decisions.Merges)
				forest.UnionAll(merge.Keys.Where(all.Contains));
			
			// 3. Fan each key's address-book entries out to it: EntryIds pointing at one contact —
			//    by different routes, on different computers — are one contact, carried once.
			var entriesByKey = new Dictionary<string, List<AddressBookEntry>>(StringComparer.Ordinal);
			// Entries are ordered by EntryId so each key's entry list comes out in the same order
			// on every build.
			foreach ( var entry in _addressBook.Values.OrderBy(e => e.EntryId, StringComparer.Ordinal))
				foreach ( var key in entry.Keys) {
					if ( !entriesByKey.TryGetValue(key, out var list))
						entriesByKey[ key ] = list = new List<AddressBookEntry>();
					
					list.Add(entry);
				}
			
			var organisationByDomain = CompaniesByDomain();
			var byKey = new Dictionary<string, Contact>(StringComparer.Ordinal);
			var contacts = new List<Contact>();
			foreach ( var members in forest.Groups()) {
				var contact = BuildPerson(members, entriesByKey, organisationByDomain);
				contacts.Add(contact);
				foreach ( var key in members)
					byKey[ key ] = contact;
			}
			
			// 4. The name index: every name any source used for a contact, except names that
			//    were used for two different contacts.
			var byName = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);
			var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			void Learn(string rawName, string key) {
				var name = NormalizeName(rawName);
				if (name == null || key == null || !byKey.TryGetValue(key, out var contact))
					return;
				// A name that normalises as a key is an address, not a name, so it never enters
				// the name index.
				if (ContactKey.Normalize(name) != null)
					return; // an address is never a name
				
				if ( ambiguous.Contains(name))
					return; // already known to be two different people
				
				// A name claimed by a second, different contact is removed and marked ambiguous,
				// and it stays ambiguous for the rest of the build. For example, "Sam" filed
				// against two separate people resolves to neither.
				if ( byName.TryGetValue(name, out var owner)) {
					if ( !ReferenceEquals(owner, contact)) {
						byName.Remove(name);
						ambiguous.Add(name);
					}
					
					return;
				}
				
				byName[ name ] = contact;
			}
			
			foreach ( var entry in _addressBook.Values)
				foreach ( var key in entry.Keys)
					Learn(entry.DisplayName, key);
			
			foreach ( var kv in _sightings)
				foreach ( var name in kv.Value.Names.Keys)
					Learn(name, kv.Key);
			
			foreach ( var record in _mined.Values)
				Learn(record.DisplayName, record.Key);
			
			// Last: each contact's own display name.
			foreach ( var contact in contacts)
				Learn(contact.DisplayName, contact.Key);
			
			// Contacts are sorted by display name in the current culture, ignoring case. Ties fall
			// back to an ordinal compare of Key, which keeps the order stable.
			contacts.Sort((a, b) => {
				var ordinal = StringComparer.CurrentCultureIgnoreCase.Compare(a.DisplayName, b.DisplayName);
				return ordinal != 0 ? ordinal : string.CompareOrdinal(a.Key, b.Key);
			});
			return new ContactBookSnapshot(_version, contacts, byKey, byName, ambiguous);
		}
		
		private DateTime? LastSeenOf(string key) {
			DateTime? latest = null;
			// Only this key's own sightings and mined record count, never its aliases'.
			if (_sightings.TryGetValue(key, out var sighting))
				latest = Later(latest, sighting.LastSeen);
			
			if ( _mined.TryGetValue(key, out var record))
				latest = Later(latest, record.LastSeen);
			
			return latest;
		}

		/// <summary>
		/// One person from one group of keys: the address-book entries name and file them, the
		/// sightings and mined records date and count them, the decisions hide, merge and file them.
		/// </summary>
		private Contact BuildPerson(IReadOnlyList<string>members, Dictionary<string, List<AddressBookEntry>> entriesByKey, Dictionary<string, string> organisationByDomain) {
			var key = members.OrderBy(k => k, StringComparer.Ordinal).First();
			var entries = members.SelectMany(k => entriesByKey.TryGetValue(k, out var list) ? list : Enumerable.Empty<AddressBookEntry>())
				.GroupBy(e => e.EntryId, StringComparer.Ordinal).Select(g => g.First())
				.OrderBy(e => e.EntryId, StringComparer.Ordinal).ToList();
			var entry = entries.FirstOrDefault();
			var merge = _decisions.Merges.FirstOrDefault(g => g.Keys.Any(members.Contains));
			
			DateTime? lastSeen = null;
			var messageCount = 0;
			var accounts = new HashSet<string>(entries.Select(e => e.AccountEntryId).Where(a => !string.IsNullOrEmpty(a)), StringComparer.OrdinalIgnoreCase);
			foreach ( var member in members) {
				lastSeen = Later(lastSeen, LastSeenOf(member));
				if ( _sightings.TryGetValue(member, out var sighting))
					accounts.UnionWith(sighting.Accounts);
				
				if ( _mined.TryGetValue(member, out var record)) {
					messageCount += record.MessageCount;
					accounts.UnionWith(record.Accounts);
				}
			}
			
			var displayName = merge?.DisplayName ?? entries.Select(e => e.DisplayName).FirstOrDefault(n => n != null)
				?? ObservedName(members) ?? key;
			var organisation = entries.Select(e => e.CompanyName).FirstOrDefault(c => c != null)
				?? OrganisationFromDomains(members, organisationByDomain)
				?? OwnOrganisation(members, accounts, organisationByDomain);
			var category = members.Select(k => _decisions.Categories.TryGetValue(k, out var filed) ? filed : null).FirstOrDefault(c => c != null)
				?? entries.Select(e => e.Categories).FirstOrDefault(c => c != null);
			var phones = entries.SelectMany(e => e.Phones).GroupBy(p => p.Digits, StringComparer.Ordinal).Select(g => g.First()).ToList();
			return new Contact(key, displayName, members, entry != null ? ContactSource.OutlookContacts : ContactSource.FoundInMail,
				entry?.EntryId, lastSeen, messageCount, members.Any(_decisions.HiddenKeys.Contains), merge?.Id, accounts.ToList(),
				organisation, category, members.Any(_ownKeys.Contains), entry?.AccountEntryId, phones);
		}
		
		private string ObservedName(IEnumerable<string>members) {
			string best = null;
			var bestAt = DateTime.MinValue;
			void Consider(string name, DateTime at) {
				if (name == null || ContactKey.Normalize(name) != null)
					return; // an address is never a name
				
				// The most recently seen name wins. On equal times the longer name wins, so "Ann
				// Lee" beats "Ann" when both carry the same timestamp.
				if ( best == null || at > bestAt || (at == bestAt && name.Length > best.Length)) {
					best = name;
					bestAt = at;
				}
			}
			
			foreach ( var key in members) {
				if (_sightings.TryGetValue(key, out var sighting))
					foreach ( var name in sighting.Names)
						Consider(name.Key, name.Value);
				
				if ( _mined.TryGetValue(key, out var record))
					Consider(record.DisplayName, record.LastSeen);
			}
			
			return best;
		}
		
		private Dictionary<string, string>CompaniesByDomain() {
			var byDomain = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			foreach ( var entry in _addressBook.Values)
				if ( entry.CompanyName != null)
					foreach ( var domain in entry.Keys.Select(ContactKey.DomainOf)
							.Where(d => d != null && !SweepGenericDomains.IsGeneric(d))) {
						if ( !byDomain.TryGetValue(domain, out var names))
							byDomain[ domain ] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						
						names.Add(entry.CompanyName);
					}
			
			// Only domains whose address-book entries name exactly one company are kept. A domain
			// listed under two different company names defines no organisation.
			return byDomain.Where(p => p.Value.Count == 1).ToDictionary(p => p.Key, p => p.Value.First(), StringComparer.OrdinalIgnoreCase);
		}
		
		private static string OrganisationFromDomains(IEnumerable<string>addresses, Dictionary<string, string> companyByDomain) {
			var domain = addresses.Select(ContactKey.DomainOf).Where(d => d != null && !SweepGenericDomains.IsGeneric(d))
				.GroupBy(d => d, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.Key).FirstOrDefault();
			if (domain == null)
				return null;
			
			return companyByDomain.TryGetValue(domain, out var company) ? company : domain;
		}
		
		/// <summary>
		/// An owner's organisation is READ from the account's own domain, never looked up, and only
		/// for a contact known by directory (X.500) addresses alone: an account relays for its whole
		/// domain, so that domain defines no organisation for anyone merely addressed.
		/// </summary>
		private string OwnOrganisation(IReadOnlyList<string>addresses, IEnumerable<string>accounts, Dictionary<string, string> companyByDomain) {
			// All() is true for an empty list, so a contact with no addresses passes this test.
			if (!addresses.All(ContactKey.IsX500))
				return null; // browsing someone else's directory defines nothing
			
			// The first account with a configured domain decides the result.
			foreach ( var account in accounts)
				if ( _accountDomains.TryGetValue(account, out var domain))
					return companyByDomain.TryGetValue(domain, out var company) ? company : domain;
			
			return null;
		}
		
		private static DateTime? Later(DateTime? a, DateTime? b) {
			if (!a.HasValue)
				return b;
			
			if (!b.HasValue)
				return a;
			
			// On equal times the first argument is returned. A null on either side yields the
			// other value.
			return a.Value >= b.Value ? a : b;
		}
		
		// ───────────── state ─────────────
		
		private long _version;
		
		private readonly object _gate = new object();
		
		private readonly Dictionary<string, AddressBookEntry>_addressBook = new Dictionary<string, AddressBookEntry>(StringComparer.OrdinalIgnoreCase);
		
		private readonly Dictionary<string, Sighting>_sightings = new Dictionary<string, Sighting>(StringComparer.Ordinal);
		
		private readonly Dictionary<string, ContactRecord>_mined = new Dictionary<string, ContactRecord>(StringComparer.Ordinal);
		
		private Dictionary<string, string>_accountDomains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		
		private HashSet<string>_ownKeys = new HashSet<string>(StringComparer.Ordinal);
		
		private ContactDecisions _decisions = ContactDecisions.None;
		
		private ContactBookSnapshot _snapshot = ContactBookSnapshot.Empty;
		
		/// <summary>
		/// What was observed across sightings, per key — the vitals that span them, which no single
		/// record has: the latest sighting time, every name with when it was last seen, every account
		/// that vouched for the key and every alias it was seen with.
		/// </summary>
		private sealed class Sighting {
			public DateTime? LastSeen {
				get;
				private set;
			}
			
			public bool Add(ContactObservation observation) {
				var changed = false;
				if ( observation.DisplayName != null) {
					// A sighting with no time counts as DateTime.MinValue. Any dated sighting of
					// the same name then replaces it, and an undated repeat never does.
					var at = observation.SeenAt ?? DateTime.MinValue;
					if (!Names.TryGetValue(observation.DisplayName, out var seen) || at > seen) {
						Names[ observation.DisplayName ] = at;
						changed = true;
					}
				}
				
				if ( !string.IsNullOrEmpty(observation.AccountEntryId))
					changed |= Accounts.Add(observation.AccountEntryId);
				
				// Co-occurrence (e.g. RFC 2426 EMAIL;PID alternatives) joins the aliases; a key is
				// never its own alias.
				if ( observation.AlsoKnownAs != null && !string.Equals(observation.AlsoKnownAs, observation.Key, StringComparison.Ordinal))
					changed |= Aliases.Add(observation.AlsoKnownAs);
				
				// LastSeen only moves forward, and undated observations never change it.
				if ( observation.SeenAt.HasValue && (!LastSeen.HasValue || observation.SeenAt.Value > LastSeen.Value)) {
					LastSeen = observation.SeenAt;
					changed = true;
				}
				
				return changed;
			}
			
			public Dictionary<string, DateTime>Names {
				get;
			} = new Dictionary<string, DateTime>(StringComparer.Ordinal);

			public HashSet<string>Accounts {
				get;
			} = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			
			// Every key a live source co-observed with this key.
			public HashSet<string>Aliases {
				get;
			} = new HashSet<string>(StringComparer.Ordinal);
		}
		
		/// <summary>
		/// A plain union-find. The ordinally smallest key is always the root - groups are small and
		/// built rarely, and a deterministic root means the same person comes out the same way on
		/// every build and every machine.
		/// </summary>
		private sealed class UnionFind {
			private readonly Dictionary<string, string>_parent;

			public UnionFind(IEnumerable<string>keys) {
				_parent = keys.ToDictionary(k => k, k => k, StringComparer.Ordinal);
			}
			
			public void Union(string a, string b) {
				// Keys that are null or not in the forest are ignored. A union can therefore never
				// add a key that Build did not collect into all.
				if (a == null || b == null || !_parent.ContainsKey(a) || !_parent.ContainsKey(b))
					return;
				
				var ra = Find(a);
				var rb = Find(b);
				if ( string.Equals(ra, rb, StringComparison.Ordinal))
					return;
				
				// The ordinally smaller root always becomes the parent. For example, uniting "b@x"
				// with "a@x" makes "a@x" the root, whichever order the calls come in.
				if ( string.CompareOrdinal(ra, rb) < 0)
					_parent[ rb ] = ra;
				else
					_parent[ ra ] = rb;
			}
			
			public void UnionAll(IEnumerable<string>keys) {
				string first = null;
				foreach ( var key in keys)
					if ( _parent.ContainsKey(key)) {
						if ( first == null)
							first = key;
						else
							Union(first, key);
					}
			}
			
			/// <summary>
			/// The keys are copied with ToList first because Find compresses paths and writes into
			/// _parent during the grouping. Enumerating _parent.Keys directly while it is being
			/// written would throw.
			/// </summary>
			public IEnumerable<IReadOnlyList<string>>Groups() => _parent.Keys.ToList().GroupBy(Find, StringComparer.Ordinal).Select(g => (IReadOnlyList<string>) g.ToList());
			
			private string Find(string key) {
				// Walk up, then compress the path we walked.
				var root = key;
				while (!string.Equals(_parent[root], root, StringComparison.Ordinal))
					root = _parent[root];
				
				// The second walk re-points every node on the path straight at the root. A later
				// Find on any of them then takes one step.
				while (!string.Equals(_parent[key], root, StringComparison.Ordinal)) {
					var next = _parent[key];
					_parent[ key ] = root;
					key = next;
				}
				
				return root;
			}
		}
	}
}

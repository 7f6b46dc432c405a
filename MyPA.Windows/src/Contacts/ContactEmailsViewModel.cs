using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MyPA.Planning;

namespace MyPA.Contacts;

/// <summary>
/// The emails a person has been involved in, searched for in the accounts they use.
///
/// Give it a filter - words, a period, a direction, attachments - and it searches
/// again, after a pause while you type. A newer search overtakes an older one, and
/// the one that ends up on screen is always for what is actually typed. The screen
/// tells you which folders were searched, and when older mail was not on this computer.
/// </summary>
sealed class ContactEmailsViewModel : INotifyPropertyChanged
{
	/// <summary>How many cards a search shows at first, and how many more each "show more" reads.</summary>
	public const int PageSize = 10;

	/// <summary>How long before the first look, so opening a contact doesn't search at all.</summary>
	static readonly TimeSpan StartDelay = TimeSpan.FromMilliseconds(350);

	/// <summary>A pause after the last keystroke, so typing doesn't search per letter.</summary>
	static readonly TimeSpan TypingDelay = TimeSpan.FromMilliseconds(450);

	readonly Contact? _person;
	readonly Func<MailRequest, CancellationToken, MailSearchResult>? _search;
	readonly Func<IReadOnlyList<string>> _allAccounts;
	readonly Action<string, string>? _searchInOutlook;
	readonly DispatcherTimer _timer;
	CancellationTokenSource? _cancel;
	int _generation;
	bool _mayHaveMore;
	bool _isSearching;
	string _status;
	bool _inBody;
	bool _attachmentsOnly;
	EmailFilterChoice<EmailPeriod> _period;
	EmailFilterChoice<MailDirection> _direction;
	DateTime? _from, _to;

	/// <summary>What the screen names when there is no search to report on.</summary>
	const string DefaultScope = "Searches your Inbox, Sent Items, and the archive and task folders set in Settings - and everything filed under them.";

	/// <summary>How many matches the search keeps; showing more raises it, a new filter puts it back.</summary>
	int _max = PageSize;

	/// <summary>Emails the person has a part in, newest first.</summary>
	public ObservableCollection<ContactItemCard> Cards { get; } = [];

	string _scope = DefaultScope;

	/// <summary>
	/// Mail that was never downloaded to this computer sits on the server with
	/// nothing here to match, so nothing here will ever find it - this switch turns
	/// around and asks there instead.
	/// </summary>
	public Visibility ServerSearchVisibility { get; private set; } = Visibility.Collapsed;

	public ContactEmailsViewModel(Contact? person, Func<MailRequest, CancellationToken, MailSearchResult>? search, Func<IReadOnlyList<string>>? allAccounts, Dispatcher dispatcher, ContactEmailsViewModel? carryFiltersFrom = null, Action<string, string>? searchInOutlook = null)
	{
		_person = person;
		_search = search;
		_searchInOutlook = searchInOutlook;
		_allAccounts = allAccounts ?? (static () => Array.Empty<string>());

		// One choice group, so changing it clears whatever else was set.
		Periods =
		[
			new("Any time", EmailPeriod.AnyTime),
			new("Today", EmailPeriod.Today),
			new("Past week", EmailPeriod.PastWeek),
			new("Past month", EmailPeriod.PastMonth),
			new("Past 3 months", EmailPeriod.PastThreeMonths),
			new("Past year", EmailPeriod.PastYear),
			new("Between…", EmailPeriod.Between),
		];
		Directions =
		[
			new("Sent and received", MailDirection.Both),
			new("From them", MailDirection.Received),
			new("To them", MailDirection.Sent),
		];
		_period = Periods[0];
		_direction = Directions[0];

		if (carryFiltersFrom is not null)
		{
			// Looked up by value in this instance's own lists, because selection is by reference;
			// the other window's choice objects would never match. First throws if a value is
			// missing from these lists.
			_period = Periods.First(p => p.Value == carryFiltersFrom._period.Value);
			_direction = Directions.First(d => d.Value == carryFiltersFrom._direction.Value);
			_from = carryFiltersFrom._from;
			_to = carryFiltersFrom._to;
			_inBody = carryFiltersFrom._inBody;
			_attachmentsOnly = carryFiltersFrom._attachmentsOnly;
		}

		// Marks the starting pills as selected, including the carried ones; the fields were set
		// directly, so no property setter did it.
		SyncChoices();

		// Falls back to the current thread's dispatcher, so built on a worker thread the timer
		// would tick on that thread rather than the screen's.
		_timer = new(DispatcherPriority.Background, dispatcher ?? Dispatcher.CurrentDispatcher);
		// Stopped before searching, so a tick fires one search per schedule and never repeats on
		// its own interval.
		_timer.Tick += (_, _) => { _timer.Stop(); Search(); };

		// Without a person or a search there is nothing to query.
		if (_person is not null && _search is not null)
		{
			Status = "Looking for recent emails…";
			Schedule(StartDelay);
		}
	}

	public bool HasPerson => _person is not null;

	public Visibility PersonVisibility => HasPerson ? Visibility.Visible : Visibility.Collapsed;

	public Visibility NoPersonVisibility => HasPerson ? Visibility.Collapsed : Visibility.Visible;

	/// <summary>"Emails (4)" - the count your eye goes to before it reads the subjects.</summary>
	public string Header => Cards.Count == 0
		? "Emails"
		: string.Format("Emails ({0}{1})", Cards.Count, _mayHaveMore ? "+" : "");

	string _text = string.Empty;

	public string SearchText
	{
		get => _text;
		set
		{
			// A binding can push null; treating it as empty keeps the equality check from
			// restarting a search for no change.
			value ??= string.Empty;
			if (_text == value)
				return;

			_text = value;
			OnPropertyChanged(nameof(SearchText));
			OnPropertyChanged(nameof(SearchPlaceholderVisibility));
			Restart(TypingDelay);
		}
	}

	public Visibility SearchPlaceholderVisibility =>
		string.IsNullOrEmpty(_text) ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>Whether the search also reads each message's text, not just its subject and names.</summary>
	public bool SearchInBody
	{
		get => _inBody;
		set
		{
			if (_inBody == value)
				return;
			_inBody = value;
			OnPropertyChanged(nameof(SearchInBody));
			// Reading message text changes nothing without words to match, so no search is
			// restarted when the box is empty.
			if (!string.IsNullOrWhiteSpace(_text))
				Restart(TimeSpan.Zero);
		}
	}

	/// <summary>Only messages that have files with them.</summary>
	public bool AttachmentsOnly
	{
		get => _attachmentsOnly;
		set
		{
			if (_attachmentsOnly == value)
				return;
			_attachmentsOnly = value;
			OnPropertyChanged(nameof(AttachmentsOnly));
			Restart(TimeSpan.Zero);
		}
	}

	void SyncChoices()
	{
		foreach (var choice in Periods)
			choice.IsSelected = ReferenceEquals(choice, _period);
		foreach (var choice in Directions)
			choice.IsSelected = ReferenceEquals(choice, _direction);
	}

	/// <summary>
	/// What is being filtered, in words - for the screen, and so its absence can
	/// be told apart from "nothing matches".
	/// </summary>
	public string FilterSummary
	{
		get
		{
			var parts = new List<string>();

			// Each active filter adds one part; with none the summary reads "All mail", e.g. "Past
			// week · from them · with attachments".
			if (_period.Value is not EmailPeriod.AnyTime)
				parts.Add(_period.Value is EmailPeriod.Between ? Between() : _period.Label.ToLowerInvariant());

			if (_direction.Value is not MailDirection.Both)
				parts.Add(_direction.Label.ToLowerInvariant());

			if (_attachmentsOnly)
				parts.Add("with attachments");

			if (_inBody && !string.IsNullOrWhiteSpace(_text))
				parts.Add("message text too");

			return parts.Count == 0
				? "All mail"
				: char.ToUpperInvariant(parts[0][0]) + parts[0].Substring(1) + string.Join("", parts.Skip(1).Select(p => " · " + p));
		}
	}

	string Between()
	{
		var any = "any";
		// Open ends read "any", so a Between with only a start date shows "3 Sep to any".
		string Day(DateTime? d) => d?.ToString("d MMM") ?? any;
		return $"{Day(_from)} to {Day(_to)}";
	}

	/// <summary>A pill was clicked; the two groups know each other's types.</summary>
	public void Choose(object? choice)
	{
		switch (choice)
		{
			case EmailFilterChoice<EmailPeriod> period:
				SelectedPeriod = period;
				break;
			case EmailFilterChoice<MailDirection> direction:
				SelectedDirection = direction;
				break;
		}
	}

	public IReadOnlyList<EmailFilterChoice<EmailPeriod>> Periods { get; }

	public EmailFilterChoice<EmailPeriod> SelectedPeriod
	{
		get => _period;
		set
		{
			// Null and a re-click of the current pill are ignored, so neither clears the cards nor
			// searches again.
			if (value is null || ReferenceEquals(_period, value))
				return;

			_period = value;
			SyncChoices();
			OnPropertyChanged(nameof(SelectedPeriod));
			OnPropertyChanged(nameof(BetweenVisibility));
			OnPropertyChanged(nameof(FilterSummary));

			// Two blank dates would mean the same as nothing at all; offer something and show it.
			if (value.Value is EmailPeriod.Between && _from is null && _to is null)
			{
				// Only when both dates are blank; a range the user already set, even half of one,
				// is kept.
				_from = DateTime.Today.AddMonths(-1);
				_to = DateTime.Today;
				OnPropertyChanged(nameof(FromDate));
				OnPropertyChanged(nameof(ToDate));
			}

			Restart(TimeSpan.Zero);
		}
	}

	public Visibility BetweenVisibility =>
		_period.Value is EmailPeriod.Between ? Visibility.Visible : Visibility.Collapsed;

	public DateTime? FromDate
	{
		get => _from;
		set
		{
			if (_from == value)
				return;
			_from = value;
			OnPropertyChanged(nameof(FromDate));
			Restart(TimeSpan.Zero);
		}
	}

	public DateTime? ToDate
	{
		get => _to;
		set
		{
			if (_to == value)
				return;
			_to = value;
			OnPropertyChanged(nameof(ToDate));
			Restart(TimeSpan.Zero);
		}
	}

	public IReadOnlyList<EmailFilterChoice<MailDirection>> Directions { get; }

	/// <summary>Both choice groups in one list, for a menu; Choose tells them apart.</summary>
	public IReadOnlyList<object> Choices => [.. Periods, .. Directions];

	public EmailFilterChoice<MailDirection> SelectedDirection
	{
		get => _direction;
		set
		{
			if (value is null || ReferenceEquals(_direction, value))
				return;
			_direction = value;
			SyncChoices();
			OnPropertyChanged(nameof(SelectedDirection));
			OnPropertyChanged(nameof(FilterSummary));
			Restart(TimeSpan.Zero);
		}
	}

	public bool IsFiltered => !string.IsNullOrWhiteSpace(_text) || _attachmentsOnly
	                       || _period.Value != EmailPeriod.AnyTime
	                       || _direction.Value != MailDirection.Both;

	public Visibility ClearFiltersVisibility => IsFiltered ? Visibility.Visible : Visibility.Collapsed;

	public void ClearFilters()
	{
		// SearchInBody and the Between dates are kept, so choosing Between again brings back the
		// old range.
		_text = string.Empty;
		_attachmentsOnly = false;
		_period = Periods[0];
		_direction = Directions[0];
		SyncChoices();
		OnPropertyChanged(nameof(SearchText));
		OnPropertyChanged(nameof(SearchPlaceholderVisibility));
		OnPropertyChanged(nameof(AttachmentsOnly));
		OnPropertyChanged(nameof(SelectedPeriod));
		OnPropertyChanged(nameof(SelectedDirection));
		OnPropertyChanged(nameof(BetweenVisibility));
		Restart(TimeSpan.Zero);
	}

	public string Status
	{
		get => _status;
		private set
		{
			_status = value;
			OnPropertyChanged(nameof(Status));
			OnPropertyChanged(nameof(StatusVisibility));
		}
	}

	public Visibility StatusVisibility => string.IsNullOrEmpty(_status) ? Visibility.Collapsed : Visibility.Visible;

	public bool IsSearching
	{
		get => _isSearching;
		private set
		{
			_isSearching = value;
			OnPropertyChanged(nameof(IsSearching));
			OnPropertyChanged(nameof(SearchingVisibility));
			OnPropertyChanged(nameof(MoreVisibility));
			OnPropertyChanged(nameof(IsEmpty));
		}
	}

	/// <summary>A finished search found nothing - not one still waiting to start or running.</summary>
	public bool IsEmpty => HasPerson && !_isSearching && !_timer.IsEnabled && Cards.Count == 0;

	public Visibility SearchingVisibility => _isSearching ? Visibility.Visible : Visibility.Collapsed;

	public Visibility MoreVisibility =>
		_mayHaveMore && !_isSearching ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>
	/// Reads another page's worth - `_max` names how many of the matches the search
	/// keeps, so this is the same search reaching a little further.
	/// </summary>
	public void ShowMore()
	{
		// While a search runs, raising _max would only be overtaken by the running search's own
		// generation check.
		if (!_mayHaveMore || _isSearching)
			return;
		_max += PageSize;
		Search(keepCards: true);
	}

	/// <summary>Stop listening - the emails went with the window they were for.</summary>
	public void Cancel()
	{
		_timer.Stop();
		// Bumping the generation makes any search still awaiting an account drop its result
		// instead of writing cards.
		_generation++;
		_cancel?.Cancel();
	}

	void Restart(TimeSpan delay)
	{
		OnPropertyChanged(nameof(ClearFiltersVisibility));
		OnPropertyChanged(nameof(FilterSummary));

		// FilterSummary and the clear button still update without a person, though nothing is
		// searched.
		if (_person is null || _search is null)
			return;

		// Any filter change goes back to one page; a larger _max would carry into the new search.
		_max = PageSize;
		Schedule(delay);
	}

	void Schedule(TimeSpan delay)
	{
		_timer.Stop();
		// Cancels the running search at once rather than when the timer fires, so it stops reading
		// mail during the pause.
		_cancel?.Cancel();

		// Zero delay searches at once, e.g. a pill click, rather than waiting a timer tick.
		if (delay <= TimeSpan.Zero)
		{
			Search();
			return;
		}

		_timer.Interval = delay;
		_timer.Start();
	}

	/// <summary>The filters as the search wants them: date bounds from the period, not a number of days.</summary>
	internal MailSearchOptions CurrentOptions()
	{
		DateTime? since = null;
		DateTime? until = null;

		var today = DateTime.Today;
		switch (_period.Value)
		{
			case EmailPeriod.Today:
				since = today;
				break;
			case EmailPeriod.PastWeek:
				since = today.AddDays(-7);
				break;
			case EmailPeriod.PastMonth:
				// AddMonths clamps to the month's last day: from 31 Mar the past month starts 28
				// or 29 Feb.
				since = today.AddMonths(-1);
				break;
			case EmailPeriod.PastThreeMonths:
				since = today.AddMonths(-3);
				break;
			case EmailPeriod.PastYear:
				since = today.AddYears(-1);
				break;
			case EmailPeriod.Between:
				// `until` is exclusive, so "to 3 Oct" includes all of the 3rd.
				since = _from?.Date;
				// With no end date until stays null and the range is open; 3 Oct becomes 4 Oct
				// 00:00.
				until = _to?.Date.AddDays(1);
				break;
		}

		return new()
		{
			Text = string.IsNullOrWhiteSpace(_text) ? null : _text.Trim(),
			InBody = _inBody,
			Since = since,
			Until = until,
			Direction = _direction.Value,
			AttachmentsOnly = _attachmentsOnly,
		};
	}

	async void Search(bool keepCards = false)
	{
		if (_person is null || _search is null)
			return;

		// Each search gets its own token, and the older one is cancelled so its worker can stop
		// early.
		_cancel?.Cancel();
		_cancel = new();
		var token = _cancel.Token;
		// The generation is taken before the first await; any later search or Cancel changes
		// _generation and this one then returns without touching the screen.
		var generation = ++_generation;

		var options = CurrentOptions();
		// Copied now because ShowMore or a restart can change _max while accounts are being read.
		var max = _max;
		// A person with no known accounts is searched across all accounts instead.
		var accounts = _person.Accounts.Count > 0
			? _person.Accounts.ToList()
			: _allAccounts().ToList();
		var addresses = _person.Addresses.ToList();
		var name = _person.DisplayName;

		IsSearching = true;
		if (!keepCards)
		{
			Cards.Clear();
			OnPropertyChanged(nameof(Header));
		}
		Status = IsFiltered
			? "Searching…"
			: "Looking for recent emails…";

		var hits = new List<MailHit>();
		var looked = new List<(string Account, IReadOnlyList<string> Folders)>();
		var partial = false;
		DateTime? since = null;

		foreach (var account in accounts)
		{
			// Returns without clearing IsSearching; a newer search or Cancel owns the screen state
			// then.
			if (token.IsCancellationRequested)
				return;

			// One account at a time, each read away from the screen's thread.
			var result = await Task.Run(() =>
				{
					try
					{
						return _search(new MailRequest
						{
							AccountEntryId = account,
							Addresses = addresses,
							DisplayName = name,
							Max = max,
							Options = options,
						}, token);
					}
					catch (Exception ex)
					{
						// Outlook's COM object can be busy with your own hands; that
						// shouldn't leave a window forever saying "Searching…".
						Logger.LogError("The contact email search failed.", ex);
						return MailSearchResult.Empty;
					}
				}).ConfigureAwait(true);

			if (generation != _generation)
				return;
			if (result is null)
				continue;

			hits.AddRange(result.Hits);
			looked.Add((account, result.Folders));
			// One account reading only downloaded mail marks the whole result as partial.
			partial |= result.OnlyDownloadedMail;
			// The latest of the accounts' cutoffs: before it, some account's mail is not here.
			if (result.DownloadedSince is { } from && (since is null || from > since))
				since = from;
		}

		if (generation != _generation)
			return;

		// Newest first, across every account searched.
		var ordered = hits.OrderByDescending(h => h.When).ToList();
		var page = ordered.Take(max).ToList();

		// Each account returns up to max hits, so reaching max overall may mean more exist; e.g.
		// two accounts with 10 each and max 10 show 10 and offer more.
		_mayHaveMore = hits.Count >= max;

		// Cleared again even when keepCards was set: the widened search returns the first pages
		// too, so all cards are rebuilt.
		Cards.Clear();
		foreach (var card in page)
			Cards.Add(ContactItemCard.ForEmail(card));
		IsSearching = false;

		Scope = DescribeScope(looked) + OnlyDownloaded(partial, since);

		Status = Cards.Count > 0
			? null
			: partial
				? "Nothing on this computer."
					+ (since is { } cutoff
						? string.Format(" Mail from before {0:d MMM yyyy} is not downloaded - it is still on the server.", cutoff)
						: " Older mail stays on the server.")
				: IsFiltered
					? "No emails match. Try fewer words, or a wider date range - or search everywhere in Outlook."
					: "No emails from or to them in these folders.";
		// The server switch is offered only when mail may be missing and nothing was found.
		ServerSearchVisibility = partial && Cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		OnPropertyChanged(nameof(ServerSearchVisibility));
		OnPropertyChanged(nameof(Header));
		OnPropertyChanged(nameof(MoreVisibility));
	}

	static string? OnlyDownloaded(bool partial, DateTime? since) =>
		!partial ? null : since is { } cutoff
			? string.Format(" Only mail downloaded to this computer - nothing before {0:d MMM yyyy}.", cutoff)
			: " Only mail downloaded to this computer; older mail stays on the server.";

	/// <summary>Which folders the last search read, in words.</summary>
	public string Scope { get => _scope; private set { _scope = string.IsNullOrEmpty(value) ? DefaultScope : value; OnPropertyChanged(nameof(Scope)); } }

	/// <summary>"Searched Inbox, Archive and Sent Items in Personal."</summary>
	string DescribeScope(IReadOnlyList<(string Account, IReadOnlyList<string> Folders)> looked)
	{
		// Accounts that reported no folders are left out of the description.
		var searched = looked.Where(l => l.Folders != null && l.Folders.Count > 0).ToList();
		if (searched.Count == 0)
			return string.Empty;

		if (searched.Count == 1)
			return "Searched " + Join(searched[0].Folders) + ".";

		// More than one account: each names its own folders.
		return "Searched " + string.Join("; ", searched.Select(
			l => Join(l.Folders) + " in " + AccountName(l.Account))) + ".";
	}

	static string AccountName(string entryId) =>
		Planner.Singleton?.GetConfiguredAccounts()
			.FirstOrDefault(a => string.Equals(a.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
			?.DisplayName
		?? "another account";

	/// <summary>"Inbox, Archive and Sent Items" - a list as it is said.</summary>
	internal static string Join(IReadOnlyList<string> names) =>
		names.Count == 1
			? names[0]
			: string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];

	/// <summary>The same search, handed to Outlook on the account the person uses.</summary>
	public void SearchInOutlook()
	{
		if (_person is null || _searchInOutlook is null)
			return;

		var account = _person.Accounts.Count > 0 ? _person.Accounts.FirstOrDefault() : _allAccounts().FirstOrDefault();
		var query = OutlookSearchQuery.For(_person.Addresses, _person.DisplayName, CurrentOptions(), null);
		// account can be null when there are no accounts; it is passed on as it is.
		_searchInOutlook(account!, query);
	}

	public event PropertyChangedEventHandler? PropertyChanged;
	void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

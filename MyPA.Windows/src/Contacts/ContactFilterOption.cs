using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using MyPA.Planning;

namespace MyPA.Contacts;

/// <summary>
/// One entry in a Contacts filter bar: a category, or one of the "All" and
/// "No category" rows.
/// </summary>
sealed class ContactFilterOption
{
	public ContactFilterOption(string label, string value, bool isAll = false, bool isNone = false, bool isCategory = false)
	{
		Label = label;
		Value = value;
		IsAll = isAll;
		IsNone = isNone;
		// Only category options get a swatch; the All and No category rows, and an empty name,
		// have none.
		Swatch = isCategory && !string.IsNullOrEmpty(value) ? CategoryBrushHelper.ResolveBrush(value) : null;
		SwatchVisibility = Swatch is null ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>The category's colour, when this option is a category.</summary>
	public Brush? Swatch { get; }

	public Visibility SwatchVisibility { get; }

	public string Label { get; }

	/// <summary>The category name, or empty for the "All" and "No category" rows.</summary>
	public string Value { get; }

	public bool IsAll { get; }
	public bool IsNone { get; }

	/// <summary>
	/// Gives the label where the option is shown as plain text, such as a combo box with no
	/// template.
	/// </summary>
	public override string ToString() => Label;
}

/// <summary>Everything a Contacts window can draw its businesses from.</summary>
sealed class ContactBookSources
{
	/// <summary>
	/// Passed through to the details panel - the person window has their own
	/// copy of this rather than reaching back into the list.
	/// </summary>
	public Func<MailRequest, CancellationToken, MailSearchResult>? SearchMail { get; set; }

	/// <summary>
	/// Hands the search off to Outlook itself, on the account the person uses - rather
	/// than only ever looking through what lives here. See <c>ContactEmailsViewModel</c>.
	/// </summary>
	public Action<string, string>? SearchInOutlook { get; set; }

	/// <summary>Looked up when something is opened, rather than captured now.</summary>
	public Func<ContactBookSnapshot> Book { get; set; } = static () => ContactBookSnapshot.Empty;

	/// <summary>Everything the plan has gathered, or nothing when there is no plan yet.</summary>
	public Func<PlanningSnapshot?> Plan { get; set; } = static () => null;

	/// <summary>
	/// Each source is a function so a window reads the current data when it opens; the defaults
	/// return empty rather than null.
	/// </summary>
	public Func<IEnumerable<WaitingMessage>> Waiting { get; set; } = static () => Enumerable.Empty<WaitingMessage>();
	public Func<IReadOnlyList<PlannerAccountInfo>> Accounts { get; set; } = static () => Array.Empty<PlannerAccountInfo>();
	public Func<IEnumerable<string>> Categories { get; set; } = static () => Enumerable.Empty<string>();
}

/// <summary>One letter of the A-Z header - carrying whether anyone starts with it, so a quiet letter can say so rather than selecting into nothing.</summary>
sealed class ContactLetterViewModel(string label) : INotifyPropertyChanged
{
	bool _hasPeople;

	public event PropertyChangedEventHandler? PropertyChanged;

	public string Label { get; } = label;

	public bool HasPeople
	{
		get => _hasPeople;
		internal set
		{
			if (_hasPeople == value)
				return;
			_hasPeople = value;
			// Opacity depends on HasPeople, so both change together.
			PropertyChanged?.Invoke(this, new("HasPeople"));
			PropertyChanged?.Invoke(this, new("Opacity"));
		}
	}

	/// <summary>Letters nobody has a card under are still listed - a rail missing a letter gives no sense of what is there.</summary>
	public double Opacity => HasPeople ? 1 : 0.35;
}

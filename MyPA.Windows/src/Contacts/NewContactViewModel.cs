using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace MyPA.Contacts
{
	// Two ways of arriving, one pane. The QUICK BAR path opens it empty with the
	// sentence box shown. The PREVIEW path opens it PREFILLED with what is known
	// about someone you mailed but never saved, and without the sentence box at
	// all. Every prefilled field stays editable.
	//
	// Nothing is written until Save. The promotion is a create, not a merge.
	internal sealed class NewContactViewModel : INotifyPropertyChanged
	{
		private string _sentence = string.Empty;
		private string _name = string.Empty;
		private string _email1 = string.Empty;
		private string _email2 = string.Empty;
		private string _email3 = string.Empty;
		private string _company = string.Empty;
		private string _phone = string.Empty;
		private ContactFilterOption _account;
		private string _category;
		private bool _isSaving;
		private string _error;

		public NewContactViewModel(
			Contact prefill,
			IEnumerable< ContactFilterOption > accounts,
			string accountEntryId,
			IEnumerable< string > categories )
		{
			foreach( var account in accounts ?? Enumerable.Empty< ContactFilterOption >() )
			{
				Accounts.Add( account );
			}

			// The requested folder by entry id, ignoring case; an unknown or null id falls back to
			// the first folder, and no folders leaves none selected.
			_account = Accounts.FirstOrDefault( a =>
				string.Equals( a.Value, accountEntryId, StringComparison.OrdinalIgnoreCase ) )
				?? Accounts.FirstOrDefault();

			// The leading empty entry is how the dropdown offers "no category".
			Categories.Add( string.Empty );

			foreach( var category in categories ?? Enumerable.Empty< string >() )
			{
				Categories.Add( category );
			}

			if( prefill == null )
			{
				return;
			}

			IsPromotion = true;
			_name = prefill.DisplayName ?? string.Empty;

			// Only SMTP addresses, and at most three, since there are just three email fields;
			// extras are dropped.
			var emails = prefill.Addresses.Where( ContactKey.IsSmtp ).Take( 3 ).ToList();
			_email1 = emails.ElementAtOrDefault( 0 ) ?? string.Empty;
			_email2 = emails.ElementAtOrDefault( 1 ) ?? string.Empty;
			_email3 = emails.ElementAtOrDefault( 2 ) ?? string.Empty;

			// An organisation equal to the address's domain, ignoring case, is left out, so the
			// company is not just the domain repeated.
			if( prefill.Organisation != null
				&& !string.Equals( prefill.Organisation, ContactKey.DomainOf( prefill.PrimaryAddress ),
					StringComparison.OrdinalIgnoreCase ) )
			{
				_company = prefill.Organisation;
			}

			var primary = prefill.PrimaryAddress;

			// No usable name or company: guess them from the primary address.
			if( string.IsNullOrWhiteSpace( _name ) || ContactNameGuess.LooksLikeAnAddress( _name ) )
			{
				// A guess that yields null keeps what was there, so the name is never blanked by
				// the guess.
				_name = ContactNameGuess.NameFrom( primary ) ?? _name;
			}

			if( string.IsNullOrWhiteSpace( _company ) )
			{
				_company = ContactNameGuess.CompanyFrom( primary ) ?? _company;
			}

			_phone = prefill.Phones?.FirstOrDefault()?.Number ?? string.Empty;

			// The first of their categories, since the dropdown holds a single value.
			_category = ContactFilter.SplitCategories( prefill.Category ).FirstOrDefault();

			// A prefilled category missing from the list is added so the dropdown can show it
			// selected.
			if( _category != null && !Categories.Contains( _category ) )
			{
				Categories.Add( _category );
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		// Raised once the contact exists.
		public event EventHandler Saved;

		public bool IsPromotion { get; }

		public string Header => IsPromotion ? "Save to Contacts" : "New contact";

		public Visibility SentenceVisibility =>
			IsPromotion ? Visibility.Collapsed : Visibility.Visible;

		public string Sentence
		{
			get => _sentence;
			set
			{
				_sentence = value ?? string.Empty;
				OnPropertyChanged();
				// Typing replaces the name, all three emails and the company each time, so edits
				// made to those fields before the sentence changes are overwritten.
				OnPropertyChanged( nameof( SentencePlaceholderVisibility ) );

				var parsed = QuickContactParser.Parse( _sentence );
				Name = parsed.Name ?? string.Empty;
				// A parse with fewer than three addresses clears the remaining fields.
				Email1 = parsed.Addresses.ElementAtOrDefault( 0 ) ?? string.Empty;
				Email2 = parsed.Addresses.ElementAtOrDefault( 1 ) ?? string.Empty;
				Email3 = parsed.Addresses.ElementAtOrDefault( 2 ) ?? string.Empty;
				Company = parsed.Company ?? string.Empty;
			}
		}

		public Visibility SentencePlaceholderVisibility =>
			string.IsNullOrEmpty( _sentence ) ? Visibility.Visible : Visibility.Collapsed;

		public string Name
		{
			get => _name;
			// CanSave is raised here because ChosenName and the save state follow the name and
			// emails.
			set { _name = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged( nameof( CanSave ) ); }
		}

		public string Email1
		{
			get => _email1;
			set { _email1 = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged( nameof( CanSave ) ); }
		}

		public string Email2
		{
			get => _email2;
			set { _email2 = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged( nameof( CanSave ) ); }
		}

		public string Email3
		{
			get => _email3;
			set { _email3 = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged( nameof( CanSave ) ); }
		}

		public string Company
		{
			get => _company;
			set { _company = value ?? string.Empty; OnPropertyChanged(); }
		}

		public string Phone
		{
			get => _phone;
			set { _phone = value ?? string.Empty; OnPropertyChanged(); }
		}

		public ObservableCollection< ContactFilterOption > Accounts { get; } =
			new ObservableCollection< ContactFilterOption >();

		public ContactFilterOption SelectedAccount
		{
			get => _account;
			// A null from the control, as when the list is refreshed, is ignored, so a folder
			// stays chosen once there is one.
			set { if( value != null ) { _account = value; OnPropertyChanged(); } }
		}

		// No choice to make when there is one folder.
		public Visibility AccountVisibility =>
			Accounts.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

		public ObservableCollection< string > Categories { get; } = new ObservableCollection< string >();

		public string SelectedCategory
		{
			get => _category ?? string.Empty;
			// Blank maps to null, so the empty first entry saves as no category; the getter turns
			// null back into the empty entry.
			set { _category = string.IsNullOrWhiteSpace( value ) ? null : value; OnPropertyChanged(); }
		}

		public string Error
		{
			get => _error;
			private set { _error = value; OnPropertyChanged(); OnPropertyChanged( nameof( ErrorVisibility ) ); }
		}

		public Visibility ErrorVisibility =>
			string.IsNullOrEmpty( _error ) ? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// Normalised, SMTP-only and de-duplicated: the same address typed twice is saved once.
		/// </summary>
		public IReadOnlyList< string > ValidAddresses =>
			new[] { _email1, _email2, _email3 }
				.Select( ContactKey.Normalize )
				.Where( ContactKey.IsSmtp )
				.Distinct()
				.ToList();

		// A contact with no email is a card with no key: it cannot be found again.
		public bool CanSave => !_isSaving && ValidAddresses.Count > 0;

		/// <summary>
		/// async void: it is called straight from the view, and the outcome is reported through
		/// Saved or Error rather than a returned task.
		/// </summary>
		public async void Save()
		{
			if( !CanSave )
			{
				return;
			}

			// Set before the await so a second click while the create runs finds CanSave false and
			// returns.
			_isSaving = true;
			OnPropertyChanged( nameof( CanSave ) );
			Error = null;

			// ConfigureAwait(true) returns to the UI thread, which the property-change and Saved
			// handlers below need.
			var created = await ContactSync.CreateContactAsync(
				_account?.Value, ChosenName, ValidAddresses, Trimmed( _company ), _category, Trimmed( _phone ) ).ConfigureAwait( true );

			_isSaving = false;
			OnPropertyChanged( nameof( CanSave ) );

			// Saved is raised only when the contact was really written; a failed
			// create raises nothing and says why.
			if( created )
			{
				Saved?.Invoke( this, EventArgs.Empty );
			}
			else
			{
				Error = "Outlook would not save the contact. Nothing was changed.";
			}
		}

		// Outlook's own form, for everything the flat list cannot hold. Hands over
		// whatever has been typed so far.
		public async void CreateInOutlook()
		{
			// Unlike Save this does not need a valid address, so an unfinished contact can still
			// be handed to Outlook's form.
			if( _isSaving )
			{
				return;
			}

			_isSaving = true;
			OnPropertyChanged( nameof( CanSave ) );
			Error = null;

			var created = await ContactSync.CreateContactInOutlookAsync(
				_account?.Value, ChosenName, ValidAddresses, Trimmed( _company ), _category, Trimmed( _phone ) ).ConfigureAwait( true );

			_isSaving = false;
			OnPropertyChanged( nameof( CanSave ) );

			// Same contract as Save: Saved is raised only when Outlook opened the form.
			if( created )
			{
				Saved?.Invoke( this, EventArgs.Empty );
			}
			else
			{
				Error = "Outlook would not open a new contact.";
			}
		}

		// No name in the box: the contact is named after its first address.
		private string ChosenName
			=> !string.IsNullOrWhiteSpace( _name ) ? _name.Trim() : ValidAddresses.FirstOrDefault();

		/// <summary>
		/// Blank becomes null so an empty company or phone is not written as an empty value.
		/// </summary>
		private static string Trimmed( string text ) =>
			string.IsNullOrWhiteSpace( text ) ? null : text.Trim();

		private void OnPropertyChanged( [CallerMemberName] string name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
		}
	}
}

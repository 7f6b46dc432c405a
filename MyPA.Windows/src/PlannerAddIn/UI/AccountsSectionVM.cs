/*
 * Binds the three account slots of the settings page to settings entries keyed by slot name:
 * Use{Slot}Account, {Slot}AccountEntryId and {Slot}CalendarEntryId. Each setter writes its setting
 * at once, reloads the slot's cached calendar list when the account changes, raises change notices
 * for every affected property and runs Validate again. Validate reports errors through
 * INotifyDataErrorInfo. The plan-around list is built from every open calendar and written back to
 * PlanAroundCalendars whenever any option changes. Refresh reads all of this again after the
 * settings were put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using MyPA;

namespace PlannerAddIn.UI
{
	/// <summary>
	/// The Accounts page: which Outlook accounts the planner works for (work, second work,
	/// personal) and the calendar of each. Choices are written into Settings on the spot, like
	/// every other page; Cancel puts the snapshot back. A slot that is switched on without an
	/// account or calendar is an error that blocks Save.
	/// </summary>
	public sealed class AccountsSectionVM : SectionVM, INotifyDataErrorInfo
	{
		/// <summary>
		/// The slot names are spliced into setting keys and property names, so they must match both
		/// exactly.
		/// </summary>
		private static readonly string[] Slots = { "Primary", "Secondary", "Personal" };

		private readonly IOutlookFacade _outlook;
		private readonly Dictionary<string, string> _errors = new Dictionary<string, string>(StringComparer.Ordinal);
		/// <summary>
		/// Holds the calendars of each slot's chosen account, read from Outlook only when the
		/// account changes or on Refresh, so the property getters never call Outlook.
		/// </summary>
		private readonly Dictionary<string, CalendarItem[]> _calendars = new Dictionary<string, CalendarItem[]>(StringComparer.Ordinal);
		private readonly CalendarItem[] _allCalendars;

		public AccountsSectionVM(ApplicationSettingsBase s, IOutlookFacade outlook) : base(s)
		{
			// Accounts must be read before LoadCalendars, which looks for the slot's account among
			// them, and the full calendar list must be read before the plan-around options are
			// built; Validate runs last, on the finished state. A null outlook leaves everything
			// empty.
			_outlook = outlook;
			Accounts = _outlook?.GetAccounts() ?? new AccountItem[0];
			foreach (string slot in Slots)
			{
				LoadCalendars(slot);
			}
			_allCalendars = _outlook?.GetAllCalendars() ?? new CalendarItem[0];
			LoadPlanAroundOptions();
			Validate();
		}

		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		/// <summary>Every account Outlook has open.</summary>
		public AccountItem[] Accounts { get; }

		public bool UsePrimaryAccount { get => Use("Primary"); set => SetUse("Primary", value); }
		public bool UseSecondaryAccount { get => Use("Secondary"); set => SetUse("Secondary", value); }
		public bool UsePersonalAccount { get => Use("Personal"); set => SetUse("Personal", value); }

		public AccountItem PrimaryAccount { get => Account("Primary"); set => SetAccount("Primary", value); }
		public AccountItem SecondaryAccount { get => Account("Secondary"); set => SetAccount("Secondary", value); }
		public AccountItem PersonalAccount { get => Account("Personal"); set => SetAccount("Personal", value); }

		public CalendarItem[] PrimaryCalendars => Calendars("Primary");
		public CalendarItem[] SecondaryCalendars => Calendars("Secondary");
		public CalendarItem[] PersonalCalendars => Calendars("Personal");

		public CalendarItem PrimaryCalendar { get => Calendar("Primary"); set => SetCalendar("Primary", value); }
		public CalendarItem SecondaryCalendar { get => Calendar("Secondary"); set => SetCalendar("Secondary", value); }
		public CalendarItem PersonalCalendar { get => Calendar("Personal"); set => SetCalendar("Personal", value); }

		/// <summary>Every calendar Outlook has open, to plan around or not.</summary>
		public ObservableCollection<PlanAroundOption> PlanAroundOptions { get; } = new ObservableCollection<PlanAroundOption>();

		public bool HasErrors => _errors.Count > 0;

		/// <summary>
		/// A null or unknown property name gives an empty list, which the binding reads as valid.
		/// </summary>
		public IEnumerable GetErrors(string propertyName) =>
			propertyName != null && _errors.TryGetValue(propertyName, out string error) ? new[] { error } : new string[0];

		/// <summary>After a cancel put the snapshot back: every slot and the plan-around list are read again.</summary>
		public override void Refresh()
		{
			foreach (string slot in Slots)
			{
				LoadCalendars(slot);
				OnChanged("Use" + slot + "Account");
				OnChanged(slot + "Account");
				OnChanged(slot + "Calendars");
				OnChanged(slot + "Calendar");
			}
			LoadPlanAroundOptions();
			Validate();
		}

		/// <summary>
		/// Lists every calendar, checked and busy as PlanAroundCalendars says; a change writes the
		/// checked ones back on the spot.
		/// </summary>
		private void LoadPlanAroundOptions()
		{
			// Setting entries that FromSetting returns null for are skipped.
			PlanAroundCalendar[] stored = (Settings["PlanAroundCalendars"] as StringCollection)?.Cast<string>()
				.Select(PlanAroundCalendar.FromSetting).Where(c => c != null).ToArray() ?? new PlanAroundCalendar[0];
			PlanAroundOptions.Clear();
			foreach (CalendarItem calendar in _allCalendars)
			{
				// Stored choices are matched by folder id, ignoring case. The account name comes
				// from the account whose id equals the calendar's store id, so a calendar
				// "Calendar" in account "Work" is shown as "Calendar (Work)".
				PlanAroundCalendar chosen = stored.FirstOrDefault(c => string.Equals(c.FolderId, calendar.EntryId, StringComparison.OrdinalIgnoreCase));
				string account = Accounts.FirstOrDefault(a => string.Equals(a.EntryId, calendar.StoreId, StringComparison.OrdinalIgnoreCase))?.Name;
				var option = new PlanAroundOption(calendar.StoreId, calendar.EntryId, calendar.Name,
					account == null ? calendar.Name : calendar.Name + " (" + account + ")", chosen != null, chosen?.ShowAsBusy ?? false);
				// Any change to any option rewrites the whole setting from the checked options, so
				// a stored calendar that is no longer open drops out at the next write.
				option.PropertyChanged += (o, e) => WritePlanAroundCalendars();
				PlanAroundOptions.Add(option);
			}
		}

		private void WritePlanAroundCalendars()
		{
			var setting = new StringCollection();
			foreach (PlanAroundOption item in PlanAroundOptions.Where(i => i.IsChecked))
				setting.Add(new PlanAroundCalendar(item.StoreId, item.FolderId, item.Name, item.ShowAsBusy).ToSetting());
			Settings["PlanAroundCalendars"] = setting;
		}

		private string Text(string key) => Settings[key] as string;

		/// <summary>
		/// A missing or non-bool setting counts as off.
		/// </summary>
		private bool Use(string slot) => Settings["Use" + slot + "Account"] is bool on && on;

		private void SetUse(string slot, bool value)
		{
			if (Use(slot) == value) return;
			Settings["Use" + slot + "Account"] = value;
			OnChanged("Use" + slot + "Account");
			Validate();
		}

		private AccountItem Account(string slot)
		{
			string id = Text(slot + "AccountEntryId");
			return Accounts.FirstOrDefault(a => string.Equals(a.EntryId, id, StringComparison.OrdinalIgnoreCase));
		}

		private void SetAccount(string slot, AccountItem account)
		{
			string id = account?.EntryId ?? string.Empty;
			// Null counts as the empty id, and ids compare without case, so picking the same
			// account again does nothing.
			if (string.Equals(Text(slot + "AccountEntryId") ?? string.Empty, id, StringComparison.OrdinalIgnoreCase)) return;
			Settings[slot + "AccountEntryId"] = id;
			// Choosing an account switches its slot on; the calendar is chosen again below.
			if (account != null) Settings["Use" + slot + "Account"] = true;
			// The new account's calendars are read and its first one is chosen, or the empty id
			// when it has none. Clearing the account to null leaves the slot switched on, which
			// Validate then flags.
			LoadCalendars(slot);
			CalendarItem first = Calendars(slot).FirstOrDefault();
			Settings[slot + "CalendarEntryId"] = first?.EntryId ?? string.Empty;
			OnChanged("Use" + slot + "Account");
			OnChanged(slot + "Account");
			OnChanged(slot + "Calendars");
			OnChanged(slot + "Calendar");
			Validate();
		}

		private CalendarItem[] Calendars(string slot) =>
			_calendars.TryGetValue(slot, out CalendarItem[] calendars) ? calendars : new CalendarItem[0];

		private void LoadCalendars(string slot)
		{
			AccountItem account = Account(slot);
			_calendars[slot] = account == null || _outlook == null ? new CalendarItem[0] : _outlook.GetCalendars(account) ?? new CalendarItem[0];
		}

		private CalendarItem Calendar(string slot)
		{
			string id = Text(slot + "CalendarEntryId");
			return Calendars(slot).FirstOrDefault(c => string.Equals(c.EntryId, id, StringComparison.OrdinalIgnoreCase));
		}

		private void SetCalendar(string slot, CalendarItem calendar)
		{
			string id = calendar?.EntryId ?? string.Empty;
			if (string.Equals(Text(slot + "CalendarEntryId") ?? string.Empty, id, StringComparison.OrdinalIgnoreCase)) return;
			Settings[slot + "CalendarEntryId"] = id;
			OnChanged(slot + "Calendar");
			Validate();
		}

		/// <summary>A slot switched on needs an account, and an account needs its calendar.</summary>
		private void Validate()
		{
			var names = new[] { "Primary", "Secondary", "Personal" };
			var labels = new[] { "work", "second work", "personal" };
			for (int i = 0; i < names.Length; i++)
			{
				string slot = names[i];
				// The errors chain. A slot that is off has none. A slot that is on without an
				// account gets only the account error. A slot with an account, but whose calendar
				// id is not among that account's calendars, gets only the calendar error.
				string accountError = Use(slot) && Account(slot) == null
					? "Choose your " + labels[i] + " account, or switch it off."
					: null;
				string calendarError = Use(slot) && Account(slot) != null && Calendar(slot) == null
					? "Choose the calendar of your " + labels[i] + " account."
					: null;
				SetError(slot + "Account", accountError);
				SetError(slot + "Calendar", calendarError);
			}
		}

		private void SetError(string property, string error)
		{
			_errors.TryGetValue(property, out string old);
			// ErrorsChanged fires only when the message really changes, and removing the key keeps
			// HasErrors exact.
			if (old == error) return;
			if (error == null) _errors.Remove(property);
			else _errors[property] = error;
			ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(property));
		}
	}
}

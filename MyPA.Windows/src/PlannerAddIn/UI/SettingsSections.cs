/*
 * Lays out the settings pages as lists of editable fields, each bound to one key of an
 * ApplicationSettingsBase. A page's constructor adds its fields in a fixed order, and some pages
 * later reach fields by position, so that order is part of how they work. Every field reads
 * straight from Settings on each get and writes straight back on each set, raising "Value" so a
 * bound control follows. Pages whose choices depend on which accounts are switched on rebuild
 * those choices in Refresh before the base re-reads every field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MyPA;
using MyPA.Planning;

namespace PlannerAddIn.UI
{
	// ====================== Settings fields ======================

	/// <summary>
	/// One setting as a page shows it: a label and the settings property it edits. Like the
	/// scheduling lines, an edit is written into Settings on the spot; Cancel puts the snapshot
	/// back and Refresh reads it again.
	/// </summary>
	public abstract class SettingField : INotifyPropertyChanged
	{
		protected SettingField(ApplicationSettingsBase settings, string key, string label)
		{
			Settings = settings;
			Key = key;
			Label = label;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public string Key { get; }
		public string Label { get; }
		protected ApplicationSettingsBase Settings { get; }

		/// <summary>
		/// Raises "Value" without writing, so bound controls re-read Settings after it was changed
		/// underneath them, for instance when a snapshot was put back.
		/// </summary>
		public void Refresh() => OnChanged("Value");

		/// <summary>
		/// Stores without checking; the typed fields compare with the current value first, so an
		/// unchanged edit neither writes nor notifies.
		/// </summary>
		protected void Write(object value)
		{
			Settings[Key] = value;
			OnChanged("Value");
		}

		protected void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	public sealed class BoolSetting : SettingField
	{
		public BoolSetting(ApplicationSettingsBase settings, string key, string label) : base(settings, key, label) { }

		public bool Value
		{
			// A missing, null or non-bool value reads as false.
			get => Settings[Key] is bool on && on;
			set { if (Value != value) Write(value); }
		}
	}

	public sealed class TextSetting : SettingField
	{
		public TextSetting(ApplicationSettingsBase settings, string key, string label) : base(settings, key, label) { }

		public string Value
		{
			get => Settings[Key] as string ?? string.Empty;
			// Null is treated as the empty string, both when comparing and when storing, so
			// clearing an empty box writes nothing.
			set { if (Value != (value ?? string.Empty)) Write(value ?? string.Empty); }
		}
	}

	/// <summary>A number setting (whole or not), typed as text; text that is not a number is not stored.</summary>
	public sealed class NumberSetting : SettingField
	{
		public NumberSetting(ApplicationSettingsBase settings, string key, string label) : base(settings, key, label) { }

		public string Value
		{
			// A null value reads as the empty string.
			get => Convert.ToString(Settings[Key], CultureInfo.CurrentCulture);
			set
			{
				// Parsed in the current culture; text that does not parse leaves the setting as it
				// was and raises no change.
				if (!double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out double number)) return;
				// Stored as the setting's own type, so an int setting stays an int.
				Write(Settings[Key] is int ? (object)(int)Math.Round(number) : number);
			}
		}
	}

	/// <summary>A setting chosen from a list of values, each with the words shown for it.</summary>
	public sealed class ChoiceSetting : SettingField
	{
		private IList<KeyValuePair<string, string>> _choices;

		public ChoiceSetting(ApplicationSettingsBase settings, string key, string label, IList<KeyValuePair<string, string>> choices)
			: base(settings, key, label)
		{
			_choices = choices;
		}

		public IList<KeyValuePair<string, string>> Choices
		{
			get => _choices;
			// "Value" is raised too, so a bound list re-reads the stored key against the new
			// choices.
			set { _choices = value; OnChanged(nameof(Choices)); OnChanged("Value"); }
		}

		public string Value
		{
			get => Settings[Key] as string ?? string.Empty;
			// A null from the bound control is ignored, so it never clears the stored key.
			set { if (value != null && Value != value) Write(value); }
		}
	}

	/// <summary>A page that is a list of setting fields.</summary>
	public abstract class FieldsSectionVM : SectionVM
	{
		protected FieldsSectionVM(ApplicationSettingsBase s) : base(s) { }

		public ObservableCollection<SettingField> Fields { get; } = new ObservableCollection<SettingField>();

		/// <summary>
		/// Each helper appends, so fields appear and are indexed in the order the page's
		/// constructor calls them.
		/// </summary>
		protected void Bool(string key, string label) => Fields.Add(new BoolSetting(Settings, key, label));
		protected void Text(string key, string label) => Fields.Add(new TextSetting(Settings, key, label));
		protected void Number(string key, string label) => Fields.Add(new NumberSetting(Settings, key, label));

		public override void Refresh()
		{
			foreach (SettingField field in Fields) field.Refresh();
		}

		/// <summary>The accounts switched on in Settings, by their entry ids.</summary>
		protected IList<KeyValuePair<string, string>> ConfiguredAccounts()
		{
			// The "(none)" choice has the empty key and always comes first. For example, Primary
			// on with id "A", Secondary off, and Personal on with no id gives just "(none)" and
			// "A" as "Work account".
			var accounts = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(string.Empty, "(none)") };
			foreach (var (slot, name) in new[] { ("Primary", "Work account"), ("Secondary", "Second work account"), ("Personal", "Personal account") })
			{
				string id = Settings[slot + "AccountEntryId"] as string;
				// An account counts only when its Use flag is a true bool and its entry id is not
				// empty.
				if (Settings["Use" + slot + "Account"] is bool on && on && !string.IsNullOrEmpty(id))
					accounts.Add(new KeyValuePair<string, string>(id, name));
			}
			return accounts;
		}
	}

	// ====================== The pages ======================

	public sealed class MeetingsBuffersSectionVM : FieldsSectionVM
	{
		public MeetingsBuffersSectionVM(ApplicationSettingsBase s) : base(s)
		{
			Bool("PhysicalPreBufferEnabled", "Keep time free before meetings in person");
			Number("PhysicalPreBufferMinutes", "Minutes before");
			Bool("PhysicalPostBufferEnabled", "Keep time free after meetings in person");
			Number("PhysicalPostBufferMinutes", "Minutes after");
			Number("NewAppointmentReminderMinutes", "Reminder for new appointments (minutes)");
		}
	}

	public sealed class MeetingDetectionSectionVM : FieldsSectionVM
	{
		public MeetingDetectionSectionVM(ApplicationSettingsBase s) : base(s)
		{
			Text("InternalAddressKeywords", "Addresses of your own organisation");
			Text("OfficeMeetingLocationKeywords", "Locations that mean the office");
			Text("OutsideMeetingLocationKeywords", "Locations that mean travelling out");
			Text("RemoteMeetingLocationKeywords", "Locations that mean a call");
			Text("RemoteMeetingBodyKeywords", "Words in the invitation that mean a call");
		}
	}

	public sealed class BusySyncSectionVM : FieldsSectionVM
	{
		public BusySyncSectionVM(ApplicationSettingsBase s) : base(s)
		{
			Bool("BusySyncEnabled", "Block my other calendars when one is busy");
			Text("BlockBusyApptTitle", "Title of the blocking appointment");
		}
	}

	public sealed class DailyCommuteSectionVM : FieldsSectionVM
	{
		public DailyCommuteSectionVM(ApplicationSettingsBase s) : base(s)
		{
			Bool("CommuteEnabled", "Plan my daily commute");
			// Added second, at index 1, where Refresh expects it.
			Fields.Add(new ChoiceSetting(Settings, "CommuteAccountEntryId", "Calendar to put it in", ConfiguredAccounts()));
			Number("CommuteHours", "Hours each way");
			Number("CommutePreferredArrivalHour", "Hour I like to arrive");
			Bool("UseReminderForCommute", "Remind me to leave");
			Text("CommutingApptTitle", "Title");
			Text("CommuteToApptPrefix", "Prefix of the way there");
			Text("CommuteBackApptPrefix", "Prefix of the way back");
		}

		/// <summary>
		/// Accounts may have been switched on or off since the page was built, so the choices are
		/// rebuilt first and only then are the values re-read.
		/// </summary>
		public override void Refresh()
		{
			((ChoiceSetting)Fields[1]).Choices = ConfiguredAccounts();
			base.Refresh();
		}
	}

	public sealed class CheckpointsSectionVM : FieldsSectionVM
	{
		public CheckpointsSectionVM(ApplicationSettingsBase s) : base(s)
		{
			Bool("PrimaryCheckpointsEnabled", "Checkpoints in my work day");
			Number("PrimaryMorningCheckpoint", "Morning checkpoint (hour)");
			Number("PrimaryAfternoonCheckpoint", "Afternoon checkpoint (hour)");
			Bool("PersonalCheckpointsEnabled", "Checkpoints in my personal day");
			Number("PersonalMorningCheckpoint", "Morning checkpoint (hour)");
			Number("PersonalAfternoonCheckpoint", "Afternoon checkpoint (hour)");
			Text("CheckpointApptTitle", "Title");
			Number("CheckpointDurationMinutes", "Length (minutes)");
		}
	}

	public sealed class LunchSectionVM : FieldsSectionVM
	{
		public LunchSectionVM(ApplicationSettingsBase s) : base(s)
		{
			Bool("LunchEnabled", "Keep time for lunch");
			// Also at index 1, which Refresh below relies on.
			Fields.Add(new ChoiceSetting(Settings, "LunchAccountEntryId", "Calendar to put it in", ConfiguredAccounts()));
			Number("LunchStartHour", "Not before (hour)");
			Number("LunchEndHour", "Done by (hour)");
			Text("LunchApptTitle", "Title");
		}

		/// <summary>
		/// Same order as the commute page: rebuild the account choices, then re-read every field.
		/// </summary>
		public override void Refresh()
		{
			((ChoiceSetting)Fields[1]).Choices = ConfiguredAccounts();
			base.Refresh();
		}
	}

	/// <summary>
	/// The Email page: for each account, the folder a mail turned into a task goes to, and the
	/// archive folder - chosen from that account's mail folders, or found automatically.
	/// </summary>
	public sealed class TasksSectionVM : FieldsSectionVM
	{
		private readonly IOutlookFacade _outlook;

		public TasksSectionVM(ApplicationSettingsBase s, IOutlookFacade outlook) : base(s)
		{
			_outlook = outlook;
			// Adds six fields, task then archive for each account, so an account at position i
			// owns fields 2i and 2i+1, as ReloadFolders assumes.
			foreach (var (slot, name) in new[] { ("Primary", "work"), ("Secondary", "second work"), ("Personal", "personal") })
			{
				// Choices start null and are filled by ReloadFolders at the end of the
				// constructor.
				Fields.Add(new ChoiceSetting(Settings, slot + "TaskFolderEntryId", "Task folder of the " + name + " account", null));
				Fields.Add(new ChoiceSetting(Settings, slot + "ArchiveFolderEntryId", "Archive folder of the " + name + " account", null));
			}
			// Without a facade there are no accounts, so every Find below returns null.
			AccountItem[] accounts = _outlook?.GetAccounts() ?? new AccountItem[0];
			// Matches the stored account entry id, ignoring case; a stored id with no matching
			// account gives null.
			AccountItem Find(string key) => accounts.FirstOrDefault(a => string.Equals(a.EntryId, Settings[key] as string, StringComparison.OrdinalIgnoreCase));
			ReloadFolders(Find("PrimaryAccountEntryId"), Find("SecondaryAccountEntryId"), Find("PersonalAccountEntryId"));
		}

		/// <summary>Offers each account's own folders, after the accounts were chosen again.</summary>
		public void ReloadFolders(AccountItem primary, AccountItem secondary, AccountItem personal)
		{
			// The order primary, secondary, personal matches the slot order the constructor used.
			AccountItem[] accounts = { primary, secondary, personal };
			for (int i = 0; i < accounts.Length; i++)
			{
				((ChoiceSetting)Fields[i * 2]).Choices = FolderChoices(accounts[i], true);
				((ChoiceSetting)Fields[i * 2 + 1]).Choices = FolderChoices(accounts[i], false);
			}
		}

		private IList<KeyValuePair<string, string>> FolderChoices(AccountItem account, bool mayLeave)
		{
			// "Find it automatically" always comes first; "Leave the mail where it is" is offered
			// only for task folders, never for archives.
			var choices = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(MailFolderChoice.AutoValue, "Find it automatically") };
			if (mayLeave) choices.Add(new KeyValuePair<string, string>(MailFolderChoice.LeaveValue, "Leave the mail where it is"));
			// With no account or no facade, only those fixed choices remain.
			if (account != null && _outlook != null)
			{
				// A null folder list counts as empty; each folder shows its path when it has one,
				// else its name.
				foreach (MailFolderItem folder in _outlook.GetMailFolders(account) ?? new MailFolderItem[0])
					choices.Add(new KeyValuePair<string, string>(folder.EntryId, folder.ToString()));
			}
			return choices;
		}
	}

	public sealed class ExternalTasksSectionVM : FieldsSectionVM
	{
		public ExternalTasksSectionVM(ApplicationSettingsBase s) : base(s)
		{
			// Both lists start with the accounts switched on when the page is built.
			Fields.Add(new ChoiceSetting(Settings, "HubSpotTargetAccount", "Account for HubSpot tasks", ConfiguredAccounts()));
			Fields.Add(new ChoiceSetting(Settings, "JiraTargetAccount", "Account for Jira tasks", ConfiguredAccounts()));
		}

		public override void Refresh()
		{
			// Only choice fields are touched; both get a freshly built account list.
			foreach (ChoiceSetting field in Fields.OfType<ChoiceSetting>()) field.Choices = ConfiguredAccounts();
			base.Refresh();
		}
	}

	public sealed class CategoriesTitlesSectionVM : FieldsSectionVM
	{
		public CategoriesTitlesSectionVM(ApplicationSettingsBase s) : base(s)
		{
			Text("WorkSessionApptTitle", "Title of a work session");
			Text("OOOApptTitle", "Title of time out of office");
		}
	}

	public sealed class AdvancedSectionVM : FieldsSectionVM
	{
		public AdvancedSectionVM(ApplicationSettingsBase s) : base(s) { }

		/// <summary>
		/// Read straight from the logger on each get.
		/// </summary>
		public string LogFilePath => Logger.LogFilePath;
	}

	public sealed class AboutSectionVM : SectionVM
	{
		/// <summary>
		/// Passes no settings, since this page shows no settings fields.
		/// </summary>
		public AboutSectionVM() : base(null) { }

		/// <summary>
		/// The version of the running assembly, read on every get.
		/// </summary>
		public string Version => "Version " + Assembly.GetExecutingAssembly().GetName().Version;
	}
}

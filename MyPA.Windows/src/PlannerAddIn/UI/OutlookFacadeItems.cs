namespace PlannerAddIn.UI
{
	/// <summary>One Outlook account (a store) as the settings pickers list it.</summary>
	public sealed class AccountItem
	{
		public AccountItem(string entryId, string name)
		{
			EntryId = entryId;
			Name = name;
		}

		/// <summary>The store's id, which the settings keep as the account's entry id.</summary>
		public string EntryId { get; }
		public string Name { get; }

		public override string ToString() => Name;
	}

	/// <summary>One calendar folder of an account.</summary>
	public sealed class CalendarItem
	{
		public CalendarItem(string entryId, string storeId, string name)
		{
			EntryId = entryId;
			StoreId = storeId;
			Name = name;
		}

		public string EntryId { get; }
		public string StoreId { get; }
		public string Name { get; }

		public override string ToString() => Name;
	}

	/// <summary>One mail folder of an account, with its path for telling same-named folders apart.</summary>
	public sealed class MailFolderItem
	{
		public MailFolderItem(string entryId, string storeId, string name, string path)
		{
			EntryId = entryId;
			StoreId = storeId;
			Name = name;
			Path = path;
		}

		public string EntryId { get; }
		public string StoreId { get; }
		public string Name { get; }
		public string Path { get; }

		public override string ToString() => Path ?? Name;
	}
}

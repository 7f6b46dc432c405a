/*
 * Answers the settings pages' questions about Outlook by walking the session's stores through COM,
 * releasing every Store, Folder and Folders object it touches. Accounts are read once, and
 * calendars and mail folders once per store id, into caches that are never cleared, so changes
 * made in Outlook while this object lives are not seen. Every read goes through ForEachStore;
 * WithStore picks one store by id on top of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MyPA;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace PlannerAddIn.UI
{
	/// <summary>
	/// The settings pages' view of Outlook: its accounts (stores), their calendars and their mail
	/// folders. What has been read is kept for the life of the dialog; <see cref="Prefetch"/>
	/// reads the planner's own accounts ahead, on Outlook's main thread.
	/// </summary>
	public sealed class OutlookFacadeImpl : IOutlookFacade
	{
		private readonly Outlook.Application _app;
		private AccountItem[] _accounts;
		/// <summary>
		/// Keyed by store id without case. An empty result is cached too, so a store that could not
		/// be read stays empty.
		/// </summary>
		private readonly Dictionary<string, CalendarItem[]> _calendars = new Dictionary<string, CalendarItem[]>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, MailFolderItem[]> _folders = new Dictionary<string, MailFolderItem[]>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, MailFolderItem[]> _topFolders = new Dictionary<string, MailFolderItem[]>(StringComparer.OrdinalIgnoreCase);

		public OutlookFacadeImpl(Outlook.Application app)
		{
			_app = app ?? throw new ArgumentNullException(nameof(app));
		}

		/// <summary>Reads the accounts, and the calendars and folders of the given ones, ahead.</summary>
		public void Prefetch(IEnumerable<string> accountEntryIds)
		{
			AccountItem[] accounts = GetAccounts();
			// Null, empty and unknown ids are skipped; the results are discarded, and only the
			// caches are filled.
			foreach (string id in (accountEntryIds ?? Enumerable.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)))
			{
				AccountItem account = accounts.FirstOrDefault(a => string.Equals(a.EntryId, id, StringComparison.OrdinalIgnoreCase));
				if (account == null) continue;
				GetCalendars(account);
				GetMailFolders(account);
			}
		}

		public AccountItem[] GetAccounts()
		{
			if (_accounts != null) return _accounts;
			var accounts = new List<AccountItem>();
			ForEachStore(store => accounts.Add(new AccountItem(store.StoreID, store.DisplayName)));
			_accounts = accounts.ToArray();
			return _accounts;
		}

		public CalendarItem[] GetCalendars(AccountItem account)
		{
			if (account == null) return new CalendarItem[0];
			if (_calendars.TryGetValue(account.EntryId, out CalendarItem[] kept)) return kept;
			var calendars = new List<CalendarItem>();
			WithStore(account.EntryId, store => ReadCalendars(store, calendars));
			return _calendars[account.EntryId] = calendars.ToArray();
		}

		public CalendarItem[] GetAllCalendars()
		{
			var calendars = new List<CalendarItem>();
			foreach (AccountItem account in GetAccounts())
			{
				calendars.AddRange(GetCalendars(account));
			}
			return calendars.ToArray();
		}

		public MailFolderItem[] GetMailFolders(AccountItem account)
		{
			if (account == null) return new MailFolderItem[0];
			if (_folders.TryGetValue(account.EntryId, out MailFolderItem[] kept)) return kept;
			var folders = new List<MailFolderItem>();
			WithStore(account.EntryId, store => WalkRoot(store, folders, int.MaxValue));
			return _folders[account.EntryId] = folders.ToArray();
		}

		public MailFolderItem[] GetTopLevelMailFolders(AccountItem account)
		{
			if (account == null) return new MailFolderItem[0];
			if (_topFolders.TryGetValue(account.EntryId, out MailFolderItem[] kept)) return kept;
			var folders = new List<MailFolderItem>();
			WithStore(account.EntryId, store => WalkRoot(store, folders, 1));
			return _topFolders[account.EntryId] = folders.ToArray();
		}

		/// <summary>Opens the account's calendar, and throws when Outlook cannot.</summary>
		public void TestAccount(AccountItem account)
		{
			if (account == null) throw new ArgumentNullException(nameof(account));
			bool opened = false;
			WithStore(account.EntryId, store =>
			{
				Outlook.MAPIFolder calendar = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
				opened = calendar != null;
				Release(calendar);
			});
			// opened stays false when no store matches or when reading the calendar failed, since
			// ForEachStore swallows a COMException; both cases end in this exception.
			if (!opened) throw new InvalidOperationException("Outlook could not open the calendar of " + account.Name + ".");
		}

		private void ForEachStore(Action<Outlook.Store> action)
		{
			Outlook.Stores stores = null;
			try
			{
				stores = _app.Session.Stores;
				// A COMException from one store is logged and that store is skipped; other
				// exceptions end the walk. Each store is released in finally whatever happens.
				foreach (Outlook.Store store in stores)
				{
					try { action(store); }
					catch (COMException ex) { Logger.LogVerbose("Settings: skipped an account Outlook could not read (" + ex.Message + ")."); }
					finally { Release(store); }
				}
			}
			finally { Release(stores); }
		}

		private void WithStore(string storeId, Action<Outlook.Store> action)
		{
			bool found = false;
			ForEachStore(store =>
			{
				// Every store is still visited and released, but only the first whose id matches,
				// ignoring case, is acted on; with no match, the action never runs.
				if (found || !string.Equals(store.StoreID, storeId, StringComparison.OrdinalIgnoreCase)) return;
				found = true;
				action(store);
			});
		}

		private static void ReadCalendars(Outlook.Store store, List<CalendarItem> calendars)
		{
			Outlook.MAPIFolder calendar = null;
			try
			{
				calendar = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
				if (calendar == null) return;
				calendars.Add(new CalendarItem(calendar.EntryID, store.StoreID, calendar.Name));
				// Calendars kept below the default one are offered too.
				Outlook.Folders children = calendar.Folders;
				try
				{
					foreach (Outlook.MAPIFolder child in children)
					{
						try
						{
							if (child.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
								calendars.Add(new CalendarItem(child.EntryID, store.StoreID, calendar.Name + " / " + child.Name));
						}
						finally { Release(child); }
					}
				}
				finally { Release(children); }
			}
			finally { Release(calendar); }
		}

		private static void WalkRoot(Outlook.Store store, List<MailFolderItem> folders, int depth)
		{
			Outlook.MAPIFolder root = store.GetRootFolder();
			try { Walk(root, store.StoreID, folders, depth); }
			finally { Release(root); }
		}

		/// <summary>Mail folders below the given one, depth first, down to the given depth.</summary>
		private static void Walk(Outlook.MAPIFolder parent, string storeId, List<MailFolderItem> folders, int depth)
		{
			if (parent == null) return;
			Outlook.Folders children = null;
			try
			{
				// depth counts levels below the parent: WalkRoot passes 1 to list only the root's
				// direct mail folders, and int.MaxValue for the whole tree. The check sits inside
				// the try so that the finally still runs, with children null.
				if (depth <= 0) return;
				children = parent.Folders;
				foreach (Outlook.MAPIFolder child in children)
				{
					try
					{
						// A folder whose default item is not mail is skipped together with
						// everything below it.
						if (child.DefaultItemType != Outlook.OlItemType.olMailItem) continue;
						folders.Add(new MailFolderItem(child.EntryID, storeId, child.Name, child.FolderPath));
						Walk(child, storeId, folders, depth - 1);
					}
					finally { Release(child); }
				}
			}
			finally { Release(children); }
		}

		private static void Release(object item)
		{
			// ReleaseComObject lets Outlook drop the object now instead of at garbage collection;
			// null and non-COM values are ignored.
			if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
		}
	}
}

/*
 * Builds the composer account list from up to three configured entry IDs and works out which
 * Outlook store the user is currently looking at. Discover removes duplicate IDs, asks the Planner
 * singleton for display names when it exists, and prefers accounts that have a name. Describe and
 * TypeLabel turn each ID into a label by matching it against the same settings. Current tries the
 * open inspector item, then the explorer's first selected item or current folder, and reads the
 * store ID through GetStoreId and GetParentStoreId. If that fails it falls back to the first
 * discovered account, then releases the inspector, explorer, selection, folder and item references
 * it obtained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MyPACore.Properties;

namespace MyPA
{
    internal static class ComposerAccounts
    {
        /// <summary>
        /// Order is primary, personal, secondary; blank IDs and case-insensitive duplicates are
        /// skipped, so if primary and personal hold the same ID only one account appears, labelled
        /// Work because TypeLabel checks primary first.
        /// </summary>
        public static IReadOnlyList<ComposerAccount> Discover()
        {
            var settings = Settings.Default;
            var entryIds = new List<string>();

            Add(entryIds, settings.PrimaryAccountEntryId);
            Add(entryIds, settings.PersonalAccountEntryId);
            Add(entryIds, settings.SecondaryAccountEntryId);

            var planner = Planner.Singleton;
            // Without a planner no display names exist, so each label is just the type, e.g.
            // "Work", or "Account" for an unmatched ID.
            if (planner == null)
            {
                return entryIds
                    .Select(id => new ComposerAccount(id, Describe(id, null)))
                    .ToList();
            }

            var discovered = entryIds.Select(id => new
            {
                Id = id,
                Name = planner.GetAccountDisplayName(id, null)
            }).ToList();

            // If any account has a name, unnamed ones are dropped; if none do, all are kept so the
            // list does not become empty just because no names resolved.
            var named = discovered.Where(a => !string.IsNullOrWhiteSpace(a.Name)).ToList();

            return (named.Count > 0 ? named : discovered)
                .Select(a => new ComposerAccount(a.Id, Describe(a.Id, a.Name)))
                .ToList();
        }

        /// <summary>
        /// Example: name "Team" with the primary ID gives "Team (Work)"; a blank name with an ID
        /// matching no setting gives "Account".
        /// </summary>
        public static string Describe(string entryId, string displayName)
        {
            var type = TypeLabel(entryId);

            if (string.IsNullOrWhiteSpace(displayName))
            {
                return string.IsNullOrWhiteSpace(type) ? "Account" : type;
            }

            return string.IsNullOrWhiteSpace(type) ? displayName : displayName + " (" + type + ")";
        }

        /// <summary>
        /// Case-insensitive and checked in primary, personal, secondary order, so the first
        /// matching setting wins; returns null for unknown IDs, which Describe treats as having no
        /// type.
        /// </summary>
        public static string TypeLabel(string entryId)
        {
            var settings = Settings.Default;

            if (string.Equals(entryId, settings.PrimaryAccountEntryId, StringComparison.OrdinalIgnoreCase))
            {
                return "Work";
            }

            if (string.Equals(entryId, settings.PersonalAccountEntryId, StringComparison.OrdinalIgnoreCase))
            {
                return "Personal";
            }

            if (string.Equals(entryId, settings.SecondaryAccountEntryId, StringComparison.OrdinalIgnoreCase))
            {
                return "Secondary";
            }

            return null;
        }

        public static string Current()
        {
            var app = OutlookApplicationContext.GetApplication();
            object context = null;
            Microsoft.Office.Interop.Outlook.Inspector inspector = null;
            object item = null;
            Microsoft.Office.Interop.Outlook.Explorer explorer = null;
            Microsoft.Office.Interop.Outlook.Selection selection = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;

            // An open inspector item takes precedence; exceptions from Outlook calls are swallowed
            // so the next source can be tried.
            try
            {
                inspector = app?.ActiveInspector();
                item = inspector?.CurrentItem;
                context = item;
            }
            catch { }

            if (context == null)
            {
                try
                {
                    explorer = app?.ActiveExplorer();
                    selection = explorer?.Selection;
                    // Outlook collections are 1-based, so index 1 is the first selected item; with
                    // nothing selected the current folder is used instead.
                    if (selection != null && selection.Count > 0)
                    {
                        context = selection[1];
                    }
                    else
                    {
                        folder = explorer?.CurrentFolder;
                        context = folder;
                    }
                }
                catch { }
            }

            var storeId = GetStoreId(context);
            if (string.IsNullOrEmpty(storeId))
            {
                // The first discovered account stands in when no store ID could be read; this is
                // null if no entry IDs are configured.
                storeId = Discover().FirstOrDefault()?.EntryId;
            }

            // context always refers to an object that is also held by one of the variables
            // released below; clearing it here keeps that object from being released twice.
            if (context == item)
            {
                context = null;
            }
            if (context == selection)
            {
                context = null;
            }
            if (context == folder)
            {
                context = null;
            }
            if (context == explorer)
            {
                context = null;
            }
            if (context == inspector)
            {
                context = null;
            }

            ReleaseComObjectSafe(context);
            ReleaseComObjectSafe(item);
            ReleaseComObjectSafe(selection);
            ReleaseComObjectSafe(folder);
            ReleaseComObjectSafe(explorer);
            ReleaseComObjectSafe(inspector);

            return storeId;
        }

        /// <summary>
        /// Folders carry their store directly; the listed item types read the store of their
        /// parent, and any other object is tried late-bound through a Parent property, with any
        /// failure giving null.
        /// </summary>
        private static string GetStoreId(object context)
        {
            if (context == null)
            {
                return null;
            }

            try
            {
                switch (context)
                {
                    case Microsoft.Office.Interop.Outlook.MAPIFolder folder:
                        return folder.Store?.StoreID;
                    case Microsoft.Office.Interop.Outlook._MailItem mail:
                        return GetParentStoreId(mail.Parent);
                    case Microsoft.Office.Interop.Outlook.TaskItem task:
                        return GetParentStoreId(task.Parent);
                    case Microsoft.Office.Interop.Outlook.AppointmentItem appointment:
                        return GetParentStoreId(appointment.Parent);
                    case Microsoft.Office.Interop.Outlook.MeetingItem meeting:
                        return GetParentStoreId(meeting.Parent);
                    case Microsoft.Office.Interop.Outlook.ContactItem contact:
                        return GetParentStoreId(contact.Parent);
                    case Microsoft.Office.Interop.Outlook.PostItem post:
                        return GetParentStoreId(post.Parent);
                    case Microsoft.Office.Interop.Outlook.ReportItem report:
                        return GetParentStoreId(report.Parent);
                    default:
                        try
                        {
                            return GetParentStoreId(((dynamic)context).Parent);
                        }
                        catch
                        {
                            return null;
                        }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A folder parent gives its store directly; other parents are probed late-bound for
        /// Store.StoreID, and a missing member or COM error returns null.
        /// </summary>
        private static string GetParentStoreId(object parent)
        {
            if (parent == null)
            {
                return null;
            }

            try
            {
                switch (parent)
                {
                    case Microsoft.Office.Interop.Outlook.MAPIFolder folder:
                        return folder.Store?.StoreID;
                    default:
                        return (string)((dynamic)parent).Store?.StoreID;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only COM wrappers are released; null and plain .NET objects are ignored.
        /// </summary>
        private static void ReleaseComObjectSafe(object com)
        {
            if (com != null && Marshal.IsComObject(com))
            {
                Marshal.ReleaseComObject(com);
            }
        }

        /// <summary>
        /// Keeps first-seen order while skipping null or empty IDs and IDs already present under
        /// case-insensitive comparison.
        /// </summary>
        private static void Add(List<string> accounts, string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }

            if (accounts.Contains(entryId, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            accounts.Add(entryId);
        }
    }
}

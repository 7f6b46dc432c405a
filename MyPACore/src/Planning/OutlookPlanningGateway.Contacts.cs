/*
 * Serves the contact and mail side of the Outlook gateway. It reads the user's own addresses and
 * per-store domains; creates, edits, deletes and shows contacts; searches a person's mail; and
 * walks Sent Items and received folders to collect correspondents. Every method goes through the
 * shared _outlook Application object, resolves an account to its store with LookupStoreForAccount,
 * and returns empty lists, null or false rather than throwing when Outlook is absent or a call
 * fails. Contact changes pass through WithNewContact or WithContact, which run the caller's action
 * and then release the COM objects. Mail searches build DASL filters with BuildMailFilter and read
 * Outlook tables row by row, releasing each row as they go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using MyPA.Contacts;
using Exception = System.Exception;

namespace MyPA.Planning
{
    /// <summary>
    /// Reads and writes Outlook's folders through the live Application object.
    /// </summary>
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// Accounts, their stores and the current user.
        /// </summary>
        /// <remarks>
        /// Every account's SMTP address and the current user's own address are
        /// returned, with the current user's display name. For each delivery store
        /// whose StoreID is among <paramref name="accountEntryIds"/>, the domain of
        /// that account's address is recorded against the StoreID.
        /// </remarks>
        public OwnIdentity ReadOwnIdentity(IEnumerable<string> accountEntryIds)
        {
            // StoreIDs are compared case-insensitively. A null argument gives an empty set, so no
            // domain is recorded, but addresses are still collected.
            var ids = new HashSet<string>(accountEntryIds ?? Enumerable.Empty<string>(),
                                          StringComparer.OrdinalIgnoreCase);
            var addresses = new List<string>();
            var domains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string displayName = null;
            // Without a live Outlook the caller gets an identity with no addresses, no display
            // name and no domains, rather than an exception.
            if (_outlook == null) return new OwnIdentity(addresses, null, domains);

            Accounts accounts = null;
            try
            {
                accounts = _outlook.Session.Accounts;
                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                int n = accounts.Count;
                for (int i = 1; i <= n; i++)
                {
                    Account account = null;
                    Store store = null;
                    // Each account is read in its own try, so one unreadable account is logged and
                    // skipped while the rest are still collected.
                    try
                    {
                        account = accounts[i];
                        string address = account.SmtpAddress;
                        if (!string.IsNullOrWhiteSpace(address)) addresses.Add(address);

                        // The domain is recorded against the account's delivery
                        // store, the same store ID the mail folders carry.
                        store = account.DeliveryStore;
                        string storeId = store?.StoreID;
                        // Nothing is recorded when DomainOf yields null, the store has no ID, or
                        // the store is not among the requested IDs.
                        string domain = ContactKey.DomainOf(ContactKey.Normalize(address));
                        // If two accounts deliver to the same store, each overwrites the last, so
                        // the last account read wins.
                        if (storeId != null && domain != null && ids.Contains(storeId))
                            domains[storeId] = domain;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("Could not read one of Outlook's accounts: " + ex.Message);
                    }
                    finally
                    {
                        // The store is released before its account, the reverse of the order in
                        // which they were obtained.
                        if (store != null) Marshal.ReleaseComObject(store);
                        if (account != null) Marshal.ReleaseComObject(account);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to list the accounts keeps whatever addresses were gathered and still
                // goes on to read the current user.
                Logger.LogVerbose("Could not list Outlook's accounts: " + ex.Message);
            }
            finally
            {
                if (accounts != null) Marshal.ReleaseComObject(accounts);
            }

            Recipient user = null;
            AddressEntry entry = null;
            try
            {
                // The current user is read after the accounts, so their address is appended last.
                // The list is not deduplicated here, so it may repeat an account's address.
                user = _outlook.Session.CurrentUser;
                // The name is captured before the address entry is read, so a failure reading the
                // entry still leaves the display name set.
                displayName = user?.Name;
                entry = user?.AddressEntry;
                string own = entry?.Address;
                if (!string.IsNullOrWhiteSpace(own)) addresses.Add(own);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read the current user: " + ex.Message);
            }
            finally
            {
                if (entry != null) Marshal.ReleaseComObject(entry);
                if (user != null) Marshal.ReleaseComObject(user);
            }

            return new OwnIdentity(addresses, displayName, domains);
        }

        /// <summary>
        /// Watches every account's Contacts folder and reports what changed in it.
        /// </summary>
        public FolderSubscription WatchContactFolders(IEnumerable<string> accountEntryIds,
                                                      Action<string, object> onChanged)
        {
            // The generic Watch helper receives OpenContactsFolder as the way to open each
            // account's folder and "contacts" as its label.
            return Watch(accountEntryIds, OpenContactsFolder, onChanged, "contacts");
        }

        /// <summary>
        /// Resolves the account's store and returns its default Contacts folder, or null when the
        /// store is missing or the call throws. Only the store is released here; the returned
        /// folder belongs to the caller, who must release it.
        /// </summary>
        private MAPIFolder OpenContactsFolder(string accountEntryId)
        {
            Store store = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                return store?.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"Could not open the Contacts folder for {accountEntryId}: {ex.Message}");
                return null;
            }
            finally { if (store != null) Marshal.ReleaseComObject(store); }
        }

        /// <summary>
        /// Creates a contact in the chosen account's Contacts folder.
        /// </summary>
        /// <remarks>
        /// Returns the new contact's EntryID, or null when it could not be created.
        /// </remarks>
        public string CreateContact(string accountEntryId, string displayName,
                                    IEnumerable<string> addresses, string companyName,
                                    string categories, string mobilePhone = null)
        {
            string entryId = null;
            // The lambda saves first so the new item has an EntryID, then captures that ID. When
            // the helper reports failure, any captured value is discarded and null is returned.
            if (!WithNewContact(accountEntryId, displayName, addresses, companyName, categories, mobilePhone,
                                contact => { contact.Save(); entryId = contact.EntryID; }))
            {
                return null;
            }
            return entryId;
        }

        /// <summary>
        /// Shows a new contact in Outlook's own contact form, unsaved.
        /// </summary>
        public bool DisplayNewContactInOutlook(string accountEntryId, string displayName,
                                               IEnumerable<string> addresses, string companyName,
                                               string categories, string mobilePhone)
        {
            // Display(false) opens the form modelessly, so the call returns at once and saving is
            // left to the user.
            return WithNewContact(accountEntryId, displayName, addresses, companyName, categories, mobilePhone,
                                  contact => contact.Display(false));
        }

        /// <summary>
        /// Shared creation path: opens the Contacts folder, adds a blank contact, fills the fields
        /// that have text, and hands the item to finish, which decides whether it is saved or
        /// shown. It returns false when the folder or item can't be made or any step throws.
        /// Contact, items and folder are then released in reverse order.
        /// </summary>
        private bool WithNewContact(string accountEntryId, string displayName,
                                    IEnumerable<string> addresses, string companyName,
                                    string categories, string mobilePhone, Action<ContactItem> finish)
        {
            MAPIFolder folder = null;
            Items items = null;
            ContactItem contact = null;
            try
            {
                folder = OpenContactsFolder(accountEntryId);
                // A missing store or folder ends here with false and without logging, because
                // OpenContactsFolder has already logged any exception.
                if (folder == null) return false;
                items = folder.Items;
                contact = items.Add(OlItemType.olContactItem) as ContactItem;
                // The as-cast guards against Add returning something other than a ContactItem;
                // that case is also a quiet false.
                if (contact == null) return false;
                // Blank or whitespace inputs leave Outlook's default for that field; non-blank
                // values are trimmed before they are set.
                if (!string.IsNullOrWhiteSpace(displayName)) contact.FullName = displayName.Trim();
                if (!string.IsNullOrWhiteSpace(companyName)) contact.CompanyName = companyName.Trim();
                if (!string.IsNullOrWhiteSpace(categories)) contact.Categories = categories.Trim();
                if (!string.IsNullOrWhiteSpace(mobilePhone)) contact.MobileTelephoneNumber = mobilePhone.Trim();

                // Only the first three non-blank addresses are kept, one per email field. For
                // example, ["", "a@x", "b@x", "c@x", "d@x"] puts a@x in Email1, b@x in Email2 and
                // c@x in Email3, and drops d@x. Addresses are not trimmed or deduplicated here.
                var emails = (addresses ?? Enumerable.Empty<string>())
                    .Where(a => !string.IsNullOrWhiteSpace(a)).Take(3).ToList();
                if (emails.Count > 0) contact.Email1Address = emails[0];
                if (emails.Count > 1) contact.Email2Address = emails[1];
                if (emails.Count > 2) contact.Email3Address = emails[2];

                // finish runs inside the try, so an exception from Save or Display is logged and
                // reported as false.
                finish(contact);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not create an Outlook contact.", ex);
                return false;
            }
            finally
            {
                if (contact != null) Marshal.ReleaseComObject(contact);
                if (items != null) Marshal.ReleaseComObject(items);
                if (folder != null) Marshal.ReleaseComObject(folder);
            }
        }

        /// <summary>
        /// Deletes a contact.
        /// </summary>
        public bool DeleteContact(string entryId)
        {
            // WithContact returns true once the action has run, so true here means Delete returned
            // without throwing.
            return WithContact(entryId, contact => contact.Delete(), "delete");
        }

        /// <summary>
        /// Replaces ALL of a contact's categories with exactly <paramref name="categories"/>.
        /// </summary>
        public bool SetContactCategories(string entryId, string categories)
        {
            // A null categories value clears every category, and the contact is saved straight
            // away.
            return WithContact(entryId, contact =>
            {
                contact.Categories = categories ?? string.Empty;
                contact.Save();
            }, "categorise");
        }

        /// <summary>
        /// Adds <paramref name="addresses"/> to a contact WITHOUT removing anything
        /// Outlook already holds. It fills Email1, then Email2, then Email3, skipping
        /// any address the contact already carries.
        /// </summary>
        /// <returns>
        /// How many of the given addresses were placed on the contact. A contact with all
        /// three seats full returns 0 and is not saved.
        /// </returns>
        public int AddContactAddresses(string entryId, IEnumerable<string> addresses)
        {
            // placed is captured by the lambda and returned whatever WithContact reports. It stays
            // 0 when the EntryID is empty, the item is not a contact, or Outlook is absent.
            int placed = 0;
            WithContact(entryId, contact =>
            {
                // The addresses already held are passed through ContactKey.Normalize, and values
                // that normalise to null are dropped. Comparison is ordinal on the normalised
                // keys.
                var have = new HashSet<string>(new[] { contact.Email1Address, contact.Email2Address,
                                                       contact.Email3Address }
                    .Select(ContactKey.Normalize).Where(k => k != null), StringComparer.Ordinal);
                foreach (string address in addresses ?? Enumerable.Empty<string>())
                {
                    string key = ContactKey.Normalize(address);
                    // An input is skipped when it doesn't normalise or when its key matches an
                    // address already held or placed earlier in this call. Adding the key after
                    // placing stops a repeated input from taking a second seat.
                    if (key == null || have.Contains(key)) continue;
                    // The first empty seat is filled. Example: Email1 held, Email2 and Email3
                    // empty, inputs a, b, c. Then a goes to Email2, b goes to Email3, c finds no
                    // seat and the loop stops, and the method returns 2.
                    if (string.IsNullOrWhiteSpace(contact.Email1Address)) contact.Email1Address = address;
                    else if (string.IsNullOrWhiteSpace(contact.Email2Address)) contact.Email2Address = address;
                    else if (string.IsNullOrWhiteSpace(contact.Email3Address)) contact.Email3Address = address;
                    else break;
                    have.Add(key);
                    placed++;
                }
                // The contact is saved only when something was placed, so a full contact or an
                // input of duplicates leaves the item untouched.
                if (placed > 0) contact.Save();
            }, "add addresses to");
            return placed;
        }

        /// <summary>
        /// Displays a contact's own form in Outlook.
        /// </summary>
        public bool DisplayContact(string entryId)
        {
            // Display(false) is modeless, so true means the form was asked to open, not that the
            // user did anything with it.
            return WithContact(entryId, contact => contact.Display(false), "open");
        }

        /// <summary>
        /// Fetches any item by EntryID and runs action only when it is a ContactItem. An empty ID,
        /// no Outlook, or an item of another type gives false without logging. Exceptions from the
        /// lookup or the action are logged using the verb in what, for example "Could not delete an
        /// Outlook contact.".
        /// </summary>
        private bool WithContact(string entryId, Action<ContactItem> action, string what)
        {
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return false;
            object item = null;
            try
            {
                item = _outlook.Session.GetItemFromID(entryId);
                if (!(item is ContactItem contact)) return false;
                action(contact);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not {what} an Outlook contact.", ex);
                return false;
            }
            finally
            {
                // GetItemFromID returns object, so the fetched item is checked with IsComObject
                // before release and released whatever its type.
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Searches an account's Inbox, its Sent Items and the given extra folders
        /// for mail from or to a person, newest first, up to <paramref name="max"/> hits.
        /// </summary>
        /// <remarks>
        /// Deleted Items, Junk and Drafts are never searched.
        /// </remarks>
        public IReadOnlyList<MailHit> SearchMail(string accountEntryId, IEnumerable<string> addresses,
                                                 string displayName, int max,
                                                 CancellationToken cancellationToken = default,
                                                 MailSearchOptions options = null,
                                                 IEnumerable<MailSearchFolder> extraFolders = null,
                                                 ICollection<string> searched = null)
        {
            // Null options means no extra restriction. seenMessages and seenFolders span every
            // pass, so a message or folder met twice contributes only once.
            options = options ?? MailSearchOptions.None;
            var hits = new List<MailHit>();
            var seenMessages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int folders = 0;
            // Blank addresses are dropped. With no address and no display name there is nobody to
            // match, so the empty list returns before Outlook is touched.
            var keys = (addresses ?? Enumerable.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            if (keys.Count == 0 && string.IsNullOrWhiteSpace(displayName)) return hits;

            Store store = null;
            try
            {
                // A store that can't be found returns no hits; the finally below still runs but
                // has nothing to release.
                store = LookupStoreForAccount(accountEntryId);
                if (store == null) return hits;
                // The EntryIDs of Deleted Items, Junk and Drafts are collected once. Any pass
                // whose folder resolves to one of them is skipped, including an extra folder
                // passed in by ID.
                var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var type in new[] { OlDefaultFolders.olFolderDeletedItems, OlDefaultFolders.olFolderJunk,
                                             OlDefaultFolders.olFolderDrafts })
                {
                    MAPIFolder folder = null;
                    // If GetDefaultFolder throws, that folder is simply not excluded.
                    try { folder = store.GetDefaultFolder(type); excluded.Add(folder.EntryID); }
                    catch { /* an account may not have every standard folder */ }
                    finally { if (folder != null) Marshal.ReleaseComObject(folder); }
                }
                // One folder's pass: the person's mail in it, newest first, up to max hits.
                void Pass(Func<MAPIFolder> open, FolderMail holds, string label)
                {
                    // Opening happens inside Pass, so an open failure ends only this pass and is
                    // logged under its label. Extra folders have no label and log "a folder".
                    MAPIFolder folder = null;
                    try { folder = open(); }
                    catch (System.Exception ex) { Logger.LogVerbose("Could not open " + (label ?? "a folder") + " to search: " + ex.Message); return; }
                    try
                    {
                        Table table = null;
                        try
                        {
                            if (folder == null) return;
                            string folderId = null;
                            try { folderId = folder.EntryID; } catch { }
                            // A folder whose EntryID can't be read is neither excluded nor
                            // deduplicated. Otherwise an excluded or already-searched folder ends
                            // the pass before it is counted or added to searched.
                            if (folderId != null && (excluded.Contains(folderId) || !seenFolders.Add(folderId))) return;
                            folders++;
                            string description = label;
                            // Extra folders carry no label, so their own name is used both for
                            // searched and for each hit's FolderName.
                            if (description == null) try { description = folder.Name; } catch { }
                            searched?.Add(description);
                            // Chooses which side of a message must name the person. Sent Items
                            // matches recipients and the Inbox either side. A filed folder follows
                            // options.Direction, and falls back to either side for any other
                            // direction.
                            var match = holds == FolderMail.Sent ? PersonMatch.Recipients
                                : holds == FolderMail.Received ? PersonMatch.Either
                                : options.Direction == MailDirection.Received ? PersonMatch.Sender
                                : options.Direction == MailDirection.Sent ? PersonMatch.Recipients
                                : PersonMatch.Either;
                            var sentFolder = holds == FolderMail.Sent;
                            // Sent Items is filtered and sorted on its sent time, every other
                            // folder on its received time. timeProperty is the DASL name used in
                            // the filter; timeColumn is the table column used for sorting and
                            // reading the date.
                            var timeProperty = sentFolder ? "http://schemas.microsoft.com/mapi/proptag/0x00390040" : "http://schemas.microsoft.com/mapi/proptag/0x0E060040";
                            var timeColumn = sentFolder ? "SentOn" : "ReceivedTime";
                            var datesTrusted = true;
                            // The first filter includes the date window. If Outlook rejects it,
                            // the pass retries without dates and marks them untrusted. The range
                            // check below then does all the date work, and MaxScannedWithoutDates
                            // caps the scan.
                            var filter = BuildMailFilter(keys, displayName, match, timeProperty, options, true);
                            try
                            {
                                table = folder.GetTable(filter);
                            }
                            catch (System.Exception ex)
                            {
                                Logger.LogInfo(FolderName(folder) + " refused the mail filter (" + ex.Message + "); trying it without dates. Filter: " + filter);
                                datesTrusted = false;
                                try { table = folder.GetTable(BuildMailFilter(keys, displayName, match, timeProperty, options, false)); }
                                catch (System.Exception exception) { Logger.LogError("Could not search " + FolderName(folder) + " for this person at all: " + exception.Message, exception); return; }
                            }
                            // A null table ends the pass quietly, and the folder is still released
                            // by the outer finally.
                            if (table == null) return;
                            // The columns are reset to just those read below. Each optional column
                            // is added in its own try, so a folder that refuses one still returns
                            // rows without it.
                            table.Columns.RemoveAll();
                            table.Columns.Add("EntryID");
                            table.Columns.Add("Subject");
                            try { table.Columns.Add(timeColumn); } catch { }
                            try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F"); } catch { }
                            try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0E04001F"); } catch { }
                            // In filed folders the two extra columns are compared with the
                            // person's addresses to tell whether the user sent the message. The
                            // Inbox and Sent Items don't need them, because their folder already
                            // fixes the direction.
                            if (holds == FolderMail.Both) { try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F"); } catch { } try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x5D01001F"); } catch { } }
                            try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0E1B000B"); } catch { }
                            try { table.Columns.Add("UnRead"); } catch { }
                            // The descending sort puts the newest rows first. That lets the loop
                            // stop at max hits, and stop at the first row older than
                            // options.Since.
                            table.Sort("[" + timeColumn + "]", true);
                            var found = 0;
                            var scanned = 0;
                            // The loop stops at the table's end, at max hits in this folder, or on
                            // cancellation. The cap applies per folder; the final Take(max) trims
                            // the combined list.
                            while (!table.EndOfTable && found < max && !cancellationToken.IsCancellationRequested)
                            {
                                Row row = null;
                                try
                                {
                                    row = table.GetNextRow();
                                    if (row == null) break;
                                    // Rows are counted only under a dateless filter. In that case
                                    // every matching row of any age comes back, and the range
                                    // check must reject them one by one.
                                    if (!datesTrusted)
                                    {
                                        scanned++;
                                        if (scanned > MaxScannedWithoutDates) break;
                                    }
                                    var entryId = GetRowString(row, "EntryID");
                                    if (string.IsNullOrEmpty(entryId) || seenMessages.Contains(entryId)) continue;
                                    // A row without a readable date becomes DateTime.MinValue,
                                    // which fails any Since bound.
                                    var when = GetRowDateTime(row, timeColumn) ?? DateTime.MinValue;
                                    // Rows outside the window are skipped. A row before Since ends
                                    // the pass, because in newest-first order every later row is
                                    // older. A row after Until is only skipped, since older rows
                                    // may still qualify.
                                    if (!options.InRange(when))
                                    {
                                        if (options.Since != null && when < options.Since.Value) break;
                                        continue;
                                    }
                                    var sentByMe = sentFolder;
                                    if (holds == FolderMail.Both) sentByMe = !new[] { GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F"), GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x5D01001F") }.Any(s => !string.IsNullOrEmpty(s) && keys.Contains(s, StringComparer.OrdinalIgnoreCase));
                                    // The EntryID is recorded only once a row is accepted. A
                                    // message skipped for its date in one folder can therefore
                                    // still be taken from another.
                                    seenMessages.Add(entryId);
                                    // The hit's person field reads one of two columns depending on
                                    // sentByMe, and IsUnread is always false for the user's own
                                    // mail.
                                    hits.Add(new MailHit(entryId, GetRowString(row, "Subject") ?? "(No subject)", when, GetRowString(row, sentByMe ? "http://schemas.microsoft.com/mapi/proptag/0x0E04001F" : "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F"), sentByMe, accountEntryId)
                                    {
                                        HasAttachments = GetRowBool(row, "http://schemas.microsoft.com/mapi/proptag/0x0E1B000B"),
                                        IsUnread = !sentByMe && GetRowBool(row, "UnRead"),
                                        FolderName = description,
                                        FromFiledFolder = holds == FolderMail.Both
                                    });
                                    found++;
                                }
                                finally
                                {
                                    // Each row is released as soon as it has been read, including
                                    // rows skipped by continue, because the finally runs on that
                                    // path too.
                                    if (row != null) Marshal.ReleaseComObject(row);
                                }
                            }
                        }
                        catch (System.Exception ex) { Logger.LogError("Could not search " + FolderName(folder) + " for this person: " + ex.Message, ex); }
                        finally { if (table != null) Marshal.ReleaseComObject(table); }
                    }
                    finally { if (folder != null) Marshal.ReleaseComObject(folder); }
                }
                // The Inbox is searched unless only sent mail is wanted, and Sent Items unless
                // only received mail is wanted. Filed folders are searched either way, with
                // direction applied through the match chosen inside Pass.
                if (options.Direction != MailDirection.Sent)
                    Pass(() => store.GetDefaultFolder(OlDefaultFolders.olFolderInbox), FolderMail.Received, "Inbox");
                if (options.Direction != MailDirection.Received && !cancellationToken.IsCancellationRequested)
                    Pass(() => store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail), FolderMail.Sent, "Sent Items");
                // Extra folders are opened by EntryID in this account's store. Null or ID-less
                // entries are skipped, and each ID is copied to a local for the lambda.
                foreach (var folder in extraFolders ?? Enumerable.Empty<MailSearchFolder>())
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    if (folder == null || string.IsNullOrEmpty(folder.EntryId)) continue;
                    string id = folder.EntryId;
                    Pass(() => store.GetFolderFromID(id), FolderMail.Both, null);
                }
            }
            catch (Exception ex)
            {
                // Errors outside a pass, such as resolving the store, are logged. The hits
                // gathered so far are still sorted and returned.
                Logger.LogError($"Could not search the mail in {Describe(accountEntryId)}.", ex);
            }
            finally
            {
                if (store != null) Marshal.ReleaseComObject(store);
            }

            // Newest first across all the folders searched.
            return hits.OrderByDescending(h => h.When).Take(max).ToList();
        }

        /// <summary>
        /// Whether the account's store is a cached Exchange store.
        /// </summary>
        public bool IsPartiallyDownloaded(string accountEntryId)
        {
            Store store = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                // A store that can't be resolved counts as not cached.
                return store != null && store.IsCachedExchange;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"Could not tell whether {accountEntryId} is a cached store: "
                                  + ex.Message);
                return false;
            }
            finally
            {
                if (store != null) Marshal.ReleaseComObject(store);
            }
        }

        /// <summary>
        /// How far back the cached mailbox holds the mail, or null when that is
        /// not known or all of it is held.
        ///
        /// Outlook's own Cached Mode setting, read from the registry
        /// (HKCU\Software\[Policies\]Microsoft\Office\&lt;ver&gt;\Outlook\Cached
        /// Mode, SyncWindowSettingDays in days, SyncWindowSetting in months).
        /// </summary>
        public DateTime? DownloadedSince(string accountEntryId)
        {
            // Only cached Exchange stores have a download window. For any other store, or when the
            // Office version is unknown, null is returned.
            if (!IsPartiallyDownloaded(accountEntryId)) return null;
            string version = OutlookVersionKey();
            if (version == null) return null;
            // The policy key is read before the user's own setting, so a policy value wins. A root
            // without the key, or whose read throws, falls through to the next root.
            foreach (var root in new[] { @"Software\Policies\Microsoft\Office\", @"Software\Microsoft\Office\" })
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser
                        .OpenSubKey(root + version + @"\Outlook\Cached Mode"))
                    {
                        if (key == null) continue;
                        object days = key.GetValue("SyncWindowSettingDays");
                        // A positive day setting takes precedence; for example, 14 gives today
                        // minus 14 days. Otherwise the month setting applies: 3 gives today minus
                        // three months, and 0 means everything is held and returns null. A root
                        // with neither value moves on.
                        if (days is int d && d > 0)
                            return DateTime.Today.AddDays(-d);
                        object months = key.GetValue("SyncWindowSetting");
                        if (months is int m)
                            return m > 0 ? DateTime.Today.AddMonths(-m) : (DateTime?)null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose($"Could not read the cached-mail window from {root}: {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Office's version as Office writes it under HKCU\Software\Microsoft\Office:
        /// the MAJOR and MINOR only ("16.0" for Office 2016).
        /// </summary>
        private string OutlookVersionKey()
        {
            try
            {
                // The version is cut to its first two dot-separated parts. A version with a single
                // part, or any exception from Outlook, gives null.
                string full = _outlook?.Version;
                if (string.IsNullOrEmpty(full)) return null;
                var parts = full.Split(new[] { '.' });
                return parts.Length >= 2 ? parts[0] + "." + parts[1] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Opens Outlook's own search with the given words, starting from the
        /// account's Inbox.
        /// </summary>
        public bool SearchInOutlook(string accountEntryId, string query)
        {
            Explorer explorer = null;
            MAPIFolder inbox = null;
            Store store = null;
            try
            {
                // The store and Inbox are optional when an explorer is already open: the search
                // then runs from its current folder. With no explorer, an Inbox is required to
                // create and show one.
                store = LookupStoreForAccount(accountEntryId);
                inbox = store?.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                explorer = _outlook.ActiveExplorer();
                if (explorer == null)
                {
                    if (inbox == null) return false;
                    explorer = inbox.GetExplorer();
                    explorer.Display();
                }
                else if (inbox != null)
                {
                    explorer.CurrentFolder = inbox;
                }
                // The search scope covers all folders, so the Inbox only sets the starting view. A
                // null query searches with an empty string.
                explorer.Search(query ?? string.Empty, OlSearchScope.olSearchScopeAllFolders);
                // A failed Activate doesn't change the result, because the search has already been
                // started.
                try { explorer.Activate(); } catch { /* focus is best-effort */ }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not open Outlook's search for {Describe(accountEntryId)}.", ex);
                return false;
            }
            finally
            {
                if (explorer != null) Marshal.ReleaseComObject(explorer);
                if (inbox != null) Marshal.ReleaseComObject(inbox);
                if (store != null) Marshal.ReleaseComObject(store);
            }
        }

        /// <summary>
        /// Reads the person's outgoing mail off the Sent Items folder, bounded in
        /// time and in count.
        /// </summary>
        /// <remarks>
        /// Returns plain data rather than COM objects. <paramref name="exhausted"/>
        /// is true only when the whole restricted set was read.
        /// </remarks>
        public IReadOnlyList<SentMessage> ReadSentMessages(string accountEntryId, DateTime? after,
                                                            DateTime? before, DateTime notBefore,
                                                            bool newestFirst, int limit,
                                                            Action<int> onProgress,
                                                            CancellationToken cancellationToken,
                                                            out bool exhausted,
                                                            Action<int> onTotal = null)
        {
            // exhausted is set true just before the walk. It goes back to false when the walk
            // stops for the limit or cancellation, or when an exception escapes. A missing Sent
            // Items folder counts as exhausted with nothing read.
            exhausted = false;
            var messages = new List<SentMessage>();
            Store store = null;
            MAPIFolder folder = null;
            Items items = null;
            Items filtered = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                folder = store?.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                if (folder == null) { exhausted = true; return messages; }

                // The restriction is a minute wider on each side; the exact bounds
                // are checked on every message below.
                var terms = new List<string> { "[SentOn] >= '" +
                    JetDate(notBefore.AddMinutes(-1)) + "'" };
                // All terms are ANDed, so after can only tighten notBefore. Example: notBefore
                // 09:00 and after 10:00 restrict to SentOn ≥ 08:59 and SentOn ≥ 09:59, and the
                // loop then keeps only messages sent after 10:00.
                if (after.HasValue) terms.Add("[SentOn] >= '" +
                    JetDate(after.Value.AddMinutes(-1)) + "'");
                if (before.HasValue) terms.Add("[SentOn] <= '" +
                    JetDate(before.Value.AddMinutes(1)) + "'");
                items = folder.Items;
                // The sort is set before the restriction so that the restricted set can be walked
                // in the newestFirst order asked for.
                items.Sort("[SentOn]", newestFirst);
                filtered = items.Restrict(string.Join(" And ", terms));

                // onTotal receives the restricted count capped at limit, or 0 when Count can't be
                // read. For example, 400 matches with limit 250 reports 250. It can exceed the
                // number kept, because the extra minute and non-mail items are only filtered
                // later.
                if (onTotal != null)
                {
                    int raw = 0;
                    try { raw = filtered.Count; } catch { /* no total, no bar */ }
                    onTotal(Math.Min(limit, Math.Max(0, raw)));
                }

                exhausted = true;
                // When the limit or cancellation stops the walk, the current item is released
                // before the break. The check sits outside the try, so the finally below does not
                // run on that path.
                foreach (object item in (System.Collections.IEnumerable)filtered)
                {
                    if (cancellationToken.IsCancellationRequested || messages.Count >= limit)
                    {
                        exhausted = false;
                        if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                        break;
                    }
                    try
                    {
                        // Non-mail items such as reports are skipped; the finally still releases
                        // them.
                        if (!(item is MailItem mail)) continue;
                        var when = mail.SentOn;
                        // The exact bounds: notBefore is inclusive, while after and before are
                        // both exclusive.
                        if (when < notBefore) continue;
                        if (after.HasValue && when <= after.Value) continue;
                        if (before.HasValue && when >= before.Value) continue;
                        // Only plain data from ReadMailPeople and the sent time go into
                        // SentMessage, so no COM object outlives the walk.
                        messages.Add(new SentMessage(
                            ReadMailPeople(mail, true, null), when));
                        // Progress is reported after every 25 kept messages, and once more after
                        // the walk with the final count.
                        if (messages.Count % 25 == 0) onProgress?.Invoke(messages.Count);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose($"Skipped a sent message the walk could not read: {ex.Message}");
                    }
                    finally
                    {
                        if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                    }
                }
                onProgress?.Invoke(messages.Count);
            }
            catch (Exception ex)
            {
                // An escaping exception still returns the messages read so far, but exhausted is
                // false.
                Logger.LogError($"Could not read the sent mail in {Describe(accountEntryId)}.", ex);
                exhausted = false;
            }
            finally
            {
                if (filtered != null) Marshal.ReleaseComObject(filtered);
                if (items != null) Marshal.ReleaseComObject(items);
                if (folder != null) Marshal.ReleaseComObject(folder);
                if (store != null) Marshal.ReleaseComObject(store);
            }
            return messages;
        }

        /// <summary>
        /// Reads the people who wrote TO the user out of the Inbox and the given
        /// folders, one folder at a time.
        /// </summary>
        public IReadOnlyList<MyPA.Contacts.ContactObservation> ReadInboundNames(
            string accountEntryId, IEnumerable<string> folderIds, DateTime since,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Observations are keyed by ContactObservation.Key with ordinal comparison, so one
            // entry survives per key. Folders are deduplicated by EntryID, so an extra ID that is
            // the Inbox is not read twice.
            var found = new Dictionary<string, MyPA.Contacts.ContactObservation>(StringComparer.Ordinal);
            var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Store store = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                // An account with no store yields an empty result straight away.
                if (store == null) return Array.Empty<MyPA.Contacts.ContactObservation>();

                // One folder: each sender of the mail received in it since the date, newest
                // sighting kept, up to NameScanLimit rows.
                void Walk(Func<MAPIFolder> open)
                {
                    MAPIFolder folder = null;
                    Table table = null;
                    try
                    {
                        folder = open();
                        if (folder == null) return;
                        string folderId = null;
                        try { folderId = folder.EntryID; } catch { }
                        // A folder whose EntryID can't be read is walked without deduplication.
                        if (folderId != null && !seenFolders.Add(folderId)) return;
                        // The received-time restriction starts a minute before since and is not
                        // rechecked per row.
                        table = folder.GetTable("[ReceivedTime] >= '" + JetDate(since.AddMinutes(-1)) + "'");
                        if (table == null) return;
                        table.Columns.RemoveAll();
                        table.Columns.Add("ReceivedTime");
                        // The sender name column is required. The two address columns are
                        // optional: the SMTP one is preferred, and the other is used when it is
                        // empty.
                        table.Columns.Add(OutlookProperties.SenderName);
                        try { table.Columns.Add(OutlookProperties.SenderSmtpAddress); } catch { }
                        try { table.Columns.Add(OutlookProperties.SenderEmailAddress); } catch { }
                        var rows = 0;
                        // NameScanLimit caps the rows read per folder, not in total. No sort is
                        // set, so which rows fall under the cap follows the table's own order.
                        while (!table.EndOfTable && rows < NameScanLimit && !cancellationToken.IsCancellationRequested)
                        {
                            Row row = null;
                            try
                            {
                                row = table.GetNextRow();
                                if (row == null) break;
                                rows++;
                                var address = GetRowString(row, OutlookProperties.SenderSmtpAddress);
                                if (string.IsNullOrEmpty(address)) address = GetRowString(row, OutlookProperties.SenderEmailAddress);
                                var seen = new MyPA.Contacts.ContactObservation(address,
                                    GetRowString(row, OutlookProperties.SenderName), accountEntryId,
                                    GetRowDateTime(row, "ReceivedTime"));
                                // An address that does not normalise gives no key and is left out.
                                if (seen.Key == null) continue;
                                // The newest sighting wins for each key. A sighting without a date
                                // counts as DateTime.MinValue, so it only fills a key not yet
                                // seen. On equal dates the first row is kept.
                                if (!found.TryGetValue(seen.Key, out var known)
                                    || (seen.SeenAt ?? DateTime.MinValue) > (known.SeenAt ?? DateTime.MinValue))
                                    found[seen.Key] = seen;
                            }
                            finally { if (row != null) Marshal.ReleaseComObject(row); }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("Could not read the senders in a folder: " + ex.Message);
                    }
                    finally
                    {
                        if (table != null) Marshal.ReleaseComObject(table);
                        if (folder != null) Marshal.ReleaseComObject(folder);
                    }
                }

                // The Inbox is read first, then each extra folder by EntryID. Cancellation is
                // checked between folders and inside each walk. A folder that fails is logged, and
                // the rest are still read.
                Walk(() => store.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
                foreach (var id in folderIds ?? Enumerable.Empty<string>())
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    if (string.IsNullOrEmpty(id)) continue;
                    string folderId = id;
                    Walk(() => store.GetFolderFromID(folderId));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not read the inbound names in {Describe(accountEntryId)}.", ex);
            }
            finally { if (store != null) Marshal.ReleaseComObject(store); }

            // The result has one observation per key, in no particular order.
            return found.Values.ToList();
        }

        /// <summary>
        /// The DASL restriction for a person's mail. Without options it matches the
        /// person only; with them it adds the words, the date window on the message's
        /// submit time (sent) or delivery time (received), and attachments only.
        /// </summary>
        internal static string BuildMailFilter(IReadOnlyList<string> addresses, string displayName, bool isSent,
                                               MailSearchOptions options = null, bool includeDates = true)
        {
            // In this two-way form, sent mail matches recipients and anything else matches the
            // sender. Without options it returns only the person terms, with no parentheses, dates
            // or words. With options it picks the sent or received time property and calls the
            // full overload.
            var match = isSent ? PersonMatch.Recipients : PersonMatch.Sender;
            if (options == null)
                return "@SQL=" + BuildPersonTerms(addresses, displayName, match);
            return BuildMailFilter(addresses, displayName, match,
                                   isSent ? "http://schemas.microsoft.com/mapi/proptag/0x00390040"
                                          : "http://schemas.microsoft.com/mapi/proptag/0x0E060040",
                                   options, includeDates);
        }

        /// <summary>
        /// The DASL restriction for a person's mail, every term ANDed together.
        /// </summary>
        internal static string BuildMailFilter(IReadOnlyList<string> addresses, string displayName, PersonMatch match,
                                               string timeProperty, MailSearchOptions options, bool includeDates)
        {
            options = options ?? MailSearchOptions.None;
            // The person terms are wrapped in parentheses so they stay a single term when ANDed
            // with the rest.
            var terms = new List<string> { "(" + BuildPersonTerms(addresses, displayName, match) + ")" };
            // Each space- or tab-separated word becomes its own LIKE term, so every word must
            // appear. "%" is stripped so a word can't widen its match, and Quote doubles single
            // quotes. Example: Text "tax 50%" gives terms on '%tax%' and '%50%'; with InBody set,
            // each also matches the second property.
            foreach (string word in (options.Text ?? string.Empty)
                         .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string pattern = Quote("%" + word.Replace("%", "") + "%");
                terms.Add(options.InBody
                    ? "(\"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" LIKE " + pattern
                      + " OR \"http://schemas.microsoft.com/mapi/proptag/0x1000001F\" LIKE " + pattern + ")"
                    : "\"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" LIKE " + pattern);
            }
            if (includeDates)
            {
                // The dates are converted to UTC and widened by a minute on each side. SearchMail
                // checks the exact window per row with options.InRange.
                if (options.Since.HasValue)
                    terms.Add("\"" + timeProperty + "\" >= "
                              + Quote(JetDate(options.Since.Value.ToUniversalTime().AddMinutes(-1))));
                if (options.Until.HasValue)
                    terms.Add("\"" + timeProperty + "\" <= "
                              + Quote(JetDate(options.Until.Value.ToUniversalTime().AddMinutes(1))));
            }
            if (options.AttachmentsOnly)
                terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0E1B000B\" = 1");
            // Every term is joined with AND behind the @SQL= prefix that marks a DASL query.
            return "@SQL=" + string.Join(" AND ", terms);
        }

        private static string Quote(string value)
        {
            // Wraps the value in single quotes and doubles any quote inside it; null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}

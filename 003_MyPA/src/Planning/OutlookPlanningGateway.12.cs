using Microsoft.Office.Interop.Outlook;
using MyPA.Contacts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MyPA.Planning
{
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        private enum FolderMail { Received, Sent, Both }

        /// <summary>
        /// Searches every account folder for mail to or from the person, off the calling thread.
        /// Returns Empty when the person is null or has no usable address, and when no account
        /// store is open.
        /// </summary>
        public async Task<MailSearchResult> SearchMailAsync(PlanningPerson person, MailSearchOptions options, CancellationToken cancellationToken)
        {
            options = options ?? MailSearchOptions.None;
            if (person == null) return MailSearchResult.Empty;
            // Email addresses match on their normalized form, other kinds on the raw text; blanks
            // are dropped and case-only duplicates collapse to one key.
            var keys = person.Addresses.Select(a => a.Kind == ContactKind.Email ? a.Normalized : a.Raw).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (keys.Count == 0) return MailSearchResult.Empty;
            var displayName = person.DisplayName;
            return await Task.Run(() =>
            {
                var hits = new List<MailHit>();
                var folderDescriptions = new HashSet<string>();
                var seenMessages = new HashSet<string>();
                var seenFolders = new HashSet<string>();
                string accountEntryId = null;
                var folders = 0;
                // Cap on hits taken from any one folder, not on the whole search.
                var max = 2000;
                Action<MAPIFolder, FolderMail> search = (folder, holds) =>
                {
                    Table table = null;
                    try
                    {
                        if (folder == null) return;
                        string folderId = null;
                        try { folderId = folder.EntryID; } catch { }
                        // A folder reached twice through different targets is searched once; a
                        // folder whose EntryID cannot be read is always searched.
                        if (folderId != null && !seenFolders.Add(folderId)) return;
                        folders++;
                        string description = null;
                        try { description = folder.Name; } catch { }
                        // Sent folders look for the person as a recipient and received folders for
                        // either role; only a mixed folder follows the direction the caller asked
                        // for.
                        var match = holds == FolderMail.Sent ? PersonMatch.Recipient
                            : holds == FolderMail.Received ? PersonMatch.Either
                            : options.Direction == MailDirection.Received ? PersonMatch.Sender
                            : options.Direction == MailDirection.Sent ? PersonMatch.Recipient
                            : PersonMatch.Either;
                        var sentFolder = holds == FolderMail.Sent;
                        var timeProperty = sentFolder ? "http://schemas.microsoft.com/mapi/proptag/0x00390040" : "http://schemas.microsoft.com/mapi/proptag/0x0E060040";
                        var timeColumn = sentFolder ? "SentOn" : "ReceivedTime";
                        var datesTrusted = true;
                        // Built with dates first; if the folder rejects that filter it is rebuilt
                        // without dates and the date range is then enforced row by row below.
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
                        if (table == null) return;
                        // Only the listed columns are fetched. The optional ones are added one by
                        // one so a store that lacks one still yields the rest.
                        table.Columns.RemoveAll();
                        table.Columns.Add("EntryID");
                        table.Columns.Add("Subject");
                        try { table.Columns.Add(timeColumn); } catch { }
                        try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F"); } catch { }
                        try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0E04001F"); } catch { }
                        if (holds == FolderMail.Both) { try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F"); } catch { } try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x5D01001F"); } catch { } }
                        try { table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0E1B000B"); } catch { }
                        try { table.Columns.Add("UnRead"); } catch { }
                        // Newest first, so the Since check below can stop at the first row older
                        // than the range.
                        table.Sort("[" + timeColumn + "]", true);
                        var found = 0;
                        var scanned = 0;
                        while (!table.EndOfTable && found < max && !cancellationToken.IsCancellationRequested)
                        {
                            Row row = null;
                            try
                            {
                                row = table.GetNextRow();
                                if (row == null) break;
                                // Without a date filter the folder may return far more rows than
                                // match, so the scan is bounded by MaxScannedWithoutDates.
                                if (!datesTrusted)
                                {
                                    scanned++;
                                    if (scanned > MaxScannedWithoutDates) break;
                                }
                                var entryId = GetRowString(row, "EntryID");
                                // A message already taken from another folder is skipped and does
                                // not count toward the cap.
                                if (string.IsNullOrEmpty(entryId) || seenMessages.Contains(entryId)) continue;
                                // A row with no readable time counts as DateTime.MinValue, so with
                                // Since set it falls before the range and ends the scan.
                                var when = GetRowDateTime(row, timeColumn) ?? DateTime.MinValue;
                                if (!options.InRange(when))
                                {
                                    // Rows are sorted newest first, so once one is older than
                                    // Since none after it can be in range; rows after Until are
                                    // only skipped.
                                    if (options.Since != null && when < options.Since.Value) break;
                                    continue;
                                }
                                var sentByMe = sentFolder;
                                // In a mixed folder a message counts as sent by me unless one of
                                // the two sender columns matches one of the person's keys.
                                if (holds == FolderMail.Both) sentByMe = !new[] { GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F"), GetRowString(row, "http://schemas.microsoft.com/mapi/proptag/0x5D01001F") }.Any(s => !string.IsNullOrEmpty(s) && keys.Contains(s, StringComparer.OrdinalIgnoreCase));
                                seenMessages.Add(entryId);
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
                                // Each row is released as soon as it is read, even on continue or
                                // break, so COM rows do not pile up over a long scan.
                                if (row != null) Marshal.ReleaseComObject(row);
                            }
                        }
                    }
                    catch (System.Exception ex) { Logger.LogError("Could not search " + FolderName(folder) + " for this person: " + ex.Message, ex); }
                    finally { if (table != null) Marshal.ReleaseComObject(table); }
                };
                var store = OpenAccountStoreAndProfile.Store;
                if (store == null) return MailSearchResult.Empty;
                try { accountEntryId = store.StoreID; } catch { }
                foreach (var target in PlanningFolders.AccountTargets(_outlook.Session, store, CommittedFolderSetting(), false))
                {
                    var id = target.EntryId;
                    search(OpenTarget(() => _outlook.Session.GetFolderFromID(id, accountEntryId)), target.IsSent ? FolderMail.Sent : FolderMail.Received);
                }
                var deduplicated = new List<MailHit>();
                var seen = new HashSet<string>();
                // Keeps the first hit for each EntryID, then orders the result newest first.
                foreach (var hit in hits) if (seen.Add(hit.EntryId)) deduplicated.Add(hit);
                deduplicated.Sort((left, right) => right.When.CompareTo(left.When));
                return new MailSearchResult(deduplicated, folderDescriptions.ToList());
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}

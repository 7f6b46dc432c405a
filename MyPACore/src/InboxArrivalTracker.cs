using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;
using MyPA.Planning;

namespace MyPA
{
    /// <summary>
    /// What the tab knows of the mail in the watched folder, with each message's received time, so a later
    /// reading of the folder can be reconciled against it.
    /// </summary>
    public sealed class InboxArrivalTracker
    {
        /// <summary>
        /// Entry ids compare case-insensitively everywhere in the tracker, so the same message
        /// reported with different casing counts once.
        /// </summary>
        private readonly HashSet<string> _known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept in step with _known: every id in one is in the other, so the bounds computed from
        /// this dictionary describe exactly the known set.
        /// </summary>
        private readonly Dictionary<string, DateTime> _receivedById = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many mails the tab knows of.</summary>
        public int KnownCount => _known.Count;

        /// <summary>The earliest the tab's known mail has been received; null when it knows of none.</summary>
        public DateTime? OldestKnownReceived { get; private set; }

        /// <summary>The latest it has been received; null when it knows of none.</summary>
        public DateTime? NewestKnownReceived { get; private set; }

        /// <summary>
        /// An empty or null id is never known, matching Add and Reset, which refuse to record one.
        /// </summary>
        public bool IsKnown(string entryId) =>
            !string.IsNullOrEmpty(entryId) && _known.Contains(entryId);

        /// <summary>Start again from <paramref name="entries"/>: the tab read its look at the folder.</summary>
        public void Reset(IEnumerable<KeyValuePair<string, DateTime>> entries)
        {
            // Both collections are emptied first, so a null or empty sequence leaves the tracker
            // knowing nothing and both bounds null.
            _known.Clear();
            _receivedById.Clear();
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    // Entries without an id are skipped; a duplicate id keeps the received time of
                    // its last occurrence.
                    if (string.IsNullOrEmpty(entry.Key)) continue;
                    _known.Add(entry.Key);
                    _receivedById[entry.Key] = entry.Value;
                }
            }
            // Bounds are recomputed once after the whole batch rather than per entry.
            RecomputeBounds();
        }

        public void Add(string entryId, DateTime receivedTime)
        {
            if (string.IsNullOrEmpty(entryId)) return;
            _known.Add(entryId);
            // Adding an id already known overwrites its received time, which can move either bound
            // in or out.
            _receivedById[entryId] = receivedTime;
            RecomputeBounds();
        }

        public void Remove(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return;
            // Only an id that was actually known triggers a recompute; removing an unknown id
            // leaves the bounds untouched.
            if (_known.Remove(entryId))
            {
                _receivedById.Remove(entryId);
                RecomputeBounds();
            }
        }

        /// <summary>
        /// Compares what the tab knows against what the folder holds now.
        /// </summary>
        public InboxReconciliation Reconcile(IEnumerable<string> folderEntryIds)
        {
            // A null sequence reads as an empty folder, so every known id is reported as vanished.
            var inFolder = new HashSet<string>(folderEntryIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // An empty id in the folder listing is never reported as appeared, since the tracker
            // can never know one.
            inFolder.Remove(string.Empty);

            var appeared = inFolder.Where(id => !_known.Contains(id)).ToList();
            // The tracker itself is not updated; the caller applies the result through Add, Remove
            // or Reset.
            var vanished = _known.Where(id => !inFolder.Contains(id)).ToList();
            return new InboxReconciliation(appeared, vanished);
        }

        /// <summary>
        /// A full scan on every change: O(n) per Add or Remove, with no cached order to keep valid.
        /// </summary>
        private void RecomputeBounds()
        {
            if (_receivedById.Count == 0)
            {
                OldestKnownReceived = null;
                NewestKnownReceived = null;
                return;
            }
            // Sentinels are replaced on the first value, since the empty case has already
            // returned. One entry gives equal oldest and newest.
            DateTime oldest = DateTime.MaxValue, newest = DateTime.MinValue;
            foreach (var received in _receivedById.Values)
            {
                if (received < oldest) oldest = received;
                if (received > newest) newest = received;
            }
            OldestKnownReceived = oldest;
            NewestKnownReceived = newest;
        }
    }

    /// <summary>Mail that arrived in the watched folder, reported together with the folder it landed in.</summary>
    public sealed class InboxArrival
    {
        public InboxArrival(IReadOnlyList<string> entryIds, string folderEntryId, string storeId)
        {
            // A null list becomes an empty one, so EntryIds is never null.
            EntryIds = entryIds ?? Array.Empty<string>();
            FolderEntryId = folderEntryId;
            StoreId = storeId;
        }

        /// <summary>The mail that arrived, in the order it was recorded.</summary>
        public IReadOnlyList<string> EntryIds { get; }

        /// <summary>The folder it arrived in.</summary>
        public string FolderEntryId { get; }

        public string StoreId { get; }
    }

    /// <summary>
    /// Watches one mail folder for arriving messages.
    ///
    /// The add handler does no work beyond recording the entry id; a delivery timer coalesces a burst of
    /// arrivals into one <see cref="Arrived"/> event rather than one per message.
    ///
    /// Each handler is bound, when attached, to the folder and store it was given and ignores reports for
    /// any other. Outlook objects obtained here are released promptly.
    /// </summary>
    public sealed class InboxWatcher : IDisposable
    {
        /// <summary>
        /// How long arrivals must fall quiet before they are reported together. It is settable so a host can
        /// be tuned and so a test need not wait the real quiet period.
        /// </summary>
        public static TimeSpan CoalesceWindow { get; set; } = TimeSpan.FromSeconds(2);

        private readonly Outlook.Application _outlookApp;
        private readonly object _gate = new object();
        /// <summary>
        /// Ids recorded since the last flush; guarded by _gate because ItemAdd and the timer run on
        /// different threads.
        /// </summary>
        private readonly List<string> _pending = new List<string>();

        // Entry ids of mail that arrived while the arrival window was open.
        private readonly HashSet<string> _arrivalWindow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// While false, arrivals still reach _pending and Arrived but are not collected for
        /// CloseArrivalWindow.
        /// </summary>
        private bool _windowOpen;

        private Outlook.MAPIFolder _folder;
        private Outlook.Items _items;
        private Outlook.ItemsEvents_ItemAddEventHandler _handler;
        private System.Threading.Timer _coalesceTimer;
        private bool _disposed;

        public InboxWatcher(Outlook.Application outlookApp)
        {
            _outlookApp = outlookApp ?? throw new ArgumentNullException(nameof(outlookApp));
        }

        /// <summary>
        /// Raised once per burst of arrivals, after things have gone quiet for <see cref="CoalesceWindow"/>.
        /// Invoked on a thread-pool thread.
        /// </summary>
        public event EventHandler<InboxArrival> Arrived;

        /// <summary>The folder as Outlook identifies it; null while not watching.</summary>
        public string FolderEntryId { get; private set; }

        public string StoreId { get; private set; }

        /// <summary>
        /// Watching is defined by holding the Items object; Unwatch nulls it.
        /// </summary>
        public bool IsWatching => _items != null;

        /// <summary>
        /// Records, from now on, the entry id of every message that lands in the watched folder — so that
        /// <see cref="CloseArrivalWindow"/> can say what has arrived. Calling it again empties whatever was
        /// already collected.
        /// </summary>
        public void OpenArrivalWindow()
        {
            // The window and the arrival handler share _gate, so an arrival is either in the
            // cleared set or after it, never lost mid-clear.
            lock (_gate)
            {
                _arrivalWindow.Clear();
                _windowOpen = true;
            }
        }

        /// <summary>
        /// Stops collecting and hands over what was collected since <see cref="OpenArrivalWindow"/>. Nothing
        /// in the folder is moved, flagged or otherwise acted on.
        /// </summary>
        public IReadOnlyCollection<string> CloseArrivalWindow()
        {
            lock (_gate)
            {
                // A copy is returned so later arrivals cannot change what the caller holds.
                var collected = new List<string>(_arrivalWindow);
                _arrivalWindow.Clear();
                _windowOpen = false;
                return collected;
            }
        }

        /// <summary>
        /// How many messages a folder holds, or -1 where it cannot be counted: -1 is not an empty folder.
        /// </summary>
        public static int CountFolderItems(Outlook.Application outlookApp, string folderEntryId, string storeId)
        {
            // -1 here, as below, means the count is unknown; callers must not treat it as zero.
            if (outlookApp == null || string.IsNullOrEmpty(folderEntryId)) return -1;

            Outlook.NameSpace ns = null;
            Outlook.MAPIFolder folder = null;
            Outlook.Items items = null;
            try
            {
                ns = outlookApp.Session;
                if (ns == null) return -1;
                // Without a store id Outlook resolves the folder from the entry id alone.
                folder = string.IsNullOrEmpty(storeId) ? ns.GetFolderFromID(folderEntryId) : ns.GetFolderFromID(folderEntryId, storeId);
                if (folder == null) return -1;
                items = folder.Items;
                return items?.Count ?? -1;
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to count a folder for the tab badge.", ex);
                return -1;
            }
            finally
            {
                // Released in reverse order of acquisition, and on every path, so a failed lookup
                // still frees what it obtained.
                if (items != null && Marshal.IsComObject(items)) Marshal.ReleaseComObject(items);
                if (folder != null && Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
                if (ns != null && Marshal.IsComObject(ns)) Marshal.ReleaseComObject(ns);
            }
        }

        /// <summary>
        /// How many messages the watched folder holds right now, or -1 where it cannot be counted.
        /// </summary>
        public int CountItems()
        {
            try
            {
                // Null _items, meaning not watching, also yields -1.
                return _items?.Count ?? -1;
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to count the folder's items.", ex);
                return -1;
            }
        }

        /// <summary>
        /// The entry ids and received times of the mail currently in the folder, for reconciliation.
        /// </summary>
        /// <param name="since">When set, only mail received on or after this time is read.</param>
        /// <returns>Null where the snapshot could not be taken.</returns>
        public IReadOnlyList<KeyValuePair<string, DateTime>> Snapshot(DateTime? since)
        {
            // Allocated before the check but only returned when _items is set; null, not an empty
            // list, signals failure.
            var found = new List<KeyValuePair<string, DateTime>>();
            if (_items == null) return null;

            Outlook.Items view = null;
            try
            {
                if (since.HasValue)
                {
                    // Without since, the whole folder is read; with it, only mail received at or
                    // after that time, so vanished mail outside the range cannot be detected from
                    // this snapshot.
                    string restriction = "[ReceivedTime] >= '" + OutlookPlanningGateway.JetDate(since.Value) + "'";
                    view = _items.Restrict(restriction);
                }

                // Items from view or _items are released one by one below; the collection itself
                // is released in the outer finally only when it is a restricted view.
                foreach (var obj in view ?? _items)
                {
                    try
                    {
                        if (obj is Outlook.MailItem mail && !string.IsNullOrEmpty(mail.EntryID))
                        {
                            found.Add(new KeyValuePair<string, DateTime>(mail.EntryID, mail.ReceivedTime));
                        }
                        else if (obj is Outlook.MeetingItem meeting && !string.IsNullOrEmpty(meeting.EntryID))
                        {
                            found.Add(new KeyValuePair<string, DateTime>(meeting.EntryID, meeting.ReceivedTime));
                        }
                        else if (obj != null)
                        {
                            // A non-mail item still occupies the folder, so it is recorded too where it has an
                            // entry id; its creation time stands in where it has no received time.
                            string id = null;
                            // MinValue stays when neither a received nor a creation time can be
                            // read; such an item can pull OldestKnownReceived down to MinValue.
                            DateTime received = DateTime.MinValue;
                            try { id = ((dynamic)obj).EntryID as string; } catch { /* no entry id */ }
                            try { received = (DateTime)((dynamic)obj).ReceivedTime; }
                            catch { try { received = (DateTime)((dynamic)obj).CreationTime; } catch { } }
                            if (!string.IsNullOrEmpty(id)) found.Add(new KeyValuePair<string, DateTime>(id, received));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Triage: failed to read an item while reconciling the inbox.", ex);
                    }
                    finally
                    {
                        // Each enumerated item is released even when reading it failed, so one bad
                        // item does not leak or stop the loop.
                        if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
                    }
                }
                return found;
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to snapshot the inbox.", ex);
                return null;
            }
            finally
            {
                if (view != null && Marshal.IsComObject(view)) Marshal.ReleaseComObject(view);
            }
        }

        /// <summary>
        /// subscribedFolder and subscribedStore are captured when the handler is attached;
        /// comparing them with the current properties rejects events from a folder watched earlier.
        /// </summary>
        private void OnItemAdd(object item, string subscribedFolder, string subscribedStore)
        {
            try
            {
                // This handler was bound, when attached, to one folder and one store; a report that no longer
                // matches the folder being watched is ignored.
                if (!string.Equals(subscribedFolder, FolderEntryId, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(subscribedStore ?? string.Empty, StoreId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogVerbose("Triage: ignored mail reported by an inbox no longer being watched.");
                    return;
                }

                string entryId = null;
                if (item is Outlook.MailItem mail)
                {
                    entryId = mail.EntryID;
                }
                else if (item is Outlook.MeetingItem meeting)
                {
                    entryId = meeting.EntryID;
                }
                // Items that are neither mail nor meeting items are not reported as arrivals,
                // though Snapshot does record them.
                if (string.IsNullOrEmpty(entryId)) return;

                lock (_gate)
                {
                    // Checked under the lock so no timer is created after Dispose has torn the old
                    // one down.
                    if (_disposed) return;
                    _pending.Add(entryId);
                    if (_windowOpen) _arrivalWindow.Add(entryId);
                    if (_coalesceTimer == null)
                    {
                        // One-shot timer; each later arrival pushes it back by the full window, so
                        // a steady stream of arrivals delays the report until it pauses.
                        _coalesceTimer = new System.Threading.Timer(_ => Flush(), null, CoalesceWindow, System.Threading.Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        _coalesceTimer.Change(CoalesceWindow, System.Threading.Timeout.InfiniteTimeSpan);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to record an arriving message.", ex);
            }
        }

        private void Flush()
        {
            InboxArrival arrival;
            lock (_gate)
            {
                if (_disposed || _pending.Count == 0) return;
                // The list is copied before clearing, so the event's list is not changed by later
                // arrivals.
                arrival = new InboxArrival(new List<string>(_pending), FolderEntryId, StoreId);
                _pending.Clear();
            }

            try
            {
                // Raised outside the lock so a handler that calls back into the watcher cannot
                // deadlock; a throwing handler is logged, not propagated to the timer thread.
                Arrived?.Invoke(this, arrival);
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to report arriving mail.", ex);
            }
        }

        /// <summary>
        /// Starts reporting mail that arrives in the folder, in place of any folder watched before.
        /// The handler is bound to this folder and store, so OnItemAdd can reject a late report
        /// from the previous one.
        /// </summary>
        public void Watch(string folderEntryId, string storeId)
        {
            Unwatch();
            if (string.IsNullOrEmpty(folderEntryId)) return;

            Outlook.NameSpace ns = null;
            try
            {
                ns = _outlookApp.Session;
                _folder = string.IsNullOrEmpty(storeId) ? ns.GetFolderFromID(folderEntryId) : ns.GetFolderFromID(folderEntryId, storeId);
                _items = _folder?.Items;
                if (_items == null) return;
                FolderEntryId = folderEntryId;
                StoreId = storeId;
                string subscribedFolder = folderEntryId, subscribedStore = storeId;
                _handler = item => OnItemAdd(item, subscribedFolder, subscribedStore);
                _items.ItemAdd += _handler;
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to watch the inbox for arriving mail.", ex);
                Unwatch();
            }
            finally
            {
                if (ns != null && Marshal.IsComObject(ns)) Marshal.ReleaseComObject(ns);
            }
        }

        public void Unwatch()
        {
            try
            {
                if (_items != null && _handler != null)
                {
                    // The same delegate instance that was attached must be removed, which is why
                    // it is kept in _handler.
                    _items.ItemAdd -= _handler;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to detach the inbox watcher.", ex);
            }
            _handler = null;

            if (_items != null && Marshal.IsComObject(_items)) Marshal.ReleaseComObject(_items);
            if (_folder != null && Marshal.IsComObject(_folder)) Marshal.ReleaseComObject(_folder);
            _items = null;
            _folder = null;
            FolderEntryId = null;
            StoreId = null;

            lock (_gate)
            {
                // Pending arrivals are discarded, not flushed, so nothing is reported for a folder
                // no longer watched.
                _arrivalWindow.Clear();
                _windowOpen = false;
                _pending.Clear();
                _coalesceTimer?.Dispose();
                _coalesceTimer = null;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // Set before Unwatch so a timer callback or arrival racing with disposal sees it
                // and does nothing.
                _disposed = true;
                _pending.Clear();
                _arrivalWindow.Clear();
                _windowOpen = false;
                _coalesceTimer?.Dispose();
                _coalesceTimer = null;
            }
            // Called outside the lock because it releases COM objects and takes _gate itself.
            Unwatch();
        }
    }
}

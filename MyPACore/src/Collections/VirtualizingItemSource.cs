/*
 * Presents a list of models to a bound view as a read-only IList whose items a factory builds on
 * demand, cached by a case-insensitive model key. Built items live in a least-recently-used cache
 * capped at a size limit; pinned keys and the newest entry are spared, and a reverse map finds an
 * item's key by reference for IndexOf. Row positions by key sit in _indexByKey, which is repaired
 * lazily: row changes record the lowest touched index and EnsureIndexed rescans from there before
 * lookups. Reset replaces everything with one Reset event, Apply turns a new model list into
 * single Remove and Add events when few rows differ, and Insert, RemoveKey and Rekey edit single
 * rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MyPA.Collections
{
    public sealed class VirtualizingItemSource<TModel, TItem> : IList, INotifyCollectionChanged, INotifyPropertyChanged where TItem : class
    {
        /// <summary>
        /// Number of built items kept before Evict drops the least recently used; the constructor
        /// raises any value below 1 to 1.
        /// </summary>
        public const int DefaultCacheLimit = 512;

        /// <summary>
        /// Apply falls back to Reset once it would need more row changes than this.
        /// </summary>
        public const int MaxIncrementalChanges = 64;

        /// <summary>
        /// Stands in as the removed item in a Remove event when the row's item was never built, so
        /// reporting the removal does not build it.
        /// </summary>
        private static readonly object UnbuiltPlaceholder = new object();

        private readonly Func<TModel, TItem> _create;
        private readonly Func<TModel, string> _keyOf;
        private readonly int _cacheLimit;

        private readonly Dictionary<string, TItem> _built;
        /// <summary>
        /// Lets IndexOf find an item's key by reference, whatever Equals the item type defines.
        /// </summary>
        private readonly Dictionary<TItem, string> _keysByItem = new Dictionary<TItem, string>(ReferenceComparer.Instance);
        private readonly Dictionary<string, int> _indexByKey;
        /// <summary>
        /// Pinned keys keep their built item through eviction and through RemoveKey.
        /// </summary>
        private readonly HashSet<string> _pinned;
        /// <summary>
        /// Keys in use order, least recent first; _recentNodes finds each node so Touch can move it
        /// without a search.
        /// </summary>
        private readonly LinkedList<string> _recent = new LinkedList<string>();
        private readonly Dictionary<string, LinkedListNode<string>> _recentNodes;

        public object SyncRoot { get; } = new object();

        public VirtualizingItemSource(
            Func<TModel, TItem> create,
            Func<TModel, string> keyOf,
            int cacheLimit = DefaultCacheLimit)
        {
            _create = create ?? throw new ArgumentNullException(nameof(create));
            _keyOf = keyOf ?? throw new ArgumentNullException(nameof(keyOf));
            _cacheLimit = Math.Max(1, cacheLimit);
            _built = new Dictionary<string, TItem>(StringComparer.OrdinalIgnoreCase);
            _indexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _recentNodes = new Dictionary<string, LinkedListNode<string>>(StringComparer.OrdinalIgnoreCase);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public int BuiltCount => _built.Count;

        public IEnumerable<TItem> BuiltItems => _built.Values;

        public IReadOnlyList<TModel> Models => _models;

        private List<TModel> _models = new List<TModel>();

        /// <summary>
        /// Lowest row index whose _indexByKey entries may be stale; int.MaxValue means the index is
        /// current. Key lookups first call EnsureIndexed to repair it.
        /// </summary>
        private int _indexDirtyFrom = int.MaxValue;

        public void Reset(IReadOnlyList<TModel> models)
        {
            // The list is copied, so later changes to the caller's list do not reach the view.
            // Built items are kept, so rows with known keys reuse them.
            _models = models == null ? new List<TModel>() : new List<TModel>(models);
            _indexByKey.Clear();
            _indexDirtyFrom = int.MaxValue;
            for (int i = 0; i < _models.Count; i++)
            {
                string key = _keyOf(_models[i]);
                // Rows with empty keys get no index entry, and a repeated key ends up pointing at
                // its last row.
                if (!string.IsNullOrEmpty(key)) _indexByKey[key] = i;
            }
            RaiseReset();
        }

        private void RaiseReset()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            // The Item[] name tells bindings that indexed values changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Apply(IReadOnlyList<TModel> models)
        {
            models = models ?? Array.Empty<TModel>();

            if (_models.Count == 0 || models.Count == 0)
            {
                Reset(models);
                return;
            }

            var target = new Dictionary<string, int>(models.Count, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < models.Count; i++)
            {
                string key = _keyOf(models[i]);
                // Incremental moves need exactly one row per key, so an empty or repeated new key
                // forces a Reset.
                if (string.IsNullOrEmpty(key) || target.ContainsKey(key))
                {
                    Reset(models);
                    return;
                }
                target[key] = i;
            }

            EnsureIndexed();

            int removals = 0;
            foreach (string key in _indexByKey.Keys)
                if (!target.ContainsKey(key)) removals++;

            int additions = 0;
            foreach (string key in target.Keys)
                if (!_indexByKey.ContainsKey(key)) additions++;

            // A count mismatch means the current rows had empty or repeated keys. That, or too
            // many adds and removes, leads to a Reset; for example, 70 removed keys exceed 64 and
            // reset at once.
            if (_indexByKey.Count != _models.Count || removals + additions > MaxIncrementalChanges)
            {
                Reset(models);
                return;
            }

            var current = _models;
            int changes = 0;

            // Rows that leave are removed from the end so earlier indices stay put. Passing forget
            // as false keeps their items cached.
            for (int i = current.Count - 1; i >= 0; i--)
            {
                string key = _keyOf(current[i]);
                if (!target.ContainsKey(key))
                {
                    RemoveRow(current, i, key, forget: false);
                    changes++;
                }
            }

            for (int i = 0; i < models.Count; i++)
            {
                TModel model = models[i];
                string key = _keyOf(model);

                if (i < current.Count)
                {
                    string currentKey = _keyOf(current[i]);
                    // When the key already sits in place, the model is swapped without an event
                    // and its built item, if any, is kept.
                    if (string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        current[i] = model;
                        continue;
                    }

                    EnsureIndexed();
                    bool wanted = _indexByKey.TryGetValue(key, out int from);
                    bool present = target.TryGetValue(currentKey, out int stillWanted);

                    // Both keys still belong in the list, and from is greater than i because rows
                    // before i already match. If the current row's target slot lies beyond the
                    // wanted row's present slot, the current row is dropped and i is retried;
                    // otherwise the wanted row is taken out and put in at i. For current [A, B, C]
                    // and target [B, C, A]: at i = 0, A wants slot 2 while B sits at 1, so A is
                    // removed, B then matches, and A is re-added at the end.
                    if (wanted && present && stillWanted - i > from - i)
                    {
                        if (++changes > MaxIncrementalChanges) { Reset(models); return; }
                        RemoveRow(current, i, currentKey, forget: false);
                        i--;
                        continue;
                    }

                    if (wanted)
                    {
                        if (++changes > MaxIncrementalChanges) { Reset(models); return; }
                        // The wanted row lies after i, so removing it leaves i on the same row.
                        // Its cached item is reused by the insert below.
                        RemoveRow(current, from, key, forget: false);
                    }
                }

                if (++changes > MaxIncrementalChanges) { Reset(models); return; }
                // Also reached for keys new to the list and for slots past the current end.
                InsertRow(current, i, model, key);
            }

            // Drops trailing rows left over after every target slot is filled.
            while (current.Count > models.Count)
            {
                if (++changes > MaxIncrementalChanges) { Reset(models); return; }
                int last = current.Count - 1;
                string key = _keyOf(current[last]);
                RemoveRow(current, last, key, forget: false);
            }

            EnsureIndexed();
            // Count and Item[] are raised once at the end; each row change has already raised its
            // own CollectionChanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }

        public void Insert(int index, TModel model, TItem item = null)
        {
            // Index may equal Count to append. Unlike Apply, a missing or already present key is
            // an error here.
            if (index < 0 || index > _models.Count) throw new ArgumentOutOfRangeException(nameof(index));
            string key = _keyOf(model);
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("A row put in on its own has to have a key.", nameof(model));

            EnsureIndexed();
            if (_indexByKey.ContainsKey(key))
                throw new InvalidOperationException("The list already holds a row for '" + key + "'.");

            // A supplied item replaces any cached one for the key, so InsertRow reports and shows
            // that item instead of building one.
            if (item != null)
            {
                Forget(key);
                _built[key] = item;
                _keysByItem[item] = key;
                Touch(key);
            }

            InsertRow(_models, index, model, key);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }

        public int RemoveKey(string key, bool keepItem = false)
        {
            if (string.IsNullOrEmpty(key)) return -1;
            EnsureIndexed();
            if (!_indexByKey.TryGetValue(key, out int index)) return -1;
            // The cached item is dropped unless the caller keeps it or the key is pinned. The
            // method returns the row's former index, or -1 when the key is absent.
            RemoveRow(_models, index, key, forget: !keepItem && !_pinned.Contains(key));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            return index;
        }

        /// <summary>
        /// Moves the index entry, cached item and pin from oldKey to newKey, for a row whose model
        /// already reports newKey. newKey takes the old position only if the model there yields
        /// newKey and no row holds newKey yet. A cached item moves only when newKey has none;
        /// otherwise the old item is dropped. The result says whether newKey is now indexed, and
        /// keys equal apart from case count as no change.
        /// </summary>
        public bool Rekey(string oldKey, string newKey)
        {
            if (string.IsNullOrEmpty(oldKey) || string.IsNullOrEmpty(newKey)) return false;
            if (string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase))
                return IndexOfKey(newKey) >= 0;

            bool had = _indexByKey.TryGetValue(oldKey, out int at);
            _indexByKey.Remove(oldKey);
            EnsureIndexed();

            if (!_indexByKey.ContainsKey(newKey) &&
                had && at >= 0 && at < _models.Count &&
                string.Equals(_keyOf(_models[at]), newKey, StringComparison.OrdinalIgnoreCase))
            {
                _indexByKey[newKey] = at;
            }

            if (_built.TryGetValue(oldKey, out TItem item))
            {
                Forget(oldKey);
                if (!_built.ContainsKey(newKey))
                {
                    _built[newKey] = item;
                    if (item != null) _keysByItem[item] = newKey;
                    Touch(newKey);
                }
            }

            if (_pinned.Remove(oldKey)) _pinned.Add(newKey);

            return _indexByKey.ContainsKey(newKey);
        }

        public void ForgetIfAbsent(string key)
        {
            // Drops the cached item for a key that is no longer in the list, unless pinned.
            // RemoveKey with keepItem and Apply can leave such items behind.
            if (string.IsNullOrEmpty(key) || _pinned.Contains(key)) return;
            EnsureIndexed();
            if (!_indexByKey.ContainsKey(key)) Forget(key);
        }

        private void RemoveRow(List<TModel> current, int index, string key, bool forget)
        {
            current.RemoveAt(index);
            _indexByKey.Remove(key);
            // Rows after index have shifted, so their entries are marked stale rather than
            // rewritten now.
            MarkIndexDirtyFrom(index);

            // The item is captured before Forget runs so the event can still carry it.
            object removed = (_built.TryGetValue(key, out TItem item) && item != null) ? item : UnbuiltPlaceholder;

            if (forget) Forget(key);

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Remove, removed, index));
        }

        private void InsertRow(List<TModel> current, int index, TModel model, string key)
        {
            current.Insert(index, model);
            MarkIndexDirtyFrom(index);
            // The new row's entry is set at once; rows after it are refreshed by EnsureIndexed on
            // the next lookup.
            _indexByKey[key] = index;

            // Built after the model is in place so Materialize reads the right row, reusing a
            // cached item for the key when there is one.
            TItem added = Materialize(index);

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Add, added, index));
        }

        private void MarkIndexDirtyFrom(int index)
        {
            if (index < _indexDirtyFrom) _indexDirtyFrom = index;
        }

        private void EnsureIndexed()
        {
            // Rescans from the lowest dirty index to the end, overwriting each key's position;
            // keys of removed rows were already taken out of the map.
            if (_indexDirtyFrom == int.MaxValue) return;
            int from = _indexDirtyFrom;
            _indexDirtyFrom = int.MaxValue;
            for (int i = from; i < _models.Count; i++)
            {
                string key = _keyOf(_models[i]);
                if (!string.IsNullOrEmpty(key)) _indexByKey[key] = i;
            }
        }

        public bool TryGetBuilt(string key, out TItem item)
        {
            item = null;
            return !string.IsNullOrEmpty(key) && _built.TryGetValue(key, out item);
        }

        public int IndexOfKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return -1;
            EnsureIndexed();
            return _indexByKey.TryGetValue(key, out int index) ? index : -1;
        }

        public void Pin(string key)
        {
            if (!string.IsNullOrEmpty(key)) _pinned.Add(key);
        }

        public void Unpin(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            _pinned.Remove(key);
            // Once unpinned, an item whose row is gone is dropped from the cache.
            if (!_indexByKey.ContainsKey(key)) Forget(key);
        }

        public void UnpinAll()
        {
            // The set is copied first because Unpin removes from it.
            foreach (string key in new List<string>(_pinned)) Unpin(key);
        }

        private TItem Materialize(int index)
        {
            TModel model = _models[index];
            string key = _keyOf(model);
            // Rows without a key get a fresh item on each access and are never cached, so IndexOf
            // cannot find them.
            if (string.IsNullOrEmpty(key))
            {
                return _create(model);
            }

            if (_built.TryGetValue(key, out TItem existing))
            {
                Touch(key);
                return existing;
            }

            TItem item = _create(model);
            _built[key] = item;
            if (item != null) _keysByItem[item] = key;
            Touch(key);
            // Eviction follows each new build and may drop older items.
            Evict();
            return item;
        }

        private void Touch(string key)
        {
            if (_recentNodes.TryGetValue(key, out LinkedListNode<string> node))
            {
                _recent.Remove(node);
                _recent.AddLast(node);
            }
            else
            {
                _recentNodes[key] = _recent.AddLast(key);
            }
        }

        private void Evict()
        {
            LinkedListNode<string> node = _recent.First;
            while (_built.Count > _cacheLimit && node != null)
            {
                LinkedListNode<string> next = node.Next;
                // The newest key is spared so the item just built survives; if every other key is
                // pinned, the cache stays over its limit. With limit 2 and A and B cached,
                // building C evicts A.
                if (!_pinned.Contains(node.Value) && node != _recent.Last) Forget(node.Value);
                node = next;
            }
        }

        private void Forget(string key)
        {
            if (_built.TryGetValue(key, out TItem item))
            {
                _built.Remove(key);
                if (item != null) _keysByItem.Remove(item);
            }
            if (_recentNodes.TryGetValue(key, out LinkedListNode<string> node))
            {
                _recent.Remove(node);
                _recentNodes.Remove(key);
            }
        }

        public int Count => _models.Count;

        public object this[int index]
        {
            get
            {
                if (index < 0 || index >= _models.Count) throw new ArgumentOutOfRangeException(nameof(index));
                // Reading an index may build an item and evict others, so enumerating a list
                // longer than the limit cycles the whole cache.
                return Materialize(index);
            }
            set => throw new NotSupportedException("The source is filled through Reset.");
        }

        public bool IsFixedSize => true;
        public bool IsReadOnly => true;
        public bool IsSynchronized => false;

        public int IndexOf(object value)
        {
            // Only items still in the cache are found; an evicted or never-cached item gives -1.
            if (value is TItem item && _keysByItem.TryGetValue(item, out string key))
                return IndexOfKey(key);
            return -1;
        }

        public bool Contains(object value) => IndexOf(value) >= 0;

        public void CopyTo(Array array, int index)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            for (int i = 0; i < _models.Count; i++) array.SetValue(Materialize(i), index + i);
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < _models.Count; i++) yield return Materialize(i);
        }

        /// <summary>
        /// Rows change only through Reset, Apply, Insert and RemoveKey; these IList mutators all
        /// throw.
        /// </summary>
        public int Add(object value) => throw new NotSupportedException("The source is filled through Reset.");
        public void Clear() => throw new NotSupportedException("The source is filled through Reset.");
        public void Insert(int index, object value) => throw new NotSupportedException("The source is filled through Reset.");
        public void Remove(object value) => throw new NotSupportedException("The source is filled through Reset.");
        public void RemoveAt(int index) => throw new NotSupportedException("The source is filled through Reset.");

        private sealed class ReferenceComparer : IEqualityComparer<TItem>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(TItem x, TItem y) => ReferenceEquals(x, y);
            /// <summary>
            /// Hashes by identity to agree with Equals.
            /// </summary>
            public int GetHashCode(TItem obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}

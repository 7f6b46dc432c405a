/*
 * Brings an ObservableCollection into line with a desired list. It keeps existing objects whose
 * key matches and whose same test passes, so bound views see moves, inserts and removes instead of
 * a full reset. Reconcile first checks that keys are non-empty and unique on both sides and builds
 * a plan of the objects to end with. It then removes, moves and inserts in place. Refill clears
 * the collection and re-adds everything whenever a key check fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MyPA.Collections
{
    public static class ObservableCollectionReconciler
    {
        public static void Reconcile<T>(
            ObservableCollection<T> target,
            IReadOnlyList<T> desired,
            Func<T, string> keyOf,
            Func<T, T, bool> same)
            where T : class
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (keyOf == null) throw new ArgumentNullException(nameof(keyOf));
            // Without a same test, an old object is kept only when it is the very object desired.
            same = same ?? ((a, b) => ReferenceEquals(a, b));
            desired = desired ?? Array.Empty<T>();

            var next = new Dictionary<string, int>(desired.Count, StringComparer.Ordinal);
            for (int i = 0; i < desired.Count; i++)
            {
                string key = desired[i] == null ? null : keyOf(desired[i]);
                // An empty or repeated key makes matching by key ambiguous, so the target is
                // cleared and refilled instead.
                if (string.IsNullOrEmpty(key) || next.ContainsKey(key))
                {
                    Refill(target, desired);
                    return;
                }
                next[key] = i;
            }

            var old = new Dictionary<string, T>(target.Count, StringComparer.Ordinal);
            foreach (T item in target)
            {
                string key = item == null ? null : keyOf(item);
                if (string.IsNullOrEmpty(key) || old.ContainsKey(key))
                {
                    Refill(target, desired);
                    return;
                }
                old[key] = item;
            }

            var plan = new List<T>(desired.Count);
            foreach (T d in desired)
            {
                T o;
                // Plan slot i holds the old object when it matches and the new one otherwise. For
                // target [A, B, C] and desired [C2, A], with same(C, C2) true, the plan is [C, A].
                plan.Add(old.TryGetValue(keyOf(d), out o) && same(o, d) ? o : d);
            }

            // Walking backwards keeps the unvisited indices valid while rows are removed. In the
            // example, B goes and [A, C] remains.
            for (int i = target.Count - 1; i >= 0; i--)
            {
                T t = target[i];
                int slot;
                if (!next.TryGetValue(keyOf(t), out slot) || !ReferenceEquals(plan[slot], t))
                    target.RemoveAt(i);
            }

            // Slots are settled in order. The planned object is moved forward from later in the
            // target if it is there, and inserted otherwise. The example moves C from 1 to 0,
            // giving [C, A].
            for (int i = 0; i < plan.Count; i++)
            {
                if (i < target.Count && ReferenceEquals(target[i], plan[i])) continue;

                int elsewhere = -1;
                for (int j = i + 1; j < target.Count; j++)
                {
                    if (ReferenceEquals(target[j], plan[i])) { elsewhere = j; break; }
                }

                if (elsewhere >= 0) target.Move(elsewhere, i);
                else target.Insert(i, plan[i]);
            }

            while (target.Count > plan.Count) target.RemoveAt(target.Count - 1);
        }

        private static void Refill<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
        {
            target.Clear();
            foreach (T item in desired) target.Add(item);
        }
    }
}

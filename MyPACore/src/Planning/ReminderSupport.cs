using System;
using System.Collections.Concurrent;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    /// <summary>
    /// Reminders on tasks, flagged mail and meetings. Outlook only fires reminders for items in
    /// the session's default store, so for an item elsewhere the reminder is also kept in a
    /// shadow property (MyPA-Reminder, in UTC) that MyPA reads back and acts on itself.
    /// </summary>
    internal static class ReminderSupport
    {
        /// <summary>What each store was found to support, by store id (the account entry id).</summary>
        private static readonly ConcurrentDictionary<string, bool> Supported =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether Outlook fires reminders for items in <paramref name="store"/>: true for the
        /// session's default store. The answer is remembered for <see cref="IsKnownUnsupported"/>;
        /// one that cannot be read counts as supported.
        /// </summary>
        public static bool StoreSupportsReminders(Outlook.Store store)
        {
            if (store == null) return true;
            string storeId = null;
            try
            {
                storeId = store.StoreID;
                if (string.IsNullOrEmpty(storeId)) return true;
                if (Supported.TryGetValue(storeId, out var known)) return known;
                bool supported = string.Equals(store.Session?.DefaultStore?.StoreID, storeId,
                    StringComparison.OrdinalIgnoreCase);
                Supported[storeId] = supported;
                return supported;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not tell whether a store fires reminders: " + ex.Message);
                return true;
            }
        }

        /// <summary>True only once the account's store has been found not to fire reminders.</summary>
        public static bool IsKnownUnsupported(string accountEntryId)
        {
            return !string.IsNullOrEmpty(accountEntryId)
                   && Supported.TryGetValue(accountEntryId, out var supported) && !supported;
        }

        /// <summary>Sets or, for null, clears the reminder; the item is not saved.</summary>
        public static void Apply(object item, DateTime? reminder)
        {
            Apply(item, reminder, !IsKnownUnsupported(StoreIdOf(item)));
        }

        /// <summary>
        /// Sets or, for null, clears the reminder; where the store does not fire reminders the
        /// shadow is written as well. The item is not saved.
        /// </summary>
        public static void Apply(object item, DateTime? reminder, bool storeSupportsReminders)
        {
            if (item == null) return;
            dynamic target = item;
            target.ReminderSet = reminder.HasValue;
            if (reminder.HasValue) target.ReminderTime = reminder.Value;

            // A store that fires reminders needs no shadow; an old one is left alone.
            if (storeSupportsReminders && !reminder.HasValue) return;
            try
            {
                Outlook.PropertyAccessor accessor = target.PropertyAccessor;
                try
                {
                    if (reminder.HasValue)
                    {
                        if (!storeSupportsReminders)
                            accessor.SetProperty(OutlookProperties.MyPaReminder, reminder.Value.ToUniversalTime());
                    }
                    else
                    {
                        accessor.DeleteProperty(OutlookProperties.MyPaReminder);
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
                }
            }
            catch (Exception ex)
            {
                // Clearing a shadow that was never written throws; nothing is lost either way.
                Logger.LogVerbose("Could not write the reminder shadow: " + ex.Message);
            }
        }

        /// <summary>The reminder kept in the item's shadow, in local time; null when there is none.</summary>
        public static DateTime? ReadShadow(object item)
        {
            if (item == null) return null;
            try
            {
                dynamic target = item;
                Outlook.PropertyAccessor accessor = target.PropertyAccessor;
                try
                {
                    object value = accessor.GetProperty(OutlookProperties.MyPaReminder);
                    if (!(value is DateTime utc) || utc.Year >= 2100) return null;
                    return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
                }
            }
            catch
            {
                // No shadow on the item.
                return null;
            }
        }

        private static string StoreIdOf(object item)
        {
            try
            {
                dynamic target = item;
                return (string)target.Parent.StoreID;
            }
            catch
            {
                return null;
            }
        }
    }
}

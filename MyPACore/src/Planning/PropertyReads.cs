using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace MyPA.Planning
{
    /// <summary>
    /// The properties MyPA keeps on an item of its own, read and written through the item's property accessor.
    /// </summary>
    public static class PropertyReads
    {
        /// <summary>Reads a series of integer properties off an item, in one round trip to Outlook.</summary>
        /// <remarks>
        /// A property that cannot be read answers nothing rather than a number, and so does any failure of the read as a whole.
        /// </remarks>
        public static int?[] ReadInts(object item, params string[] names)
        {
            // An empty list of names answers an empty array; a missing item answers nothing at
            // all, not one null per name.
            if (item == null || names == null || names.Length == 0) return new int?[0];
            PropertyAccessor accessor = null;
            try
            {
                accessor = ((dynamic)item).PropertyAccessor as PropertyAccessor;
                // One null per name asked, so callers can index the answer by the position of each
                // name.
                if (accessor == null) return new int?[names.Length];
                return ReadThrough(accessor, names);
            }
            catch
            {
                return new int?[names.Length];
            }
            finally
            {
                // Released here and not by ReadThrough, which only borrows the accessor.
                if (accessor != null) Marshal.ReleaseComObject(accessor);
            }
        }

        /// <summary>Everything that can be asked of an item's property accessor, checked and never thrown.</summary>
        /// <remarks>
        /// All names are asked for at once; when that fails, they are asked for one at a time.
        /// </remarks>
        private static int?[] ReadThrough(PropertyAccessor accessor, string[] names)
        {
            if (names == null || names.Length == 0) return new int?[0];
            if (accessor == null) return new int?[names.Length];
            try
            {
                // GetProperties answers one entry per name, where an entry that could not be read
                // holds an error in place of a value.
                return Interpret(accessor.GetProperties(names) as object[], names.Length);
            }
            catch
            {
                // Read one at a time, and answer nothing for a name that cannot be answered for.
                var fallback = new int?[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    // One failing name leaves the rest of the names readable.
                    try { fallback[i] = AsInt(accessor.GetProperty(names[i])); } catch { fallback[i] = null; }
                }
                return fallback;
            }
        }

        /// <summary>A returned array of property values, turned into the answers they actually are.</summary>
        /// <remarks>An array shorter than asked is read for what it is given. With no answer at all, every entry is null rather
        /// than zero.</remarks>
        public static int?[] Interpret(object[] values, int expected)
        {
            var result = new int?[expected];
            if (values == null) return result;
            // Entries past the end of a short array stay null.
            for (int i = 0; i < expected && i < values.Length; i++) result[i] = AsInt(values[i]);
            return result;
        }

        /// <summary>One value returned by an accessor, as the number it is, or nothing where there is none worth reading.</summary>
        /// <remarks>Nothing returned at all is not the same as 0, and is why these are nullable rather than left to default to it.
        /// An error code or an exception returned in place of a value is not a number either.</remarks>
        public static int? AsInt(object value)
        {
            if (value == null) return null;
            // An int in the 0x8004xxxx range is an error code, not a stored value: 0x8004010F
            // reads as null, while 5 reads as 5.
            if (value is int) { int number = (int)value; return IsMapiFailure(number) ? (int?)null : number; }
            if (value is Exception) return null;
            // Convert.ToInt32 throws on a value outside the int range, such as a long above
            // 2147483647, which reads as null rather than being wrapped.
            try { if (value is short || value is long || value is double || value is decimal) return Convert.ToInt32(value); } catch { return null; }
            return null;
        }

        /// <summary>Whether a number is a MAPI error code (0x8004xxxx) returned in place of a value.</summary>
        public static bool IsMapiFailure(int value)
        {
            // Only the top 16 bits are compared, so 0x8004010F masks to 0x80040000 and matches,
            // and 0x80050000 does not.
            return (value & unchecked((int)0xFFFF0000)) == unchecked((int)0x80040000);
        }

        /// <summary>
        /// Writes several integer properties onto an item in one SetProperties call. Each name is created on first write and
        /// overwritten thereafter, so running a command twice leaves the item exactly as running it once did.
        ///
        /// Returns whether the write reached the item at all.
        /// </summary>
        public static bool WriteInts(object item, string[] names, object[] values)
        {
            if (item == null || names == null || values == null) return false;
            // Names and values are paired by position, so lists of unequal length are refused
            // before anything is written.
            if (names.Length == 0 || names.Length != values.Length) return false;
            PropertyAccessor accessor = null;
            try
            {
                accessor = ((dynamic)item).PropertyAccessor as PropertyAccessor;
                if (accessor == null) return false;
                // True means the call returned; it does not check each property, since
                // SetProperties is not asked what it did per name.
                accessor.SetProperties(names, values);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not write MyPA's properties onto an item.", ex);
                return false;
            }
            finally
            {
                if (accessor != null) Marshal.ReleaseComObject(accessor);
            }
        }
    }
}

using System;
using Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    /// <summary>
    /// Minimal immutable metadata for an Outlook category.
    /// </summary>
    public sealed class OutlookCategoryInfo
    {
        public OutlookCategoryInfo(string name, OlCategoryColor color)
        {
            // Whitespace-only names are refused because trimming would leave an empty category
            // name.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Category name is required", "name");
            }

            Name = name.Trim();
            Color = color;
        }

        public string Name { get; }
        public OlCategoryColor Color { get; }
    }

    /// <summary>
    /// Signals that the cached category catalogue for a store has been replaced.
    /// </summary>
    public sealed class CategoriesRefreshedEventArgs : EventArgs
    {
        public CategoriesRefreshedEventArgs(string storeId)
        {
            StoreId = storeId;
        }

        public string StoreId { get; }

        public bool Matches(string storeId)
        {
            // Null and empty store ids are treated as the same store.
            return string.Equals(StoreId ?? string.Empty, storeId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Decides whether one contact belongs in a list. The constructor turns blank mailbox and
 * organisation values into null, and Matches runs a chain of tests, any of which can reject the
 * person, ending with the free-text search. ContactBookList.Build applies Matches to every person.
 * Everyone is built from the defaults, so it passes anyone who is neither the user nor hidden.
 * SplitCategories gives the category test and any other caller the same reading of a categories
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Contacts
{
    /// <summary>
    /// Which People a list may show: one mailbox, a category, an organisation,
    /// one free-text word, the source, and whether hidden People are shown.
    /// All the tests are combined with AND.
    /// </summary>
    public sealed class ContactFilter
    {
        public ContactFilter(
            string accountEntryId = null,
            string category = null,
            bool categoryIsAll = true,
            bool categoryIsNone = false,
            string organisation = null,
            bool organisationIsNone = false,
            string searchText = null,
            ContactSourceFilter source = ContactSourceFilter.All,
            bool showHidden = false)
        {
            // Blank or whitespace ids become null, so the mailbox test below is skipped instead of
            // matching nobody.
            AccountEntryId  = string.IsNullOrWhiteSpace(accountEntryId) ? null : accountEntryId;
            Category        = category;
            CategoryIsAll   = categoryIsAll;
            CategoryIsNone  = categoryIsNone;
            // Only the filter's value is trimmed. A person's organisation is compared as stored,
            // ignoring case.
            Organisation    = string.IsNullOrWhiteSpace(organisation) ? null : organisation.Trim();
            OrganisationIsNone = organisationIsNone;
            SearchText      = searchText;
            Source          = source;
            ShowHidden      = showHidden;
        }

        /// <summary>Null, or the entry id of one mailbox.</summary>
        public string AccountEntryId { get; }

        public string Category { get; }

        public bool CategoryIsAll { get; }
        public bool CategoryIsNone { get; }

        public string Organisation { get; }

        public bool OrganisationIsNone { get; }

        public string SearchText { get; }

        public ContactSourceFilter Source { get; }
        public bool ShowHidden { get; }

        /// <summary>
        /// True when the person would appear in a list with this filter applied.
        /// </summary>
        public bool Matches(Contact person)
        {
            // The user's own entry is rejected before any setting is read, so ShowHidden cannot
            // bring it back.
            if (person == null || person.IsSelf)
            {
                return false;
            }

            if (person.IsHidden && !ShowHidden)
            {
                return false;
            }

            if (Source == ContactSourceFilter.InContacts
                && person.Source != ContactSource.OutlookContacts)
            {
                return false;
            }

            if (Source == ContactSourceFilter.FoundInMail && person.Source != ContactSource.FoundInMail)
            {
                return false;
            }

            // Passes when any of the person's accounts equals the id, ignoring case.
            if (AccountEntryId != null
                && !person.Accounts.Any(account => string.Equals(account, AccountEntryId, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            if (!CategoryIsAll)
            {
                var tags = SplitCategories(person.Category);
                // CategoryIsNone outranks Category. With Category null the lookup uses the empty
                // string, which SplitCategories never yields, so nobody passes.
                if (CategoryIsNone)
                    { if (tags.Count > 0) return false; }
                else if (!tags.Contains(Category ?? string.Empty))
                    return false;
            }

            // OrganisationIsNone outranks Organisation: only people with a null organisation pass,
            // whatever Organisation holds.
            if (OrganisationIsNone)
            {
                if (person.Organisation != null)
                {
                    return false;
                }
            }
            else if (Organisation != null
                     && !string.Equals(person.Organisation, Organisation, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Runs after every field test. A null or blank SearchText passes everyone still left.
            return ContactSearch.Matches(person, SearchText);
        }

        /// <summary>The filter that leaves nobody out.</summary>
        public static readonly ContactFilter Everyone = new ContactFilter();

        /// <summary>
        /// Splits an Outlook categories string on ';' and ',' into trimmed tags,
        /// compared without case.
        /// </summary>
        public static HashSet<string> SplitCategories(string categories)
        {
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(categories))
                return tags;

            // Example: " Red; blue,,red " gives {"Red", "blue"}. Empty pieces are dropped, and the
            // set ignores case, so the trailing "red" collapses into "Red".
            foreach (string raw in categories.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string tag = raw.Trim();
                if (tag.Length > 0)
                    tags.Add(tag);
            }
            return tags;
        }
    }
}

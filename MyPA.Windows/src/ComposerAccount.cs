/*
 * Immutable pairing of an account entry ID with its display label for composer account lists.
 */
namespace MyPA
{
    public sealed class ComposerAccount
    {
        public ComposerAccount(string entryId, string label)
        {
            EntryId = entryId;
            Label = label;
        }

        public string EntryId { get; }
        public string Label { get; }
    }
}

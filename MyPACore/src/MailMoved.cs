namespace MyPA
{
    /// <summary>A message changed folder, reported by whoever moved it, so the views
    /// shift it at once instead of waiting for the event Outlook sends much later.</summary>
    public sealed class MailMoved
    {
        /// <summary>
        /// Both ids are stored as given, and null is not checked here.
        /// </summary>
        public MailMoved(string entryId, string folderEntryId)
        {
            EntryId = entryId;
            FolderEntryId = folderEntryId;
        }

        public string EntryId { get; }
        public string FolderEntryId { get; }
    }
}

using System;

namespace MyPA.Planning
{
    /// <summary>
    /// What a saved mail-folder option means: a folder's EntryID, "auto" (the add-in
    /// finds the folder itself) or "none" (leave the item where it is).
    /// </summary>
    public enum MailFolderChoiceKind
    {
        /// <summary>The stored EntryID of a specific folder.</summary>
        Folder,
        /// <summary>The add-in finds the folder itself.</summary>
        Auto,
        /// <summary>Leave the item where it is.</summary>
        Leave,
    }

    /// <summary>A saved option value: its kind, and the EntryID when there is one.</summary>
    public sealed class MailFolderChoice
    {
        private MailFolderChoice(MailFolderChoiceKind kind, string entryId)
        {
            Kind = kind;
            EntryId = entryId;
        }

        public MailFolderChoiceKind Kind { get; }

        /// <summary>Set only for <see cref="MailFolderChoiceKind.Folder"/>.</summary>
        public string EntryId { get; }

        /// <summary>
        /// The task-folder option's saved value: a folder's EntryID, "auto", "none" or blank.
        /// Blank means Auto.
        /// </summary>
        public static MailFolderChoice ForTaskFolder(string value)
        {
            // Blank and "auto" both mean Auto, and the words are matched without case; any other
            // text is taken as an EntryID as given.
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0 || string.Equals(text, AutoValue, StringComparison.OrdinalIgnoreCase))
                return new MailFolderChoice(MailFolderChoiceKind.Auto, null);
            if (string.Equals(text, LeaveValue, StringComparison.OrdinalIgnoreCase))
                return new MailFolderChoice(MailFolderChoiceKind.Leave, null);
            return new MailFolderChoice(MailFolderChoiceKind.Folder, text);
        }

        /// <summary>
        /// The archive option's saved value. Read like the task folder's, except that
        /// "none" falls back to Auto.
        /// </summary>
        public static MailFolderChoice ForArchiveFolder(string value)
        {
            // Archiving always moves the item, so "none" is read as Auto.
            MailFolderChoice choice = ForTaskFolder(value);
            return choice.Kind == MailFolderChoiceKind.Leave
                ? new MailFolderChoice(MailFolderChoiceKind.Auto, null)
                : choice;
        }

        /// <summary>
        /// Names an archive folder goes by in several UI languages.
        /// </summary>
        public static readonly string[] ArchiveFolderNames =
        {
            "Archive", "Archiv", "Archives", "Archivo", "Archivio", "Arquivo",
            "Archief", "Arkiv", "Arkisto", "Archiwum", "Arşiv"
        };

        /// <summary>
        /// These are the saved words themselves; changing them would misread options already saved.
        /// </summary>
        public const string AutoValue = "auto";
        public const string LeaveValue = "none";

        /// <summary>The folder name Auto means for archiving.</summary>
        public const string AutoArchiveFolderName = "Archive";

        /// <summary>The folder name Auto means for the task folder.</summary>
        public const string AutoTaskFolderName = "Flagged";
    }
}

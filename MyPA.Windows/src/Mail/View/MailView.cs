using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

using MyPA.Contacts;

namespace MyPA.Mail.View;

/// <summary>
/// What the mail view reaches for outside itself: accounts, folders, pages of
/// mail, previews, contacts, categories, attachments, search and threads.
/// </summary>
internal sealed class MailViewSources
{
    /// <summary>The account switcher, in the planner's own order.</summary>
    public Func<IReadOnlyList<PlannerAccountInfo>>? Accounts { get; set; }
    /// <summary>One account's mail folders.</summary>
    public Func<string, CancellationToken, IReadOnlyList<MailFolderInfo>>? Folders { get; set; }
    /// <summary>Recounts the given folders.</summary>
    public Action<IReadOnlyList<MailFolderInfo>, CancellationToken>? Recount { get; set; }
    /// <summary>
    /// One page of one folder, before <c>before</c>, restricted to
    /// <c>restrict</c> when it is given.
    /// </summary>
    public Func<MailFolderInfo, DateTime?, ISet<string>?, CancellationToken, MailPage>? Page { get; set; }
    /// <summary>Preview lines for the rows of the given time windows, keyed by row.</summary>
    public Func<MailFolderInfo, IReadOnlyList<MailTimeWindow>, CancellationToken,
                IReadOnlyDictionary<string, string>>? Previews { get; set; }
    /// <summary>The contact book snapshot for resolving chips.</summary>
    public Func<ContactBookSnapshot?>? Book { get; set; }
    /// <summary>The categories mail can be given, with their colours.</summary>
    public Func<string, IReadOnlyList<OutlookCategoryInfo>>? Categories { get; set; }
    /// <summary>The newest attachments across the given folders of an account.</summary>
    public Func<string, IReadOnlyList<MailFolderInfo>, int, CancellationToken, IReadOnlyList<MailAttachmentItem>>? RecentAttachments { get; set; }
    /// <summary>The messages in the given folders that match the search query.</summary>
    public Func<string, IReadOnlyList<MailFolderInfo>, MailQuery, CancellationToken, IReadOnlyList<MailRow>>? Search { get; set; }
    /// <summary>The messages of one row's thread.</summary>
    public Func<MailRow, CancellationToken, IReadOnlyList<MailRow>>? Conversation { get; set; }
}

/// <summary>One choice in the Show cycle, with the label the chip wears.</summary>
internal sealed class MailShowOption
{
    public MailShowOption(MailShowFilter value, string label) { Value = value; Label = label; }
    public MailShowFilter Value { get; }
    public string Label { get; }
}

/// <summary>One choice in the accounts menu.</summary>
internal sealed class MailAccountOption
{
    public MailAccountOption(string entryId, string displayName) { EntryId = entryId; DisplayName = displayName; }
    public string EntryId { get; }
    public string DisplayName { get; }
}

/// <summary>A folder button on the switcher.</summary>
internal sealed class MailFolderButton
{
    /// <summary>
    /// <paramref name="sweepCount"/> is the inbox's number of mail still to
    /// sweep, worn beside its total; -1 everywhere else.
    /// </summary>
    public MailFolderButton(MailFolderInfo folder, MailFolderButtonSize size, bool isOpen, int sweepCount = -1)
    {
        SweepCount = sweepCount;
        Folder = folder;
        Size = size;
        IsOpen = isOpen;
    }

    public MailFolderInfo Folder { get; }
    /// <summary>Mail in the inbox still to sweep, and -1 for every other folder.</summary>
    public int SweepCount { get; }

    public MailFolderButtonSize Size { get; }
    /// <summary>True when a view has this folder open, so the button shows it.</summary>
    public bool IsOpen { get; }
    public bool IsPinned => Size == MailFolderButtonSize.Pinned;
    /// <summary>A folder that is open now but not pinned.</summary>
    public bool IsDashed => Size == MailFolderButtonSize.Opened;

    /// <summary>
    /// The well-known folders wear their fixed names; any other folder wears
    /// the name it has.
    /// </summary>
    public string Label => Folder.Kind switch
    {
        MailFolderKind.Drafts => "Drafts",
        MailFolderKind.Sent => "Sent",
        MailFolderKind.Archive => "Archive",
        MailFolderKind.Inbox => "Inbox",
        MailFolderKind.Outbox => "Outbox",
        MailFolderKind.Deleted => "Deleted",
        MailFolderKind.Junk => "Junk",
        _ => Folder.Name,
    };

    /// <summary>
    /// The count under the label: Drafts wears how many are unsent, Sent what
    /// has gone out today, Archive what has been filed today, the inbox what
    /// is left to sweep beside its total, and every other folder its total.
    /// </summary>
    public string Detail
    {
        get
        {
            if (Folder.Kind == MailFolderKind.Drafts)
                return Folder.Total == 1 ? "1 unsent" : $"{Folder.Total} unsent";
            if (Folder.Kind == MailFolderKind.Sent && Folder.Today >= 0)
                return (Folder.Today == 0 ? "None" : Folder.Today.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)) + " sent today";
            if (Folder.Kind == MailFolderKind.Archive && Folder.Today >= 0)
                return (Folder.Today == 0 ? "None" : Folder.Today.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)) + " filed today";
            return Folder.Kind == MailFolderKind.Inbox && SweepCount > 0
                ? SweepCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " to sweep · " + Folder.Total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                : Folder.Total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// A well-known folder has a Segoe MDL2 glyph of its own: the note for
    /// Drafts, the paper plane for Sent, the archive box for Archive, the
    /// envelope for Inbox, the download for Outbox, the bin for Deleted and
    /// the shield for Junk. Every other folder wears the folder glyph.
    /// </summary>
    public string Glyph => Folder.Kind switch
    {
        MailFolderKind.Drafts => "\uE70F",
        MailFolderKind.Sent => "\uE724",
        MailFolderKind.Archive => "\uE7B8",
        MailFolderKind.Inbox => "\uE715",
        MailFolderKind.Outbox => "\uE898",
        MailFolderKind.Deleted => "\uE74D",
        MailFolderKind.Junk => "\uE7BA",
        _ => "\uE8B7",
    };

    public string Tooltip => Folder.Path + (IsDashed ? " (open now; pin it to keep it here)" : string.Empty);
}

/// <summary>
/// One coloured chip on a mail row: a Segoe MDL2 glyph in its tint, then the
/// words.
/// </summary>
internal sealed class MailRowChip
{
    public MailRowChip(string glyph, string text, string? tooltip, System.Windows.Media.Brush foreground, System.Windows.Media.Brush background, System.Windows.Media.Brush border)
    {
        Glyph = glyph;
        Text = text;
        Tooltip = tooltip;
        Foreground = foreground;
        Background = background;
        Border = border;
    }

    public string Glyph { get; }
    public string Text { get; }
    public string? Tooltip { get; }
    public System.Windows.Media.Brush Foreground { get; }
    public System.Windows.Media.Brush Background { get; }
    public System.Windows.Media.Brush Border { get; }
    /// <summary>
    /// The chip goes to the board, where its task lives, when it is clicked;
    /// a hand cursor shows it.
    /// </summary>
    public bool OpensBoard { get; set; }
    public System.Windows.Input.Cursor? Cursor => OpensBoard ? System.Windows.Input.Cursors.Hand : null;
}

/// <summary>
/// One row in the list, which is one mail, or one thread of them: the latest
/// of a conversation wears a caret, and opening it shows the messages that
/// came before as child rows (<see cref="IsChild"/>).
/// </summary>
internal sealed class MailRowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly MailViewViewModel _owner;
    /// <summary>
    /// The folder the rows stand for; null for a child row.
    /// </summary>
    private readonly MailFolderInfo? _folder;
    private MailConversation _conversation;
    private bool _isExpanded;
    private ContactChipViewModel? _avatar;

    private MailRowViewModel(MailConversation conversation, MailRow message, MailFolderInfo? folder, bool isChild, MailViewViewModel owner)
    {
        _conversation = conversation;
        Message = message;
        _folder = folder;
        IsChild = isChild;
        _owner = owner;
    }

    public static MailRowViewModel ForConversation(MailConversation conversation, MailFolderInfo folder, MailViewViewModel owner)
        => new(conversation, conversation.Latest, folder, isChild: false, owner);

    public static MailRowViewModel Child(MailConversation conversation, MailRow message, MailViewViewModel owner)
        => new(conversation, message, null, isChild: true, owner);

    /// <summary>
    /// A spacer stands for no mail, and its Message is null. Every member a spacer's template can
    /// reach has to test IsSpacer before it touches Message, as Who and Subject do.
    /// </summary>
    public static MailRowViewModel Spacer(MailViewViewModel owner) =>
        new(new MailConversation("spacer:", []), null!, null, isChild: false, owner) { IsSpacer = true };
    /// <summary>A placeholder row that stands for no mail.</summary>
    public bool IsSpacer { get; private set; }
    private double _spacerHeight;
    public double SpacerHeight
    {
        get => _spacerHeight;
        // Changes under half a pixel raise no notification, so a layout pass that measures the
        // spacer again at nearly the same height does not start another pass.
        set { if (Math.Abs(_spacerHeight - value) < 0.5) return; _spacerHeight = value; OnPropertyChanged(nameof(SpacerHeight)); }
    }
    private string? _spacerText;
    public string? SpacerText
    {
        get => _spacerText;
        set { if (_spacerText == value) return; _spacerText = value; OnPropertyChanged(nameof(SpacerText)); }
    }

    internal void RefreshPreview() => OnPropertyChanged(nameof(Preview));

    public MailConversation Conversation => _conversation;
    public MailRow Message { get; private set; }
    public string ThreadKey => _conversation.Key;
    public bool IsChild { get; }

    /// <summary>
    /// The messages swept in to join this thread from the other folders.
    /// Empty unless the thread reaches past the folder; the count and the
    /// caret grow with it.
    /// </summary>
    public IReadOnlyList<MailRow> Related { get; private set; } = System.Array.Empty<MailRow>();
    /// <summary>Whether the related sweep has run for this row.</summary>
    internal bool RelatedRead { get; set; }

    internal void SetRelated(IReadOnlyList<MailRow>? related)
    {
        // A null sweep result is stored as an empty list, so the count and caret getters can read
        // Related.Count without a null check.
        Related = related ?? System.Array.Empty<MailRow>();
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(CountVisibility));
        OnPropertyChanged(nameof(CanExpand));
        OnPropertyChanged(nameof(ChevronVisibility));
    }

    /// <summary>
    /// Whether the latest message's subject reads as a reply or a forward of
    /// something, that is whether its topic differs from the subject.
    /// </summary>
    private bool LooksLikePartOfThread
        => MailConversations.Topic(Message?.Subject) != (Message?.Subject ?? string.Empty).Trim();

    /// <summary>
    /// The caret shows when the view shows conversations and there is
    /// anything for it to grow: more than one message in the thread, related
    /// messages already swept in, or, before the related sweep has run, a
    /// subject that reads as part of a thread.
    /// </summary>
    public bool CanExpand
    {
        get
        {
            // With no owner the row counts as showing conversations. A child row never has a caret
            // of its own, because it is already one message of an opened thread.
            if (IsChild || !(_owner?.ShowsConversations ?? true)) return false;
            if (_conversation.Messages.Count > 1 || Related.Count > 0) return true;
            // Once the related sweep has run and found nothing, a reply-looking subject no longer
            // earns a caret. A row with a single message then loses its caret until SetRelated or
            // Merge adds to it.
            return !RelatedRead && LooksLikePartOfThread;
        }
    }
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(ChevronGlyph));
        }
    }

    /// <summary>The thread's caret, down when open and right when closed.</summary>
    public string ChevronGlyph => _isExpanded
        ? "\uE70D" // ChevronDown
        : "\uE76C"; // ChevronRight

    public System.Windows.Visibility ChevronVisibility => CanExpand ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Merges older messages into the thread, newest first.
    /// </summary>
    public void Merge(IReadOnlyList<MailRow> older)
    {
        // The same EntryId can arrive twice when pages overlap; keep one copy
        // of each message.
        var merged = _conversation.Messages.Concat(older)
            .GroupBy(m => m.EntryId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(m => m.When)
            .ToList();
        // The conversation object is replaced, not changed in place, so a list already handed out
        // through Messages is never changed underneath whoever holds it.
        _conversation = new MailConversation(_conversation.Key, merged);
        Message = _conversation.Latest;
        // An empty property name tells WPF that every property changed. Who, Subject, Chips, the
        // count and the caret all read from the new Latest.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>A heading shown over this row when the list is grouped.</summary>
    public string? SectionHeader { get; set; }
    public Visibility SectionHeaderVisibility => string.IsNullOrEmpty(SectionHeader) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>A note on where this conversation's mail is filed; null when there is none.</summary>
    public string? FolderNote { get; set; }
    public Visibility FolderNoteVisibility => string.IsNullOrEmpty(FolderNote) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The messages shown for this row: all of them for the latest, one for a child.</summary>
    public IReadOnlyList<MailRow> Messages => IsChild ? [Message] : _conversation.Messages;

    /// <summary>
    /// Puts back whatever messages remain after some of the thread's messages
    /// were moved away.
    /// </summary>
    internal void Replace(IReadOnlyList<MailRow> remaining)
    {
        _conversation = new MailConversation(
            _conversation.Key,
            remaining.OrderByDescending(m => m.When).ToList());
        // A child row keeps the message it was made for, and only the thread's head moves on to
        // the new latest. Latest on an empty remaining list comes from MailConversation, which
        // this code does not show.
        if (!IsChild) Message = _conversation.Latest;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Reads this row's mail afresh.</summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>Drafts and Sent hold own mail: the row's line is who it goes to, not a writer.</summary>
    private bool OwnFolder => _folder?.HoldsOwnMail == true;

    public string Who
    {
        get
        {
            if (IsSpacer) return string.Empty;
            if (IsChild)
                // A child's line names its own writer: 'You' for this account's
                // address, else the name.
                return Message.IsOwn || IsYou(Message.SenderAddress)
                    ? "You"
                    : Name(Message.SenderName, Message.SenderAddress);
            if (OwnFolder)
                return "To: " + (string.IsNullOrWhiteSpace(Message.To) ? "(no recipients)" : Message.To);
            if (_conversation.Messages.Count > 1)
            {
                // A thread reads its people, your own address among them.
                var people = _conversation.Messages.Select(m => m.IsOwn || IsYou(m.SenderAddress) ? "You" : Name(m.SenderName, m.SenderAddress))
                    .Distinct().Take(3);
                return string.Join(", ", people);
            }
            return Name(Message.SenderName, Message.SenderAddress);
        }
    }

    private static string Name(string name, string address)
        => string.IsNullOrWhiteSpace(name) ? (string.IsNullOrWhiteSpace(address) ? "(unknown sender)" : address) : name;

    private bool IsYou(string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        // Resolved through the contact book, which knows the user's own addresses.
        return ContactRef.Create(address, null, ContactRole.From) is { } r && _owner?.Book?.Resolve(r) is { IsSelf: true };
    }

    /// <summary>
    /// When, compacted: a time once the day is today, a weekday and time
    /// inside the week, the date inside the year, the year beyond.
    /// </summary>
    public string WhenText => FormatWhen(Message.When, DateTime.Now);

    /// <summary>
    /// Today shows the time; within the week the weekday and time; within
    /// the year the date; older the whole date.
    /// </summary>
    internal static string FormatWhen(DateTime when, DateTime now)
    {
        // MinValue stands for a message with no time, and it shows as blank rather than as the
        // year 1.
        if (when == DateTime.MinValue) return string.Empty;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Only the calendar day matters here. Mail sent just before midnight yesterday already
        // shows a weekday and time rather than a time alone.
        if (when.Date == now.Date) return when.ToString("t", culture);
        // The lower bound is exclusive. With now on a Friday, last Saturday shows its weekday, and
        // last Friday falls through to the date.
        if (when.Date > now.Date.AddDays(-7)) return when.ToString("ddd ", culture) + when.ToString("t", culture);
        if (when.Year == now.Year) return when.ToString("d MMM", culture);
        return when.ToString("d", culture);
    }

    public bool IsUnread => IsChild ? Message.IsUnread : _conversation.IsUnread;
    public System.Windows.FontWeight WhoWeight => IsUnread ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;

    public Visibility AttachmentVisibility => (IsChild ? Message.HasAttachments : _conversation.HasAttachments)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string Subject
    {
        get
        {
            if (IsSpacer) return string.Empty;
            var s = string.IsNullOrWhiteSpace(Message.Subject) ? "(no subject)" : Message.Subject;
            // A thread's row drops the reply or forward prefix.
            return CanExpand ? StripPrefix(s) : s;
        }
    }

    private static string StripPrefix(string subject)
    {
        var trimmed = subject.TrimStart();
        // The comparison is ordinal and lists the exact casings it accepts, so a form such as
        // "re:" or "fWd:" stays in place.
        foreach (var prefix in new[] { "RE:", "Re:", "FW:", "Fw:", "FWD:", "Fwd:" })
        {
            if (trimmed.StartsWith(prefix, StringComparison.Ordinal))
                return trimmed.Substring(prefix.Length).TrimStart();
        }
        return trimmed;
    }

    public string Preview => !string.IsNullOrEmpty(Message.Preview) ? "— " + Message.Preview : string.Empty;

    /// <summary>Drafts are shown in italics.</summary>
    public System.Windows.FontStyle DraftStyle => _folder?.Kind == MailFolderKind.Drafts ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;

    /// <summary>How many messages the thread holds, including related messages
    /// already swept in from the other folders.</summary>
    public string CountText => (_conversation.Messages.Count + Related.Count)
        .ToString(System.Globalization.CultureInfo.CurrentCulture);
    public Visibility CountVisibility => IsChild || _conversation.Messages.Count + Related.Count <= 1
        ? Visibility.Collapsed
        : Visibility.Visible;

    private bool _avatarMade;
    /// <summary>
    /// The row's person as a contact chip, or null when the writer is you or
    /// cannot be read.
    /// </summary>
    public ContactChipViewModel? Avatar
    {
        get
        {
            // The chip is resolved once per row, because resolving it goes through the contact
            // book. A refresh that changes the sender or recipients does not reset the flag, so
            // the first chip stays.
            if (_avatarMade) return _avatar;
            _avatarMade = true;
            var book = _owner?.Book;

            // An own-mail row's chip is the first person it goes to: a contact
            // resolves to a real chip, anything else falls back to a name or
            // address chip, and an empty To has none.
            if (OwnFolder && !IsChild)
            {
                // Recipients are split on ';'. The first entry that is not blank is looked up by
                // name, and it counts as an address only when it has an '@' past its first
                // character.
                var first = (Message.To ?? string.Empty).Split(';').Select(s => s.Trim())
                    .FirstOrDefault(s => s.Length > 0);
                if (first is not null)
                {
                    var contact = book?.FindByName(first);
                    _avatar = contact is not null
                        ? ContactChipViewModel.ForPerson(contact)
                        : ChipFor(first, first.IndexOf('@') > 0 ? first : null, book);
                }
                return _avatar;
            }
            // The thread's representative is its newest message written by
            // somebody else, or the latest when there is none.
            var person = IsChild
                ? Message
                : _conversation.Messages.FirstOrDefault(m => !m.IsOwn && !IsYou(m.SenderAddress)) ?? Message;
            // If every message is your own, the fallback is the latest message, which is yours.
            // The row then wears no chip, and NoAvatarVisibility shows instead.
            if (person.IsOwn || IsYou(person.SenderAddress)) return _avatar;
            _avatar = ChipFor(person.SenderName, person.SenderAddress, book);
            return _avatar;
        }
    }
    public Visibility AvatarVisibility => Avatar is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility NoAvatarVisibility => Avatar is null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>A child row wears the smaller chip.</summary>
    public double AvatarSize => IsChild ? 22 : 30;

    private static ContactChipViewModel? ChipFor(string name, string? address, ContactBookSnapshot? book)
    {
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(address)) return null;
        var r = ContactRef.Create(address, name, ContactRole.From);
        var c = r is not null && book is not null ? book.Resolve(r) : null;
        if (c is not null) return ContactChipViewModel.ForPerson(c);
        // A ref that has a key gives a sender chip. Otherwise a name chip is made, from a bare ref
        // built from the name when Create returned null.
        return r?.Key is not null ? ContactChipViewModel.ForSender(r.Key, name) : ContactChipViewModel.ForName(r ?? new ContactRef(null, name, default(ContactRole)));
    }

    /// <summary>The thread's categories, in the store's order: what the flag is painted from.</summary>
    public IReadOnlyList<string> Categories => IsChild ? Message.Categories : _conversation.Categories;

    /// <summary>
    /// What the flag is painted with: white, one brush, or the first two
    /// categories cut corner to corner (a gradient with hard stops).
    /// </summary>
    public System.Windows.Media.Brush CategoryFill
    {
        get
        {
            var cats = Categories;
            // White means no category, and Gray stands in for a category the owner has no brush
            // for. Only the first two categories paint the flag; any more show in the tooltip
            // alone.
            if (cats.Count == 0) return System.Windows.Media.Brushes.White;
            if (cats.Count == 1) return (_owner?.BrushFor(cats[0])) ?? System.Windows.Media.Brushes.Gray;
            var first = (_owner?.BrushFor(cats[0]) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Gray;
            var second = (_owner?.BrushFor(cats[1]) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Gray;
            var brush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new System.Windows.Media.GradientStop(first, 0),
                    new System.Windows.Media.GradientStop(first, 0.5),
                    new System.Windows.Media.GradientStop(second, 0.5),
                    new System.Windows.Media.GradientStop(second, 1),
                },
            };
            // A frozen brush is read-only and can be shared across threads, and a new one is built
            // on every read.
            brush.Freeze();
            return brush;
        }
    }

    public bool HasCategory => Categories.Count > 0;
    public string CategoryTooltip => HasCategory
        ? "Categories: " + string.Join(", ", Categories) + Environment.NewLine + "Click to choose categories"
        : "No category" + Environment.NewLine + "Click to choose categories";

    /// <summary>
    /// The chips at the head of the row, read across the thread's messages:
    /// a deferred send, a meeting, the task state and a link to a task or an
    /// appointment.
    /// </summary>
    public IReadOnlyList<MailRowChip> Chips
    {
        get
        {
            var chips = new List<MailRowChip>();
            var messages = IsChild ? new[] { Message } : _conversation.Messages.ToArray();
            // Each chip is taken from the first message in the thread that has it, which is the
            // newest one, because the messages are kept newest first.
            var deferred = messages.FirstOrDefault(m => m.DeferredUntil.HasValue);
            if (deferred is not null)
            {
                var at = deferred.DeferredUntil!.Value;
                chips.Add(new MailRowChip("\uE121", "Sends " + FormatWhen(at, DateTime.Now),
                    "Scheduled to send " + at.ToString("f", System.Globalization.CultureInfo.CurrentCulture),
                    ChipBlue, ChipBlueBack, ChipBlueEdge));
            }
            var meeting = messages.FirstOrDefault(m => m.IsMeeting);
            if (meeting is not null)
                chips.Add(MeetingChip(meeting));
            // A flagged message anywhere in the thread wins over a completed one, so a thread
            // shows "On the board" or "Done", never both.
            if (messages.Any(m => m.IsFlagged))
                chips.Add(new MailRowChip("\uE7C1", "On the board", "This email is a task on the Task Board", ChipTask, ChipTaskBack, ChipTaskEdge));
            else if (messages.Any(m => m.IsFlagComplete))
                chips.Add(new MailRowChip("\uE73E", "Done", "Its task is done", ChipDone, ChipDoneBack, ChipQuietEdge));
            if (messages.Any(m => !string.IsNullOrEmpty(m.LinkedTaskKey)))
                chips.Add(new MailRowChip("\uF003", "Linked", "Filed under a task", ChipQuiet, ChipQuietBack, ChipQuietEdge));
            else if (messages.Any(m => !string.IsNullOrEmpty(m.LinkedAppointmentKey)))
                chips.Add(new MailRowChip("\uE787", "Linked", "Filed under an appointment", ChipQuiet, ChipQuietBack, ChipQuietEdge));
            return chips;
        }
    }

    /// <summary>
    /// The bands over one message: a Junk warning, a deferred send, and,
    /// outside Junk, Deleted and Outbox, the task state and its link.
    /// </summary>
    internal static IReadOnlyList<MailRowChip> BandsFor(MailRow? message, MailFolderKind kind)
    {
        var bands = new List<MailRowChip>();
        if (message is null) return bands;
        if (kind == MailFolderKind.Junk) bands.Add(new MailRowChip("\uE7BA", "This is in Junk. Its pictures and links are not to be trusted.", null,
                ChipJunk, ChipJunkBack, ChipJunkEdge));
        if (message.DeferredUntil is { } at) bands.Add(new MailRowChip("\uE121",
            "Scheduled to send " + at.ToString("dddd d MMMM 'at' HH:mm", System.Globalization.CultureInfo.CurrentCulture), null,
            ChipBlue, ChipBlueBack, ChipBlueEdge));
        // Junk, Deleted and Outbox rows show no task or link bands, and they never carry
        // OpensBoard.
        var worked = kind != MailFolderKind.Junk && kind != MailFolderKind.Deleted && kind != MailFolderKind.Outbox;
        if (worked && message.IsFlagged)
            bands.Add(new MailRowChip("\uE73E", kind == MailFolderKind.Sent ? "Following up: waiting for an answer, on the Task Board" : "A task on the Task Board",
                "Show its card on the Task Board", ChipTask, ChipTaskBack, ChipTaskEdge)
            { OpensBoard = true });
        else if (worked && message.IsFlagComplete)
            bands.Add(new MailRowChip("\uE73E", "Its task is done", null, ChipDone, ChipDoneBack, ChipQuietEdge));
        if (worked && !string.IsNullOrEmpty(message.LinkedTaskKey))
            bands.Add(new MailRowChip("\uF003", "Filed under a task", null, ChipQuiet, ChipQuietBack, ChipQuietEdge));
        else if (worked && !string.IsNullOrEmpty(message.LinkedAppointmentKey))
            bands.Add(new MailRowChip("\uF003", "Filed under an appointment", null, ChipQuiet, ChipQuietBack, ChipQuietEdge));
        return bands;
    }

    /// <summary>
    /// One meeting message's chip: the word its message class carries.
    /// </summary>
    private static MailRowChip MeetingChip(MailRow meeting)
    {
        var messageClass = meeting.MessageClass ?? string.Empty;
        var text = "Invitation";
        var detail = "A meeting invitation";
        // Cancellation is tested first, so a class that matches more than one test reads as
        // Cancelled. A class that matches none, or a null class, stays Invitation.
        if (messageClass.IndexOf("Canceled", StringComparison.OrdinalIgnoreCase) >= 0)
            (text, detail) = ("Cancelled", "The meeting was cancelled");
        else if (messageClass.IndexOf("Resp.Pos", StringComparison.OrdinalIgnoreCase) >= 0)
            (text, detail) = ("Accepted", "An answer to a meeting");
        else if (messageClass.IndexOf("Resp.Neg", StringComparison.OrdinalIgnoreCase) >= 0)
            (text, detail) = ("Declined", "An answer to a meeting");
        else if (messageClass.IndexOf("Resp.Tent", StringComparison.OrdinalIgnoreCase) >= 0)
            (text, detail) = ("Tentative", "An answer to a meeting");
        return new MailRowChip("\uE787", text, detail, ChipBlue, ChipBlueBack, ChipBlueEdge);
    }

    // Chip colours, frozen so every chip shares them.
    private static readonly System.Windows.Media.Brush ChipBlue = Frozen(31, 95, 191);
    private static readonly System.Windows.Media.Brush ChipBlueBack = Frozen(242, 247, 255);
    private static readonly System.Windows.Media.Brush ChipBlueEdge = Frozen(188, 211, 245);
    private static readonly System.Windows.Media.Brush ChipTask = Frozen(42, 78, 143);
    private static readonly System.Windows.Media.Brush ChipTaskBack = Frozen(239, 244, 255);
    private static readonly System.Windows.Media.Brush ChipTaskEdge = Frozen(199, 216, 245);
    private static readonly System.Windows.Media.Brush ChipQuiet = Frozen(85, 85, 85);
    private static readonly System.Windows.Media.Brush ChipQuietBack = Frozen(255, 255, 255);
    private static readonly System.Windows.Media.Brush ChipQuietEdge = Frozen(201, 205, 211);
    private static readonly System.Windows.Media.Brush ChipDone = Frozen(136, 136, 136);
    private static readonly System.Windows.Media.Brush ChipDoneBack = Frozen(244, 245, 247);
    // Junk amber.
    private static readonly System.Windows.Media.Brush ChipJunk = Frozen(154, 59, 18);
    private static readonly System.Windows.Media.Brush ChipJunkBack = Frozen(255, 244, 236);
    private static readonly System.Windows.Media.Brush ChipJunkEdge = Frozen(241, 201, 174);

    /// <summary>
    /// Frozen brushes are read-only and can be shared by every row and every thread.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MyPA.Contacts;
using MyPA.Planning;

namespace MyPA.Mail.View {
    /// <summary>One type filter of the File History.</summary>
    sealed class MailFileFilter {
        public MailFileFilter(string label, MailFileKind? kind, int count, bool isOn) {
            Label = label; Kind = kind; Count = count; IsOn = isOn;
        }
        /// <summary>The type's own chip wording.</summary>
        public string Label { get; }
        /// <summary><c>null</c> is <c>All</c>.</summary>
        public MailFileKind? Kind { get; }
        public int Count { get; }
        public bool IsOn { get; }
    }

    sealed class MailFileRow {
        public MailFileRow(MailAttachmentItem item, string folder, ContactChipViewModel sender) {
            Item = item; Folder = folder; Sender = sender;
        }
        public MailAttachmentItem Item { get; }
        public string Name => Item.File.Name;
        public string SizeText => Item.File.SizeText;
        public string Folder { get; }
        public ContactChipViewModel Sender { get; }
        public string Who => Item.Message.IsOwn ? "You" : Item.Message.SenderName;
        public string Subject => Item.Message.Subject;
        /// <summary>How it reads in the list.</summary>
        public string WhenText => MailRowViewModel.FormatWhen(Item.Message.When, DateTime.Now);
        /// <summary>How it reads in the preview — always the full date.</summary>
        public string WhenLong => Item.Message.When.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentCulture);

        /// <summary>One icon glyph per type — a glance tells a sheet from a deck.</summary>
        public string Glyph {
            get {
                switch (Item.Kind) {
                    case MailFileKind.Spreadsheet:  return "\uE80A";
                    case MailFileKind.Presentation: return "\uE8A1";
                    case MailFileKind.Pdf:          return "\uEA90";
                    case MailFileKind.Image:        return "\uEB9F";
                    case MailFileKind.Document:     return "\uE8A5";
                    default:                        return "\uE7C3";
                }
            }
        }

        /// <summary>The type's own accent colour.</summary>
        public Brush GlyphBrush => KindBrushes.For(Item.Kind);

        /// <summary>The type, named — the preview pane says it outright.</summary>
        public string KindLabel {
            get {
                // An extension with no text gives an empty ext, and the fallback then reads just
                // "File".
                string ext = Item.File.Extension.TrimStart('.').ToUpperInvariant();
                switch (Item.Kind) {
                    case MailFileKind.Spreadsheet:  return "Spreadsheet (" + ext + ")";
                    case MailFileKind.Presentation: return "Presentation (" + ext + ")";
                    case MailFileKind.Pdf:          return "PDF";
                    case MailFileKind.Image:        return "Image (" + ext + ")";
                    case MailFileKind.Document:     return "Document (" + ext + ")";
                    default:                        return ext.Length > 0 ? ext + " file" : "File";
                }
            }
        }
    }

    /// <summary>The document-type accents of the attachment list, so a file type is always the same colour.</summary>
    internal static class KindBrushes {
        private static readonly Brush Word       = Make(0x2B, 0x57, 0x9A);
        private static readonly Brush Excel      = Make(0x1D, 0x6F, 0x42);
        private static readonly Brush PowerPoint = Make(0xC4, 0x3E, 0x1C);
        private static readonly Brush Pdf        = Make(0xB3, 0x0B, 0x00);
        private static readonly Brush Picture    = Make(0x7A, 0x4E, 0xB0);
        private static readonly Brush Other      = Make(0x55, 0x5B, 0x66);

        public static Brush For(MailFileKind kind) {
            switch (kind) {
                case MailFileKind.Document:     return Word;
                case MailFileKind.Spreadsheet:  return Excel;
                case MailFileKind.Presentation: return PowerPoint;
                case MailFileKind.Pdf:          return Pdf;
                case MailFileKind.Image:        return Picture;
                default:                        return Other;
            }
        }

        /// <summary>
        /// Frozen brushes cannot be changed and can be shared across threads, which lets every row
        /// use the same six static brushes.
        /// </summary>
        private static Brush Make(byte r, byte g, byte b) {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// <b>File History</b> — every attachment in the account's recent mail in one
    /// searchable, sortable place.
    /// <para>Everything works off a list read in one bounded Outlook pass; filtering,
    /// sorting and searching only re-slice it. Asking for more reads a further <see cref="Batch"/>.</para>
    /// <para>Opening a file saves the attachment, marks it read-only and opens it with whatever
    /// is on this computer.</para>
    /// </summary>
    internal sealed class MailAttachmentsViewModel : INotifyPropertyChanged {
        /// <summary>
        /// The number of attachments one read asks for, and the step that "read further back" adds.
        /// </summary>
        public const int Batch = 60;

        private readonly Func<string, IReadOnlyList<MailFolderInfo>, int, IReadOnlyList<MailAttachmentItem>> _read;
        private readonly Func<ContactBookSnapshot> _book;
        private readonly Func<MailRow, MailFolderInfo> _folderOf;

        private List<MailAttachmentItem> _items = new List<MailAttachmentItem>();
        private MailFileKind? _kind;
        private string _text = string.Empty;
        private string _sort = "Newest first";
        private MailFileRow _selected;
        private bool _isLoading;
        private bool _loaded;
        private string _storeId;
        private IReadOnlyList<MailFolderInfo> _folders;
        private int _wanted = Batch;
        private int _generation;
        private string _status;

        public ObservableCollection<MailFileFilter> Filters { get; } = new ObservableCollection<MailFileFilter>();
        public ObservableCollection<MailFileRow> Rows { get; } = new ObservableCollection<MailFileRow>();
        public IReadOnlyList<string> SortOptions { get; } = new[] { "Newest first", "Largest first", "By name" };

        public MailAttachmentsViewModel(Func<string, IReadOnlyList<MailFolderInfo>, int, IReadOnlyList<MailAttachmentItem>> read,
                                        Func<ContactBookSnapshot> book, Func<MailRow, MailFolderInfo> folderOf) {
            _read = read; _book = book; _folderOf = folderOf;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public string Sort {
            get { return _sort; }
            // Setting null picks the first option, newest first, so the CountText wording never
            // sees a null sort.
            set { _sort = value ?? SortOptions[0]; OnPropertyChanged(nameof(Sort)); Rebuild(); }
        }
        public MailFileRow Selected {
            get { return _selected; }
            set { _selected = value; OnPropertyChanged(nameof(Selected)); OnPropertyChanged(nameof(PreviewVisibility)); }
        }
        /// <summary>The preview pane only exists once a file is selected.</summary>
        public Visibility PreviewVisibility => _selected != null ? Visibility.Visible : Visibility.Collapsed;

        public string CountText {
            get {
                int n = Rows.Count;
                string noun = n == 1 ? "1 file" : n.ToString("N0", CultureInfo.CurrentCulture) + " files";
                // Searching shows "N files matching …" and otherwise the sort in lower case; for
                // example, 1,234 files sorted by size read as "1,234 files · largest first".
                return _text.Length > 0 ? noun + " matching \u201c" + _text + "\u201d" : noun + " · " + _sort.ToLowerInvariant();
            }
        }
        public string Status {
            get { return _status; }
            private set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusVisibility)); }
        }
        public Visibility StatusVisibility => string.IsNullOrEmpty(_status) ? Visibility.Collapsed : Visibility.Visible;
        public bool IsLoading {
            get { return _isLoading; }
            private set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); OnPropertyChanged(nameof(MoreVisibility)); OnPropertyChanged(nameof(LoadingVisibility)); OnPropertyChanged(nameof(EmptyVisibility)); }
        }
        /// <summary>Nothing at all to show — shown only once at least one pass has come back, so the panel never flashes up while rows are still on their way.</summary>
        public Visibility EmptyVisibility => _loaded && !_isLoading && Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>Shown while waiting for the first rows.</summary>
        public Visibility LoadingVisibility => _isLoading && Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>"No attachments yet" and "nothing matches what you typed" are different things.</summary>
        public string EmptyText => _items.Count == 0 ? "No attachments in this account's recent mail." : "No attachments match. Try another name, sender or type.";
        /// <summary>Reading further back is offered only once a pass is over and has found something.</summary>
        public Visibility MoreVisibility => !_isLoading && _items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        public string Text {
            get { return _text; }
            // The text is trimmed, so spaces alone count as no search and every item matches.
            set { _text = (value ?? string.Empty).Trim(); Rebuild(); }
        }

        /// <summary>Picks the type shown. <c>null</c> is All.</summary>
        public void ChooseKind(MailFileKind? kind) {
            _kind = kind;
            Rebuild();
        }

        public async Task LoadAsync(string storeId, IReadOnlyList<MailFolderInfo> folders, bool more = false) {
            // With no account there is nothing to read, and the current list stays as it is.
            if (string.IsNullOrEmpty(storeId)) return;
            // Already loaded for this account and nothing asked for more — just re-slice what is here.
            if (!more && string.Equals(storeId, _storeId, StringComparison.OrdinalIgnoreCase) && _items.Count > 0) {
                Rebuild(); return;
            }
            // A fresh load starts over at one batch; each "more" widens the same read by another
            // 60, so the second request reads up to 120, not a separate 60.
            _wanted = more ? _wanted + Batch : Batch;
            _storeId = storeId; _folders = folders;
            // Every load takes a new generation number, and only the newest one may write its
            // results back; an older pass that returns late is dropped.
            int generation = ++_generation;
            IsLoading = true;
            Status = more ? "Reading further back…" : null;
            IReadOnlyList<MailAttachmentItem> items = null;
            // The read runs off this thread, so it gets its own copy of the count; a later load
            // can change _wanted before this read starts.
            int wanted = _wanted;
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.BackgroundRefresh, TimeSpan.FromSeconds(120), () => {
                items = _read?.Invoke(storeId, folders, wanted);
            }, "Mail View: reading recent attachments");
            // IsLoading is left as it is here, because the newer load has set it and will clear it
            // itself.
            if (generation != _generation) return; // a newer load has started since
            _loaded = true;
            IsLoading = false;
            Status = null;
            // A read that returns null, or that never ran because no reader was given, counts as
            // an empty list, so EmptyText still says there are no attachments.
            _items = (items ?? Array.Empty<MailAttachmentItem>()).ToList();
            Rebuild();
        }

        public Task LoadMoreAsync() => LoadAsync(_storeId, _folders, more: true);

        /// <summary>
        /// Rebuild is the only place Rows and Filters are rebuilt, and every change of search text,
        /// type, sort or loaded list goes through it.
        /// </summary>
        private void Rebuild() {
            // The search applies first, so the counts in the type filter are "this many matching".
            List<MailAttachmentItem> matching = _items.Where(i => _text.Length == 0 ||
                (i.File.Name + " " + i.Message.SenderName + " " + i.Message.Subject)
                    .IndexOf(_text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // The type filters are built again each time, so their counts always match the current
            // search; there is one "All" chip and five type chips, and items of any other kind
            // appear only under "All".
            Filters.Clear();
            Filters.Add(new MailFileFilter("All", null, matching.Count, _kind == null));
            foreach ((string label, MailFileKind kind) in new[] {
                ("Documents", MailFileKind.Document), ("Spreadsheets", MailFileKind.Spreadsheet),
                ("Presentations", MailFileKind.Presentation), ("PDFs", MailFileKind.Pdf), ("Images", MailFileKind.Image)}) {
                Filters.Add(new MailFileFilter(label, kind, matching.Count(i => i.Kind == kind), _kind == kind));
            }

            IEnumerable<MailAttachmentItem> shown = matching.Where(i => _kind == null || i.Kind == _kind);
            // An unknown or null sort falls back to newest first, because only the exact option
            // strings pick the other two orders.
            shown = _sort == SortOptions[1] ? shown.OrderByDescending(i => i.File.Size)
                  : _sort == SortOptions[2] ? shown.OrderBy(i => i.File.Name, StringComparer.CurrentCultureIgnoreCase)
                  : shown.OrderByDescending(i => i.Message.When);

            // The selection is held by item, not by row, since every row object is new after
            // Rows.Clear; a selected file that no longer matches gives way to the first row, or to
            // none.
            MailAttachmentItem keep = _selected?.Item;
            ContactBookSnapshot book = _book?.Invoke(); // read once for the whole list, not once per row
            Rows.Clear();
            foreach (MailAttachmentItem item in shown) {
                // A missing folder leaves the row's Folder null, not empty.
                MailFolderInfo folder = _folderOf?.Invoke(item.Message);
                Rows.Add(new MailFileRow(item, folder == null ? null : MailSearch.ShortName(folder), SenderChip(item.Message, book)));
            }
            // Selected is set on every rebuild even when it does not change, so PreviewVisibility
            // stays current after the list empties.
            Selected = Rows.FirstOrDefault(r => ReferenceEquals(r.Item, keep)) ?? Rows.FirstOrDefault();
            // These values all depend on Rows or _items and have no setter of their own, so they
            // must be raised after Rows is filled.
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(EmptyVisibility));
            OnPropertyChanged(nameof(LoadingVisibility));
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(MoreVisibility));
        }

        /// <summary>A known contact becomes the person; anyone else keeps their own name, never their email address.</summary>
        private static ContactChipViewModel SenderChip(MailRow message, ContactBookSnapshot book) {
            // Your own mail shows "You" as the sender and gets no chip.
            if (message.IsOwn) return null; // own mail gets no sender chip
            ContactRef reference = ContactRef.Create(message.SenderAddress, message.SenderName, ContactRole.From);
            Contact person = reference == null ? null : book?.Resolve(reference);
            if (person != null) return ContactChipViewModel.ForPerson(person, null, false);
            // A sender whose reference has no key is shown by name alone; one with a key that is
            // not in the contact book becomes a sender chip built from that key and the display
            // name.
            if (reference?.Key == null) return ContactChipViewModel.ForName(new ContactRef(null, message.SenderName, ContactRole.From), null);
            return ContactChipViewModel.ForSender(reference.Key, message.SenderName);
        }

        /// <summary>Files never open inside the app — they are saved and handed to whatever opens them on this computer.</summary>
        public async Task OpenAsync(MailFileRow row) {
            Planner planner = Planner.Singleton;
            if (row == null || planner == null) return;
            if (planner.IsOffline) {
                Status = "Attachments are not real in test mode, so there is nothing to open."; return;
            }
            string path = null;
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.BackgroundRefresh, TimeSpan.FromSeconds(60), () => {
                path = planner.SaveAttachmentForOpening(row.Item.Message.EntryId, row.Item.Message.StoreId, row.Item.File.Position);
            }, "Mail View: saving an attachment to open it");
            if (path == null) { Status = row.Name + " could not be opened. Try it from the email in Outlook."; return; }
            try {
                // The saved copy is marked read-only before it is opened, so edits in the opening
                // program cannot be written back to that file.
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
                // UseShellExecute hands the path to the program this computer uses for that file
                // type; a file type with no program throws, and that is reported below.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                Status = null;
            } catch (Exception ex) {
                Logger.LogError("Could not open a saved attachment.", ex);
                Status = row.Name + " was saved but nothing on this computer could open it.";
            }
        }

        /// <summary>Saves the attachment to the path chosen in Save As.</summary>
        public async Task SaveAsAsync(MailFileRow row, string path) {
            Planner planner = Planner.Singleton;
            if (row == null || planner == null || string.IsNullOrEmpty(path)) return;
            if (planner.IsOffline) {
                Status = "Attachments are not real in test mode, so there is nothing to save."; return;
            }
            string saved = null;
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.BackgroundRefresh, TimeSpan.FromSeconds(60), () => {
                saved = planner.SaveAttachmentTo(row.Item.Message.EntryId, row.Item.Message.StoreId, row.Item.File.Position,
                    Path.GetDirectoryName(path), Path.GetFileName(path));
            }, "Mail View: saving an attachment");
            // A successful save clears any earlier message in the status line.
            Status = saved == null ? row.Name + " could not be saved. Try it from the email in Outlook." : null;
        }

        private void OnPropertyChanged([CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MyPA.Contacts;

namespace MyPA.Mail.Compose;

public partial class MailComposer
{
    /// <summary>
    /// A class rather than a tuple, because the swatch template binds to Name and Hex, and WPF
    /// binding reads properties, not the fields a value tuple has.
    /// </summary>
    internal sealed class PaletteColor
    {
        public PaletteColor(string name, string hex)
        {
            Name = name;
            Hex = hex;
        }

        public string Name { get; }
        public string Hex { get; }
    }

    //The colours offered for text and for highlighting, in the order they are shown.
    private static readonly (string Name, string Hex)[] TextColors =
    {
        ("Dark red", "#C00000"), ("Red", "#FF0000"), ("Orange", "#C55A11"), ("Green", "#00B050"), ("Dark green", "#375623"),
        ("Blue", "#0070C0"), ("Dark blue", "#002060"), ("Purple", "#7030A0"), ("Grey", "#7F7F7F"),
    };

    private static readonly (string Name, string Hex)[] HighlightColors =
    {
        ("Yellow", "#FFFF00"), ("Bright green", "#00FF00"), ("Turquoise", "#00FFFF"), ("Pink", "#FF00FF"), ("Grey", "#D9D9D9"),
    };

    //The insert table squares, built once. Frozen so that they can be shared.
    private static readonly Brush TableCellOff = Frozen(Color.FromRgb(0xff, 0xff, 0xff));
    private static readonly Brush TableCellOn = Frozen(Color.FromRgb(0xd6, 0xe4, 0xfb));
    private static readonly Brush TableCellEdge = Frozen(Color.FromRgb(0xc9, 0xcd, 0xd3));
    private static readonly Brush TableCellEdgeOn = Frozen(Color.FromRgb(0x5b, 0x8d, 0xef));

    private readonly MailComposerBrowser _browser = new();
    private MailComposerViewModel? _model;

    //A picture larger than this is refused before it is read into memory.
    private const long MaxPictureFileBytes = 50L << 20;

    private bool _paletteForHighlight;

    public MailComposer()
    {
        InitializeComponent();
        var view = _browser.View;
        EditorHost.Children.Add(view);
        _browser.Message += Browser_Message;
        //If the editor never comes up, say so at once: a blank editor with no explanation looks like a window that has
        //stopped working.
        _browser.Failed += (_, _) =>
        {
            // The view is collapsed so that the message shows in its place.
            view.Visibility = Visibility.Collapsed;
            EditorMissing.Text = "The editor could not start: " + (_browser.FailureReason ?? "WebView2 did not load") + ". Continue this email in Outlook, or tell Zennotor what this says.";
            EditorMissing.Visibility = Visibility.Visible;
        };
        DataContextChanged += (_, args) => Attach(args.NewValue as MailComposerViewModel);
        _browser.FilesDropped += (_, paths) => _model?.AddFiles(paths);

        //Files can be dropped anywhere on the pane, not just on the Attach button. Only file drops are taken here; text
        //still goes where it is pointed, in the editor.
        AllowDrop = true;
        // Only file drops are claimed. Any other drag is left unhandled and carries on to the
        // control under it.
        PreviewDragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            if (e.Effects == DragDropEffects.Copy) e.Handled = true;
        };
        Drop += (_, e) =>
        {
            // Anything that is not a non-empty list of paths is left for others.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            // File.Exists is false for folders and for missing paths, so only files are attached.
            _model?.AddFiles(paths.Where(File.Exists));
            e.Handled = true;
        };
    }

    /// <summary>
    /// Reads the pictures in a pasted passage and hands them to the editor. The read is on a thread of its own - a picture
    /// on a slow link must not hold up the page.
    /// </summary>
    private async void ReadPastedPictures(int id, IReadOnlyList<string> urls)
    {
        IReadOnlyDictionary<string, string> found = new Dictionary<string, string>();
        // found starts empty, so a failed read still ends in the reply below.
        try { found = await Task.Run(() => MailPastedPictures.ReadAsync(urls)); }
        catch (Exception ex) { Logger.LogError("Could not read the pictures in a pasted passage.", ex); }

        // For example, 5 pictures asked for and 3 read gives "2 of the pictures…".
        if (found.Count < urls.Count && _model is not null)
            _model.Status = found.Count == 0
                ? "The pictures in what was pasted could not be read, and are left out."
                : $"{urls.Count - found.Count} of the pictures in what was pasted could not be read, and are left out.";

        // Sent every time, even with nothing found, so each request from the page gets an answer
        // carrying its id.
        _browser.Send(ComposerMessage.Pictures(id, found));
    }

    /// <summary>
    /// Inserts a picture: a way to pick a file, then the recent pictures on this PC, each with a small thumbnail and when it
    /// was last changed. With no recent pictures the file dialog opens straight away.
    /// </summary>
    private async void Picture_Click(object sender, RoutedEventArgs e)
    {
        var anchor = BarAnchor(sender as UIElement ?? this);
        //The wait cursor while the recent pictures are found and their thumbnails made, taken down however that ends.
        var ours = Mouse.OverrideCursor is null;
        // Claimed only when no other override is in place. The finally clears it only while it is
        // still the wait cursor put up here, so one set by other work survives.
        if (ours) Mouse.OverrideCursor = Cursors.Wait;
        var recent = new List<(string Path, ImageSource? Preview)>();
        try
        {
            //Off the UI thread, and the thumbnails with it: decoding pictures does not belong on the thread that draws the window.
            recent = await Task.Run(() => RecentFiles.Pictures(10)
                .Select(path => (Path: path, Preview: Thumbnail(path)))
                .Where(p => p.Preview is not null)
                .ToList());
        }
        catch (Exception ex)
        {
            Logger.LogError("Could not look for recent pictures.", ex);
        }
        finally
        {
            if (ours && Mouse.OverrideCursor == Cursors.Wait) Mouse.OverrideCursor = null;
        }

        // With nothing recent, including when the search failed, the file dialog opens straight
        // away.
        if (recent.Count == 0)
        {
            BrowsePicture();
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            MaxHeight = 620,
        };
        Add(menu, "Browse this PC…", BrowsePicture);
        menu.Items.Add(new MenuItem { Header = "Recent pictures", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        foreach (var (path, preview) in recent)
        {
            var chosen = path;
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new Border
            {
                Width = 48, Height = 36,
                Margin = new Thickness(0, 2, 10, 2),
                Background = Brushes.WhiteSmoke,
                Child = new Image { Source = preview, Stretch = Stretch.Uniform },
            });
            header.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(path),
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 320,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var item = new MenuItem
            {
                Header = header,
                ToolTip = path,
                InputGestureText = WhenText(File.GetLastWriteTime(path)),
            };
            // The header is a panel, so the item is given the file name as its name for screen
            // readers.
            System.Windows.Automation.AutomationProperties.SetName(item, Path.GetFileName(path));
            item.Click += (_, _) => InsertPictureFile(chosen);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>A small thumbnail of a picture, decoded smaller than it is; null when the file will not read.</summary>
    private static ImageSource? Thumbnail(string path)
    {
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            // Decoded 72 pixels tall instead of at full size. The box it is shown in is 36 tall.
            bitmap.DecodePixelHeight = 72;
            // OnLoad reads the whole file during EndInit, so a bad file fails inside this try and
            // the file is not kept open.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
            bitmap.EndInit();
            // Frozen so that the bitmap made on the Task.Run thread can be used on the UI thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            Logger.LogVerbose($"Could not make a thumbnail of {path}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The time for today, a word for yesterday, a day of the week for this week, otherwise the date.</summary>
    private static string WhenText(DateTime when)
    {
        var today = DateTime.Today;
        // "t" is the current culture's short time.
        if (when.Date == today) return when.ToString("t");
        if (when.Date == today.AddDays(-1)) return "Yesterday";
        // Today and yesterday are caught above, so this covers two to six days back.
        if (when.Date > today.AddDays(-7)) return when.ToString("dddd");
        return when.ToString("d MMM");
    }

    private void BrowsePicture()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Insert a picture",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|All files|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) InsertPictureFile(dialog.FileName);
    }

    /// <summary>
    /// Puts a picture from this computer into the body itself, where it is read rather than just sent along, which is what
    /// attaching it does. The picture is read from where it is; nothing is copied anywhere first.
    /// </summary>
    private void InsertPictureFile(string path)
    {
        // The type comes from the path. Anything not taken for a picture is turned away before the
        // file is touched.
        var mime = MailInlinePicture.TypeOf(path);
        if (mime is null)
        {
            if (_model is not null) _model.Status = "That is not a picture: Attach adds it as a file.";
            return;
        }

        try
        {
            // A file gone since it was listed throws FileNotFoundException here, an IOException,
            // which is caught below.
            var read = new FileInfo(path);
            // 50L << 20 is 52,428,800 bytes (50 MiB). It is checked from the file's length,
            // without reading it.
            if (read.Length > MaxPictureFileBytes)
            {
                if (_model is not null) _model.Status = "That picture is too large to put in an email.";
                return;
            }

            var picture = MailInlinePicture.For(mime, File.ReadAllBytes(path));
            _model?.Command("insertPicture", null, picture.DataUrl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.LogError("Could not read a picture to insert.", ex);
            if (_model is not null) _model.Status = "That picture could not be read.";
        }
    }

    /// <summary>The caller closes, saves or sends the pane from this; the argument says how it ended.</summary>
    public event EventHandler<string>? Finished;

    /// <summary>Equivalent to cancel.</summary>
    public event EventHandler? EscapePressed;

    /// <summary>Asks the window to re-open this email as a page of its own.</summary>
    public event EventHandler? PopOutRequested;

    public bool CanPopOut
    {
        get => PopOutButton.Visibility == Visibility.Visible;
        // The button's visibility is the only record of this setting.
        set => PopOutButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PopOut_Click(object sender, RoutedEventArgs e) => PopOutRequested?.Invoke(this, EventArgs.Empty);

    //Exposed to the assembly tests: they drive the editor through its real view model.
    internal MailComposerViewModel? Model => _model;

    /// <summary>Puts the cursor where writing starts: the To field while there is nobody to send to and nothing quoted, otherwise the body.</summary>
    public void FocusStart()
    {
        // A draft with a quote starts in the body, even with nobody in To.
        if (_model is not null && _model.ToPeople.People.Count == 0 && _model.Draft?.HasQuote != true) ToEditor.FocusQuery();
        else _browser.FocusEditor();
    }

    private void Attach(MailComposerViewModel? model)
    {
        // Handlers come off the old model first, so a model that has been replaced no longer
        // drives this pane.
        if (_model is not null)
        {
            _model.EditorLoad -= Model_EditorLoad;
            _model.EditorCommand -= Model_EditorCommand;
            _model.Finished -= Model_Finished;
        }
        _model = model;
        // Null leaves the pane with no model. Every handler checks _model for that case.
        if (model is null) return;

        model.EditorLoad += Model_EditorLoad;
        model.EditorCommand += Model_EditorCommand;
        model.Finished += Model_Finished;
    }

    private void Model_EditorLoad(object? sender, string json) => _browser.Send(json);

    private void Model_EditorCommand(object? sender, string json) => _browser.Send(json);

    private void Model_Finished(object? sender, string message) => Finished?.Invoke(this, message);

    /// <summary>
    /// A message from the editor page: its type says what it wants, and anything else is handed to the view model.
    /// </summary>
    private void Browser_Message(object? sender, ComposerMessage message)
    {
        switch (message.Type)
        {
            // A send from the page takes the same path as the Send button.
            case "send": Send_Click(this, new RoutedEventArgs()); break;
            case "browse": Browse(); break;
            case "escape": EscapePressed?.Invoke(this, EventArgs.Empty); break;
            case "resolvePictures": ReadPastedPictures(message.Id, message.Urls); break;
            case "wantLink": AskForLink(message.Text, message.Href); break;
            case "copied": PutOnClipboard(message.Html, message.Text); break;
            //An @name being typed, and the name the writer picked from the list.
            case "mentionQuery" when _model is not null: _browser.Send(_model.Mentions(message.Text)); break;
            case "mentioned": _model?.Mentioned(message.Key, message.Href); break;
            default: _model?.OnEditor(message); break;
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null) return;
        //Everything worth a stop in one pass, before anything is committed: stopping at the first and then at the second
        //would make the writer fix one thing, press Send, and be stopped again for the next.
        if (_model.CannotSendBecause is null && _model.ShowSendIssues()) return;
        await SendNowAsync();
    }

    private async void SendAnyway_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null) return;
        _model.HideSendIssues();
        await SendNowAsync();
    }

    private async Task SendNowAsync()
    {
        // Both callers return early without a model. A true result means the send is done. A false
        // result raises the message only when Outlook had the item open.
        if (await _model!.SendAsync()) return;
        if (Planner.Singleton?.LastSendOpenInOutlook != true) return;

        MessageBox.Show(Window.GetWindow(this),
            "This email has not been sent.\n\nIt is open in Outlook - in Outlook's reading pane or in a window of its own - and Outlook won't send it from MyPA while it is. Close it there, or select another message in Outlook, then press Send again.",
            "Not sent", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void BackToEmail_Click(object sender, RoutedEventArgs e) => _model?.HideSendIssues();

    private void SendIssueFix_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MailSendIssue issue } || _model is null) return;

        switch (issue.Fix)
        {
            //Attach_Click, not Browse: the same menu as the Attach button, and it clears the wait cursor however it ends.
            case MailSendFix.Attach: _model.Dismiss(issue); Attach_Click(AttachButton, e); break;
            case MailSendFix.Subject: _model.Dismiss(issue); SubjectBox.Focus(); break;
            case MailSendFix.Text: _model.Dismiss(issue); _browser.FocusEditor(); break;
            default: _model.ApplyFix(issue); break;
        }
    }

    private async void Discard_Click(object sender, RoutedEventArgs e)
    {
        if (_model is not null) await _model.DiscardAsync();
    }

    private void ShowCopies_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null) return;
        _model.ShowCopies = true;
        //The field has only just been shown: focus it once it has been laid out.
        Dispatcher.BeginInvoke(() => CcEditor.FocusQuery(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Takes a file off the list of attachments.</summary>
    private void RemoveFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ComposerFile file }) _model?.RemoveFile(file);
    }

    /// <summary>Offers times to send this email later. The next working morning skips the weekend: someone sending on a Friday evening wants Monday.</summary>
    private void SendLater_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null) return;
        var now = DateTime.Now;
        // Worked out once, when the menu opens: 08:00 on the next weekday. From a Friday, Saturday
        // or Sunday this is Monday.
        var morning = NextWorkingDay(now.Date).AddHours(8);

        var menu = new ContextMenu
        {
            PlacementTarget = BarAnchor(SendLaterButton),
            Placement = PlacementMode.Bottom,
        };
        //Later today is only offered while 17:00 is still some way off.
        if (now.Hour < 16)
        {
            // Offered before 16:00 only, so the time is always at least an hour ahead.
            Add(menu, "Later today, 17:00", () => _model.SendAt = now.Date.AddHours(17));
        }
        Add(menu, $"Next working morning, {morning.ToString("ddd 08:00", CultureInfo.CurrentCulture)}",
            () => _model.SendAt = morning);
        // The same clock time, seven days on.
        Add(menu, "This time next week", () => _model.SendAt = now.AddDays(7));
        Add(menu, "At a time…", () =>
        {
            // Starts from the time already chosen, or else the next working morning.
            var at = _model.SendAt ?? morning;
            SendDateField.SelectedDate = at.Date;
            SendTimeField.Time = at.TimeOfDay;
            // A button in the overflow sits in a popup that closes, so the popup is placed against
            // the bar instead.
            SendTimePopup.PlacementTarget = ToolBar.GetIsOverflowItem(SendLaterButton) ? (UIElement)ActionBar : SendLaterButton;
            SendTimePopup.IsOpen = true;
        });

        if (_model.SendAt is not null)
        {
            menu.Items.Add(new Separator());
            // Only offered once a time has been set.
            Add(menu, "Straight away", () => _model.SendAt = null);
        }
        menu.IsOpen = true;
    }

    private void SendTimeOk_Click(object sender, RoutedEventArgs e)
    {
        SendTimePopup.IsOpen = false;
        if (_model != null && SendDateField.SelectedDate != null)
        {
            // With no time entered, 08:00 on the chosen day.
            var due = SendDateField.SelectedDate!.Value.Date + (SendTimeField.Time ?? TimeSpan.FromHours(8));
            // A time already past becomes one minute from now, so SendAt is never set in the past.
            _model.SendAt = due > DateTime.Now ? due : DateTime.Now.AddMinutes(1);
        }
    }

    private void SendTimeCancel_Click(object sender, RoutedEventArgs e) => SendTimePopup.IsOpen = false;

    /// <summary>A reminder to follow this email up once it has gone, not a timed send.</summary>
    private void FollowUp_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null) return;
        var menu = new ContextMenu
        {
            PlacementTarget = BarAnchor(FollowUpButton),
            Placement = PlacementMode.Bottom,
        };
        menu.Items.Add(new MenuItem { Header = "Follow up once it's sent", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        foreach (var (label, when) in new[] { ("Today", FollowUpWhen.Today), ("Tomorrow", FollowUpWhen.Tomorrow),
                                              ("This week", FollowUpWhen.ThisWeek), ("Next week", FollowUpWhen.NextWeek),
                                              ("This month", FollowUpWhen.ThisMonth), ("Next month", FollowUpWhen.NextMonth) })
        {
            Add(menu, label, () =>
            {
                _model.Intent = NewMailIntent.FollowUpOn(when);
                // For example, "Next week" gives "Follow up next week".
                _model.IntentText = "Follow up " + label.ToLowerInvariant();
            });
        }
        if (_model.IsFollowUp)
        {
            menu.Items.Add(new Separator());
            Add(menu, "Don't follow up", () => { _model.Intent = NewMailIntent.None; _model.IntentText = null; });
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Ties this email to a task or appointment, chosen from those ranked closest to what it is about. When it is already
    /// linked, offers to link it to something else or not to link it at all.
    /// </summary>
    private void Link_Click(object sender, RoutedEventArgs e)
    {
        var planner = Planner.Singleton;
        var draft = _model?.Draft;
        if (planner is null || draft is null) return;

        if (_model!.IsLinked)
        {
            var menu = new ContextMenu { PlacementTarget = BarAnchor(LinkButton), Placement = PlacementMode.Bottom };
            // Clears the link, then runs this again to choose a new one.
            Add(menu, "Link to something else…", () => { _model.Intent = NewMailIntent.None; _model.IntentText = null; Link_Click(sender, e); });
            Add(menu, "Don't link", () => { _model.Intent = NewMailIntent.None; _model.IntentText = null; });
            menu.IsOpen = true;
            return;
        }

        //The people and the words the email is already about - it can be half written by the time this is asked for.
        var about = new TaskLinkContext();
        // A missing subject is passed as "", not null.
        about.Subjects.Add(_model.Subject ?? string.Empty);
        foreach (var person in _model.ToPeople.People.Concat(_model.CcPeople.People))
        {
            // Contacts without a key are left out.
            if (!string.IsNullOrEmpty(person.Key)) about.PeopleKeys.Add(person.Key);
        }

        var snapshot = planner.Store?.Snapshot();           //null where there is no store to read
        var now = DateTime.Now;
        var ranked = Tasks.TaskLinkRanking.Rank(snapshot?.Tasks ?? Array.Empty<OutlookTask>(),
            about, draft.StoreId, new[] { draft.EntryId },
            now);
        var appointments = Tasks.AppointmentLinkRanking.Rank(
            snapshot?.Appointments ?? Array.Empty<OutlookAppointment>(), about, draft.StoreId, now);
        var window = Window.GetWindow(this);
        if (ranked.Count == 0 && appointments.Count == 0)
        {
            MessageBox.Show(window, "There are no open tasks or upcoming appointments in this mailbox to link to.",
                "MyPA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        //The ranked tasks and appointments to choose from; choosing only sets what this email is to be linked to.
        var dialog = new LinkToTaskWindow(ranked, appointments,
            "Which task or appointment is this email about?",
            false, false)
        { Owner = window };
        // Cancelling, or closing without a choice, leaves the intent as it was.
        if (dialog.ShowDialog() != true || dialog.Choice is null) return;

        //One intent: the last chosen wins.
        _model.Intent = dialog.Choice.IsAppointment
            ? NewMailIntent.Link(dialog.Choice.Appointment!)
            : NewMailIntent.Link(dialog.Choice.Task!);
        // A long title gives "Linked to " followed by its first 25 characters and "…".
        _model.IntentText = "Linked to " + Shorten(dialog.Choice.Title);
    }

    /// <summary>
    /// Opens the attach menu: this PC, the recent files, and files already on recent emails, which arrive once Outlook has
    /// answered. The wait cursor shows until the menu closes or the files have arrived, whichever comes first.
    /// </summary>
    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Button Click handlers must be async void to be awaited at all.")]
    private async void Attach_Click(object? _, RoutedEventArgs e)
    {
        if (_model is null) return;
        //Taken down by the menu's own Closed, or at the latest when the work is over, however it ends.
        var ours = Mouse.OverrideCursor is null;
        if (ours) Mouse.OverrideCursor = Cursors.Wait;
        // The menu's Closed hands the cursor back and clears ours, so the finally below leaves
        // alone any cursor set after the menu went.
        try { await AttachMenuAsync(() => { if (ours && Mouse.OverrideCursor == Cursors.Wait) Mouse.OverrideCursor = null; ours = false; }); }
        finally { if (ours && Mouse.OverrideCursor == Cursors.Wait) Mouse.OverrideCursor = null; }
    }

    private async System.Threading.Tasks.Task AttachMenuAsync(Action closed)
    {

        var menu = new ContextMenu
        {
            PlacementTarget = BarAnchor(AttachButton),
            Placement = PlacementMode.Bottom,
            //Kept within the screen: a long list scrolls rather than running off the bottom.
            MaxHeight = 560,
        };
        // The cursor comes back as soon as the menu closes, even while Outlook is still looking.
        menu.Closed += (_, _) => closed();
        Add(menu, "Browse this PC…", Browse).InputGestureText = "Ctrl+O";

        //Recent files on this PC, without asking Outlook.
        var recent = RecentFiles.Read(8);
        if (recent.Count > 0)
        {
            menu.Items.Add(new MenuItem { Header = "Recent files", IsEnabled = false, FontWeight = FontWeights.SemiBold });
            foreach (var path in recent)
            {
                var item = Add(menu, Path.GetFileName(path), () => _model.AddFiles(new[] { path }));
                item.ToolTip = path;
                item.Icon = FileIcons.ImageFor(path);
            }
        }

        var planner = Planner.Singleton;

        //Files on recent emails come from Outlook and may take a while: the menu opens at once and says it is still looking.
        var fetched = _model.FilesFromMail;
        MenuItem? waiting = null;
        // Already finished: the header and files are added below, with no waiting line.
        if (!fetched.IsCompleted)
        {
            menu.Items.Add(new MenuItem { Header = "From your email", IsEnabled = false, FontWeight = FontWeights.SemiBold });
            waiting = new MenuItem { Header = "Looking in your email…", IsEnabled = false, FontStyle = FontStyles.Italic };
            menu.Items.Add(waiting);
        }
        menu.IsOpen = true;

        var files = await fetched;
        if (waiting is not null)
        {
            var at = menu.Items.IndexOf(waiting);
            menu.Items.Remove(waiting);
            //Nothing came: take the header off too, so the menu does not keep an empty section.
            if (files.Count == 0 && at > 0) menu.Items.RemoveAt(at - 1);
        }

        // A menu closed while the files were still coming gets nothing more added. Without a
        // planner, the entries would have no way to fetch a file.
        if (files.Count == 0 || planner is null || (waiting is not null && !menu.IsOpen)) return;

        if (waiting is null)
            menu.Items.Add(new MenuItem { Header = "From your email", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        // At most 10 of the files from recent email.
        foreach (var file in files.Take(10))
        {
            var chosen = file;
            var item = Add(menu, file.File.Name, async () =>
            {
                if (planner.IsOffline)
                {
                    _model.Status = "There is no Outlook in test mode to take the file from.";
                    return;
                }
                //Outlook's cache is the only place the bytes are, so this goes through Outlook's own queue, with a time limit.
                string? path = null;
                await OutlookWork.RunAsync(ReplanCoordinator.Health, Planning.OutlookWorkKind.Read, TimeSpan.FromSeconds(60),
                    () => path = planner.SaveAttachmentForOpening(chosen.Message.EntryId, chosen.Message.StoreId, chosen.File.Position),
                    "Fetching an attachment to attach");
                // path stays null unless SaveAttachmentForOpening returned one, and then nothing
                // is attached.
                if (path is not null) _model.AddFiles(new[] { path });
            });
            // The size shows in the right-hand column.
            item.InputGestureText = file.File.SizeText;
            item.ToolTip = (file.Message.IsOwn ? "You" : file.Message.SenderName) + " · " + file.Message.Subject;
            //The icon Windows shows for a file of its type.
            item.Icon = FileIcons.ImageFor(file.File.Name);
        }
        //What arrived is at the bottom, past where the menu ends: close and reopen rather than trust a re-measure - MenuItem
        //has no public way to ask for one.
        if (waiting is not null && menu.IsOpen) { menu.IsOpen = false; menu.IsOpen = true; }
    }

    private void Browse()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Attach files" };
        // Several files can be chosen at once.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) _model?.AddFiles(dialog.FileNames);
    }

    private void Format_Click(object sender, RoutedEventArgs e)
    {
        // The Tag names the editor command, such as "bold" or "align:left".
        if (sender is FrameworkElement { Tag: string name }) _model?.Command(name, null, null);
    }

    /// <summary>Logs how both toolbars are laid out, for the tests.</summary>
    internal void LogToolbarForTest()
    {
        LogToolBar("Composer action bar", ActionBar);
        LogToolBar("Composer toolbar", FormatBar);
    }

    //Width, items, and which of them spilled into the overflow, so the log says whether everything is on the bar.
    internal static void LogToolBar(string what, ToolBar bar)
    {
        // Lays the bar out first, so ActualWidth and the overflow flags match its present size.
        bar.UpdateLayout();
        //The bar's visible controls, borders left out.
        var items = bar.Items.OfType<FrameworkElement>()
            .Where(i => i.Visibility == Visibility.Visible && i is not Border).ToList();
        var spilled = items.Count(i => ToolBar.GetIsOverflowItem(i));
        Logger.LogInfo($"{what}: {bar.ActualWidth:0} px wide, {items.Count} button(s) showing, {spilled} of them behind the overflow button (HasOverflowItems {bar.HasOverflowItems}); " +
            string.Join(", ", items.Select(i =>
            {
                var name = System.Windows.Automation.AutomationProperties.GetName(i);
                return (string.IsNullOrEmpty(name) ? i.GetType().Name : name) + " " + i.DesiredSize.Width.ToString("0") +
                    (ToolBar.GetIsOverflowItem(i) ? " (over)" : string.Empty);
            })));
    }

    /// <summary>
    /// Where a menu for a toolbar button opens: the button itself, or its toolbar when the button has spilled into the
    /// overflow, which is closed first.
    /// </summary>
    private UIElement BarAnchor(UIElement? button)
    {
        // A button still on the bar anchors its own menu. One in the overflow lives in the
        // overflow popup, which is closed here, so the menu is placed against its toolbar, or
        // FormatBar when that toolbar cannot be found.
        if (button is null || !ToolBar.GetIsOverflowItem(button)) return button!;
        var bar = ItemsControl.ItemsControlFromItemContainer(button) as ToolBar ?? FormatBar;
        bar.IsOverflowOpen = false;
        return bar;
    }

    private void TextColor_Click(object sender, RoutedEventArgs e) => OpenPalette(false, sender as UIElement);
    private void Highlight_Click(object sender, RoutedEventArgs e) => OpenPalette(true, sender as UIElement);

    private void OpenPalette(bool highlight, UIElement? anchor)
    {
        _paletteForHighlight = highlight;
        PaletteNoneText.Text = highlight ? "No highlight" : "Automatic";
        PaletteNoneSwatch.Background = highlight ? Brushes.White : Brushes.Black;
        PaletteSwatches.ItemsSource = (highlight ? HighlightColors : TextColors)
            .Select(c => new PaletteColor(c.Name, c.Hex)).ToList();
        PalettePopup.PlacementTarget = BarAnchor(anchor);
        PalettePopup.IsOpen = true;
    }

    private void PaletteSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PaletteColor color }) return;
        PalettePopup.IsOpen = false;

        var brush = (Brush)new BrushConverter().ConvertFromString(color.Hex)!;
        // The bar under the button shows the last colour chosen.
        if (_paletteForHighlight) HighlightBar.Fill = brush;
        else TextColorBar.Fill = brush;
        _model?.Command(_paletteForHighlight ? "highlight" : "color", null, color.Hex);
    }

    private void PaletteNone_Click(object sender, RoutedEventArgs e)
    {
        PalettePopup.IsOpen = false;
        // Automatic and No highlight are both sent as an empty value.
        _model?.Command(_paletteForHighlight ? "highlight" : "color", null, string.Empty);
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Shows the grid for choosing the size of a table to insert, built the first time it is needed.</summary>
    private void Table_Click(object sender, RoutedEventArgs e)
    {
        // Built on the first open only: 5 rows of 6 make 30 cells, which are reused after that.
        if (TableGrid.Children.Count == 0)
        {
            for (var r = 1; r <= TableGrid.Rows; r++)
                for (var c = 1; c <= TableGrid.Columns; c++)
                {
                    // r and c are for-loop variables shared by every pass, so each handler
                    // captures this copy. Capturing them directly would give every cell the values
                    // left after both loops end.
                    var size = (r, c);
                    var cell = new Border
                    {
                        Width = 18, Height = 18, Margin = new Thickness(1.5),
                        BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                    };
                    cell.MouseEnter += (_, _) => ShowTableSize(size.r, size.c);
                    cell.MouseLeftButtonUp += (_, _) =>
                    {
                        TablePopup.IsOpen = false;
                        // Rows first, then columns: the third row and fourth column give "3x4".
                        _model?.Command("table", null, size.r + "x" + size.c);
                    };
                    TableGrid.Children.Add(cell);
                }
        }

        ShowTableSize(0, 0);
        TablePopup.PlacementTarget = BarAnchor(TableButton);
        TablePopup.IsOpen = true;
    }

    private void TableGrid_MouseLeave(object sender, MouseEventArgs e) => ShowTableSize(0, 0);

    private void ShowTableSize(int rows, int columns)
    {
        for (var i = 0; i < TableGrid.Children.Count; i++)
        {
            var cell = (Border)TableGrid.Children[i];
            // Children run row by row, so child i sits at row i / Columns and column i % Columns,
            // both counted from 0. With 6 columns, child 13 is row 2, column 1, and is lit once at
            // least 3 rows and 2 columns are chosen.
            var lit = i / TableGrid.Columns < rows && i % TableGrid.Columns < columns;
            cell.Background = lit ? TableCellOn : TableCellOff;
            cell.BorderBrush = lit ? TableCellEdgeOn : TableCellEdge;
        }
        // Columns come first here, so 3 rows by 4 columns reads "4 × 3 table", while the command
        // sent is "3x4".
        TableSizeText.Text = rows == 0 ? "Insert a table" : $"{columns} × {rows} table";
    }

    /// <summary>Rows and columns to add to the table the cursor is in.</summary>
    private void TableInsert_Click(object sender, RoutedEventArgs e)
        => TableMenu(sender, ("Row above", "rowAbove"), ("Row below", "rowBelow"),
                             ("Column to the left", "columnLeft"), ("Column to the right", "columnRight"));

    private void TableDelete_Click(object sender, RoutedEventArgs e)
        => TableMenu(sender, ("Row", "deleteRow"), ("Column", "deleteColumn"), ("Table", "deleteTable"));

    private void TableMenu(object? anchor, params (string Label, string Command)[] choices)
    {
        var menu = new ContextMenu { PlacementTarget = BarAnchor(anchor as UIElement), Placement = PlacementMode.Bottom };
        foreach (var (label, command) in choices)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => _model?.Command(command, null, null);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The Tag gives the paste mode. No tag means "merge".
    /// </summary>
    private void Paste_Click(object sender, RoutedEventArgs e)
        => Paste((sender as FrameworkElement)?.Tag as string ?? "merge");

    /// <summary>
    /// The ways to paste: keeping the formatting of where it came from, merging it with the email's, or the text alone.
    /// </summary>
    private void PasteOptions_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = BarAnchor(sender as UIElement), Placement = PlacementMode.Bottom };
        var choices = new (string Label, string How, string Icon)[]
        {
            ("Keep source formatting", "source", "\uE8C8"),
            ("Merge formatting", "merge", "\uE77F"),
            ("Keep text only", "text", "\uE8D2"),
        };
        foreach (var (label, how, icon) in choices)
        {
            // Merge is shown in bold, because it is what the Paste button itself uses.
            var item = new MenuItem
            {
                Header = label,
                Icon = new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13 },
                FontWeight = how == "merge" ? FontWeights.SemiBold : FontWeights.Normal,
            };
            item.Click += (_, _) => Paste(how);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void Paste(string how)
    {
        if (_model is null) return;
        try
        {
            // "text" skips the HTML. A fragment that comes out empty or blank falls back to plain
            // text.
            var html = how != "text" && System.Windows.Clipboard.ContainsData(DataFormats.Html)
                ? ClipboardHtml.Fragment(System.Windows.Clipboard.GetData(DataFormats.Html) as string)
                : null;
            if (!string.IsNullOrWhiteSpace(html)) _model.Command("pasteHtml", how, html);
            else if (System.Windows.Clipboard.ContainsText()) _model.Command("pasteText", null, System.Windows.Clipboard.GetText());
        }
        catch (Exception ex)
        {
            // Another program can hold the clipboard open, so reading it can throw. The paste then
            // does nothing beyond this log line.
            Logger.LogVerbose($"Could not read the clipboard: {ex.Message}");
        }
    }

    /// <summary>
    /// Puts what was copied in the editor on the clipboard, as HTML when there is any and always as plain text.
    /// </summary>
    private static void PutOnClipboard(string? html, string? text)
    {
        try
        {
            var data = new DataObject();
            if (!string.IsNullOrEmpty(html)) data.SetData(DataFormats.Html, ClipboardHtml.Wrap(html!));
            // Plain text is always set, empty when there is none.
            data.SetData(DataFormats.UnicodeText, text ?? string.Empty);
            // copy: true keeps the data on the clipboard after this program exits.
            System.Windows.Clipboard.SetDataObject(data, true);
        }
        catch (Exception ex)
        {
            Logger.LogVerbose($"Could not write to the clipboard: {ex.Message}");
        }
    }

    /// <summary>The composer's link toolbar button.</summary>
    private void LinkFormat_Click(object sender, RoutedEventArgs e)
    {
        // A ToggleButton flips itself when clicked. This puts it back to whether the cursor is on
        // a link, which is what the button shows.
        LinkFormatButton.IsChecked = _model?.IsLink;
        _browser.Send("{\"type\":\"command\",\"name\":\"askLink\"}");
    }

    /// <summary>
    /// The editor asking for a link. An existing link opens for editing; otherwise the recently visited websites are offered,
    /// with a way to type an address. Choosing one links the passage to it straight away.
    /// </summary>
    private async void AskForLink(string text, string? href)
    {
        // An existing link skips the recent websites and opens for editing.
        if (!string.IsNullOrEmpty(href)) { OpenLinkPopup(text, href); return; }

        var ours = Mouse.OverrideCursor is null;
        if (ours) Mouse.OverrideCursor = Cursors.Wait;
        IReadOnlyList<RecentWebsite> recent = Array.Empty<RecentWebsite>();
        try { recent = await Task.Run(() => RecentWebsites.Read(12)); }
        catch (Exception ex) { Logger.LogError("Could not read the recently visited websites.", ex); }
        finally { if (ours && Mouse.OverrideCursor == Cursors.Wait) Mouse.OverrideCursor = null; }

        // With no recent websites, this goes straight to the address popup.
        if (recent.Count == 0) { OpenLinkPopup(text, href); return; }

        bool chosen = false;
        var menu = new ContextMenu
        {
            PlacementTarget = BarAnchor(LinkFormatButton),
            Placement = PlacementMode.Bottom,
            MaxHeight = 620,
        };
        // If the menu closes with nothing picked, the caret goes back to the editor. chosen is set
        // before the popup opens, so closing the menu does not pull focus away from the link
        // popup.
        menu.Closed += (_, _) => { if (!chosen) _browser.FocusEditor(); };
        Add(menu, "Type an address…", () => { chosen = true; OpenLinkPopup(text, href); });
        menu.Items.Add(new MenuItem { Header = "Recent websites", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        foreach (var page in recent)
        {
            var item = new MenuItem
            {
                Header = new TextBlock { Text = page.Title, MaxWidth = 340, TextTrimming = TextTrimming.CharacterEllipsis },
                InputGestureText = page.Site,
                ToolTip = page.Url,
                Icon = new TextBlock { Text = "\uE774", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13,
                    Foreground = Brushes.SteelBlue, VerticalAlignment = VerticalAlignment.Center },
            };
            item.Click += (_, _) =>
            {
                chosen = true;
                // With nothing selected, the page title becomes the linked text.
                _model?.Command("link", page.Url, string.IsNullOrEmpty(text) ? page.Title : text);
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void OpenLinkPopup(string? text, string? href)
    {
        LinkAddressBox.Text = string.IsNullOrEmpty(href) ? "https://" : href;
        LinkTextBox.Text = text ?? string.Empty;
        //The text to show can only be typed when nothing was selected and it is not an existing link.
        LinkTextBox.IsEnabled = string.IsNullOrEmpty(text) && string.IsNullOrEmpty(href);
        UnlinkButton.Visibility = string.IsNullOrEmpty(href) ? Visibility.Collapsed : Visibility.Visible;
        LinkProblem.Visibility = Visibility.Collapsed;
        LinkPopup.PlacementTarget = BarAnchor(LinkFormatButton);
        LinkPopup.IsOpen = true;
        // Queued at Input priority so that the popup is open before focus moves into it.
        Dispatcher.BeginInvoke(() => { LinkAddressBox.Focus(); LinkAddressBox.SelectAll(); },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// A bare email address becomes a mailto: link.
    /// </summary>
    private void LinkOk_Click(object sender, RoutedEventArgs e)
    {
        var address = (LinkAddressBox.Text ?? string.Empty).Trim();
        if (address.IndexOf('@') > 0 && !address.Contains(':')) address = "mailto:" + address;
        //Only an address that is safe to click.
        if (MailComposeHtml.SafeHref(address) is null) { LinkProblem.Visibility = Visibility.Visible; return; }
        LinkPopup.IsOpen = false;
        _model?.Command("link", address, LinkTextBox.Text);
    }

    private void Unlink_Click(object sender, RoutedEventArgs e)
    {
        LinkPopup.IsOpen = false;
        _model?.Command("unlink", null, null);
    }

    private void LinkCancel_Click(object sender, RoutedEventArgs e)
    {
        LinkPopup.IsOpen = false;
        _browser.FocusEditor();
    }

    private void LinkPopup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) { LinkOk_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Escape) { LinkCancel_Click(sender, e); e.Handled = true; }
    }

    private void Composer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Exactly Ctrl, so Ctrl+Shift+Enter does not send. As a Preview handler, this runs before
        // the focused control sees the key.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.Return) { Send_Click(this, new RoutedEventArgs()); e.Handled = true; }
        else if (e.Key == Key.O) { Browse(); e.Handled = true; }
    }

    /// <summary>
    /// Returns the item so callers can add a tooltip, an icon or shortcut text.
    /// </summary>
    private static MenuItem Add(ContextMenu menu, string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
        return item;
    }

    private static DateTime NextWorkingDay(DateTime day)
    {
        var next = day.AddDays(1);
        while (next.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) next = next.AddDays(1);
        return next;
    }

    private static string Shorten(string text)
    {
        text = (text ?? string.Empty).Trim();
        // Texts of 26 characters or fewer are kept whole. A longer one is cut to 25 plus "…", so
        // the result is never over 26.
        return text.Length <= 26 ? text : text.Substring(0, 25) + "…";
    }

    /// <summary>Draws the editor's page to a picture, for the tests.</summary>
    internal void CapturePage(string path) => _browser.CapturePage(path);

    /// <summary>Puts a passage through clean-on-paste, the way a paste would, so what comes out can be inspected.</summary>
    internal void PasteForTest(string html) => _browser.PasteForTest(html);

    /// <summary>Types text into the editor, for the tests.</summary>
    internal void TypeForTest(string text) => _browser.TypeForTest(text);

    /// <summary>Chooses an entry in the mention list, for the tests.</summary>
    internal void ChooseMentionForTest(string index) => _browser.ChooseMentionForTest(int.Parse(index, CultureInfo.InvariantCulture));
}

/*
 * Handles card-level editing and placement on the agenda window's task board. It parses and
 * commits durations and titles, formats cards for CSV, Markdown and clipboard export, keeps
 * selection and scrolling sensible after cards move or disappear, and reveals a requested task by
 * lifting narrowing settings one stage at a time. Edits run through TaskCommands inside a
 * ReplanCoordinator suspension scope. The board view model then re-places the card, and
 * HandlePlacementChange or TryRestoreSelection decides which list box item ends up selected.
 * Selection memory lives in _lastSelectedIndices, keyed by column and group, and restores skip any
 * card in _selectionContextCards. Follow-up UI work is queued on the Dispatcher at Background or
 * Loaded priority so it runs after pending layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Application = System.Windows.Application;
using CoreWebView2Cookie = Microsoft.Web.WebView2.Core.CoreWebView2Cookie;
using Outlook = Microsoft.Office.Interop.Outlook;
using ListBox = System.Windows.Controls.ListBox;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WinUserControl = System.Windows.Controls.UserControl;
using WpfPoint = System.Windows.Point;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.IO.Path;
using MyPA.Agenda;
using MyPA.Tasks;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
        /// <summary>
        /// Accepts three forms: blank text as zero minutes, a bare non-negative integer as minutes,
        /// or number-unit pairs optionally joined by "and". Any other leftover text fails.
        /// Examples: "45" gives 45; "1h 30m" gives 60 + 30 = 90; "1.5 hours and 10 min" gives 90 +
        /// 10 = 100; "2 days" has no match and fails; "-5" fails both paths because the regex has
        /// no sign.
        /// </summary>
        private bool TryParseDurationInput(string input, out int minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(input)) {
                return true;
            }

            string trimmed = input.Trim();
            // A negative integer is not rejected here; it falls through to the regex, which finds
            // no unit and returns false.
            if (int.TryParse(trimmed, out int directMinutes) && directMinutes >= 0)
            {
                minutes = directMinutes;
                return true;
            }

            // The value allows one decimal part separated by '.' or ','. Longer unit spellings
            // come before shorter ones in the alternation, so "hours" is consumed whole rather
            // than matching "h" and leaving "ours" behind as unrecognised text.
            Regex durationRegex = new Regex(@"(?<value>\d+(?:[\.,]\d+)?)\s*(?<unit>hours?|hrs?|hr|h|minutes?|mins?|min|m)", RegexOptions.IgnoreCase);
            MatchCollection matches = durationRegex.Matches(trimmed);
            if (matches.Count == 0) {
                return false;
            }

            double totalMinutes = 0;
            foreach (Match match in matches) {
                string valuePart = match.Groups["value"].Value;
                // Tries the current culture first, so in a comma-decimal culture "1,5h" reads as
                // 1.5 hours (90 minutes). If that fails, the invariant culture reads '.' as the
                // decimal point. NumberStyles.Float does not allow thousands separators.
                bool parsed = double.TryParse(valuePart, NumberStyles.Float, CultureInfo.CurrentCulture, out double amount) ||
                              double.TryParse(valuePart, NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
                if (!parsed) {
                    return false;
                }

                // Every unit alternative starts with h or m, so hours are multiplied by 60 and all
                // other units are added as minutes.
                string unit = match.Groups["unit"].Value.ToLowerInvariant();
                if (unit.StartsWith("h")) {
                    totalMinutes += amount * 60.0;
                } else if (unit.StartsWith("m")) {
                    totalMinutes += amount;
                } else {
                    return false;
                }
            }

            // After removing the matched pairs and any standalone word "and", only whitespace may
            // remain. "1h or 2m" leaves "or", "1h, 30m" leaves ",", and "5 mo" leaves "o", so each
            // of these fails.
            string remaining = durationRegex.Replace(trimmed, string.Empty);
            remaining = Regex.Replace(remaining, @"(?i)\b(and)\b", string.Empty).Trim();
            if (remaining.Length > 0) {
                return false;
            }

            // Rounds half away from zero: "0.5 min" gives 1, "1.25 min" gives 1, and "0.75 h"
            // gives 45.
            minutes = (int)Math.Round(totalMinutes, MidpointRounding.AwayFromZero);
            minutes = Math.Max(0, minutes);
            return true;
        }

        /// <summary>
        /// Returns true only when the stored duration actually changed. If the parsed current
        /// DurationText equals the requested value, it returns false without calling TaskCommands.
        /// Negative input is treated as zero.
        /// </summary>
        private bool SetCardDuration(TaskCardViewModel card, int minutes)
        {
            if (card?.Source == null) {
                return false;
            }

            if (Planner.Singleton == null) {
                return false;
            }

            // The placement is captured before the edit so that the follow-up selection logic can
            // compare the card's old column and group with its new ones.
            TaskPlacement previousPlacement = null;
            TaskPlacement newPlacement = null;
            if (_board != null) {
                previousPlacement = _board.LocateCard(card);
            }

            int minutesValue = Math.Max(0, minutes);
            // Empty or non-integer DurationText counts as 0, so setting zero on a card that shows
            // no duration is a no-op.
            int previousDuration = ParseDurationMinutes(card.DurationText);

            if (minutesValue == previousDuration) {
                return false;
            }

            try
            {
                // The using block ends the suspension scope on every path out of it: the early
                // return, normal completion, or an exception.
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    if (!TaskCommands.SetDuration(card.Source, minutesValue))
                    {
                        return false;
                    }
                    // Zero is stored as empty text, which ParseDurationMinutes reads back as 0, so
                    // the comparison above stays consistent on the next edit.
                    card.DurationText = minutesValue > 0 ? minutesValue.ToString() : string.Empty;
                    // Cached planning flags were computed for the old duration, so they are
                    // discarded along with the card's alert state.
                    ResetPlanningStatus(card);

                    // Only a backlog card with a due date that now has a positive duration is
                    // re-placed. Every other card stays where it is, and newPlacement stays null.
                    if (minutesValue > 0 && card.HasDueDate && previousPlacement != null &&
                        previousPlacement.Column == TaskBoardColumn.Backlog && _board != null)
                    {
                        newPlacement = _board.UpdateCardPlacement(card, "", false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure from the command or the re-placement is shown to the user and reported
                // as no change. The selection handling and amber refresh below are skipped in that
                // case.
                MessageBox.Show(this, "Unable to update the time needed: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Selection, scrolling and the flash run only after the suspension scope has closed.
            if (newPlacement != null)
            {
                HandlePlacementChange(card, previousPlacement, newPlacement);
            }
            _board?.RefreshAmberStates();
            return true;
        }

        /// <summary>
        /// Marks the card's planning status unknown and drops its id from the three cached id sets,
        /// so no stale out-of-time, review or fully-scheduled state survives. A card without a
        /// source id still gets the status mark and the alert clear.
        /// </summary>
        private void ResetPlanningStatus(TaskCardViewModel card) {
            if (card == null) {
                return;
            }

            card.MarkPlanningStatusUnknown();
            string Id = card.Source?.Id;
            if (!string.IsNullOrEmpty(Id))
            {
                _cachedOutOfTimeIds.Remove(Id);
                _cachedReviewIds.Remove(Id);
                _cachedFullyScheduledIds.Remove(Id);
            }
            _board?.ClearAlertState(card);
        }

        /// <summary>
        /// For HTML, the same content is written both as CF_HTML and as Unicode text, so plain-text
        /// targets receive the raw markup. With copy: true the data remains on the clipboard after
        /// the application exits. A null format falls back to Clipboard.SetText's default.
        /// </summary>
        private static void PutOnClipboard(string content, TextDataFormat? preferredFormat)
        {
            if (preferredFormat == TextDataFormat.Html)
            {
                DataObject dataObject = new DataObject();
                dataObject.SetData(DataFormats.Html, BuildHtmlClipboardPayload(content));
                dataObject.SetData(DataFormats.UnicodeText, content);
                Clipboard.SetDataObject(dataObject, copy: true);
            }
            else if (preferredFormat.HasValue)
            {
                Clipboard.SetText(content, preferredFormat.Value);
            }
            else
            {
                Clipboard.SetText(content);
            }
        }

        /// <summary>
        /// CF_HTML needs a header of byte offsets counted in UTF-8. Each field is a fixed ten
        /// digits wide, so the header length is measured once with zeros: 13 + 22 + 20 + 26 + 24 =
        /// 105. For the fragment "&lt;b&gt;Hi&lt;/b&gt;", StartFragment = 105 + 12 + 20 = 137,
        /// EndFragment = 137 + 9 = 146, and EndHTML = 105 + 73 = 178.
        /// </summary>
        private static string BuildHtmlClipboardPayload(string htmlFragment)
        {
            string fragment = htmlFragment ?? string.Empty;

            const string StartHtmlMarker  = "<html><body>";
            const string EndHtmlMarker    = "</body></html>";
            const string StartFragment    = "<!--StartFragment-->";
            const string EndFragment      = "<!--EndFragment-->";

            string htmlContent = StartHtmlMarker + StartFragment + fragment + EndFragment + EndHtmlMarker;

            // The header is pure ASCII, so its character length equals its byte length.
            int headerLength   = string.Format("Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n", 0, 0, 0, 0).Length;
            int startFragment  = headerLength + System.Text.Encoding.UTF8.GetByteCount(StartHtmlMarker + StartFragment);
            int endFragment    = startFragment + System.Text.Encoding.UTF8.GetByteCount(fragment);
            int endHtml        = headerLength + System.Text.Encoding.UTF8.GetByteCount(htmlContent);

            return string.Format(
                "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n",
                headerLength, endHtml, startFragment, endFragment) + htmlContent;
        }

        /// <summary>
        /// Reads the column from the sender's Tag. On failure the out value is Backlog and the
        /// method returns false, so callers must check the result.
        /// </summary>
        private bool TryGetColumnFromMenuSource(object sender, out TaskBoardColumn column)
        {
            if (sender is FrameworkElement element && element.Tag is TaskBoardColumn parsedColumn) {
                {
                    column = parsedColumn;
                    return true;
                }
            }

            column = TaskBoardColumn.Backlog;
            return false;
        }

        /// <summary>
        /// Includes cards that are currently hidden, because visibleOnly is false.
        /// </summary>
        private IEnumerable<TaskCardViewModel> GetColumnCards(TaskBoardColumn column) {
            return _board.GetCardsForColumn(column, visibleOnly: false);
        }

        /// <summary>
        /// The Scheduled and In Progress columns come back as the board's labelled due-date groups.
        /// Every other column becomes a single section with an empty label that holds every card in
        /// it.
        /// </summary>
        private IEnumerable<(string GroupLabel, IEnumerable<TaskCardViewModel> Cards)> GetColumnSections(TaskBoardColumn column)
        {
            switch (column)
            {
                case TaskBoardColumn.Scheduled:
        	    return _board.GetGroupSections(TaskBoardColumn.Scheduled);
                case TaskBoardColumn.InProgress:
             	    return _board.GetGroupSections(TaskBoardColumn.InProgress);
                default:
                    return new (string, IEnumerable<TaskCardViewModel>)[]
                    {
                        (string.Empty, _board.GetEveryCardForColumn(column))
                    };
            }
        }

        /// <summary>
        /// Any column value not listed here gets an empty header.
        /// </summary>
        private string GetColumnHeader(TaskBoardColumn column)
        {
            switch (column)
            {
                case TaskBoardColumn.Backlog:
                    return _board.BacklogHeaderText;
                case TaskBoardColumn.Scheduled:
                    return _board.ScheduledHeaderText;
                case TaskBoardColumn.InProgress:
                    return _board.InProgressHeaderText;
                case TaskBoardColumn.Waiting:
                    return _board.WaitingHeaderText;
                case TaskBoardColumn.Done:
                    return _board.DoneHeaderText;
            }

            return string.Empty;
        }

        /// <summary>
        /// Task and mail items are read through their typed interfaces. Any other Outlook item
        /// falls back to a late-bound EntryID lookup; a missing member or COM failure, or a
        /// non-string result, yields null.
        /// </summary>
        private static string GetItemEntryId(object outlookItem)
        {
            if (outlookItem == null)
            {
                return null;
            }

            if (outlookItem is Outlook.TaskItem task) {
                return task.EntryID;
            }
            if (outlookItem is Outlook.MailItem mail) {
                return mail.EntryID;
            }

            try
            {
                dynamic dynamicItem = outlookItem;
                return dynamicItem.EntryID as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the source task's estimate rather than DurationText. A null card or source makes
        /// the lifted comparison false, which gives an empty string.
        /// </summary>
        private static string FormatDuration(TaskCardViewModel card) {
            
            if (card?.Source?.EstimatedMinutes > 0) {
                return card.DurationLabel;
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the day and the current culture's abbreviated month name, for example "5 Mar". A
        /// null date gives an empty string.
        /// </summary>
        private static string FormatExportDate(DateTime? date) => date?.ToString("d MMM") ?? string.Empty;

        /// <summary>
        /// Priority 0 maps to Low and 2 to High; any other value, including 1, maps to Medium.
        /// </summary>
        private static string FormatExportPriority(TaskCardViewModel card)
        {
            if (card == null)
                return string.Empty;

            return card.Priority switch
            {
                0 => "Low",
                2 => "High",
                _ => "Medium"
            };
        }

        /// <summary>
        /// Reads the card's DurationText. Text that is not an integer, or is zero or negative,
        /// exports as an empty cell.
        /// </summary>
        private static string FormatDurationMinutes(TaskCardViewModel card)
        {
            if (card == null)
                return string.Empty;

            string text = card.DurationText?.Trim();
            if (!int.TryParse(text, out int minutes) || minutes <= 0)
                return string.Empty;

            // Keep spreadsheet-friendly numeric value for import/export workflows.
            return minutes.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quotes are doubled first. The field is then wrapped in quotes only if it contains a
        /// comma, quote, CR or LF, so He said "hi" becomes "He said ""hi""" while plain text passes
        /// through unchanged.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            if (value == null)
                return string.Empty;

            string escaped = value.Replace("\"", "\"\"");
            bool needsQuotes = escaped.Contains(',') || escaped.Contains('"') || escaped.Contains('\n') || escaped.Contains('\r');
            return needsQuotes ? $"\"{escaped}\"" : escaped;
        }

        /// <summary>
        /// Prepares text for a Markdown table cell. Pipes are escaped, and every line ending
        /// becomes &lt;br/&gt; so multi-line text stays on one row. CRLF is normalised before lone
        /// CR, so each CRLF produces one break rather than two.
        /// </summary>
        private static string EscapeMarkdown(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            return value.Replace("|", "\\|").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br/>");
        }

        /// <summary>
        /// Every path leaves the card out of title-edit mode, whether the edit was saved,
        /// abandoned, rejected or failed.
        /// </summary>
        private void CommitTitleEdit(TextBox textBox)
        {
            if (textBox?.Tag is not TaskCardViewModel card)
            {
                return;
            }

            // During a refresh, or on a read-only title, the typed text is discarded.
            if (_isRefreshing || card.IsTitleReadOnly)
            {
                card.IsTitleEditing = false;
                return;
            }

            if (Planner.Singleton == null)
            {
                card.IsTitleEditing = false;
                return;
            }

            string newTitle = textBox.Text ?? string.Empty;
            // The comparison is ordinal, so a change in letter case alone still counts as an edit.
            if (string.Equals(newTitle, card.Title, StringComparison.Ordinal))
            {
                card.IsTitleEditing = false;
                return;
            }

            try
            {
                using (ReplanCoordinator.SuspendReplanning(false))
                {
                    // The card's title is updated and the card re-placed only when SetTitle
                    // reports success; otherwise the card keeps its old title.
                    if (TaskCommands.SetTitle(card.Source, newTitle))
                    {
                        card.Title = newTitle;
                        _board.UpdateCardPlacement(card, "", false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached both after an unsuccessful SetTitle and after an exception, so edit mode
                // is always cleared.
                MessageBox.Show(this, "Unable to update title: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            card.IsTitleEditing = false;
        }

        /// <summary>
        /// Enter commits the duration, then clears keyboard focus, which raises focus-loss events.
        /// The suppression flag is set before that happens and is lowered by a Background-priority
        /// callback that is queued afterwards.
        /// </summary>
        private void DurationTextBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return && sender is TextBox textBox) {
                e.Handled = true;
                _suppressDurationLostFocusCommit = true;
                CommitDurationEdit(textBox);
                Keyboard.ClearFocus();
                Dispatcher.BeginInvoke(new Action(() => { _suppressDurationLostFocusCommit = false; }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Mirrors the duration handler, using its own suppression flag for the title box.
        /// </summary>
        private void TitleEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender is TextBox textBox)
            {
                e.Handled = true;
                _suppressTitleLostFocusCommit = true;
                CommitTitleEdit(textBox);
                Keyboard.ClearFocus();
                Dispatcher.BeginInvoke(new Action(() => { _suppressTitleLostFocusCommit = false; }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Deferred to Background priority so the Done list has had a chance to show the card. If
        /// no container exists even after a forced layout pass, the filter and amber refresh run at
        /// once without animation.
        /// </summary>
        private void BeginFadeOutForCompletedCard(TaskCardViewModel card)
        {
            if (card == null) {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (DoneListBox == null)
                {
                    _board.ApplyAlertFilter(card);
                    _board.RefreshAmberStates();
                    return;
                }
                ListBoxItem container = DoneListBox.ItemContainerGenerator.ContainerFromItem(card) as ListBoxItem;
                if (container == null)
                {
                    DoneListBox.UpdateLayout();
                    container = DoneListBox.ItemContainerGenerator.ContainerFromItem(card) as ListBoxItem;
                }

                if (container == null) {
                    _board.ApplyAlertFilter(card);
                    _board.RefreshAmberStates();
                    return;
                }

                // FillBehavior.Stop returns the opacity to its base value when the 300 ms fade
                // ends. The Completed handler sets full opacity and only then applies the alert
                // filter and amber refresh.
                DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300))
                {
                    FillBehavior = FillBehavior.Stop
                };
                fadeOut.Completed += (_, _) =>
                {
                    container.Opacity = 1;
                    _board.ApplyAlertFilter(card);
                    _board.RefreshAmberStates();
                };
                container.BeginAnimation(OpacityProperty, fadeOut);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Reads only plain integers: "1h" or an empty string gives 0, and a negative value is
        /// clamped to 0.
        /// </summary>
        private static int ParseDurationMinutes(string durationText)
        {
            if (string.IsNullOrWhiteSpace(durationText)) {
                return 0;
            }

            if (!int.TryParse(durationText, out int minutes)) {
                return 0;
            }

            return Math.Max(0, minutes);
        }

        /// <summary>
        /// During a bulk update, the request is kept in the single _deferredSettle slot, so a later
        /// call replaces an earlier one. This happens before the null check on newPlacement. If the
        /// card stays in the same column and group, the remembered selection is restored instead;
        /// otherwise the card is selected in its new list, optionally scrolled to, and flashed.
        /// </summary>
        private void HandlePlacementChange(TaskCardViewModel card, TaskPlacement previousPlacement, TaskPlacement newPlacement, bool scrollToCard = true)
        {
            if (card == null) {
                return;
            }

            if (_board != null && _board.IsBulkUpdating) {
                // Defer rather than drop while a bulk update is running.
                _deferredSettle = new DeferredSettle(card, previousPlacement, scrollToCard);
                return;
            }

            if (newPlacement == null) {
                return;
            }

            if (previousPlacement != null &&
                previousPlacement.Column == newPlacement.Column &&
                previousPlacement.Group == newPlacement.Group &&
                TryRestoreSelection(previousPlacement, scrollToCard)) {
                return;
            }

            ListBox targetListBox = FindListBoxForPlacement(newPlacement);
            if (targetListBox == null) {
                return;
            }

            targetListBox.SelectedItem = card;
            if (scrollToCard) {
                ScrollIntoViewOnceLaidOut(targetListBox, card, focus: false);
            }
            FlashCard(card);
        }

        /// <summary>
        /// Scrolls to an item after pending layout (container realization) completes.
        /// <paramref name="focus"/> additionally focuses the container once it is laid out.
        /// </summary>
        private void ScrollIntoViewOnceLaidOut(ListBox listBox, object item, bool focus = false)
        {
            if (listBox == null || item == null)
            {
                return;
            }

            Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(() =>
                {
                    // The item may have left the list between scheduling and running, for example
                    // after a refresh.
                    if (!listBox.Items.Contains(item))
                    {
                        return;
                    }

                    listBox.ScrollIntoView(item);
                    // ScrollIntoView realises the container first, so the focus lookup can find
                    // it.
                    if (focus &&
                        listBox.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem itemContainer)
                    {
                        itemContainer.Focus();
                    }
                }));
        }

        /// <summary>
        /// Returns false only when there is no previous placement, no context cards or no list box.
        /// Otherwise it returns true, even when nothing could be selected. A saved index for the
        /// column and group takes precedence over the placement's own index.
        /// </summary>
        private bool TryRestoreSelection(TaskPlacement previousPlacement, bool scrollToSelection = true)
        {
            if (previousPlacement == null ||
                _selectionContextCards == null ||
                _selectionContextCards.Count == 0) {
                return false;
            }

            ListBox listBox = FindListBoxForPlacement(previousPlacement);
            if (listBox == null) {
                return false;
            }

            PlacementKey key = new PlacementKey(previousPlacement.Column, previousPlacement.Group);
            int referenceIndex = previousPlacement.Index;
            if (_lastSelectedIndices.TryGetValue(key, out int savedIndex) && savedIndex >= 0) {
                referenceIndex = savedIndex;
            }

            object candidate = FindNearestSelectableItem(listBox, referenceIndex, _selectionContextCards);

            // While SelectedItem changes, unforced snapshot updates are ignored so selection
            // handlers cannot overwrite the record. The forced calls record the final outcome. The
            // previous flag value is restored in finally, so nested calls keep working.
            bool previousSuppressed = _suppressSelectionSnapshotUpdates;
            _suppressSelectionSnapshotUpdates = true;
            try {
                if (candidate is TaskCardViewModel card) {
                listBox.SelectedItem = card;
                    if (scrollToSelection) {
                        ScrollIntoViewOnceLaidOut(listBox, card, focus: true);
                    }
                    RecordSelectionSnapshot(key, listBox.Items.IndexOf(card), force: true);
                } else {
                    listBox.SelectedItem = null;
                    if (scrollToSelection && listBox.Items.Count > 0) {
                        // Clamping example: a reference index of 7 in a list of 3 items scrolls to
                        // index 2.
                        int clampedIndex = Math.Max(0, Math.Min(referenceIndex, listBox.Items.Count - 1));
                        ScrollIntoViewOnceLaidOut(listBox, listBox.Items[clampedIndex], focus: false);
                    }
                    // With nothing selectable, the remembered index for this column and group is
                    // removed.
                    RecordSelectionSnapshot(key, index: -1, force: true);
                }
            } finally {
                _suppressSelectionSnapshotUpdates = previousSuppressed;
            }

            return true;
        }

        /// <summary>
        /// Searches outward from the clamped start, checking the lower side first at each distance.
        /// Starting at 4 in 10 items, the order is 4, 3, 5, 2, 6, 1, 7, 0, 8, 9. The loop ends once
        /// both directions run out, and returns null if every item was rejected.
        /// </summary>
        private static object FindNearestSelectableItem(ListBox listBox, int referenceIndex, HashSet<TaskCardViewModel> excluded) {
            if (listBox == null) {
                return null;
            }

            int Count = listBox.Items.Count;
            if (Count == 0) {
                return null;
            }

            int clampedStart = Math.Max(0, Math.Min(referenceIndex, Count - 1));
            object candidate = TryGetCandidate(listBox, clampedStart, excluded);
            if (candidate != null) {
                return candidate;
            }

            for (int offset = 1; clampedStart - offset >= 0 || clampedStart + offset < Count; offset++) {
                if (clampedStart - offset >= 0) {
                    candidate = TryGetCandidate(listBox, clampedStart - offset, excluded);
                    if (candidate != null) {
                        return candidate;
                    }
                }

                if (clampedStart + offset < Count) {
                    candidate = TryGetCandidate(listBox, clampedStart + offset, excluded);
                    if (candidate != null) {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Out-of-range indexes give null. Cards are rejected when they are excluded or not
        /// Visible; items that are not cards are returned unchanged.
        /// </summary>
        private static object TryGetCandidate(ListBox listBox, int index, HashSet<TaskCardViewModel> excluded) {
            if (index < 0 || index >= listBox.Items.Count) {
                return null;
            }

            object candidate = listBox.Items[index];
            if (candidate is TaskCardViewModel card) {
                if (excluded != null && excluded.Contains(card)) {
                    return null;
                }

                if (card.CardVisibility != Visibility.Visible) {
                    return null;
                }
            }

            return candidate;
        }

        /// <summary>
        /// The reveal is queued at Loaded priority, after the board-heavy view change and any
        /// pending layout.
        /// </summary>
        internal void ShowTaskInBoard(OutlookTask task)
        {
            if (task == null || string.IsNullOrEmpty(task.Id))
                return;

            _viewModel.IsBoardHeavy = true;

            Dispatcher.BeginInvoke(
                new Action(() => RevealCardForTask(task.Id)),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Progressively re-runs a deep-link's resolution as each piece of narrowing is
        /// lifted: accounts → filters/search → timeframe. Each retry is deferred to the
        /// Loaded priority, and a step only happens when the task is not locatable, so a
        /// fully visible board resolves at the first pass.
        /// </summary>
        private async void RevealCardForTask(string taskId, RevealWidening widened = RevealWidening.None)
        {
            try
            {
                TaskPlacement placement = _board.LocateTask(taskId);

                // Each stage runs only if an earlier pass has not already done it. A widening
                // method returns false when it changes nothing, so the same pass moves straight on
                // to the next stage.
                if (placement == null && widened < RevealWidening.Accounts && WidenToAllAccounts())
                {
                    Dispatcher.BeginInvoke(
                        new Action(() => RevealCardForTask(taskId, RevealWidening.Accounts)),
                        DispatcherPriority.Loaded);
                    return;
                }

                if (placement == null && widened < RevealWidening.Filters && ClearNarrowingFilters())
                {
                    Dispatcher.BeginInvoke(
                        new Action(() => RevealCardForTask(taskId, RevealWidening.Filters)),
                        DispatcherPriority.Loaded);
                    return;
                }

                // The method is async void, so the await sits inside the try, which logs any
                // failure instead of letting it escape.
                if (placement == null && widened < RevealWidening.Timeframe &&
                    await WidenDoneTimeframeAsync())
                {
                    Dispatcher.BeginInvoke(
                        new Action(() => RevealCardForTask(taskId, RevealWidening.Timeframe)),
                        DispatcherPriority.Loaded);
                    return;
                }

                if (placement == null)
                {
                    Logger.LogVerbose("Task Board: task " + taskId + " is not on the board with every filter cleared.");
                    return;
                }

                // A collapsed column is expanded directly rather than counted as a widening level.
                if (IsColumnCollapsed(placement.Column))
                {
                    // The re-run keeps the current widening level, so the stages already passed
                    // are not repeated.
                    SetColumnCollapsed(placement.Column, false);
                    Dispatcher.BeginInvoke(
                        new Action(() => RevealCardForTask(taskId, widened)),
                        DispatcherPriority.Loaded);
                    return;
                }

                ListBox listBox = FindListBoxForPlacement(placement);
                if (listBox == null)
                    return;

                // An index outside the list's current items ends the reveal without selecting
                // anything.
                if (placement.Index < 0 || placement.Index >= listBox.Items.Count)
                    return;

                TaskCardViewModel card = listBox.Items[placement.Index] as TaskCardViewModel;
                if (card == null)
                    return;

                listBox.SelectedItem = card;
                // Forcing layout first means the scroll works against the list's current items and
                // containers.
                listBox.UpdateLayout();
                listBox.ScrollIntoView(card);
                FlashCard(card);
            }
            catch (Exception ex)
            {
                Logger.LogError("Task Board: could not reveal the task.", ex);
            }
        }

        /// <summary>
        /// Steps for <see cref="RevealCardForTask"/>: each marks one more narrowing as lifted.
        /// Account and filter clears are synchronous; the timeframe step awaits a reload.
        /// </summary>
        private enum RevealWidening
        {
            /// <summary>
            /// The values increase in stage order, and RevealCardForTask relies on that for its
            /// less-than comparisons.
            /// </summary>
            None = 0,
            Accounts = 1,
            Filters = 2,
            Timeframe = 3
        }

        /// <summary>
        /// Resets the category to its "All" option, the alert filter to All mode, and the search
        /// text to empty. It returns true if any of these changed, and refreshes the filter
        /// highlights only in that case.
        /// </summary>
        private bool ClearNarrowingFilters()
        {
            if (_board == null)
                return false;

            bool changed = false;

            CategoryOption allCategory = _board.Categories?.FirstOrDefault(c => c.IsAll);
            if (allCategory != null && !Equals(_board.SelectedCategory, allCategory))
            {
                // The flag is held only during the assignment and reset in finally; the category
                // filter is then applied explicitly, exactly once.
                _suppressFilterReapply = true;
                try
                {
                    _board.SelectedCategory = allCategory;
                }
                finally
                {
                    _suppressFilterReapply = false;
                }
                _board.ApplyCategoryFilter();
                UpdateCategoryMenuOptions(_cachedCategoryBrushes, _board.SelectedAccount?.EntryId, _board.SelectedAccount?.IsAll == false);
                changed = true;
            }

            TaskBoardViewModel.AlertFilterOption allAlerts = _board.AlertFilters?.FirstOrDefault(
                f => f.Mode == AlertFilterMode.All);
            if (allAlerts != null && !Equals(_board.SelectedAlertFilter, allAlerts))
            {
                _board.SelectedAlertFilter = allAlerts;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(_board.SearchText) ||
                !string.IsNullOrWhiteSpace(SearchTextBox?.Text))
            {
                // Stopping the debounce timer and clearing the pending text keeps a queued search
                // from running after the box has been cleared.
                _searchDebounceTimer.Stop();
                _pendingSearchText = string.Empty;
                if (SearchTextBox != null)
                {
                    // This flag is reset without a finally, unlike the category flag above.
                    _suppressSearchBoxUpdate = true;
                    SearchTextBox.Text = string.Empty;
                    _suppressSearchBoxUpdate = false;
                }
                _board.SearchText = string.Empty;
                changed = true;
            }

            if (changed)
            {
                UpdateFilterHighlights();
            }

            return changed;
        }

        /// <summary>
        /// Takes the last DoneTimeframes entry as the widest. Returns false during a refresh, when
        /// no options exist, or when the widest is already selected; otherwise it selects it and
        /// awaits a full data refresh before returning true.
        /// </summary>
        private async Task<bool> WidenDoneTimeframeAsync()
        {
            if (_board == null || _isRefreshing)
                return false;

            DoneTimeframeOption widest = _board.DoneTimeframes?.LastOrDefault();
            if (widest == null || Equals(_board.SelectedTimeframe, widest))
                return false;

            _board.SelectedTimeframe = widest;
            await RefreshDataAsync(true, null, false);
            return true;
        }

        private bool WidenToAllAccounts()
        {
            // Returns false when there is no "All" account option or it is already selected.
            AccountOption allAccounts = _board?.Accounts?.FirstOrDefault(a => a.IsAll);
            if (allAccounts == null || Equals(_board.SelectedAccount, allAccounts))
                return false;

            // Through the combo when it has loaded, so its selection and the re-filter
            // stay coherent; direct otherwise.
            if (accountCombo != null)
            {
                accountCombo.SelectedItem = allAccounts;
            }
            else
            {
                _board.SelectedAccount = allAccounts;
            }
            return true;
        }

        /// <summary>
        /// Setting the flag to false and then true guarantees a false-to-true transition even if
        /// the card is already highlighted. After 600 ms the continuation runs on the thread pool
        /// and marshals back to the UI thread to clear the highlight, unless the dispatcher is
        /// shutting down.
        /// </summary>
        private void FlashCard(TaskCardViewModel card)
        {
            if (card == null) {
                return;
            }

            card.IsHighlighted = false;
            card.IsHighlighted = true;

            Task.Delay(600).ContinueWith(_ =>
            {
                if (!Dispatcher.HasShutdownStarted) {
                    Dispatcher.Invoke(() => card.IsHighlighted = false);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Only the column decides the list box; the placement's group is ignored, so groups within
        /// one column share the same list. An unknown column gives null.
        /// </summary>
        private ListBox FindListBoxForPlacement(TaskPlacement placement)
        {
            if (placement == null) {
                return null;
            }

            return placement.Column switch
            {
                TaskBoardColumn.Backlog    => BacklogListBox,
                TaskBoardColumn.Waiting    => WaitingListBox,
                TaskBoardColumn.Done       => DoneListBox,
                TaskBoardColumn.Scheduled  => ScheduledListBox,
                TaskBoardColumn.InProgress => InProgressListBox,
                _ => null
            };
        }

        /// <summary>
        /// Hit-tests at the drag position first and falls back to the event's original source.
        /// Either way, the due group comes from the nearest enclosing ListBoxItem: a group header
        /// gives its group and a card gives its DueGroup. Anything else gives null.
        /// </summary>
        private TaskDueGroup? GetTargetDueGroup(ListBox listBox, DragEventArgs e)
        {
            if (listBox == null || e == null) {
                return null;
            }

            var hitTest = VisualTreeHelper.HitTest(listBox, e.GetPosition(listBox));
            TaskDueGroup? group = GetDueGroupFromElement(hitTest?.VisualHit);
            if (group.HasValue) {
                return group;
            }

            return GetDueGroupFromElement(e.OriginalSource as DependencyObject);
        }

        private TaskDueGroup? GetDueGroupFromElement(DependencyObject element)
        {
            if (FindAncestor<ListBoxItem>(element)?.DataContext is BoardGroupHeaderViewModel headerViewModel) {
                return headerViewModel.Group;
            }

            if (FindAncestor<ListBoxItem>(element)?.DataContext is TaskCardViewModel card) {
                return card.DueGroup;
            }

            return null;
        }

        /// <summary>
        /// A non-negative index is stored. A negative index removes the entry, so a later restore
        /// falls back to the placement's own index. Unforced calls are ignored while suppression is
        /// on.
        /// </summary>
        private void RecordSelectionSnapshot(PlacementKey key, int index, bool force = false)
        {
            if (_suppressSelectionSnapshotUpdates && !force) {
                return;
            }

            if (index >= 0) {
             _lastSelectedIndices[key] = index;
            } else {
                _lastSelectedIndices.Remove(key);
            }
        }

        /// <summary>
        /// Copies the non-null cards into a new set, so later changes to the caller's sequence do
        /// not affect it. A null sequence gives a null snapshot.
        /// </summary>
        private IDisposable BeginSelectionContext(IEnumerable<TaskCardViewModel> cards)
        {
            HashSet<TaskCardViewModel> snapshot = null;
            if (cards != null)
            {
                snapshot = new HashSet<TaskCardViewModel>(cards.Where(card => card != null));
            }
            return new SelectionContextScope(this, snapshot);
        }

        /// <summary>
        /// During a bulk update, the placements go into the single _deferredRemovalRestore slot,
        /// replacing any earlier list. Otherwise selection is restored once per column and group,
        /// and the first placement in each pair wins. For example, three removals from one
        /// Scheduled group and one from Backlog lead to two restores.
        /// </summary>
        private void RestoreSelectionAfterRemovals(IEnumerable<TaskPlacement> placements) {
            if (placements == null) {
                return;
            }

            if (_board != null && _board.IsBulkUpdating) {
                // Defer rather than drop while a bulk update is running.
                _deferredRemovalRestore = placements.Where(p => p != null).ToList();
                return;
            }

            var seen = new HashSet<PlacementKey>();
            foreach (TaskPlacement placement in placements) {
                if (placement == null) {
                    continue;
                }

                PlacementKey key = new PlacementKey(placement.Column, placement.Group);
                if (!seen.Add(key)) {
                    continue;
                }

                TryRestoreSelection(placement);
            }
        }

    }
}

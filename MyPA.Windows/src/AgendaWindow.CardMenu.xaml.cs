/*
 * Handles the agenda window's card and column menus, the card icons and a few planner events. A
 * category menu click applies one category to the selected cards once the menu has closed, with
 * replanning suspended, and reports any failures together. When the planner's categories refresh,
 * the per-account category and brush caches are rebuilt, and the category option list is replaced
 * only if it actually changed. The Done column's menu gets fresh time-frame entries each time it
 * opens. Card menu actions work on the owning list's selection plus the clicked card, run after
 * the menu closes, and release the Outlook COM objects they get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Windows;
using Inspector = Microsoft.Office.Interop.Outlook.Inspector;
using OlCategoryColor = Microsoft.Office.Interop.Outlook.OlCategoryColor;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, MyPA.Tasks.ITaskMenuHost
    {
        /// <summary>
        /// Applies the clicked option's category to the whole menu selection, or to the primary
        /// card alone when there is no selection list. The "No Category" entry has a null Name, so
        /// it is passed on as an empty string.
        /// </summary>
        private void CategoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.MenuItem item) || !(item.Tag is CategoryMenuOption option))
            {
                return;
            }

            // The selection list wins. Without one, the primary card becomes a one-item list, and
            // without either the list is empty and the click is ignored.
            var selection = _categoryMenuSelection ??
                            (_categoryMenuPrimary == null
                                ? new List<TaskCardViewModel>()
                                : new List<TaskCardViewModel> { _categoryMenuPrimary });
            if (selection.Count == 0)
            {
                return;
            }

            var plannerInstance = Planner.Singleton;
            if (plannerInstance == null)
            {
                return;
            }

            var categoryValue = option.Name ?? string.Empty;
            // The early returns above leave the event unhandled. Past this point it is handled
            // even though the real work is deferred.
            e.Handled = true;

            // Defer the mutation until the menu has fully closed.
            ContextMenuActions.RunAfterClose(sender, () =>
            {
                // Failures are gathered per task, so one bad task does not stop the rest, and they
                // are shown together at the end.
                var errors = new List<string>();
                var anyApplied = false;

                // One bulk edit: suppress replanning for the duration rather than letting every
                // per-task mutation trigger a replan pass over the selection.
                using (ReplanCoordinator.SuspendReplanning())
                using (BeginSelectionContext(selection))
                {
                    foreach (var viewModel in selection)
                    {
                        // A view model with no source task, or a null entry, is skipped without
                        // being counted as an error.
                        var task = viewModel?.Source;
                        if (task == null)
                        {
                            continue;
                        }

                        try
                        {
                            // The card's display and alert filter are updated only when
                            // SetCategory returns true. A false result leaves the card untouched
                            // and does not set anyApplied.
                            if (MyPA.Tasks.TaskCommands.SetCategory(task, categoryValue))
                            {
                                viewModel.UpdateCategory(categoryValue, _board.CategoryBrushes);
                                _board.ApplyAlertFilter(viewModel);
                                anyApplied = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }
                    }
                }

                // Runs once, after both using scopes are disposed, and only if at least one task
                // changed.
                if (anyApplied)
                {
                    _board.RefreshAmberStates();
                }

                if (errors.Count > 0)
                {
                    // One error is shown as it is. Several are joined one per line with exact
                    // duplicates removed, so three failures where two share a message give two
                    // lines.
                    var message = errors.Count == 1
                        ? errors[0]
                        : string.Join(Environment.NewLine, errors.Distinct(StringComparer.Ordinal));
                    MessageBox.Show(this,
                        $"Unable to update category: {message}",
                        "Task Board",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Posted to the window's dispatcher at Background priority, so the cache rebuild runs on
        /// the UI thread whichever thread raised the event. The event arguments are not read.
        /// </summary>
        private void Planner_CategoriesRefreshed(object sender, CategoriesRefreshedEventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                var planner = Planner.Singleton;
                if (planner == null)
                {
                    return;
                }

                // If no account ids are resolved, every cache and the menu stay as they were.
                var accountIds = ResolveCategoryAccountIds(string.Empty);
                if (accountIds.Count == 0)
                {
                    return;
                }

                var categoryCache = BoardLoader.BuildAccountCategoryCache(planner, accountIds);

                // The cache is cleared and refilled in place. A null category array becomes an
                // empty one, so readers never see null values.
                _cachedAccountCategories.Clear();
                foreach (var kv in categoryCache)
                {
                    _cachedAccountCategories[kv.Key] = kv.Value ?? Array.Empty<OutlookCategoryInfo>();
                }

                // Brush lookups ignore case, so "Red" and "red" resolve to the same brush.
                _cachedCategoryBrushes = new Dictionary<string, Brush>(
                    BoardLoader.BuildCategoryColorMap(categoryCache),
                    StringComparer.OrdinalIgnoreCase);
                // Both caches are handed to the board before RefreshCategories runs below.
                _board.SetCategoryBrushes(_cachedCategoryBrushes);
                _board.SetAccountCategories(_cachedAccountCategories);

                // The flag is true only while the categories refresh and the menu is rebuilt, and
                // the finally block clears it even if either call throws.
                _suppressFilterReapply = true;
                try
                {
                    _board.RefreshCategories();
                    UpdateCategoryMenuOptions(
                        _cachedCategoryBrushes,
                        _board.SelectedAccount?.EntryId,
                        _board.SelectedAccount?.IsAll == false);
                }
                finally
                {
                    _suppressFilterReapply = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds the category menu: "No Category" always comes first, then each distinct category
        /// name sorted by display name. The stored list and its version counter change only when
        /// the result differs from the current options.
        /// </summary>
        private void UpdateCategoryMenuOptions(
            IReadOnlyDictionary<string, Brush> categoryBrushes,
            string accountEntryId = null,
            bool activeOnlyForAccount = false)
        {
            var options = new List<CategoryMenuOption>();
            // The brush for "No Category", which also fills in for any category that has no brush.
            var noneBrush = CategoryBrushCache.TryGetValue(OlCategoryColor.olCategoryColorNone, out var cachedNone)
                ? cachedNone
                : FallbackCategoryBrush;
            options.Add(new CategoryMenuOption(null, "No Category", noneBrush));

            // An explicit account id takes precedence; otherwise the board's current account is
            // used, which may itself be null.
            var effectiveAccount = accountEntryId ?? _board.SelectedAccount?.EntryId;
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Prefer the selected account's category list; fall back to the brush map when it
            // returns nothing.
            var ordered = CategoriesForSelectedAccount(effectiveAccount).ToList();
            if (!ordered.Any() && categoryBrushes != null)
            {
                // The fallback takes every non-blank key of the brush map, each paired with its
                // own brush.
                ordered = categoryBrushes.Keys
                    .Where(key => !string.IsNullOrWhiteSpace(key))
                    .Select(key => (Name: key, Brush: categoryBrushes[key]))
                    .ToList();
            }

            // added.Add returns false for a name already seen (ignoring case), so the first
            // occurrence and its brush are kept before sorting. ["red","Blue","Red"] becomes
            // "red","Blue", which sorts to "Blue","red".
            foreach (var option in ordered
                         .Where(option => added.Add(option.Item1))
                         .OrderBy(option => option.Item1, StringComparer.CurrentCultureIgnoreCase))
            {
                // Name and display text are both the category name.
                options.Add(new CategoryMenuOption(option.Item1, option.Item1, option.Item2 ?? noneBrush));
            }

            // An identical list skips the clear and the version increment, so anything keyed on
            // _categoryMenuVersion is not rebuilt.
            if (SameCategoryOptions(_categoryMenuOptions, options))
            {
                return;
            }

            _categoryMenuOptions.Clear();
            _categoryMenuOptions.AddRange(options);
            _categoryMenuVersion++;
        }

        /// <summary>
        /// Compares the lists item by item in order, with ordinal name checks and brushes compared
        /// by reference. A new Brush object of the same colour therefore counts as a change.
        /// </summary>
        private static bool SameCategoryOptions(List<CategoryMenuOption> current, List<CategoryMenuOption> candidate)
        {
            if (current.Count != candidate.Count)
            {
                return false;
            }

            for (var i = 0; i < current.Count; i++)
            {
                var left = current[i];
                var right = candidate[i];
                if (!string.Equals(left.Name, right.Name, StringComparison.Ordinal) ||
                    !string.Equals(left.DisplayName, right.DisplayName, StringComparison.Ordinal) ||
                    !ReferenceEquals(left.Brush, right.Brush))
                {
                    return false;
                }
            }

            return true;
        }

        // Rebuild the Done column's time-frame entries each time its context menu opens.
        private void DoneColumnContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Only a ContextMenu sender is handled.
            if (!(sender is ContextMenu contextMenu))
            {
                return;
            }

            // Remove our previously injected entries.
            for (var i = contextMenu.Items.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt does not shift items not yet visited. The
                // Click handler is detached before removal so it is not attached twice over
                // repeated openings.
                if (contextMenu.Items[i] is MenuItem item && item.Tag is DoneTimeframeOption)
                {
                    item.Click -= DoneTimeframeMenuItem_Click;
                    contextMenu.Items.RemoveAt(i);
                }
                else if (contextMenu.Items[i] is Separator sep && Equals(sep.Tag, typeof(DoneTimeframeOption)))
                {
                    contextMenu.Items.RemoveAt(i);
                }
            }

            // With no time frames the menu keeps only its other items and gets no separator.
            if (_board.DoneTimeframes.Count == 0)
            {
                return;
            }

            // Entries are inserted at the top in the board's order, and the one equal to
            // SelectedTimeframe is checked.
            var insertIndex = 0;
            foreach (var option in _board.DoneTimeframes)
            {
                var menuItem = new MenuItem
                {
                    Header = option.Name,
                    Tag = option,
                    IsCheckable = true,
                    IsChecked = Equals(option, _board.SelectedTimeframe)
                };
                menuItem.Click += DoneTimeframeMenuItem_Click;
                contextMenu.Items.Insert(insertIndex++, menuItem);
            }

            // A separator is added only when other items follow. With 3 time frames and 2 existing
            // items the count is 5 > 3, so it goes in at index 3.
            if (contextMenu.Items.Count > insertIndex)
            {
                contextMenu.Items.Insert(insertIndex, new Separator { Tag = typeof(DoneTimeframeOption) });
            }
        }

        /// <summary>
        /// Choosing the time frame that is already selected does nothing. While a refresh is
        /// running, the new selection is only stored and no second refresh is started.
        /// </summary>
        private async void DoneTimeframeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is DoneTimeframeOption option))
            {
                return;
            }

            if (Equals(option, _board.SelectedTimeframe))
            {
                return;
            }

            _board.SelectedTimeframe = option;
            if (_isRefreshing)
            {
                return;
            }

            await RefreshDataAsync(true);
        }

        /// <summary>
        /// Re-posts itself to the UI thread when raised elsewhere, then handles the task as a
        /// one-item batch.
        /// </summary>
        private void QuickTaskWindow_TaskCreated(object sender, OutlookTask task)
        {
            if (task == null)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => QuickTaskWindow_TaskCreated(sender, task)));
                return;
            }

            HandleCreatedQuickTasks(new[] { task });
        }

        /// <summary>
        /// While a refresh is running, created tasks and retired ids are added to the pending lists
        /// instead of being applied now.
        /// </summary>
        private void Triage_SweepApplied(object sender, SweepsAppliedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (_isRefreshing)
            {
                if (e.Tasks.Count > 0)
                {
                    _pendingSweepTasks.AddRange(e.Tasks);
                }

                if (e.RetiredTaskIds.Count > 0)
                {
                    _pendingSweepRetirements.AddRange(e.RetiredTaskIds);
                }

                return;
            }

            ApplySweepChanges(e.Tasks, e.RetiredTaskIds);
        }

        /// <summary>
        /// Retirements are handled before creations. Empty ids are skipped, and each remaining id
        /// is removed from the cached active tasks ignoring case; the board then drops them all in
        /// one call. A null _cachedData skips only the cache step.
        /// </summary>
        private void ApplySweepChanges(IReadOnlyList<OutlookTask> created, IReadOnlyList<string> retiredTaskIds)
        {
            if (retiredTaskIds != null)
            {
                var retiredIds = new List<string>();
                foreach (var id in retiredTaskIds)
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    retiredIds.Add(id);
                    _cachedData?.ActiveTasks.RemoveAll(t =>
                        t != null && string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
                }

                _board.RemoveTasks(retiredIds);
            }

            if (created != null && created.Count > 0)
            {
                HandleCreatedQuickTasks(created);
            }
        }

        /// <summary>
        /// Acts only on elements tagged with a card. Marking the preview event handled when
        /// interaction is not allowed stops the click from reaching the icon.
        /// </summary>
        private void Icon_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is TaskCardViewModel &&
                !EnsureCardInteractionAllowed(element, e))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Toggles the thread pop-up for a card with emails; cards without emails are ignored.
        /// </summary>
        private void EmailsIcon_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element) || !(element.Tag is TaskCardViewModel card) || !card.HasEmails)
            {
                return;
            }

            e.Handled = true;

            var taskId = card.Source?.Id;
            // If the pop-up already shows this task, or ThreadPopupJustClosedFor reports it just
            // closed for it, the click keeps it closed and clears the remembered id instead of
            // reopening it.
            if (string.Equals(ThreadPopupTaskId, taskId, System.StringComparison.Ordinal) ||
                ThreadPopupJustClosedFor(taskId))
            {
                ThreadPopup.IsOpen = false;
                _threadClosedForTaskId = null;
            }
            else
            {
                ShowThreadPopup(card.Thread, CardAnchor(element));
            }
        }

        /// <summary>
        /// Click a card's contacts icon: toggle the Contacts pop-up showing just that task's
        /// contacts.
        /// </summary>
        private void ContactsIcon_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element) || !(element.Tag is TaskCardViewModel card) || card.Source == null)
            {
                return;
            }

            e.Handled = true;
            // Closes the pop-up only when it is showing exactly this one task; otherwise it is
            // reopened for this card.
            if (ContactsPopup.IsOpen && _contactsTaskIds != null && _contactsTaskIds.Count == 1 &&
                string.Equals(_contactsTaskIds[0], card.Source.Id, System.StringComparison.Ordinal))
            {
                ContactsPopup.IsOpen = false;
            }
            else
            {
                ShowAssociatedContacts(new[] { card.Source }, CardAnchor(element), true);
            }
        }

        /// <summary>The card row holding the element (selected if it wasn't), or the element itself.</summary>
        private static FrameworkElement CardAnchor(FrameworkElement element)
        {
            var listBoxItem = FindAncestor<ListBoxItem>(element);
            if (listBoxItem == null)
            {
                return element;
            }

            // Selecting the row is a side effect of computing the anchor.
            if (!listBoxItem.IsSelected)
            {
                listBoxItem.IsSelected = true;
            }

            return listBoxItem;
        }

        /// <summary>
        /// Email tasks open their latest thread message; any other task opens its Outlook item.
        /// </summary>
        private void TaskCard_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListBoxItem item) || !(item.DataContext is TaskCardViewModel card))
            {
                return;
            }

            e.Handled = true;

            if (card.IsEmailTask)
            {
                OpenLatestThreadMessage(card);
                return;
            }

            OpenCardInOutlook(card);
        }

        /// <summary>
        /// Shows a wait cursor that the finally block always resets. The Outlook inspector is
        /// displayed without being modal and is released after use. A failure is logged, not shown
        /// to the user.
        /// </summary>
        private void OpenCardInOutlook(TaskCardViewModel card)
        {
            if (card == null)
            {
                return;
            }

            var plannerInstance = Planner.Singleton;
            if (plannerInstance == null)
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                plannerInstance.TryWithTaskItem(card.Source, outlookItem =>
                {
                    Inspector inspector = null;
                    try
                    {
                        inspector = outlookItem.GetInspector;
                        inspector.Display(false);
                        // Invoke is synchronous, so the inspector is brought to front before the
                        // finally block releases it.
                        Dispatcher.Invoke(() => MyPA.Planning.InspectorActivation.BringToFront(inspector),
                            System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Could not open the card '{card.Source?.Title}' in Outlook.", ex);
                    }
                    finally
                    {
                        if (inspector != null && System.Runtime.InteropServices.Marshal.IsComObject(inspector))
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(inspector);
                        }
                    }
                });
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Returns false, with cards left null, when the sender is not a MenuItem whose
        /// CommandParameter is a card. Otherwise cards is set and the result says whether it is
        /// non-empty.
        /// </summary>
        private bool TryGetCardsFromMenuItem(object sender, out List<TaskCardViewModel> cards)
        {
            cards = null;

            if (!(sender is MenuItem menuItem) ||
                !(menuItem.CommandParameter is TaskCardViewModel primary))
            {
                return false;
            }

            cards = GetMenuSelection(menuItem, primary);
            return cards.Count > 0;
        }

        /// <summary>
        /// Returns the owning ListBox's selected cards in selection order without duplicates, then
        /// adds the primary card if it is missing. Right-clicking unselected card C while A and B
        /// are selected gives [A, B, C].
        /// </summary>
        private List<TaskCardViewModel> GetMenuSelection(MenuItem menuItem, TaskCardViewModel primary)
        {
            var results = new List<TaskCardViewModel>();
            ContextMenu contextMenu = null;

            // Use ItemsControlFromItemContainer to climb through all levels until we hit the ContextMenu.
            DependencyObject current = menuItem;
            while (current != null)
            {
                if (current is ContextMenu menu)
                {
                    contextMenu = menu;
                    break;
                }
                // A null result ends the loop with no menu, so only the primary card is returned.
                current = ItemsControl.ItemsControlFromItemContainer(current);
            }

            var target = contextMenu?.PlacementTarget;
            if (target != null)
            {
                var listBoxItem = FindAncestor<ListBoxItem>(target);
                if (listBoxItem != null)
                {
                    var owner = ItemsControl.ItemsControlFromItemContainer(listBoxItem) as ListBox;
                    if (owner != null)
                    {
                        foreach (var selected in owner.SelectedItems.OfType<TaskCardViewModel>())
                        {
                            if (selected != null && !results.Contains(selected))
                            {
                                results.Add(selected);
                            }
                        }
                    }
                }
            }

            if (results.Count == 0)
            {
                if (primary != null)
                {
                    results.Add(primary);
                }
            }
            else if (primary != null && !results.Contains(primary))
            {
                results.Add(primary);
            }

            return results;
        }

        /// <summary>
        /// Opens each resolved card in turn, each with its own wait cursor.
        /// </summary>
        private void TaskCardMenu_Open_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards))
            {
                return;
            }

            e.Handled = true;

            // Open only after the menu has closed.
            ContextMenuActions.RunAfterClose(sender, () =>
            {
                foreach (var card in cards)
                {
                    OpenCardInOutlook(card);
                }
            });
        }

        /// <summary>
        /// Reply, ReplyAll and Forward are late-bound calls on the Outlook item, and each returns
        /// the new item to display.
        /// </summary>
        private void TaskCardMenu_Reply_Click(object sender, RoutedEventArgs e)
            => HandleEmailMenuAction(sender, e, item => ((dynamic)item).Reply(), "Unable to reply to email");

        private void TaskCardMenu_ReplyAll_Click(object sender, RoutedEventArgs e)
            => HandleEmailMenuAction(sender, e, item => ((dynamic)item).ReplyAll(), "Unable to reply to email");

        private void TaskCardMenu_Forward_Click(object sender, RoutedEventArgs e)
            => HandleEmailMenuAction(sender, e, item => ((dynamic)item).Forward(), "Unable to forward email");

        private void TaskCardMenu_FindRelatedEmails_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            // Find the first card that has emails
            var card = cards.FirstOrDefault(c => c?.HasEmails == true && c.Source != null);
            if (card == null)
            {
                return;
            }

            e.Handled = true;
            // Parent is a ContextMenu only for a top-level item. For an item inside a submenu the
            // anchor is null.
            var owner = (sender as MenuItem)?.Parent as ContextMenu;
            UIElement anchor = owner?.PlacementTarget;

            // Defer opening the thread popup until the menu has closed.
            ContextMenuActions.RunAfterClose(sender, () => ShowThreadPopup(card.Thread, anchor));
        }

        /// <summary>
        /// Runs the action only on email cards. The event is marked handled before the planner
        /// check, so it stays handled even when the planner is missing.
        /// </summary>
        private void HandleEmailMenuAction(object sender, RoutedEventArgs e, Func<object, object> action, string errorPrefix)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            var emailCards = cards.Where(c => c?.IsEmailTask == true).ToList();
            if (emailCards.Count == 0)
            {
                return;
            }

            e.Handled = true;

            var plannerInstance = Planner.Singleton;
            if (plannerInstance == null)
            {
                return;
            }

            // Run after the menu has closed.
            ContextMenuActions.RunAfterClose(sender, () =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    foreach (var viewModel in emailCards)
                    {
                        plannerInstance.TryWithTaskItem(viewModel.Source, item =>
                        {
                            object response = null;
                            try
                            {
                                // The new item is displayed without being modal, and the
                                // null-conditional call skips Display when the action returns
                                // null.
                                response = action(item);
                                ((dynamic)response)?.Display(false);
                            }
                            finally
                            {
                                if (response != null && System.Runtime.InteropServices.Marshal.IsComObject(response))
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(response);
                                }
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"{errorPrefix}: {ex.Message}", "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            });
        }

        /// <summary>
        /// Hands every resolved card to DeleteCards in one call after the menu closes.
        /// </summary>
        private void TaskCardMenu_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;

            // Deleting mutates the bound collection while the menu is open — do it on close.
            ContextMenuActions.RunAfterClose(sender, () => DeleteCards(cards));
        }
    }
}

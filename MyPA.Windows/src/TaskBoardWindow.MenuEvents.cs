/*
 * Runs the task board's column menu commands, the shared task card context menu, and the mouse and
 * keyboard handling of the task list boxes. Menu items find their card through bindings to the
 * context menu's PlacementTarget.DataContext, so one menu instance can serve every card;
 * TaskCard_Loaded attaches _taskCardContextMenu to each card element. The _isDragSuppressed flag
 * is shared by the menu and mouse handlers: opening a menu sets it, closing it clears it after a
 * delay, and a button press or release resets it. A press records _dragStartPoint, and a later
 * move beyond the system drag distance starts DoDragDrop with the selected cards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MyPA.Tasks;

namespace MyPA
{
    public partial class TaskBoardWindow
    {
        /// <summary>
        /// Gives every card in a column that reports a missing duration one shared duration, picked
        /// in a dialog. The column comes from the menu item's Tag.
        /// </summary>
        private void ColumnMenu_SetMissingDuration_Click(object sender, RoutedEventArgs e)
        {
            // A sender without a TaskBoardColumn Tag is ignored, so the handler only works on
            // items built with a column in their Tag.
            if (!(sender is FrameworkElement element && element.Tag is TaskBoardColumn column))
            {
                return;
            }

            // The list is copied before the dialog opens, so the cards that get updated are the
            // ones that matched when the menu was clicked.
            var missingDurationCards = _viewModel
                .GetCardsForColumn(column)
                .Where(c => c != null && c.IsDurationMissing)
                .ToList();

            if (missingDurationCards.Count == 0)
            {
                _ = MessageBox.Show(this, "There are no visible tasks with a due date that are missing a duration.", "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog opens preset to 30 minutes.
            var defaultDuration = TimeSpan.FromMinutes(30);
            var dialog = new CustomWorkWindow(defaultDuration)
            {
                Owner = this,
                Title = "Add Durations"
            };

            // ShowDialog returns a nullable bool; both false (cancel) and null exit without
            // changing anything.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Fractional minutes are rounded with Math.Round's default banker's rounding: 12.5
            // becomes 12 and 13.5 becomes 14. Negative input is clamped to 0.
            int minutes = (int)Math.Round(dialog.CustomTime.TotalMinutes);
            if (minutes < 0)
            {
                minutes = 0;
            }

            // With no planner the chosen value is dropped silently, after the dialog has already
            // closed.
            var planner = Planner.Singleton;
            if (planner is null)
            {
                return;
            }

            // The wait cursor is cleared in the finally block, so it is reset even when an update
            // throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                foreach (var card in missingDurationCards)
                {
                    // A card that reports a missing duration but has no due date is skipped here.
                    if (!card.HasDueDate)
                    {
                        continue;
                    }

                    // The card's text changes only when the planner reports success, so card and
                    // planner stay in step. A value of 0 shows as an empty duration.
                    if (planner.UpdateTaskDuration(card.Source, minutes))
                    {
                        card.DurationText = minutes > 0
                            ? minutes.ToString()
                            : string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Cards updated before it keep their new durations
                // and later cards are left alone.
                _ = MessageBox.Show(this, "Unable to set durations: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Refresh runs after both success and failure, so the amber highlighting matches
            // whatever was actually written.
            _viewModel?.RefreshAmberStates();
        }

        /// <summary>
        /// Shifts a card's due date by a number of days (negative moves it earlier) and pulls the
        /// start date back if it would end up after the new due date. Cards without a due date or
        /// source task are ignored.
        /// </summary>
        private void ExtendCardDueDate(Planner planner, TaskCardViewModel card, int days)
        {
            if (planner is null || card?.Source is null || !card.DueDate.HasValue)
            {
                return;
            }

            // The placement is captured before any change so a later column move can be detected.
            var originalPlacement = _viewModel.LocateCard(card);
            var baseDueDate = card.DueDate;
            var updatedDueDate = baseDueDate?.AddDays(days);
            var updatedStartDate = card.StartDate;

            // Example: start on the 10th, due on the 12th, days = -3 gives a due date of the 9th.
            // The start (10th) is then after it, so the start becomes the 9th too.
            if (updatedDueDate.HasValue && updatedStartDate.HasValue && updatedStartDate.Value > updatedDueDate.Value)
            {
                updatedStartDate = updatedDueDate;
            }

            // If the planner rejects the change the card is not touched, so its dates still match
            // the stored task.
            if (!planner.UpdateTaskSchedule(card.Source, updatedStartDate, updatedDueDate))
            {
                return;
            }

            // The card is updated only after the planner accepted the new dates. Clearing
            // IsDueEditing closes any inline due-date editor.
            card.StartDate = updatedStartDate;
            card.DueDate = updatedDueDate;
            card.IsDueEditing = false;

            var updatedPlacement = _viewModel.UpdateCardPlacement(card);

            // HandlePlacementChange runs only when the card changed column. A move within the same
            // column, or a card that could not be located before or after, skips it.
            if (originalPlacement != null && updatedPlacement != null && originalPlacement.Column != updatedPlacement.Column)
            {
                HandlePlacementChange(card, originalPlacement, updatedPlacement);
            }
        }

        /// <summary>
        /// The four copy handlers differ only in the builder and label they pass to
        /// CopyColumnContent. Only the HTML variant passes an explicit TextDataFormat.
        /// </summary>
        private void ColumnMenu_CopyPlainText_Click(object sender, RoutedEventArgs e)
        {
            CopyColumnContent(sender, BuildPlainText, "plain text");
        }

        private void ColumnMenu_CopyCsv_Click(object sender, RoutedEventArgs e)
        {
            CopyColumnContent(sender, BuildCsv, "CSV");
        }

        private void ColumnMenu_CopyHtml_Click(object sender, RoutedEventArgs e)
        {
            CopyColumnContent(sender, BuildHtml, "HTML", TextDataFormat.Html);
        }

        private void ColumnMenu_CopyMarkdown_Click(object sender, RoutedEventArgs e)
        {
            CopyColumnContent(sender, BuildMarkdown, "Markdown");
        }

        /// <summary>
        /// A left click on a card's duration label switches that card into inline duration editing
        /// and focuses the editor.
        /// </summary>
        private void DurationLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is TaskCardViewModel card)
            {
                // EnsureCardInteractionAllowed can veto the click, for example depending on the
                // element and event state it inspects.
                if (!EnsureCardInteractionAllowed(element, e))
                {
                    return;
                }

                // Completed cards keep their duration read-only.
                if (card.IsCompleted)
                {
                    return;
                }

                // The text box is looked up in a dispatcher callback at Input priority, so the
                // change to IsDurationEditing has a chance to update the visual tree first.
                card.IsDurationEditing = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var container = FindAncestor<Grid>(element);
                    // If no TextBox named DurationTextBox is found, the first TextBox inside the
                    // enclosing Grid is used instead.
                    var textBox = FindVisualChild<TextBox>(container, "DurationTextBox") ?? FindVisualChild<TextBox>(container);
                    if (textBox != null)
                    {
                        _ = textBox.Focus();
                        textBox.SelectAll();
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Blocks drags for the rest of the current input processing. The reset is queued at
        /// Background priority, which is lower than Input, so mouse events already waiting still
        /// see the flag set.
        /// </summary>
        private void SuppressDragTemporarily()
        {
            _isDragSuppressed = true;
            _ = Dispatcher.BeginInvoke(new Action(() => _isDragSuppressed = false), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds the card context menu. Leaf items carry the card as CommandParameter, and email,
        /// duplicate and confirm items get their visibility or enabled state from bindings to the
        /// card's view model.
        /// </summary>
        private ContextMenu CreateTaskCardContextMenu()
        {
            var menu = new ContextMenu();
            menu.Opened += TaskCardContextMenu_Opened;
            menu.Closed += TaskCardContextMenu_Closed;
            menu.Items.Add(CreateCardMenuItem("Open", TaskCardMenu_Open_Click));
            var replyItem = CreateCardMenuItem("Reply", TaskCardMenu_Reply_Click);
            BindMenuItemVisibility(replyItem, nameof(TaskCardViewModel.EmailActionsVisibility));
            _ = menu.Items.Add(replyItem);
            var replyAllItem = CreateCardMenuItem("Reply All", TaskCardMenu_ReplyAll_Click);
            BindMenuItemVisibility(replyAllItem, nameof(TaskCardViewModel.EmailActionsVisibility));
            _ = menu.Items.Add(replyAllItem);
            var forwardItem = CreateCardMenuItem("Forward", TaskCardMenu_Forward_Click);
            BindMenuItemVisibility(forwardItem, nameof(TaskCardViewModel.EmailActionsVisibility));
            _ = menu.Items.Add(forwardItem);
            // This separator shares the email items' visibility binding, so it disappears together
            // with them.
            menu.Items.Add(CreateSeparator(nameof(TaskCardViewModel.EmailActionsVisibility)));
            menu.Items.Add(CreateCardMenuItem("Delete", TaskCardMenu_Delete_Click));
            var duplicateItem = CreateCardMenuItem("Duplicate", TaskCardMenu_Duplicate_Click);
            BindMenuItemIsEnabled(duplicateItem, nameof(TaskCardViewModel.CanDuplicate));
            _ = menu.Items.Add(duplicateItem);
            var confirmItem = CreateCardMenuItem("Confirm", TaskCardMenu_Confirm_Click);
            BindMenuItemVisibility(confirmItem, nameof(TaskCardViewModel.ConfirmMenuVisibility));
            _ = menu.Items.Add(confirmItem);
            _ = menu.Items.Add(new Separator());

            // The Category item keeps the default card binding because the SubmenuOpened handler
            // reads the card from its CommandParameter.
            var categoryItem = CreateCardMenuItem("Category", null);
            // The placeholder separator gives the item a child so WPF treats it as a submenu
            // header and raises SubmenuOpened, where the real entries are built.
            _ = categoryItem.Items.Add(new Separator());
            categoryItem.SubmenuOpened += TaskCardMenu_Category_SubmenuOpened;
            categoryItem.SubmenuClosed += TaskCardMenu_Category_SubmenuClosed;
            _ = menu.Items.Add(categoryItem);

            _ = menu.Items.Add(new Separator());
            menu.Items.Add(CreateTargetMenuItem("Target Today", TaskTargetCommand.Today));
            menu.Items.Add(CreateTargetMenuItem("Target Tomorrow", TaskTargetCommand.Tomorrow));
            menu.Items.Add(CreateTargetMenuItem("Target This Week", TaskTargetCommand.ThisWeek));
            menu.Items.Add(CreateTargetMenuItem("Target Next Week", TaskTargetCommand.NextWeek));

            // Parent items that only open submenus skip the card binding; their children carry it.
            var targetOtherMenuItem = CreateCardMenuItem("Target Other", null, bindCommandParameter: false);
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("Today and Tomorrow", TaskTargetCommand.TodayAndTomorrow));
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("This Week and Weekend", TaskTargetCommand.ThisWeekAndWeekend));
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("This Weekend", TaskTargetCommand.ThisWeekend));
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("Next Week and Weekend", TaskTargetCommand.NextWeekAndWeekend));
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("To the End of Next Week", TaskTargetCommand.EndOfNextWeek));
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("This Month", TaskTargetCommand.ThisMonth));
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("Next Month", TaskTargetCommand.NextMonth));
            targetOtherMenuItem.Items.Add(CreateTargetMenuItem("Specific Date(s) and Time...", TaskTargetCommand.SpecificDate));
            menu.Items.Add(targetOtherMenuItem);

            menu.Items.Add(new Separator());
            var moveMenuItem = CreateCardMenuItem("Move to", null, bindCommandParameter: false);
            moveMenuItem.Items.Add(CreateMoveToMenuItem("Backlog", TaskBoardColumn.Backlog));
            moveMenuItem.Items.Add(CreateMoveToMenuItem("Scheduled", TaskBoardColumn.Scheduled));
            moveMenuItem.Items.Add(CreateMoveToMenuItem("In Progress", TaskBoardColumn.InProgress));
            moveMenuItem.Items.Add(CreateMoveToMenuItem("Waiting", TaskBoardColumn.Waiting));
            moveMenuItem.Items.Add(CreateMoveToMenuItem("Done", TaskBoardColumn.Done));
            menu.Items.Add(moveMenuItem);

            // The tag lets TaskCardContextMenu_Opened find this separator and hide it together
            // with the scheduling submenus.
            menu.Items.Add(CreateSeparator(tag: "SchedulingSeparator"));

            // The string tags on these three parent items are matched in
            // TaskCardContextMenu_Opened to show or hide them per card.
            var durationMenuItem = CreateCardMenuItem("Set Duration", null, "SetDurationMenu", bindCommandParameter: false);
            // Each duration tag is a minute count as a string. Only the Custom entry uses a
            // non-numeric tag.
            durationMenuItem.Items.Add(CreateDurationMenuItem("1 min", "1"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("2 mins", "2"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("5 mins", "5"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("10 mins", "10"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("15 mins", "15"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("20 mins", "20"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("30 mins", "30"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("45 mins", "45"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("1 hour", "60"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("2 hours", "120"));
            durationMenuItem.Items.Add(CreateDurationMenuItem("Custom...", "CustomDuration"));
            menu.Items.Add(durationMenuItem);

            var intensityMenuItem = CreateCardMenuItem("Set Intensity", null, "SetIntensityMenu", bindCommandParameter: false);
            // Intensity and priority share the encoding "0", "1", "2" for Low, Medium and High.
            intensityMenuItem.Items.Add(CreateCardMenuItem("Low", TaskCardMenu_SetIntensity_Click, "0"));
            intensityMenuItem.Items.Add(CreateCardMenuItem("Medium", TaskCardMenu_SetIntensity_Click, "1"));
            intensityMenuItem.Items.Add(CreateCardMenuItem("High", TaskCardMenu_SetIntensity_Click, "2"));
            menu.Items.Add(intensityMenuItem);

            var priorityMenuItem = CreateCardMenuItem("Set Priority", null, "SetPriorityMenu", bindCommandParameter: false);
            priorityMenuItem.Items.Add(CreateCardMenuItem("Low", TaskCardMenu_SetPriority_Click, "0"));
            priorityMenuItem.Items.Add(CreateCardMenuItem("Medium", TaskCardMenu_SetPriority_Click, "1"));
            priorityMenuItem.Items.Add(CreateCardMenuItem("High", TaskCardMenu_SetPriority_Click, "2"));
            menu.Items.Add(priorityMenuItem);

            menu.Items.Add(new Separator());
            menu.Items.Add(CreateCardMenuItem("Defer to Next Working Day", TaskCardMenu_DeferNextDay_Click));
            menu.Items.Add(CreateCardMenuItem("Defer to Next Working Week", TaskCardMenu_DeferNextWeek_Click));

            return menu;
        }

        /// <summary>
        /// Creates a menu item with an optional click handler, tag and visibility binding. A null
        /// handler makes a pure submenu parent. bindCommandParameter controls whether the card is
        /// bound as CommandParameter.
        /// </summary>
        private static MenuItem CreateCardMenuItem(string header, RoutedEventHandler clickHandler, object tag = null, string visibilityPath = null, bool bindCommandParameter = true)
        {
            var item = new MenuItem
            {
                Header = header,
                Tag = tag
            };

            if (clickHandler != null)
            {
                item.Click += clickHandler;
            }

            if (bindCommandParameter)
            {
                BindMenuItemToCard(item);
            }

            if (!string.IsNullOrEmpty(visibilityPath))
            {
                BindMenuItemVisibility(item, visibilityPath);
            }

            return item;
        }

        private MenuItem CreateTargetMenuItem(string header, TaskTargetCommand command)
        {
            MenuItem item = CreateCardMenuItem(header, TaskCardMenu_Target_Click, command);
            return item;
        }

        private MenuItem CreateMoveToMenuItem(string header, TaskBoardColumn column)
        {
            MenuItem item = CreateCardMenuItem(header, TaskCardMenu_MoveTo_Click, column);
            return item;
        }

        private MenuItem CreateDurationMenuItem(string header, string tag)
        {
            MenuItem item = CreateCardMenuItem(header, TaskCardMenu_SetDuration_Click, tag);
            return item;
        }

        /// <summary>
        /// A ContextMenu is not part of the card's visual tree, so the item reaches the card
        /// through its ancestor ContextMenu's PlacementTarget. The binding resolves against
        /// whichever card the menu is currently placed on.
        /// </summary>
        private static void BindMenuItemToCard(MenuItem item)
        {
            Binding binding = new()
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ContextMenu), 1),
                Path = new PropertyPath("PlacementTarget.DataContext")
            };

            _ = BindingOperations.SetBinding(item, MenuItem.CommandParameterProperty, binding);
        }

        /// <summary>
        /// Binds Visibility straight to a card property with no converter, so the property at
        /// propertyPath must itself be a Visibility. An empty path leaves the element always
        /// visible.
        /// </summary>
        private static void BindMenuItemVisibility(FrameworkElement element, string propertyPath)
        {
            if (string.IsNullOrEmpty(propertyPath))
            {
                return;
            }

            Binding binding = new()
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ContextMenu), 1),
                Path = new PropertyPath("PlacementTarget.DataContext." + propertyPath)
            };

            _ = BindingOperations.SetBinding(element, UIElement.VisibilityProperty, binding);
        }

        /// <summary>
        /// Same PlacementTarget route as the visibility binding, but targets IsEnabled, so the card
        /// property must be a bool.
        /// </summary>
        private static void BindMenuItemIsEnabled(MenuItem item, string propertyPath)
        {
            Binding binding = new()
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ContextMenu), 1),
                Path = new PropertyPath("PlacementTarget.DataContext." + propertyPath)
            };

            _ = BindingOperations.SetBinding(item, UIElement.IsEnabledProperty, binding);
        }

        /// <summary>
        /// A visibilityPath makes the separator follow a card property. The tag lets handlers find
        /// it later.
        /// </summary>
        private static Separator CreateSeparator(string visibilityPath = null, object tag = null)
        {
            var separator = new Separator
            {
                Tag = tag
            };

            if (!string.IsNullOrEmpty(visibilityPath))
            {
                BindMenuItemVisibility(separator, visibilityPath);
            }

            return separator;
        }

        /// <summary>
        /// Attaches the shared context menu to each card element when it loads. Elements whose
        /// DataContext is not a card keep their own menu.
        /// </summary>
        private void TaskCard_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element))
            {
                return;
            }

            if (!(element.DataContext is TaskCardViewModel))
            {
                return;
            }

            // The reference check skips reassigning when the card already has the shared menu.
            if (!ReferenceEquals(element.ContextMenu, _taskCardContextMenu))
            {
                element.ContextMenu = _taskCardContextMenu;
            }
        }

        /// <summary>
        /// Prepares the shared menu for the card it opened on: selects that card and shows or hides
        /// the scheduling items.
        /// </summary>
        private void TaskCardContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Drags are blocked as soon as the menu opens, before any early return, so a press
            // while the menu is up cannot start one.
            _isDragSuppressed = true;

            if (!(sender is ContextMenu menu && menu.PlacementTarget is DependencyObject placementTarget))
            {
                return;
            }

            // Select the card the menu was opened on.
            ListBoxItem listBoxItem = FindAncestor<ListBoxItem>(placementTarget);
            // An already selected card keeps its list's current multi-selection. A card that was
            // not selected becomes the only selection in its list, so menu actions apply to the
            // clicked card.
            if (listBoxItem != null && !listBoxItem.IsSelected)
            {
                if (ItemsControl.ItemsControlFromItemContainer(listBoxItem) is ListBox parentListBox)
                {
                    parentListBox.SelectedItems.Clear();
                }

                listBoxItem.IsSelected = true;
                listBoxItem.Focus();
            }

            if (!(menu.PlacementTarget is FrameworkElement targetElement && targetElement.DataContext is TaskCardViewModel card))
            {
                return;
            }

            var placement = _viewModel?.LocateCard(card);
            // Scheduling items show unless the card is in Done or completed. A card that cannot be
            // located gives a null column, which is not Done, so it counts as schedulable unless
            // completed.
            bool inSchedulingColumn = placement?.Column != TaskBoardColumn.Done && !card.IsCompleted;

            Separator schedulingSeparator = null;

            // Only top-level items are scanned, so only the tags of the three scheduling parents
            // and the scheduling separator are matched.
            foreach (object item in menu.Items)
            {
                if (item is MenuItem menuItem)
                {
                    switch (menuItem.Tag as string)
                    {
                        case "SetDurationMenu":
                        case "SetIntensityMenu":
                        case "SetPriorityMenu":
                            menuItem.Visibility = inSchedulingColumn ? Visibility.Visible : Visibility.Collapsed;
                            break;
                    }
                }
                else if (item is Separator separator)
                {
                    if (Equals(separator.Tag as string, "SchedulingSeparator"))
                    {
                        schedulingSeparator = separator;
                    }
                }
            }

            if (schedulingSeparator != null)
            {
                schedulingSeparator.Visibility = inSchedulingColumn ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The drag block is lifted only after pending input, so the click that closed the menu
        /// cannot start a drag.
        /// </summary>
        private void TaskCardContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            SuppressDragTemporarily();
        }

        /// <summary>
        /// Rebuilds the Category submenu each time it opens, for the card (and selection) the menu
        /// is on, and stores both in fields for the category click handler.
        /// </summary>
        private void TaskCardMenu_Category_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem categoryMenuItem))
            {
                return;
            }

            // Handlers are detached before clearing so the discarded items no longer hold
            // references to this window's handler.
            foreach (MenuItem subMenuItem in categoryMenuItem.Items.OfType<MenuItem>())
            {
                subMenuItem.Click -= CategoryMenuItem_Click;
            }

            categoryMenuItem.Items.Clear();

            // No bound card means nothing to categorize: the submenu is disabled and the stored
            // card and selection fields are cleared.
            if (!(categoryMenuItem.CommandParameter is TaskCardViewModel primaryCard))
            {
                categoryMenuItem.IsEnabled = false;
                _categoryMenuPrimary = null;
                _categoryMenuSelection = null;
                return;
            }

            categoryMenuItem.IsEnabled = true;
            _categoryMenuPrimary = primaryCard;
            _categoryMenuSelection = GetMenuSelection(categoryMenuItem, primaryCard);

            PopulateCategoryMenu(categoryMenuItem.Items, _categoryMenuSelection);
        }

        /// <summary>
        /// Tears the category entries down and puts the placeholder separator back so the item
        /// still opens as a submenu next time. The stored card and selection are cleared even if
        /// the sender is not a MenuItem.
        /// </summary>
        private void TaskCardMenu_Category_SubmenuClosed(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem categoryMenuItem)
            {
                foreach (MenuItem subMenuItem in categoryMenuItem.Items.OfType<MenuItem>())
                {
                    subMenuItem.Click -= CategoryMenuItem_Click;
                }

                categoryMenuItem.Items.Clear();
                categoryMenuItem.Items.Add(new Separator());
            }

            _categoryMenuPrimary = null;
            _categoryMenuSelection = null;
        }

        /// <summary>
        /// Records which index is selected in a list so the selection can be restored later under
        /// that list's placement key. Updates are skipped while _suppressSelectionSnapshotUpdates
        /// is set.
        /// </summary>
        private void TaskList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionSnapshotUpdates)
            {
                return;
            }

            if (!(sender is ListBox listBox) || !TryGetPlacementKey(listBox, out PlacementKey placementKey))
            {
                return;
            }

            // Only additions clear the other lists. The removal-only events raised by that
            // clearing therefore do not clear lists again in a cascade.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                ClearOtherListSelections(listBox);
            }

            // The last newly added card is preferred, falling back to the last card still selected
            // in the list.
            var selectedCard = e.AddedItems?.OfType<TaskCardViewModel>().LastOrDefault()
                                ?? listBox.SelectedItems.OfType<TaskCardViewModel>().LastOrDefault();

            int selectedIndex = selectedCard != null ? listBox.Items.IndexOf(selectedCard) : listBox.SelectedIndex;
            // An index of -1 is recorded when no card is selected or the card is not found in the
            // list's items.
            if (selectedIndex < 0)
            {
                RecordSelectionSnapshot(placementKey, -1, false);
            }
            else
            {
                RecordSelectionSnapshot(placementKey, selectedIndex, false);
            }
        }

        /// <summary>
        /// Keeps selection in a single list across the whole board by clearing every other list
        /// that has selected items.
        /// </summary>
        private void ClearOtherListSelections(ListBox activeListBox)
        {
            if (activeListBox is null)
            {
                return;
            }

            foreach (var list in EnumerateTaskLists())
            {
                if (list is null || ReferenceEquals(list, activeListBox))
                {
                    continue;
                }

                if (list.SelectedItems.Count > 0)
                {
                    list.SelectedItems.Clear();
                }
            }
        }

        /// <summary>
        /// Yields the three fixed lists, then every ListBox found inside the Scheduled and In
        /// Progress items controls. It is lazy, so it reflects the visual tree at the time it is
        /// enumerated.
        /// </summary>
        private IEnumerable<ListBox> EnumerateTaskLists()
        {
            if (BacklogListBox != null)
            {
                yield return BacklogListBox;
            }

            if (WaitingListBox != null)
            {
                yield return WaitingListBox;
            }

            if (DoneListBox != null)
            {
                yield return DoneListBox;
            }

            foreach (var listBox in FindVisualChildren<ListBox>(ScheduledItemsControl))
            {
                yield return listBox;
            }

            foreach (var listBox in FindVisualChildren<ListBox>(InProgressItemsControl))
            {
                yield return listBox;
            }
        }

        /// <summary>
        /// Delete removes all selected cards in the list. It is ignored while an editable TextBox
        /// has focus so the key still edits text.
        /// </summary>
        private void TaskList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
            {
                return;
            }

            if (Keyboard.FocusedElement is TextBox focusedTextBox && !focusedTextBox.IsReadOnly)
            {
                return;
            }

            if (!(sender is ListBox listBox))
            {
                return;
            }

            var selectedItems = listBox.SelectedItems.OfType<TaskCardViewModel>().ToList();
            if (selectedItems.Count == 0)
            {
                return;
            }

            DeleteCards(selectedItems);

            // The key is marked handled only when cards were actually deleted.
            e.Handled = true;
        }

        /// <summary>
        /// Decides at button press whether a drag may start, and records the start point used by
        /// the move handler.
        /// </summary>
        private void TaskList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;

            // While suppressed, the start point is not updated and the flag stays set until button
            // release.
            if (_isDragSuppressed || ShouldSuppressDrag(originalSource))
            {
                _isDragSuppressed = true;
                return;
            }

            if (sender is ListBox listBox)
            {
                ListBoxItem container = FindAncestor<ListBoxItem>(originalSource);
                if (container is not null && Keyboard.Modifiers == ModifierKeys.None)
                {
                    // A plain click on an already selected card, away from interactive controls,
                    // is handled here so the ListBox does not reduce a multi-selection to this one
                    // card. This keeps a multi-card drag possible. Double clicks fall through.
                    if (container.IsSelected)
                    {
                        FrameworkElement interactiveElement = FindInteractiveElement(originalSource);
                        if (interactiveElement is null && e.ClickCount <= 1)
                        {
                            _ = listBox.Focus();
                            _ = container.Focus();
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        // Clicking an unselected card clears the other lists so the new selection
                        // stays within this list.
                        ClearOtherListSelections(listBox);
                    }
                }
            }

            _isDragSuppressed = false;
            // The point is in window coordinates (null relative element), matching the move
            // handler's GetPosition(null).
            _dragStartPoint = e.GetPosition(null);
        }

        /// <summary>
        /// Starts a drag once the pressed mouse has moved at least the system minimum drag distance
        /// on either axis. Example: with a 4-pixel minimum, a move of (3, 3) starts nothing, but
        /// (5, 0) does.
        /// </summary>
        private void TaskList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (_isDragSuppressed || ShouldSuppressDrag(e.OriginalSource as DependencyObject))
            {
                return;
            }

            var current = e.GetPosition(null);
            if (Math.Abs(current.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (!(sender is ListBox listBox))
            {
                return;
            }

            ListBoxItem item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            TaskCardViewModel card = item?.DataContext as TaskCardViewModel;

            if (!(card is null))
            {
                List<TaskCardViewModel> draggedCards = listBox.SelectedItems
                    .OfType<TaskCardViewModel>()
                    .Where(c => c != null)
                    .Distinct()
                    .ToList();

                // If the grabbed card is not part of the selection, only that card is dragged.
                if (draggedCards.Count == 0 || !draggedCards.Contains(card))
                {
                    draggedCards = new List<TaskCardViewModel> { card };
                }

                CreateDragAdorner(draggedCards);

                try
                {
                    // The drop data holds the grabbed card, the whole dragged set as an array, and
                    // the title as text.
                    var dragData = new DataObject();
                    dragData.SetData(typeof(TaskCardViewModel), card);
                    dragData.SetData(typeof(TaskCardViewModel[]), draggedCards.ToArray());
                    dragData.SetData(DataFormats.Text, card.Title ?? string.Empty);
                    // DoDragDrop blocks until the drop ends, and the finally block removes the
                    // adorner even if it throws.
                    _ = DragDrop.DoDragDrop(listBox, dragData, DragDropEffects.Move);
                }
                finally
                {
                    RemoveDragAdorner();
                }
            }
        }

        /// <summary>
        /// Release always clears suppression so the next press can start a drag.
        /// </summary>
        private void TaskList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDragSuppressed = false;
        }
    }
}

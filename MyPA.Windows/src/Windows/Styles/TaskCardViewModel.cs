/*
 * Holds the code-behind for the shared task context menu and two width converters for
 * progress-style bars. Each menu Click handler picks a TaskMenuAction and an optional parameter
 * and passes them to Dispatch. Dispatch finds the menu's PlacementTarget through
 * FindPlacementTarget, finds the window hosting it, and runs the action on that window's
 * ITaskMenuHost once the menu has closed. SharedMenu_Opened runs on each opening and shows or
 * hides tagged items based on the DataContext of the card under the menu. Both converters return 0
 * for missing, unconvertible or non-positive track input instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Office.Interop.Outlook;
using MyPA.Agenda;
using MyPA.Tasks;

namespace MyPA.Windows.Styles {
    /// <summary>
    /// Code-behind for the shared task-row context menu resource
    /// (Styles/TaskContextMenu.xaml). Every menu item's Click handler decides which
    /// <see cref="TaskMenuAction"/> it means and hands it to the hosting window.
    /// </summary>
    public partial class TaskContextMenu : ResourceDictionary {

        public TaskContextMenu() {
            InitializeComponent();
        }

        private void Open_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.Open, null);
        }

        private void Status_Click(object sender, RoutedEventArgs e) {
            // Maps the item's Tag string to an Outlook task status. A missing or unknown tag
            // returns here, so no action is dispatched and the event is not marked handled.
            string tag = (sender as MenuItem)?.Tag as string;
            OlTaskStatus status;
            if (tag == "Complete") {
                status = OlTaskStatus.olTaskComplete;
            } else if (tag == "InProgress") {
                status = OlTaskStatus.olTaskInProgress;
            } else if (tag == "Waiting") {
                status = OlTaskStatus.olTaskWaiting;
            } else if (tag == "NotStarted") {
                status = OlTaskStatus.olTaskNotStarted;
            } else {
                return;
            }
            // The chosen status is passed as the parameter. Dispatch supplies the card separately.
            Dispatch(sender, e, TaskMenuAction.SetStatus, status);
        }

        private void TargetDate_Click(object sender, RoutedEventArgs e) {
            // Passes the placement element itself as the parameter, so the host gets both the
            // element and its DataContext.
            Dispatch(sender, e, TaskMenuAction.TargetDate, FindPlacementTarget(sender));
        }

        private void ShowInBoard_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.ShowInBoard, null);
        }

        private void StartTimer_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.StartTimer, null);
        }

        private void TimeNeeded_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.TimeNeeded, FindPlacementTarget(sender));
        }

        private void AssociatedContacts_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.AssociatedContacts, FindPlacementTarget(sender));
        }

        private void Edit_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.Edit, FindPlacementTarget(sender));
        }

        private void Reply_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.Reply, null);
        }

        private void ReplyAll_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.ReplyAll, null);
        }

        private void Forward_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.Forward, null);
        }

        private void FindRelatedEmails_Click(object sender, RoutedEventArgs e) {
            Dispatch(sender, e, TaskMenuAction.FindRelatedEmails, FindPlacementTarget(sender));
        }

        /// <summary>
        /// Sets the visibility of the tagged menu items for the item the menu was opened on.
        /// </summary>
        private void SharedMenu_Opened(object sender, RoutedEventArgs e) {
            if (!(sender is ContextMenu menu)) {
                return;
            }
            // If the PlacementTarget is not a FrameworkElement, card is null, so isTask and the
            // email check are both false and every tagged item below is collapsed.
            object card = (menu.PlacementTarget as FrameworkElement)?.DataContext;
            // An agenda block counts as a task only when IsTask is set. A TaskCardViewModel is not
            // counted here, although IsEmailTask does recognise it, so on that card the email
            // actions can appear while the task-only items stay hidden.
            bool isTask = card is DayTaskViewModel || card is InventoryTaskViewModel
                || (card is AgendaBlockItemViewModel agendaItem && agendaItem.IsTask);
            Visibility emailItemVisibility = IsEmailTask(card) ? Visibility.Visible : Visibility.Collapsed;
            foreach (FrameworkElement item in menu.Items.OfType<FrameworkElement>()) {
                // Items with no tag or an unlisted tag are left untouched and keep whatever
                // visibility the XAML gave them.
                switch (item.Tag as string) {
                    case "EditTask":
                        // Edit is the only item also offered for agenda appointments, not just
                        // tasks.
                        bool isAgendaAppointment = (card as AgendaBlockItemViewModel)?.IsAppointment ?? false;
                        item.Visibility = (isTask || isAgendaAppointment) ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case "ShowInBoard":
                    case "AssociatedContacts":
                    case "TargetDate":
                        item.Visibility = isTask ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case "EmailAction":
                        item.Visibility = emailItemVisibility;
                        break;
                    case "StartTimer":
                        // Shown for tasks, disabled while a timer is already running.
                        item.Visibility = isTask ? Visibility.Visible : Visibility.Collapsed;
                        if (item is MenuItem timerItem) {
                            // The timer state is read only when the menu opens. If a timer starts
                            // while the menu is open, the item stays enabled until the menu is
                            // reopened.
                            timerItem.IsEnabled = isTask && !WorkTimerController.IsTimerRunning;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Whether the card behind the menu is an email task.
        /// </summary>
        private static bool IsEmailTask(object card) {
            OutlookTask task = null;
            // The checks run in this order. An agenda block that is not a task matches no branch,
            // so task stays null and the method returns false.
            if (card is DayTaskViewModel day) {
                task = day.Task;
            } else if (card is InventoryTaskViewModel inventory) {
                task = inventory.Task;
            } else if (card is AgendaBlockItemViewModel agendaItem && agendaItem.IsTask) {
                task = agendaItem.Task;
            } else if (card is TaskCardViewModel todayCard) {
                return todayCard.IsEmailTask;
            }
            // Planner.IsEmailTask is only reached with a non-null task.
            return task != null && Planner.IsEmailTask(task);
        }

        /// <summary>
        /// Resolves the window hosting the menu's PlacementTarget and, after the menu closes,
        /// hands the action and the target's data context to its
        /// ITaskMenuHost.ExecuteTaskMenuAction. A window that doesn't implement the contract
        /// gets nothing.
        /// </summary>
        private static void Dispatch(object sender, RoutedEventArgs e, TaskMenuAction action, object parameter) {
            FrameworkElement placementTarget = FindPlacementTarget(sender);
            // If there is no target or no host window, the method returns without setting Handled,
            // so the click keeps routing as usual.
            if (placementTarget == null) {
                return;
            }
            Window window = Window.GetWindow(placementTarget);
            if (!(window is ITaskMenuHost host)) {
                return;
            }
            // The event is marked handled now, at click time, even though the action itself runs
            // later.
            e.Handled = true;
            // The card is read now, at click time, and the deferred action uses this captured
            // value rather than re-reading the DataContext after the menu closes.
            object card = placementTarget.DataContext;
            ContextMenuActions.RunAfterClose(sender, () => {
                try {
                    host.ExecuteTaskMenuAction(action, parameter, card);
                } catch (System.Exception ex) {
                    Logger.LogError($"Task context menu action '{action}' failed.", ex);
                }
            });
        }

        /// <summary>
        /// Walks up to the ContextMenu that owns the sender and returns its PlacementTarget.
        /// A MenuItem is followed through its Parent, anything else through the visual tree.
        /// </summary>
        private static FrameworkElement FindPlacementTarget(object sender) {
            DependencyObject current = sender as DependencyObject;
            while (current != null) {
                if (current is ContextMenu menu) {
                    return menu.PlacementTarget as FrameworkElement;
                }
                // A MenuItem is followed through its logical Parent, so an item in a submenu
                // climbs through its parent items to the ContextMenu. Other elements go up the
                // visual tree.
                current = current is MenuItem item
                    ? item.Parent
                    : System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            // Reached when no ContextMenu is found above the sender. Every caller treats this null
            // as having no target.
            return null;
        }
    }

    /// <summary>
    /// Converts a value/minimum/maximum triple and a track width into a filled width.
    /// </summary>
    public class ProgressValueToWidthConverter : IMultiValueConverter {
        /// <summary>
        /// Example: value 30, minimum 0, maximum 120 and track width 200 give a fraction of 0.25,
        /// so the result is 50. A value of 150 gives 1.25, which is clamped to 1, so the result is
        /// 200.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            // The binding must supply all four values in the order value, minimum, maximum, track
            // width.
            if (values == null || values.Length < 4) {
                return 0d;
            }
            double value = ToDouble(values[0]);
            double minimum = ToDouble(values[1]);
            double maximum = ToDouble(values[2]);
            double trackWidth = ToDouble(values[3]);
            if (double.IsNaN(trackWidth) || trackWidth <= 0d) {
                return 0d;
            }
            // An empty or inverted range returns 0, which also avoids dividing by zero.
            if (maximum <= minimum) {
                return 0d;
            }
            double fraction = (value - minimum) / (maximum - minimum);
            fraction = Math.Max(0d, Math.Min(1d, fraction));
            return trackWidth * fraction;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            // Supports one-way bindings only. Any attempt to write back through this converter
            // throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Null and unconvertible inputs both become 0. Using the invariant culture means a string
        /// like "1.5" parses the same way on any machine locale.
        /// </summary>
        private static double ToDouble(object value) {
            if (value == null) {
                return 0d;
            }
            try {
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch {
                return 0d;
            }
        }
    }

    /// <summary>
    /// Converts a (fraction, trackWidth) pair into a filled width, clamping the fraction to
    /// the range 0..1 — unlike <see cref="ProgressValueToWidthConverter"/>, which takes a
    /// raw value/min/max triple and computes the fraction itself.
    /// </summary>
    public sealed class FractionToWidthConverter : IMultiValueConverter {
        /// <summary>
        /// Example: fraction 0.4 with track width 250 gives 100. A fraction of -0.2 is raised to 0,
        /// and 1.3 is lowered to 1, which gives the full 250.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (values == null || values.Length < 2) {
                return 0d;
            }
            double fraction = ToDouble(values[0]);
            double trackWidth = ToDouble(values[1]);
            if (double.IsNaN(trackWidth) || trackWidth <= 0d) {
                return 0d;
            }
            if (fraction < 0) {
                fraction = 0;
            }
            if (fraction > 1) {
                fraction = 1;
            }
            return trackWidth * fraction;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Same conversion rules as the ProgressValueToWidthConverter helper: null or failed
        /// conversion yields 0.
        /// </summary>
        private static double ToDouble(object value) {
            if (value == null) {
                return 0d;
            }
            try {
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch {
                return 0d;
            }
        }
    }
}

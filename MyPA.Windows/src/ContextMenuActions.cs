using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MyPA
{
    /// Defers a context menu command until the menu has finished closing. The callback
    /// isn't known to the menu, so it can't supply the time - we close it, wait, then run.
    internal static class ContextMenuActions
    {
        public static void RunAfterClose(object sender, System.Action action)
        {
            // A null action does nothing at all, not even closing the menu.
            if (action == null) return;
            var menu = OwningMenu(sender as DependencyObject);
            // Close first so the command runs with the menu gone, not drawn over whatever it
            // opens.
            if (menu != null && menu.IsOpen) menu.IsOpen = false;

            // Prefer the sender's own thread; the current dispatcher is used only when neither
            // sender nor menu has one.
            var dispatcher = (sender as DispatcherObject)?.Dispatcher
                          ?? menu?.Dispatcher
                          ?? Dispatcher.CurrentDispatcher;

            // Background priority queues the command behind the close and its render, so it runs
            // only after the menu has gone.
            dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
            {
                // A failure is logged here rather than thrown out of a dispatcher callback with no
                // caller left to catch it.
                try { action(); }
                catch (System.Exception ex) { Logger.LogError("A context menu command failed after the menu closed.", ex); }
            }));
        }

        private static ContextMenu OwningMenu(DependencyObject start)
        {
            for (DependencyObject d = start; d != null; )
            {
                if (d is ContextMenu menu) return menu;
                // Menu items are walked up through their logical parent or owning items control
                // until a ContextMenu is reached; null if none is found.
                if (d is MenuItem mi)
                    d = mi.Parent ?? ItemsControl.ItemsControlFromItemContainer(mi);
                else
                    d = ItemsControl.ItemsControlFromItemContainer(d)
                     ?? (d as FrameworkElement)?.Parent;
            }
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MyPA
{
    /// <summary>
    /// The blocks of a form (its people, its header, its formatting, its body) that F6 moves
    /// between, and Shift+F6 back, whatever is inside each. A block is any element given a
    /// <c>FormNavigation.Block</c> name; elements sharing a name are one block.
    /// </summary>
    public static class FormNavigation
    {
        public static readonly DependencyProperty BlockProperty =
            DependencyProperty.RegisterAttached("Block", typeof(string), typeof(FormNavigation),
                new PropertyMetadata(null, OnBlockChanged));

        /// <summary>Inside a block, the element F6 lands on when it enters the block.</summary>
        public static readonly DependencyProperty StopProperty =
            DependencyProperty.RegisterAttached("Stop", typeof(bool), typeof(FormNavigation), new PropertyMetadata(false));

        public static bool GetStop(DependencyObject element) => (bool)element.GetValue(StopProperty);

        public static void SetStop(DependencyObject element, bool value) => element.SetValue(StopProperty, value);

        public static string GetBlock(DependencyObject element) => (string)element.GetValue(BlockProperty);

        public static void SetBlock(DependencyObject element, string value) => element.SetValue(BlockProperty, value);

        /// <summary>Windows already listening for F6, so each listens once however many blocks it holds.</summary>
        private static readonly HashSet<Window> Hooked = new HashSet<Window>();

        private static void OnBlockChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement element) || e.OldValue != null) return;
            element.Loaded += (s, a) =>
            {
                Window window = Window.GetWindow(element);
                if (window == null || !Hooked.Add(window)) return;
                window.PreviewKeyDown += Window_PreviewKeyDown;
                window.Closed += (w, c) => Hooked.Remove(window);
            };
        }

        private static void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F6 || !(sender is Window window)) return;
            var blocks = new List<FrameworkElement>();
            Collect(window, blocks);
            if (blocks.Count == 0) return;

            // The block holding the focus now; the first when none does.
            int at = blocks.FindIndex(b => b.IsKeyboardFocusWithin);
            bool back = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            int count = blocks.Count;
            int start = at < 0 ? (back ? 0 : count - 1) : at;
            for (int step = 1; step <= count; step++)
            {
                int next = ((start + (back ? -step : step)) % count + count) % count;
                FrameworkElement target = blocks[next];
                // The first element of another name, so a block of two elements is passed as one.
                if (at >= 0 && GetBlock(target) == GetBlock(blocks[at])) continue;
                UIElement stop = FirstStop(target);
                if ((stop != null && stop.Focus()) || target.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)) || target.Focus())
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private static UIElement FirstStop(DependencyObject node)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                if (child is UIElement element && GetStop(element) && element.IsVisible && element.IsEnabled) return element;
                UIElement deeper = FirstStop(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>The visible, enabled blocks of the window, in the order they are drawn.</summary>
        private static void Collect(DependencyObject node, List<FrameworkElement> blocks)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                if (child is FrameworkElement element && GetBlock(element) != null)
                {
                    if (element.IsVisible && element.IsEnabled) blocks.Add(element);
                    continue;
                }
                Collect(child, blocks);
            }
        }
    }
}

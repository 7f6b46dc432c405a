using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MyPA
{
    /// <summary>
    /// Attaches a block's context menu, looked up by resource key, the first time the block
    /// is right-clicked, so menus are only resolved for blocks the user actually interacts with.
    /// </summary>
    public static class LazyContextMenu
    {
        /// <summary>The static resource key a block's context menu lives at.</summary>
        public static readonly DependencyProperty ResourceKeyProperty =
            DependencyProperty.RegisterAttached(
                "ResourceKey",
                typeof(string),
                typeof(LazyContextMenu),
                new PropertyMetadata(null, OnResourceKeyChanged));

        public static void SetResourceKey(DependencyObject element, string value) =>
            element?.SetValue(ResourceKeyProperty, value);

        public static string GetResourceKey(DependencyObject element) =>
            element?.GetValue(ResourceKeyProperty) as string;

        private static void OnResourceKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement element))
            {
                return;
            }

            // Detached on every change before it may be attached again, so a key set twice never
            // handles the click twice.
            element.PreviewMouseRightButtonDown -= OnRightButtonDown;

            if (!string.IsNullOrEmpty(e.NewValue as string))
            {
                element.PreviewMouseRightButtonDown += OnRightButtonDown;
            }
        }

        private static void OnRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An element that already has a menu, lazily attached or set directly, is left alone.
            if (!(sender is FrameworkElement element) || element.ContextMenu != null)
            {
                return;
            }

            string key = GetResourceKey(element);

            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Resolved once; later right-clicks find the menu already attached.
            if (element.TryFindResource(key) is ContextMenu menu)
            {
                // Assigned in the preview phase, before WPF opens the context menu for the same
                // click, so the very first right-click shows it.
                element.ContextMenu = menu;
            }
        }
    }
}

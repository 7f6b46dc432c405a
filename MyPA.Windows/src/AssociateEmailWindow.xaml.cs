/*
 * Shows a searchable list of Outlook tasks, mail items, attach-target descriptors, strings or any
 * other objects, each wrapped with a display title and sorted by it. Typing swaps the list's
 * source for a case-insensitive substring filter over the full sorted list. OK returns the
 * selected row's underlying object as SelectedItem and closes with a true dialog result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AssociateEmailWindow : ModernWindow
    {
        private List<ItemWrapper> _items;
        public object SelectedItem { get; private set; }

        public AssociateEmailWindow(IEnumerable<object> items)
        {
            InitializeComponent();
            // Titles are computed once here, and the default string ordering puts null titles
            // first.
            _items = (from i in items
                      let title = GetSubject(i)
                      select new ItemWrapper { Item = i, Title = title })
                     .OrderBy(w => w.Title)
                     .ToList();
            
            itemsList.ItemsSource = _items;
        }

        private static string GetSubject(object item)
        {
            if (item is TaskItem t) return t.Subject;
            if (item is MailItem m) return m.Subject;
            if (item is Planner.AttachTargetDescriptor d) return d.Subject;
            if (item is string s) return s;
            // A null item gets an empty title; any other type uses its ToString.
            return item?.ToString() ?? string.Empty;
        }

        private void searchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var filter = searchBox.Text.ToLowerInvariant();
            if (string.IsNullOrEmpty(filter))
            {
                itemsList.ItemsSource = _items;
            }
            else
            {
                // Both sides are lowercased, so "Rep" matches "Quarterly report"; rows with null
                // titles never match.
                itemsList.ItemsSource = _items.Where(i => i.Title != null && i.Title.ToLowerInvariant().Contains(filter));
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected, OK does nothing and the window stays open.
            if (itemsList.SelectedItem is ItemWrapper wrapper)
            {
                SelectedItem = wrapper.Item;
                DialogResult = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            searchBox.Focus();
        }

        private class ItemWrapper
        {
            public object Item { get; set; }
            public string Title { get; set; }
        }
    }
}

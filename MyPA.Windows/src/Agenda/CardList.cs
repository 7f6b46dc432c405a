/*
 * Provides a ListBox with the ListBox style and its own UI Automation tree. The list peer finds
 * the items host panel by walking the visual tree and maps each realized container back to its
 * item. It reuses item peers across calls, so an item keeps one peer while it stays shown. Each
 * card peer has no children and is named by its item's title, or by the default name when there is
 * no title.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace MyPA.Agenda
{
    /// <summary>
    /// A list that takes the ListBox style.
    ///
    /// The automation peer walks the items host and names each card by its item.
    /// </summary>
    public class CardList : ListBox
    {
        public CardList()
        {
            // An implicit style keyed by ListBox does not apply to a subclass, so that style is
            // referenced explicitly and follows resource changes.
            SetResourceReference(FrameworkElement.StyleProperty, typeof(ListBox));
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ListPeer(this);

        private sealed class ListPeer : ListBoxAutomationPeer
        {
            private Panel _host;
            private Dictionary<object, ItemAutomationPeer> _peers = new Dictionary<object, ItemAutomationPeer>();

            public ListPeer(ListBox owner) : base(owner) { }

            protected override ItemAutomationPeer CreateItemAutomationPeer(object item)
                => new CardPeer(item, this);

            protected override List<AutomationPeer> GetChildrenCore()
            {
                ListBox list = (ListBox)Owner;
                // The cached host is looked up again when it is missing, when it no longer hosts
                // items, or when it is no longer inside this list.
                if (_host == null || !_host.IsItemsHost || !list.IsAncestorOf(_host))
                    _host = FindItemsHost(list);
                if (_host == null) return null;

                Dictionary<object, ItemAutomationPeer> peers = new Dictionary<object, ItemAutomationPeer>();
                List<AutomationPeer> children = new List<AutomationPeer>();
                foreach (object child in _host.Children)
                {
                    if (!(child is DependencyObject container)) continue;
                    object item = list.ItemContainerGenerator.ItemFromContainer(container);
                    // ItemFromContainer gives UnsetValue for a container that does not belong to
                    // this list, so those are skipped along with null items and items already
                    // listed.
                    if (item == null || item == DependencyProperty.UnsetValue || peers.ContainsKey(item)) continue;
                    // Peers from the previous call are reused. Items that are no longer shown drop
                    // out when _peers is replaced below.
                    if (!_peers.TryGetValue(item, out ItemAutomationPeer peer))
                        peer = CreateItemAutomationPeer(item);
                    peers[item] = peer;
                    children.Add(peer);
                }
                _peers = peers;
                return children;
            }

            private static Panel FindItemsHost(DependencyObject parent)
            {
                for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                    if (child is Panel panel && panel.IsItemsHost) return panel;
                    Panel nested = FindItemsHost(child);
                    if (nested != null) return nested;
                }
                return null;
            }
        }

        private sealed class CardPeer : ListBoxItemAutomationPeer
        {
            public CardPeer(object item, SelectorAutomationPeer owner) : base(item, owner) { }

            /// <summary>
            /// With no children, the automation tree does not expose the inner elements of a card.
            /// </summary>
            protected override List<AutomationPeer> GetChildrenCore() => null;

            protected override string GetNameCore() => TitleOf(Item) ?? base.GetNameCore();

            /// <summary>
            /// A card otherwise announces its class name and nothing else, which is all a screen
            /// reader knows until the focus enters the list.
            /// </summary>
            private static string TitleOf(object item)
            {
                switch (item)
                {
                    case AgendaBlockItemViewModel block:
                        return block.Title;
                    case DayTaskViewModel day:
                        return day.Title;
                    case InventoryTaskViewModel inventory:
                        return inventory.Title;
                    case TaskCardViewModel card:
                        return card.Title;
                    case BoardGroupHeaderViewModel header:
                        return header.Title;
                    case MyPA.Mail.View.MailRowViewModel mail:
                        // Spacer rows read their spacer text. Other rows join Who and Subject, so
                        // "Team" and "Budget" read as "Team, Budget".
                        return mail.IsSpacer ? mail.SpacerText : $"{mail.Who}, {mail.Subject}";
                }
                // Any other item type gives null, so the base name is used.
                return null;
            }
        }
    }
}

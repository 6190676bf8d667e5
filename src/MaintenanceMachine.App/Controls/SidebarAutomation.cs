using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace MaintenanceMachine.App.Controls;

/// <summary>
/// A host around the sidebar's <see cref="NavigationView"/> that exposes its two
/// item lists to accessibility and automation clients as named lists whose
/// children are the visible navigation items.
/// </summary>
public sealed partial class SidebarAutomation : Decorator
{
    protected override AutomationPeer OnCreateAutomationPeer() => new HostPeer(this);

    /// <summary>
    /// The navigation's two lists, labelled by purpose: the ItemsControls templated
    /// by the NavigationView whose ItemsSource is one of its two item collections.
    /// </summary>
    private IEnumerable<(ItemsControl List, string Name)> Lists()
    {
        // When the child is anything other than a NavigationView, no lists are found and the host
        // exposes its children's own peers.
        if (Child is not NavigationView navigation) yield break;
        // Only ItemsControls templated by this navigation count. ItemsControls elsewhere in its
        // tree are left out.
        foreach (var list in Descendants(navigation).OfType<ItemsControl>()
            .Where(l => l.TemplatedParent == navigation))
        {
            // Matching by reference to the collection keeps the labels right whatever order the
            // template puts the lists in.
            if (ReferenceEquals(list.ItemsSource, navigation.MenuItems)) yield return (list, "Tools");
            else if (ReferenceEquals(list.ItemsSource, navigation.FooterMenuItems)) yield return (list, "Help and about");
        }
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var c in Descendants(child)) yield return c;
        }
    }

    /// <summary>
    /// The host's children are worked out afresh on every call from the visual
    /// tree; the peer for each list is kept and reused across calls.
    /// </summary>
    private sealed partial class HostPeer : FrameworkElementAutomationPeer
    {
        private readonly SidebarAutomation _owner;
        private readonly Dictionary<ItemsControl, ListPeer> _lists = new();

        public HostPeer(SidebarAutomation owner) : base(owner) => _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
        protected override string GetClassNameCore() => "Navigation";

        /// <summary>
        /// Not a control element, so in the control view its children appear in its place.
        /// </summary>
        protected override bool IsControlElementCore() => false;

        protected override List<AutomationPeer> GetChildrenCore()
        {
            // Rebuilt on every call, so lists the template creates or replaces later are still
            // found.
            var lists = _owner.Lists().ToDictionary(l => l.List, l => l.Name);
            // Every ancestor between a list and the host. Collect walks through these instead of
            // letting an ancestor's own peer hide the lists beneath it.
            var onTheWay = new HashSet<DependencyObject>();
            foreach (var list in lists.Keys)
                for (var p = VisualTreeHelper.GetParent(list); p is not null && p != _owner; p = VisualTreeHelper.GetParent(p))
                    onTheWay.Add(p);
            var into = new List<AutomationPeer>();
            Collect(_owner, into, lists, onTheWay);
            return into;
        }

        // A list contributes its own list peer; an element on the way to a list is
        // walked through; any other element contributes its own peer, and one
        // without a peer is walked through.
        private void Collect(DependencyObject parent, List<AutomationPeer> into,
            Dictionary<ItemsControl, string> lists, HashSet<DependencyObject> onTheWay)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ItemsControl itemsControl && lists.TryGetValue(itemsControl, out var name))
                {
                    // Reusing the peer keeps one automation element per list across calls.
                    if (!_lists.TryGetValue(itemsControl, out var listPeer))
                        _lists[itemsControl] = listPeer = new ListPeer(itemsControl, name);
                    into.Add(listPeer);
                }
                else if (onTheWay.Contains(child))
                {
                    Collect(child, into, lists, onTheWay);
                }
                else if (child is UIElement element && CreatePeerForElement(element) is { } peer)
                {
                    into.Add(peer);
                }
                else
                {
                    // This element has no peer of its own, so its children are lifted to this
                    // level.
                    Collect(child, into, lists, onTheWay);
                }
            }
        }
    }

    /// <summary>
    /// A named list whose children are the peers of its visible navigation items.
    /// </summary>
    private sealed partial class ListPeer : FrameworkElementAutomationPeer
    {
        private readonly ItemsControl _list;
        private readonly string _name;

        public ListPeer(ItemsControl list, string name) : base(list) { _list = list; _name = name; }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
        protected override string GetClassNameCore() => "NavigationList";
        protected override string GetNameCore() => _name;

        /// <summary>
        /// Items that are not NavigationViewItems, and items that are hidden or collapsed, are left
        /// out, so a tool hidden from the sidebar is not announced.
        /// </summary>
        protected override List<AutomationPeer> GetChildrenCore() => _list.Items.OfType<NavigationViewItem>()
            .Where(item => item.Visibility == Visibility.Visible)
            .Select(UIElementAutomationPeer.CreatePeerForElement)
            .ToList();
    }
}

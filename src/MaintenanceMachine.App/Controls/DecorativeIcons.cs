using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace MaintenanceMachine.App.Controls;

/// <summary>
/// Hides the glyphs inside every <see cref="IconElement"/> from screen readers: each TextBlock
/// the icon's first child panel holds is wrapped in a decorator whose <see cref="DecorativePeer"/>
/// is neither a control nor a content element and reports no children, so what the user gets
/// is the surrounding button's own name rather than a nameless "Text" for each glyph.
/// </summary>
public static class DecorativeIcons
{
    private static bool _registered;

    /// <summary>Turns the hiding on. Once per process; calling it twice keeps the first.</summary>
    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        // Runs whenever an icon's size changes. GetChild on an IconElement is its first visual
        // child; when that is a Panel, the glyph TextBlocks it holds are wrapped.
        EventManager.RegisterClassHandler(typeof(IconElement), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(OnIconSized));
    }

    private static void OnIconSized(object sender, SizeChangedEventArgs e)
    {
        // An icon whose template hasn't produced a child yet, or whose child isn't a Panel, is
        // left alone until a later size change.
        if (sender is not IconElement { } icon || VisualTreeHelper.GetChildrenCount(icon) == 0
            || VisualTreeHelper.GetChild(icon, 0) is not Panel panel) return;

        // The holder goes in at the glyph's own index, so panel order is kept. Later size changes
        // find holders rather than TextBlocks, so each glyph is wrapped only once.
        for (var i = 0; i < panel.Children.Count; i++)
        {
            if (panel.Children[i] is not System.Windows.Controls.TextBlock glyph) continue;
            // A TextBlock can have only one parent, so it must leave the panel before it can
            // become the holder's child.
            panel.Children.RemoveAt(i);
            panel.Children.Insert(i, new GlyphHolder { Child = glyph });
        }
    }

    /// <summary>
    /// A <see cref="Decorator"/> whose only job is to carry <see cref="DecorativePeer"/>, so the
    /// peer answer doesn't have to be re-knitted into the generated icon template this decorates.
    /// </summary>
    private sealed class GlyphHolder : Decorator
    {
        protected override AutomationPeer? OnCreateAutomationPeer() => new DecorativePeer(this);
    }

    /// <summary>
    /// A peer the automation tree walks past: present as far as ancestry goes, refusing it as an
    /// element both ways, with no children at all. The <c>Icon</c> class name is only for the
    /// inspection tools; the point is that there are none left for Narrator to see.
    /// </summary>
    private sealed class DecorativePeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
    {
        /// <summary>
        /// The Image type and class name only label the element in inspection tools. The false
        /// answers below keep it out of both the control and content views.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
        protected override string GetClassNameCore() => "Icon";
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
        /// <summary>
        /// With no children reported, the glyph TextBlock inside the holder never reaches the
        /// automation tree.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => null;
    }
}

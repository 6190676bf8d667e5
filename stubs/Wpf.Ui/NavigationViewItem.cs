// Part of the stand-in for the WPF-UI package (see AssemblyInfo.cs): the sidebar's NavigationViewItem.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>
/// One entry of the sidebar: its <see cref="System.Windows.Controls.ContentControl.Content"/> is the label,
/// and clicking it makes the <see cref="NavigationView"/> show <see cref="TargetPageType"/>.
/// </summary>
public sealed class NavigationViewItem : ButtonBase
{
    public static readonly DependencyProperty TargetPageTypeProperty = DependencyProperty.Register(
        nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(NavigationViewItem), new PropertyMetadata(null));

    static NavigationViewItem()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));

    public Type? TargetPageType
    {
        get => (Type?)GetValue(TargetPageTypeProperty);
        set => SetValue(TargetPageTypeProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ItemPeer(this);

    /// <summary>
    /// An item of a named list (SidebarAutomation gives the lists), named by its label and invokable, so a
    /// screen reader says "Cleanup, 3 of 9" and can open it.
    /// </summary>
    private sealed class ItemPeer(NavigationViewItem owner) : ButtonBaseAutomationPeer(owner), IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ListItem;
        protected override string GetClassNameCore() => nameof(NavigationViewItem);

        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        void IInvokeProvider.Invoke()
        {
            if (!IsEnabled()) throw new ElementNotEnabledException();
            ((NavigationViewItem)Owner).OnClick();
        }
    }
}

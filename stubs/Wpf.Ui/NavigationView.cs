// Part of the stand-in for the WPF-UI package (see AssemblyInfo.cs): the sidebar's NavigationView.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

namespace Wpf.Ui.Controls;

/// <summary>
/// A sidebar of <see cref="NavigationViewItem"/>s (tools above, <see cref="FooterMenuItems"/> at the foot)
/// beside a frame showing the page picked. Pages come from the container given to
/// <see cref="SetServiceProvider"/>, so they get their view models by constructor.
/// </summary>
public sealed class NavigationView : Control
{
    private static readonly DependencyPropertyKey MenuItemsKey = DependencyProperty.RegisterReadOnly(
        nameof(MenuItems), typeof(IList), typeof(NavigationView), new PropertyMetadata(null));

    private static readonly DependencyPropertyKey FooterMenuItemsKey = DependencyProperty.RegisterReadOnly(
        nameof(FooterMenuItems), typeof(IList), typeof(NavigationView), new PropertyMetadata(null));

    /// <summary>Dependency properties so the template's lists take these very collections by TemplateBinding.</summary>
    public static readonly DependencyProperty MenuItemsProperty = MenuItemsKey.DependencyProperty;
    public static readonly DependencyProperty FooterMenuItemsProperty = FooterMenuItemsKey.DependencyProperty;

    private IServiceProvider? _services;
    private Frame? _frame;
    private object? _pending;

    static NavigationView()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));

    public NavigationView()
    {
        SetValue(MenuItemsKey, new ObservableCollection<object>());
        SetValue(FooterMenuItemsKey, new ObservableCollection<object>());
        // A click on an item anywhere in the sidebar opens its page.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is NavigationViewItem { TargetPageType: { } page }) Navigate(page);
        }));
    }

    /// <summary>Raised once a page is shown, whichever way it was asked for.</summary>
    public event EventHandler<NavigatedEventArgs>? Navigated;

    public IList MenuItems => (IList)GetValue(MenuItemsProperty);

    public IList FooterMenuItems => (IList)GetValue(FooterMenuItemsProperty);

    /// <summary>Where pages are made from; without one a page needs a parameterless constructor.</summary>
    public void SetServiceProvider(IServiceProvider serviceProvider) => _services = serviceProvider;

    /// <summary>
    /// Shows the page of <paramref name="pageType"/>, giving it <paramref name="dataContext"/> when one is
    /// passed. Asked before the template is applied, the page is shown as soon as it is.
    /// </summary>
    /// <returns>False when the frame refused the navigation.</returns>
    public bool Navigate(Type pageType, object? dataContext = null)
    {
        var page = _services?.GetService(pageType) ?? Activator.CreateInstance(pageType)!;
        if (dataContext is not null && page is FrameworkElement element) element.DataContext = dataContext;
        if (_frame is null)
        {
            _pending = page;
            return true;
        }
        return ReferenceEquals(_frame.Content, page) || _frame.Navigate(page);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _frame = GetTemplateChild("PART_Frame") as Frame;
        if (_frame is null) return;
        _frame.Navigated += OnFrameNavigated;
        if (_pending is not null) _frame.Navigate(_pending);
        _pending = null;
    }

    // The sidebar is the only way between pages: the frame keeps no history, so a Back key or mouse
    // button cannot show a page other than the one the sidebar asked for, and left pages are let go.
    private void OnFrameNavigated(object sender, NavigationEventArgs e)
    {
        while (_frame!.CanGoBack) _frame.RemoveBackEntry();
        Navigated?.Invoke(this, new NavigatedEventArgs(e.Content));
    }
}

/// <summary>The page a <see cref="NavigationView"/> now shows.</summary>
public sealed class NavigatedEventArgs(object page) : EventArgs
{
    public object Page { get; } = page;
}

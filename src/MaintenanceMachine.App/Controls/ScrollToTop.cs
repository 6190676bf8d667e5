using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MaintenanceMachine.App.Controls;

// Attached to a ScrollViewer: when the bound value is replaced, the viewer
// scrolls back to the top.
public static class ScrollToTop
{
    /// <summary>
    /// Any value type works; an equal replacement raises no change and does not scroll.
    /// </summary>
    public static readonly DependencyProperty WhenChangesProperty =
        DependencyProperty.RegisterAttached(
            "WhenChanges", typeof(object), typeof(ScrollToTop),
            new PropertyMetadata(null, OnChanged));

    public static object? GetWhenChanges(DependencyObject element) => element.GetValue(WhenChangesProperty);
    public static void SetWhenChanges(DependencyObject element, object? value) => element.SetValue(WhenChangesProperty, value);

    /// <summary>
    /// Deferred to Loaded priority so the scroll runs after layout has measured the new content.
    /// </summary>
    private static void OnChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // The first value is the initial one; only a replacement scrolls back.
        if (element is ScrollViewer viewer && e.OldValue is not null)
            viewer.Dispatcher.BeginInvoke(viewer.ScrollToTop, DispatcherPriority.Loaded);
    }
}

using System.Windows;
using System.Windows.Media.Animation;

namespace MaintenanceMachine.App.Controls;

/// <summary>
/// Runs an animation for as long as an element is actually drawn.
///
/// A storyboard left running on a hidden element keeps clocking and keeps
/// invalidating the render, costing CPU for nothing. This attached property
/// begins the storyboard when the element becomes visible and removes it when
/// the element is hidden.
/// </summary>
public static class WhileVisible
{
    public static readonly DependencyProperty StoryboardProperty =
        DependencyProperty.RegisterAttached(
            "Storyboard", typeof(Storyboard), typeof(WhileVisible),
            new PropertyMetadata(null, OnStoryboardChanged));

    public static Storyboard? GetStoryboard(FrameworkElement element) =>
        (Storyboard?)element.GetValue(StoryboardProperty);

    public static void SetStoryboard(FrameworkElement element, Storyboard? value) =>
        element.SetValue(StoryboardProperty, value);

    private static void OnStoryboardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        if (e.OldValue is Storyboard oldStoryboard) oldStoryboard.Remove(element);
        // Unsubscribe first so replacing one storyboard with another never leaves two handlers
        // attached.
        element.IsVisibleChanged -= OnIsVisibleChanged;
        if (e.NewValue is Storyboard)
        {
            element.IsVisibleChanged += OnIsVisibleChanged;
            // Apply now so an already visible element starts without waiting for a visibility
            // change.
            Apply(element);
        }
    }

    /// <summary>
    /// The cast holds because the handler is attached only to FrameworkElements.
    /// </summary>
    private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        Apply((FrameworkElement)sender);

    private static void Apply(FrameworkElement element)
    {
        var storyboard = GetStoryboard(element);
        if (storyboard is null) return;
        // Must be controllable, otherwise the later Remove has no effect.
        if (element.IsVisible) storyboard.Begin(element, isControllable: true);
        else storyboard.Remove(element);
    }
}

using Wpf.Ui.Controls;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Decouples "which page" from "which view".
/// Tool landing pages navigate by type without taking a NavigationView dependency themselves.
/// </summary>
public sealed class AppNavigator
{
    /// <summary>
    /// Null until Attach runs. Before then Navigate does nothing and raises no error. A later
    /// Attach replaces the view.
    /// </summary>
    private NavigationView? _view;

    public void Attach(NavigationView view) => _view = view;

    public void Navigate(Type pageType) => _view?.Navigate(pageType, null);
}

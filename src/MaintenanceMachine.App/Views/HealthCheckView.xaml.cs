using System.Windows.Controls;

namespace MaintenanceMachine.App.Views;

/// <summary>
/// Check my PC, as the home page shows it. The page that hosts it binds its DataContext to the HealthCheckViewModel.
/// </summary>
public partial class HealthCheckView : UserControl
{
    /// <summary>
    /// No DataContext is set here, so the bindings use whatever the hosting page provides.
    /// </summary>
    public HealthCheckView() => InitializeComponent();
}

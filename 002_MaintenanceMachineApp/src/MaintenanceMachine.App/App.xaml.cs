namespace MaintenanceMachine.App;

/// <summary>
/// The application. Its assembly carries the version that feedback and the drive health export report.
/// </summary>
public partial class App : System.Windows.Application
{
}

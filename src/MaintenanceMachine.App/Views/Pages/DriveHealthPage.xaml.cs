using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.DriveHealth;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// Drive health view. It does not read on opening: reading every drive takes a while and needs the
/// person to ask, so the page waits for Check drives.
/// </summary>
public partial class DriveHealthPage : Page
{
    public DriveHealthPage(DriveHealthViewModel viewModel)
    {
        // The model is set before InitializeComponent, and no read is started here; reading waits
        // for Check drives.
        DataContext = viewModel;
        InitializeComponent();
    }
}

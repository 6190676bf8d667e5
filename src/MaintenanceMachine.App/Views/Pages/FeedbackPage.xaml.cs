using System.Windows.Controls;
using MaintenanceMachine.App.ViewModels.Feedback;

namespace MaintenanceMachine.App.Views.Pages;

/// <summary>
/// The help and feedback page: a question, a problem or an idea, sent with the PC report if wanted, or copied to
/// send another way.
/// </summary>
public partial class FeedbackPage : Page
{
    public FeedbackPage(FeedbackViewModel viewModel)
    {
        // The DataContext is set before InitializeComponent, so the page's bindings find the view
        // model as soon as they are created.
        DataContext = viewModel;
        InitializeComponent();
    }
}

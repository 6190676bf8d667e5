using MaintenanceMachine.App.ViewModels.Problems;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Platform.Problems;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for Problem history: the Windows event log reader, the page's view model and the page. The
/// activity log it reads the app's own fixes from is registered by <see cref="WindowsRepairServiceCollection.AddWindowsRepair"/>.
/// </summary>
public static class ProblemHistoryServiceCollection
{
    /// <summary>Singletons: the view model keeps the last read on screen across pages.</summary>
    public static IServiceCollection AddProblemHistory(this IServiceCollection services)
    {
        // The activity log the view model reads is registered by AddWindowsRepair. The container
        // resolves at first use, so the order of the two calls doesn't matter.
        return services
            .AddSingleton<IEventSource, WindowsEventSource>()
            .AddSingleton<ProblemHistoryViewModel>()
            .AddPages(pages => pages.AddSingleton<ProblemHistoryPage>());
    }
}

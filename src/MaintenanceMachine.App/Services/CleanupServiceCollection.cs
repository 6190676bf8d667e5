using MaintenanceMachine.App.ViewModels.Cleanup;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Platform.Cleanup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for junk cleanup: the Windows adapters, the category catalog, the scanner and executor the page
/// and Check my PC share, the view model and its page.
/// </summary>
public static class CleanupServiceCollection
{
    /// <summary>
    /// Singletons: the view model keeps its scan across pages, and the history is one file behind one lock. The
    /// licence gate is required, so cleaning can never run ungated; the activity log is recorded to where the
    /// program has one.
    /// </summary>
    public static IServiceCollection AddCleanup(this IServiceCollection services)
    {
        // The view model's constructor is spelled out because the activity log is optional:
        // GetService yields null when nothing registers it. The licence gate uses
        // GetRequiredService, so a missing gate fails at resolution.
        return services
            .AddSingleton<ICleanupFileSystem, CleanupFileSystem>()
            .AddSingleton<IRecycleBin, RecycleBin>()
            .AddSingleton<ICleanupHistory, CleanupHistory>()
            .AddSingleton<IProcessInspector, ProcessInspector>()
            .AddSingleton<Func<IReadOnlyList<CleanupCategory>>>(sp =>
            {
                // The file system adapter is resolved once, but each call of the delegate builds
                // the catalog afresh from it.
                var fs = sp.GetRequiredService<ICleanupFileSystem>();
                return () => CleanupCatalog.Categories(fs);
            })
            .AddSingleton<CleanupScanner>()
            .AddSingleton<CleanupExecutor>()
            .AddSingleton(sp => new CleanupViewModel(
                sp.GetRequiredService<CleanupScanner>(),
                sp.GetRequiredService<CleanupExecutor>(),
                sp.GetRequiredService<IProcessInspector>(),
                sp.GetRequiredService<Func<IReadOnlyList<CleanupCategory>>>(),
                sp.GetRequiredService<ILogger<CleanupViewModel>>(),
                sp.GetService<IActivityLog>(),
                sp.GetRequiredService<ILicenseGate>()))
            .AddPages(pages => pages.AddSingleton<CleanupPage>());
    }
}

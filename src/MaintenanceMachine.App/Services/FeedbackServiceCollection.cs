using MaintenanceMachine.App.ViewModels.Feedback;
using MaintenanceMachine.App.ViewModels.SystemInfo;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.Feedback;
using MaintenanceMachine.Platform.Feedback;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Registration for the help-and-feedback surface: the help pane and the diagnostic report.
/// </summary>
public static class FeedbackServiceCollection
{
    /// <summary>
    /// Singletons, and only those. FeedbackViewModel holds half-typed input; a new instance per call
    /// would lose what the user had typed when the pane is reopened.
    /// </summary>
    public static IServiceCollection AddHelpAndFeedback(this IServiceCollection services)
    {
        // The build travels in the report header and the User-Agent.
        var appVersion = typeof(FeedbackViewModel).Assembly.GetName().Version?.ToString(3) ?? "unknown";
        // appVersion is read once, at registration, and the same string goes to the sender and the
        // view model. ToString(3) drops the fourth part, and an assembly without a version reports
        // "unknown". The Windows version is read again each time the view model calls its
        // delegate.
        return services
            .AddSingleton<IFeedbackSender>(_ => new HttpFeedbackSender(
                FeedbackEndpoint.Active,
                appVersion))
            .AddSingleton<ISupportReportSource>(sp => new SystemInfoReportSource(sp.GetRequiredService<SystemInfoViewModel>()))
            .AddSingleton(sp => new FeedbackViewModel(
                sp.GetRequiredService<IFeedbackSender>(),
                sp.GetRequiredService<ISupportReportSource>(),
                sp.GetRequiredService<IClipboardService>(),
                sp.GetRequiredService<IFileSaveService>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FeedbackViewModel>>(),
                appVersion: appVersion,
                windowsVersion: () => Platform.SystemInfo.WindowsVersion.Read().ToString()))
            .AddPages(pages => pages.AddSingleton<FeedbackPage>());
    }
}

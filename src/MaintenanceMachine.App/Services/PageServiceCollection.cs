using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.App.Services;

/// <summary>Where an area registers its pages.</summary>
public static class PageServiceCollection
{
    /// <summary>
    /// Pages are WPF types, and WPF loads only on Windows. Registering them inside a lambda keeps their types out
    /// of the area's own registration method, so the rest of that registration also builds where WPF is absent
    /// (the tests on Linux).
    /// </summary>
    public static IServiceCollection AddPages(this IServiceCollection services, Action<IServiceCollection> pages)
    {
        // Off Windows the lambda never runs, so no page type is touched and the collection comes
        // back unchanged.
        if (OperatingSystem.IsWindows())
        {
            pages(services);
        }

        return services;
    }
}

using System.Runtime.CompilerServices;
using LicenseServer;
using MaintenanceMachine.App.Services;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MaintenanceMachine.Tests;

/// <summary>
/// Points Local AppData at a folder of this test run's own, so the JSON stores and logs the program
/// writes there never touch the user's files. The tests run one at a time because they share it.
/// </summary>
internal static class TestSetup
{
    /// <summary>
    /// Runs once as this assembly loads, before any test, so every file the program places under
    /// Local AppData lands in this run's temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mm-tests-").FullName);

    /// <summary>
    /// Builds <paramref name="services"/> with the licence service pointed at a refusing stand-in that is gone once
    /// the service has read its address: for tests that only read the licence and ask nothing of it.
    /// </summary>
    internal static ServiceProvider BuildAgainstRefusingServer(IServiceCollection services)
    {
        // Disposed as this method returns, which is safe only because BuildAgainst has already
        // resolved the licence service while the server was up.
        using var server = RefusingLicenseServer.Start();
        return BuildAgainst(server, services);
    }

    /// <summary>Builds <paramref name="services"/> with the licence service pointed at <paramref name="server"/>.</summary>
    internal static ServiceProvider BuildAgainst(RefusingLicenseServer server, IServiceCollection services)
    {
        Environment.SetEnvironmentVariable(LicenseService.ServiceUrlVariable, server.Url);
        try
        {
            var provider = services.BuildServiceProvider();
            // This must happen before the finally clears the setting, or the service would find no
            // address.
            _ = provider.GetRequiredService<ILicenseService>();   // reads the setting and the licence file now
            return provider;
        }
        finally
        {
            // Cleared even when building or resolving throws, so no later test sees this server's
            // address.
            Environment.SetEnvironmentVariable(LicenseService.ServiceUrlVariable, null);
        }
    }
}

/// <summary>The licence gate: answers every fix alike and notes which fixes asked.</summary>
internal sealed class LicenseGateDouble(bool allows) : ILicenseGate
{
    public List<string> Asked { get; } = [];

    public Task<bool> EnsureUnlockedAsync(string fix)
    {
        // Recorded whether or not the fix is allowed.
        Asked.Add(fix);
        return Task.FromResult(allows);
    }
}

/// <summary>The clipboard: keeps what was copied.</summary>
internal sealed class CopiedText : IClipboardService
{
    public string? Text { get; private set; }

    public bool SetText(string text)
    {
        Text = text;
        return true;
    }
}

/// <summary>The save dialog: the user always picks <see cref="Path"/>; keeps the name offered and the text saved.</summary>
internal sealed class SavedFiles : IFileSaveService
{
    public const string Path = @"C:\Users\Ann\Documents\report.txt";

    public string? Name { get; private set; }

    public string? Text { get; private set; }

    public string? SaveText(string suggestedName, string text)
    {
        (Name, Text) = (suggestedName, text);
        // The same path whatever name is offered.
        return Path;
    }
}

using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MaintenanceMachine.Tests;

/// <summary>
/// Points Local AppData at a folder of this test run's own, so the JSON stores and logs the program
/// writes there never touch the user's files. The tests run one at a time because they share it.
/// </summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void UseOwnAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mm-tests-").FullName);
}

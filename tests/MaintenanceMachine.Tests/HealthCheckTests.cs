using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.HealthCheck;
using MaintenanceMachine.App.ViewModels.Problems;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.Storage;
using MaintenanceMachine.Platform.SystemInfo;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// Check my PC from its view model, as the areas' registrations and AddHealthCheck build it, with only the Windows
/// host replayed: a PC with 2 GB in the Recycle Bin, hand-set DNS servers that don't answer, a printer with a stuck
/// document and two blue screens in its logs. The stores, the activity log and the file system are real.
/// </summary>
public sealed class HealthCheckTests : IDisposable
{
    /// <summary>
    /// 2 * GB in the Recycle Bin is what the titles show as "2 GB".
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures TMPDIR before it is
    /// replaced.
    /// </summary>
    private readonly string? _tmpBefore = Environment.GetEnvironmentVariable("TMPDIR");
    private readonly string _temp = Directory.CreateTempSubdirectory("mm-health-").FullName;
    /// <summary>
    /// The activity log is read from this moment, so entries from other runs are left out.
    /// </summary>
    private readonly DateTimeOffset _start = DateTimeOffset.UtcNow;

    public HealthCheckTests()
    {
        // The temporary folder and the stores start empty, so the junk and the history are only this test's own.
        Environment.SetEnvironmentVariable("TMPDIR", _temp);
        // xUnit creates a new instance for each test and doesn't run tests of one class in
        // parallel, so this deletion doesn't race another test here.
        if (Directory.Exists(JsonStore<IgnoredPrinters>.Folder)) Directory.Delete(JsonStore<IgnoredPrinters>.Folder, recursive: true);
    }

    public void Dispose()
    {
        // TMPDIR is restored before the folder it pointed to is deleted.
        Environment.SetEnvironmentVariable("TMPDIR", _tmpBefore);
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task A_quick_check_finds_junk_a_network_fault_and_a_stuck_printer_and_the_ticked_fixes_run_in_order()
    {
        var pc = new Pc();
        var (vm, services) = pc.Build();

        await vm.CheckCommand.ExecuteAsync(null);

        Assert.True(vm.IsSummary);
        // The list order is junk, network, printer. The run order checked below differs.
        Assert.Equal(["Clean up 2 GB of junk", "Fix the connection", "Fix Office"], vm.Fixes.Select(f => f.Fix.Title));
        // Only the first six rows are compared, in the order the view lists them.
        Assert.Equal(
            [AreaStatus.NeedsAttention, AreaStatus.CouldNotCheck, AreaStatus.Good, AreaStatus.ActNow, AreaStatus.ActNow, AreaStatus.NeedsAttention],
            vm.Areas.Take(6).Select(a => a.Status));
        // The two WER events from the replayed logs are counted as one item: "2 times".
        Assert.Equal("Windows crashed with a blue screen 2 times", Assert.Single(Row(vm, HealthArea.Problems).Result!.Items).Name);
        Assert.EndsWith("areas need attention. 1 area couldn't be checked.", vm.Headline);
        // Checking asks nothing of the licence gate; only changes do.
        Assert.Empty(pc.Gate.Asked);

        await vm.ApplyCommand.ExecuteAsync(null);

        Assert.True(vm.IsReport);
        // The printer fix runs before the network fix, even though the summary lists network
        // first.
        Assert.Equal(
            [(HealthFixKind.CleanJunk, ApplyStatus.Done, "Freed 2 GB."),
             (HealthFixKind.FixPrinter, ApplyStatus.Done, "Office: \"Remove stuck documents\" fixed it."),
             (HealthFixKind.FixNetwork, ApplyStatus.Done, "Fixed: \"Switch DNS back to automatic\" did it.")],
            vm.Results.Select(r => (r.Fix.Kind, r.Status, r.Summary)));
        Assert.Equal("3 of 3 fixes done.", vm.Headline);
        // After the fixes, each fixed area is checked again and reads Good.
        Assert.All([HealthArea.Junk, HealthArea.Network, HealthArea.Printers], a => Assert.Equal(AreaStatus.Good, Row(vm, a).Status));
        // The bin was emptied once, and Office's one stuck job was cancelled.
        Assert.Equal((1, 0), (pc.Emptied, pc.Jobs("Office").Count));
        // The netsh call ending in source=dhcp switched the adapter back to automatic DNS.
        Assert.False(pc.Adapter.DnsIsManual);
        // A single licence question covers all three fixes.
        Assert.Equal(["Check my PC: fix"], pc.Gate.Asked);
        Assert.Equal(
            [ActivityKind.CheckMyPc, ActivityKind.JunkCleanup, ActivityKind.PrinterFix, ActivityKind.NetworkFix],
            services.GetRequiredService<IActivityLog>().Read(_start).Select(e => e.Kind));
        Assert.Empty(pc.Restarts);

        // Problem history reads that check as the last one.
        var history = services.GetRequiredService<ProblemHistoryViewModel>();
        await history.LoadAsync();
        Assert.StartsWith("\"New\" means since your last Check my PC on ", history.NewSince);
    }

    [Fact]
    public async Task Without_a_licence_no_fix_runs_and_no_printer_is_removed()
    {
        // The gate refuses every request.
        var pc = new Pc(licensed: false);
        var (vm, services) = pc.Build();
        await vm.CheckCommand.ExecuteAsync(null);

        await vm.ApplyCommand.ExecuteAsync(null);
        await vm.RemovePrinterCommand.ExecuteAsync(Printer("Office"));

        // Refused fixes leave the view on the summary with no results.
        Assert.True(vm.IsSummary);
        Assert.Empty(vm.Results);
        // Nothing is emptied, the job stays, and no tool runs.
        Assert.Equal((0, 1, 0), (pc.Emptied, pc.Jobs("Office").Count, pc.Commands.Count));
        Assert.Single(pc.Printers());
        // The licence is asked before the confirmation, so a refusal never reaches the person.
        Assert.Empty(pc.Confirmed);
        Assert.Equal(["Check my PC: fix", "Check my PC: remove a printer"], pc.Gate.Asked);
        Assert.Equal([ActivityKind.CheckMyPc], services.GetRequiredService<IActivityLog>().Read(_start).Select(e => e.Kind));
    }

    [Fact]
    public async Task A_silent_printer_counts_once_per_run_and_is_ignored_whatever_its_names_case_and_only_once()
    {
        var pc = new Pc();
        // The copier is on the network and ReachableAsync always answers false, so it is silent.
        pc.Add(new PrinterInfo("Old copier", "HP Universal Printing PCL 6", "IP_10.0.0.9", "10.0.0.9", PrinterKind.Network, false, PrinterState.Ready));
        var (vm, services) = pc.Build();
        await vm.CheckCommand.ExecuteAsync(null);
        Assert.True(Row(vm, HealthArea.Printers).Result!.Items.Single(i => i.Name == "Old copier").CanRemovePrinter);

        // The printer fix has the printers looked at again; that second look is the same run.
        await vm.ApplyCommand.ExecuteAsync(null);
        // The fix looks at the printers a second time, yet the silent count rises only once per
        // run.
        Assert.Equal(1, services.GetRequiredService<PrinterHistory>().Get("Old copier")!.SilentChecks);

        await vm.IgnorePrinterCommand.ExecuteAsync(Printer("OLD COPIER"));
        // Names are matched without case, so the second request adds nothing and the first
        // spelling is kept.
        await vm.IgnorePrinterCommand.ExecuteAsync(Printer("Old copier"));

        Assert.Equal(["OLD COPIER"], services.GetRequiredService<IStateStore<IgnoredPrinters>>().Load()!.Names);
        Assert.Equal(["Office"], Row(vm, HealthArea.Printers).Result!.Items.Select(i => i.Name));
    }

    [Fact]
    public async Task Removing_a_printer_asks_in_the_Cores_words_and_is_recorded()
    {
        var pc = new Pc();
        var (vm, services) = pc.Build();
        await vm.CheckCommand.ExecuteAsync(null);

        await vm.RemovePrinterCommand.ExecuteAsync(Printer("Office"));

        // The question shown to the person must be the text PrinterHistory builds, word for word.
        Assert.Equal(services.GetRequiredService<PrinterHistory>().RemoveConfirmation("Office"), Assert.Single(pc.Confirmed));
        Assert.Empty(pc.Printers());
        Assert.Equal("No printers installed.", Row(vm, HealthArea.Printers).Detail);
        // The Printers area no longer counts, leaving four areas needing attention.
        Assert.Equal("4 areas need attention. 1 area couldn't be checked.", vm.Headline);
        Assert.DoesNotContain(vm.Fixes, f => f.Fix.Area == HealthArea.Printers);
        Assert.Contains(services.GetRequiredService<IActivityLog>().Read(_start), e => e.Kind == ActivityKind.PrinterRemoved);
    }

    [Fact]
    public async Task A_network_fix_that_finds_the_connection_already_working_counts_as_done()
    {
        var (_, services) = new Pc().Build();
        var runner = services.GetRequiredService<HealthCheckRunner>();
        var fix = (await runner.CheckAsync(false)).Areas.Single(a => a.Area == HealthArea.Network).Fixes.Single();
        // The first apply switches DNS to the router, so the second finds the connection already
        // working.
        await runner.ApplyAsync([fix]);

        // The recheck after the first fix left nothing to try.
        var again = Assert.Single((await runner.ApplyAsync([fix])).Results);

        Assert.Equal((ApplyStatus.Done, "The connection works now."), (again.Status, again.Summary));
    }

    [Fact]
    public async Task An_area_past_its_time_limit_is_reported_as_not_checked_and_its_late_failure_is_handed_on()
    {
        var late = new SlowArea();
        var abandoned = new List<(HealthArea, Exception)>();
        // The runner is built directly, with a callback that collects failures from areas it has
        // stopped waiting for.
        var runner = new HealthCheckRunner([late, new SlowArea { Area = HealthArea.System, Answers = true }], abandoned: (a, e) => abandoned.Add((a, e)));

        var report = await runner.CheckAsync(false);

        Assert.Equal(
            [(AreaStatus.CouldNotCheck, "Couldn't check: it took too long to answer."), (AreaStatus.Good, "Fine.")],
            report.Areas.Select(a => (a.Status, a.Headline)));
        // The report is already out when the held area fails. The failure goes to the callback,
        // not to the report.
        late.Release.SetException(new IOException("The device is not ready."));
        // This gives the continuation that calls the callback time to run.
        await Task.Delay(100);
        Assert.Equal((HealthArea.Drives, "The device is not ready."), (abandoned.Single().Item1, abandoned.Single().Item2.Message));
    }

    [Fact]
    public async Task A_cancelled_check_goes_back_to_the_start_and_records_nothing()
    {
        var pc = new Pc { Hold = new TaskCompletionSource<bool>() };
        var (vm, services) = pc.Build();

        var check = vm.CheckCommand.ExecuteAsync(null);
        // This waits until the check is inside the ping, so the cancel lands mid-check.
        await pc.Held.Task;
        Assert.True(vm.IsChecking && vm.IsBusy);
        vm.CancelCommand.Execute(null);
        await check;
        // The held ping is released only after the cancelled check has returned.
        pc.Hold.SetResult(true);

        Assert.True(vm.IsReady && !vm.IsBusy);
        Assert.Equal("The check was stopped. Nothing was changed.", vm.Message);
        Assert.Empty(vm.Fixes);
        // A cancelled check leaves no activity entry, not even CheckMyPc.
        Assert.Empty(services.GetRequiredService<IActivityLog>().Read(_start));
    }

    private static AreaRow Row(HealthCheckViewModel vm, HealthArea area) => vm.Areas.Single(a => a.Area == area);

    private static AreaItem Printer(string name) => new(name, AreaStatus.NeedsAttention, "Not answering", PrinterName: name, NotAnswering: true);

    /// <summary>An area that answers "Fine." at once, or holds on, deaf to its time limit, until released.</summary>
    private sealed class SlowArea : IHealthArea
    {
        public HealthArea Area { get; init; } = HealthArea.Drives;
        public bool Answers { get; init; }
        public TaskCompletionSource<AreaResult> Release { get; } = new();

        /// <summary>
        /// A 200 ms limit lets the runner give up quickly on the held area.
        /// </summary>
        public TimeSpan Timeout(HealthContext context) => TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// The token is ignored, so only the runner's time limit ends the wait for Release.
        /// </summary>
        public Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken) =>
            Answers ? Task.FromResult(new AreaResult(Area, AreaStatus.Good, "Fine.", [], [], [])) : Release.Task;

        public Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<OperationProgress>? progress, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// The Windows host of one PC: the Recycle Bin, no running programs, no drives that report, no restart waiting,
    /// two blue screens, one Ethernet adapter on hand-set DNS servers that don't answer while the router's does
    /// (ipconfig and netsh change it as they would), a USB printer with a stuck document, and a WMI that knows nothing.
    /// Also the person: the licence gate, the restart and the confirmations they answer.
    /// </summary>
    private sealed class Pc(bool licensed = true) : IRecycleBin, IProcessInspector, IDriveHealthSource, IRestartSignal, IEventSource,
        INetworkProbe, IProcessRunner, IRestorePoint, IPrinterSystem, IWindowsQueries, ILicenseGate, IRestartService, IConfirmService
    {
        private const string Router = "192.168.1.1";
        private readonly List<PrinterInfo> _printers = [new("Office", "HP LaserJet", "USB001", null, PrinterKind.Usb, true, PrinterState.Ready)];
        /// <summary>
        /// Job 7 carries the Error flag and is thirty minutes old, which makes it the stuck
        /// document.
        /// </summary>
        private readonly List<PrintJob> _jobs = [new(7, "Office", "Invoice.pdf", "ana", DateTimeOffset.UtcNow.AddMinutes(-30), JobFlags.Error)];
        private long _bin = 2 * GB;

        /// <summary>
        /// Asked records every fix name put to the gate, and Allows is what it answers.
        /// </summary>
        public (List<string> Asked, bool Allows) Gate { get; } = ([], licensed);
        public List<string> Commands { get; } = [];
        public List<string> Restarts { get; } = [];
        public List<(string, string, string, string)> Confirmed { get; } = [];
        public int Emptied { get; private set; }

        /// <summary>When set, the ping to the router waits for it, and <see cref="Held"/> says it has been reached.</summary>
        public TaskCompletionSource<bool>? Hold { get; init; }
        public TaskCompletionSource Held { get; } = new();

        public NetworkAdapter Adapter { get; private set; } = new(
            "{00000000-0000-0000-0000-000000000001}", "Ethernet", "Realtek PCIe GbE Family Controller", AdapterKind.Ethernet,
            IsHardware: true, IsEnabled: true, IsUp: true, MediaConnected: true, HasDefaultRoute: true, RouteMetric: 0,
            IPv4Addresses: ["192.168.1.20"], Gateways: [Router], DnsServers: ["10.9.9.9"], DnsIsManual: true);

        public (HealthCheckViewModel, ServiceProvider) Build()
        {
            // The fakes are registered after the areas' own registrations, so they are the ones
            // resolved.
            var services = new ServiceCollection().AddLogging()
                .AddWindowsRepair().AddCleanup().AddDriveHealth().AddNetwork().AddPrinters().AddProblemHistory().AddSystemInfo().AddHealthCheck()
                .AddSingleton<IRecycleBin>(this).AddSingleton<IProcessInspector>(this).AddSingleton<IDriveHealthSource>(this)
                .AddSingleton<IRestartSignal>(this).AddSingleton<IEventSource>(this).AddSingleton<INetworkProbe>(this)
                .AddSingleton<IProcessRunner>(this).AddSingleton<IRestorePoint>(this).AddSingleton<IPrinterSystem>(this)
                .AddSingleton<IWindowsQueries>(this).AddSingleton<ILicenseGate>(this).AddSingleton<IRestartService>(this)
                .AddSingleton<IConfirmService>(this)
                .BuildServiceProvider();
            return (services.GetRequiredService<HealthCheckViewModel>(), services);
        }

        public void Add(PrinterInfo printer) => _printers.Add(printer);

        /// <summary>
        /// Three items are reported whenever the bin holds any bytes.
        /// </summary>
        public (long Bytes, long Items) Query() => (_bin, _bin > 0 ? 3 : 0);
        public void Empty() => (Emptied, _bin) = (Emptied + 1, 0);

        public bool IsAnyRunning(IEnumerable<string> processNames) => false;
        public bool RequestClose(IEnumerable<string> processNames, TimeSpan timeout) => true;
        public bool HasVisibleWindows(IEnumerable<string> processNames) => false;
        public bool StopBackgroundOnly(IEnumerable<string> processNames, TimeSpan timeout) => true;

        public IReadOnlyList<PhysicalDrive> ListDrives() => [];
        public RawHealthData Read(PhysicalDrive drive) => throw new InvalidOperationException();
        public bool IsRestartPending() => false;

        /// <summary>
        /// Two WER system events, three and two days ago, give the blue-screen count of 2.
        /// </summary>
        public EventRead Read(IReadOnlyList<EventQuery> queries, DateTimeOffset since) => new(
            [.. new[] { 3, 2 }.Select(days => new LogEvent(LogName.System, ProblemAnalysis.WerSystem, 1001, DateTimeOffset.Now.AddDays(-days), 2, ["0x0000009f"]))],
            queries.Count, 0);
        public DateTimeOffset? OldestEntry(LogName log) => null;

        public IReadOnlyList<NetworkAdapter> Adapters() => [Adapter];
        public WiFiInfo? WiFi(NetworkAdapter adapter) => null;
        public bool IsRemoteSession => false;

        public async Task<bool> PingAsync(string address, CancellationToken cancellationToken)
        {
            // TrySetResult is used because the check pings more than once.
            Held.TrySetResult();
            if (Hold is not null) await Hold.Task;
            // Only the router answers a ping.
            return address == Router;
        }

        public Task<bool> TcpConnectAsync(string address, int port, CancellationToken cancellationToken) => Task.FromResult(false);
        public Task<bool> ResolveAsync(string name, string? dnsServer, CancellationToken cancellationToken) => Task.FromResult(dnsServer == Router);
        public Task<InternetProbeResult> InternetAsync(CancellationToken cancellationToken) => Task.FromResult(InternetProbeResult.Ok);

        public Task<int> RunAsync(ToolCommand command, Action<string> onOutput, CancellationToken cancellationToken)
        {
            Commands.Add(command.FileName + " " + command.Arguments);
            // Only the switch back to DHCP changes the adapter; every other command just succeeds.
            if (command.Arguments.EndsWith("source=dhcp")) Adapter = Adapter with { DnsServers = [Router], DnsIsManual = false };
            return Task.FromResult(0);
        }

        public Task<(RestorePointResult Result, string? Message)> CreateAsync(string description, CancellationToken cancellationToken) =>
            Task.FromResult<(RestorePointResult, string?)>((RestorePointResult.Created, null));

        public IReadOnlyList<PrinterInfo> Printers() => [.. _printers];
        public IReadOnlyList<PrintJob> Jobs(string printerName) => [.. _jobs.Where(j => j.PrinterName == printerName)];
        public SpoolerState Spooler() => SpoolerState.Running;
        public int SpoolFileCount() => _jobs.Count;
        /// <summary>
        /// No network printer is ever reachable.
        /// </summary>
        public Task<bool> ReachableAsync(string host, CancellationToken cancellationToken) => Task.FromResult(false);
        public Task<bool> StopSpoolerAsync(CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<bool> StartSpoolerAsync(CancellationToken cancellationToken) => Task.FromResult(true);
        public int DeleteSpoolFiles() => 0;
        public Task<FixOutcome> ResumeAsync(string printerName, CancellationToken cancellationToken) => Task.FromResult(new FixOutcome(true, "Resumed."));
        public Task<FixOutcome> PrintTestPageAsync(string printerName, CancellationToken cancellationToken) => Task.FromResult(new FixOutcome(true, "Sent."));
        public Task<FixOutcome> SetDefaultAsync(string printerName, CancellationToken cancellationToken) => Task.FromResult(new FixOutcome(true, "Default."));

        public Task<FixOutcome> CancelJobsAsync(string printerName, IReadOnlyList<uint> jobIds, CancellationToken cancellationToken)
        {
            _jobs.RemoveAll(j => jobIds.Contains(j.Id));
            return Task.FromResult(new FixOutcome(true, $"{jobIds.Count} document removed."));
        }

        public Task<FixOutcome> RemovePrinterAsync(string printerName, CancellationToken cancellationToken)
        {
            _printers.RemoveAll(p => p.Name == printerName);
            return Task.FromResult(new FixOutcome(true, $"{printerName} was removed."));
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql) => [];
        public IReadOnlyDictionary<string, object?> Invoke(string scope, string objectPath, string method) => new Dictionary<string, object?>();
        public object? Value(string key, string name) => null;
        public IReadOnlyList<string> SubKeys(string key) => [];

        public Task<bool> EnsureUnlockedAsync(string fix)
        {
            Gate.Asked.Add(fix);
            return Task.FromResult(Gate.Allows);
        }

        public Task<bool> ConfirmAndRestartAsync(string reason)
        {
            Restarts.Add(reason);
            // The restart is always declined.
            return Task.FromResult(false);
        }

        /// <summary>
        /// The short overload supplies "Cancel" so both overloads record the same four fields.
        /// </summary>
        public Task<bool> ConfirmAsync(string title, string text, string yes) => ConfirmAsync(title, text, yes, "Cancel");

        public Task<bool> ConfirmAsync(string title, string text, string yes, string no)
        {
            Confirmed.Add((title, text, yes, no));
            // Every confirmation is accepted and recorded.
            return Task.FromResult(true);
        }
    }
}

/*
 * Tests the printers page through its view model as AddPrinters wires it, with Windows' printer
 * layer replaced by PrinterReplay and prompts by ConfirmReplay. Alongside it are direct tests of
 * diagnosis, the fix runner, the stuck-job rule, classification, history days and the real
 * reachability check. Each test gets a new instance, so the replay, the confirm double and the
 * start time are fresh, and the constructor empties the saved history. Page builds a provider
 * where these doubles and a gate double replace earlier registrations, and returns it so tests can
 * read the activity log and history from the same provider. Every replay change is appended to
 * Changes, which the tests compare.
 */
using System.Net;
using System.Net.Sockets;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Printers;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Platform.Printers;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// Printers through the page's model as AddPrinters builds it, with Windows' printers, queues and spooler replayed;
/// the rules for stuck documents, printer kinds and the history's days; the real reachability check on this machine.
/// </summary>
public sealed class PrintersTests
{
    /// <summary>
    /// Per the theory below, half an hour of waiting makes a job with no flags stuck.
    /// </summary>
    private static readonly DateTimeOffset HalfAnHourAgo = DateTimeOffset.UtcNow.AddMinutes(-30);
    /// <summary>
    /// Activity is read from this instant, so entries from earlier tests are ignored.
    /// </summary>
    private readonly DateTimeOffset _start = DateTimeOffset.UtcNow;
    private readonly PrinterReplay _windows = new();
    private readonly ConfirmReplay _confirm = new();

    /// <summary>
    /// The history is a saved file shared across tests; saving an empty one starts each test with
    /// no sightings.
    /// </summary>
    public PrintersTests() => new PrinterHistoryStore().Save(new PrinterHistoryData([]));

    [Fact]
    public async Task A_stuck_document_behind_a_stopped_spooler_is_checked_and_fixed_until_the_printer_is_ready()
    {
        _windows.SpoolerNow = SpoolerState.Stopped;
        // A single USB printer with an errored job, behind a stopped spooler.
        _windows.Add(Usb("Office"), new PrintJob(7, "Office", "Invoice.pdf", "ana", HalfAnHourAgo, JobFlags.Error));
        var (page, services) = Page();

        await page.RefreshAsync();
        Assert.Equal("Printing is switched off in Windows. Check a printer to start it again.", page.ListNote);
        await page.CheckCommand.ExecuteAsync(page.Printers.Single().Printer.Name);
        Assert.True(page.IsResults && page.CanFix);
        // One problem found and three checks left unrun.
        Assert.Equal(["Problem", "Not checked", "Not checked", "Not checked"], page.Checks.Select(c => c.StatusText));

        await page.FixMyPrinterCommand.ExecuteAsync(null);

        Assert.True(page.IsResults && page.Report!.IsReady);
        Assert.Equal("Your printer is ready", page.Report.Headline);
        // The spooler is started first, but the printer is not ready yet, so removing the stuck
        // job follows. The activity entry credits this last fix.
        Assert.Equal(["Start the Print Spooler: The Print Spooler is running.", "Remove stuck documents: 1 document removed."], page.Attempts);
        Assert.Equal(["OK", "OK", "Not checked", "OK"], page.Checks.Select(c => c.StatusText));
        // "1 document removed." is what CancelJobsAsync returns for one id, so the job left by
        // cancelling.
        Assert.Empty(_windows.Queue("Office"));
        Assert.Contains(Activity(services), e => e is { Kind: ActivityKind.PrinterFix, Summary: "Office: \"Remove stuck documents\" fixed it." });
    }

    [Fact]
    public async Task With_the_spooler_stopped_and_no_printer_listed_the_fix_that_needs_no_name_still_runs()
    {
        // Windows can list no printers while the spooler is stopped; the check still knows which one it was asked about.
        (_windows.SpoolerNow, _windows.ListsWhileStopped) = (SpoolerState.Stopped, false);
        _windows.Add(Usb("Office"));

        var report = await new PrinterDiagnosis(_windows).RunAsync("Office");
        // Both are built on the replay alone, with no view model, gate or prompt.
        var run = await new PrinterFixRunner(_windows).FixMyPrinterAsync(report);

        // Windows listed no printer, so the report holds none, yet starting the spooler needs no
        // name and makes printing ready.
        Assert.Null(report.Printer);
        Assert.Equal(PrinterFix.StartSpooler, run.FixedBy);
        Assert.True(run.Final.IsReady);
    }

    [Fact]
    public async Task Only_the_ticked_waiting_documents_are_removed()
    {
        // Both documents were queued just now with no flags.
        _windows.Add(Usb("Office"), Waiting(1, "Letter"), Waiting(2, "Photos"));
        var (page, services) = Page();
        await page.CheckCommand.ExecuteAsync("Office");

        // Only Photos is ticked; Letter must stay in both the queue and the page's list.
        page.OtherJobs.Single(j => j.Job.Document == "Photos").IsSelected = true;
        await page.RemoveChosenCommand.ExecuteAsync(null);

        Assert.Equal(["Letter"], _windows.Queue("Office").Select(j => j.Document));
        Assert.Equal(["Letter"], page.OtherJobs.Select(j => j.Job.Document));
        Assert.Contains(Activity(services), e => e is { Kind: ActivityKind.PrinterFix, Summary: "Office: chosen documents: 1 document removed." });
    }

    [Fact]
    public async Task Deep_clean_and_removing_a_silent_printer_ask_first_in_the_Cores_words_and_the_history_is_shared()
    {
        // With Answers false every reachability check fails, so the network printer counts as
        // silent and may be removed.
        _windows.Answers = false;
        _windows.Add(Network("Old copier"), Waiting(3, "Minutes"));
        var (page, services) = Page();
        var history = services.GetRequiredService<PrinterHistory>();
        await page.CheckCommand.ExecuteAsync("Old copier");
        Assert.True(page.CanRemove);
        Assert.Equal("Not answering (first noticed today)", page.Silent);
        // The page and this test resolve one PrinterHistory, which has counted one silent check.
        Assert.Equal(1, history.Get("Old copier")!.SilentChecks);

        // Declining both prompts must leave Windows untouched.
        _confirm.Answer = false;
        await page.RunToolCommand.ExecuteAsync("DeepClean");
        await page.RemovePrinterCommand.ExecuteAsync(null);
        Assert.Empty(_windows.Changes);
        Assert.Equal(("Deep clean the print queue?", "Deep clean the print queue"), (_confirm.Asked[0].Title, _confirm.Asked[0].Yes));
        Assert.Contains("It removes every waiting document on every printer", _confirm.Asked[0].Text);
        // The remove prompt must match what the history builds for this printer.
        Assert.Equal(history.RemoveConfirmation("Old copier"), _confirm.Asked[1]);

        _confirm.Answer = true;
        await page.RunToolCommand.ExecuteAsync("DeepClean");
        await page.RemovePrinterCommand.ExecuteAsync(null);

        // Deep clean stops the spooler, deletes spool files and starts it again in that order,
        // then the removal follows.
        Assert.Equal(["stop spooler", "delete spool files", "start spooler", "remove Old copier"], _windows.Changes);
        Assert.True(page.IsList);
        Assert.Empty(page.Printers);
        // Removing the printer also drops it from the history.
        Assert.Null(history.Get("Old copier"));
        Assert.Equal([ActivityKind.PrintQueueDeepClean, ActivityKind.PrinterRemoved], Activity(services).Select(e => e.Kind));
    }

    [Fact]
    public async Task Without_a_licence_nothing_on_the_printers_changes()
    {
        // A paused printer with a stuck job and a waiting one, so every button has work to do.
        _windows.Add(Usb("Office", PrinterState.Paused), new PrintJob(7, "Office", "Invoice.pdf", "ana", HalfAnHourAgo, JobFlags.Error), Waiting(8, "Letter"));
        var (page, services) = Page(licensed: false);
        await page.CheckCommand.ExecuteAsync("Office");
        page.OtherJobs.Single().IsSelected = true;

        await page.FixMyPrinterCommand.ExecuteAsync(null);
        // Each tool runs by its own parameter, so every tool the page lists is covered.
        foreach (var tool in page.Tools)
        {
            await page.RunToolCommand.ExecuteAsync(tool.Parameter);
        }
        await page.RemoveChosenCommand.ExecuteAsync(null);
        await page.MakeDefaultCommand.ExecuteAsync(null);
        await page.RemovePrinterCommand.ExecuteAsync(null);

        Assert.Empty(_windows.Changes);
        // No prompt appears, so the licence refusal comes before any confirmation.
        Assert.Empty(_confirm.Asked);
        Assert.Empty(Activity(services));
        Assert.Equal(PrinterVerdict.Paused, page.Report!.Verdict);
    }

    [Theory]
    [InlineData(JobFlags.None, true)]
    [InlineData(JobFlags.Printed, false)]
    [InlineData(JobFlags.Deleted, false)]
    [InlineData(JobFlags.Complete | JobFlags.Retained, false)]
    public void A_printed_or_kept_document_is_not_stuck_however_long_it_has_waited(JobFlags flags, bool stuck) =>
        Assert.Equal(stuck, new PrintJob(1, "Office", "Report", "ana", HalfAnHourAgo, flags).IsStuck(DateTimeOffset.UtcNow));

    [Theory]
    [InlineData("Canon Generic Plus XPS", "IP_10.0.0.5", PrinterKind.Network, "10.0.0.5")]
    [InlineData("Kyocera TASKalfa 2552ci XPS", "USB001", PrinterKind.Usb, null)]
    [InlineData("Microsoft Print To PDF", "PORTPROMPT:", PrinterKind.Virtual, null)]
    [InlineData("PDFCreator", "pdfcmon", PrinterKind.Virtual, null)]
    [InlineData("HP Universal Printing PCL 6", "192.168.1.50", PrinterKind.Network, "192.168.1.50")]
    [InlineData("HP Universal Printing PCL 6", "IP_192.168.1.50_1", PrinterKind.Network, "192.168.1.50")]
    [InlineData("HP Universal Printing PCL 6", "LPT1:", PrinterKind.Local, null)]
    public void The_port_decides_the_kind_before_the_driver_name_and_an_address_as_port_name_is_read(
        string driver, string port, PrinterKind kind, string? host)
    {
        // HostFromPort reads the address from an "IP_" port, with or without a trailing suffix, or
        // from a bare address; other ports give null. For example, the same universal driver is
        // Network on an address port but Local on "LPT1:".
        var found = PrinterClassifier.HostFromPort(port);
        Assert.Equal((kind, host), (PrinterClassifier.Classify("Office", driver, port, found), found));
    }

    [Fact]
    public void Today_in_the_printer_history_is_the_day_where_the_person_is()
    {
        // Silent since 23:00 on 1 May in UTC+10, and now 00:30 on 2 May there: the same day in UTC, not where they are.
        var store = new PrinterHistoryStore();
        // 13:00 and 14:30 UTC fall on one UTC day but on two local days at a ten-hour offset. Both
        // texts must therefore use the "since" form.
        store.Save(new PrinterHistoryData(new() { ["Office"] = new PrinterSighting(null, new DateTimeOffset(2025, 5, 1, 13, 0, 0, TimeSpan.Zero), 1) }));
        var history = new PrinterHistory(store, new Clock(new DateTimeOffset(2025, 5, 1, 14, 30, 0, TimeSpan.Zero), TimeSpan.FromHours(10)));

        Assert.StartsWith("Hasn't answered since ", history.SilentText("Office"));
        Assert.StartsWith("It hasn't answered since ", history.RemoveConfirmation("Office").Body);
    }

    [Fact]
    public async Task The_reachability_check_finds_a_printer_port_answering_on_this_machine()
    {
        // A fixed port can collide with another run, which the catch covers.
        using var printer = new TcpListener(IPAddress.Loopback, 9100);
        try
        {
            printer.Start();
        }
        catch (SocketException)
        {
            // Another test run holds the port: something answers there all the same.
        }

        // Loopback answers whether this test or another process holds the port.
        Assert.True(await new PrinterSystem().ReachableAsync("127.0.0.1", CancellationToken.None));
    }

    /// <summary>
    /// Each call builds a separate provider; the doubles registered last replace any earlier ones
    /// for the same interface.
    /// </summary>
    private (PrintersViewModel Page, ServiceProvider Services) Page(bool licensed = true)
    {
        var services = new ServiceCollection().AddLogging().AddWindowsRepair().AddPrinters()
            .AddSingleton<IPrinterSystem>(_windows)
            .AddSingleton<ILicenseGate>(new LicenseGateDouble(licensed))
            .AddSingleton<IConfirmService>(_confirm)
            .BuildServiceProvider();
        return (services.GetRequiredService<PrintersViewModel>(), services);
    }

    /// <summary>
    /// Only entries written since this test started.
    /// </summary>
    private IReadOnlyList<ActivityEntry> Activity(ServiceProvider services) => services.GetRequiredService<IActivityLog>().Read(_start);

    /// <summary>
    /// A ready, non-default USB printer unless another state is given.
    /// </summary>
    private static PrinterInfo Usb(string name, PrinterState state = PrinterState.Ready) =>
        new(name, "HP LaserJet", "USB001", null, PrinterKind.Usb, false, state);

    private static PrinterInfo Network(string name) =>
        new(name, "HP Universal Printing PCL 6", "IP_10.0.0.9", "10.0.0.9", PrinterKind.Network, false, PrinterState.Ready);

    /// <summary>
    /// Add overwrites the printer name with the printer the job is added under.
    /// </summary>
    private static PrintJob Waiting(uint id, string document) => new(id, "Office", document, "ana", DateTimeOffset.UtcNow, JobFlags.None);

    /// <summary>
    /// Answers every prompt with Answer and records each one; the three-argument form records
    /// "Cancel" as the no label.
    /// </summary>
    private sealed class ConfirmReplay : IConfirmService
    {
        public bool Answer;
        public List<(string Title, string Text, string Yes, string No)> Asked { get; } = [];

        public Task<bool> ConfirmAsync(string title, string text, string yes) => ConfirmAsync(title, text, yes, "Cancel");

        public Task<bool> ConfirmAsync(string title, string text, string yes, string no)
        {
            Asked.Add((title, text, yes, no));
            return Task.FromResult(Answer);
        }
    }

    /// <summary>
    /// A fixed instant and a zone with a fixed offset and no daylight rules, so the local day is
    /// reproducible.
    /// </summary>
    private sealed class Clock(DateTimeOffset now, TimeSpan offset) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;

        public override TimeZoneInfo LocalTimeZone { get; } = TimeZoneInfo.CreateCustomTimeZone("Here", offset, "Here", "Here");
    }

    /// <summary>
    /// Windows' printers, queues and spooler as the adapter reports them: while the spooler is stopped the printers
    /// still come from the registry, unless told otherwise. Every change is logged.
    /// </summary>
    private sealed class PrinterReplay : IPrinterSystem
    {
        private readonly List<PrinterInfo> _printers = [];
        private readonly List<PrintJob> _jobs = [];
        public SpoolerState SpoolerNow = SpoolerState.Running;
        public bool ListsWhileStopped = true, Answers = true;
        public List<string> Changes { get; } = [];

        public void Add(PrinterInfo printer, params PrintJob[] jobs)
        {
            _printers.Add(printer);
            // Jobs are stamped with this printer's name, whatever they were created with.
            _jobs.AddRange(jobs.Select(j => j with { PrinterName = printer.Name }));
        }

        public IEnumerable<PrintJob> Queue(string printerName) => _jobs.Where(j => j.PrinterName == printerName);

        /// <summary>
        /// While the spooler is stopped, the list is empty only when ListsWhileStopped is false.
        /// ToList returns a copy of the replay's list.
        /// </summary>
        public IReadOnlyList<PrinterInfo> Printers() => SpoolerNow == SpoolerState.Running || ListsWhileStopped ? _printers.ToList() : [];
        public IReadOnlyList<PrintJob> Jobs(string printerName) => Queue(printerName).ToList();
        public SpoolerState Spooler() => SpoolerNow;
        /// <summary>
        /// Counts every job on every printer.
        /// </summary>
        public int SpoolFileCount() => _jobs.Count;
        public Task<bool> ReachableAsync(string host, CancellationToken cancellationToken) => Task.FromResult(Answers);
        public Task<bool> StopSpoolerAsync(CancellationToken cancellationToken) => Change("stop spooler", () => SpoolerNow = SpoolerState.Stopped, true);
        public Task<bool> StartSpoolerAsync(CancellationToken cancellationToken) => Change("start spooler", () => SpoolerNow = SpoolerState.Running, true);

        /// <summary>
        /// Removes every job on every printer and returns how many there were.
        /// </summary>
        public int DeleteSpoolFiles()
        {
            Changes.Add("delete spool files");
            var count = _jobs.Count;
            _jobs.Clear();
            return count;
        }

        /// <summary>
        /// Overwrites the printer's slot with a Ready copy made by with.
        /// </summary>
        public Task<FixOutcome> ResumeAsync(string printerName, CancellationToken cancellationToken) =>
            Change("resume", () => _printers[_printers.FindIndex(p => p.Name == printerName)] = _printers.Find(p => p.Name == printerName)! with { State = PrinterState.Ready }, new FixOutcome(true, "Resumed."));

        /// <summary>
        /// Removes matching ids on any printer; the message counts the ids passed in.
        /// </summary>
        public Task<FixOutcome> CancelJobsAsync(string printerName, IReadOnlyList<uint> jobIds, CancellationToken cancellationToken) =>
            Change("cancel", () => _jobs.RemoveAll(j => jobIds.Contains(j.Id)), new FixOutcome(true, jobIds.Count == 1 ? "1 document removed." : $"{jobIds.Count} documents removed."));

        /// <summary>
        /// A test page changes nothing and isn't logged.
        /// </summary>
        public Task<FixOutcome> PrintTestPageAsync(string printerName, CancellationToken cancellationToken) => Task.FromResult(new FixOutcome(true, "Sent."));
        public Task<FixOutcome> SetDefaultAsync(string printerName, CancellationToken cancellationToken) => Change("default", () => { }, new FixOutcome(true, "Default."));

        public Task<FixOutcome> RemovePrinterAsync(string printerName, CancellationToken cancellationToken) =>
            Change("remove " + printerName, () => _printers.RemoveAll(p => p.Name == printerName), new FixOutcome(true, $"{printerName} was removed."));

        /// <summary>
        /// Logs the change before applying it, then returns the given result as a completed task.
        /// </summary>
        private Task<T> Change<T>(string what, Action change, T result)
        {
            Changes.Add(what);
            change();
            return Task.FromResult(result);
        }
    }
}

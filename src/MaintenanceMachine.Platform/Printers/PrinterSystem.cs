using System.ComponentModel;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using Microsoft.Win32;

namespace MaintenanceMachine.Platform.Printers;

/// <summary>
/// Windows' printers, their queues and the Print Spooler: winspool for the printers and jobs, the service manager
/// for the spooler, the registry for what Windows keeps about printers while the spooler is stopped.
/// </summary>
/// <remarks>
/// Every change comes back as a <see cref="FixOutcome"/> with Windows' own reason when it refuses (not elevated,
/// printer gone); none throws for those.
/// </remarks>
public sealed class PrinterSystem : IPrinterSystem
{
    private const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
    private const string TcpPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";

    /// <summary>Raw printing, IPP, LPD and the printer's web page: a printer that is on answers on one of them.</summary>
    private static readonly int[] PrinterPorts = [9100, 631, 515, 80];

    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The printers as winspool lists them. While the spooler is stopped winspool lists nothing, so the printers come
    /// from the registry instead, with their state unknown: they are still installed, and the check must still be
    /// able to name the one it is starting the spooler for.
    /// </summary>
    public unsafe IReadOnlyList<PrinterInfo> Printers()
    {
        var defaultName = DefaultPrinterName();
        // A null from Read falls back to the registry; an empty list from a running spooler is
        // returned as it is.
        return Winspool.Read<Winspool.PrinterInfo2, PrinterInfo>(
                   (buffer, size, out needed, out returned) => Winspool.EnumPrinters(
                       Winspool.EnumLocal | Winspool.EnumConnections, null, 2, buffer, size, out needed, out returned),
                   p =>
                   {
                       var name = Winspool.Text(p.PrinterName);
                       // A connection to a shared printer is known by its \\server\share.
                       var port = PrinterClassifier.IsSharedPort(name) ? name : Winspool.Text(p.PortName);
                       return Describe(name, Winspool.Text(p.DriverName), port, StateOf(p.Status, p.Attributes),
                           (p.Status & TonerLow) != 0, defaultName);
                   })
               ?? FromRegistry(defaultName);
    }

    public unsafe IReadOnlyList<PrintJob> Jobs(string printerName)
    {
        using var printer = Winspool.Open(printerName, Winspool.AccessUse);
        if (printer is null)
        {
            // A queue that can't be opened looks the same as an empty one.
            return [];
        }

        return Winspool.Read<Winspool.JobInfo1, PrintJob>(
                   (buffer, size, out needed, out returned) => Winspool.EnumJobs(
                       printer, 0, int.MaxValue, 1, buffer, size, out needed, out returned),
                   j => new PrintJob(j.JobId, printerName, Winspool.Text(j.Document), Winspool.Text(j.UserName),
                       Submitted(j.Submitted), (JobFlags)j.Status))
               ?? [];
    }

    public SpoolerState Spooler()
    {
        try
        {
            using var service = new ServiceController("Spooler");
            // Any other status, paused or continuing among them, reads as Stopped.
            return service.Status switch
            {
                ServiceControllerStatus.Running => SpoolerState.Running,
                ServiceControllerStatus.StartPending => SpoolerState.Starting,
                ServiceControllerStatus.StopPending => SpoolerState.Stopping,
                _ => SpoolerState.Stopped,
            };
        }
        catch (InvalidOperationException)
        {
            // The service isn't there at all.
            return SpoolerState.Missing;
        }
    }

    public int SpoolFileCount()
    {
        try
        {
            // Only files directly in the folder are counted. A folder that can't be read counts as
            // 0.
            return Directory.GetFiles(SpoolFolder()).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The token only keeps the work from starting. Once running, the wait of up to 30 seconds
    /// can't be cancelled.
    /// </summary>
    public Task<bool> StopSpoolerAsync(CancellationToken cancellationToken) =>
        Task.Run(() => ChangeSpooler(s => s.Stop(), ServiceControllerStatus.Stopped, ServiceControllerStatus.StopPending), cancellationToken);

    public Task<bool> StartSpoolerAsync(CancellationToken cancellationToken) =>
        Task.Run(() => ChangeSpooler(s => s.Start(), ServiceControllerStatus.Running, ServiceControllerStatus.StartPending), cancellationToken);

    /// <summary>Deletes what it can; a file the spooler still holds stays and isn't counted.</summary>
    public int DeleteSpoolFiles()
    {
        var deleted = 0;
        try
        {
            // Enumeration is lazy; if the folder fails partway, the count so far is returned.
            foreach (var file in Directory.EnumerateFiles(SpoolFolder()))
            {
                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return deleted;
    }

    public unsafe Task<FixOutcome> ResumeAsync(string printerName, CancellationToken cancellationToken) => Task.Run(() =>
    {
        using var printer = Winspool.Open(printerName, Winspool.AccessAdminister);
        // SetPrinter is skipped when Open fails, so Refused reports Open's error.
        return printer is not null && Winspool.SetPrinter(printer, 0, null, Winspool.ControlResume)
            ? new FixOutcome(true, $"{printerName} is printing again.")
            : Refused($"{printerName} wasn't resumed");
    }, cancellationToken);

    public unsafe Task<FixOutcome> CancelJobsAsync(string printerName, IReadOnlyList<uint> jobIds, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // Another user's document needs the administer right; one's own only the right to print.
        using var printer = Winspool.Open(printerName, Winspool.AccessAdminister | Winspool.AccessUse, Winspool.AccessUse);
        if (printer is null)
        {
            return Refused($"The queue of {printerName} couldn't be opened");
        }

        string? refusal = null;
        var removed = 0;
        foreach (var id in jobIds)
        {
            // A document that finished meanwhile is gone all the same.
            if (Winspool.SetJob(printer, id, 0, null, Winspool.JobControlDelete)
                || Marshal.GetLastPInvokeError() == Winspool.InvalidParameter)
            {
                removed++;
            }
            else
            {
                // Only the first refusal's reason is kept.
                refusal ??= new Win32Exception(Marshal.GetLastPInvokeError()).Message;
            }
        }

        // Three ids with one refused give "2 documents removed. Windows kept 1: …".
        var summary = removed == 1 ? "1 document removed." : $"{removed} documents removed.";
        return refusal is null
            ? new FixOutcome(true, summary)
            : new FixOutcome(false, $"{summary} Windows kept {jobIds.Count - removed}: {refusal}");
    }, cancellationToken);

    public Task<FixOutcome> PrintTestPageAsync(string printerName, CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            // WMI's object path escapes backslashes and quotes in the key.
            var key = printerName.Replace(@"\", @"\\").Replace("'", @"\'");
            using var printer = new ManagementObject($"Win32_Printer.DeviceID='{key}'");
            // A nonzero return value is a Windows error code, shown as its message.
            var code = Convert.ToInt32(printer.InvokeMethod("PrintTestPage", null));
            return code == 0
                ? new FixOutcome(true, $"A test page was sent to {printerName}.")
                : new FixOutcome(false, $"The test page wasn't sent: {new Win32Exception(code).Message}");
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return new FixOutcome(false, $"The test page wasn't sent: {ex.Message}");
        }
    }, cancellationToken);

    public Task<FixOutcome> SetDefaultAsync(string printerName, CancellationToken cancellationToken) => Task.Run(() =>
        Winspool.SetDefaultPrinter(printerName)
            ? new FixOutcome(true, $"{printerName} is now the default printer.")
            : Refused($"{printerName} wasn't made the default"), cancellationToken);

    /// <summary>A connection to a shared printer goes as a connection; an installed printer is deleted.</summary>
    public Task<FixOutcome> RemovePrinterAsync(string printerName, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // A \\server\share name is never opened. An installed printer that can't be opened gives
        // false, and Refused reports Open's error.
        using var printer = PrinterClassifier.IsSharedPort(printerName) ? null : Winspool.Open(printerName, Winspool.AllAccess);
        var removed = printer is null
            ? PrinterClassifier.IsSharedPort(printerName) && Winspool.DeletePrinterConnection(printerName)
            : Winspool.DeletePrinter(printer);
        return removed ? new FixOutcome(true, $"{printerName} was removed.") : Refused($"{printerName} wasn't removed");
    }, cancellationToken);

    /// <summary>
    /// True when something answers at the host on one of the printer ports, tried together for a few seconds.
    /// Plain sockets, so it works the same wherever it runs.
    /// </summary>
    public async Task<bool> ReachableAsync(string host, CancellationToken cancellationToken)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(AnswerWait);
        // All four ports are tried at once, sharing the three-second limit.
        var attempts = PrinterPorts.Select(port => ConnectsAsync(host, port, wait.Token)).ToList();
        while (attempts.Count > 0)
        {
            var done = await Task.WhenAny(attempts);
            if (await done)
            {
                // The first answer cancels the other attempts so their sockets close.
                await wait.CancelAsync();
                return true;
            }

            // Failed attempts are dropped; false is returned once none is left.
            attempts.Remove(done);
        }

        // ConnectsAsync turns every cancellation into false, so the caller's cancellation is
        // raised here instead of returning "unreachable".
        cancellationToken.ThrowIfCancellationRequested();
        return false;
    }

    private static async Task<bool> ConnectsAsync(string host, int port, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }

    // PRINTER_STATUS_* bits, and PRINTER_ATTRIBUTE_WORK_OFFLINE.
    private const uint Paused = 0x1, Error = 0x2, PaperJam = 0x8, PaperOut = 0x10, PaperProblem = 0x40, Offline = 0x80,
        Printing = 0x400, OutputBinFull = 0x800, NotAvailable = 0x1000, Processing = 0x4000, TonerLow = 0x20000,
        NoToner = 0x40000, UserIntervention = 0x100000, DoorOpen = 0x400000, WorkOffline = 0x400;

    /// <summary>
    /// The first matching bit wins, so the order is the priority. Paused with a jam is Paused, and
    /// PaperJam with Offline (0x88) is PaperJam. Offline comes before Error.
    /// </summary>
    private static PrinterState StateOf(uint status, uint attributes) =>
        (status & Paused) != 0 ? PrinterState.Paused
        : (status & PaperJam) != 0 ? PrinterState.PaperJam
        : (status & PaperOut) != 0 ? PrinterState.PaperOut
        : (status & NoToner) != 0 ? PrinterState.TonerOut
        : (status & DoorOpen) != 0 ? PrinterState.DoorOpen
        : (status & (UserIntervention | PaperProblem | OutputBinFull)) != 0 ? PrinterState.NeedsAttention
        : (status & (Offline | NotAvailable)) != 0 || (attributes & WorkOffline) != 0 ? PrinterState.Offline
        : (status & Error) != 0 ? PrinterState.Error
        : (status & (Printing | Processing)) != 0 ? PrinterState.Printing
        : PrinterState.Ready;

    /// <summary>One printer, with its kind and address worked out the one way the Core decides them.</summary>
    private static PrinterInfo Describe(string name, string driver, string port, PrinterState state, bool lowSupplies, string? defaultName)
    {
        // The host named in a Standard TCP/IP port's settings comes before what the port name
        // itself gives.
        var host = TcpPortHost(port) ?? PrinterClassifier.HostFromPort(port);
        return new PrinterInfo(name, driver, port, host, PrinterClassifier.Classify(name, driver, port, host),
            string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase), state, lowSupplies);
    }

    /// <summary>
    /// The printers Windows keeps in the registry: the installed ones, and this user's connections to shared
    /// printers, whose keys spell \\server\share with commas.
    /// </summary>
    private static List<PrinterInfo> FromRegistry(string? defaultName)
    {
        using var installed = Registry.LocalMachine.OpenSubKey(PrintKey);
        using var connections = Registry.CurrentUser.OpenSubKey(@"Printers\Connections");
        var printers = new List<PrinterInfo>();
        // The loop runs only when the key opened, so installed isn't null inside it.
        foreach (var name in installed?.GetSubKeyNames() ?? [])
        {
            using var printer = installed!.OpenSubKey(name);
            printers.Add(Describe(name, printer?.GetValue("Printer Driver") as string ?? string.Empty,
                printer?.GetValue("Port") as string ?? string.Empty, PrinterState.Unknown, false, defaultName));
        }

        foreach (var key in connections?.GetSubKeyNames() ?? [])
        {
            // ",,srv,Laser" becomes \\srv\Laser.
            var name = key.Replace(',', '\\');
            printers.Add(Describe(name, string.Empty, name, PrinterState.Unknown, false, defaultName));
        }

        return printers;
    }

    /// <summary>The address a Standard TCP/IP port prints to, as its settings name it.</summary>
    private static string? TcpPortHost(string port)
    {
        // An empty port would open the Ports key itself.
        if (port.Length == 0)
        {
            return null;
        }

        using var settings = Registry.LocalMachine.OpenSubKey($@"{TcpPortsKey}\{port}");
        // HostName comes before IPAddress; empty values are passed over.
        return settings?.GetValue("HostName") is string { Length: > 0 } host ? host
            : settings?.GetValue("IPAddress") is string { Length: > 0 } address ? address
            : null;
    }

    /// <summary>The user's default printer: the first part of "name,winspool,port".</summary>
    private static string? DefaultPrinterName()
    {
        using var windows = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows");
        // "Office,winspool,Ne01:" gives "Office". A missing value gives null, which matches no
        // printer.
        return (windows?.GetValue("Device") as string)?.Split(',')[0];
    }

    private static string SpoolFolder()
    {
        using var key = Registry.LocalMachine.OpenSubKey(PrintKey);
        // A missing or empty setting falls back to System32\spool\PRINTERS.
        return key?.GetValue("DefaultSpoolDirectory") is string { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");
    }

    /// <summary>
    /// A zero year means the time was never set. The time is read as UTC.
    /// </summary>
    private static DateTimeOffset? Submitted(Winspool.SystemTime time) => time.Year == 0
        ? null
        : new DateTimeOffset(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Milliseconds, TimeSpan.Zero);

    /// <summary>Starts or stops the spooler and waits for it; false when Windows refuses or it doesn't get there.</summary>
    private static bool ChangeSpooler(Action<ServiceController> change, ServiceControllerStatus wanted, ServiceControllerStatus pending)
    {
        try
        {
            using var service = new ServiceController("Spooler");
            // Start or Stop is called only when the spooler is neither there nor on its way.
            // Either way it then waits up to 30 seconds, and a timeout gives false.
            if (service.Status != wanted && service.Status != pending)
            {
                change(service);
            }

            service.WaitForStatus(wanted, ServiceWait);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>What Windows said when it refused, after what didn't happen.</summary>
    private static FixOutcome Refused(string what) =>
        new(false, $"{what}: {new Win32Exception(Marshal.GetLastPInvokeError()).Message}");
}

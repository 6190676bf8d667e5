using System.Diagnostics;
using System.Globalization;
using System.Text;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// Runs Windows' console tools and hands on what they write exactly as written: raw chunks with
/// their carriage returns and line feeds kept, because chkdsk, DISM and SFC redraw their progress
/// in place with a bare <c>\r</c> and the parsers read those redraws.
/// </summary>
/// <remarks>
/// <para>Piped output is decoded in the OEM code page, the one console tools write in.</para>
/// <para>SFC writes nothing usable into a pipe, so <see cref="OutputCapture.PseudoConsole"/> runs it
/// in a pseudo console of its own and reads the screen it draws (see the other half of this class).</para>
/// <para>Cancelling kills the tool and everything it started, then throws
/// <see cref="OperationCanceledException"/>: a tool left running would keep Windows' files busy.</para>
/// <para>A program that can't be started throws, as <see cref="Process.Start()"/> does.</para>
/// </remarks>
public sealed partial class ProcessRunner : IProcessRunner
{
    /// <summary>
    /// Without this provider .NET offers only a few encodings, and GetEncoding fails for the OEM
    /// code pages.
    /// </summary>
    static ProcessRunner() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The code page console tools write in when their output goes into a pipe.</summary>
    private static Encoding OemEncoding => Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);

    public Task<int> RunAsync(ToolCommand command, Action<string> onOutput, CancellationToken cancellationToken) =>
        command.Capture == OutputCapture.PseudoConsole
            ? RunInPseudoConsoleAsync(command, onOutput, cancellationToken)
            : RunPipedAsync(command, onOutput, cancellationToken);

    private static async Task<int> RunPipedAsync(ToolCommand command, Action<string> onOutput, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var encoding = OemEncoding;
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(command.FileName, command.Arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = command.StandardInput is not null,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding,
                StandardInputEncoding = command.StandardInput is null ? null : encoding,
            },
        };
        // Throws if the program can't start, before any pump or registration exists.
        process.Start();

        // Both streams go to one callback, one chunk at a time, so a parser never sees two at once.
        var gate = new Lock();
        void Deliver(string chunk)
        {
            lock (gate)
            {
                onOutput(chunk);
            }
        }

        // Both pumps start before any input is written, so a tool filling either pipe can't stall
        // while its answer is sent.
        var output = PumpAsync(process.StandardOutput, Deliver);
        var errors = PumpAsync(process.StandardError, Deliver);
        // Killing the tree closes the pipes, so the pumps reach end of stream and the awaits below
        // finish.
        using (cancellationToken.Register(() => KillTree(process)))
        {
            if (command.StandardInput is { } input)
            {
                try
                {
                    await process.StandardInput.WriteAsync(input);
                    // Closing signals end of input, for tools that read until it ends.
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // The tool exited without reading its answer; its exit code says what happened.
                }
            }

            // Both streams are drained before waiting for exit, so no trailing output is lost.
            await Task.WhenAll(output, errors);
            // Not cancellable: after a kill the wait still completes, and cancellation is reported
            // below.
            await process.WaitForExitAsync(CancellationToken.None);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return process.ExitCode;
    }

    /// <summary>Reads blocks rather than lines: a line reader would swallow the <c>\r</c> redraws.</summary>
    private static async Task PumpAsync(StreamReader reader, Action<string> deliver)
    {
        var buffer = new char[4096];
        int read;
        // ReadAsync returns 0 only at end of stream.
        while ((read = await reader.ReadAsync(buffer.AsMemory())) > 0)
        {
            deliver(new string(buffer, 0, read));
        }
    }

    private static void KillTree(Process process)
    {
        try
        {
            // entireProcessTree so children the tool started don't keep running.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Already gone.
        }
    }
}

/*
 * Tests the help and feedback page as the service registrations join it. The system report comes
 * from a recorded PC, clipboard and file saving are doubles, and the licence server refuses. The
 * HTTP sender is then tried against a listener on the loopback address. With no sender given,
 * sending falls back to offering the message to copy; passing one swaps in HttpFeedbackSender.
 * FeedbackSite answers with queued status codes and then never, so the same listener covers retry,
 * timeout and a refused connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Feedback;
using MaintenanceMachine.Core.Feedback;
using MaintenanceMachine.Platform.Feedback;
using MaintenanceMachine.Platform.SystemInfo;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// Help and feedback as AddHelpAndFeedback joins it, its PC report read by the system info page from a recorded PC:
/// the message checked, sent or (sending being switched off) offered to copy, and the report saved; then the sender
/// against a feedback site of the test's own on 127.0.0.1.
/// </summary>
public class FeedbackTests
{
    /// <summary>
    /// The copied message is built with the platform newline, so expected texts join with it too.
    /// </summary>
    private static readonly string NL = Environment.NewLine;

    // ---- The job: a problem with the PC report, sending switched off, the message copied ----

    [Fact]
    public async Task A_problem_with_the_pc_report_is_checked_then_offered_to_copy_as_sending_is_not_switched_on()
    {
        var (services, clipboard, files) = Services();
        using var _ = services;
        var page = services.GetRequiredService<FeedbackViewModel>();

        page.ChooseCommand.Execute(FeedbackKind.Problem);
        Assert.Equal("Report a problem", page.KindLabel);
        Assert.True(page.IncludeReport);   // a problem comes with the report unless unticked
        page.Email = "ann@mail";
        await page.SendCommand.ExecuteAsync(null);
        Assert.Equal(FeedbackStep.Write, page.Step);   // nothing leaves the PC until both boxes are right
        Assert.Equal("Write your message first.", page.MessageError);
        Assert.Equal("That e-mail address doesn't look right. Check it, or leave it empty.", page.EmailError);

        // Surrounding spaces are trimmed in the copied text, as the StartsWith below shows.
        page.Message = "  The PC freezes when it wakes up.  ";
        page.Email = "ann@mail.example";
        Assert.Null(page.MessageError);   // typing clears the box's error
        await page.SendCommand.ExecuteAsync(null);

        Assert.Equal(FeedbackStep.NotSwitchedOn, page.Step);
        Assert.Equal("Sending from the app isn't switched on yet. Copy the message and email it to support@mail.example.", page.ResultText);
        Assert.True(page.IsFallback);
        Assert.False(page.CanTryAgain);
        // The registry says Windows 10 Pro, yet the report reads Windows 11, with DisplayVersion
        // and build 26100 joined to UBR 2605. So the product name is not used as stored.
        Assert.Contains("Windows 11 Pro 24H2 (build 26100.2605)", page.ReportText);
        Assert.Contains("PC name, user name and serial numbers are left out.", page.ReportText);   // unless ticked

        page.CopyMessageCommand.Execute(null);
        Assert.Equal(FeedbackViewModel.Copied, page.CopyResult);
        Assert.Equal(page.CopyText, clipboard.Text);
        Assert.StartsWith($"Maintenance Machine: Report a problem{NL}{NL}The PC freezes when it wakes up.{NL}{NL}Reply to: ann@mail.example{NL}App version: 1.0.0{NL}", clipboard.Text);
        Assert.EndsWith($"PC report{NL}{page.ReportText}{NL}", clipboard.Text);

        await page.SaveSupportReportCommand.ExecuteAsync(null);
        // The file name carries today's local date.
        Assert.Equal($"Maintenance Machine report {DateTime.Now:yyyy-MM-dd}.txt", files.Name);
        Assert.Equal(page.ReportText, files.Text);
        Assert.Equal("Saved to " + SavedFiles.Path, page.SaveResult);
    }

    /// <summary>
    /// Blank messages fail. The address may be empty but must otherwise be a bare address, so one
    /// without @ and one with a display name in angle brackets both fail. IsValid holds only when
    /// neither box has an error.
    /// </summary>
    [Theory]
    [InlineData("   ", "", "Write your message first.", false)]
    [InlineData("Hello", "ann@mail.example", null, false)]
    [InlineData("Hello", "", null, false)]                         // the address is optional
    [InlineData("Hello", "ann mail.example", null, true)]
    [InlineData("Hello", "Ann <ann@mail.example>", null, true)]     // a name with the address is not an address
    public void A_message_needs_words_and_a_reply_address_must_be_one(string message, string email, string? messageError, bool badEmail)
    {
        var problems = FeedbackRules.Check(message, email);

        Assert.Equal(messageError, problems.Message);
        Assert.Equal(badEmail, problems.Email is not null);
        Assert.Equal(messageError is null && !badEmail, problems.IsValid);
    }

    /// <summary>
    /// Trailing spaces don't count toward the limit: MaxMessageLength letters plus two spaces pass,
    /// 5,001 letters fail.
    /// </summary>
    [Fact]
    public void A_message_may_be_as_long_as_the_counter_says_and_no_longer()
    {
        Assert.True(FeedbackRules.Check(new string('a', FeedbackRules.MaxMessageLength) + "  ", "").IsValid);
        Assert.StartsWith("Your message is longer than 5,000 characters.", FeedbackRules.Check(new string('a', 5001), "").Message);
    }

    // ---- The sender, against a feedback site on 127.0.0.1 ----

    [Fact]
    public async Task An_idea_the_site_did_not_take_is_sent_again_and_arrives_as_json_without_empty_fields()
    {
        // The site answers 503 first, so the page reports CouldNotSend and offers a retry; Try
        // again gets 202 and counts as sent.
        using var site = new FeedbackSite(503, 202);
        var (services, _, _) = Services(new HttpFeedbackSender(site.Url, "1.0.0"));
        using var _ = services;
        var page = services.GetRequiredService<FeedbackViewModel>();
        page.ChooseCommand.Execute(FeedbackKind.Idea);
        page.Message = "A dark theme, please.";

        await page.SendCommand.ExecuteAsync(null);
        Assert.Equal(FeedbackStep.CouldNotSend, page.Step);
        Assert.True(page.CanTryAgain);
        await page.TryAgainCommand.ExecuteAsync(null);

        Assert.Equal(FeedbackStep.Sent, page.Step);
        Assert.Equal("Sent. Thanks. We read every message and reply by email, usually within two working days.", page.ResultText);
        Assert.Equal(2, site.Received.Count);
        var (app, body) = site.Received[1];
        Assert.Equal("MaintenanceMachine/1.0.0", app);
        // Exactly four fields in this order: the empty address and the unticked report are left
        // out of the JSON.
        Assert.Equal(["kind", "message", "appVersion", "windowsVersion"], body.EnumerateObject().Select(p => p.Name));
        Assert.Equal(("idea", "A dark theme, please."), (body.GetProperty("kind").GetString(), body.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task A_site_that_never_answers_or_is_not_there_is_reported_as_not_delivered()
    {
        var message = FeedbackMessage.Create(FeedbackKind.Question, "How often should I clean up?", null, "1.0.0", "Windows 11 Pro", null);
        using var site = new FeedbackSite();   // takes the message and never answers
        // With no status queued the site holds the request open, so the one-second timeout fails
        // with a reason naming the wait.
        using var waiting = new HttpFeedbackSender(site.Url, "1.0.0", timeout: TimeSpan.FromSeconds(1));
        Assert.Equal(new FeedbackSendResult(FeedbackSendOutcome.Failed, "No answer within 1 s"), await waiting.SendAsync(message));

        // Closing the listener frees the port, so the next send finds nobody there and fails as
        // ConnectionError.
        site.Dispose();
        using var refused = new HttpFeedbackSender(site.Url, "1.0.0");
        Assert.Equal(new FeedbackSendResult(FeedbackSendOutcome.Failed, "ConnectionError"), await refused.SendAsync(message));
    }

    /// <summary>
    /// Builds the provider with a recorded PC and doubles for clipboard and file saving. A sender,
    /// when given, is added last; the container resolves the last registration of a service, so it
    /// replaces the default.
    /// </summary>
    private static (ServiceProvider Services, CopiedText Clipboard, SavedFiles Files) Services(IFeedbackSender? sender = null)
    {
        var (clipboard, files) = (new CopiedText(), new SavedFiles());
        var services = new ServiceCollection().AddLogging().AddLicensing().AddSystemInfo().AddHelpAndFeedback()
            .AddSingleton<IWindowsQueries>(new RecordedPc())
            .AddSingleton<AppNavigator>()
            .AddSingleton<IClipboardService>(clipboard)
            .AddSingleton<IFileSaveService>(files);
        if (sender is not null)
            services.AddSingleton(sender);
        // The report's licence line is read; nothing is asked of the licence server.
        return (TestSetup.BuildAgainstRefusingServer(services), clipboard, files);
    }

    /// <summary>A feedback site: answers each message with the next status given, and once they run out, never.</summary>
    private sealed class FeedbackSite : IDisposable
    {
        /// <summary>
        /// Serves one prefix on the loopback address, answered in ServeAsync.
        /// </summary>
        private readonly HttpListener _listener = new();
        private readonly Queue<int> _answers;

        public FeedbackSite(params int[] answers)
        {
            _answers = new Queue<int>(answers);
            // Port 0 asks the system for a free port, which is read and released so HttpListener
            // can claim it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/api/feedback/");
            port.Stop();
            _listener.Prefixes.Add(Url.ToString());
            _listener.Start();
            // Serving runs on a background task that ends once Close stops the listener.
            _ = Task.Run(ServeAsync);
        }

        public Uri Url { get; }

        /// <summary>
        /// Each request's app header and JSON body, in arrival order.
        /// </summary>
        public List<(string? App, JsonElement Body)> Received { get; } = [];

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // The document is disposed at the end of each pass, so its root is cloned to
                // outlive it.
                using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
                Received.Add((context.Request.Headers[HttpFeedbackSender.AppHeader], body.RootElement.Clone()));
                // With no status left the context is neither answered nor closed, which keeps the
                // client waiting.
                if (_answers.TryDequeue(out var status))
                {
                    context.Response.StatusCode = status;
                    context.Response.Close();
                }
            }
        }
    }

    /// <summary>What the registry says of a Windows 11 PC; WMI refuses everything, as it may a user who isn't an administrator.</summary>
    private sealed class RecordedPc : IWindowsQueries
    {
        /// <summary>
        /// Registry values by name, as a Windows 11 PC holds them.
        /// </summary>
        private readonly Dictionary<string, object> _registry = new()
        {
            ["ProductName"] = "Windows 10 Pro", ["CurrentBuildNumber"] = "26100", ["DisplayVersion"] = "24H2", ["UBR"] = 2605,
        };

        /// <summary>
        /// WMI queries and method calls throw as they may for a user who isn't an administrator, so
        /// the report must work from the registry alone.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql) => throw new UnauthorizedAccessException("Access denied");

        public IReadOnlyDictionary<string, object?> Invoke(string scope, string objectPath, string method) => throw new UnauthorizedAccessException("Access denied");

        /// <summary>
        /// The key is ignored: values are found by name only, and unknown names return null.
        /// </summary>
        public object? Value(string key, string name) => _registry.GetValueOrDefault(name);

        /// <summary>
        /// No registry key has subkeys.
        /// </summary>
        public IReadOnlyList<string> SubKeys(string key) => [];
    }
}

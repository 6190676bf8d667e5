using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MaintenanceMachine.App.Services;
using MaintenanceMachine.Core.Feedback;

using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.ViewModels.Feedback;

/// <summary>
/// Backs the Help &amp; feedback screen: send one message to us (plus, if the customer wants, a
/// PC report we prepare) without leaving the app. The view is one screen that switches between
/// <see cref="FeedbackStep"/>s.
/// </summary>
/// <remarks>
/// This only reads what <see cref="ISupportReportSource"/> produces, asks <see cref="IFeedbackSender"/>
/// to deliver one customer-chosen message, and offers to save that report with <see cref="IFileSaveService"/>
/// or copy the message to the clipboard. It never deletes or changes a setting; a failed report is
/// reported as a failure, not a silent success.
/// </remarks>
public sealed partial class FeedbackViewModel : ObservableObject
{
    public const string PreparingReport = "Preparing your PC report…";

    public const string Sending = "Sending…";

    public const string ReportCouldNotBePrepared =
        "Your PC report couldn't be prepared. Untick \"Include my PC report\" to send your message without it.";

    public const string Copied = "Copied. Paste it into an email to support@mail.example.";

    public const string CopyFailed = "The message couldn't be copied. Try again in a moment.";

    public const string SaveFailed = "Your PC report couldn't be prepared. Try again in a moment.";

    private readonly IFeedbackSender _sender;

    private readonly ISupportReportSource _reports;

    private readonly IClipboardService _clipboard;

    private readonly IFileSaveService _files;

    private readonly ILogger<FeedbackViewModel> _logger;

    private readonly string _appVersion;

    private readonly Func<string> _windowsVersion;

    private readonly TimeProvider _time;

    /// <summary>
    /// The latest background report preparation. It starts completed so that ReportReadyAsync
    /// returns at once when nothing was ever started.
    /// </summary>
    private Task _preparing = Task.CompletedTask;

    /// <summary>
    /// Each preparation takes the next number, and unticking the report also bumps it. A
    /// preparation whose number no longer matches throws its result away. Example: tick (1), then
    /// change personal details (2); if 1 finishes last, it is dropped.
    /// </summary>
    private int _reportVersion;

    /// <summary>
    /// The Windows version, read on the first send and then reused for every later message.
    /// </summary>
    private string? _windows;

    private FeedbackMessage? _lastMessage;

    /// <summary>
    /// Kept with the last message so the log line after Try again reports the same personal-details
    /// choice.
    /// </summary>
    private bool _lastIncludesPersonal;

    public FeedbackViewModel(
        IFeedbackSender sender,
        ISupportReportSource reports,
        IClipboardService clipboard,
        IFileSaveService files,
        ILogger<FeedbackViewModel> logger,
        string appVersion,
        Func<string> windowsVersion,
        TimeProvider? time = null)
    {
        _sender = sender;
        _reports = reports;
        _clipboard = clipboard;
        _files = files;
        _logger = logger;
        _appVersion = appVersion;
        _windowsVersion = windowsVersion;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Shown with the support address.</summary>
    public string AppVersionText => "Maintenance Machine version " + _appVersion;

    public string SupportAddress => "support@mail.example";

    public int MaxMessageLength => FeedbackRules.MaxMessageLength;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KindLabel))]
    public partial FeedbackKind? Kind { get; set; }

    /// <summary>The feedback type, for the screen's heading and the result line.</summary>
    public string KindLabel => Kind is { } kind ? FeedbackText.Label(kind) : string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsFallback))]
    [NotifyPropertyChangedFor(nameof(CanTryAgain))]
    public partial FeedbackStep Step { get; set; }

    public bool IsBusy => Step == FeedbackStep.Working;

    public bool IsFallback => Step is FeedbackStep.CouldNotSend or FeedbackStep.NotSwitchedOn;

    public bool CanTryAgain => Step == FeedbackStep.CouldNotSend;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageCount))]
    public partial string Message { get; set; } = string.Empty;

    /// <summary>"123 / 5,000", so the limit is visible before it's hit.</summary>
    public string MessageCount =>
        Message.Length.ToString("N0", CultureInfo.InvariantCulture)
        + " / " + FeedbackRules.MaxMessageLength.ToString("N0", CultureInfo.InvariantCulture);

    [ObservableProperty]
    public partial string Email { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? MessageError { get; set; }

    [ObservableProperty]
    public partial string? EmailError { get; set; }

    /// <summary>Ticked means "put my PC report with my message"; defaults off.</summary>
    [ObservableProperty]
    public partial bool IncludeReport { get; set; }

    /// <summary>Ticked means "put my personal details in the PC report"; defaults off.</summary>
    [ObservableProperty]
    public partial bool IncludePersonal { get; set; }

    /// <summary>True while the PC report is being prepared in the background.</summary>
    [ObservableProperty]
    public partial bool IsPreparingReport { get; set; }

    /// <summary>The PC report's text once it's ready; shown under the preview toggle.</summary>
    [ObservableProperty]
    public partial string? ReportText { get; set; }

    /// <summary>Set when the PC report couldn't be prepared.</summary>
    [ObservableProperty]
    public partial string? ReportProblem { get; set; }

    /// <summary>Whether the PC report's text is shown under "Preview your PC report".</summary>
    [ObservableProperty]
    public partial bool IsPreviewOpen { get; set; }

    /// <summary>What the sending step says — either "Preparing your PC report…" or "Sending…".</summary>
    [ObservableProperty]
    public partial string WorkingText { get; set; } = Sending;

    /// <summary>The result line after sending: sent, or why it didn't send and what to do now.</summary>
    [ObservableProperty]
    public partial string? ResultText { get; set; }

    /// <summary>Set when copying the message to the clipboard worked, or didn't.</summary>
    [ObservableProperty]
    public partial string? CopyResult { get; set; }

    /// <summary>Set after the report is saved to a file; the chosen filename, for confirmation.</summary>
    [ObservableProperty]
    public partial string? SaveResult { get; set; }

    /// <summary>
    /// The message to copy to the clipboard — the same text the customer would otherwise email to
    /// us. Only ever built from the submitted feedback.
    /// </summary>
    public string? CopyText => _lastMessage is { } message ? FeedbackText.ForCopy(message) : null;

    [RelayCommand]
    private void Choose(FeedbackKind kind)
    {
        if (IsBusy)
            return;
        // Choosing again while on Write keeps what was typed; from any other step the form starts
        // fresh.
        if (Step != FeedbackStep.Write)
            ClearForm();

        Kind = kind;
        MessageError = null;
        EmailError = null;
        // Personal details are cleared first, so a preparation started by the next line already
        // builds without them.
        IncludePersonal = false;
        // Problem reports start with the PC report ticked, which starts preparing it at once
        // through OnIncludeReportChanged.
        IncludeReport = kind == FeedbackKind.Problem;
        Step = FeedbackStep.Write;
    }

    [RelayCommand]
    private void Cancel()
    {
        if (IsBusy)
            return;
        ClearForm();
        Kind = null;
        Step = FeedbackStep.Choose;
    }

    [RelayCommand]
    private void TogglePreview() => IsPreviewOpen = !IsPreviewOpen;

    [RelayCommand]
    private async Task SendAsync()
    {
        if (IsBusy || Kind is not { } kind)
            return;

        FeedbackProblems problems = FeedbackRules.Check(Message, Email);
        // Both errors are assigned before the validity check, so a field that is now fine loses
        // its old error.
        MessageError = problems.Message;
        EmailError = problems.Email;
        if (!problems.IsValid)
            return;

        string? report = null;
        // Personal details only count when the report goes too.
        bool personal = IncludeReport && IncludePersonal;
        // Working is set before any await, so Choose, Cancel and a second Send are ignored until
        // this finishes.
        Step = FeedbackStep.Working;

        if (IncludeReport)
        {
            WorkingText = PreparingReport;
            // Null means the report failed and ReportProblem says so; going back to Write keeps
            // the message.
            report = await ReportReadyAsync();
            if (report is null)
            {
                Step = FeedbackStep.Write;
                return;
            }
        }

        WorkingText = Sending;
        // The delegate runs on the thread pool, and ReadWindowsVersion never throws, so the send
        // never fails here.
        _windows ??= await Task.Run(ReadWindowsVersion);
        // Try again resends exactly this message, without checking it or rebuilding the report.
        _lastMessage = FeedbackMessage.Create(kind, Message, Email, _appVersion, _windows, report);
        _lastIncludesPersonal = personal;
        await DeliverAsync(_lastMessage);
    }

    [RelayCommand]
    private async Task TryAgainAsync()
    {
        if (!IsBusy && _lastMessage is not null)
            await DeliverAsync(_lastMessage);
    }

    [RelayCommand]
    private void CopyMessage()
    {
        if (_lastMessage is null)
            return;
        // SetText reports failure by returning false rather than throwing.
        CopyResult = _clipboard.SetText(FeedbackText.ForCopy(_lastMessage)) ? Copied : CopyFailed;
    }

    [RelayCommand]
    private async Task SaveSupportReportAsync()
    {
        SaveResult = null;
        // Saving builds a fresh report with the current personal-details tick, even when the
        // report isn't ticked, and doesn't trim it with FitReport the way the sent one is.
        string? contents = await TryBuildReportAsync(IncludePersonal);
        if (contents is null)
        {
            SaveResult = SaveFailed;
            return;
        }

        // Local date in yyyy-MM-dd with the invariant culture, so the file name doesn't follow the
        // regional date format.
        string suggestion = "Maintenance Machine report " + _time.GetLocalNow().ToString(
            "yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt";
        string? path = _files.SaveText(suggestion, contents);
        // A null path means the save dialog was cancelled.
        if (path is not null)
            SaveResult = "Saved to " + path;
        // Cancelling the save is normal; say nothing.
    }

    /// <summary>Waits for a still-running background preparation and returns the PC report's text.</summary>
    public async Task<string?> ReportReadyAsync()
    {
        // A loop, not one await: a toggle during the wait replaces _preparing with a newer task,
        // and the wait must cover that one too.
        while (!_preparing.IsCompleted)
            await _preparing;

        // In case nothing started it (the toggle turned on through code rather than the screen).
        if (ReportText is null && IncludeReport)
        {
            _preparing = PrepareReportAsync();
            await _preparing;
        }
        // Null when the report failed or the report tick is off.
        return ReportText;
    }

    private async Task DeliverAsync(FeedbackMessage message)
    {
        WorkingText = Sending;
        Step = FeedbackStep.Working;
        // A copy result from an earlier attempt no longer applies to this one.
        CopyResult = null;

        FeedbackSendResult result;
        try
        {
            // Task.Run keeps any synchronous work in SendAsync off the UI thread. A thrown
            // exception becomes Failed, with only its type name kept as the detail.
            result = await Task.Run(() => _sender.SendAsync(message));
        }
        catch (Exception ex)
        {
            result = new FeedbackSendResult(FeedbackSendOutcome.Failed, ex.GetType().Name);
        }

        string kindName = FeedbackText.WireName(message.Kind);
        bool hadReport = message.Report is not null;
        switch (result.Outcome)
        {
            case FeedbackSendOutcome.Sent:
                _logger.LogInformation(
                    "Feedback sent: {Kind}, PC report {Report}, personal details {Personal}",
                    kindName, hadReport, _lastIncludesPersonal);
                ResultText =
                    "Sent. Thanks. We read every message and reply by email, usually within two working days.";
                Step = FeedbackStep.Sent;
                break;

            case FeedbackSendOutcome.NotSwitchedOn:
                _logger.LogInformation(
                    "Feedback not sent ({Kind}): sending from the app isn't switched on; offered Copy the message",
                    kindName);
                ResultText =
                    "Sending from the app isn't switched on yet. Copy the message and email it to support@mail.example.";
                Step = FeedbackStep.NotSwitchedOn;
                break;

            // Failed, and any other outcome, lands here.
            default:
                _logger.LogWarning(
                    "Feedback couldn't be sent ({Kind}): {Detail}", kindName, result.Detail);
                ResultText =
                    "Couldn't send right now (no internet, or our server didn't answer). Copy the message and email it to support@mail.example.";
                Step = FeedbackStep.CouldNotSend;
                break;
        }
    }

    private async Task PrepareReportAsync()
    {
        // The number is taken before the await, so the check below can tell whether a newer
        // preparation or an untick happened meanwhile.
        int version = ++_reportVersion;
        IsPreparingReport = true;
        ReportProblem = null;

        string? report = await TryBuildReportAsync(IncludePersonal);
        if (version != _reportVersion)
            return; // superseded (a later toggle, or the screen was left)

        // Only the current preparation clears IsPreparingReport. A superseded one leaves the flag
        // to the newer preparation or to unticking.
        ReportText = report is null ? null : FeedbackRules.FitReport(report);
        ReportProblem = report is null ? ReportCouldNotBePrepared : null;
        IsPreparingReport = false;
    }

    private async Task<string?> TryBuildReportAsync(bool includePersonal)
    {
        try
        {
            // Every failure is logged and becomes null, so callers only ever test for null.
            return await _reports.BuildAsync(includePersonal);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Help & feedback: the PC report couldn't be prepared");
            return null;
        }
    }

    private string ReadWindowsVersion()
    {
        try
        {
            return _windowsVersion();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Help & feedback: couldn't read the Windows version");
            // This text goes into the message instead of stopping the send.
            return "Not available";
        }
    }

    private void ClearForm()
    {
        Message = string.Empty;
        Email = string.Empty;
        MessageError = null;
        EmailError = null;
        // When the report was ticked, unticking here also discards any preparation in flight and
        // clears the report text.
        IncludeReport = false;
        IncludePersonal = false;
        IsPreviewOpen = false;
        ResultText = null;
        CopyResult = null;
        // With no last message, Copy and Try again do nothing.
        _lastMessage = null;
    }

    // Editing clears the error it was showing, so a red box never lingers over a changed answer.
    partial void OnMessageChanged(string value) => MessageError = null;

    partial void OnEmailChanged(string value) => EmailError = null;

    partial void OnIncludeReportChanged(bool value)
    {
        if (value)
        {
            // Not awaited here: ReportReadyAsync awaits _preparing when sending. Build failures
            // are caught inside, so the task doesn't fault from the report source.
            _preparing = PrepareReportAsync();
        }
        else
        {
            _reportVersion++; // invalidates an in-flight preparation: a later "Send" still rebuilds what it sends
            IsPreparingReport = false;
            ReportText = null;
            ReportProblem = null;
            IsPreviewOpen = false;
        }
    }

    partial void OnIncludePersonalChanged(bool value)
    {
        // The personal-details part changed, so the report has to change with it; whatever was
        // already prepared (with the other answer) is stale.
        if (IncludeReport)
            _preparing = PrepareReportAsync();
    }
}

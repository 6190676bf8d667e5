using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.App.Controls;

/// <summary>
/// The page a running operation shows: the step label, the stage, a percentage
/// bar, the time remaining, the detail line, a guidance strip that appears only
/// when there is guidance, and a heartbeat line that says how long the work has
/// run and how long it has been quiet. The cancel button shows only while a
/// cancel command is bound.
/// </summary>
public partial class ProgressPanel : UserControl
{
    public static readonly DependencyProperty TrackerProperty = DependencyProperty.Register(
        nameof(Tracker),
        typeof(ProgressTracker),
        typeof(ProgressPanel),
        new PropertyMetadata(null, OnTrackerChanged));

    public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(
        nameof(CancelCommand),
        typeof(ICommand),
        typeof(ProgressPanel),
        new PropertyMetadata(null, (d, e) =>
        {
            var panel = (ProgressPanel)d;
            panel.CancelButton.Command = (ICommand?)e.NewValue;
            // A page that binds no cancel command shows no button.
            panel.CancelButton.Visibility = e.NewValue is null ? Visibility.Collapsed : Visibility.Visible;
        }));

    /// <summary>
    /// Repaints once a second without anyone reporting, so the heartbeat line
    /// stays current while a step is quiet.
    /// </summary>
    private readonly DispatcherTimer _heartbeatTimer;

    /// <summary>
    /// Set while a repaint is queued, so a burst of reports costs one repaint.
    /// </summary>
    private int _renderQueued;
    /// <summary>
    /// Volatile because OnProgressChanged may read it on a reporting thread. It is true only while
    /// the heartbeat runs.
    /// </summary>
    private volatile bool _shown;

    public ProgressPanel()
    {
        InitializeComponent();
        // The CancelCommand callback never runs for its default null, so the button has to start
        // collapsed here.
        CancelButton.Visibility = Visibility.Collapsed;
        _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _heartbeatTimer.Tick += (_, _) => Render();
        IsVisibleChanged += (_, _) => UpdateHeartbeat();
    }

    /// <summary>Whether the one-second clock is running — only while there is a
    /// tracker and the page is showing.</summary>
    public bool IsHeartbeatRunning => _heartbeatTimer.IsEnabled;

    public ProgressTracker? Tracker
    {
        get => (ProgressTracker?)GetValue(TrackerProperty);
        set => SetValue(TrackerProperty, value);
    }

    public ICommand? CancelCommand
    {
        get => (ICommand?)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }

    private static void OnTrackerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ProgressPanel panel) return;
        // Unsubscribing the old tracker stops a replaced tracker from queuing repaints on this
        // panel.
        if (e.OldValue is ProgressTracker old) old.ProgressChanged -= panel.OnProgressChanged;
        if (e.NewValue is ProgressTracker now) now.ProgressChanged += panel.OnProgressChanged;
        panel.UpdateHeartbeat();
        panel.Render();
    }

    /// <summary>Runs the clock while there is a tracker AND the page is showing.
    /// Starting it repaints at once; a hidden page stops the clock.</summary>
    private void UpdateHeartbeat()
    {
        if (Tracker is not null && IsVisible)
        {
            if (!_heartbeatTimer.IsEnabled)
            {
                // Set before the first Render, so every report from now on queues a repaint.
                _shown = true;
                Render();
                _heartbeatTimer.Start();
            }
        }
        else
        {
            _shown = false;
            _heartbeatTimer.Stop();
        }
    }

    private void OnProgressChanged(object? sender, OperationProgress e)
    {
        if (!_shown) return; // hidden: the page repaints when it shows again
        // Only the first report since the last repaint queues one. The flag is cleared before
        // Render reads Current, so a report that arrives during Render queues another and none is
        // lost.
        if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
            Dispatcher.BeginInvoke(() => { Volatile.Write(ref _renderQueued, 0); Render(); },
                DispatcherPriority.Background);
    }

    private void Render()
    {
        var tracker = Tracker;
        if (tracker is null) return;
        var c = tracker.Current;

        Show(StageText, c.Stage);
        Show(DetailText, c.Detail);
        // Only on a CHANGE — restyling the bar on every report costs a layout pass.
        var determinate = c.Percent is not null;
        // IsIndeterminate should be the opposite of determinate, so when the two are equal the bar
        // needs flipping.
        if (Bar.IsIndeterminate == determinate) Bar.IsIndeterminate = !determinate;
        if (c.Percent is { } percent)
        {
            if (Bar.Value != percent) Bar.Value = percent;
            // The "0" format rounds, so a percent of 42.6 shows as 43%.
            Show(PercentText, $"{percent:0}%");
        }
        else
        {
            Show(PercentText, null);
        }
        // The guidance strip shows only while there is guidance.
        Show(GuidanceText, c.Guidance);
        var surface = string.IsNullOrEmpty(c.Guidance) ? Visibility.Collapsed : Visibility.Visible;
        if (GuidanceBar.Visibility != surface) GuidanceBar.Visibility = surface;
        Show(StepLabelText, c.StepLabel?.ToUpperInvariant() ?? "IN PROGRESS");
        Show(TimeRemainingText, c.TimeRemaining);
        // Elapsed time and time since the last activity, repainted on every beat.
        Show(HeartbeatLine, HeartbeatText.Format(tracker.Elapsed, tracker.SinceLastActivity, tracker.IsQuiet));
    }

    private static void Show(TextBlock line, string? text)
    {
        text ??= string.Empty;
        // Text is set only when it differs, which spares a layout pass on every beat when nothing
        // changed.
        if (!string.Equals(line.Text, text, StringComparison.Ordinal)) line.Text = text;
    }
}

using System.Threading;

namespace MaintenanceMachine.Core.Progress;

/// <summary>
/// The heartbeat's clock and holder. <see cref="Report"/> may be called from other threads, so
/// the current value and the activity timestamp are guarded by one lock. Timestamps via
/// <c>TimeProvider</c>: monotonic, testable.
/// </summary>
public sealed class ProgressTracker : IProgress<OperationProgress>
{
    public static readonly TimeSpan QuietThreshold = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _time;
    private readonly long _startTimestamp;
    private long _lastActivityTimestamp;
    private OperationProgress _current;
    private readonly Lock _gate = new();

    public ProgressTracker(string initialStage, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _startTimestamp = _time.GetTimestamp();
        _lastActivityTimestamp = _startTimestamp;
        _current = new OperationProgress(initialStage);
    }

    public event EventHandler<OperationProgress>? ProgressChanged;

    public OperationProgress Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// No lock is needed here because the start timestamp never changes after construction.
    /// </summary>
    public TimeSpan Elapsed => _time.GetElapsedTime(_startTimestamp);

    public TimeSpan SinceLastActivity
    {
        get
        {
            lock (_gate)
            {
                return _time.GetElapsedTime(_lastActivityTimestamp);
            }
        }
    }

    public bool IsQuiet => SinceLastActivity >= QuietThreshold;

    public void Report(OperationProgress value)
    {
        lock (_gate)
        {
            // A held percent applies only within one stage, so a new stage may start lower. A null
            // incoming percent is never raised to the held value.
            if (value.Percent is { } incoming
                && _current.Percent is { } held
                && value.Stage == _current.Stage
                && incoming < held)
            {
                // A stage's own count never runs backwards.
                value = value with { Percent = held };
            }

            // The percent is clamped to 0–100, so 120 becomes 100; null stays null for an
            // indeterminate bar.
            _current = value with { Percent = value.Percent is { } p ? Math.Clamp(p, 0, 100) : null };
            _lastActivityTimestamp = _time.GetTimestamp();
        }

        // The event is raised outside the lock so handlers can read Current or call Report. The
        // value passed may already be newer than this call's.
        ProgressChanged?.Invoke(this, Current);
    }

    /// <summary>Records activity without changing the value.</summary>
    public void Touch()
    {
        lock (_gate)
        {
            _lastActivityTimestamp = _time.GetTimestamp();
        }
    }
}

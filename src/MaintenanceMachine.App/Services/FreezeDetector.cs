using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Watches the window from a separate thread and reports, once per freeze, what the window was doing when
/// it stopped. It needs no action from the user at the moment it is collected.
/// </summary>
public sealed class FreezeDetector : IDisposable
{
    /// <summary>
    /// What the window needs before the user notices it has stopped. The detector reports a freeze
    /// when the pause ends, so this is also the smallest duration it can report.
    /// </summary>
    public static readonly TimeSpan Threshold = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// How often the window is asked whether it is responsive, which bounds how long a freeze's length
    /// in the log overstates it by.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// What counts as a screen-thread task slow enough to name in a freeze's line.
    /// </summary>
    private static readonly TimeSpan SlowTask = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Private fields found by reflection. When the runtime lacks them these stay null: Name then
    /// reports "?" for the method and keeps that name without consulting the arguments.
    /// </summary>
    private static readonly FieldInfo? MethodField = typeof(DispatcherOperation)
        .GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo? ArgsField = typeof(DispatcherOperation)
        .GetField("_args", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _report;
    private readonly Func<string?> _busy;

    // Written on the screen thread (the dispatcher hooks raise there, and a click's handler runs on it
    // too), read on the watch thread when a stall ends. A single reference write, so no lock: the worst it
    // does is pair a click with a freeze that happened a moment later.
    private volatile string? _page = "(starting)";
    private volatile bool _stopped;
    private volatile string? _lastAction;
    /// <summary>
    /// A 64-bit timestamp written on the screen thread and read on the watch thread, so it goes
    /// through Interlocked. Zero means no action has been noted yet.
    /// </summary>
    private long _lastActionAt;
    private Action? _untrack;

    /// <summary>
    /// _running is pushed and popped by the dispatcher hooks. _slow is also read by the watch
    /// thread, hence the concurrent queue.
    /// </summary>
    private readonly Stack<(DispatcherOperation Operation, long Started)> _running = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<(long At, TimeSpan Took, string Name)> _slow = new();
    /// <summary>
    /// Freezes whose ping went out within 10 s of this moment are marked as start-up.
    /// </summary>
    private readonly long _startedAt = Stopwatch.GetTimestamp();

    /// <param name="busy">A phrase for whatever the app is doing off the screen thread, or null.</param>
    public FreezeDetector(Dispatcher dispatcher, Action<string> report, Func<string?>? busy = null)
    {
        _dispatcher = dispatcher;
        _report = report;
        _busy = busy ?? (() => null);
        // A background thread never keeps the process alive. The higher priority lets the watch
        // keep time while other threads are busy.
        new Thread(Watch) { IsBackground = true, Name = "Freeze detector", Priority = ThreadPriority.AboveNormal }.Start();
    }

    /// <summary>How many freezes have been reported this run.</summary>
    public int Stalls { get; private set; }

    /// <summary>The screen the window is showing now, for the log line's context.</summary>
    public void NotePage(string page) => _page = page;

    /// <summary>
    /// What the user pressed and when, so a freeze can name its likely cause.
    /// </summary>
    public void NoteAction(string action)
    {
        _lastAction = action;
        // Exchange makes the 64-bit write atomic, which a plain long assignment is not in a 32-bit
        // process.
        Interlocked.Exchange(ref _lastActionAt, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Notes what got the screen thread's attention before a freeze: the task it was running
    /// (dispatcher hooks) and what the user did (the two handlers).
    /// </summary>
    public void Track(Window window)
    {
        // Operations can nest, because a task may pump the dispatcher and start another, so a
        // stack pairs each finish with its own start.
        DispatcherHookEventHandler started = (_, e) => _running.Push((e.Operation, Stopwatch.GetTimestamp()));
        _dispatcher.Hooks.OperationStarted += started;

        // Pops up to the finished operation and records it if it took long enough.
        void Finished(DispatcherOperation operation)
        {
            // Entries above the finished operation are dropped, since their own finish was never
            // seen.
            while (_running.TryPop(out var top))
            {
                if (ReferenceEquals(top.Operation, operation))
                {
                    var took = Stopwatch.GetElapsedTime(top.Started);
                    if (took >= SlowTask)
                    {
                        _slow.Enqueue((Stopwatch.GetTimestamp(), took, Name(operation)));
                        // Keeps the 20 most recent slow tasks, and Describe picks from these.
                        while (_slow.Count > 20 && _slow.TryDequeue(out _)) { }
                    }
                    return;
                }
            }
        }

        DispatcherHookEventHandler finished = (_, e) => Finished(e.Operation);
        _dispatcher.Hooks.OperationCompleted += finished;

        // An aborted task would otherwise stay on _running and a later stall would name the wrong cause.
        _dispatcher.Hooks.OperationAborted += finished;

        MouseButtonEventHandler clicked = (_, e) => Note(e.OriginalSource as DependencyObject);
        KeyEventHandler pressed = (_, e) =>
        {
            // Only Enter and Space press a focused control. Any other key would name whatever has
            // focus while the user types.
            if (e.Key is Key.Enter or Key.Space)
                Note(Keyboard.FocusedElement as DependencyObject);
        };
        // handledEventsToo is true, so a click is noted even after a control has marked it
        // handled.
        window.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, clicked, true);
        window.AddHandler(UIElement.PreviewKeyDownEvent, pressed, true);

        // Undone by Dispose, so a stopped detector is no longer called on every screen-thread task.
        _untrack = () =>
        {
            _dispatcher.Hooks.OperationStarted -= started;
            _dispatcher.Hooks.OperationCompleted -= finished;
            _dispatcher.Hooks.OperationAborted -= finished;
            window.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, clicked);
            window.RemoveHandler(UIElement.PreviewKeyDownEvent, pressed);
        };
    }

    /// <summary>
    /// Names the work a dispatcher operation runs, read from its private _method and _args fields.
    /// </summary>
    private static string Name(DispatcherOperation operation)
    {
        var method = MethodField?.GetValue(operation) as Delegate;
        var name = method is null ? "?" : $"{Owner(method.Method.DeclaringType)}.{method.Method.Name}";

        // Dispatcher.Invoke and BeginInvoke wrap the work in a closure whose DeclaringType is the
        // anonymous class. When the arguments object is of a generic type, its last type argument
        // names the work instead.
        if (ArgsField?.GetValue(operation)?.GetType() is { IsGenericType: true } generic
            && generic.GetGenericArguments().LastOrDefault() is { } work)
            name = $"{Owner(work.DeclaringType)}.{work.Name}";

        // The priority is appended, for example "Type.Method (Normal)".
        return $"{name} ({operation.Priority})";
    }

    /// <summary>
    /// A task dispatched as a lambda takes its declaring type from the class it wraps: invoking
    /// `() => RefreshSystemAsync()` on the screen thread records the task as
    /// '&lt;LoadAsync&gt;b__6_1 (Normal)' — a compiler-generated name with a counter the user then
    /// quotes back at us. The nesting is walked out to the named type a method is written in.
    /// </summary>
    private static string Owner(Type? type)
    {
        // Compiler-generated names start with '<'. The walk stops at the first type that does not,
        // or at a top-level type.
        while (type is not null && type.DeclaringType is not null && type.Name.StartsWith('<'))
            type = type.DeclaringType;
        return type?.Name ?? "?";
    }

    private void Note(DependencyObject? source)
    {
        // Only what a person asked for — a decoration under the pointer would otherwise replace it.
        var name = DescribeControl(source);
        if (name is not null)
            NoteAction(name);
    }

    public void Dispose()
    {
        // _stopped is set first, so the watch thread ends at its next check. When Dispose runs
        // before Track there is nothing to undo.
        _stopped = true;
        _untrack?.Invoke();
    }

    private void Watch()
    {
        while (!_stopped)
        {
            // Timed from the send, so a reported length includes the ping's own queueing. An
            // answer after 1.23 s reads "Window froze for 1.2 s".
            var sent = Stopwatch.GetTimestamp();
            using var answered = new ManualResetEventSlim();
            try
            {
                // At Input priority the ping waits behind input and anything more urgent, so a
                // window that cannot take input within Threshold counts as frozen.
                _dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)answered.Set);
            }
            catch (InvalidOperationException)
            {
                return; // the window closed
            }

            // Answered in time: wait Interval and ping again.
            if (answered.Wait(Threshold))
            {
                Thread.Sleep(Interval);
                continue;
            }

            // Took a long time but got through: wait for the answer, and log how long it took.
            while (!_stopped && !answered.Wait(Interval))
            {
            }

            // Stopped while waiting: end the watch rather than report it.
            if (_stopped)
                return;

            Stalls++;
            // Reported only after the answer arrives, so each freeze gives exactly one line with
            // its full length.
            _report(Describe(sent, Stopwatch.GetElapsedTime(sent)));
            Thread.Sleep(Interval);
        }
    }

    /// <summary>
    /// One line, in the order a reader meets it: what froze, what the user last did and how long ago,
    /// whether it was start-up, and which tasks had run on the screen thread in the same window.
    /// </summary>
    private string Describe(long stallStart, TimeSpan length)
    {
        var parts = new List<string> { $"Window froze for {Seconds(length)} on {_page}" };

        var actionAt = Interlocked.Read(ref _lastActionAt);
        if (_lastAction is { } action && actionAt != 0)
        {
            // Time from the click to the stall's start. A negative value means the click came
            // after the ping went out, and over 30 s the click is too old to be the cause. Either
            // way the line gives the click's age instead.
            var before = Stopwatch.GetElapsedTime(actionAt, stallStart);
            parts.Add(before < TimeSpan.Zero || before > TimeSpan.FromSeconds(30)
                ? $"last click \"{action}\" was {Seconds(Stopwatch.GetElapsedTime(actionAt))} ago"
                : $"{Seconds(before)} after clicking \"{action}\"");
        }

        if (Stopwatch.GetElapsedTime(_startedAt, stallStart) < TimeSpan.FromSeconds(10))
            parts.Add("during start-up");

        parts.Add(_busy() is { Length: > 0 } busy ? $"working: {busy}" : "no tools working");

        // The slowest screen-thread tasks that finished since the stall began, longest first.
        var slow = _slow
            .Where(t => t.At >= stallStart)
            .OrderByDescending(t => t.Took).Take(4)
            .Select(t => $"{t.Name} {t.Took.TotalMilliseconds:0} ms")
            .ToList();
        if (slow.Count > 0)
            parts.Add("slow screen-thread tasks: " + string.Join(", ", slow));

        // For example: "Window froze for 1.2 s on HomePage; during start-up; no tools working".
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Invariant culture, so the log reads "1.2 s" on every machine and never "1,2 s".
    /// </summary>
    private static string Seconds(TimeSpan span) => span.TotalSeconds.ToString("0.0 's'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Walks up from the click's origin to the control a person clicked — the link under the pointer, not
    /// the decorations inside it.
    /// </summary>
    public static string? DescribeControl(DependencyObject? source)
    {
        for (DependencyObject? element = source; element is not null; element = Parent(element))
        {
            // Anything that is not one of these controls is walked past, so a TextBlock inside a
            // button names the button.
            if (element is not (ButtonBase or ComboBox or ComboBoxItem or ListBoxItem or Expander or TextBox))
                continue;

            // Order of preference: the automation name, then string content, then the header, then
            // the first text inside, then the type's name.
            if (AutomationProperties.GetName(element) is { } named && !string.IsNullOrWhiteSpace(named))
                return named;
            if (element is ContentControl { Content: string text } && !string.IsNullOrWhiteSpace(text))
                return text;
            if (element is HeaderedContentControl { Header: string header })
                return header;
            return FirstText(element) ?? element.GetType().Name;
        }

        // Null when no such control lies above the source, and Note then keeps the previous
        // action.
        return null;
    }

    // LogicalTreeHelper alone cannot leave a template, so each step up is tried against the
    // visual tree first.
    private static DependencyObject? Parent(DependencyObject element)
        => element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    /// <summary>
    /// The first non-empty text a control renders, searched depth-first among its children.
    /// </summary>
    private static string? FirstText(DependencyObject element)
    {
        // Visual children when there are any, otherwise logical ones, so content that has no
        // template yet is still searched.
        IEnumerable<DependencyObject> children = element is Visual && VisualTreeHelper.GetChildrenCount(element) > 0
            ? Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(element)).Select(i => VisualTreeHelper.GetChild(element, i))
            : LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>();

        foreach (var child in children)
        {
            if (child is TextBlock { Text: { Length: > 0 } text })
                return text;
            if (FirstText(child) is { } found)
                return found;
        }

        return null;
    }
}

using System;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>IProgress that invokes its callback synchronously, on the calling thread. Unlike
///  Progress&lt;T&gt; it does NOT marshal to the SynchronizationContext captured at construction -
///  that context's post-back is starved while the UI thread sits in ShowDialog, which silenced
///  per-entry lines and left the user watching a frozen dialog. The
///  observable-ObservableCollection paths here all run on the UI thread already, so a direct
///  invocation is safe.</summary>
internal sealed class InlineProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    public InlineProgress(Action<T> handler) => _handler = handler;
    /// <summary>
    /// The handler runs before Report returns, on whatever thread called Report.
    /// </summary>
    public void Report(T value) => _handler(value);
}

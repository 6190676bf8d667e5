using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.Storage;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>The last finished run, for the repair page, Check my PC and the system report.</summary>
public sealed class LastRepairStore() : JsonStore<LastRepairRun>("last-repair.json"), ILastRepairStore;

/// <summary>The steps a repair paused for a restart, so they can be resumed after it.</summary>
public sealed class PendingRepairStore() : JsonStore<PendingRepair>("pending-repair.json"), IPendingRepairStore;

/// <summary>
/// How long each step took here last time, one entry per step and mode, so the time estimates
/// grow out of this PC's own runs.
/// </summary>
public sealed class RepairHistoryStore : IRepairHistory
{
    private readonly JsonStore<Dictionary<string, TimeSpan>> _store = new("repair-durations.json");

    public TimeSpan? LastDuration(RepairStepKind kind, RepairMode mode) =>
        _store.Load()?.TryGetValue(Key(kind, mode), out var duration) == true ? duration : null;

    public void Record(RepairStepKind kind, RepairMode mode, TimeSpan duration)
    {
        // The whole map is read, one entry replaced and everything written back, so only the
        // latest time for each step and mode is kept.
        var durations = _store.Load() ?? [];
        durations[Key(kind, mode)] = duration;
        _store.Save(durations);
    }

    /// <summary>
    /// The enum names joined by a colon, so each step and mode pair has exactly one entry.
    /// </summary>
    private static string Key(RepairStepKind kind, RepairMode mode) => $"{kind}:{mode}";
}

/// <summary>DISM's counts run after run; only the latest <see cref="RepairTrend.MaxEntries"/> are kept,
/// as many as the trend reads.</summary>
public sealed class DismHistoryStore : IDismHistory
{
    private readonly JsonStore<List<DismCount>> _store = new("dism-history.json");

    public IReadOnlyList<DismCount> Load() => _store.Load() ?? [];

    public void Record(DismCount count)
    {
        var counts = _store.Load() ?? [];
        counts.Add(count);
        // TakeLast keeps the newest: a list already holding MaxEntries counts drops its oldest
        // when one is added.
        _store.Save(counts.TakeLast(RepairTrend.MaxEntries).ToList());
    }
}

/// <summary>The files SFC keeps reporting, so a later run can tell them from new damage.</summary>
public sealed class RecurringSfcFileStore : IRecurringSfcFiles
{
    private readonly JsonStore<List<string>> _store = new("sfc-recurring-files.json");

    public IReadOnlyList<string> Load() => _store.Load() ?? [];

    /// <summary>
    /// The whole list is replaced, not merged with what was stored.
    /// </summary>
    public void Save(IReadOnlyList<string> files) => _store.Save(files.ToList());
}

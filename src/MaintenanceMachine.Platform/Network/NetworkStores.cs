using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Platform.Storage;

namespace MaintenanceMachine.Platform.Network;

/// <summary>The DNS servers a change replaced, kept until they are put back: the page and Check my PC share it.</summary>
public sealed class DnsUndoStore() : JsonStore<DnsUndo>("dns-undo.json"), IDnsUndoStore;

/// <summary>The last connection check, for the network page and the system report.</summary>
public sealed class LastNetworkCheckStore() : JsonStore<LastNetworkCheck>("last-network-check.json");

/// <summary>A network reset waiting for its restart, so the connection is checked again after it.</summary>
public sealed class PendingNetworkCheckStore() : JsonStore<PendingNetworkCheck>("pending-network-check.json");

using MaintenanceMachine.App.Support;

namespace MaintenanceMachine.App.Services;

public enum InstallerCloseOutcome { NotOpen, Closed, StillOpen, CouldNotAsk }

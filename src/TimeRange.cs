namespace WinBtop;

internal enum LogLevel {
    Info, Warn, Error
}

/// <summary>
/// Actions that change the machine and are held until confirmed.
/// </summary>
internal enum PendingActionKind {
    KillProcess, DisableDevice, EnableDevice, StopService, RestartService, StartService, SetProcessPriority,
    KillProcessTree, SuspendProcess, ResumeProcess, EnableTask, DisableTask, StartTask, EnableFirewallRule, DisableFirewallRule
}

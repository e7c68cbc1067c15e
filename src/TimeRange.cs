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

internal readonly record struct LogEntry(DateTime Time, LogLevel Level, string Message);

/// <summary>
/// Id is the key the action works on (PID, instance ID, service, task or rule name); Name is shown
/// in prompts, or carries the priority text for a priority change.
/// </summary>
internal readonly record struct PendingAction(PendingActionKind Kind, string Id, string Name);

internal readonly record struct HealthScore(int Score, string Label);

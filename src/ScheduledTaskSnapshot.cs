/*
 * Immutable record value describing a scheduled task; its last and next run times may be null.
 */
namespace WinBtop;

internal readonly record struct ScheduledTaskSnapshot(
    string Id,
    string TaskPath,
    string TaskName,
    string State,
    bool Enabled,
    DateTime? LastRunTime,
    DateTime? NextRunTime,
    string Action);

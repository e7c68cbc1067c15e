/*
 * Holds one service's state, start mode, process ID and dependencies, immutably, with the
 * dependencies kept as plain strings.
 */
namespace WinBtop;

internal readonly record struct ServiceSnapshot(
    string Name,
    string DisplayName,
    string State,
    string StartMode,
    bool AcceptStop,
    int ProcessId,
    string DependsOn,
    string DependedOnBy,
    string Path);

/*
 * Immutable record value with field-wise equality, holding one driver's names, state, start mode
 * and path.
 */
namespace WinBtop;

internal readonly record struct DriverSnapshot(
    string Name,
    string DisplayName,
    string State,
    string StartMode,
    string Path);

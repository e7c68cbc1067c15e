/*
 * Immutable record value for one log event; its creation time may be null.
 */
namespace WinBtop;

internal readonly record struct EventSnapshot(
    DateTime? TimeCreated,
    string LogName,
    string Level,
    string Provider,
    int Id,
    string Message);

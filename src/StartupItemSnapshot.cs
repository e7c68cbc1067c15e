/*
 * Immutable record value holding a startup item's name, source, location and command, compared by
 * value.
 */
namespace WinBtop;

internal readonly record struct StartupItemSnapshot(
    string Name,
    string Source,
    string Location,
    string Command);

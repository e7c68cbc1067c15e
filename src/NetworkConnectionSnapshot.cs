/*
 * Immutable record value pairing one connection's protocol, state and endpoints with a process id
 * and name.
 */
namespace WinBtop;

internal readonly record struct NetworkConnectionSnapshot(
    string Protocol,
    string State,
    string LocalEndpoint,
    string RemoteEndpoint,
    int ProcessId,
    string ProcessName);

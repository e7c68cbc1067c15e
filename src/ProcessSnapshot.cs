/*
 * Holds one immutable reading of a process: its identity, resource use, connection counts and CPU
 * and memory history lists.
 */
namespace WinBtop;

internal readonly record struct ProcessSnapshot(
    int Pid,
    int ParentPid,
    string Name,
    double CpuPercent,
    long MemoryBytes,
    int ThreadCount,
    int HandleCount,
    string Priority,
    bool Responding,
    DateTime? StartTime,
    string Path,
    int NetworkConnectionCount,
    int EstablishedConnectionCount,
    IReadOnlyList<double> CpuHistory,
    IReadOnlyList<double> MemoryHistory);

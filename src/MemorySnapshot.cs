/*
 * Immutable value carrying physical and page-file byte counts, used percentage and history.
 */
namespace WinBtop;

internal readonly record struct MemorySnapshot(
    ulong TotalBytes,
    ulong UsedBytes,
    ulong AvailableBytes,
    ulong PageFileTotalBytes,
    ulong PageFileUsedBytes,
    double UsedPercent,
    IReadOnlyList<double> History);

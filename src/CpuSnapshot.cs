/*
 * Immutable value bundling total and per-core CPU percentages with history.
 */
namespace WinBtop;

internal readonly record struct CpuSnapshot(
    double TotalPercent,
    double[] CorePercents,
    IReadOnlyList<double> History);

/*
 * Immutable values for network throughput, overall and per adapter, with history.
 */
namespace WinBtop;

/// <summary>
/// Rates for one adapter, listed in NetworkSnapshot.Adapters.
/// </summary>
internal readonly record struct AdapterSnapshot(
    string Name,
    double DownloadBytesPerSec,
    double UploadBytesPerSec);

internal readonly record struct NetworkSnapshot(
    double DownloadBytesPerSec,
    double UploadBytesPerSec,
    long TotalDownloadedBytes,
    long TotalUploadedBytes,
    IReadOnlyList<AdapterSnapshot> Adapters,
    IReadOnlyList<double> History,
    double HistoryMax);

/*
 * Immutable value holding one disk's name, format, sizes and usage.
 */
namespace WinBtop;

internal readonly record struct DiskSnapshot(
    string Name,
    string Format,
    long TotalBytes,
    long UsedBytes,
    long FreeBytes,
    double UsedPercent);

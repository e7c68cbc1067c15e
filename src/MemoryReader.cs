/*
 * Reads physical memory and page-file totals from the OS and works out how much is used and what
 * percentage of physical memory that is.
 */
using System.Runtime.InteropServices;

namespace WinBtop;

internal static class MemoryReader
{
    public static MemorySnapshot Read()
    {
        // The struct's Length must be set to its own size before the call; if the call fails, the
        // snapshot is all zeros.
        var status = new NativeMethods.MemoryStatusEx { Length = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>() };
        if (!NativeMethods.GlobalMemoryStatusEx(ref status)) return new MemorySnapshot(0, 0, 0, 0, 0, 0, []);
        var used = status.TotalPhys - status.AvailPhys;
        var swapUsed = status.TotalPageFile - status.AvailPageFile;
        // For example, 16 GiB total and 4 GiB available gives 12 GiB used, which is 75%.
        var percent = status.TotalPhys == 0 ? 0 : used * 100.0 / status.TotalPhys;
        return new MemorySnapshot(status.TotalPhys, used, status.AvailPhys, status.TotalPageFile, swapUsed, percent, []);
    }
}

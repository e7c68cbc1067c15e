/*
 * Declares the kernel32 and ntdll entry points the monitor uses, with structs whose field order
 * must match the native layouts, and wraps three of them. ReadProcessorTimes returns per-processor
 * idle and busy ticks. ReadParentProcessIds walks a process snapshot into a map from each process
 * ID to its parent's ID. SuspendOrResume opens a process, runs the ntdll call it is given on the
 * handle, and closes the handle. The read methods return empty results on failure, while
 * SuspendOrResume throws Win32Exception. Each handle opened here is closed in a finally block.
 */
using System.Runtime.InteropServices;

namespace WinBtop;

/// <summary>
/// Times are in 100 ns ticks; Total counts kernel plus user time, and kernel time already holds
/// idle time.
/// </summary>
internal readonly record struct ProcessorTimes(long Idle, long Total);

internal static class NativeMethods
{
    /// <summary>
    /// Information class that asks NtQuerySystemInformation for one performance record per logical
    /// processor.
    /// </summary>
    private const int SystemProcessorPerformanceInformation = 8;
    /// <summary>
    /// Flag that asks CreateToolhelp32Snapshot for the process list.
    /// </summary>
    private const uint Th32csSnapProcess = 0x2;
    /// <summary>
    /// The single access right SuspendOrResume asks OpenProcess for.
    /// </summary>
    private const uint ProcessSuspendResume = 0x0800;

    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatusEx
    {
        /// <summary>
        /// GlobalMemoryStatusEx expects the caller to set Length to the struct size before the
        /// call.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPerformanceInformation
    {
        /// <summary>
        /// Tick counters filled in declaration order, since the marshaller lays fields out
        /// sequentially.
        /// </summary>
        public long IdleTime;
        public long KernelTime;
        public long UserTime;
        public long DpcTime;
        public long InterruptTime;
        public uint InterruptCount;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        /// <summary>
        /// Inline buffer of 260 characters, marshalled to a string that ends at its first NUL.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);
    [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] internal static extern bool GetSystemPowerStatus(out SystemPowerStatus lpSystemPowerStatus);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, int dwProcessId);
    [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool CloseHandle(nint hObject);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool Process32FirstW(nint hSnapshot, ref ProcessEntry32 lppe);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool Process32NextW(nint hSnapshot, ref ProcessEntry32 lppe);
    /// <summary>
    /// Returns an NTSTATUS that is 0 on success; returnLength is the number of bytes filled.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int systemInformationClass, [Out] ProcessorPerformanceInformation[] systemInformation, int systemInformationLength, out int returnLength);
    [DllImport("ntdll.dll")] internal static extern int NtSuspendProcess(nint processHandle);
    [DllImport("ntdll.dll")] internal static extern int NtResumeProcess(nint processHandle);

    /// <summary>
    /// One entry per logical processor; an empty array when the call fails.
    /// </summary>
    public static ProcessorTimes[] ReadProcessorTimes()
    {
        // Sized for far more processors than a machine has; the call reports how many it filled.
        var buffer = new ProcessorPerformanceInformation[1024];
        // Sequential layout pads five longs and a uint to 48 bytes, so the byte counts below
        // divide evenly.
        var entrySize = Marshal.SizeOf<ProcessorPerformanceInformation>();
        // Any non-zero status, including a buffer that is too small, gives an empty array rather
        // than a partial one.
        if (NtQuerySystemInformation(SystemProcessorPerformanceInformation, buffer, buffer.Length * entrySize, out var length) != 0) return [];
        // length is in bytes: with 8 processors it is 8 × 48 = 384, so Take keeps the first 8
        // entries. DPC and interrupt times are left out of Total.
        return buffer.Take(length / entrySize).Select(p => new ProcessorTimes(p.IdleTime, p.KernelTime + p.UserTime)).ToArray();
    }

    /// <summary>
    /// Maps each running process ID to its parent's ID; empty when no snapshot can be taken.
    /// </summary>
    public static Dictionary<int, int> ReadParentProcessIds()
    {
        var parents = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        // Both 0 and -1, the invalid handle value, count as failure and give an empty map.
        if (snapshot == 0 || snapshot == -1) return parents;
        try
        {
            // The API requires Size to be set before the first call.
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            // When either call returns false the walk ends, at the end of the list and on error
            // alike.
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            {
                // Indexer assignment, so a repeated ID overwrites the earlier entry instead of
                // throwing.
                parents[(int)entry.ProcessId] = (int)entry.ParentProcessId;
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return parents;
    }

    /// <summary>
    /// Opens the process for suspend and resume and runs the given ntdll call on it.
    /// </summary>
    public static void SuspendOrResume(int pid, Func<nint, int> call)
    {
        // 0 means the open failed, for example because the PID is gone or access is denied.
        var handle = OpenProcess(ProcessSuspendResume, false, pid);
        if (handle == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            // call is NtSuspendProcess or NtResumeProcess. A non-zero NTSTATUS throws with the
            // status in hex, so -1 shows as 0xFFFFFFFF.
            var status = call(handle);
            if (status != 0) throw new System.ComponentModel.Win32Exception($"PID {pid}: NTSTATUS 0x{status:X8}");
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}

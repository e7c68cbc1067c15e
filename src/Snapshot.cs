/*
 * Bundles every reading taken at one moment (system, CPU, memory, network, disks, processes and
 * the Windows inventory lists) into one immutable value. Empty is a starting value for use before
 * any real collection: the machine name and the trimmed OS description are real, the numeric
 * readings are zero and every list is an empty array.
 */
using System.Runtime.InteropServices;

namespace WinBtop;

internal readonly record struct Snapshot(
    DateTime Time,
    SystemSnapshot System,
    CpuSnapshot Cpu,
    MemorySnapshot Memory,
    NetworkSnapshot Network,
    IReadOnlyList<DiskSnapshot> Disks,
    IReadOnlyList<ProcessSnapshot> Processes,
    IReadOnlyList<UsbDeviceSnapshot> UsbDevices,
    IReadOnlyList<UsbDriverSnapshot> UsbDrivers,
    IReadOnlyList<ServiceSnapshot> Services,
    IReadOnlyList<NetworkConnectionSnapshot> NetworkConnections,
    IReadOnlyList<StartupItemSnapshot> StartupItems,
    IReadOnlyList<EventSnapshot> Events,
    IReadOnlyList<DriverSnapshot> Drivers,
    IReadOnlyList<ScheduledTaskSnapshot> ScheduledTasks,
    IReadOnlyList<FirewallRuleSnapshot> FirewallRules,
    IReadOnlyList<LocalUserSnapshot> LocalUsers,
    SecuritySnapshot Security) {
    /// <summary>
    /// This is built once, when the type is first initialized, so Time holds that moment and does
    /// not advance on later reads of Empty.
    /// </summary>
    public static Snapshot Empty { get; } = new(
        DateTime.Now,
        new SystemSnapshot(Environment.MachineName, RuntimeInformation.OSDescription.Trim(), TimeSpan.Zero, null, null),
        new CpuSnapshot(0, Array.Empty<double>(), Array.Empty<double>()),
        new MemorySnapshot(0UL, 0UL, 0UL, 0UL, 0UL, 0, Array.Empty<double>()),
        new NetworkSnapshot(0, 0, 0L, 0L, Array.Empty<AdapterSnapshot>(), Array.Empty<double>(), 1),
        Array.Empty<DiskSnapshot>(),
        Array.Empty<ProcessSnapshot>(),
        Array.Empty<UsbDeviceSnapshot>(),
        Array.Empty<UsbDriverSnapshot>(),
        Array.Empty<ServiceSnapshot>(),
        Array.Empty<NetworkConnectionSnapshot>(),
        Array.Empty<StartupItemSnapshot>(),
        Array.Empty<EventSnapshot>(),
        Array.Empty<DriverSnapshot>(),
        Array.Empty<ScheduledTaskSnapshot>(),
        Array.Empty<FirewallRuleSnapshot>(),
        Array.Empty<LocalUserSnapshot>(),
        SecuritySnapshot.Empty);
}

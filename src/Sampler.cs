/*
 * Builds one Snapshot per call to Read, covering CPU, memory and network totals with rolling
 * histories, disks, per-process figures, and a slower inventory of Windows items such as services,
 * drivers, scheduled tasks, firewall rules and local users. Network and process rates are derived
 * from the change in cumulative counters since the previous call, so a newly seen adapter or
 * process has no rate on its first sample. Inventory is re-read when a deadline passes or the
 * active view changes. Synchronous mode reads every list inline; otherwise one background task
 * reads only the active view's lists. Inventory references are swapped and copied under
 * inventoryLock so Read takes a consistent set.
 */
using System.Diagnostics;

namespace WinBtop;

internal sealed class Sampler : IDisposable
{
    /// <summary>
    /// When true, every inventory list is read on the caller's thread every 10 seconds. When false,
    /// only the active view's lists are read on a background task, with a 90 second deadline.
    /// </summary>
    private readonly bool synchronousInventory;
    private readonly CpuReader cpuReader = new();
    private readonly object inventoryLock = new();
    private readonly Dictionary<string, NetCounter> netCounters = [];
    /// <summary>
    /// Holds the last TotalProcessorTime per PID. An entry means the PID has a baseline to diff
    /// against. Entries for PIDs no longer seen are pruned together with their history lists.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> processCpu = [];
    private readonly Dictionary<int, List<double>> processCpuHistory = [];
    private readonly Dictionary<int, List<double>> processMemHistory = [];
    /// <summary>
    /// Rolling series capped at 240 samples by AddHistory.
    /// </summary>
    private readonly List<double> cpuHistory = [];
    private readonly List<double> memHistory = [];
    private readonly List<double> netHistory = [];
    /// <summary>
    /// Inventory lists are only ever replaced as whole references under inventoryLock, never
    /// modified in place.
    /// </summary>
    private IReadOnlyList<UsbDeviceSnapshot> usbDevices = [];
    private IReadOnlyList<UsbDriverSnapshot> usbDrivers = [];
    private IReadOnlyList<ServiceSnapshot> services = [];
    private IReadOnlyList<NetworkConnectionSnapshot> networkConnections = [];
    private IReadOnlyList<StartupItemSnapshot> startupItems = [];
    private IReadOnlyList<EventSnapshot> events = [];
    private IReadOnlyList<DriverSnapshot> drivers = [];
    private IReadOnlyList<ScheduledTaskSnapshot> tasks = [];
    private IReadOnlyList<FirewallRuleSnapshot> firewallRules = [];
    private IReadOnlyList<LocalUserSnapshot> users = [];
    private SecuritySnapshot security = SecuritySnapshot.Empty;
    /// <summary>
    /// Previous sample times, used as the divisor for rates. They start at construction, so the
    /// first interval is measured from there.
    /// </summary>
    private DateTime lastNetTime = DateTime.UtcNow;
    private DateTime lastProcessTime = DateTime.UtcNow;
    /// <summary>
    /// DateTime.MinValue means a read is due. RefreshInventory and SetActiveView reset the deadline
    /// to it to force a read on the next Read.
    /// </summary>
    private DateTime nextInventoryRead = DateTime.MinValue;
    /// <summary>
    /// Running byte totals summed from per-adapter deltas. An adapter adds nothing on the sample
    /// where it is first seen.
    /// </summary>
    private long totalDownloadedBytes;
    private long totalUploadedBytes;
    private ViewMode activeView;
    /// <summary>
    /// Records the view of the last started read, so a mismatch with activeView forces a new read.
    /// </summary>
    private ViewMode lastInventoryView;
    private Task? inventoryTask;
    private bool disposed;

    public Sampler(bool synchronousInventory = false) => this.synchronousInventory = synchronousInventory;

    /// <summary>
    /// Samples in a fixed order: CPU, memory, network, system, disks, processes, then the inventory
    /// check. Processes are read before the inventory, so their connection counts come from lists
    /// stored by an earlier read. History arrays are copied with ToArray, so later samples do not
    /// change a returned snapshot.
    /// </summary>
    public Snapshot Read()
    {
        var cpu = this.cpuReader.Read();
        AddHistory(this.cpuHistory, cpu.TotalPercent, 240);
        var memory = MemoryReader.Read();
        AddHistory(this.memHistory, memory.UsedPercent, 240);
        var memoryWithHistory = memory with { History = this.cpuHistory.Count == 0 ? [] : this.memHistory.ToArray() };
        var network = this.ReadNetwork();
        AddHistory(this.netHistory, network.DownloadBytesPerSec + network.UploadBytesPerSec, 240);
        // HistoryMax is the largest combined rate in the window, floored at 1, so it can never be
        // zero. Histories of [0, 0] give 1, and [500, 2000] gives 2000.
        var networkWithHistory = network with { History = this.netHistory.ToArray(), HistoryMax = Math.Max(1, this.netHistory.Count == 0 ? 1 : this.netHistory.Max()) };
        var system = SystemReader.Read();
        var disks = ReadDisks();
        var processes = this.ReadProcesses();
        // In asynchronous mode this returns before the task finishes. The lists copied below may
        // then be from an earlier read until a later tick.
        ReadInventoryIfNeeded();
        IReadOnlyList<UsbDeviceSnapshot> usb;
        IReadOnlyList<UsbDriverSnapshot> usbDrivers;
        IReadOnlyList<ServiceSnapshot> services;
        IReadOnlyList<NetworkConnectionSnapshot> connections;
        IReadOnlyList<StartupItemSnapshot> startup;
        IReadOnlyList<EventSnapshot> appEvents;
        IReadOnlyList<DriverSnapshot> driverList;
        IReadOnlyList<ScheduledTaskSnapshot> taskList;
        IReadOnlyList<FirewallRuleSnapshot> firewall;
        IReadOnlyList<LocalUserSnapshot> localUsers;
        SecuritySnapshot securityState;
        // Copying the references under the lock prevents a background write from landing halfway
        // through the copy.
        lock (this.inventoryLock)
        {
            usb = this.usbDevices;
            usbDrivers = this.usbDrivers;
            services = this.services;
            connections = this.networkConnections;
            startup = this.startupItems;
            appEvents = this.events;
            driverList = this.drivers;
            taskList = this.tasks;
            firewall = this.firewallRules;
            localUsers = this.users;
            securityState = this.security;
        }

        // Stamps the snapshot with local time, while interval measurements use UtcNow.
        return new Snapshot(DateTime.Now, system, cpu with { History = this.cpuHistory.ToArray() }, memoryWithHistory, networkWithHistory, disks, processes, usb, usbDrivers, services, connections, startup, appEvents, driverList, taskList, firewall, localUsers, securityState);
    }

    /// <summary>
    /// Only raises the flag that a background read checks before starting. It does not wait for a
    /// read already running.
    /// </summary>
    public void Dispose() => this.disposed = true;

    /// <summary>
    /// Takes effect on the next Read rather than immediately.
    /// </summary>
    public void RefreshInventory()
    {
        this.nextInventoryRead = DateTime.MinValue;
    }

    public void SetActiveView(ViewMode mode)
    {
        // Setting the same view again is a no-op, so repeated calls do not keep forcing reads.
        if (this.activeView == mode)
        {
            return;
        }

        this.activeView = mode;
        this.nextInventoryRead = DateTime.MinValue;
    }

    private void ReadInventoryIfNeeded()
    {
        var now = DateTime.UtcNow;
        // Forces a read whenever the view differs from the one last read, even if the deadline was
        // pushed forward since.
        if (this.activeView != this.lastInventoryView)
        {
            this.nextInventoryRead = DateTime.MinValue;
        }

        if (now < this.nextInventoryRead)
        {
            return;
        }

        this.lastInventoryView = this.activeView;
        // The deadline is set before reading. An asynchronous read started at 12:00:00 makes the
        // next one due at 12:01:30.
        this.nextInventoryRead = now.AddSeconds(this.synchronousInventory ? 10 : 90);
        if (this.synchronousInventory)
        {
            // Reads all eleven sources one after another, so this Read blocks for the whole
            // inventory.
            this.ApplyInventory(ReadInventorySnapshot());
            return;
        }

        // A tick that finds a read still running queues no other read, but gives the deadline back,
        // so a view change or refresh made meanwhile is read on the first tick after it completes.
        if (this.inventoryTask is { IsCompleted: false })
        {
            this.nextInventoryRead = DateTime.MinValue;
            return;
        }

        var viewToRead = this.activeView;
        // The task captures viewToRead instead of reading activeView, so a view switch mid-read
        // still stores results for the view that was requested. Only one read runs at a time. A
        // request made while one is running waits for it to complete.
        this.inventoryTask = Task.Run(() =>
        {
            if (!this.disposed)
            {
                this.ReadInventoryForView(viewToRead);
            }
        });
    }

    /// <summary>
    /// Reads only the lists belonging to the given view, and the other lists keep their previous
    /// values. A view without a case here reads nothing. The Security case also replaces the event
    /// list that the Events case stores.
    /// </summary>
    private void ReadInventoryForView(ViewMode mode)
    {
        switch (mode)
        {
            case ViewMode.Usb:
                // Slow reads happen outside the lock, which is held only for the assignment. Each
                // read goes through SafeRead, so a failing source stores an empty list instead of
                // ending the task.
                var usbDevices = SafeRead(WindowsInventory.ReadUsbDevices, []);
                var usbDrivers = SafeRead(WindowsInventory.ReadUsbDrivers, []);
                lock (this.inventoryLock)
                {
                    this.usbDevices = usbDevices;
                    this.usbDrivers = usbDrivers;
                }
                break;
            case ViewMode.Services:
                var services = SafeRead(WindowsInventory.ReadServices, []);
                lock (this.inventoryLock)
                {
                    this.services = services;
                }
                break;
            case ViewMode.Network:
                var connections = SafeRead(WindowsInventory.ReadNetworkConnections, []);
                lock (this.inventoryLock)
                {
                    this.networkConnections = connections;
                }
                break;
            case ViewMode.Startup:
                var startup = SafeRead(WindowsInventory.ReadStartupItems, []);
                lock (this.inventoryLock)
                {
                    this.startupItems = startup;
                }
                break;
            case ViewMode.Events:
                var eventList = SafeRead(WindowsInventory.ReadEvents, []);
                lock (this.inventoryLock)
                {
                    this.events = eventList;
                }
                break;
            case ViewMode.Drivers:
                var driverList = SafeRead(WindowsInventory.ReadDrivers, []);
                lock (this.inventoryLock)
                {
                    this.drivers = driverList;
                }
                break;
            case ViewMode.Security:
                var securityState = SafeRead(WindowsInventory.ReadSecurity, SecuritySnapshot.Empty);
                var securityEvents = SafeRead(WindowsInventory.ReadEvents, []);
                lock (this.inventoryLock)
                {
                    this.security = securityState;
                    this.events = securityEvents;
                }
                break;
            case ViewMode.Tasks:
                var taskList = SafeRead(WindowsInventory.ReadScheduledTasks, []);
                lock (this.inventoryLock)
                {
                    this.tasks = taskList;
                }
                break;
            case ViewMode.Firewall:
                var firewall = SafeRead(WindowsInventory.ReadFirewallRules, []);
                lock (this.inventoryLock)
                {
                    this.firewallRules = firewall;
                }
                break;
            case ViewMode.Users:
                var localUsers = SafeRead(WindowsInventory.ReadLocalUsers, []);
                lock (this.inventoryLock)
                {
                    this.users = localUsers;
                }
                break;
        }
    }

    /// <summary>
    /// Replaces all eleven inventory references in one locked block, so Read never sees a mix of
    /// old and new lists.
    /// </summary>
    private void ApplyInventory(InventorySnapshot inventory)
    {
        lock (this.inventoryLock)
        {
            this.usbDevices = inventory.UsbDevices;
            this.usbDrivers = inventory.UsbDrivers;
            this.services = inventory.Services;
            this.networkConnections = inventory.NetworkConnections;
            this.startupItems = inventory.StartupItems;
            this.events = inventory.Events;
            this.drivers = inventory.Drivers;
            this.tasks = inventory.Tasks;
            this.firewallRules = inventory.FirewallRules;
            this.users = inventory.Users;
            this.security = inventory.Security;
        }
    }

    /// <summary>
    /// Calls every source in turn, each with its own fallback, so one failure does not stop the
    /// others.
    /// </summary>
    private static InventorySnapshot ReadInventorySnapshot()
    {
        var usbDevices = SafeRead(WindowsInventory.ReadUsbDevices, []);
        var usbDrivers = SafeRead(WindowsInventory.ReadUsbDrivers, []);
        var services = SafeRead(WindowsInventory.ReadServices, []);
        var connections = SafeRead(WindowsInventory.ReadNetworkConnections, []);
        var startup = SafeRead(WindowsInventory.ReadStartupItems, []);
        var events = SafeRead(WindowsInventory.ReadEvents, []);
        var drivers = SafeRead(WindowsInventory.ReadDrivers, []);
        var tasks = SafeRead(WindowsInventory.ReadScheduledTasks, []);
        var firewall = SafeRead(WindowsInventory.ReadFirewallRules, []);
        var users = SafeRead(WindowsInventory.ReadLocalUsers, []);
        var security = SafeRead(WindowsInventory.ReadSecurity, SecuritySnapshot.Empty);
        return new InventorySnapshot(usbDevices, usbDrivers, services, connections, startup, events, drivers, tasks, firewall, users, security);
    }

    /// <summary>
    /// Any exception from read yields the fallback and is not reported. A failed read therefore
    /// looks the same as an empty result.
    /// </summary>
    private static T SafeRead<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }

    private NetworkSnapshot ReadNetwork()
    {
        var now = DateTime.UtcNow;
        // The 0.1 second floor keeps two very close calls from dividing by almost zero; 0.02
        // seconds is treated as 0.1.
        var elapsed = Math.Max(0.1, (now - this.lastNetTime).TotalSeconds);
        this.lastNetTime = now;
        var adapters = new List<AdapterSnapshot>();
        double totalDownload = 0, totalUpload = 0;
        var liveIds = new HashSet<string>();

        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
            {
                continue;
            }

            // Loopback and tunnel interfaces are excluded, as are adapters that are not up
            // (handled above).
            if (nic.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            System.Net.NetworkInformation.IPv4InterfaceStatistics stats;
            try
            {
                // An adapter whose statistics throw is left out of liveIds. Its baseline is
                // therefore pruned below, and its rate restarts from a fresh baseline later.
                stats = nic.GetIPv4Statistics();
            }
            catch
            {
                continue;
            }

            liveIds.Add(nic.Id);
            var counter = new NetCounter(stats.BytesReceived, stats.BytesSent);
            // The first sighting only stores a baseline, so the adapter does not appear in this
            // tick's list.
            if (!this.netCounters.TryGetValue(nic.Id, out var previous))
            {
                this.netCounters[nic.Id] = counter;
                continue;
            }

            // Deltas are clamped at zero if a counter goes backwards, so 5000 then 1200 gives 0,
            // not a negative rate. Otherwise 3,000,000 bytes over 2 seconds gives 1,500,000 bytes
            // per second.
            var deltaRx = Math.Max(0, counter.Received - previous.Received);
            var deltaTx = Math.Max(0, counter.Sent - previous.Sent);
            var downloadRate = deltaRx / elapsed;
            var uploadRate = deltaTx / elapsed;
            this.netCounters[nic.Id] = counter;
            totalDownload += downloadRate;
            totalUpload += uploadRate;
            this.totalDownloadedBytes += deltaRx;
            this.totalUploadedBytes += deltaTx;
            adapters.Add(new AdapterSnapshot(nic.Name, downloadRate, uploadRate));
        }

        // ToList materialises the stale keys first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var id in this.netCounters.Keys.Where(id => !liveIds.Contains(id)).ToList())
        {
            this.netCounters.Remove(id);
        }

        // Adapters are sorted busiest first. The empty History and HistoryMax of 1 are replaced in
        // Read.
        return new NetworkSnapshot(totalDownload, totalUpload, this.totalDownloadedBytes, this.totalUploadedBytes, adapters.OrderByDescending(a => a.DownloadBytesPerSec + a.UploadBytesPerSec).ToList(), [], 1);
    }

    /// <summary>
    /// Drives that are not ready are skipped. A drive that throws while being measured is also
    /// skipped, without affecting the others. Results are sorted by used percent, highest first.
    /// </summary>
    private static List<DiskSnapshot> ReadDisks()
    {
        var disks = new List<DiskSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (!drive.IsReady)
            {
                continue;
            }

            try
            {
                // Used space is TotalSize minus AvailableFreeSpace. A 500 GB drive with 100 GB
                // available shows 400 GB used, 80 percent. The name loses its trailing backslash,
                // so "C:\" becomes "C:".
                var used = drive.TotalSize - drive.AvailableFreeSpace;
                var percent = drive.TotalSize <= 0 ? 0 : used * 100d / drive.TotalSize;
                disks.Add(new DiskSnapshot(drive.Name.TrimEnd('\\'), drive.DriveFormat, drive.TotalSize, used, drive.AvailableFreeSpace, percent));
            }
            catch
            {
            }
        }

        return disks.OrderByDescending(d => d.UsedPercent).ToList();
    }

    /// <summary>
    /// Cumulative byte counters for one adapter, kept as the baseline for the next delta.
    /// </summary>
    private readonly record struct NetCounter(long Received, long Sent);

    /// <summary>
    /// Bundles every list read in synchronous mode so ApplyInventory can store them together.
    /// </summary>
    private readonly record struct InventorySnapshot(
        IReadOnlyList<UsbDeviceSnapshot> UsbDevices,
        IReadOnlyList<UsbDriverSnapshot> UsbDrivers,
        IReadOnlyList<ServiceSnapshot> Services,
        IReadOnlyList<NetworkConnectionSnapshot> NetworkConnections,
        IReadOnlyList<StartupItemSnapshot> StartupItems,
        IReadOnlyList<EventSnapshot> Events,
        IReadOnlyList<DriverSnapshot> Drivers,
        IReadOnlyList<ScheduledTaskSnapshot> Tasks,
        IReadOnlyList<FirewallRuleSnapshot> FirewallRules,
        IReadOnlyList<LocalUserSnapshot> Users,
        SecuritySnapshot Security);

    /// <summary>
    /// CPU percent is the change in processor time divided by elapsed seconds and by the logical
    /// CPU count. For example, 0.5 seconds of CPU over 1 second on 4 CPUs gives 12.5. A process
    /// seen for the first time reports 0.
    /// </summary>
    private List<ProcessSnapshot> ReadProcesses()
    {
        var now = DateTime.UtcNow;
        var elapsed = Math.Max(0.1, (now - this.lastProcessTime).TotalSeconds);
        this.lastProcessTime = now;
        var cpuCount = Math.Max(1, Environment.ProcessorCount);
        var processes = new List<ProcessSnapshot>();
        var livePids = new HashSet<int>();
        var parents = NativeMethods.ReadParentProcessIds();
        // Counts all connections per PID, and separately those whose state is Established,
        // compared case-insensitively. Both counts come from the last stored inventory list.
        var connectionsByPid = this.networkConnections.GroupBy(c => c.ProcessId).ToDictionary(group => group.Key, group => group.Count());
        var establishedByPid = this.networkConnections
            .Where(c => string.Equals(c.State, "Established", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c.ProcessId)
            .ToDictionary(group => group.Key, group => group.Count());

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // If Id, processor time, working set or name throws, the process is dropped from
                // this tick and left out of livePids, so its history is pruned below.
                try
                {
                    var pid = process.Id;
                    var cpu = process.TotalProcessorTime;
                    var memory = process.WorkingSet64;
                    var name = process.ProcessName;
                    var threads = 0;
                    var handles = 0;
                    var responding = true;
                    var priority = "n/a";
                    DateTime? startTime = null;
                    string? path = null;

                    // Optional details are read in separate try blocks, so a denied access keeps
                    // defaults of 0, true, "n/a" or null without losing the rest. Within the
                    // second block, a failure also leaves the fields after it at their defaults.
                    try { threads = process.Threads.Count; } catch { }
                    try { handles = process.HandleCount; responding = process.Responding; priority = process.PriorityClass.ToString(); startTime = process.StartTime; } catch { }
                    try { path = process.MainModule?.FileName; } catch { }

                    livePids.Add(pid);
                    double cpuPercent = 0;
                    if (this.processCpu.TryGetValue(pid, out var previous))
                    {
                        cpuPercent = Math.Max(0, (cpu - previous).TotalSeconds / elapsed * 100 / cpuCount);
                    }

                    this.processCpu[pid] = cpu;
                    // History lists are created on first sight and kept across calls, capped at 90
                    // samples. Memory is stored in units of Units.Gib.
                    var cpuSeries = this.processCpuHistory.GetValueOrDefault(pid) ?? new List<double>();
                    this.processCpuHistory[pid] = cpuSeries;
                    var memSeries = this.processMemHistory.GetValueOrDefault(pid) ?? new List<double>();
                    this.processMemHistory[pid] = memSeries;
                    AddHistory(cpuSeries, cpuPercent, 90);
                    AddHistory(memSeries, memory / Units.Gib, 90);

                    processes.Add(new ProcessSnapshot(pid, parents.GetValueOrDefault(pid), name, cpuPercent, memory, threads, handles, priority, responding, startTime, path, connectionsByPid.GetValueOrDefault(pid), establishedByPid.GetValueOrDefault(pid), cpuSeries.ToArray(), memSeries.ToArray()));
                }
                catch
                {
                }
            }
        }

        // Baselines and histories of PIDs not seen this tick are removed, so a PID seen later
        // starts again with 0 percent CPU.
        foreach (var pid in this.processCpu.Keys.Where(pid => !livePids.Contains(pid)).ToList())
        {
            this.processCpu.Remove(pid);
            this.processCpuHistory.Remove(pid);
            this.processMemHistory.Remove(pid);
        }

        return processes;
    }

    /// <summary>
    /// Appends the value and then trims the oldest entries from the front. With max 240 and 241
    /// items, one is removed.
    /// </summary>
    private static void AddHistory(List<double> values, double value, int max)
    {
        values.Add(value);
        if (values.Count > max)
        {
            values.RemoveRange(0, values.Count - max);
        }
    }
}

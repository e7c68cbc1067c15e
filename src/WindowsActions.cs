using System.Diagnostics;

namespace WinBtop;

/// <summary>
/// The confirmed actions. A failure throws InvalidOperationException (PowerShell's error text),
/// Win32Exception or ArgumentException, which the caller reports.
/// </summary>
internal static class WindowsActions
{
    public static void KillProcessTree(int pid)
    {
        using var process = Process.GetProcessById(pid);
        process.Kill(entireProcessTree: true);
    }

    public static void SuspendProcess(int pid) => NativeMethods.SuspendOrResume(pid, NativeMethods.NtSuspendProcess);

    public static void ResumeProcess(int pid) => NativeMethods.SuspendOrResume(pid, NativeMethods.NtResumeProcess);

    /// <summary>
    /// The priority is a ProcessPriorityClass name, such as "AboveNormal" or "Normal".
    /// </summary>
    public static void SetProcessPriority(int pid, string priority)
    {
        using var process = Process.GetProcessById(pid);
        process.PriorityClass = Enum.Parse<ProcessPriorityClass>(priority);
    }

    public static void DisablePnpDevice(string instanceId) => Run($"Disable-PnpDevice -InstanceId {Quote(instanceId)} -Confirm:$false");

    public static void EnablePnpDevice(string instanceId) => Run($"Enable-PnpDevice -InstanceId {Quote(instanceId)} -Confirm:$false");

    /// <summary>
    /// Drivers are kernel services, so the Drivers page stops and starts them through these too.
    /// </summary>
    public static void StopService(string name) => Run($"Stop-Service -Name {Quote(name)} -Force");

    public static void RestartService(string name) => Run($"Restart-Service -Name {Quote(name)} -Force");

    public static void StartService(string name) => Run($"Start-Service -Name {Quote(name)}");

    public static void EnableScheduledTask(string id) => Run("Enable-ScheduledTask " + TaskArguments(id));

    public static void DisableScheduledTask(string id) => Run("Disable-ScheduledTask " + TaskArguments(id));

    public static void StartScheduledTask(string id) => Run("Start-ScheduledTask " + TaskArguments(id));

    public static void SetFirewallRule(string name, bool enabled) => Run($"Set-NetFirewallRule -Name {Quote(name)} -Enabled {(enabled ? "True" : "False")}");

    /// <summary>
    /// The task ID is TaskPath plus TaskName; the path runs up to and including the last backslash.
    /// </summary>
    private static string TaskArguments(string id)
    {
        var split = id.LastIndexOf('\\') + 1;
        return $"-TaskPath {Quote(id[..split])} -TaskName {Quote(id[split..])} | Out-Null";
    }

    private static void Run(string script) => WindowsInventory.RunPowerShell(script);

    /// <summary>
    /// A single-quoted PowerShell literal: nothing inside is expanded and a quote is doubled.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}

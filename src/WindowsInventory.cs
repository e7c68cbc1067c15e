/*
 * Each read method hands a script and a mapper to Query. Query wraps the script so that all its
 * output is collected into one JSON text, runs it through RunPowerShell and maps every element.
 * Small readers turn missing or null fields into "", false, 0 or null. WindowsActions also sends
 * its change commands through RunPowerShell. Each call starts a new powershell.exe and blocks
 * until that process exits, and a non-zero exit becomes an InvalidOperationException that carries
 * the script's error message.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WinBtop;

/// <summary>
/// Reads the inventory lists through Windows PowerShell. Each script selects the fields a record
/// needs, turns enums and dates into text (Windows PowerShell 5.1 writes enums as numbers and dates
/// as /Date(..)/), and its output is converted with ConvertTo-Json and mapped here.
/// </summary>
internal static class WindowsInventory
{
    /// <summary>
    /// Status is made text through "$(...)" so it reaches JSON as a name, not a number. Only
    /// instance IDs starting with USB are kept.
    /// </summary>
    public static List<UsbDeviceSnapshot> ReadUsbDevices() => Query(
        "Get-PnpDevice | Where-Object { $_.InstanceId -like 'USB*' } | Select-Object FriendlyName, @{n='Status';e={\"$($_.Status)\"}}, Class, InstanceId, Present",
        d => new UsbDeviceSnapshot(Str(d, "FriendlyName"), Str(d, "Status"), Str(d, "Class"), Str(d, "InstanceId"), Bool(d, "Present")));

    public static List<UsbDriverSnapshot> ReadUsbDrivers() => Query(
        "Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.DeviceID -like 'USB*' } | Select-Object DeviceName, DriverProviderName, DriverVersion, InfName, DeviceClass, DeviceID",
        d => new UsbDriverSnapshot(Str(d, "DeviceName"), Str(d, "DriverProviderName"), Str(d, "DriverVersion"), Str(d, "InfName"), Str(d, "DeviceClass"), Str(d, "DeviceID")));

    /// <summary>
    /// Joins two sources by service name. The Get-Service objects in $links give the dependency
    /// lists joined with ', ', and Win32_Service gives the remaining fields. A service with no
    /// Get-Service match gets empty lists.
    /// </summary>
    public static List<ServiceSnapshot> ReadServices() => Query(
        """
        $links = @{}; Get-Service | ForEach-Object { $links[$_.Name] = $_ }
        Get-CimInstance Win32_Service | ForEach-Object {
            $s = $links[$_.Name]
            [pscustomobject]@{ Name = $_.Name; DisplayName = $_.DisplayName; State = $_.State; StartMode = $_.StartMode; AcceptStop = $_.AcceptStop; ProcessId = $_.ProcessId
                DependsOn = @($s.ServicesDependedOn | ForEach-Object { $_.Name }) -join ', '; DependedOnBy = @($s.DependentServices | ForEach-Object { $_.Name }) -join ', '; PathName = $_.PathName }
        }
        """,
        s => new ServiceSnapshot(Str(s, "Name"), Str(s, "DisplayName"), Str(s, "State"), Str(s, "StartMode"), Bool(s, "AcceptStop"), Int(s, "ProcessId"), Str(s, "DependsOn"), Str(s, "DependedOnBy"), Str(s, "PathName")));

    /// <summary>
    /// Builds the PID-to-name table once, then joins the TCP rows and UDP rows. UDP endpoints get
    /// an empty state and '*:*' as the remote end.
    /// </summary>
    public static List<NetworkConnectionSnapshot> ReadNetworkConnections() => Query(
        """
        $names = @{}; Get-Process | ForEach-Object { $names[[int]$_.Id] = $_.ProcessName }
        @(Get-NetTCPConnection | ForEach-Object { [pscustomobject]@{ Protocol = 'TCP'; State = "$($_.State)"; Local = "$($_.LocalAddress):$($_.LocalPort)"; Remote = "$($_.RemoteAddress):$($_.RemotePort)"; Pid = [int]$_.OwningProcess; Process = $names[[int]$_.OwningProcess] } }) +
        @(Get-NetUDPEndpoint | ForEach-Object { [pscustomobject]@{ Protocol = 'UDP'; State = ''; Local = "$($_.LocalAddress):$($_.LocalPort)"; Remote = '*:*'; Pid = [int]$_.OwningProcess; Process = $names[[int]$_.OwningProcess] } })
        """,
        c => new NetworkConnectionSnapshot(Str(c, "Protocol"), Str(c, "State"), Str(c, "Local"), Str(c, "Remote"), Int(c, "Pid"), Str(c, "Process")));

    /// <summary>
    /// Source tells a registry Run entry from a Startup folder shortcut.
    /// </summary>
    public static List<StartupItemSnapshot> ReadStartupItems() => Query(
        "Get-CimInstance Win32_StartupCommand | Select-Object Name, @{n='Source';e={ if ($_.Location -like 'HK*') { 'Registry' } else { 'StartupFolder' } }}, Location, Command",
        i => new StartupItemSnapshot(Str(i, "Name"), Str(i, "Source"), Str(i, "Location"), Str(i, "Command")));

    /// <summary>
    /// Errors and warnings of the System and Application logs from the last 24 hours.
    /// </summary>
    public static List<EventSnapshot> ReadEvents() => Query(
        "Get-WinEvent -FilterHashtable @{ LogName = 'System', 'Application'; Level = 2, 3; StartTime = (Get-Date).AddHours(-24) } -MaxEvents 300 -ErrorAction SilentlyContinue | Select-Object @{n='TimeCreated';e={ if ($_.TimeCreated) { $_.TimeCreated.ToString('o') } }}, LogName, LevelDisplayName, ProviderName, Id, Message",
        e => new EventSnapshot(Date(e, "TimeCreated"), Str(e, "LogName"), Str(e, "LevelDisplayName"), Str(e, "ProviderName"), Int(e, "Id"), Str(e, "Message")));

    public static List<DriverSnapshot> ReadDrivers() => Query(
        "Get-CimInstance Win32_SystemDriver | Select-Object Name, DisplayName, State, StartMode, PathName",
        d => new DriverSnapshot(Str(d, "Name"), Str(d, "DisplayName"), Str(d, "State"), Str(d, "StartMode"), Str(d, "PathName")));

    /// <summary>
    /// Task info may fail silently and leave the run times null. The first record field is TaskPath
    /// + TaskName, so '\A\B\' + 'Job' gives '\A\B\Job'. WindowsActions.TaskArguments splits that
    /// back at the last backslash.
    /// </summary>
    public static List<ScheduledTaskSnapshot> ReadScheduledTasks() => Query(
        """
        Get-ScheduledTask | ForEach-Object {
            $info = Get-ScheduledTaskInfo -TaskName $_.TaskName -TaskPath $_.TaskPath -ErrorAction SilentlyContinue
            [pscustomobject]@{ TaskPath = $_.TaskPath; TaskName = $_.TaskName; State = "$($_.State)"; Enabled = $_.Settings.Enabled
                LastRunTime = if ($info.LastRunTime) { $info.LastRunTime.ToString('o') }; NextRunTime = if ($info.NextRunTime) { $info.NextRunTime.ToString('o') }
                Action = @($_.Actions | ForEach-Object { "$($_.Execute) $($_.Arguments)".Trim() }) -join '; ' }
        }
        """,
        t => new ScheduledTaskSnapshot(Str(t, "TaskPath") + Str(t, "TaskName"), Str(t, "TaskPath"), Str(t, "TaskName"), Str(t, "State"), Bool(t, "Enabled"), Date(t, "LastRunTime"), Date(t, "NextRunTime"), Str(t, "Action")));

    /// <summary>
    /// Enabled, Direction, Action and Profile are forced to text. Bool then reads the text 'True'
    /// in Enabled as true.
    /// </summary>
    public static List<FirewallRuleSnapshot> ReadFirewallRules() => Query(
        "Get-NetFirewallRule | Select-Object Name, DisplayName, @{n='Enabled';e={\"$($_.Enabled)\"}}, @{n='Direction';e={\"$($_.Direction)\"}}, @{n='Action';e={\"$($_.Action)\"}}, @{n='Profile';e={\"$($_.Profile)\"}}, DisplayGroup",
        r => new FirewallRuleSnapshot(Str(r, "Name"), Str(r, "DisplayName"), Bool(r, "Enabled"), Str(r, "Direction"), Str(r, "Action"), Str(r, "Profile"), Str(r, "DisplayGroup")));

    /// <summary>
    /// Users and groups in one list; a user is an admin when it is a member of Administrators, and
    /// that group itself counts as an admin entry.
    /// </summary>
    public static List<LocalUserSnapshot> ReadLocalUsers() => Query(
        """
        $admins = @(Get-LocalGroupMember -Group 'Administrators' -ErrorAction SilentlyContinue | ForEach-Object { ($_.Name -split '\\')[-1] })
        @(Get-LocalUser | ForEach-Object { [pscustomobject]@{ Kind = 'User'; Name = $_.Name; Enabled = $_.Enabled; IsAdmin = $admins -contains $_.Name
            LastLogon = if ($_.LastLogon) { $_.LastLogon.ToString('o') }; Description = $_.Description; Members = '' } }) +
        @(Get-LocalGroup | ForEach-Object { [pscustomobject]@{ Kind = 'Group'; Name = $_.Name; Enabled = $true; IsAdmin = $_.Name -eq 'Administrators'; LastLogon = $null
            Description = $_.Description; Members = @(Get-LocalGroupMember -Group $_.Name -ErrorAction SilentlyContinue | ForEach-Object { $_.Name }) -join ', ' } })
        """,
        u => new LocalUserSnapshot(Str(u, "Kind"), Str(u, "Name"), Bool(u, "Enabled"), Bool(u, "IsAdmin"), Date(u, "LastLogon"), Str(u, "Description"), Str(u, "Members")));

    /// <summary>
    /// Each part is read on its own, so one that is missing shows as "n/a" and the rest still come
    /// back.
    /// </summary>
    public static SecuritySnapshot ReadSecurity()
    {
        // The script emits exactly one object, so Single holds, and the identity mapper keeps the
        // raw element. SignatureAge is -1 when Get-MpComputerStatus returns nothing. Temperatures
        // are divided by 10 and reduced by 273.15, which turns tenths of a kelvin into Celsius.
        // PendingReboot is true when either registry key exists.
        var s = Query(
            """
            $mp = Get-MpComputerStatus -ErrorAction SilentlyContinue
            $fw = @{}; Get-NetFirewallProfile -ErrorAction SilentlyContinue | ForEach-Object { $fw["$($_.Name)"] = "$($_.Enabled)" }
            $hotfix = Get-HotFix -ErrorAction SilentlyContinue | Sort-Object InstalledOn -Descending | Select-Object -First 1
            $reboot = (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired')
            $thermal = @(Get-CimInstance -Namespace 'root/wmi' -ClassName MSAcpi_ThermalZoneTemperature -ErrorAction SilentlyContinue | ForEach-Object { '{0:0.0} C' -f ($_.CurrentTemperature / 10 - 273.15) })
            [pscustomobject]@{ RealTime = "$($mp.RealTimeProtectionEnabled)"; Antivirus = "$($mp.AntivirusEnabled)"; SignatureAge = if ($mp) { [int]$mp.AntivirusSignatureAge } else { -1 }
                Domain = $fw['Domain']; Private = $fw['Private']; Public = $fw['Public']; HotFix = if ($hotfix) { "$($hotfix.HotFixID) $(if ($hotfix.InstalledOn) { $hotfix.InstalledOn.ToString('yyyy-MM-dd') })".Trim() }
                PendingReboot = $reboot; Gpu = @(Get-CimInstance Win32_VideoController -ErrorAction SilentlyContinue | ForEach-Object { $_.Name }) -join ', '; Thermal = $thermal -join ', ' }
            """,
            j => j).Single();
        // Info turns each empty text into 'n/a'. SignatureAge stays a number, so a missing status
        // shows as -1, and PendingReboot falls back to false.
        return new SecuritySnapshot(Info(s, "RealTime"), Info(s, "Antivirus"), Int(s, "SignatureAge"), Info(s, "Domain"), Info(s, "Private"), Info(s, "Public"),
            Info(s, "HotFix"), Bool(s, "PendingReboot"), Info(s, "Gpu"), Info(s, "Thermal"));
    }

    /// <summary>
    /// Runs a script in Windows PowerShell and returns its standard output. The script goes in
    /// encoded, so quotes reach PowerShell unchanged; an error stops it, and the non-zero exit
    /// throws with PowerShell's error message.
    /// </summary>
    public static string RunPowerShell(string script)
    {
        // An error is written as its plain message; left to PowerShell, an encoded command reports
        // it as CLIXML.
        var wrapped = "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; [Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)\n"
            + "try {\n" + script + "\n} catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
        // UTF-8 matches the BOM-less output encoding that the wrapper sets. Redirection needs
        // UseShellExecute to be off.
        var start = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped)) })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("powershell.exe could not be started");
        // Standard error is drained in the background while standard output is read to the end, so
        // neither pipe can fill up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            // The text is the message the wrapper's catch wrote, trimmed of its trailing newline.
            throw new InvalidOperationException(error.Result.Trim());
        }

        return output;
    }

    /// <summary>
    /// ConvertTo-Json writes nothing for no items and a lone object for one item, so both are
    /// read as a list.
    /// </summary>
    private static List<T> Query<T>(string script, Func<JsonElement, T> map)
    {
        // The script sits inside @( ) on lines of its own, so output from one statement or several
        // is collected before piping.
        var output = RunPowerShell("@(\n" + script + "\n) | ConvertTo-Json -Depth 3 -Compress").Trim();
        if (output.Length == 0) return [];
        var root = JsonDocument.Parse(output).RootElement;
        // Two or more items arrive as a JSON array; a single item arrives as a bare object and is
        // wrapped in a one-item list.
        return root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().Select(map).ToList() : [map(root)];
    }

    /// <summary>
    /// A missing property and a JSON null both give null, so every reader below treats them the
    /// same way.
    /// </summary>
    private static JsonElement? Field(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    /// <summary>
    /// Numbers and booleans come back as their raw JSON text.
    /// </summary>
    private static string Str(JsonElement item, string name) => Field(item, name)?.ToString() ?? "";

    private static string Info(JsonElement item, string name) => Str(item, name) is { Length: > 0 } text ? text : "n/a";

    /// <summary>
    /// True for JSON true or for the text 'True' in any case; anything else, including a missing
    /// field, is false.
    /// </summary>
    private static bool Bool(JsonElement item, string name) => Field(item, name) is { } value
        && (value.ValueKind == JsonValueKind.True || string.Equals(value.ToString(), "True", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only JSON numbers are read, so a string such as "12" gives 0.
    /// </summary>
    private static int Int(JsonElement item, string name) => Field(item, name) is { ValueKind: JsonValueKind.Number } value ? (int)value.GetInt64() : 0;

    /// <summary>
    /// Dates written with ToString('o') parse here; empty or unparseable text gives null.
    /// </summary>
    private static DateTime? Date(JsonElement item, string name)
        => DateTime.TryParse(Str(item, name), CultureInfo.InvariantCulture, out var time) ? time : null;
}

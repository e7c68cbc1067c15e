# Stand-in for the Windows PowerShell modules that the program's scripts call (PnP devices, CIM
# classes, services, network, event log, scheduled tasks, firewall, local accounts, Defender, hot
# fixes and the registry check), for running it on Linux. Each command answers from the made-up
# Windows machine in the JSON file that $env:WINBTOP_MACHINE_FILE names; the action commands change
# that file as Windows would change the machine, and fail as Windows does.

function Read-Machine { Get-Content -Raw -LiteralPath $env:WINBTOP_MACHINE_FILE | ConvertFrom-Json }

function Save-Machine($machine) {
    $temp = "$env:WINBTOP_MACHINE_FILE.tmp"
    $machine | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath $temp
    Move-Item -LiteralPath $temp -Destination $env:WINBTOP_MACHINE_FILE -Force
}

function Find-Entry($list, $property, $value, $message) {
    $entry = @($list | Where-Object { $_.$property -eq $value })[0]
    if (-not $entry) { throw $message }
    $entry
}

function Get-PnpDevice { [CmdletBinding()] param() (Read-Machine).PnpDevices }

function Get-CimInstance { [CmdletBinding()] param([Parameter(Position = 0)][string]$ClassName, [string]$Namespace) (Read-Machine).$ClassName }

function Get-Service {
    [CmdletBinding()] param()
    $services = @((Read-Machine).Win32_Service)
    foreach ($service in $services) {
        [pscustomobject]@{ Name = $service.Name
            ServicesDependedOn = @($services | Where-Object { @($service.DependsOn) -contains $_.Name })
            DependentServices = @($services | Where-Object { @($_.DependsOn) -contains $service.Name }) }
    }
}

function Get-NetTCPConnection { [CmdletBinding()] param() (Read-Machine).TcpConnections }

function Get-NetUDPEndpoint { [CmdletBinding()] param() (Read-Machine).UdpEndpoints }

function Get-WinEvent {
    [CmdletBinding()] param([hashtable]$FilterHashtable, [int]$MaxEvents = [int]::MaxValue)
    $levels = @{ 1 = 'Critical'; 2 = 'Error'; 3 = 'Warning'; 4 = 'Information' }
    $names = @($FilterHashtable.Level | ForEach-Object { $levels[[int]$_] })
    (Read-Machine).Events | Where-Object { @($FilterHashtable.LogName) -contains $_.LogName -and $names -contains $_.LevelDisplayName -and [datetime]$_.TimeCreated -ge $FilterHashtable.StartTime } |
        Sort-Object { [datetime]$_.TimeCreated } -Descending | Select-Object -First $MaxEvents
}

function Get-ScheduledTask { [CmdletBinding()] param() (Read-Machine).ScheduledTasks }

function Find-Task($machine, $TaskPath, $TaskName) {
    Find-Entry ($machine.ScheduledTasks | Where-Object TaskPath -eq $TaskPath) TaskName $TaskName "The system cannot find the file specified. ($TaskPath$TaskName)"
}

function Get-ScheduledTaskInfo { [CmdletBinding()] param([string]$TaskName, [string]$TaskPath) Find-Task (Read-Machine) $TaskPath $TaskName | Select-Object LastRunTime, NextRunTime }

function Update-Task($TaskPath, $TaskName, [scriptblock]$change) {
    $machine = Read-Machine
    $task = Find-Task $machine $TaskPath $TaskName
    & $change $task
    Save-Machine $machine
    $task
}

function Enable-ScheduledTask { [CmdletBinding()] param([string]$TaskName, [string]$TaskPath) Update-Task $TaskPath $TaskName { param($t) $t.Settings.Enabled = $true; if ($t.State -eq 'Disabled') { $t.State = 'Ready' } } }

function Disable-ScheduledTask { [CmdletBinding()] param([string]$TaskName, [string]$TaskPath) Update-Task $TaskPath $TaskName { param($t) $t.Settings.Enabled = $false; $t.State = 'Disabled' } }

function Start-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName, [string]$TaskPath)
    Update-Task $TaskPath $TaskName { param($t) if (-not $t.Settings.Enabled) { throw "The task is disabled. ($($t.TaskPath)$($t.TaskName))" }; $t.State = 'Running'; $t.LastRunTime = Get-Date } | Out-Null
}

function Get-NetFirewallRule { [CmdletBinding()] param() (Read-Machine).FirewallRules }

function Set-NetFirewallRule {
    [CmdletBinding()] param([string]$Name, [string]$Enabled)
    $machine = Read-Machine
    (Find-Entry $machine.FirewallRules Name $Name "No MSFT_NetFirewallRule objects found with property 'Name' equal to '$Name'.").Enabled = $Enabled
    Save-Machine $machine
}

function Get-NetFirewallProfile { [CmdletBinding()] param() (Read-Machine).FirewallProfiles }

function Get-LocalUser { [CmdletBinding()] param() (Read-Machine).LocalUsers }

function Get-LocalGroup { [CmdletBinding()] param() (Read-Machine).LocalGroups | Select-Object Name, Description }

function Get-LocalGroupMember {
    [CmdletBinding()] param([string]$Group)
    (Find-Entry (Read-Machine).LocalGroups Name $Group "Group $Group was not found.").Members | ForEach-Object { [pscustomobject]@{ Name = $_ } }
}

function Get-MpComputerStatus { [CmdletBinding()] param() (Read-Machine).Defender }

function Get-HotFix { [CmdletBinding()] param() (Read-Machine).HotFixes }

# Windows' registry provider: a key exists when the machine file lists it.
function Test-Path { param([Parameter(Position = 0)][string]$Path) @((Read-Machine).RegistryKeys) -contains $Path }

function Update-Device($InstanceId, $status) {
    $machine = Read-Machine
    (Find-Entry $machine.PnpDevices InstanceId $InstanceId "No matching Win32_PnPEntity objects found by CIM query for instances of the ROOT\cimv2\Win32_PnPEntity class on the  CIM server: SELECT * FROM Win32_PnPEntity  WHERE ((DeviceId LIKE '$InstanceId')).").Status = $status
    Save-Machine $machine
}

function Disable-PnpDevice { [CmdletBinding(SupportsShouldProcess)] param([string]$InstanceId) Update-Device $InstanceId 'Error' }

function Enable-PnpDevice { [CmdletBinding(SupportsShouldProcess)] param([string]$InstanceId) Update-Device $InstanceId 'OK' }

# Services and kernel drivers share the service commands, as on Windows.
function Update-Service($Name, [scriptblock]$change) {
    $machine = Read-Machine
    $all = @($machine.Win32_Service) + @($machine.Win32_SystemDriver)
    & $change (Find-Entry $all Name $Name "Cannot find any service with service name '$Name'.") @($machine.Win32_Service)
    Save-Machine $machine
}

function Stop-One($service) {
    if ($service.State -ne 'Stopped' -and -not $service.AcceptStop) { throw "Service '$($service.Name)' cannot be stopped due to the following error: Cannot stop $($service.Name) service on computer '.'." }
    $service.State = 'Stopped'; $service.AcceptStop = $false
    if ($service.PSObject.Properties['ProcessId']) { $service.ProcessId = 0 }
}

function Start-One($service, $services) {
    if ($service.StartMode -eq 'Disabled') { throw "Service '$($service.Name)' cannot be started due to the following error: Cannot start service $($service.Name) on computer '.'." }
    if ($service.State -ne 'Running' -and $service.PSObject.Properties['ProcessId']) { $service.ProcessId = 4 + [int]($services | Measure-Object ProcessId -Maximum).Maximum }
    $service.State = 'Running'; $service.AcceptStop = $true
}

function Stop-Service { [CmdletBinding()] param([string]$Name, [switch]$Force) Update-Service $Name { param($s) Stop-One $s } }

function Start-Service { [CmdletBinding()] param([string]$Name) Update-Service $Name { param($s, $all) Start-One $s $all } }

function Restart-Service { [CmdletBinding()] param([string]$Name, [switch]$Force) Update-Service $Name { param($s, $all) Stop-One $s; Start-One $s $all } }

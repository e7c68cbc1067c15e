namespace WinBtop;

/// <summary>
/// BatteryPercent and OnAcPower are null when the machine does not report them.
/// </summary>
internal readonly record struct SystemSnapshot(
    string MachineName,
    string OsDescription,
    TimeSpan Uptime,
    int? BatteryPercent,
    bool? OnAcPower);

/*
 * Immutable value records that hold a point-in-time security status, local account entries and
 * firewall rule entries; SecuritySnapshot also supplies a placeholder instance and a one-line text
 * form.
 */
using System;

namespace WinBtop;

internal readonly record struct SecuritySnapshot(
    string DefenderRealTime,
    string DefenderAntivirus,
    int DefenderSignatureAgeDays,
    string FirewallDomain,
    string FirewallPrivate,
    string FirewallPublic,
    string LatestHotFix,
    bool PendingReboot,
    string GpuSummary,
    string ThermalSummary)
{
    /// <summary>
    /// Placeholder values are "n/a" for every string, -1 for the signature age and false for the
    /// pending reboot.
    /// </summary>
    public static SecuritySnapshot Empty { get; } = new("n/a", "n/a", -1, "n/a", "n/a", "n/a", "n/a", false, "n/a", "n/a");

    /// <summary>
    /// Firewall states are printed in domain, private, public order; DefenderSignatureAgeDays is
    /// left out.
    /// </summary>
    public string ToDisplayText()
        => $"Defender RT {DefenderRealTime}; AV {DefenderAntivirus}; FW D/P/P {FirewallDomain}/{FirewallPrivate}/{FirewallPublic}; LatestHotFix {LatestHotFix}; PendingReboot {PendingReboot}; GPU {GpuSummary}; Thermal {ThermalSummary}";
}

internal readonly record struct LocalUserSnapshot(
    string Kind,
    string Name,
    bool Enabled,
    bool IsAdmin,
    DateTime? LastLogon,
    string Description,
    string Members);

internal readonly record struct FirewallRuleSnapshot(
    string Name,
    string DisplayName,
    bool Enabled,
    string Direction,
    string Action,
    string Profile,
    string Group);

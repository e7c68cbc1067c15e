/*
 * Collects the machine name, OS description and uptime, plus battery level and AC state when the
 * power status reports them.
 */
using System.Runtime.InteropServices;

namespace WinBtop;

internal static class SystemReader
{
    public static SystemSnapshot Read()
    {
        int? battery = null;
        bool? ac = null;
        if (NativeMethods.GetSystemPowerStatus(out var status))
        {
            // A battery value above 100 or an AC code above 1 means unknown, so the field stays
            // null.
            if (status.BatteryLifePercent <= 100) battery = status.BatteryLifePercent;
            if (status.AcLineStatus <= 1) ac = status.AcLineStatus == 1;
        }

        return new SystemSnapshot(Environment.MachineName, RuntimeInformation.OSDescription.Trim(), TimeSpan.FromMilliseconds(Environment.TickCount64), battery, ac);
    }
}

/*
 * Converts cumulative per-processor time counters into busy percentages by comparing each reading
 * with the one from the previous call.
 */
namespace WinBtop;

internal sealed class CpuReader
{
    private ProcessorTimes[]? previous;

    public CpuSnapshot Read()
    {
        var current = NativeMethods.ReadProcessorTimes();
        // With no usable baseline, it stores this reading and returns zeros, so the first call
        // only sets up later readings.
        if (previous == null || previous.Length != current.Length)
        {
            previous = current;
            return new CpuSnapshot(0, new double[current.Length], []);
        }

        var perCore = new double[current.Length];
        long totalDelta = 0, busyDelta = 0;
        for (var i = 0; i < current.Length; i++)
        {
            var totalD = current[i].Total - previous[i].Total;
            var idleD = current[i].Idle - previous[i].Idle;
            var busyD = Math.Max(0, totalD - idleD);
            // Busy time is total minus idle, never below zero; e.g. 1000 total and 250 idle give
            // 75%.
            perCore[i] = totalD <= 0 ? 0 : Math.Clamp(busyD * 100.0 / totalD, 0, 100);
            totalDelta += totalD;
            busyDelta += busyD;
        }
        previous = current;
        return new CpuSnapshot(totalDelta <= 0 ? 0 : Math.Clamp(busyDelta * 100.0 / totalDelta, 0, 100), perCore, []);
    }
}

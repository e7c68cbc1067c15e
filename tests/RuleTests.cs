/*
 * Unit tests for the monitor's rules: CPU sampling, size and duration text, graphs, text fitting,
 * canvas clipping and the health score. Most tests call the static helpers directly. The health
 * score test writes a built snapshot into MonitorApp's private snapshot field by reflection and
 * calls its private ComputeHealthScore, so renaming either member breaks the test.
 */
using System.Reflection;

namespace WinBtop.Tests;

public class RuleTests
{
    [Fact]
    public void CpuReaderStartsAtZeroThenMeasuresTheBusyShareOfEachCore()
    {
        var reader = new CpuReader();
        var first = reader.Read();
        // With no earlier sample to compare against, the first read reports zero for the total and
        // for every core.
        Assert.Equal(0, first.TotalPercent);
        Assert.Equal(Machine.Processors, first.CorePercents.Length);
        Assert.All(first.CorePercents, core => Assert.Equal(0, core));

        var until = DateTime.UtcNow.AddMilliseconds(600);
        // Every core is kept spinning for 600 ms, so the second read sees busy cores, and the
        // total must reach 50%.
        Parallel.For(0, first.CorePercents.Length, _ => { while (DateTime.UtcNow < until) { } });
        var busy = reader.Read();
        Assert.InRange(busy.TotalPercent, 50, 100);
        Assert.All(busy.CorePercents, core => Assert.InRange(core, 0, 100));
        // The total must lie between the lowest and highest core, within 0.001 for rounding.
        Assert.InRange(busy.TotalPercent, busy.CorePercents.Min() - 0.001, busy.CorePercents.Max() + 0.001);
    }

    [Theory]
    [InlineData(0L, "0.0 B")]
    [InlineData(1023L, "1023.0 B")]
    [InlineData(1536L, "1.5 KiB")]
    [InlineData(5L * 1024 * 1024 * 1024, "5.0 GiB")]
    [InlineData(2048L * 1024 * 1024 * 1024 * 1024, "2048.0 TiB")]
    public void SizeStepsBy1024AndStopsAtTiB(long bytes, string text)
    {
        // The long and ulong overloads must give the same text, and Rate adds /s to it; 1536 is
        // 1.5 times 1024 and prints as 1.5 KiB, while 2048 TiB stays in TiB because no larger unit
        // exists.
        Assert.Equal(text, Units.Size(bytes));
        Assert.Equal(text, Units.Size((ulong)bytes));
        Assert.Equal(text + "/s", Units.Rate(bytes));
    }

    /// <summary>
    /// 95400 seconds is one day plus 9000 seconds, printed as 1d 02h 30m with the seconds dropped,
    /// while 86399 seconds still stays in hours.
    /// </summary>
    [Theory]
    [InlineData(5, "00h 00m 05s")]
    [InlineData(86399, "23h 59m 59s")]
    [InlineData(95400, "1d 02h 30m")]
    public void DurationSwitchesToDaysAtOneDay(int seconds, string text) => Assert.Equal(text, Units.Duration(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void GraphKeepsTheNewestValuesRightAlignedAndClamped()
    {
        // An empty series fills the width with spaces, and a width of zero gives an empty string.
        Assert.Equal("   ", Graph.Line([], 3, 100));
        Assert.Equal("", Graph.Line([50], 0, 100));
        Assert.Equal("  ▄", Graph.Line([50], 3, 100));
        // Only the newest three values are drawn: 50 gives a half block, 200 is clamped to a full
        // block and -5 to a blank.
        Assert.Equal("▄█ ", Graph.Line([100, 0, 50, 200, -5], 3, 100));
        // A maximum of 0 still draws, and the value 2 shows as a full block.
        Assert.Equal("█", Graph.Line([2], 1, 0));
    }

    [Theory]
    [InlineData("abcdefgh", 5, "abcd…")]
    [InlineData("abcde", 5, "abcde")]
    [InlineData("abc", 1, "…")]
    [InlineData("abc", 0, "")]
    public void FitCutsWithAnEllipsis(string value, int width, string text) => Assert.Equal(text, Text.Fit(value, width));

    [Fact]
    public void CanvasClipsBoxesAndTextAtItsEdges()
    {
        var canvas = new Canvas(6, 3);
        canvas.Box(3, 2, 10, 10, "");
        canvas.Text(1, -1, "", "xyzw");
        canvas.Text(4, 1, "", "lost");
        // ANSI escape sequences are stripped so that only the drawn characters are compared.
        var rows = System.Text.RegularExpressions.Regex.Replace(canvas.Render(), "\u001b\\[[0-9;]*[A-Za-z]", "").Split('\n');
        // Only zw of the four characters survives, lost does not appear at all, and the box
        // borders are cut where they pass the canvas edges.
        Assert.Equal(["zw    ", "  ╭─  ", "  ╰──╯"], rows);

        var tiny = new Canvas(3, 3);
        tiny.Box(1, 1, 1, 3, "t");
        // This box draws no top-left corner on the 3x3 canvas.
        Assert.DoesNotContain("╭", tiny.Render());
    }

    /// <summary>
    /// Every penalty of the header's health score, and the label bands.
    /// </summary>
    [Theory]
    [InlineData(10, 50, 50, 0, 0, "True", "True", "True", false, 100, "excellent")]
    [InlineData(95, 50, 50, 0, 0, "True", "True", "True", false, 86, "good")]
    [InlineData(10, 100, 50, 0, 0, "True", "True", "True", false, 84, "good")]
    [InlineData(10, 50, 100, 0, 0, "True", "True", "True", false, 87, "good")]
    [InlineData(10, 50, 50, 2, 1, "True", "True", "True", false, 93, "excellent")]
    [InlineData(10, 50, 50, 9, 9, "True", "True", "True", false, 82, "good")]
    [InlineData(10, 50, 50, 0, 0, "False", "True", "True", true, 78, "good")]
    [InlineData(10, 50, 50, 0, 0, "True", "n/a", "False", false, 76, "good")]
    [InlineData(10, 50, 50, 0, 0, "False", "False", "True", false, 70, "watch")]
    [InlineData(10, 50, 50, 0, 0, "False", "False", "False", true, 54, "rough")]
    [InlineData(100, 100, 100, 9, 9, "False", "False", "False", true, 0, "critical")]
    public void HealthScoreSubtractsEachConcern(double cpu, double memory, double disk, int errors, int warnings, string realTime, string antivirus, string firewall, bool reboot, int score, string label)
    {
        var events = Enumerable.Repeat(new EventSnapshot(null, "System", "Error", "p", 1, "m"), errors)
            .Concat(Enumerable.Repeat(new EventSnapshot(null, "System", "Warning", "p", 1, "m"), warnings)).ToArray();
        // Only the fields under test differ from Snapshot.Empty. The first disk keeps 10 in its
        // last field while the second carries the row's disk value, and the baseline row's 100
        // shows that a lowercase true for the private firewall still counts as on.
        var snapshot = Snapshot.Empty with
        {
            Cpu = Snapshot.Empty.Cpu with { TotalPercent = cpu },
            Memory = Snapshot.Empty.Memory with { UsedPercent = memory },
            Disks = [new DiskSnapshot("C:", "NTFS", 100, 0, 0, 10), new DiskSnapshot("D:", "NTFS", 100, 0, 0, disk)],
            Events = events,
            Security = SecuritySnapshot.Empty with { DefenderRealTime = realTime, DefenderAntivirus = antivirus, FirewallDomain = "True", FirewallPrivate = "true", FirewallPublic = firewall, PendingReboot = reboot }
        };
        using var app = new MonitorApp();
        typeof(MonitorApp).GetField("snapshot", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(app, snapshot);
        var health = (HealthScore)typeof(MonitorApp).GetMethod("ComputeHealthScore", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, null)!;
        // Against the baseline of 100: 95% CPU costs 14, full memory 16, a full disk 13, two
        // errors and a warning 7, nine of each 18, and every flag off with a pending reboot 46. 93
        // still rates excellent, 70 is watch and 54 is rough.
        Assert.Equal(new HealthScore(score, label), health);
    }
}

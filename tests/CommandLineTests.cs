/*
 * Runs the program's start command with command-line flags and checks its exit code and standard
 * output. The machine file is edited first where a test needs a particular count or state.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WinBtop.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData("--help")]
    [InlineData("-h")]
    [InlineData("--help", "--json")]
    public void HelpPrintsUsageAndExitsWithZero(params string[] args)
    {
        // The help flag wins even alongside --json; the absence of "{" shows that no JSON was
        // printed.
        var (code, output) = new Machine().Run(args);
        Assert.Equal(0, code);
        Assert.Contains("Usage: mandytop [--once | --json | --help | --version]", output);
        Assert.DoesNotContain("{", output);
    }

    [Fact]
    public void VersionPrintsTheVersion()
    {
        var (code, output) = new Machine().Run("--version");
        Assert.Equal(0, code);
        Assert.Equal("PellazoTop 0.7", output.Trim());
    }

    [Fact]
    public void OncePrintsOneSampleWithTheMachinesCounts()
    {
        var machine = new Machine();
        // Removing one Win32_Service entry and saving is what brings the printed count to 2, so
        // the count must come from the file.
        machine["Win32_Service"].RemoveAt(0);
        machine.Save();
        var (code, output) = machine.Run("--once");
        Assert.Equal(0, code);
        Assert.Matches(@"(?m)^CPU \d+\.\d%$", output);
        Assert.Matches(@"(?m)^RAM .+ / .+ \(\d+\.\d%\)$", output);
        Assert.Matches(@"(?m)^NET down .+/s up .+/s$", output);
        Assert.Matches(@"(?m)^UPTIME \d", output);
        Assert.Matches(@"(?m)^Processes [1-9]\d*$", output);
        Assert.Contains("USB devices 3 drivers 2", output);
        Assert.Contains("Services 2", output);
        Assert.Contains("Connections 3 startup 2 events 0 drivers 2", output);
        Assert.Contains("Tasks 2 firewall 2 users/groups 4", output);
        Assert.Contains("Security Defender RT True; AV True; FW D/P/P True/True/True; LatestHotFix KB5032189 2026-12-02; PendingReboot False; GPU Intel(R) UHD Graphics 620; Thermal 40.1 C", output);
    }

    [Fact]
    public void JsonPrintsOneSampleOfThisMachine()
    {
        var machine = new Machine();
        // The added path is one of the two registry keys that ReadSecurity tests, so PendingReboot
        // must come back true.
        machine.Data["RegistryKeys"]!.AsArray().Add(@"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        machine.Save();
        // A child of the test process, so its listed ParentPid must equal this process's ID. It is
        // killed once the run returns.
        using var child = Process.Start("sleep", "120");
        var (code, output) = machine.Run("--json");
        child.Kill();
        Assert.Equal(0, code);
        var sample = JsonDocument.Parse(output).RootElement;

        // One core percent per logical processor, counted from the cpuN lines in /proc/stat.
        Assert.Equal(Machine.Processors, sample.GetProperty("Cpu").GetProperty("CorePercents").GetArrayLength());
        // MemTotal is in kB, so it is multiplied by 1024 to compare against TotalBytes.
        var memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
        Assert.Equal(ulong.Parse(memTotal) * 1024, sample.GetProperty("Memory").GetProperty("TotalBytes").GetUInt64());
        var sleeper = sample.GetProperty("Processes").EnumerateArray().Single(p => p.GetProperty("Pid").GetInt32() == child.Id);
        Assert.Equal(Environment.ProcessId, sleeper.GetProperty("ParentPid").GetInt32());
        Assert.Equal(3, sample.GetProperty("UsbDevices").GetArrayLength());
        Assert.Equal("RpcSs", sample.GetProperty("Services")[1].GetProperty("DependsOn").GetString());
        Assert.True(sample.GetProperty("Security").GetProperty("PendingReboot").GetBoolean());
    }
}

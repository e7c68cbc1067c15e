/*
 * Drives the running monitor through the screen that Machine opens, sending keys and waiting for
 * text. The tests check the header, the panels, help, pause, the refresh interval, snapshots, the
 * quit keys, the size notice and the process actions. Process tests first build a ProcessTree so
 * that a known shell parent and sleep child exist. They then filter the list by the tree's unique
 * tag, so the selection lands on one of those two processes. State reads a process's run state
 * from /proc, and the action tests compare it before and after each confirmed or canceled key.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WinBtop.Tests;

public class MonitorTests
{
    [Fact]
    public void LiveMonitorShowsItsPanelsAndAnswersItsKeys()
    {
        var machine = new Machine();
        using var screen = machine.Monitor();
        // Waiting for "cpu 1" first makes the asserts below run against a drawn frame rather than
        // an empty screen.
        var text = screen.WaitFor("cpu 1");
        Assert.Matches(@"PellazoTop v0\.7  health \d+% (excellent|good|watch|rough|critical)  \d{4}-\d\d-\d\d \d\d:\d\d:\d\d  1000 ms", text);
        Assert.Matches(@"Total +\d+\.\d%   Logical CPUs: \d+", text);
        foreach (var panel in new[] { "mem / net", "RAM ", "NET down", "system / disks", "Uptime", "processes sort:cpu desc", "PellazoTop v0.7 started" })
            Assert.Contains(panel, text);

        // The 51 spaces require the help row to be padded out to its right border, so a row that
        // is cut short fails here.
        screen.Keys("h").WaitFor(s => Regex.IsMatch(s, "│ h / F1      toggle this help {51}│"), "the help row drawn whole");
        screen.Keys("h").WaitFor(s => !s.Contains("toggle this help"), "help to close");
        screen.Keys("Space").WaitFor("PAUSED");
        screen.Keys("Space").WaitFor("1000 ms");
        // The interval moves in 250 ms steps: one plus takes 1000 to 1250, and two minus keys from
        // there give 750.
        screen.Keys("+").WaitFor("1250 ms");
        screen.Keys("-", "-").WaitFor("750 ms");
        screen.Keys("s").WaitFor("Saved winbtop-snapshot-");
        // Single demands that exactly one snapshot file was written into the machine directory.
        var saved = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(machine.Dir, "winbtop-snapshot-*.json").Single())).RootElement;
        Assert.NotEmpty(saved.GetProperty("Processes").EnumerateArray());
    }

    [Theory]
    [InlineData("q")]
    [InlineData("Escape")]
    [InlineData("C-c")]
    public void QuitKeysEndWithZeroAndRestoreTheTerminal(string key)
    {
        using var screen = new Machine().Monitor();
        // Every quit key must end the program with exit code 0, and the panel text must be gone
        // from the screen afterwards.
        var text = screen.Keys(key).WaitFor("exit code 0");
        Assert.DoesNotContain("live log", text);
    }

    [Fact]
    public void SmallTerminalShowsTheSizeNotice()
    {
        // 70x20 is below the 80x24 minimum on both axes, so the monitor shows the notice instead
        // of its panels.
        using var screen = new Machine().Monitor(70, 20);
        screen.WaitFor("winbtop needs at least 80x24 cells.");
        screen.WaitFor("Current: 70x20. Press q to quit.");
    }

    [Fact]
    public void ProcessListSortsFiltersShowsTreeExportsAndCopies()
    {
        var machine = new Machine();
        using var tree = new ProcessTree(machine);
        var (parent, child, tag) = (tree.Parent, tree.Child, tree.Tag);
        using var screen = machine.Monitor();
        // Tab moves the sort from cpu to mem, and four more Tabs come back to cpu, so the cycle
        // holds five orders; the asc set by r survives the whole cycle.
        screen.Keys("Tab").WaitFor("processes sort:mem desc");
        screen.Keys("r").WaitFor("processes sort:mem asc");
        screen.Keys("Tab", "Tab", "Tab", "Tab").WaitFor("processes sort:cpu asc");

        screen.Keys("f", "wbc" + tag, "Enter").WaitFor($"filter:wbc{tag}");
        // The trailing space in the next assert shows that the canceled edit kept the old filter
        // without the typed x.
        screen.Keys("f", "x", "Escape").WaitFor("Filter editing canceled");
        Assert.Contains($"filter:wbc{tag} ", screen.Text);
        var text = screen.WaitFor($"Selected PID {child}");
        // Only the child's name matches the filter, so the parent's row must be hidden.
        Assert.DoesNotContain("wbp" + tag, text);

        screen.Keys("0").WaitFor(s => !s.Contains("filter:"), "the filter to clear");
        screen.Keys("/", "wbzzz", "Enter").WaitFor("No processes match the current filter.");
        // After the no-match filter is cleared, the tag alone matches both parent and child, which
        // the tree view then nests.
        screen.Keys("0", "f", tag, "Enter", "t").WaitFor("Process tree enabled");
        text = screen.WaitFor("└ wbc" + tag);
        // The parent row is selected, and the child follows one row down with the tree branch
        // drawn before its name.
        Assert.Matches($@"> *{parent.Id} .* wbp{tag} *│\n│ +{child} .*  └ wbc{tag}", text);

        screen.Keys("e").WaitFor("Exported winbtop-processes-");
        var rows = machine.Export("winbtop-processes");
        Assert.Equal("PID,ParentPID,Name,CPUPercent,MemoryBytes,Threads,Handles,Priority,Responding,StartTime,Path", rows[0].TrimStart('\uFEFF'));
        // The parent's ParentPID is this test process, because ProcessTree starts the script
        // directly.
        Assert.StartsWith($"{parent.Id},{Environment.ProcessId},\"wbp{tag}\",", rows[1]);
        Assert.StartsWith($"{child},{parent.Id},\"wbc{tag}\",", rows[2]);
        // Only the header and the two tagged processes are exported, since the tag filter is still
        // active.
        Assert.Equal(3, rows.Length);

        text = screen.Keys("c").WaitFor($"Copied PID {parent.Id} details");
        // The clipboard must hold exactly the path shown in the copied details.
        Assert.Equal(Regex.Match(text, @"Path: (\S+)").Groups[1].Value, machine.Clipboard);
    }

    [Theory]
    [InlineData("x", "Kill signal sent to PID", false)]
    [InlineData("b", "Kill tree signal sent to PID", true)]
    public void KillActionsEndTheSelectedProcesses(string key, string status, bool whole)
    {
        var machine = new Machine();
        using var tree = new ProcessTree(machine);
        var (parent, child) = (tree.Parent, tree.Child);
        using var screen = machine.Monitor();
        // The wbp filter selects the parent for the tree kill, and the wbc filter selects the
        // child for the single kill.
        var target = (whole ? "wbp" : "wbc") + tree.Tag;
        screen.Keys("f", target, "Enter").WaitFor($"> ");
        screen.Keys(key).WaitFor("CONFIRM ACTION");
        screen.Keys("Enter").WaitFor(status);
        Assert.True(parent.WaitForExit(10_000));
        // A killed child can linger as a zombie until it is reaped, so a 'Z' state counts as
        // ended, just as a vanished /proc entry does.
        Assert.True(SpinWait.SpinUntil(() => !File.Exists($"/proc/{child}/stat") || State(child) == 'Z', 10_000));
    }

    [Fact]
    public void SuspendResumeAndPriorityActOnTheSelectedProcess()
    {
        var machine = new Machine();
        using var tree = new ProcessTree(machine);
        var (parent, child) = (tree.Parent, tree.Child);
        using var screen = machine.Monitor();
        screen.Keys("f", "wbc" + tree.Tag, "Enter").WaitFor($"Selected PID {child}");
        screen.Keys("z", "Enter").WaitFor($"Suspended PID {child}");
        // 'T' is the stopped state after suspend, and after resume the sleeping child must be back
        // in 'S'.
        Assert.Equal('T', State(child));
        screen.Keys("u", "Enter").WaitFor($"Resumed PID {child}");
        Assert.Equal('S', State(child));
        screen.Keys("p", "Enter").WaitFor("Priority AboveNormal");
        Assert.Equal(ProcessPriorityClass.AboveNormal, Process.GetProcessById(child).PriorityClass);
        screen.Keys("n", "Enter").WaitFor("Priority Normal");
        Assert.Equal(ProcessPriorityClass.Normal, Process.GetProcessById(child).PriorityClass);
    }

    [Theory]
    [InlineData("Escape")]
    [InlineData("N")]
    public void CancelledActionLeavesTheProcessAlone(string key)
    {
        var machine = new Machine();
        using var tree = new ProcessTree(machine);
        var (parent, child) = (tree.Parent, tree.Child);
        using var screen = machine.Monitor();
        screen.Keys("f", "wbc" + tree.Tag, "Enter").WaitFor($"Selected PID {child}");
        screen.Keys("x").WaitFor("CONFIRM ACTION");
        // Escape and N both cancel the prompt, and the child must still be sleeping afterwards.
        screen.Keys(key).WaitFor("Action canceled");
        screen.WaitFor(s => !s.Contains("CONFIRM ACTION"), "the prompt to go");
        Assert.Equal('S', State(child));
    }

    internal static char State(int pid)
    {
        var stat = File.ReadAllText($"/proc/{pid}/stat");
        // The state field follows the ") " that closes the command name; searching from the last
        // ')' keeps a name containing parentheses from shifting the index.
        return stat[stat.LastIndexOf(')') + 2];
    }
}

/// <summary>
/// A shell script (wbp + tag) that waits on a child (wbc + tag, a sleep); the tag is unique to the
/// test, and both end with it.
/// </summary>
internal sealed class ProcessTree : IDisposable
{
    /// <summary>
    /// Eight hex characters of a new GUID keep each test's process names distinct from any other
    /// test's.
    /// </summary>
    public readonly string Tag = Guid.NewGuid().ToString("N")[..8];
    public readonly Process Parent;
    public readonly int Child;

    public ProcessTree(Machine machine)
    {
        var child = Path.Combine(machine.Dir, "wbc" + Tag);
        // The symlink runs sleep under the tagged name, so the child can be found by that name in
        // the process list.
        File.CreateSymbolicLink(child, "/bin/sleep");
        var parent = Path.Combine(machine.Dir, "wbp" + Tag);
        // The script starts the child in the background and waits, so the shell stays alive as its
        // parent.
        File.WriteAllText(parent, $"#!/bin/sh\n'{child}' 300 &\nwait\n");
        // Without the user execute bit, Process.Start could not run the script directly.
        File.SetUnixFileMode(parent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Parent = Process.Start(parent);
        var childPid = 0;
        // The children file stays empty until the shell has forked, so TryParse fails and the
        // polling continues; after 10 seconds the assert fails.
        Assert.True(SpinWait.SpinUntil(() => int.TryParse(File.ReadAllText($"/proc/{Parent.Id}/task/{Parent.Id}/children").Trim(), out childPid), 10_000));
        Child = childPid;
    }

    public void Dispose()
    {
        // Killing the whole tree also ends the sleep child, which would otherwise run for 300
        // seconds.
        Parent.Kill(entireProcessTree: true);
        Parent.Dispose();
    }
}

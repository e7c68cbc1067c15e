/*
 * Drives the live monitor in a tmux terminal against a made-up machine file. Each test picks a
 * page, filters or selects a row, arms an action with its key and confirms it with Enter. It then
 * waits for the screen to show the machine's changed state or the failure message.
 */
using System.Text.RegularExpressions;

namespace WinBtop.Tests;

public class ActionTests
{
    /// <summary>
    /// Each step is a key, armed and confirmed with Enter, and the row the page shows once the
    /// monitor has reread the changed machine.
    /// </summary>
    [Theory]
    [InlineData("2", "composite", "d", @"> yes +Error +USB +USB Composite Device", "a", @"> yes +OK +USB +USB Composite Device")]
    [InlineData("3", "spool", "o", @"> Stopped +Auto +0  Spooler", "a", @"> Running +Auto +[1-9]\d*  Spooler", "r", @"Restart requested for service Spooler(?s).*> Running +Auto +[1-9]\d*  Spooler")]
    [InlineData("7", "usbstor", "o", @"> Stopped +Manual +usbstor", "a", @"> Running +Manual +usbstor")]
    [InlineData("9", "defrag", "x", @"> yes +Running +\d\d-\d\d \d\d:\d\d +12-20 01:00 +\\Microsoft\\Windows\\Defrag\\ScheduledDefrag", "d", @"> no +Disabled .*ScheduledDefrag", "a", @"> yes +Ready .*ScheduledDefrag")]
    [InlineData("F9", "remote", "a", @"> yes +Inbound +Allow", "d", @"> no +Inbound +Allow")]
    public void PageActionChangesTheMachine(string page, string filter, params string[] steps)
    {
        var machine = new Machine();
        using var screen = machine.Monitor();
        screen.Keys(page, "f", filter, "Enter").WaitFor("> ");
        // steps holds pairs of an action key and the regex that the confirmed result must match.
        for (var i = 0; i < steps.Length; i += 2)
        {
            // The confirmation prompt must be up before Enter is sent, or Enter would reach the
            // page instead.
            screen.Keys(steps[i]).WaitFor("Esc to cancel");
            var pattern = steps[i + 1];
            screen.Keys("Enter").WaitFor(s => Regex.IsMatch(s, pattern), pattern);
        }
    }

    [Fact]
    public void NetworkKillEndsTheOwningProcess()
    {
        var machine = new Machine();
        using var tree = new ProcessTree(machine);
        // Points the second TCP connection at the test's child process, so the Network page lists
        // it as the owner. The file is saved before the monitor starts.
        machine["TcpConnections"][1]!["OwningProcess"] = tree.Child;
        machine.Save();
        using var screen = machine.Monitor();
        screen.Keys("4").WaitFor($"{tree.Child} wbc{tree.Tag}");
        screen.Keys("x").WaitFor($"Press Enter to kill network owner PID {tree.Child} (wbc{tree.Tag}), Esc to cancel");
        screen.Keys("Enter").WaitFor($"Kill signal sent to PID {tree.Child}");
        // The kill counts as done only when the tree's parent process exits within 10 seconds.
        Assert.True(tree.Parent.WaitForExit(10_000));
    }

    [Fact]
    public void RefusedActionShowsTheFailureAndTheMonitorGoesOn()
    {
        var machine = new Machine();
        using var screen = machine.Monitor();
        screen.Keys("3").WaitFor("> Running    Auto");
        // The first row's service refuses to stop, and the refusal must appear as text on the
        // screen.
        screen.Keys("o", "Enter").WaitFor("Action failed: Service 'RpcSs' cannot be stopped");
        // A later action still works, which shows that the failure did not end the monitor.
        screen.Keys("f", "spool", "Enter", "o", "Enter").WaitFor("Stop requested for service Spooler");
        screen.WaitFor("> Stopped");
    }
}

/*
 * Drives each inventory page of the monitor against the sample data in Machine's machine file. It
 * checks the listed rows, filtering, CSV export, copy and reread, then the security page and two
 * paths where page reading goes wrong. The tests edit the machine data through Machine's indexer
 * and save it, before or during a run, and the monitor shows the change once the page is read
 * again. The page-order test checks that a page chosen while another is being read still gets read
 * afterwards. The failing-reader test checks that unreadable data leaves a page empty without
 * stopping the monitor.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WinBtop.Tests;

public class PageTests
{
    /// <summary>
    /// The sample machine's rows on each inventory page: the selected first row with its columns,
    /// a filter that hides a row, one that matches nothing, the CSV export, the copy, and a reread
    /// after a row is added to the machine file.
    /// </summary>
    [Theory]
    [InlineData("2", "PnpDevices", "FriendlyName", @"(?s)Connected 2  Installed USB devices 3  Drivers 2.*> yes +OK +USB +USB Composite Device.*usb\.inf +Microsoft +10\.0\.19041\.1 +USB Composite Device",
        "storage", "HID Keyboard Device", "No USB devices match the current filter.", "winbtop-usb",
        @"Device,""USB Composite Device"",""OK"",""USB"",True,,,,""USB\VID_046D&PID_C52B\5&1A2B3C4D&0&2""", @"USB\VID_046D&PID_C52B\5&1A2B3C4D&0&2", "r")]
    [InlineData("3", "Win32_Service", "DisplayName", @"(?s)Services 3  Running 2.*> Running +Auto +912  RpcSs +Remote Procedure Call \(RPC\).*Depends: none  Used by: Spooler, wuauserv",
        "spool", "Windows Update", "No services match the current filter.", "mandytop-services",
        @"""RpcSs"",""Remote Procedure Call (RPC)"",""Running"",""Auto"",False,912,"""",""Spooler, wuauserv"",""C:\Windows\system32\svchost.exe -k rpcss""", "RpcSs", "Tab")]
    [InlineData("4", "TcpConnections", "LocalAddress", @"(?s)TCP/UDP 3  Established 1  Listening 1.*> TCP +Established +192\.0\.2\.10:50123 +198\.51\.100\.7:443 +1 \S+",
        "listen", "198.51.100.7", "No network connections match the current filter.", "mandytop-network",
        @"""UDP"","""",""0.0.0.0:5353"",""*:*"",1,", "TCP 192.0.2.10:50123 -> 198.51.100.7:443 PID 1", "r")]
    [InlineData("5", "Win32_StartupCommand", "Name", @"(?s)Startup entries 2.*> Registry +OneDrive +HKU\\S-1-5-21-1000\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run :: ""C:\\Program",
        "notes", "OneDrive", "No startup entries match the current filter.", "mandytop-startup",
        @"""Notes"",""StartupFolder"",""Startup"",""C:\Users\demo\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup\Notes.lnk""", @"""C:\Program Files\Microsoft OneDrive\OneDrive.exe"" /background", "r")]
    [InlineData("6", "Events", "Message", @"(?s)Last 24h sample 2  Errors 1  Warnings 1.*> \d\d-\d\d \d\d:\d\d:\d\d +System +Error +7000 Service Control Manager: The Windows Update service failed to start\.",
        "hang", "Service Control Manager", "No recent errors or warnings match the current filter.", "mandytop-events",
        @"""Application"",""Warning"",""Application Hang"",1002,""The program notes.exe stopped interacting with Windows.""", "System Error Service Control Manager 7000: The Windows Update service failed to start.", "r")]
    [InlineData("7", "Win32_SystemDriver", "DisplayName", @"(?s)Drivers 2  Running 2.*> Running +Boot +disk +Disk Driver.*Path: C:\\Windows\\system32\\drivers\\disk\.sys",
        "usb", "Disk Driver", "No drivers match the current filter.", "mandytop-drivers",
        @"""disk"",""Disk Driver"",""Running"",""Boot"",""C:\Windows\system32\drivers\disk.sys""", "disk", "r")]
    [InlineData("9", "ScheduledTasks", "TaskName", @"(?s)Tasks 2  Enabled 1  Running 0.*> no +Disabled +n/a +n/a +\\Backup Notes.*\\Microsoft\\Windows\\Defrag\\ScheduledDefrag.*Action: C:\\Tools\\backup\.cmd",
        "defrag", "Backup Notes", "No scheduled tasks match the current filter.", "mandytop-tasks",
        @"""\Microsoft\Windows\Defrag\"",""ScheduledDefrag"",""Ready"",True,""2026-12-06T01:00:00", @"\Backup Notes", "r")]
    [InlineData("F9", "FirewallRules", "DisplayName", @"(?s)Rules 2  Enabled 1.*> yes +Outbound +Allow +Any +Core Networking - DNS \(UDP-Out\)",
        "remote", "Core Networking - DNS", "No firewall rules match the current filter.", "mandytop-firewall",
        @"""RemoteDesktop-UserMode-In-TCP"",""Remote Desktop - User Mode (TCP-In)"",False,""Inbound"",""Allow"",""Any"",""Remote Desktop""", "CoreNet-DNS-Out-UDP", "r")]
    [InlineData("F10", "LocalUsers", "Name", @"(?s)Entries 4  Enabled users 1  Admin entries 3.*> Group +yes +yes +n/a +Administrators :: DEMO-PC\\Administrator, DEMO-PC\\demo",
        "prevented", "Administrator ::", "No users or groups match the current filter.", "mandytop-users",
        @"""User"",""demo"",True,True,""2026-12-10T07:55:00", "Group Administrators admin=True enabled=True lastLogon=", "r")]
    public void InventoryPageListsFiltersExportsCopiesAndRereads(string page, string list, string field, string rows, string filter, string hidden,
        string noMatch, string export, string exportLine, string copied, string refresh)
    {
        // Parameters in order: the key that opens the page, the list in the machine data, the
        // field changed for the reread, a regex for the first rows, a filter that hides the text
        // in hidden, the message shown when nothing matches, the export file prefix, a line
        // expected in the export, text expected on the clipboard, and the key that rereads the
        // page.
        var machine = new Machine();
        if (list == "Events")
        {
            // Only errors and warnings of the last 24 hours are listed.
            machine["Events"][0]!["TimeCreated"] = DateTime.Now.AddHours(-1).ToString("s");
            machine["Events"][1]!["TimeCreated"] = DateTime.Now.AddHours(-2).ToString("s");
            // Each added event breaks exactly one rule, its age at 30 hours or its Information
            // level, and the asserts after the first frame check that both stay off the page.
            machine["Events"].Add(new JsonObject { ["TimeCreated"] = DateTime.Now.AddHours(-30).ToString("s"), ["LogName"] = "System", ["LevelDisplayName"] = "Error", ["ProviderName"] = "Disk", ["Id"] = 7, ["Message"] = "Too old" });
            machine["Events"].Add(new JsonObject { ["TimeCreated"] = DateTime.Now.AddHours(-1).ToString("s"), ["LogName"] = "System", ["LevelDisplayName"] = "Information", ["ProviderName"] = "Disk", ["Id"] = 8, ["Message"] = "Only information" });
            // Saving before Monitor starts means the first read of the events page already sees
            // the changed times.
            machine.Save();
        }

        using var screen = machine.Monitor();
        // The wait lasts until the whole rows regex matches; on several pages this spans both the
        // list and the detail lines of the selected row.
        var text = screen.Keys(page).WaitFor(s => Regex.IsMatch(s, rows), rows);
        Assert.DoesNotContain("Too old", text);
        Assert.DoesNotContain("Only information", text);

        // A row counts as hidden only once the filter label shows and the hidden text is gone from
        // the whole screen, detail lines included.
        screen.Keys("f", filter, "Enter").WaitFor(s => s.Contains("filter:" + filter) && !s.Contains(hidden), "the filter to hide " + hidden);
        // 0 clears the first filter, so zzzz is applied on its own and must match no row.
        screen.Keys("0", "f", "zzzz", "Enter").WaitFor(noMatch);
        // Clearing the filter again must bring back the same rows as before filtering.
        screen.Keys("0").WaitFor(s => Regex.IsMatch(s, rows), "the rows back");

        screen.Keys("e").WaitFor("Exported " + export);
        // The export lines are joined with newlines so the expected line can be found anywhere in
        // the file.
        Assert.Contains(exportLine, string.Join("\n", machine.Export(export)));
        screen.Keys("c").WaitFor("Copied");
        // Only part of the copied text is checked, since the clipboard can hold further fields of
        // the selected row.
        Assert.Contains(copied, machine.Clipboard);

        // The new entry is a clone of the first row, so all other fields stay valid and only the
        // display field is replaced; that text must appear after the reread key.
        var added = machine[list][0]!.DeepClone();
        added[field] = "Reread entry";
        machine[list].Add(added);
        machine.Save();
        // The services row passes Tab instead of r as its reread key.
        screen.Keys(refresh).WaitFor("Reread entry");
    }

    [Fact]
    public void SecurityPageSummarisesAndFeedsTheHealthScore()
    {
        var machine = new Machine();
        using var screen = machine.Monitor();
        // 8 opens the security page; the wait is on the real-time protection line, and the other
        // lines are checked in that same frame.
        var text = screen.Keys("8").WaitFor("Defender real-time: True");
        foreach (var line in new[] { "Defender antivirus: True", "Signature age: 1 days", "Firewall domain/private/public: True / True / True", "Latest hotfix: KB5032189 2026-12-02", "Pending reboot: False", "GPU: Intel(R) UHD Graphics 620", "Thermal: 40.1 C" })
            Assert.Contains(line, text);
        // The header's health text and the page's Health score line must appear with the score
        // line two lines below the header line.
        Assert.Matches(@"health \d+% [a-z]+ .*\n[^\n]*\n│ Health score: \d+% \([a-z]+\)", text);

        screen.Keys("e").WaitFor("Exported mandytop-security");
        // Values in the security export are quoted strings, even booleans.
        Assert.Contains("FirewallPublic,\"True\"", machine.Export("mandytop-security"));
        screen.Keys("c").WaitFor("Copied security summary");
        Assert.Equal("Defender RT True; AV True; FW D/P/P True/True/True; LatestHotFix KB5032189 2026-12-02; PendingReboot False; GPU Intel(R) UHD Graphics 620; Thermal 40.1 C", machine.Clipboard);

        // The score before the change is kept so the reread score can be compared with it.
        var healthy = int.Parse(Regex.Match(screen.Text, @"Health score: (\d+)%").Groups[1].Value);
        // Every flag goes off (54 points), so a CPU load that changed between the reads (up to 20) cannot hide the drop.
        machine.Data["Defender"]!["RealTimeProtectionEnabled"] = false;
        machine.Data["Defender"]!["AntivirusEnabled"] = false;
        foreach (var profile in machine["FirewallProfiles"])
            profile!["Enabled"] = "False";
        machine.Save();
        // r rereads the security page, and waiting on the firewall line ensures the check runs
        // after the new data is drawn.
        text = screen.Keys("r").WaitFor("Firewall domain/private/public: False / False / False");
        Assert.Contains("Defender antivirus: False", text);
        Assert.True(int.Parse(Regex.Match(text, @"Health score: (\d+)%").Groups[1].Value) < healthy - 20);
    }

    [Fact]
    public void PageChosenWhileAnotherIsReadIsReadWhenThatReadEnds()
    {
        var machine = new Machine();
        using var screen = machine.Monitor();
        // Three minus keys take the interval from 1000 to 250 ms, and then 3 starts the services
        // read.
        screen.Keys("-", "-", "-", "3");
        // The half-second pause lets the services read get under way before 4 is sent.
        Thread.Sleep(500);
        // The 60 passed to WaitFor allows a longer wait than the other calls, since the network
        // page is read only after the services read ends.
        screen.Keys("4").WaitFor("198.51.100.7:443", 60);
    }

    [Fact]
    public void FailingReaderLeavesItsPageEmptyAndTheMonitorRunning()
    {
        var machine = new Machine();
        // Overwriting machine.json with text that is not a machine makes the page reader fail.
        File.WriteAllText(Path.Combine(machine.Dir, "machine.json"), "not a machine");
        using var screen = machine.Monitor();
        // The failed read leaves the services list empty, so only its no-match message appears.
        screen.Keys("3").WaitFor("No services match the current filter.");
        // The help toggle still answering shows that the monitor kept running after the failure.
        screen.Keys("h").WaitFor("toggle this help");
        // Saving the machine data again gives the reader valid input for its next read.
        machine.Save();
        // h closes help and Tab rereads the services page, so the spooler row comes back.
        screen.Keys("h", "Tab").WaitFor("Print Spooler");
    }
}

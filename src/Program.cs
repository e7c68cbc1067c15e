/*
 * Chooses a run mode from command-line flags: help or version text, a single sample printed as
 * text or indented JSON, or the interactive monitor. Flags are checked in a fixed order, so help
 * wins over version, and version wins over sampling. Output is set to UTF-8 and virtual terminal
 * mode is enabled before any mode runs.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace WinBtop;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Terminal.EnableVirtualTerminal();

        // Flags match only as whole, case-sensitive arguments; "--Help" or "--help=1" does not
        // match.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine("PellazoTop - Windows Terminal resource monitor");
            Console.WriteLine("Usage: mandytop [--once | --json | --help | --version]");
            Console.WriteLine("  --once     print one human-readable sample and exit");
            Console.WriteLine("  --json     print one JSON sample and exit");
            Console.WriteLine("  --help     show this help");
            Console.WriteLine("  --version  show the version");
            return 0;
        }

        if (args.Contains("--version"))
        {
            Console.WriteLine("PellazoTop 0.7");
            return 0;
        }

        if (args.Contains("--once") || args.Contains("--json"))
        {
            // The sampler is read twice, one second apart, and only the second result is printed;
            // the first result is thrown away.
            using var sampler = new Sampler(synchronousInventory: true);
            sampler.Read();
            Thread.Sleep(1_000);
            var sample = sampler.Read();

            // When both --once and --json are given, JSON output wins.
            if (args.Contains("--json"))
            {
                Console.WriteLine(JsonSerializer.Serialize(sample, new JsonSerializerOptions { WriteIndented = true }));
            }
            else
            {
                Console.WriteLine($"CPU {sample.Cpu.TotalPercent:0.0}%");
                Console.WriteLine($"RAM {Units.Size(sample.Memory.UsedBytes)} / {Units.Size(sample.Memory.TotalBytes)} ({sample.Memory.UsedPercent:0.0}%)");
                Console.WriteLine($"NET down {Units.Rate(sample.Network.DownloadBytesPerSec)} up {Units.Rate(sample.Network.UploadBytesPerSec)}");
                Console.WriteLine($"UPTIME {Units.Duration(sample.System.Uptime)}");
                Console.WriteLine($"Processes {sample.Processes.Count}");
                Console.WriteLine($"USB devices {sample.UsbDevices.Count} drivers {sample.UsbDrivers.Count}");
                Console.WriteLine($"Services {sample.Services.Count}");
                Console.WriteLine($"Connections {sample.NetworkConnections.Count} startup {sample.StartupItems.Count} events {sample.Events.Count} drivers {sample.Drivers.Count}");
                Console.WriteLine($"Tasks {sample.ScheduledTasks.Count} firewall {sample.FirewallRules.Count} users/groups {sample.LocalUsers.Count}");
                Console.WriteLine("Security " + sample.Security.ToDisplayText());
            }
            return 0;
        }

        // Unknown arguments and no arguments both fall through to the interactive monitor, whose
        // exit code becomes the process exit code.
        using var app = new MonitorApp();
        return app.Run();
    }
}

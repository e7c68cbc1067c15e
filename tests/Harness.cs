using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace WinBtop.Tests;

/// <summary>
/// A made-up Windows machine for one test: the sample machine file from stubs/, changed as the
/// test needs, in a folder of its own that is also the program's working directory.
/// </summary>
internal sealed class Machine
{
    public static readonly string Stubs = FindStubs();

    /// <summary>
    /// This machine's logical processors, as the cpuN lines of /proc/stat count them.
    /// </summary>
    public static int Processors => File.ReadLines("/proc/stat").Count(l => l.Length > 3 && l.StartsWith("cpu") && char.IsDigit(l[3]));
    public readonly string Dir = Directory.CreateTempSubdirectory("winbtop-").FullName;
    public readonly JsonObject Data = JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, "machine.json")))!.AsObject();

    public Machine() => Save();

    public string Clipboard => File.ReadAllText(Path.Combine(Dir, "clipboard.txt"));

    public JsonArray this[string list] => Data[list]!.AsArray();

    public void Save() => File.WriteAllText(Path.Combine(Dir, "machine.json"), Data.ToJsonString());

    /// <summary>
    /// The one file the program exported with this name prefix, as its lines.
    /// </summary>
    public string[] Export(string prefix) => File.ReadAllLines(Directory.GetFiles(Dir, prefix + "-*").Single());

    /// <summary>
    /// Runs the start command (stubs/run) with the given arguments and returns its exit code and
    /// standard output.
    /// </summary>
    public (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Stubs, "run")) { RedirectStandardOutput = true, WorkingDirectory = Dir };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in Environment()) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Starts the live monitor in a tmux terminal of the given size and waits out the splash.
    /// </summary>
    public Screen Monitor(int width = 160, int height = 50)
    {
        var env = string.Join(' ', Environment().Select(e => $"{e.Name}='{e.Value}'"));
        var screen = new Screen($"winbtop-{Guid.NewGuid():N}");
        // A session made while another test's kill-session ends the tmux server is lost ("server
        // exited unexpectedly"), so it is made again until tmux lists it.
        do Screen.Tmux("new-session", "-d", "-s", screen.Name, "-x", $"{width}", "-y", $"{height}", "-c", Dir,
            $"env {env} TERM=xterm-256color '{Path.Combine(Stubs, "run")}'; echo \"exit code $?\"; sleep 600");
        while (!Screen.Tmux("list-sessions", "-F", "#{session_name}").Split('\n').Contains(screen.Name));
        if (width >= 80 && height >= 24)
        {
            screen.WaitFor("Windows Terminal system cockpit v0.7");
            screen.WaitFor("live log");
        }

        return screen;
    }

    private IEnumerable<(string Name, string Value)> Environment() =>
        [("WINBTOP_MACHINE_FILE", Path.Combine(Dir, "machine.json")), ("WINBTOP_CLIPBOARD", Path.Combine(Dir, "clipboard.txt"))];

    private static string FindStubs()
    {
        for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
        {
            if (File.Exists(Path.Combine(dir, "stubs", "kernel32.c"))) return Path.Combine(dir, "stubs");
        }

        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Tests that call the program's own code in this process load the kernel32/ntdll stand-ins
    /// that stubs/build made.
    /// </summary>
    [ModuleInitializer]
    internal static void LoadStandIns() => NativeLibrary.SetDllImportResolver(typeof(CpuReader).Assembly,
        (name, _, _) => NativeLibrary.Load(Path.Combine(Stubs, "out", name + ".so")));
}

/// <summary>
/// A tmux session running the live monitor: keys in, screen text out.
/// </summary>
internal sealed class Screen(string name) : IDisposable
{
    public string Name => name;

    public string Text => Tmux("capture-pane", "-p", "-t", name);

    /// <summary>
    /// tmux key names ("Enter", "Escape", "F9") or literal text.
    /// </summary>
    public Screen Keys(params string[] keys)
    {
        foreach (var key in keys)
        {
            Tmux("send-keys", "-t", name, key);
            Thread.Sleep(150);
        }

        return this;
    }

    public string WaitFor(string text, int seconds = 90) => WaitFor(screen => screen.Contains(text), text, seconds);

    public string WaitFor(Func<string, bool> test, string what, int seconds = 90)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var screen = Text;
            if (test(screen)) return screen;
            Assert.True(DateTime.UtcNow < until, $"Waited for {what}; the screen shows:\n{screen}");
            Thread.Sleep(250);
        }
    }

    public void Dispose() => Tmux("kill-session", "-t", name);

    public static string Tmux(params string[] args)
    {
        var start = new ProcessStartInfo("tmux") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

/*
 * Helpers that turn readings into fixed-width screen text, plus the console setup needed to show
 * it. Graph draws a block sparkline from a history list, Text trims labels, Units formats sizes,
 * rates and uptimes, Color maps a percentage to a theme color, and Terminal enables
 * escape-sequence processing and writes frames.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace WinBtop;

internal static class Graph {
    public static string Line(IReadOnlyList<double> values, int width, double max) {
        if (width <= 0) return string.Empty;
        if (values.Count == 0) return new string(' ', width);
        max = Math.Max(1, max);
        // Only the newest width values are drawn. With max 100, a value of 50 gives round(0.5 * 8)
        // = 4, the half block, and values above max clamp to the full block. Max is raised to at
        // least 1 first, so a zero max cannot divide by zero.
        var start = Math.Max(0, values.Count - width);
        var builder = new StringBuilder(width);
        for (var i = start; i < values.Count; i++) {
            var level = (int)Math.Round(Math.Clamp(values[i] / max, 0, 1) * (Blocks.Length - 1));
            builder.Append(Blocks[level]);
        }
        // Short histories are left-padded, so the newest sample stays at the right edge.
        if (builder.Length < width) builder.Insert(0, new string(' ', width - builder.Length));
        return builder.ToString();
    }

    private static readonly char[] Blocks = { ' ', '▁', '▂', '▃', '▄', '▅', '▆', '▇', '█' };
}

internal static class Text {
    public static string Fit(string value, int width) {
        if (width <= 0) return string.Empty;
        // Keeps width - 1 characters and adds an ellipsis, so truncated text is exactly width
        // characters long.
        return value.Length > width ? value.Substring(0, Math.Max(0, width - 1)) + "…" : value;
    }
}

internal static class Units {
    public const double Gib = 1024d * 1024 * 1024;

    public static string Size(long bytes) => Size((double)bytes);
    public static string Size(ulong bytes) => Size((double)bytes);
    public static string Rate(double bytesPerSecond) => Size(bytesPerSecond) + "/s";

    public static string Duration(TimeSpan value) =>
        value.TotalDays >= 1
            ? $"{(int)value.TotalDays}d {value.Hours:00}h {value.Minutes:00}m"
            : $"{value.Hours:00}h {value.Minutes:00}m {value.Seconds:00}s";

    private static string Size(double bytes) {
        string[] units = { "B", "KiB", "MiB", "GiB", "TiB" };
        var value = bytes;
        var index = 0;
        // Divides by 1024 until the value is below 1024 or TiB is reached, so 1536 gives "1.5
        // KiB". Negative input stays in bytes.
        while (value >= 1024 && index < units.Length - 1) {
            value /= 1024;
            index++;
        }
        return $"{value:0.0} {units[index]}";
    }
}

internal static class Color {
    public static string Percent(double percent) =>
        percent >= 90 ? Theme.Error
        : percent >= 70 ? Theme.Warn
        : percent >= 40 ? Theme.Highlight
        : Theme.Ok;
}

internal static class Terminal {
    private const int StdOutputHandle = -11;
    private const uint EnableVirtualTerminalProcessing = 0x0004;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GetStdHandle(int nStdHandle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetConsoleMode(nint hConsoleHandle, out uint lpMode);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleMode(nint hConsoleHandle, uint dwMode);

    public static void EnableVirtualTerminal() {
        var handle = GetStdHandle(StdOutputHandle);
        // Returns without changing anything when there is no standard output handle or its mode
        // cannot be read, as happens when output is redirected.
        if (handle == IntPtr.Zero || !GetConsoleMode(handle, out var mode)) return;
        SetConsoleMode(handle, mode | EnableVirtualTerminalProcessing);
    }

    public static void Write(string value) => Console.Write(value);
}

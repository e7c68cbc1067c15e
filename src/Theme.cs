namespace WinBtop;

/// <summary>
/// ANSI escape sequences using 24-bit colour; "38;2;R;G;B" sets the foreground and "48;2;R;G;B"
/// sets the background, so the terminal must support true colour.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// Write Reset after coloured text, or the colour carries over into everything printed after
    /// it.
    /// </summary>
    public const string Reset = "\u001b[0m";
    public const string Bg = "\u001b[48;2;14;18;28m";

    // Trans flag colors: #5BCEFA (blue), #F5A9B8 (pink), #FFFFFF (white)
    public const string TransBlue = "\u001b[38;2;91;206;250m";
    public const string TransPink = "\u001b[38;2;245;169;184m";
    public const string TransWhite = "\u001b[38;2;255;255;255m";

    // Mapped theme colors
    public const string Border = "\u001b[38;2;91;206;250m"; // Blue
    public const string Title = "\u001b[1;38;2;245;169;184m"; // Bold Pink
    public const string Highlight = "\u001b[38;2;91;206;250m"; // Blue
    public const string SoftText = "\u001b[38;2;205;219;236m";
    public const string Muted = "\u001b[38;2;255;255;255m"; // White for maximum readability

    public const string Cpu = "\u001b[38;2;245;169;184m"; // Pink
    public const string Memory = "\u001b[38;2;255;255;255m"; // White
    public const string Net = "\u001b[38;2;91;206;250m"; // Blue
    public const string Ok = "\u001b[38;2;147;232;178m";
    public const string Warn = "\u001b[38;2;255;219;128m";
    public const string Error = "\u001b[38;2;255;118;150m";
    /// <summary>
    /// Combines two sequences, so Reset is needed to clear both the bold text and the background.
    /// </summary>
    public const string Selected = "\u001b[1;38;2;255;255;255m\u001b[48;2;76;48;72m"; // White text on Dark Pink background
}

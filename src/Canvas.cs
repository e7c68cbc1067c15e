/*
 * Keeps a fixed-size grid of characters, each paired with a color escape string, that Box and Text
 * draw into and Render turns into one frame string. Box and Text take 1-based rows and columns and
 * convert them to 0-based indices for Set, which drops any cell outside the grid, so drawing
 * partly off the canvas is clipped.
 */
using System.Text;

namespace WinBtop;

internal sealed class Canvas {
    private readonly int width;
    private readonly int height;
    private readonly Cell[,] cells;

    public Canvas(int width, int height) {
        this.width = width;
        this.height = height;
        cells = new Cell[height, width];
        for (var row = 0; row < height; row++) {
            for (var col = 0; col < width; col++) cells[row, col] = new Cell(' ', Theme.Reset);
        }
    }

    public void Box(int x, int y, int w, int h, string title) {
        if (w < 2 || h < 2) return;
        var left = x - 1;
        var top = y - 1;
        // Right and bottom are clamped to the grid edge, but left and top are not; Set discards
        // them if they are negative.
        var right = Math.Min(width - 1, left + w - 1);
        var bottom = Math.Min(height - 1, top + h - 1);
        var border = Theme.Border;
        Set(top, left, '╭', border);
        Set(top, right, '╮', border);
        Set(bottom, left, '╰', border);
        Set(bottom, right, '╯', border);
        for (var col = left + 1; col < right; col++) {
            Set(top, col, '─', border);
            Set(bottom, col, '─', border);
        }
        for (var row = top + 1; row < bottom; row++) {
            Set(row, left, '│', border);
            Set(row, right, '│', border);
        }
        // The title sits on the top border row, two columns right of the corner. For Box(1, 1, 10,
        // 4, "CPU") the corners are at 0-based columns 0 and 9, and " CPU " covers columns 2 to 6.
        Text(y, x + 2, Theme.Title, " " + title + " ");
    }

    public void Text(int y, int x, string color, string text) {
        var row = y - 1;
        var col = x - 1;
        if (row < 0 || row >= height || col >= width) return;
        foreach (var ch in text) {
            if (col >= width) break;
            // A negative start column skips leading characters until the text reaches column 0.
            if (col >= 0) Set(row, col, ch, color);
            col++;
        }
    }

    public string Render() {
        var builder = new StringBuilder(width * height + height * 24);
        builder.Append("\u001b[H");
        string? currentColor = null;
        for (var row = 0; row < height; row++) {
            for (var col = 0; col < width; col++) {
                var cell = cells[row, col];
                // A color escape is written only when it differs from the previous cell's, even
                // across row breaks.
                if (cell.Color != currentColor) {
                    builder.Append(cell.Color);
                    currentColor = cell.Color;
                }
                builder.Append(cell.Ch);
            }
            if (row < height - 1) builder.Append('\n');
        }
        builder.Append(Theme.Reset);
        return builder.ToString();
    }

    private void Set(int row, int col, char ch, string color) {
        if (row < 0 || row >= height || col < 0 || col >= width) return;
        cells[row, col] = new Cell(ch, color);
    }

    private readonly record struct Cell(char Ch, string Color);
}

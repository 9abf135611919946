using System.Text;

namespace ZenroTec.Viewer;

/// <summary>
/// Terminal selection rules: a selection runs in reading order from its start cell to its end cell
/// (either may come first), clamped to the screen; copied lines lose trailing blanks; pasted text
/// gets terminal line endings.
/// </summary>
internal static class TerminalTextSelection
{
    /// <summary>Puts the two ends in reading order and clamps them; false for an empty screen.</summary>
    public static bool TryNormalize(
        int startColumn, int startRow, int endColumn, int endRow, int columns, int rows,
        out int normalizedStartColumn, out int normalizedStartRow, out int normalizedEndColumn, out int normalizedEndRow)
    {
        normalizedStartColumn = normalizedStartRow = normalizedEndColumn = normalizedEndRow = 0;
        if (columns <= 0 || rows <= 0)
        {
            return false;
        }

        startColumn = Math.Clamp(startColumn, 0, columns - 1);
        endColumn = Math.Clamp(endColumn, 0, columns - 1);
        startRow = Math.Clamp(startRow, 0, rows - 1);
        endRow = Math.Clamp(endRow, 0, rows - 1);
        if (endRow < startRow || (endRow == startRow && endColumn < startColumn))
        {
            (startColumn, startRow, endColumn, endRow) = (endColumn, endRow, startColumn, startRow);
        }

        normalizedStartColumn = startColumn;
        normalizedStartRow = startRow;
        normalizedEndColumn = endColumn;
        normalizedEndRow = endRow;
        return true;
    }

    /// <summary>Cells beyond the last column never count as selected.</summary>
    public static bool Contains(int column, int row, int startColumn, int startRow, int endColumn, int endRow, int columns)
    {
        if (column < 0 || column >= columns || row < startRow || row > endRow)
        {
            return false;
        }

        if (row == startRow && column < startColumn)
        {
            return false;
        }

        return row != endRow || column <= endColumn;
    }

    /// <summary>The selected characters, one line per row, trailing blanks of each row dropped.</summary>
    public static string Extract(Func<int, int, char> getCharacter, int columns, int startColumn, int startRow, int endColumn, int endRow)
    {
        var text = new StringBuilder();
        for (var row = startRow; row <= endRow; row++)
        {
            var from = row == startRow ? startColumn : 0;
            var to = row == endRow ? endColumn : columns - 1;
            var line = new StringBuilder();
            for (var column = from; column <= to; column++)
            {
                var character = getCharacter(column, row);
                line.Append(character == '\0' ? ' ' : character);
            }

            text.Append(line.ToString().TrimEnd());
            if (row < endRow)
            {
                text.Append(Environment.NewLine);
            }
        }

        return text.ToString();
    }

    /// <summary>Line breaks become carriage returns, as a terminal's Enter sends them.</summary>
    public static string NormalizePaste(string? text) =>
        string.IsNullOrEmpty(text) ? "" : text.Replace("\r\n", "\r", StringComparison.Ordinal).Replace('\n', '\r');
}

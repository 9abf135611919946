/*
 * Renders a character-cell terminal in WPF and turns keyboard, mouse and clipboard actions into
 * text to send. Incoming UTF-8 bytes go through Write, which decodes them and feeds each character
 * to a small parser. The parser either places a glyph at the cursor or runs a cursor, erase, style
 * or save/restore command against the live grid. Rows pushed off the top go into a capped
 * scrollback list, and the scroll offset picks which mix of scrollback and live rows OnRender
 * draws. Selection, hit testing and copying all work in visible-viewport coordinates, which is why
 * any scroll or resize clears the selection.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenroTec.Viewer;

internal sealed class AnsiTerminalControl : FrameworkElement
{
    private const int MaxScrollbackRows = 4000;
    private const double FontSize = 14;
    private const double Padding = 12;
    private static readonly FontFamily TerminalFont = new("Cascadia Mono, Consolas");
    private static readonly Brush BackgroundBrush = new SolidColorBrush(Color.FromRgb(12, 16, 24));
    private static readonly Brush DefaultForeground = new SolidColorBrush(Color.FromRgb(225, 232, 243));
    private static readonly Brush SelectionBrush = new SolidColorBrush(Color.FromArgb(140, 61, 130, 214));
    /// <summary>
    /// Kept between Write calls and never flushed, so a multi-byte UTF-8 character split across two
    /// writes is still decoded once its last byte arrives.
    /// </summary>
    private readonly Decoder _decoder;
    /// <summary>
    /// Holds the parameters and final byte of the CSI sequence being parsed, from the character
    /// after '[' up to and including the final byte.
    /// </summary>
    private readonly StringBuilder _escapeBuffer;
    private readonly MenuItem _copyMenuItem = new()
    {
        Header = "Копировать",
        InputGestureText = "Ctrl+Shift+C"
    };
    private readonly MenuItem _pasteMenuItem = new()
    {
        Header = "Вставить",
        InputGestureText = "Ctrl+Shift+V"
    };
    /// <summary>
    /// Rows that scrolled off the top of the live grid, oldest first, capped at MaxScrollbackRows.
    /// </summary>
    private readonly List<TerminalCell[]> _scrollback;
    /// <summary>
    /// Live screen indexed as [row, column]; a default cell has character '\0' and is drawn as
    /// blank.
    /// </summary>
    private TerminalCell[,] _cells;
    private int _columns = 80;
    private int _rows = 24;
    /// <summary>
    /// May equal _columns after the last column is written, because wrapping is deferred, so
    /// readers clamp it with _columns - 1 before using it as an index.
    /// </summary>
    private int _cursorColumn;
    private int _cursorRow;
    private int _savedColumn;
    private int _savedRow;
    private bool _cursorVisible = true;
    /// <summary>
    /// Number of rows the view is scrolled back from the live screen, from 0 (live) up to
    /// _scrollback.Count.
    /// </summary>
    private int _scrollOffset;
    private ParseState _parseState;
    private TerminalStyle _style = TerminalStyle.Default;
    private bool _hasSelection;
    private bool _isSelecting;
    private int _selectionStartColumn;
    private int _selectionStartRow;
    private int _selectionEndColumn;
    private int _selectionEndRow;

    /// <summary>
    /// Raised with the text to transmit, such as typed characters, pasted text or key escape
    /// sequences.
    /// </summary>
    public event Action<string>? InputReceived;
    /// <summary>
    /// Raised with the new column and row counts only when a layout pass actually changes the grid
    /// size.
    /// </summary>
    public event Action<int, int>? Resized;

    public int Columns => _columns;
    public int Rows => _rows;

    public AnsiTerminalControl()
    {
        _decoder = new UTF8Encoding(false).GetDecoder();
        _escapeBuffer = new StringBuilder();
        _scrollback = [];
        _cells = new TerminalCell[_rows, _columns];
        Focusable = true;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        Cursor = Cursors.IBeam;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        _copyMenuItem.Click += (_, _) => CopySelection();
        _pasteMenuItem.Click += (_, _) => PasteFromClipboard();
        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(_copyMenuItem);
        contextMenu.Items.Add(_pasteMenuItem);
        contextMenu.Opened += (_, _) => UpdateContextMenuState();
        ContextMenu = contextMenu;
        // Runs last because Reset clears _cells through ClearAll, which needs the grid allocated
        // just above.
        Reset();
    }

    /// <summary>
    /// Returns the terminal to a blank live screen with the default style, discarding scrollback,
    /// any half-parsed escape sequence and the selection.
    /// </summary>
    public void Reset()
    {
        _style = TerminalStyle.Default;
        _cursorColumn = 0;
        _cursorRow = 0;
        _savedColumn = 0;
        _savedRow = 0;
        _cursorVisible = true;
        _scrollOffset = 0;
        _parseState = ParseState.Text;
        _escapeBuffer.Clear();
        ClearSelection();
        _scrollback.Clear();
        ClearAll();
        InvalidateVisual();
    }

    public void Write(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            return;
        }

        // Sized for the worst case so GetChars never runs out of room; actualCount may be smaller
        // when bytes of an incomplete character stay buffered in the decoder.
        var charCount = Encoding.UTF8.GetMaxCharCount(bytes.Length);
        var chars = new char[charCount];
        var actualCount = _decoder.GetChars(bytes.Span, chars, false);
        for (var index = 0; index < actualCount; index++)
        {
            ProcessCharacter(chars[index]);
        }

        // One redraw per chunk rather than per character.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(BackgroundBrush, null, new Rect(RenderSize));

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var (cellWidth, cellHeight) = GetCellSize(pixelsPerDip);

        for (var row = 0; row < _rows; row++)
        {
            for (var column = 0; column < _columns; column++)
            {
                // Reads through the scroll offset, so while scrolled back the top rows come from
                // scrollback.
                var cell = GetVisibleCell(column, row);
                var rect = new Rect(Padding + (column * cellWidth), Padding + (row * cellHeight), cellWidth, cellHeight);
                // The selection highlight replaces the cell background instead of blending with
                // it.
                if (IsCellSelected(column, row))
                {
                    drawingContext.DrawRectangle(SelectionBrush, null, rect);
                }
                else if (cell.Background != TerminalStyle.Default.Background)
                {
                    drawingContext.DrawRectangle(new SolidColorBrush(cell.Background), null, rect);
                }

                // Blank cells need no glyph, so skipping them saves building FormattedText for
                // empty areas.
                if (cell.Character == '\0' || cell.Character == ' ')
                {
                    continue;
                }

                var typeface = new Typeface(
                    TerminalFont,
                    FontStyles.Normal,
                    cell.Bold ? FontWeights.SemiBold : FontWeights.Normal,
                    FontStretches.Normal);
                var formatted = new FormattedText(
                    cell.Character.ToString(),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    FontSize,
                    new SolidColorBrush(cell.Foreground),
                    pixelsPerDip);
                drawingContext.DrawText(formatted, new Point(rect.X, rect.Y));
            }
        }

        // The cursor box is drawn only on the live view of a focused control.
        if (_scrollOffset == 0 && _cursorVisible && IsKeyboardFocused)
        {
            var rect = new Rect(
                Padding + (Math.Min(_cursorColumn, _columns - 1) * cellWidth),
                Padding + (_cursorRow * cellHeight),
                Math.Max(2, cellWidth),
                cellHeight);
            drawingContext.DrawRectangle(
                null,
                new Pen(new SolidColorBrush(Color.FromRgb(105, 180, 255)), 1),
                rect);
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var (cellWidth, cellHeight) = GetCellSize(pixelsPerDip);
        // Fits as many whole cells as the padded area allows, with a floor of 20 columns and 5
        // rows; for example, a width of 800 with 9-pixel cells gives floor(776 / 9) = 86 columns.
        var columns = Math.Max(20, (int)Math.Floor((ActualWidth - (Padding * 2)) / cellWidth));
        var rows = Math.Max(5, (int)Math.Floor((ActualHeight - (Padding * 2)) / cellHeight));
        Resize(columns, rows);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        // Control-only or Alt-only text is left to OnPreviewKeyDown, while a combined Control and
        // Alt state matches neither pattern and still sends its text.
        if (!string.IsNullOrEmpty(e.Text) && Keyboard.Modifiers is not (ModifierKeys.Control or ModifierKeys.Alt))
        {
            SendInput(e.Text);
            e.Handled = true;
        }

        base.OnTextInput(e);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Jumps to the live view before the hit test, so the selection is recorded in live-screen
        // coordinates.
        Focus();
        ScrollToEnd();
        if (TryHitTestCell(e.GetPosition(this), out var column, out var row))
        {
            _isSelecting = true;
            _hasSelection = true;
            // Start and end begin at the same cell; a release without moving clears this again, so
            // a plain click leaves no selection.
            _selectionStartColumn = _selectionEndColumn = column;
            _selectionStartRow = _selectionEndRow = row;
            CaptureMouse();
            InvalidateVisual();
            e.Handled = true;
        }

        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_scrollback.Count > 0)
        {
            // A positive delta (wheel turned away from the user) moves three rows back into
            // scrollback.
            ScrollBy(e.Delta > 0 ? 3 : -3);
            e.Handled = true;
        }

        base.OnMouseWheel(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_isSelecting && TryHitTestCell(e.GetPosition(this), out var column, out var row))
        {
            if (column != _selectionEndColumn || row != _selectionEndRow)
            {
                _selectionEndColumn = column;
                _selectionEndRow = row;
                InvalidateVisual();
            }

            e.Handled = true;
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_isSelecting)
        {
            _isSelecting = false;
            ReleaseMouseCapture();
            if (_selectionStartColumn == _selectionEndColumn && _selectionStartRow == _selectionEndRow)
            {
                ClearSelection();
            }

            e.Handled = true;
        }

        base.OnMouseLeftButtonUp(e);
    }

    /// <summary>
    /// Ends a drag that loses capture without a button-up, using the same rule that drops a
    /// zero-length selection.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        if (_isSelecting)
        {
            _isSelecting = false;
            if (_selectionStartColumn == _selectionEndColumn && _selectionStartRow == _selectionEndRow)
            {
                ClearSelection();
            }
        }

        base.OnLostMouseCapture(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Clipboard and scroll gestures are tested before keys are turned into terminal input, so
        // these combinations are never sent to the other end.
        if (IsCopyGesture(modifiers, key))
        {
            CopySelection();
            e.Handled = true;
            return;
        }

        if (IsPasteGesture(modifiers, key))
        {
            PasteFromClipboard();
            e.Handled = true;
            return;
        }

        if (key == Key.PageUp)
        {
            // Pages by the row count minus two, at least one row; a 24-row grid moves 22 rows.
            ScrollBy(Math.Max(1, _rows - 2));
            e.Handled = true;
            return;
        }

        if (key == Key.PageDown)
        {
            ScrollBy(-Math.Max(1, _rows - 2));
            e.Handled = true;
            return;
        }

        // Ctrl+Home and Ctrl+End scroll the view; plain Home and End fall through and are sent as
        // sequences.
        if (key == Key.Home && modifiers.HasFlag(ModifierKeys.Control))
        {
            ScrollToBeginning();
            e.Handled = true;
            return;
        }

        if (key == Key.End && modifiers.HasFlag(ModifierKeys.Control))
        {
            ScrollToEnd();
            e.Handled = true;
            return;
        }

        var value = key switch
        {
            Key.Enter => "\r",
            Key.Back => "\x7f",
            Key.Tab => "\t",
            Key.Escape => "\x1b",
            Key.Up => "\x1b[A",
            Key.Down => "\x1b[B",
            Key.Right => "\x1b[C",
            Key.Left => "\x1b[D",
            Key.Home => "\x1b[H",
            Key.End => "\x1b[F",
            Key.Delete => "\x1b[3~",
            Key.PageUp => "\x1b[5~",
            Key.PageDown => "\x1b[6~",
            _ when modifiers.HasFlag(ModifierKeys.Control) && !modifiers.HasFlag(ModifierKeys.Alt) && key is >= Key.A and <= Key.Z =>
                ((char)(key - Key.A + 1)).ToString(),
            _ => null
        };

        if (value is not null)
        {
            SendInput(value);
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Drops empty input; otherwise it snaps back to the live view and clears any selection before
    /// raising InputReceived.
    /// </summary>
    private void SendInput(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return;
        }

        ScrollToEnd();
        ClearSelection();
        InputReceived?.Invoke(input);
    }

    /// <summary>
    /// Ctrl+Shift+C and Ctrl+Insert always count as copy, but plain Ctrl+C counts only while a
    /// selection exists, so without one it reaches the terminal as its control code.
    /// </summary>
    private bool IsCopyGesture(ModifierKeys modifiers, Key key)
    {
        if (key == Key.C && modifiers.HasFlag(ModifierKeys.Control) && modifiers.HasFlag(ModifierKeys.Shift))
        {
            return true;
        }

        if (key == Key.Insert && modifiers.HasFlag(ModifierKeys.Control) && !modifiers.HasFlag(ModifierKeys.Shift))
        {
            return true;
        }

        return key == Key.C && modifiers == ModifierKeys.Control && _hasSelection;
    }

    /// <summary>
    /// Any Ctrl+V combination is treated as paste, while Shift+Insert counts only when Control is
    /// not also held.
    /// </summary>
    private static bool IsPasteGesture(ModifierKeys modifiers, Key key)
    {
        if (key == Key.V && modifiers.HasFlag(ModifierKeys.Control))
        {
            return true;
        }

        return key == Key.Insert &&
            modifiers.HasFlag(ModifierKeys.Shift) &&
            !modifiers.HasFlag(ModifierKeys.Control);
    }

    private void CopySelection()
    {
        var text = GetSelectedText();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Exceptions from the clipboard are discarded, so a failed copy leaves the terminal
        // unchanged.
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception)
        {
        }
    }

    private void PasteFromClipboard()
    {
        try
        {
            if (!Clipboard.ContainsText())
            {
                return;
            }

            // The clipboard text goes through NormalizePaste before being sent, and nothing is
            // sent if that returns an empty string.
            var text = TerminalTextSelection.NormalizePaste(Clipboard.GetText());
            if (!string.IsNullOrEmpty(text))
            {
                SendInput(text);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns an empty string when there is no selection or when TryNormalize rejects the stored
    /// corners, and otherwise reads characters through GetVisibleCell so scrolled-back rows are
    /// copied as shown.
    /// </summary>
    private string GetSelectedText()
    {
        if (!_hasSelection ||
            !TerminalTextSelection.TryNormalize(
                _selectionStartColumn,
                _selectionStartRow,
                _selectionEndColumn,
                _selectionEndRow,
                _columns,
                _rows,
                out var startColumn,
                out var startRow,
                out var endColumn,
                out var endRow))
        {
            return string.Empty;
        }

        return TerminalTextSelection.Extract(
            (column, row) => GetVisibleCell(column, row).Character,
            _columns,
            startColumn,
            startRow,
            endColumn,
            endRow);
    }

    /// <summary>
    /// Recomputed each time the menu opens, so Copy is enabled only when the selection yields text
    /// and Paste only when the clipboard holds text.
    /// </summary>
    private void UpdateContextMenuState()
    {
        _copyMenuItem.IsEnabled = !string.IsNullOrEmpty(GetSelectedText());
        try
        {
            _pasteMenuItem.IsEnabled = Clipboard.ContainsText();
        }
        catch (Exception)
        {
            _pasteMenuItem.IsEnabled = false;
        }
    }

    /// <summary>
    /// Called for every cell on each render; it re-normalizes the stored corners each time instead
    /// of caching them.
    /// </summary>
    private bool IsCellSelected(int column, int row)
    {
        if (!_hasSelection ||
            !TerminalTextSelection.TryNormalize(
                _selectionStartColumn,
                _selectionStartRow,
                _selectionEndColumn,
                _selectionEndRow,
                _columns,
                _rows,
                out var startColumn,
                out var startRow,
                out var endColumn,
                out var endRow))
        {
            return false;
        }

        return TerminalTextSelection.Contains(
            column,
            row,
            startColumn,
            startRow,
            endColumn,
            endRow,
            _columns);
    }

    /// <summary>
    /// Maps a point in control coordinates to a grid cell, clamping so a drag past an edge selects
    /// the edge cell; x = 5 with 9-pixel cells gives floor((5 - 12) / 9) = -1, clamped to column 0.
    /// </summary>
    private bool TryHitTestCell(Point position, out int column, out int row)
    {
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var (cellWidth, cellHeight) = GetCellSize(pixelsPerDip);
        if (cellWidth <= 0 || cellHeight <= 0)
        {
            column = 0;
            row = 0;
            return false;
        }

        column = (int)Math.Floor((position.X - Padding) / cellWidth);
        row = (int)Math.Floor((position.Y - Padding) / cellHeight);
        column = Math.Clamp(column, 0, _columns - 1);
        row = Math.Clamp(row, 0, _rows - 1);
        return true;
    }

    private void ClearSelection()
    {
        // Skips the redraw when there is nothing to clear.
        if (!_hasSelection && !_isSelecting)
        {
            return;
        }

        _hasSelection = false;
        _isSelecting = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Rebuilds the grid at a new size, keeping the overlapping top-left area; going from 80x24 to
    /// 60x30 keeps the first 60 cells of each of the 24 rows and leaves rows 24 to 29 blank.
    /// </summary>
    private void Resize(int columns, int rows)
    {
        if (columns == _columns && rows == _rows)
        {
            return;
        }

        var oldCells = _cells;
        // Copied before clearing because each scrollback row must be reallocated at the new width,
        // truncated or padded with default cells.
        var oldScrollback = _scrollback.ToArray();
        var oldColumns = _columns;
        var oldRows = _rows;
        _columns = columns;
        _rows = rows;
        _cells = new TerminalCell[rows, columns];
        _scrollback.Clear();
        foreach (var line in oldScrollback)
        {
            var resized = new TerminalCell[columns];
            Array.Copy(line, resized, Math.Min(columns, oldColumns));
            _scrollback.Add(resized);
        }

        for (var row = 0; row < Math.Min(rows, oldRows); row++)
        {
            for (var column = 0; column < Math.Min(columns, oldColumns); column++)
            {
                _cells[row, column] = oldCells[row, column];
            }
        }

        // Uses columns - 1 as the limit, so a cursor waiting on a deferred wrap is pulled back
        // onto the last column.
        _cursorColumn = Math.Min(_cursorColumn, columns - 1);
        _cursorRow = Math.Min(_cursorRow, rows - 1);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, _scrollback.Count);
        ClearSelection();
        Resized?.Invoke(columns, rows);
        InvalidateVisual();
    }

    /// <summary>
    /// Measures one wide glyph in the monospaced font and rounds both sides up, so cells stay on
    /// whole pixels; a width of 8.4 becomes 9.
    /// </summary>
    private (double Width, double Height) GetCellSize(double pixelsPerDip)
    {
        var formatted = new FormattedText(
            "W",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                TerminalFont,
                FontStyles.Normal,
                FontWeights.Normal,
                FontStretches.Normal),
            FontSize,
            DefaultForeground,
            pixelsPerDip);
        return (
            Math.Ceiling(formatted.WidthIncludingTrailingWhitespace),
            Math.Ceiling(formatted.Height));
    }

    private void ProcessCharacter(char character)
    {
        switch (_parseState)
        {
            // Reached after ESC; '[' starts a CSI sequence, ']' starts an OSC string, and ESC 7
            // and ESC 8 save and restore the cursor.
            case ParseState.Escape:
                if (character == '[')
                {
                    _escapeBuffer.Clear();
                    _parseState = ParseState.Csi;
                    return;
                }

                if (character == ']')
                {
                    _parseState = ParseState.Osc;
                    return;
                }

                // Intermediate bytes such as '(' keep the sequence open until its final byte.
                if (character is >= ' ' and <= '/')
                {
                    return;
                }

                if (character == '7')
                {
                    SaveCursor();
                }
                else if (character == '8')
                {
                    RestoreCursor();
                }

                // Any other final byte ends the sequence with no effect.
                _parseState = ParseState.Text;
                return;
            case ParseState.Osc:
                // BEL or ESC followed by a backslash ends this state; every character up to it is
                // dropped without being drawn.
                if (character == '\a')
                {
                    _parseState = ParseState.Text;
                }
                else if (character == '\x1b')
                {
                    _parseState = ParseState.Escape;
                }

                return;
            case ParseState.Csi:
                _escapeBuffer.Append(character);
                // Parameter and intermediate characters are collected until a final byte in the
                // '@' to '~' range arrives, which is then dispatched with the rest of the buffer.
                if (character is >= '@' and <= '~')
                {
                    HandleCsi(_escapeBuffer.ToString());
                    _parseState = ParseState.Text;
                }

                return;
            default:
                switch (character)
                {
                    case '\x1b':
                        _parseState = ParseState.Escape;
                        return;
                    case '\r':
                        _cursorColumn = 0;
                        return;
                    case '\n':
                        LineFeed();
                        return;
                    case '\b':
                        // Clamping before the step back handles a cursor past the last column;
                        // with 80 columns, a cursor at 80 moves to 78.
                        _cursorColumn = Math.Max(0, Math.Min(_cursorColumn, _columns - 1) - 1);
                        return;
                    case '\t':
                        // Pads to the next multiple of eight with real spaces, so a tab from
                        // column 5 writes three spaces and ends at column 8.
                        var spaces = 8 - (_cursorColumn % 8);
                        for (var index = 0; index < spaces; index++)
                        {
                            Put(' ');
                        }

                        return;
                    default:
                        // Other control characters are dropped without moving the cursor.
                        if (!char.IsControl(character))
                        {
                            Put(character);
                        }

                        return;
                }
        }
    }

    /// <summary>
    /// Splits the buffer into its final byte and numeric parameters, with an optional leading '?'
    /// marking private modes.
    /// </summary>
    private void HandleCsi(string sequence)
    {
        var final = sequence[^1];
        var body = sequence[..^1];
        var isPrivate = body.StartsWith('?');
        if (isPrivate)
        {
            body = body[1..];
        }

        // Empty or unparsable fields become 0; NumberStyles.None also rejects signs, so "ESC[m"
        // yields [0] and "ESC[;5H" yields [0, 5].
        var values = body
            .Split(';')
            .Select(static value => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
            .ToArray();

        switch (final)
        {
            case 'A':
                _cursorRow = Math.Max(0, _cursorRow - ReadValue(values, 0, 1));
                break;
            case 'B':
                // Capping the count at the row count keeps the addition from overflowing;
                // ESC[99999B from row 10 of 24 gives min(23, 10 + 24) = 23.
                _cursorRow = Math.Min(_rows - 1, _cursorRow + Math.Min(ReadValue(values, 0, 1), _rows));
                break;
            case 'C':
                _cursorColumn = Math.Min(_columns - 1, _cursorColumn + Math.Min(ReadValue(values, 0, 1), _columns));
                break;
            case 'D':
                _cursorColumn = Math.Max(0, Math.Min(_cursorColumn, _columns - 1) - ReadValue(values, 0, 1));
                break;
            case 'G':
                _cursorColumn = Math.Min(_columns - 1, ReadValue(values, 0, 1) - 1);
                break;
            case 'd':
                _cursorRow = Math.Min(_rows - 1, ReadValue(values, 0, 1) - 1);
                break;
            case 'H':
            case 'f':
                // Parameters are 1-based, and ReadValue turns a missing or zero value into 1;
                // ESC[5;10H puts the cursor at row 4, column 9.
                _cursorRow = Math.Min(_rows - 1, ReadValue(values, 0, 1) - 1);
                _cursorColumn = Math.Min(_columns - 1, ReadValue(values, 1, 1) - 1);
                break;
            case 'J':
                // Modes 2 and 3 blank the whole screen and home the cursor; every other mode
                // clears from the cursor to the end of the screen.
                ClearDisplay(values.Length == 0 ? 0 : values[0]);
                break;
            case 'K':
                ClearLine(values.Length == 0 ? 0 : values[0]);
                break;
            case 'm':
                ApplyStyle(values);
                break;
            // Only private mode 25 is handled, toggling whether the cursor box is drawn.
            case 'h' when isPrivate && values.Contains(25):
                _cursorVisible = true;
                break;
            case 'l' when isPrivate && values.Contains(25):
                _cursorVisible = false;
                break;
            case 's':
                SaveCursor();
                break;
            case 'u':
                RestoreCursor();
                break;
        }
    }

    /// <summary>
    /// Parameters are applied left to right, so "ESC[0;1;31m" resets the style, turns bold on and
    /// then sets the foreground from palette entry 1.
    /// </summary>
    private void ApplyStyle(int[] values)
    {
        if (values.Length == 0)
        {
            _style = TerminalStyle.Default;
            return;
        }

        foreach (var value in values)
        {
            if (value == 0)
            {
                _style = TerminalStyle.Default;
            }
            else if (value == 1)
            {
                _style = _style with { Bold = true };
            }
            else if (value == 22)
            {
                _style = _style with { Bold = false };
            }
            else if (value == 39)
            {
                _style = _style with { Foreground = TerminalStyle.Default.Foreground };
            }
            else if (value == 49)
            {
                _style = _style with { Background = TerminalStyle.Default.Background };
            }
            else if (TryGetAnsiColor(value, out var color, out var isForeground))
            {
                _style = isForeground ? _style with { Foreground = color } : _style with { Background = color };
            }
        }
    }

    /// <summary>
    /// Maps the 30–37, 40–47, 90–97 and 100–107 SGR ranges onto the same eight palette entries, so
    /// 92 and 32 both give entry 2 as foreground and 42 gives entry 2 as background.
    /// </summary>
    private static bool TryGetAnsiColor(int value, out Color color, out bool isForeground)
    {
        Color[] palette =
        [
            Color.FromRgb(30, 34, 42),
            Color.FromRgb(224, 108, 117),
            Color.FromRgb(152, 195, 121),
            Color.FromRgb(229, 192, 123),
            Color.FromRgb(97, 175, 239),
            Color.FromRgb(198, 120, 221),
            Color.FromRgb(86, 182, 194),
            Color.FromRgb(225, 232, 243)
        ];

        var index = value switch
        {
            >= 30 and <= 37 => value - 30,
            >= 40 and <= 47 => value - 40,
            >= 90 and <= 97 => value - 90,
            >= 100 and <= 107 => value - 100,
            _ => -1
        };

        color = index >= 0 ? palette[index] : TerminalStyle.Default.Foreground;
        isForeground = value is >= 30 and <= 37 or >= 90 and <= 97;
        return index >= 0;
    }

    private void Put(char character)
    {
        // Wrapping is deferred: after the last column is written the cursor rests past it, and
        // only the next character starts the following line.
        if (_cursorColumn >= _columns)
        {
            _cursorColumn = 0;
            LineFeed();
        }

        // The cell takes the current style, so later style changes affect only characters written
        // afterwards.
        _cells[_cursorRow, _cursorColumn] = new TerminalCell(
            character,
            _style.Foreground,
            _style.Background,
            _style.Bold);
        _cursorColumn++;
    }

    /// <summary>
    /// Moves down one row; at the bottom it copies row 0 into scrollback, shifts the grid up and
    /// blanks the last row.
    /// </summary>
    private void LineFeed()
    {
        _cursorRow++;
        if (_cursorRow < _rows)
        {
            return;
        }

        var firstLine = new TerminalCell[_columns];
        for (var column = 0; column < _columns; column++)
        {
            firstLine[column] = _cells[0, column];
        }

        _scrollback.Add(firstLine);
        // Past the cap the oldest row is dropped and a positive offset is lowered by one before
        // the increment below.
        if (_scrollback.Count > MaxScrollbackRows)
        {
            _scrollback.RemoveAt(0);
            if (_scrollOffset > 0)
            {
                _scrollOffset--;
            }
        }

        // While scrolled back, the offset grows with each added row so the view stays on the same
        // lines; with 100 rows and offset 5, row 0 shows index 95 both before and after.
        if (_scrollOffset > 0)
        {
            _scrollOffset++;
        }

        for (var row = 1; row < _rows; row++)
        {
            for (var column = 0; column < _columns; column++)
            {
                _cells[row - 1, column] = _cells[row, column];
            }
        }

        ClearRow(_rows - 1);
        _cursorRow = _rows - 1;
    }

    /// <summary>
    /// Maps a viewport row to a scrollback or live row; with 100 scrollback rows and offset 3,
    /// viewport row 0 reads scrollback[97] and row 3 reads live row 0.
    /// </summary>
    private TerminalCell GetVisibleCell(int column, int row)
    {
        var virtualRow = _scrollback.Count - _scrollOffset + row;
        if (virtualRow < _scrollback.Count)
        {
            return virtualRow < 0 ? default : _scrollback[virtualRow][column];
        }

        return _cells[virtualRow - _scrollback.Count, column];
    }

    /// <summary>
    /// Positive counts move back into history; the result is clamped to 0 through the scrollback
    /// count, and the selection is cleared because its viewport coordinates would now point at
    /// other text.
    /// </summary>
    private void ScrollBy(int rows)
    {
        var next = Math.Clamp(_scrollOffset + rows, 0, _scrollback.Count);
        if (next == _scrollOffset)
        {
            return;
        }

        _scrollOffset = next;
        ClearSelection();
        InvalidateVisual();
    }

    /// <summary>
    /// An offset equal to the scrollback count puts the oldest stored row at the top of the view.
    /// </summary>
    private void ScrollToBeginning()
    {
        if (_scrollOffset == _scrollback.Count)
        {
            return;
        }

        _scrollOffset = _scrollback.Count;
        ClearSelection();
        InvalidateVisual();
    }

    private void ScrollToEnd()
    {
        if (_scrollOffset == 0)
        {
            return;
        }

        _scrollOffset = 0;
        ClearSelection();
        InvalidateVisual();
    }

    private void ClearDisplay(int mode)
    {
        if (mode is 2 or 3)
        {
            ClearAll();
            _cursorColumn = 0;
            _cursorRow = 0;
            return;
        }

        for (var row = _cursorRow; row < _rows; row++)
        {
            var start = row == _cursorRow ? Math.Min(_cursorColumn, _columns - 1) : 0;
            for (var column = start; column < _columns; column++)
            {
                _cells[row, column] = default;
            }
        }
    }

    private void ClearLine(int mode)
    {
        // Mode 1 clears from the line start through the cursor; modes 0 and 2 clear from the
        // cursor to the line end.
        var start = mode == 1 ? 0 : Math.Min(_cursorColumn, _columns - 1);
        var end = mode == 1 ? Math.Min(_cursorColumn, _columns - 1) : _columns - 1;
        for (var column = start; column <= end; column++)
        {
            _cells[_cursorRow, column] = default;
        }
    }

    private void ClearAll()
    {
        for (var row = 0; row < _rows; row++)
        {
            ClearRow(row);
        }
    }

    private void ClearRow(int row)
    {
        for (var column = 0; column < _columns; column++)
        {
            _cells[row, column] = default;
        }
    }

    private void SaveCursor()
    {
        (_savedColumn, _savedRow) = (_cursorColumn, _cursorRow);
    }

    private void RestoreCursor()
    {
        // Clamped because the grid may have shrunk since the position was saved.
        _cursorColumn = Math.Clamp(_savedColumn, 0, _columns - 1);
        _cursorRow = Math.Clamp(_savedRow, 0, _rows - 1);
    }

    /// <summary>
    /// Treats a missing index and a zero value alike, returning the fallback in both cases.
    /// </summary>
    private static int ReadValue(int[] values, int index, int fallback)
    {
        return index < values.Length && values[index] != 0 ? values[index] : fallback;
    }

    /// <summary>
    /// Current drawing attributes, replaced with 'with' copies as SGR codes arrive; Default uses
    /// the same colors as DefaultForeground and BackgroundBrush.
    /// </summary>
    private readonly record struct TerminalStyle(Color Foreground, Color Background, bool Bold)
    {
        public static TerminalStyle Default { get; } = new(
            Color.FromRgb(225, 232, 243),
            Color.FromRgb(12, 16, 24),
            false);
    }

    private readonly record struct TerminalCell(char Character, Color Foreground, Color Background, bool Bold);

    /// <summary>
    /// Text is the default value, so a new control starts outside any escape sequence.
    /// </summary>
    private enum ParseState
    {
        Text,
        Escape,
        Csi,
        Osc
    }
}

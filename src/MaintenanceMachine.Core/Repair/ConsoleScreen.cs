using System.Text;

namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// A minimal terminal model: the text a screen reader or a log viewer would present for a
/// carriage-return/ANSI stream. It is not a terminal emulator — it is pure text work with no
/// I/O and no platform API.
/// </summary>
/// <remarks>
/// It models these operations:
/// <list type="bullet">
/// <item><c>\r</c> — return to column zero without erasing, so the next write overstrikes.</item>
/// <item><c>ESC[&lt;n>X</c> — remove <c>n</c> characters at the cursor, <em>without moving the
/// cursor</em>.</item>
/// <item><c>ESC[&lt;n>D</c> / <c>ESC[&lt;n>C</c> — cursor back/forward, overstriking what is there.</item>
/// <item><c>ESC[&lt;n>K</c> — erase in line.</item>
/// <item><c>ESC[&lt;r>;&lt;c>H</c> — absolute cursor position.</item>
/// </list>
/// Colour and every other CSI sequence is consumed and ignored.
/// </remarks>
public sealed class VirtualScreen
{
    private enum EscapeState { None, Escape, Csi, Osc }

    private readonly int _width;
    /// <summary>
    /// There is always at least one row; Row() adds more on demand.
    /// </summary>
    private readonly List<StringBuilder> _rows = [new()];
    private readonly StringBuilder _escape = new();
    private int _row;
    private int _col;
    private EscapeState _state;

    public VirtualScreen(int width = 120) => _width = width;

    /// <summary>The text of the row the cursor is currently on.</summary>
    public string CurrentLine => RowText(_row);

    /// <summary>Everything written so far, one row per line.</summary>
    public string Text => string.Join("\n", _rows.Select((_, i) => RowText(i))).TrimEnd();

    /// <summary>
    /// Feeds a chunk of raw console output through the model.
    /// </summary>
    public void Feed(string chunk)
    {
        foreach (var c in chunk)
        {
            switch (_state)
            {
                case EscapeState.Escape:
                    // After ESC, '[' opens a CSI and ']' opens an OSC. Any other byte ends the
                    // escape and is itself dropped.
                    _state = c switch
                    {
                        '[' => EscapeState.Csi,
                        ']' => EscapeState.Osc,
                        _ => EscapeState.None,
                    };
                    _escape.Clear();
                    continue;
                case EscapeState.Csi:
                    // A byte from '@' to '~' is the CSI final byte; the bytes before it build the
                    // argument string.
                    if (c is >= '@' and <= '~')
                    {
                        ApplyCsi(_escape.ToString(), c);
                        _state = EscapeState.None;
                    }
                    else
                    {
                        _escape.Append(c);
                    }
                    continue;
                case EscapeState.Osc:
                    // An OSC ends at BEL or ESC. A byte after that ESC, such as the backslash of
                    // ESC \, is then swallowed by the Escape state.
                    if (c == '\a')
                    {
                        _state = EscapeState.None;
                    }
                    else if (c == 0x1b)
                    {
                        _state = EscapeState.Escape;
                    }
                    continue;
            }

            // Tab, vertical tab and form feed fall through to the IsControl check below and are
            // dropped, not expanded.
            switch (c)
            {
                case '\0':
                case '\a':
                    continue;
                case '\r':
                    _col = 0;
                    continue;
                case '\n':
                    MoveTo(_row + 1, 0);
                    continue;
                case '\b':
                    _col = Math.Max(0, _col - 1);
                    continue;
                case '\t':
                case '\v':
                case '\f':
                    break;
                case var _ when c == 0x1b:
                    _state = EscapeState.Escape;
                    continue;
            }

            if (!char.IsControl(c))
            {
                Put(c);
            }
        }
    }

    private void ApplyCsi(string args, char command)
    {
        // The '?' of private sequences is stripped. A missing or empty argument takes the
        // fallback, so ESC[;5H lands on row 1, column 5.
        var parts = args.TrimStart('?').Split(';');
        int Arg(int i, int fallback) => i < parts.Length && int.TryParse(parts[i], out var v) ? v : fallback;

        switch (command)
        {
            case 'H' or 'f':   // cursor position, row;col, 1-based
                MoveTo(Arg(0, 1) - 1, Arg(1, 1) - 1);
                break;
            case 'G':          // horizontal position, 1-based
                _col = Math.Clamp(Arg(0, 1) - 1, 0, _width - 1);
                break;
            case 'A':          // cursor up
                MoveTo(Math.Max(0, _row - Arg(0, 1)), _col);
                break;
            case 'B':          // cursor down
                MoveTo(_row + Arg(0, 1), _col);
                break;
            case 'C':          // cursor forward
                _col = Math.Min(_width - 1, _col + Arg(0, 1));
                break;
            case 'D':          // cursor back
                _col = Math.Max(0, _col - Arg(0, 1));
                break;
            case 'K':          // erase in line
                EraseLine(Arg(0, 0));
                break;
            case 'J' when Arg(0, 0) is 2:  // erase display
                _rows.Clear();
                _rows.Add(new StringBuilder());
                _row = 0;
                _col = 0;
                break;
            case 'X':          // remove <n> chars at the cursor, cursor unmoved — NOT a back move
                var row = Row(_row);
                // Removing shifts the rest of the row left: "abcdef" with the cursor at 2 and
                // ESC[2X becomes "abef". At or past the row end nothing is removed.
                row.Remove(Math.Min(_col, row.Length), Math.Min(Arg(0, 1), Math.Max(0, row.Length - _col)));
                break;
            case 'E':
            case 'F':
            case 'I':
                // next line, previous line and forward tab are ignored.
                break;
        }
    }

    private void Put(char c)
    {
        // Wrapping waits for the next printable character, so a row of exactly _width characters
        // stays on its row until more text arrives.
        if (_col >= _width)
        {
            MoveTo(_row + 1, 0);
        }

        var row = Row(_row);
        while (row.Length < _col)
        {
            row.Append(' ');
        }

        if (_col < row.Length)
        {
            row[_col] = c;
        }
        else
        {
            row.Append(c);
        }
        _col++;
    }

    private void EraseLine(int mode)
    {
        var row = Row(_row);
        switch (mode)
        {
            case 0:
                if (_col < row.Length)
                {
                    row.Length = _col;
                }
                break;
            case 1:
                // This blanks from column 0 through the cursor inclusive, bounded by the row
                // length, so an empty row is left as it is.
                for (var i = 0; i <= Math.Min(_col, row.Length - 1); i++)
                {
                    row[i] = ' ';
                }
                break;
            case 2:
                row.Clear();
                break;
        }
    }

    private void MoveTo(int row, int col)
    {
        _row = Math.Max(0, row);
        _col = Math.Clamp(col, 0, _width - 1);
        _ = Row(_row);
    }

    private StringBuilder Row(int index)
    {
        while (_rows.Count <= index)
        {
            _rows.Add(new StringBuilder());
        }
        return _rows[index];
    }

    /// <summary>
    /// Trailing spaces from padding or erasing are trimmed, and rows not yet created read as empty.
    /// </summary>
    private string RowText(int index) => index < _rows.Count ? _rows[index].ToString().TrimEnd() : "";
}

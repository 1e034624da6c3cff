/*
 * Emulates a small terminal screen. Feed passes text one character at a time through a state
 * machine that prints, moves the cursor or collects escape-sequence parameters. Each finished CSI
 * sequence is dispatched to cursor, erase, insert/delete or colour handlers. Screen state lives in
 * three parallel jagged arrays of characters, foreground colours and background colours, indexed
 * by row and then column, and they change in step. Render walks these arrays and turns each row
 * into runs of equal colours. Resize may be called between feeds and keeps the top-left overlap of
 * the old content.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace QuaraLia.Services;

/// <summary>
/// Minimal VT100/ANSI escape sequence parser that interprets terminal output
/// and maintains a virtual screen buffer. Renders to coloured <see cref="TerminalSpan"/>s.
/// </summary>
public sealed class AnsiParser
{
    /// <summary>
    /// Normal prints characters and handles control characters. Escape has seen ESC. Csi collects
    /// numeric parameters until a final byte arrives. OscStart and Osc swallow an operating-system
    /// command until BEL or ESC. CharsetSkip discards the single designator byte after ESC (, ), *
    /// or +.
    /// </summary>
    private enum ParseState { Normal, Escape, Csi, OscStart, Osc, CharsetSkip }

    // Color palette
    private static readonly Color[] StandardColors =
    {
        Color.FromRgb(0x0d, 0x11, 0x17),  // 0 black
        Color.FromRgb(0xf8, 0x51, 0x49),  // 1 red
        Color.FromRgb(0x56, 0xd3, 0x64),  // 2 green
        Color.FromRgb(0xff, 0xab, 0x1a),  // 3 yellow
        Color.FromRgb(0x56, 0x9c, 0xd6),  // 4 blue
        Color.FromRgb(0xc5, 0x86, 0xc0),  // 5 magenta
        Color.FromRgb(0x4e, 0xc9, 0xb0),  // 6 cyan
        Color.FromRgb(0xe6, 0xed, 0xf3),   // 7 white
    };

    /// <summary>
    /// Indexed by colour number minus 8. SGR codes 90–97 and 100–107 pick from here, and bold maps
    /// each standard entry to the entry with the same index.
    /// </summary>
    private static readonly Color[] BrightColors =
    {
        Color.FromRgb(0x48, 0x4f, 0x58),  // 8 bright black
        Color.FromRgb(0xff, 0x7b, 0x72),  // 9 bright red
        Color.FromRgb(0x7e, 0xe7, 0x87),  // 10 bright green
        Color.FromRgb(0xff, 0xc8, 0x50),  // 11 bright yellow
        Color.FromRgb(0x79, 0xc0, 0xff),  // 12 bright blue
        Color.FromRgb(0xd9, 0xa8, 0xd4),  // 13 bright magenta
        Color.FromRgb(0x7e, 0xe8, 0xd0),  // 14 bright cyan
        Color.FromRgb(0xff, 0xff, 0xff),   // 15 bright white
    };

    /// <summary>
    /// This equals StandardColors[7], so the bold upgrade in SGR 1 and in PutChar treats the
    /// default foreground as white. Every blanked cell also gets DefaultFg and DefaultBg.
    /// </summary>
    public static readonly Color DefaultFg = StandardColors[7];
    public static readonly Color DefaultBg = StandardColors[0];

    private const int DefaultCols = 120;
    private const int DefaultRows = 40;

    /// <summary>
    /// Each of the three arrays holds one array per row. Row moves swap references in all three
    /// together, so a given row sits at the same index in each.
    /// </summary>
    private char[][] _chars;
    private Color[][] _fgColors;
    private Color[][] _bgColors;
    private Color _currentFg = DefaultFg;
    private Color _currentBg = DefaultBg;
    private int _rows, _cols;
    /// <summary>
    /// _cursorCol may equal _cols after the last column is written, because the wrap is deferred
    /// until the next printable character.
    /// </summary>
    private int _cursorRow, _cursorCol;
    private bool _bold;
    private bool _reversed;
    private ParseState _state;
    private readonly List<int> _csiParams = new();
    /// <summary>
    /// A value of -1 means no digits have been seen for the current parameter. An empty parameter
    /// is therefore stored as 0, which P then replaces with its default.
    /// </summary>
    private int _csiCurrentParam = -1;
    private bool _csiPrivate;

    public int Rows => _rows;
    public int Cols => _cols;
    public int CursorRow => _cursorRow;
    public int CursorCol => _cursorCol;

    /// <summary>
    /// The sizes are taken as given, and every row is allocated and blanked.
    /// </summary>
    public AnsiParser(int cols = DefaultCols, int rows = DefaultRows)
    {
        _cols = cols;
        _rows = rows;
        _chars = new char[rows][];
        _fgColors = new Color[rows][];
        _bgColors = new Color[rows][];
        for (int r = 0; r < rows; r++)
            ClearRow(r, allocate: true);
    }

    /// <summary>
    /// Resize the emulator screen buffer while preserving existing content.
    /// </summary>
    public void Resize(int newCols, int newRows)
    {
        // An unchanged size, or a width or height below 1, leaves the buffer untouched.
        if (newCols == _cols && newRows == _rows) return;
        if (newCols < 1 || newRows < 1) return;

        char[][] oldChars = _chars;
        Color[][] oldFg = _fgColors;
        Color[][] oldBg = _bgColors;
        int oldRows = _rows, oldCols = _cols;

        _rows = newRows;
        _cols = newCols;
        _chars = new char[newRows][];
        _fgColors = new Color[newRows][];
        _bgColors = new Color[newRows][];

        // New rows are allocated blank, then the overlapping prefix of each old row is copied. For
        // example, resizing 120x40 to 80x50 keeps the first 80 columns of rows 0–39 and leaves
        // rows 40–49 blank. Columns beyond the new width are dropped, not reflowed.
        for (int r = 0; r < newRows; r++)
        {
            ClearRow(r, allocate: true);
            if (r < oldRows)
            {
                int lenToCopy = Math.Min(oldCols, newCols);
                Array.Copy(oldChars[r], _chars[r], lenToCopy);
                Array.Copy(oldFg[r], _fgColors[r], lenToCopy);
                Array.Copy(oldBg[r], _bgColors[r], lenToCopy);
            }
        }

        // Clamping also pulls a pending-wrap column, which equals the old width, back onto the
        // last column.
        _cursorRow = Math.Min(_cursorRow, newRows - 1);
        _cursorCol = Math.Min(_cursorCol, newCols - 1);
    }

    public void Feed(string text)
    {
        foreach (char ch in text)
            ProcessChar(ch);
    }

    private void ProcessChar(char ch)
    {
        switch (_state)
        {
            case ParseState.Normal:
                // Tab moves to the next multiple of 8, clamped to the last column: column 5 goes
                // to 8, column 8 goes to 16, and column 118 on a 120-wide screen goes to 119.
                // Carriage return and backspace only move the cursor, and any other control
                // character below space is dropped.
                if (ch == '\x1b') _state = ParseState.Escape;
                else if (ch == '\n') LineFeed();
                else if (ch == '\r') _cursorCol = 0;
                else if (ch == '\x08') { if (_cursorCol > 0) _cursorCol--; }
                else if (ch == '\t') { int t = (_cursorCol / 8 + 1) * 8; _cursorCol = Math.Min(t, _cols - 1); }
                else if (ch == '\x07') { /* bell */ }
                else if (ch >= ' ') PutChar(ch);
                break;

            case ParseState.Escape:
                // Entering CSI resets the parameter list, the pending parameter and the private
                // flag, so nothing carries over from an earlier sequence. ESC \ and any
                // unrecognised byte return to Normal, so these two-byte escapes are consumed
                // without effect.
                if (ch == '[') { _state = ParseState.Csi; _csiParams.Clear(); _csiCurrentParam = -1; _csiPrivate = false; }
                else if (ch == ']') _state = ParseState.OscStart;
                else if (ch == '(' || ch == ')' || ch == '*' || ch == '+') _state = ParseState.CharsetSkip;
                else if (ch == '\\') _state = ParseState.Normal; // ST
                else _state = ParseState.Normal;
                break;

            case ParseState.CharsetSkip:
                _state = ParseState.Normal;
                break;

            case ParseState.Csi:
                if (ch >= '0' && ch <= '9')
                {
                    if (_csiCurrentParam < 0) _csiCurrentParam = 0;
                    _csiCurrentParam = _csiCurrentParam * 10 + (ch - '0');
                    // The clamp keeps long digit runs from overflowing the accumulator, while the
                    // sequence is still parsed through to its final byte.
                    if (_csiCurrentParam > 65535) { _csiCurrentParam = 65535; } // clamp, stay in CSI
                }
                else if (ch == ';')
                {
                    // At most 32 parameters are stored, and any further ';' is ignored.
                    if (_csiParams.Count < 32)
                    {
                        _csiParams.Add(_csiCurrentParam < 0 ? 0 : _csiCurrentParam);
                        _csiCurrentParam = -1;
                    }
                }
                else if (ch == '?')
                {
                    _csiPrivate = true;
                }
                else if (ch >= '@' && ch <= '~')
                {
                    // The pending parameter is appended before dispatch, so a bare final byte such
                    // as ESC[m reaches ProcessCsi with a single 0. For example, ESC[;5H yields [0,
                    // 5] and moves the cursor to row 0, column 4.
                    if (_csiParams.Count < 32)
                        _csiParams.Add(_csiCurrentParam < 0 ? 0 : _csiCurrentParam);
                    ProcessCsi(ch);
                    _state = ParseState.Normal;
                }
                else
                {
                    // Any other byte, such as ':' or an intermediate byte, abandons the sequence
                    // without dispatching it and without printing the byte.
                    _state = ParseState.Normal;
                }
                break;

            // Both OSC states end on BEL or on ESC. ESC hands over to Escape so that a following
            // '\' completes the terminator. OscStart differs only in moving to Osc on any other
            // byte.
            case ParseState.OscStart:
                if (ch == '\x07') _state = ParseState.Normal;      // BEL terminates
                else if (ch == '\x1b') _state = ParseState.Escape;  // potential ST (ESC \)
                else _state = ParseState.Osc;
                break;

            case ParseState.Osc:
                if (ch == '\x07') _state = ParseState.Normal;
                else if (ch == '\x1b') _state = ParseState.Escape;
                break;
        }
    }

    private void PutChar(char ch)
    {
        // This is the deferred wrap: writing the last column leaves _cursorCol equal to _cols, and
        // only the next printable character moves to column 0 and feeds a line. As a result, a CR
        // right after a full line returns to column 0 of the same row without an extra line.
        if (_cursorCol >= _cols)
        {
            _cursorCol = 0;
            LineFeed();
        }
        _chars[_cursorRow][_cursorCol] = ch;
        // Bold combined with the default foreground brightens it; otherwise the current SGR
        // foreground is used.
        var fg = _bold && _currentFg == DefaultFg ? BrightColors[7] : _currentFg;
        var bg = _reversed ? _currentBg : fg;
        // Without reverse video, the cell gets fg over _currentBg. With reverse video, the stored
        // foreground is _currentBg and the stored background is fg, whatever the local names
        // suggest.
        var newFg = _reversed ? fg : _currentBg;
        _fgColors[_cursorRow][_cursorCol] = bg;
        _bgColors[_cursorRow][_cursorCol] = newFg;
        _cursorCol++;
    }

    private void LineFeed()
    {
        // Only reaching the bottom row scrolls, because there is no scroll region.
        if (_cursorRow < _rows - 1) { _cursorRow++; return; }
        ScrollUp();
    }

    private void ScrollUp()
    {
        // Row references rotate upward and the old top row is reused as the new bottom row, so a
        // scroll needs no allocation in the usual case. The old top line's content is discarded.
        var firstChars = _chars[0];
        var firstFg = _fgColors[0];
        var firstBg = _bgColors[0];
        for (int r = 0; r < _rows - 1; r++)
        {
            _chars[r] = _chars[r + 1];
            _fgColors[r] = _fgColors[r + 1];
            _bgColors[r] = _bgColors[r + 1];
        }
        _chars[_rows - 1] = firstChars;
        _fgColors[_rows - 1] = firstFg;
        _bgColors[_rows - 1] = firstBg;
        // Allocate fresh arrays if the reused row has the wrong width.
        if (firstChars.Length != _cols)
        {
            _chars[_rows - 1] = new char[_cols];
            _fgColors[_rows - 1] = new Color[_cols];
            _bgColors[_rows - 1] = new Color[_cols];
        }
        ClearRow(_rows - 1);
    }

    private void ProcessCsi(char cmd)
    {
        switch (cmd)
        {
            // Relative moves clamp at the screen edges rather than wrapping, and their counts come
            // from P, so 0 or a missing parameter means 1. Absolute positions (G, H, f, d) are
            // 1-based in the sequence and converted to 0-based, so ESC[3;7H puts the cursor at row
            // 2, column 6.
            case 'A': _cursorRow = Math.Max(0, _cursorRow - P(0, 1)); break;
            case 'B': _cursorRow = Math.Min(_rows - 1, _cursorRow + P(0, 1)); break;
            case 'C': _cursorCol = Math.Min(_cols - 1, _cursorCol + P(0, 1)); break;
            case 'D': _cursorCol = Math.Max(0, _cursorCol - P(0, 1)); break;
            case 'E': _cursorRow = Math.Min(_rows - 1, _cursorRow + P(0, 1)); _cursorCol = 0; break;
            case 'F': _cursorRow = Math.Max(0, _cursorRow - P(0, 1)); _cursorCol = 0; break;
            case 'G': _cursorCol = Math.Clamp(P(0, 1) - 1, 0, _cols - 1); break;
            case 'H': case 'f':
                _cursorRow = Math.Clamp(P(0, 1) - 1, 0, _rows - 1);
                _cursorCol = Math.Clamp(P(1, 1) - 1, 0, _cols - 1);
                break;
            case 'J': EraseInDisplay(P(0, 0)); break;
            case 'K': EraseInLine(P(0, 0)); break;
            // P is re-read on each pass, but the parameter list does not change, so ESC[3S scrolls
            // three times.
            case 'S': for (int i = 0; i < P(0, 1); i++) ScrollUp(); break;
            case 'm': ProcessSgr(); break;
            case 'd': _cursorRow = Math.Clamp(P(0, 1) - 1, 0, _rows - 1); break;
            case '@': InsertChars(P(0, 1)); break;
            case 'P': DeleteChars(P(0, 1)); break;
            case 'L': InsertLines(P(0, 1)); break;
            case 'M': DeleteLines(P(0, 1)); break;
            case 'X': EraseChars(P(0, 1)); break;
            // These final bytes, and any others not listed, are accepted and ignored.
            case 'I': case 'N': case 'O': case 'Q': case 'R': case 'T': case 'U': case 'V': case 'W':
            case 'e': case 'g': case 'h': case 'i': case 'j': case 'k': case 'l': case 'n':
                break;
        }
    }

    private void InsertChars(int n)
    {
        // Clamping n to the columns from the cursor to the row end keeps c - n inside the row. For
        // example, 10 columns, cursor 7 and n 5 give n 3, no shift, and blank columns 7–9. Copying
        // right to left moves each source cell before it is overwritten.
        n = Math.Min(n, _cols - _cursorCol);
        int r = _cursorRow;
        for (int c = _cols - 1; c >= _cursorCol + n; c--)
        { _chars[r][c] = _chars[r][c - n]; _fgColors[r][c] = _fgColors[r][c - n]; _bgColors[r][c] = _bgColors[r][c - n]; }
        for (int c = _cursorCol; c < _cursorCol + n && c < _cols; c++)
        { _chars[r][c] = ' '; _fgColors[r][c] = DefaultFg; _bgColors[r][c] = DefaultBg; }
    }

    private void DeleteChars(int n)
    {
        // The tail shifts left by n, and the last n columns are blanked with the default colours
        // rather than the current background.
        n = Math.Min(n, _cols - _cursorCol);
        int r = _cursorRow;
        for (int c = _cursorCol; c < _cols - n; c++)
        { _chars[r][c] = _chars[r][c + n]; _fgColors[r][c] = _fgColors[r][c + n]; _bgColors[r][c] = _bgColors[r][c + n]; }
        for (int c = _cols - n; c < _cols; c++)
        { _chars[r][c] = ' '; _fgColors[r][c] = DefaultFg; _bgColors[r][c] = DefaultBg; }
    }

    private void InsertLines(int n)
    {
        // Rows move down by reference from the bottom up, and the last n rows are dropped. The n
        // rows at the cursor get fresh arrays because, after the shift, their old arrays are also
        // referenced lower down, and clearing them in place would blank the moved lines too.
        n = Math.Min(n, _rows - _cursorRow);
        for (int r = _rows - 1; r >= _cursorRow + n; r--)
        { _chars[r] = _chars[r - n]; _fgColors[r] = _fgColors[r - n]; _bgColors[r] = _bgColors[r - n]; }
        for (int r = _cursorRow; r < _cursorRow + n && r < _rows; r++)
        {
            _chars[r] = new char[_cols];
            _fgColors[r] = new Color[_cols];
            _bgColors[r] = new Color[_cols];
            ClearRow(r);
        }
    }

    private void DeleteLines(int n)
    {
        // Rows below the cursor move up by reference, and the bottom n rows get new arrays,
        // because their old arrays are now shared with rows above.
        n = Math.Min(n, _rows - _cursorRow);
        for (int r = _cursorRow; r < _rows - n; r++)
        { _chars[r] = _chars[r + n]; _fgColors[r] = _fgColors[r + n]; _bgColors[r] = _bgColors[r + n]; }
        for (int r = _rows - n; r < _rows; r++)
        {
            _chars[r] = new char[_cols];
            _fgColors[r] = new Color[_cols];
            _bgColors[r] = new Color[_cols];
            ClearRow(r);
        }
    }

    private void EraseChars(int n)
    {
        // Up to n cells from the cursor on the current row are blanked without moving later cells.
        // The column bound stops the loop at the row end.
        for (int c = _cursorCol; c < _cursorCol + n && c < _cols; c++)
        { _chars[_cursorRow][c] = ' '; _fgColors[_cursorRow][c] = DefaultFg; _bgColors[_cursorRow][c] = DefaultBg; }
    }

    private void EraseInDisplay(int mode)
    {
        switch (mode)
        {
            // Mode 0 clears from the cursor to the end of the screen, and mode 1 clears from the
            // start through the cursor cell. Modes 2 and 3 clear the whole screen and are the only
            // ones that home the cursor. Other values do nothing.
            case 0: EraseInLine(0); for (int r = _cursorRow + 1; r < _rows; r++) ClearRow(r); break;
            case 1: for (int r = 0; r < _cursorRow; r++) ClearRow(r); for (int c = 0; c <= _cursorCol && c < _cols; c++) { _chars[_cursorRow][c] = ' '; _fgColors[_cursorRow][c] = DefaultFg; _bgColors[_cursorRow][c] = DefaultBg; } break;
            case 2: case 3: for (int r = 0; r < _rows; r++) ClearRow(r); _cursorRow = 0; _cursorCol = 0; break;
        }
    }

    private void EraseInLine(int mode)
    {
        switch (mode)
        {
            // Mode 0 clears from the cursor to the row end, which does nothing while a wrap is
            // pending. Mode 1 clears from column 0 through the cursor, and mode 2 clears the whole
            // row.
            case 0: for (int c = _cursorCol; c < _cols; c++) { _chars[_cursorRow][c] = ' '; _fgColors[_cursorRow][c] = DefaultFg; _bgColors[_cursorRow][c] = DefaultBg; } break;
            case 1: for (int c = 0; c <= _cursorCol && c < _cols; c++) { _chars[_cursorRow][c] = ' '; _fgColors[_cursorRow][c] = DefaultFg; _bgColors[_cursorRow][c] = DefaultBg; } break;
            case 2: ClearRow(_cursorRow); break;
        }
    }

    private void ProcessSgr()
    {
        // ESC[m and ESC[0m reset all attributes. Otherwise parameters apply left to right, so
        // ESC[0;31m resets and then sets red.
        if (_csiParams.Count == 0 || (_csiParams.Count == 1 && _csiParams[0] == 0)) { ResetAttributes(); return; }
        for (int i = 0; i < _csiParams.Count; i++)
        {
            int p = _csiParams[i];
            switch (p)
            {
                case 0: ResetAttributes(); break;
                // Bold also upgrades a current standard foreground to its bright counterpart
                // immediately, for example red (1) to bright red (9). Later 30–37 codes pick from
                // the bright set while bold is on. Code 22 clears the flag but leaves an already
                // upgraded colour as it is.
                case 1: _bold = true; for (int c = 0; c < 8; c++) if (_currentFg == StandardColors[c]) { _currentFg = BrightColors[c]; break; } break;
                case 22: _bold = false; break;
                case 7: _reversed = true; break;
                case 27: _reversed = false; break;
                case >= 30 and <= 37: _currentFg = _bold ? BrightColors[p - 30] : StandardColors[p - 30]; break;
                case 38:
                    // 38;5;n uses the 256-colour table, and 38;2;r;g;b takes RGB values clamped to
                    // 0–255. The loop index then skips the consumed arguments. If too few
                    // arguments follow, nothing is set and the following numbers are read as codes
                    // of their own.
                    if (i + 1 < _csiParams.Count && _csiParams[i + 1] == 5 && i + 2 < _csiParams.Count) { _currentFg = Color256(_csiParams[i + 2]); i += 2; }
                    else if (i + 1 < _csiParams.Count && _csiParams[i + 1] == 2 && i + 4 < _csiParams.Count) { _currentFg = Color.FromRgb((byte)Math.Clamp(_csiParams[i + 2], 0, 255), (byte)Math.Clamp(_csiParams[i + 3], 0, 255), (byte)Math.Clamp(_csiParams[i + 4], 0, 255)); i += 4; }
                    break;
                case 39: _currentFg = DefaultFg; break;
                // Backgrounds 40–47 are not affected by bold.
                case >= 40 and <= 47: _currentBg = StandardColors[p - 40]; break;
                case 48:
                    if (i + 1 < _csiParams.Count && _csiParams[i + 1] == 5 && i + 2 < _csiParams.Count) { _currentBg = Color256(_csiParams[i + 2]); i += 2; }
                    else if (i + 1 < _csiParams.Count && _csiParams[i + 1] == 2 && i + 4 < _csiParams.Count) { _currentBg = Color.FromRgb((byte)Math.Clamp(_csiParams[i + 2], 0, 255), (byte)Math.Clamp(_csiParams[i + 3], 0, 255), (byte)Math.Clamp(_csiParams[i + 4], 0, 255)); i += 4; }
                    break;
                case 49: _currentBg = DefaultBg; break;
                case >= 90 and <= 97: _currentFg = BrightColors[p - 90]; break;
                case >= 100 and <= 107: _currentBg = BrightColors[p - 100]; break;
            }
        }
    }

    private void ResetAttributes() { _currentFg = DefaultFg; _currentBg = DefaultBg; _bold = false; _reversed = false; }

    /// <summary>
    /// Indexes 0–15 come from the two palettes. Indexes 16–231 form a 6×6×6 cube in which each
    /// level v maps to 0, or to 55 + 40v when v is above 0; for example, 196 becomes 180, which
    /// gives (5,0,0) and then (255,0,0). Indexes 232–255 are greys of 8 + 10(k−232), ranging from 8
    /// to 238. Anything above 255 falls back to DefaultFg.
    /// </summary>
    private static Color Color256(int idx)
    {
        if (idx < 0) idx = 0;
        if (idx < 8) return StandardColors[idx];
        if (idx < 16) return BrightColors[idx - 8];
        if (idx < 232)
        {
            idx -= 16;
            int rv = idx / 36, gv = (idx % 36) / 6, bv = idx % 6;
            return Color.FromRgb(
                (byte)(rv == 0 ? 0 : 55 + rv * 40),
                (byte)(gv == 0 ? 0 : 55 + gv * 40),
                (byte)(bv == 0 ? 0 : 55 + bv * 40));
        }
        if (idx < 256)
        {
            byte gray = (byte)(8 + (idx - 232) * 10);
            return Color.FromRgb(gray, gray, gray);
        }
        return DefaultFg;
    }

    /// <summary>
    /// Returns the rendered screen as a flat list of coloured spans. Adjacent columns
    /// with identical colours on a row are merged into one <see cref="TerminalSpan"/>;
    /// rows are separated by a newline span.
    /// </summary>
    public List<TerminalSpan> Render()
    {
        // Pre-size: 256 spans is a reasonable starting point for a typical terminal screen
        var spans = new List<TerminalSpan>(256);
        // Each row yields at least one span, and together its spans cover all _cols columns,
        // trailing spaces included. A newline span with default colours sits between rows but not
        // after the last. A row whose first two cells are red and the rest default gives two
        // spans.
        for (int r = 0; r < _rows; r++)
        {
            if (r > 0) spans.Add(new TerminalSpan(Text: "\n", Foreground: DefaultFg, Background: DefaultBg));

            var chars = _chars[r];
            var fgs = _fgColors[r];
            var bgs = _bgColors[r];

            // Group consecutive columns with identical colours on this row
            int i = 0;
            while (i < _cols)
            {
                var fg = fgs[i];
                var bg = bgs[i];
                // j scans forward while both colours match, so a run ends at any change of either
                // colour.
                int j = i + 1;
                while (j < _cols && fgs[j] == fg && bgs[j] == bg) j++;
                spans.Add(new TerminalSpan(Text: new string(chars, i, j - i), Foreground: fg, Background: bg));
                i = j;
            }
        }
        return spans;
    }

    /// <summary>
    /// Arrays are allocated when requested or when a row is missing, and always at the current
    /// _cols width. Otherwise the existing arrays are filled in place, so callers that have shifted
    /// references must first replace shared arrays, as InsertLines and DeleteLines do.
    /// </summary>
    private void ClearRow(int row, bool allocate = false)
    {
        if (allocate || _chars[row] == null)
        {
            _chars[row] = new char[_cols];
            _fgColors[row] = new Color[_cols];
            _bgColors[row] = new Color[_cols];
        }
        Array.Fill(_chars[row], ' ');
        Array.Fill(_fgColors[row], DefaultFg);
        Array.Fill(_bgColors[row], DefaultBg);
    }

    /// <summary>
    /// A missing or non-positive parameter yields the default. So ESC[0A still moves one row, and
    /// ESC[J or ESC[K select mode 0 through a default of 0.
    /// </summary>
    private int P(int idx, int defaultVal = 1)
    {
        if (idx >= _csiParams.Count || _csiParams[idx] <= 0) return defaultVal;
        return _csiParams[idx];
    }
}

/// <summary>
/// One colored slice of the terminal's rendered output. Rows are built as runs of
/// adjacent columns sharing the same foreground/background.
/// </summary>
public readonly record struct TerminalSpan(string Text, Color Foreground, Color Background);

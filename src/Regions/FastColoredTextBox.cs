/*
 * A small line editor that a region hosts: the text lives in a list of lines, with a caret (line
 * and column) and the index of the top visible line. Key presses and key-downs edit that list or
 * move the caret, then scroll just far enough to keep the caret in view. Clicks turn pixels into a
 * line and column through the fixed line height and the measured character width, and the wheel
 * shifts the top line. OnPaint draws from the top line down, with the caret shown only while
 * Parent is focused, so the owner should set Size and Parent before painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SMath.Controls;
using SMath.Drawing;
using SMath.Manager;

namespace Regions.FastColoredTextBoxNS
{
    /// <summary>
    /// A plain multi-line text editor drawn inside a region: typing, caret keys, clicking, wheel scrolling and
    /// optional line numbers, in a fixed-width font. Lines are joined with "\n".
    /// </summary>
    public class FastColoredTextBox
    {
        /// <summary>
        /// Gap in pixels before the text, and between the line-number separator and the text.
        /// </summary>
        private const float TextPadding = 3;
        private static readonly Font TextFont = new Font(FontFamily.GenericMonospace, 10);
        private static readonly StringFormat Format = StringFormat.GenericTypographic;
        private static readonly int LineHeight = TextFont.Height;
        /// <summary>
        /// Static fields start in the order they are written, so TextFont and Format already exist
        /// when MeasureCharWidth reads them.
        /// </summary>
        private static readonly float CharWidth = MeasureCharWidth();

        /// <summary>
        /// Starts with one empty line, and no edit removes the last one, so _lines[_line] is always
        /// valid.
        /// </summary>
        private readonly List<string> _lines = new List<string> { "" };
        /// <summary>
        /// _column may equal the line's length, which puts the caret after the last character.
        /// </summary>
        private int _line, _column, _firstLine;

        public FastColoredTextBox(SessionProfile sessionProfile)
        {
            SessionProfile = sessionProfile;
            BackColor = Color.White;
        }

        public SessionProfile SessionProfile { get; private set; }
        public RegionBase Parent { get; set; }
        public Color BackColor { get; set; }
        public bool ShowLineNumbers { get; set; }
        public Size Size { get; set; }
        public Point Location { get; set; }
        public int Left { get { return Location.X; } }
        public int Top { get { return Location.Y; } }

        /// <summary>The whole text; setting it puts the caret at the start. "\r\n" and "\r" are read as line breaks.</summary>
        public string Text
        {
            get { return string.Join("\n", _lines); }
            set
            {
                _lines.Clear();
                // "\r\n" is replaced first so it gives one break, not two: "a\r\nb\rc" becomes a,
                // b, c. Null or "" gives one empty line.
                _lines.AddRange((value ?? "").Replace("\r\n", "\n").Split('\n', '\r'));
                GoHome();
            }
        }

        /// <summary>
        /// Integer division: a height of 40 with a line height of 15 gives 2. A box shorter than
        /// one line still counts as 1.
        /// </summary>
        private int VisibleLines { get { return Math.Max(1, Size.Height / LineHeight); } }
        /// <summary>
        /// Digits in the highest line number: 9 lines give 1 and 10 lines give 2.
        /// </summary>
        private int Digits { get { return _lines.Count.ToString().Length; } }

        /// <summary>Where the text starts: after the line-number margin, when shown, and a small padding.</summary>
        private float TextLeft { get { return (ShowLineNumbers ? (Digits + 1) * CharWidth : 0) + TextPadding; } }

        public void GoHome()
        {
            _line = _column = _firstLine = 0;
        }

        public void OnKeyPress(KeyPressEventOptions e)
        {
            if (e.KeyChar == '\r')
            {
                // Enter splits the line at the caret: "abc" with the caret at column 1 becomes "a"
                // and "bc", with the caret at the start of "bc".
                string line = _lines[_line];
                _lines[_line] = line.Substring(0, _column);
                _lines.Insert(++_line, line.Substring(_column));
                _column = 0;
            }
            else if (!char.IsControl(e.KeyChar))
                _lines[_line] = _lines[_line].Insert(_column++, e.KeyChar.ToString());
            else
                return;
            // Reached only after an edit; other control characters return earlier without
            // scrolling.
            ScrollToCaret();
        }

        public void OnKeyDown(KeyEventOptions e)
        {
            string line = _lines[_line];
            switch (e.KeyCode)
            {
                case Keys.Back:
                    // Backspace at column 0 joins this line onto the one above: lines "ab" and
                    // "cd" with the caret at (1,0) become "abcd", with the caret at (0,2).
                    if (_column > 0)
                        _lines[_line] = line.Remove(--_column, 1);
                    else if (_line > 0)
                    {
                        _column = _lines[_line - 1].Length;
                        _lines[_line - 1] += line;
                        _lines.RemoveAt(_line--);
                    }
                    break;
                case Keys.Delete:
                    // Delete at the end of a line pulls the next line up onto it.
                    if (_column < line.Length)
                        _lines[_line] = line.Remove(_column, 1);
                    else if (_line < _lines.Count - 1)
                    {
                        _lines[_line] += _lines[_line + 1];
                        _lines.RemoveAt(_line + 1);
                    }
                    break;
                case Keys.Left:
                    // At column 0, Left wraps to the end of the line above.
                    if (_column > 0)
                        _column--;
                    else if (_line > 0)
                        _column = _lines[--_line].Length;
                    break;
                case Keys.Right:
                    if (_column < line.Length)
                        _column++;
                    else if (_line < _lines.Count - 1)
                        MoveTo(_line + 1, 0);
                    break;
                // The column is kept, but MoveTo clamps it to the target line's length, and the
                // line to the first or last.
                case Keys.Up: MoveTo(_line - 1, _column); break;
                case Keys.Down: MoveTo(_line + 1, _column); break;
                case Keys.Home: _column = 0; break;
                case Keys.End: _column = line.Length; break;
                default: return;
            }
            ScrollToCaret();
        }

        public void OnKeyUp(KeyEventOptions e) { }

        /// <summary>Places the caret at the clicked line and column; the point is relative to the box.</summary>
        public void OnMouseDown(MouseEventOptions e)
        {
            // Y is a float, so the division is not integer division. With Y = 32 and a line height
            // of 15, this picks the third visible line. A click left of the text gives a negative
            // column, which MoveTo clamps to 0.
            MoveTo(_firstLine + (int)Math.Floor(e.Y / LineHeight), (int)Math.Round((e.X - TextLeft) / CharWidth));
        }

        public void OnMouseMove(MouseEventOptions e) { }

        public void OnMouseUp(MouseEventOptions e) { }

        /// <summary>Scrolls by three lines per wheel notch (120); a positive delta scrolls up.</summary>
        public void OnMouseWheel(MouseEventOptions e, int delta)
        {
            // Integer math: a delta of 120 moves up 3 lines, and -240 moves down 6. When every
            // line fits, the upper bound is negative and Clamp gives 0.
            _firstLine = Clamp(_firstLine - delta * 3 / 120, 0, _lines.Count - VisibleLines);
        }

        public void OnPaint(PaintEventOptions e)
        {
            RectangleF r = e.ClipRectangle;
            e.Graphics.FillRectangle(new ColorBrush(BackColor), r.X, r.Y, r.Width, r.Height);
            // IGraphics has no text call, so the lines are drawn through the underlying
            // System.Drawing Graphics.
            Graphics g = e.Graphics.Unwrap<Graphics>();
            float textLeft = r.X + TextLeft;
            int count = Math.Min(_lines.Count - _firstLine, (int)Math.Ceiling(r.Height / LineHeight));

            if (ShowLineNumbers)
                e.Graphics.FillRectangle(new ColorBrush(Color.LightGray), textLeft - TextPadding - 1, r.Y, 1, r.Height);
            for (int i = 0; i < count; i++)
            {
                float y = r.Y + i * LineHeight;
                if (ShowLineNumbers)
                {
                    string number = (_firstLine + i + 1).ToString();
                    // Shorter numbers are shifted right by the missing digits, so numbers line up
                    // on the right.
                    g.DrawString(number, TextFont, Brushes.Gray, r.X + (Digits - number.Length) * CharWidth, y, Format);
                }
                g.DrawString(_lines[_firstLine + i], TextFont, Brushes.Black, textLeft, y, Format);
            }

            // The caret is a one-pixel bar, drawn only if its line is among those painted.
            if (Parent != null && Parent.Focused && _line >= _firstLine && _line < _firstLine + count)
                e.Graphics.FillRectangle(new ColorBrush(Color.Black), textLeft + _column * CharWidth, r.Y + (_line - _firstLine) * LineHeight, 1, LineHeight);
        }

        private void MoveTo(int line, int column)
        {
            // The line is clamped first, so the column is checked against the line the caret lands
            // on.
            _line = Clamp(line, 0, _lines.Count - 1);
            _column = Clamp(column, 0, _lines[_line].Length);
        }

        private void ScrollToCaret()
        {
            if (_line < _firstLine)
                _firstLine = _line;
            else if (_line >= _firstLine + VisibleLines)
                _firstLine = _line - VisibleLines + 1;
        }

        /// <summary>Limits a value to min..max; min wins when max is below it.</summary>
        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private static float MeasureCharWidth()
        {
            using (var bitmap = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bitmap))
                return g.MeasureString(new string('M', 10), TextFont, PointF.Empty, Format).Width / 10;
        }
    }
}

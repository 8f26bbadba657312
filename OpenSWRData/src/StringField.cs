using static OpenSWR.Data.TextLayout;

namespace OpenSWR.Data;

/// <summary>
/// The single line text editor every dialog box field is built on: a string of text,
/// a caret, and what the user has selected.
/// </summary>
public sealed class StringField
{
    /// <summary>
    /// A printable character typed with either neither or both of Ctrl and Alt held.
    /// </summary>
    public static bool Typed(char c, bool ctrl, bool alt) => ctrl == alt && Printable(c);

    /// <summary>
    /// A key a field acts on.
    /// </summary>
    public enum Keys
    {
        Home, End, Left, Right, Backspace, Delete, Insert,
    }

    public string Text { get; private set; }

    /// <summary>
    /// The character the caret sits before, or -1 for the end of the text.
    /// </summary>
    public int Caret { get; private set; }

    /// <summary>
    /// The selection, begin and end characters. A negative end is the end of the text.
    /// </summary>
    public int SelectionBegin { get; private set; }
    public int SelectionEnd { get; private set; }

    /// <summary>
    /// The x that is at the left edge of the field. The text scrolls underneath it.
    /// </summary>
    public int Scroll { get; private set; }

    /// <summary>
    /// Typing replaces the character under the caret instead of shifting the rest
    /// along. Insert turns it on and off.
    /// </summary>
    public bool Overwrite { get; private set; }

    /// <summary>
    /// True while the mouse is dragging out a selection.
    /// </summary>
    public bool Selecting { get; private set; }

    private readonly int font;
    private readonly int width;

    /// <summary>
    /// The most characters the field holds, 0 for no limit.
    /// </summary>
    private readonly int limit;

    public StringField(int font, int width, int limit = 0)
    {
        this.font = font;
        this.width = width;
        this.limit = limit;
        Text = "";
        Caret = -1;
        SelectionBegin = -1;
        SelectionEnd = -1;
    }

    public int Font => font;
    public int Width => width;

    /// <summary>
    /// True when there is a non empty selection.
    /// </summary>
    public bool HasSelection => SelectionBegin != SelectionEnd;

    /// <summary>
    /// The selection, normalised: negative ends resolved to the end of the text, and
    /// ordered so that begin comes first.
    /// </summary>
    public (int Min, int Max) Selection
    {
        get
        {
            int b = SelectionBegin < 0 ? 0 : Math.Min(SelectionBegin, Text.Length);
            int e = SelectionEnd < 0 ? Text.Length : Math.Min(SelectionEnd, Text.Length);
            return (Math.Min(b, e), Math.Max(b, e));
        }
    }

    /// <summary>
    /// The x of character <paramref name="n"/> in field space, unscrolled.
    /// </summary>
    public int X(int n) =>
        TextWidth(font, Text[..Math.Clamp(n, 0, Text.Length)]);

    /// <summary>
    /// The x of the caret in field space.
    /// </summary>
    public int CaretX => X(At) - Scroll;

    /// <summary>
    /// Caret uses -1 for the end of the text, so this turns it into a real index for measuring.
    /// </summary>
    private int At => Caret < 0 ? Text.Length : Caret;

    /// <summary>
    /// Puts the caret back where it should be after the text or the width changes.
    /// </summary>
    private void Rescroll() => Scroll = FieldScroll(Scroll, X(At), width);

    private void ClearSelection() => SelectionBegin = SelectionEnd = -1;

    /// <summary>
    /// Replaces the text outright. Cut to the limit rather than refused.
    /// </summary>
    public void SetText(string text)
    {
        // The text is cut to limit characters, as many as Type allows. With a limit of 8, an
        // 8-character string is kept whole.
        Text = limit > 0 && text.Length > limit ? text[..limit] : text;
        Caret = -1;
        Rescroll();
    }

    /// <summary>
    /// Empties it.
    /// </summary>
    public void Clear()
    {
        Text = "";
        Caret = -1;
        // Scroll is zeroed before rescrolling so an empty field always starts at the left edge.
        Scroll = 0;
        Rescroll();
    }

    /// <summary>
    /// Resolves a selection extended off the end of the text down to the text.
    /// </summary>
    private void FixUp()
    {
        // Once a selection has a begin, an open end of -1 is fixed to the current length, so later
        // edits treat it as a position.
        if (SelectionBegin >= 0 && SelectionEnd == -1) SelectionEnd = Text.Length;
    }

    private void Delete(int from, int to)
    {
        if (from >= 0 && from < to && to <= Text.Length) Text = Text.Remove(from, to - from);
    }

    private void DeleteSelection()
    {
        int b = SelectionBegin, e = SelectionEnd;
        if (b == e) return;
        // Either end may be -1, meaning the end of the text. The caret goes to the lower end of
        // what was removed, or to the end of the text.
        if (b == -1 && e >= 0) { Delete(e, Text.Length); Caret = e; }
        else if (e == -1 && b >= 0) { Delete(b, Text.Length); Caret = -1; }
        else { Delete(Math.Min(b, e), Math.Max(b, e)); Caret = Math.Min(b, e); }
        ClearSelection();
    }

    /// <summary>
    /// A character that is typed rather than a control character.
    /// </summary>
    private static bool Printable(char c) =>
        !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format;

    /// <summary>
    /// A character that separates words.
    /// </summary>
    private static bool Separator(char c) =>
        char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c);

    /// <summary>
    /// Inserts a character at the caret, replacing the selection if there is one.
    /// </summary>
    /// <returns>True when the text changed.</returns>
    public bool Type(char c)
    {
        // The selection is fixed up before the printable check, so a refused character can still
        // resolve an open end.
        FixUp();
        if (!Printable(c)) return false;

        Selecting = false;
        if (HasSelection) DeleteSelection();
        else if (Overwrite && Caret >= 0 && Caret < Text.Length) Text = Text.Remove(Caret, 1);

        if (Caret < 0) Caret = Text.Length;
        // At the limit the typed character is dropped, but the method still returns true after any
        // deletion above.
        if (limit == 0 || Text.Length < limit) Text = Text.Insert(Caret++, c.ToString());

        Rescroll();
        return true;
    }

    /// <summary>
    /// Applies a key the field acts on.
    /// </summary>
    /// <returns>True when the text changed.</returns>
    public bool Key(Keys key, bool shift)
    {
        FixUp();
        bool changed = false;
        // at keeps the raw caret, so -1 still means the end of the text in the cases below.
        int at = Caret;

        switch (key)
        {
            case Keys.Insert:
                // Not an edit, so the text did not change.
                Overwrite = !Overwrite;
                return false;

            case Keys.Backspace:
                if (HasSelection)
                {
                    DeleteSelection();
                    changed = true;
                }
                else if (at > 0)
                {
                    Text = Text.Remove(at - 1, 1);
                    Caret = at - 1;
                    changed = true;
                }
                else if (at < 0)
                {
                    // With the caret at the end, Backspace cuts the last character. It reports a
                    // change even on empty text.
                    if (Text.Length > 0) Text = Text[..^1];
                    changed = true;
                }
                break;

            case Keys.Delete:
                if (HasSelection)
                {
                    DeleteSelection();
                    changed = true;
                }
                else if (at >= 0)
                {
                    if (at < Text.Length) Text = Text.Remove(at, 1);
                    // Delete with the caret at the end does nothing. With a caret at the length,
                    // it reports a change without one.
                    changed = true;
                }
                break;

            case Keys.Home:
                if (shift) { if (At > 0) { int keep = At; SelectionBegin = 0; SelectionEnd = keep; } }
                else ClearSelection();
                Caret = 0;
                break;

            case Keys.End:
                if (shift) { if (At < Text.Length) { int keep = At, end = Text.Length; SelectionBegin = keep; SelectionEnd = end; } }
                else ClearSelection();
                Caret = Text.Length;
                break;

            case Keys.Left:
                // From the end of the text, Left lands before the last character. On empty text
                // that gives -1, the end again.
                Caret = at >= 1 ? at - 1 : (at < 0 ? Text.Length - 1 : 0);
                if (shift) ShiftLeft(Caret);
                else ClearSelection();
                break;

            case Keys.Right:
                // A caret at -1 is left at -1 by Right.
                Caret = at >= 0 && at < Text.Length ? at + 1 : at;
                if (shift) ShiftRight(Caret);
                else ClearSelection();
                break;
        }

        Rescroll();
        return changed;
    }

    /// <summary>
    /// Shifts the selection with the caret moved to <paramref name="c"/>, the way a
    /// field does: the end the caret is on is the one that moves.
    /// </summary>
    private void ShiftLeft(int c)
    {
        int b = SelectionBegin, e = SelectionEnd;
        // If the caret stepped off the begin, the begin follows it. If it stepped off the end, the
        // end follows, and a selection that shrinks to nothing is cleared.
        if (c == b - 1) SelectionBegin = c;
        else if (c == e - 1)
        {
            SelectionEnd = c;
            if (c == b) ClearSelection();
        }
        else if (b == e) { SelectionBegin = c; SelectionEnd = c + 1; }
    }

    private void ShiftRight(int c)
    {
        int b = SelectionBegin, e = SelectionEnd;
        // This mirrors ShiftLeft with the ends swapped.
        if (c == e + 1) SelectionEnd = c;
        else if (c == b + 1)
        {
            SelectionBegin = c;
            if (c == e) ClearSelection();
        }
        else if (b == e) { SelectionBegin = c - 1; SelectionEnd = c; }
    }

    /// <summary>
    /// The character under <paramref name="x"/> in field space.
    /// </summary>
    public int Hit(float x) => FieldHit(font, Text, x + Scroll);

    /// <summary>
    /// A mouse button went down over the field.
    /// </summary>
    public void MouseDown(float x)
    {
        int h = Hit(x);
        // Pressing the mouse starts an empty selection anchored at the hit character. Dragging
        // then moves only the end.
        SelectionBegin = SelectionEnd = h;
        Caret = h;
        Selecting = true;
        Rescroll();
    }

    /// <summary>
    /// The mouse moved, with the button down or not.
    /// </summary>
    public void MouseMove(float x, bool button)
    {
        if (!Selecting) return;
        if (button)
        {
            Caret = SelectionEnd = Hit(x);
            Rescroll();
        }
        else
        {
            // The button came up outside the field: stop rather than leave a
            // selection going.
            Selecting = false;
            ClearSelection();
        }
    }

    public void MouseUp() => Selecting = false;

    /// <summary>
    /// The field got keyboard focus again: put the caret back in view.
    /// </summary>
    public void Focus() => Rescroll();

    /// <summary>
    /// The word around the caret is selected.
    /// </summary>
    public void DoubleClick()
    {
        int at = At;
        int from = 0;
        int to = Text.Length;

        for (int i = 0; i < Text.Length; i++)
        {
            bool s = Separator(Text[i]);
            // from is the last word start at or before the caret, and to is one past the first
            // separator after it. The selection therefore takes in that trailing separator.
            if (!s && i <= at && (i == 0 || Separator(Text[i - 1]))) from = i;
            else if (s && i > at) { to = i + 1; break; }
        }

        (SelectionBegin, SelectionEnd, Caret) = (from, to, to);
        Rescroll();
    }

    /// <summary>
    /// The rate the caret flashes at, in milliseconds. 0 stops it flashing.
    /// </summary>
    public static int BlinkTime()
    {
        if (!OperatingSystem.IsWindows()) return 530;
        try
        {
            var t = GetCaretBlinkTime();
            // A result of 0 falls back to 530 ms, and uint.MaxValue, meaning no blinking, maps to
            // 0.
            return t == 0 ? 530 : t == uint.MaxValue ? 0 : (int)t;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return 530;
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetCaretBlinkTime();
}

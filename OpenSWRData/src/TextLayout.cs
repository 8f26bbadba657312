namespace OpenSWR.Data;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Text preparation and measurement: the layout behind text, buttons, combo boxes, list boxes, menus, tabs and tool bars.
/// Widths come from GDI glyph metrics on Windows, otherwise from <see cref="Fallback"/>.
/// </summary>
public static class TextLayout
{
    /// <summary>The system font, measured from GDI's stock system font.</summary>
    public const int SystemFont = 14;

    /// <summary>
    /// (height, weight, ppem, line height, ascent) per font - widths are GDI, measured by <see cref="GdiText"/>.
    /// </summary>
    private static readonly (int Height, int Weight, int Ppem, int LineHeight, int Ascent)[] FontTable =
    [
        (16, 400, 13, 16, 13), (16, 700, 13, 16, 13), (14, 700, 11, 14, 11),
        (8, 400, 7, 8, 6), (16, 400, 13, 16, 13), (16, 700, 13, 16, 13),
        (18, 400, 16, 18, 15), (18, 700, 15, 18, 14),
        (12, 400, 9, 12, 9), (12, 400, 9, 12, 9),
        (14, 400, 11, 14, 11),
        (24, 400, 21, 24, 19), (30, 400, 25, 28, 23),
        (12, 900, 10, 12, 10),
        (16, 700, 13, 16, 13)
    ];

    private static readonly Dictionary<int, (int[] Advance, int Average)?> Metrics = [];

    /// <summary>Advance for a character that has no GDI metrics.</summary>
    public static Func<int, char, int>? Fallback { get; set; }

    /// <summary>The drawn characters of text: '&amp;' underlines the next character, '&amp;&amp;' is a literal ampersand.</summary>
    public static List<(char C, bool Underline)> Prefixed(string text)
    {
        var drawn = new List<(char C, bool Underline)>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '&')
                drawn.Add((text[i], false));
            else if (++i < text.Length)
                drawn.Add((text[i], text[i] != '&'));
        }
        return drawn;
    }

    /// <summary>The string with GDI '&amp;' accelerator prefixes removed.</summary>
    public static string Unprefixed(string text) => string.Concat(Prefixed(text).Select(c => c.C));

    /// <summary>Tooltip text as GDI shows it: '&amp;&amp;' is a literal ampersand, single accelerators are removed.</summary>
    public static string Tooltip(string text) =>
        text.Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&");

    /// <summary>On-screen width of <paramref name="text"/>; <paramref name="noPrefix"/> measures it as given (DT_NOPREFIX).</summary>
    public static int DrawnWidth(int font, string text, bool noPrefix = false) => TextWidth(font, noPrefix ? text : Unprefixed(text));

    /// <summary>Em size in pixels of a font.</summary>
    public static int Ppem(int font) => FontTable[font].Ppem;

    /// <summary>Line pitch in pixels of a font (line breaks, field rows).</summary>
    public static int LineHeight(int font) => FontTable[font].LineHeight;

    /// <summary>Ascent in pixels of a font (baseline within a line).</summary>
    public static int Ascent(int font) => FontTable[font].Ascent;

    /// <summary>GDI cell height of a font.</summary>
    public static int Height(int font) => FontTable[font].Height;

    /// <summary>GDI weight of a font (700 = bold).</summary>
    public static int Weight(int font) => FontTable[font].Weight;

    /// <summary>Per-character GDI advance widths, code 32..255, cached per font.</summary>
    private static (int[] Advance, int Average)? Gdi(int font)
    {
        // The cache is shared across threads; measuring inside the lock keeps two threads from
        // creating the same font.
        lock (Metrics)
        {
            if (!Metrics.TryGetValue(font, out var metrics))
                Metrics[font] = metrics = GdiText.Measure(FontTable[font].Height, FontTable[font].Weight, font == SystemFont);
            return metrics;
        }
    }

    /// <summary>Advance in pixels of one character (GDI character metrics, else the fallback, else 0).</summary>
    public static int Advance(int font, char c)
    {
        // Only codes 32..255 have GDI widths; control and higher characters always go to the
        // fallback, or width 0 when none is set.
        var gdi = c is >= (char)32 and <= (char)255 ? Gdi(font) : null;
        return gdi is { } m ? m.Advance[c - 32] : Fallback?.Invoke(font, c) ?? 0;
    }

    /// <summary>GDI tmAveCharWidth - the average lower-case width normally used for layout.</summary>
    public static int AverageCharWidth(int font) => Gdi(font) is { } m ? m.Average : Advance(font, 'x');

    /// <summary>Width in pixels of text, the sum of its character advances.</summary>
    public static int TextWidth(int font, string text)
    {
        var width = 0;
        foreach (var c in text)
            width += Advance(font, c);
        return width;
    }

    /// <summary>
    /// GDI DT_WORDBREAK lines: hard breaks first, then greedy words, never splitting or trimming a word - with a
    /// trailing space kept when a broken line ends in a dangling '&amp;' prefix.
    /// </summary>
    public static List<string> Lines(int font, string text, int width = -1, bool noPrefix = false, bool keepBreak = true)
    {
        var lines = new List<string>();
        foreach (var source in text.Replace("\r", "").Split('\n'))
        {
            // A negative width turns wrapping off: each hard line is kept whole, with its spaces
            // as they are.
            if (width < 0)
            {
                lines.Add(source);
                continue;
            }
            var line = "";
            foreach (var word in source.Split(' '))
            {
                var merged = line == "" ? word : line + " " + word;
                // The first word on a line is never broken off, so a word wider than the width
                // stands alone on an overflowing line.
                if (line != "" && DrawnWidth(font, merged, noPrefix) > width)
                {
                    // An odd count of trailing '&' means the last one would prefix the line break;
                    // the added space gives it a character to underline instead of dropping it. An
                    // even count is only literal ampersands.
                    lines.Add(keepBreak && !noPrefix && ((line.Length - line.TrimEnd('&').Length) % 2 == 1) ? line + " " : line);
                    line = word;
                }
                else
                    line = merged;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The placed glyphs of text in a rect - GDI draw behavior the UI canvas replays verbatim.</summary>
    public static List<Glyph> Glyphs(float left, float top, float width, float height, string text, int font, TextFormat format)
    {
        var glyphs = new List<Glyph>();
        var pitch = LineHeight(font);
        var singleLine = format.SingleLine;
        var clip = !format.NoClip;
        var noPrefix = format.NoPrefix;
        // Centered or right-aligned text drops the trailing space that would mark a dangling
        // prefix, since that space would shift the line.
        var lines = !singleLine ? Lines(font, text, format.WordBreak ? (int)width : -1, noPrefix, !format.Center && !format.Right) : [text.Replace("\r", "").Replace("\n", "")];
        var top2 = top;
        var right = left + width;
        if (singleLine && format.VCenter)
            top2 += (int)(height - pitch) / 2;
        else if (singleLine && format.Bottom)
            top2 = top + height - pitch;
        foreach (var line in lines)
        {
            // Clipped text stops at the first line whose top is at or below the rect bottom; a
            // line that starts inside is kept whole.
            if (clip && top2 >= top + height)
                break;
            var drawn = noPrefix ? line.Select(c => (C: c, Underline: false)).ToList() : Prefixed(line);
            var lineWidth = drawn.Sum(c => Advance(font, c.C));
            var x = format.Center ? left + (int)(width - lineWidth) / 2 : format.Right ? right - lineWidth : left;
            foreach (var (c, underline) in drawn)
            {
                var advance = Advance(font, c);
                // Plain spaces place no glyph but still advance the pen. An underlined space is
                // kept so its underline is drawn. When clipping, a glyph must lie fully inside the
                // horizontal bounds.
                if ((c != ' ' || underline) && (!clip || (x >= left && x + advance <= right)))
                    glyphs.Add(new Glyph(x, top2, c, advance, underline));
                x += advance;
            }
            top2 += pitch;
        }
        return glyphs;
    }

    /// <summary>
    /// Bounds and format of a text item: items without a fixed width take the widest line (centered text becomes
    /// left-aligned, one pixel wider on each side), items without a fixed height take their line count, unclipped
    /// items draw with no clip. Single-line text measures as one line with its line breaks removed.
    /// </summary>
    public static (float Left, float Top, float Width, float Height, TextFormat Format) TextItem(float left, float top, float width, float height, string text, int font, TextFormat format, TextItemSize size)
    {
        var singleLine = format.SingleLine;
        var noPrefix = format.NoPrefix;
        // Wrapping needs a fixed width; otherwise the lines are the hard lines and set the width.
        var lines = !singleLine ? Lines(font, text, format.WordBreak && size.FixedWidth ? (int)width : -1, noPrefix) : [text.Replace("\r", "").Replace("\n", "")];
        if (!size.FixedWidth)
        {
            width = lines.Count == 0 ? 0 : lines.Max(l => DrawnWidth(font, l, noPrefix));
            if (format.Center)
            {
                format = format with { Center = false };
                // Centered text that sizes itself becomes left-aligned in a rect one pixel wider
                // on each side.
                left -= 1;
                width += 2;
            }
        }
        if (!size.FixedHeight)
            height = lines.Count * LineHeight(font);
        if (!size.Clipped)
            format = format with { NoClip = true };
        return (left, top, width, height, format);
    }

    /// <summary>
    /// List row text rect: shifted by the offset and padded per alignment; word-wrapped cells draw with no clip.
    /// </summary>
    public static (float Left, float Top, float Width, float Height, TextFormat Format) CellText(float left, float top, float width, float height, TextFormat format, float offset = 1)
    {
        left += offset;
        // Padding by alignment: centered 2 and 2, right 3 on the left, left 3 on the right.
        // Example: width 100 and left text gives 97.
        var (padLeft, padRight) = format.Center ? (2, 2) : format.Right ? (3, 0) : (0, 3);
        var nudge = left + padLeft;
        var y = top;
        var resized = width - padLeft - padRight;
        var f = height;
        return (nudge, y, resized, f, format.WordBreak ? format with { NoClip = true } : format);
    }

    /// <summary>
    /// Lay-out of a multi-line scroll box: the placed segments per line, each line's starting character, whether the
    /// text overflows the box, the wrap width used and the number of visible lines.
    /// </summary>
    public sealed record ScrollLayout(List<List<(int X, string Text)>> Lines, List<int> Starts, bool Scrolls, int Width, int Visible);

    /// <summary>Lay out a scroll box's text (see <see cref="ScrollLayout"/>); overflowing text wraps short of the scroll bar.</summary>
    public static ScrollLayout ScrollField(int font, string text, int width, int height, int bar, int start = 0)
    {
        var pitch = LineHeight(font);
        var space = Advance(font, ' ');
        var tab = Math.Max(1, 4 * AverageCharWidth(font));
        text = text.Replace("\r", "");
        // Whether the box scrolls is decided at the full width, and only then does the wrap width
        // shrink by the bar; text that fits only at full width still wraps at the full width.
        var scrolls = Lines(font, text, width).Count * pitch > height;
        var wrap = scrolls ? width - bar : width;
        var lines = new List<List<(int, string)>> { new() };
        var starts = new List<int> { start };
        var x = 0;

        void break_at(int at) { lines.Add([]); starts.Add(at); x = 0; }

        for (var i = Math.Clamp(start, 0, text.Length); i < text.Length;)
        {
            switch (text[i])
            {
                case '\n': break_at(++i); break;
                case ' ': x += space; if (x > wrap) break_at(i + 1); i++; break;
                // Tabs advance to the next multiple of tab measured from x+1, always by at least
                // one pixel. Example: tab 28, x 0 gives 28; x 27 gives 56.
                case '\t': x += 1 + (tab - (x + 1) % tab); if (x > wrap) break_at(i + 1); i++; break;
            }
            if (i >= text.Length)
                break;
            var j = i;
            while (j < text.Length && text[j] is not ('\t' or '\n' or ' '))
                j++;
            while (i < j)
            {
                var segment = text[i..j];
                var segmentWidth = TextWidth(font, segment);
                if (x + segmentWidth <= wrap)
                {
                    lines[^1].Add((x, segment));
                    x += segmentWidth;
                    i = j;
                }
                else if (segmentWidth <= wrap)
                    break_at(i);
                else
                {
                    var prefix = segment;
                    // A word wider than the whole wrap width is cut to the longest prefix that
                    // fits, keeping at least one character so the loop always advances even when a
                    // single glyph is wider than the box.
                    while (prefix.Length > 1 && TextWidth(font, prefix) > wrap)
                        prefix = prefix[..^1];
                    if (x > 0)
                        break_at(i);
                    lines[^1].Add((x, prefix));
                    x += TextWidth(font, prefix);
                    i += prefix.Length;
                }
            }
        }
        // Visible lines round down, so a partial line at the bottom is not counted.
        return new ScrollLayout(lines, starts, scrolls, wrap, height / pitch);
    }

    /// <summary>Pixel offset of the text before a start position and pixel height of the whole text.</summary>
    public static (int First, int Last) ScrollRange(int font, string text, int width, int start)
    {
        text = text.Replace("\r", "");
        var pitch = LineHeight(font);
        // Spaces and tabs right before the start, and one line break, belong to the line before,
        // so they add no extra line to the offset.
        var consumed = text[..Math.Clamp(start, 0, text.Length)].TrimEnd(' ', '\t');
        if (consumed.EndsWith('\n'))
            consumed = consumed[..^1];
        return (consumed.Length == 0 ? 0 : Lines(font, consumed, width).Count * pitch, Lines(font, text, width).Count * pitch);
    }

    /// <summary>
    /// Scroll thumb position of a resumable box started at <paramref name="start"/>, capped so the last page stays full.
    /// </summary>
    public static int ThumbPosition(int font, string text, int width, int height, int start)
    {
        var (first, last) = ScrollRange(font, text, width, start);
        // Capped at the full height minus the box height so the last page stays full; never
        // negative when the text is shorter than the box.
        return Math.Min(first, Math.Max(0, last - height));
    }

    /// <summary>Scroll a resumable box to a scroll bar target - start resume positions are not a guaranteed descending chain.</summary>
    public static void ScrollTo(int font, string text, int width, int height, int bar, int target, ref int top, Stack<int> tops)
    {
        static int At(int font, string text, int width, int height, int bar, int top) =>
            ThumbPosition(font, text, ScrollField(font, text, width, height, bar, top).Width, height, top);
        // Resume starts are not a guaranteed descending chain - retreat past a plateau when the thumb overshoots.
        while (At(font, text, width, height, bar, top) > target && tops.Count > 0)
            top = tops.Pop();
        while (At(font, text, width, height, bar, top) < target)
        {
            var layout = ScrollField(font, text, width, height, bar, top);
            // Stop when the rest of the text fits in the box, when there is no second line, or
            // when the next line would start at the same place, which would otherwise repeat
            // forever.
            if (layout.Lines.Count <= layout.Visible || layout.Starts.Count < 2 || layout.Starts[1] == top)
                break;
            tops.Push(top);
            top = layout.Starts[1];
        }
    }

    /// <summary>Horizontal scroll of a single-line field that keeps the caret position in view.</summary>
    public static int FieldScroll(int scroll, int x, int width) =>
        x - scroll > width - 1 ? x + 1 - width : x - scroll < 0 ? x : scroll;

    /// <summary>The caret position a click lands on - the first character advance crossing the click abscissa.</summary>
    public static int FieldHit(int font, string text, float x)
    {
        if (x <= 0)
            return 0;
        for (var i = 1; i <= text.Length; i++)
            if (TextWidth(font, text[..i]) >= x)
                return i - 1;
        return text.Length;
    }

    /// <summary>GDI text geometry through the host font engine - Win32 <c>CreateFontW</c> + <c>GetTextMetricsW</c>/<c>GetCharWidth32W</c> on Windows.</summary>
    private static class GdiText
    {
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern nint CreateFontW(
            int height, int width, int escapement, int orientation, int weight, uint italic, uint underline, uint strikeOut,
            uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitch, string face);

        [DllImport("gdi32.dll")]
        private static extern nint CreateCompatibleDC(nint dc);

        [DllImport("gdi32.dll")]
        private static extern nint GetStockObject(int i);

        [DllImport("gdi32.dll")]
        private static extern nint SelectObject(nint dc, nint o);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint o);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(nint dc);

        [DllImport("gdi32.dll")]
        private static extern bool GetCharWidth32W(nint dc, uint first, uint last, [Out] int[] widths);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetTextMetricsW(nint dc, out TextMetric metrics);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TextMetric
        {
            public int Height, Ascent, Descent, InternalLeading, ExternalLeading, AveCharWidth, MaxCharWidth, Weight, Overhang,
                DigitizedAspectX, DigitizedAspectY;
            /// <summary>
            /// Characters are two bytes wide in the W form of TEXTMETRIC, so the layout matches
            /// GetTextMetricsW.
            /// </summary>
            public char FirstChar, LastChar, DefaultChar, BreakChar;
            public byte Italic, Underlined, StruckOut, PitchAndFamily, FontCharSet;
        }

        private const int StockSystemFont = 13; // GDI SYSTEM_FONT
        private const int ProofQuality = 2;     // GDI PROOF_QUALITY

        /// <summary>
        /// Per-character advance widths (<c>GetCharWidth32W</c>, code 32..255) plus the font's average character width,
        /// from the stock system font or an Arial font of the given height and weight; null off Windows or on failure.
        /// </summary>
        public static (int[] Advance, int Average)? Measure(int height, int weight, bool stock = false)
        {
            if (!OperatingSystem.IsWindows())
                return null;
            try
            {
                var dc = CreateCompatibleDC(0);
                var font = stock ? GetStockObject(StockSystemFont) : CreateFontW(height, 0, 0, 0, weight, default, default, default, default, default, default, ProofQuality, 0, "Arial");
                var previous = SelectObject(dc, font);
                // One entry per code 32..255; Advance indexes it with c - 32.
                var widths = new int[256 - 32];
                var tm = default(TextMetric);
                var ok = GetCharWidth32W(dc, 32, 255, widths) && GetTextMetricsW(dc, out tm);
                // The previous object is selected back before the font is deleted, since GDI does
                // not delete an object that is still selected into a DC.
                SelectObject(dc, previous);
                // Stock objects belong to the system and are never deleted.
                if (!stock)
                    DeleteObject(font);
                DeleteDC(dc);
                return ok ? (widths, tm.AveCharWidth) : null;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return null; // host without the font engine
            }
        }
    }

    /// <summary>
    /// One placed glyph of <see cref="Glyphs"/> -
    /// <see cref="X"/>/<see cref="Y"/> are its pen position (already advanced for preceding glyphs), <see cref="Advance"/>
    /// its GDI width - clipping already applied.
    /// </summary>
    public readonly record struct Glyph(float X, float Y, char C, int Advance, bool Underline = false);
}

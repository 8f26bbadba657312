namespace OpenSWR.Data;

/// <summary>
/// The formatting the engine passes Win32 window text drawing. These are Win32's own
/// values, kept as the one description of how a piece of text is laid out.
/// </summary>
public readonly record struct TextFormat
{
    public bool Center { get; init; }
    public bool Right { get; init; }
    public bool VCenter { get; init; }
    public bool Bottom { get; init; }
    public bool WordBreak { get; init; }
    public bool SingleLine { get; init; }
    public bool NoClip { get; init; }
    public bool NoPrefix { get; init; }

    /// <summary>
    /// A default TextFormat has every flag off, so Win32 gives 0, which is top-left alignment.
    /// </summary>
    public static readonly TextFormat TopLeft = new();
    public static readonly TextFormat Centred = new() { Center = true };
    public static readonly TextFormat Wrap = new() { WordBreak = true };
    public static readonly TextFormat CentredWrap = new() { Center = true, WordBreak = true };
    public static readonly TextFormat Row = new() { SingleLine = true, VCenter = true };
    public static readonly TextFormat CentredRow = new() { Center = true, SingleLine = true, VCenter = true };

    /// <summary>
    /// These are Win32 DrawText flags: DT_CENTER 0x01, DT_RIGHT 0x02, DT_VCENTER 0x04, DT_BOTTOM
    /// 0x08, DT_WORDBREAK 0x10, DT_SINGLELINE 0x20, DT_NOCLIP 0x100 and DT_NOPREFIX 0x800. Vertical
    /// centring and bottom alignment only take effect together with SingleLine. CentredRow gives
    /// 0x01 | 0x04 | 0x20 = 0x25.
    /// </summary>
    public int Win32 =>
        (Center ? 0x01 : 0) |
        (Right ? 0x02 : 0) |
        (VCenter ? 0x04 : 0) |
        (Bottom ? 0x08 : 0) |
        (WordBreak ? 0x10 : 0) |
        (SingleLine ? 0x20 : 0) |
        (NoClip ? 0x100 : 0) |
        (NoPrefix ? 0x800 : 0);
}

/// <summary>
/// How a list item is fitted: whether its width and height are fixed, and whether it
/// is clipped.
/// </summary>
public readonly record struct TextItemSize(
    bool FixedWidth = false,
    bool FixedHeight = false,
    bool Clipped = false)
{
    /// <summary>
    /// Fixed width and height, clipped.
    /// </summary>
    public static readonly TextItemSize FixedClipped = new(true, true, true);
    /// <summary>
    /// Fixed size, but not clipped.
    /// </summary>
    public static readonly TextItemSize Fixed = new(true, true, false);
}

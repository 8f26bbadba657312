/*
 * Builds a two-level filter menu for GameMenu from a static table of group rows, each with
 * optional sub-rows, picking each entry's image by side. Create turns the table into entries and
 * passes Layout to GameMenu as the function that places a list of entries. Titles, AltModes and
 * Legend are public lookups keyed by the same mode numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;

/// <summary>Game Filter clause picker: each group row opens its sub-filter rows, with images
/// chosen by side. 240px wide, 160 when the row for mode 128 is shown; rows advance 22px.</summary>
public static class FilterPicker
{
    /// <summary>
    /// Mode becomes the entry id, Label is a string id read through Assets.Stra, A is the image for
    /// side one and E the image for the other side, and Sub holds child rows.
    /// </summary>
    private record Row(int Mode, int Label, ushort A, ushort E, Row[]? Sub = null);
    /// <summary>
    /// The mode-128 row has image 0 and no sub-rows, so Layout measures it with image 10115.
    /// </summary>
    private static readonly Row[] Rows = {
        new(16, 5632, 10110, 10119, new Row[] {
            new(17, 5653, 10110, 10119), new(18, 5654, 11608, 11609)}),
        new(32, 5633, 10111, 10120, new Row[] {
            new(33, 5655, 10111, 10120), new(34, 5656, 11613, 11614)}),
        new(64, 5634, 10112, 10121, new Row[] {
            new(67, 5661, 10138, 10121), new(68, 5662, 10140, 10127)}),
        new(80, 5637, 10113, 10122, new Row[] {
            new(81, 5638, 10134, 10134), new(82, 5639, 10135, 10135), new(83, 5640, 10136, 10136),
            new(84, 5641, 10137, 10137)}),
        new(96, 5642, 10114, 10123, new Row[] {
            new(98, 5644, 10131, 10131), new(101, 5660, 10131, 10131), new(99, 5645, 10132, 10132),
            new(102, 5659, 10132, 10132), new(100, 5646, 10133, 10133), new(103, 5658, 10133, 10133)}),
        new(112, 5647, 10115, 10124, new Row[] {
            new(117, 5657, 11610, 11610), new(116, 5651, 10143, 10124), new(114, 5649, 10141, 10126),
            new(113, 5648, 10140, 10127), new(115, 5650, 10142, 10142)}),
        new(128, 5652, 0, 0),
    };
    /// <summary>
    /// Fixed heights for sub-levels of 2, 4, 5 or 6 rows; any other count falls back to Layout's
    /// computed height.
    /// </summary>
    private static readonly Dictionary<int, int> SubHeights = new()
    {
        [2] = 55, [4] = 100, [5] = 122, [6] = 142,
    };
    /// <summary>
    /// Recurses through Sub so every nested entry takes the same side's image; a null Sub yields an
    /// empty child list.
    /// </summary>
    private static GameMenu.Entry Entry(Row r, bool sideOne) => new(
        r.Mode, Assets.Stra(r.Label), sideOne ? r.A : r.E, 0, 0, 0, true, false, (r.Sub ?? Array.Empty<Row>()).Select(s => Entry(s, sideOne)).ToList());
    /// <summary>
    /// Throws when the bitmap is absent from STRATEGY.DLL.
    /// </summary>
    private static Vector2 Img(ushort id) => Assets.BitmapSize(id, "STRATEGY.DLL");
    public static readonly Dictionary<int, int> Titles = new()
    {
        [16] = 5653, [17] = 5653, [18] = 5654,
        [32] = 5655, [33] = 5655, [34] = 5656,
        [67] = 5661, [68] = 5662,
        [81] = 5638, [82] = 5639, [83] = 5640, [84] = 5641,
        [97] = 5643, [98] = 5644, [99] = 5645, [100] = 5646, [101] = 5660, [102] = 5659, [103] = 5658,
        [113] = 5648, [114] = 5649, [115] = 5650, [116] = 5651, [117] = 5657,
    };
    public static readonly int[] AltModes = { 17, 18, 33, 34, 67, 68, 101, 102, 103 };
    /// <summary>The legend image for a filter mode, or 0 when it has none.</summary>
    public static int Legend(int mode, bool sideOne) => mode switch
    {
        17 => sideOne ? 10183 : 10184,
        18 => 11600,
        33 => 11601,
        34 => 11602,
        48 => 10201,
        67 => 11603,
        68 => 11604,
        >= 81 and <= 84 => 10188 + mode - 81,
        >= 97 and <= 100 => 10192 + mode - 97,
        >= 101 and <= 103 => 11605 + mode - 101,
        >= 113 and <= 117 => 10196 + mode - 113,
        _ => 0,
    };
    private static GameMenu.Level Layout(List<GameMenu.Entry> rows)
    {
        // Id 128 exists only among the top-level rows, so only that level gets the narrower
        // geometry.
        bool ally = rows.Any(r => r.Id == 128);
        float w = ally ? 160f : 240f;
        float top = ally ? 10f : 7f;
        // Each row is 20px tall at top + 22*i; the pair after the rectangle holds 30 and 30 plus
        // the image width, measured from 10115 when an entry's image is 0.
        var geom = rows.Select((r, i) => (new Rect2(0, top + 22 * i, w, 20),
            30f, 30f + Img(r.Image != 0 ? r.Image : (ushort)10115).X)).ToList();
        // For example, a three-row level without a SubHeights entry gets 7 + 22*3 = 73.
        return new(rows, new(w, ally ? 160f : SubHeights.GetValueOrDefault(rows.Count, (int)(top + 22 * rows.Count))), geom);
    }
    public static GameMenu Create(bool sideOne, Action<int> command)
    {
        var top = Rows.Select(r => Entry(r, sideOne)).ToList();
        // Both the window width and the final image pair depend on the side.
        return new(top, new(sideOne ? 370 : 420, 233), sideOne, command, Layout,
            sideOne ? ((ushort)10117, (ushort)10118) : ((ushort)10128, (ushort)10129));
    }
}

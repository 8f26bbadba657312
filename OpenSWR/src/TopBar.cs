using System;
using Godot;
using OpenSWR.Data;

/// The stats strip along the top of the frame: the day, the speed glyph and the three
/// resource figures, laid out for either side.
public partial class TopBar : Control
{
    public bool SideOne { get; set; } = true;
    /// The figures the strip shows.
    public int Day, Speed, Raw, Refined, Maintenance, Capacity;

    public TopBar()
    {
        Size = new Vector2(640, 40);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        var colour = UiFrame.SideColour(SideOne);
        // The day number's place and the speed glyph's place, per side.
        var iconAt = SideOne ? new Vector2(104, 18) : new Vector2(500, 18);
        var dayAt = SideOne ? new Vector2(167, 20) : new Vector2(561, 20);
        // The day number goes in the first place of the pair and the speed glyph in the second.
        Assets.DrawText(this, new Rect2(iconAt, new Vector2(60, Assets.LineHeight(10))), Day.ToString(),
            10, colour, TextFormat.Row);
        // Speeds outside 0 to 4 are clamped so the glyph number stays in range.
        int speed = Math.Clamp(Speed, 0, 4);
        // Speeds 0 to 3 take consecutive glyphs from a per-side base; speed 4 has its own glyph.
        // For example, side one at speed 2 draws glyph 11582.
        ushort glyph = (ushort)(speed == 4 ? (SideOne ? 11588 : 11589) : (SideOne ? 11580 : 11584) + speed);
        var rect = new Rect2(dayAt, (Vector2)Assets.BitmapSize(glyph, "STRATEGY.DLL"));
        var tex = Assets.Strategy(glyph);
        DrawTextureRect(tex, rect, tile: false);
        DrawLog.Bitmap(this, tex, rect);
        // Above 99,999 of capacity a fixed string replaces the maintenance figure.
        var maintenance = Capacity > 99999 ? Assets.Stra(4866) : Maintenance.ToString();
        // One right-aligned 63 by 17 box per figure, in the order raw, refined, maintenance.
        Vector2[] at = SideOne ? [new(265, 16), new(360, 16), new(457, 16)] : [new(175, 19), new(273, 19), new(371, 19)];
        string[] values = [Raw.ToString(), Refined.ToString(), maintenance];
        for (int i = 0; i < 3; i++)
        {
            Assets.DrawText(this, new Rect2(at[i], new Vector2(63, 17)), values[i], 8, colour,
                new TextFormat { Right = true, VCenter = true, SingleLine = true });
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Godot;
using OpenSWR.Data;
using Environment = System.Environment;

/// <summary>
/// An append-only log of draw calls, one JSON object per line. Diagnostic: off unless the
/// <c>OPENSWR_DRAWLOG</c> environment variable names a file. Rectangles are written as left,
/// top, right, bottom.
/// </summary>
public static class DrawLog
{
    /// <summary>
    /// Out must be initialised before On, because On is derived from it.
    /// </summary>
    static readonly StreamWriter Out = Open();
    public static readonly bool On = Out != null;

    /// What <see cref="Register"/> and <see cref="Tag"/> have said about each texture: its
    /// resource id, its size, the colour-key column (-1: none) and where its pixels came from.
    static readonly Dictionary<Texture2D, (string? Res, Vector2I Size, int Key, string? Src)> Tags = new();

    /// The nodes whose draws are already subscribed, by <see cref="GodotObject.GetInstanceId"/>,
    /// so that none is subscribed twice.
    static readonly HashSet<ulong> Watched = new();

    /// The sequence number of the next line.
    static long _seq;

    /// <summary>
    /// The static constructor runs on first use of DrawLog, so only nodes in the tree by then are
    /// walked. Later ones arrive through NodeAdded.
    /// </summary>
    static DrawLog()
    {
        Hook();
    }

    static StreamWriter? Open()
    {
        string? path = Environment.GetEnvironmentVariable("OPENSWR_DRAWLOG");
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            // An existing file is overwritten and written without a BOM. AutoFlush keeps each line
            // on disk even if the process stops abruptly.
            return new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (Exception e)
        {
            GD.PushError($"OPENSWR_DRAWLOG: cannot open {path}: {e.Message}; draw log off");
            return null;
        }
    }

    /// <summary>
    /// Names a texture the program opened itself as <c>module:type:id</c>, with its size and the
    /// colour-key column (-1: none).
    /// </summary>
    public static void Register(Texture2D t, string module, ushort id, Vector2I size, int key, int type = 2)
    {
        if (!On) return;
        // The module is lower-cased. Module "ABC", type 2, id 5 gives "abc:2:5".
        Tags[t] = ($"{module.ToLowerInvariant()}:{type}:{id}", size, key, null);
    }

    /// <summary>
    /// Names a texture by where its pixels came from.
    /// </summary>
    public static void Tag(Texture2D t, string src, int key = -1)
    {
        if (On) Tags[t] = (null, (Vector2I)t.GetSize(), key, src);
    }

    /// <summary>
    /// Reports a blit of <paramref name="t"/> from <paramref name="src"/> (null: the whole
    /// image) to <paramref name="dst"/> in <paramref name="c"/>'s space, through
    /// <paramref name="xf"/> when given. <paramref name="origin"/> names the source of a
    /// texture that was neither registered nor tagged.
    /// </summary>
    public static void Bitmap(CanvasItem c, Texture2D t, Rect2 dst, Rect2? src = null, Transform2D? xf = null,
        string? origin = null)
    {
        if (!On || t == null) return;
        bool known = Tags.TryGetValue(t, out var found);
        // An untagged texture is measured directly.
        Vector2I size = known ? found.Size : (Vector2I)t.GetSize();
        Rect2 s = src ?? new Rect2(0, 0, size.X, size.Y);
        Rect2 r = Screen(c, dst, xf);
        // Only a texture registered or tagged with a key column of zero or more is logged as a
        // keyed blit.
        bool keyed = known && found.Key >= 0;

        var f = Begin(keyed ? "bm_kblit" : "bm_blit", c);
        f.Append(",\"res\":").Append(found.Res != null ? Json(found.Res) : "null");
        // For a known texture the tagged source is used and origin is ignored, even when the tag
        // has no source.
        if ((known ? found.Src : origin) is string from) f.Append(",\"src\":").Append(Json(from));
        Num(f, "dx", r.Position.X); Num(f, "dy", r.Position.Y);
        Num(f, "dw", r.Size.X);     Num(f, "dh", r.Size.Y);
        Num(f, "sx", s.Position.X); Num(f, "sy", s.Position.Y);
        Num(f, "w", s.Size.X);      Num(f, "h", s.Size.Y);
        if (keyed) Num(f, "key", found.Key);
        End(f);
    }

    /// <summary>
    /// Reports a piece of text: the rectangle it fits, the text, the format flags, the font and
    /// the colour; <paramref name="xf"/> as for <see cref="Bitmap"/>.
    /// </summary>
    public static void Text(CanvasItem c, Rect2 rect, string text, int font, Color colour, TextFormat format,
        Transform2D? xf = null)
    {
        if (!On) return;
        var f = Begin("drawtext", c);
        f.Append(",\"s\":").Append(Json(text)).Append(",\"r\":").Append(Ltrb(Screen(c, rect, xf)));
        f.Append(",\"fmt\":\"0x").Append(format.Win32.ToString("x")).Append("\",\"font\":").Append(font);
        f.Append(",\"c\":\"").Append(Rgb(colour)).Append('"');
        End(f);
    }

    /// <summary>
    /// Reports a string drawn on a baseline at <paramref name="at"/>, measured with
    /// <paramref name="font"/> at <paramref name="size"/>.
    /// </summary>
    public static void String(CanvasItem c, Font font, Vector2 at, string text, int size, Color colour,
        Transform2D? xf = null)
    {
        if (!On) return;
        Text(c, new Rect2(at.X, at.Y - font.GetAscent(size),
            font.GetStringSize(text, HorizontalAlignment.Left, -1, size)), text, -1, colour, default, xf);
    }

    /// <summary>
    /// Reports a solid fill of <paramref name="rect"/> with <paramref name="brush"/>, with no pen;
    /// the alpha is written only when the brush is not opaque.
    /// </summary>
    public static void Fill(CanvasItem c, Rect2 rect, Color brush, Transform2D? xf = null)
    {
        if (!On) return;
        var f = Begin("rectangle", c);
        // The right and bottom edges are written one unit beyond the rectangle's end.
        f.Append(",\"r\":").Append(Ltrb(Screen(c, rect, xf), 1)).Append(",\"brush\":\"").Append(Rgb(brush)).Append("\",\"pen\":null");
        // An opaque brush gets no "a" field.
        if (brush.A < 1) Num(f, "a", brush.A);
        End(f);
    }

    /// <summary>
    /// Reports a thin rectangle as a line: down its left edge when it is at most one pixel wide,
    /// otherwise along its top edge.
    /// </summary>
    public static void Line(CanvasItem c, Rect2 rect, Color pen)
    {
        if (!On) return;
        // A rectangle at most one pixel wide becomes a segment down its left edge, from top to
        // bottom. Any wider rectangle becomes a segment along its top.
        bool horizontal = rect.Size.X <= 1;
        Segment(c, rect.Position,
            horizontal ? new Vector2(rect.Position.X, rect.End.Y) : new Vector2(rect.End.X, rect.Position.Y), pen);
    }

    /// <summary>
    /// Reports a line between two points as a moveto and a lineto.
    /// </summary>
    public static void Segment(CanvasItem c, Vector2 a, Vector2 b, Color pen, Transform2D? xf = null)
    {
        if (!On) return;
        // The optional xf is applied first, then the node's transform to canvas.
        Transform2D t = c.GetGlobalTransformWithCanvas() * (xf ?? Transform2D.Identity);
        var from = Begin("moveto", c);
        Num(from, "x", (t * a).X); Num(from, "y", (t * a).Y);
        End(from);
        var to = Begin("lineto", c);
        Num(to, "x", (t * b).X); Num(to, "y", (t * b).Y);
        to.Append(",\"pen\":\"").Append(Rgb(pen)).Append('"');
        End(to);
    }

    /// Reports a polyline through consecutive points, one <see cref="Segment"/> each.
    public static void Polyline(CanvasItem c, Vector2[] points, Color pen, Transform2D? xf = null)
    {
        if (!On) return;
        // For n points, n-1 segments are logged. With fewer than two points, nothing is logged.
        for (int i = 1; i < points.Length; i++) Segment(c, points[i - 1], points[i], pen, xf);
    }

    /// Frames a rectangle as its four sides.
    public static void Frame(CanvasItem c, Rect2 r, Color pen, Transform2D? xf = null)
    {
        if (!On) return;
        // Five points, with the first repeated, so that the fourth side closes the frame.
        Polyline(c, new[] { r.Position, new Vector2(r.End.X, r.Position.Y), r.End,
            new Vector2(r.Position.X, r.End.Y), r.Position }, pen, xf);
    }

    /// <summary>
    /// Reports a circle by its bounding rectangle, filled with a brush or outlined with a pen;
    /// <paramref name="xf"/> as for <see cref="Bitmap"/>.
    /// </summary>
    public static void Ellipse(CanvasItem c, Vector2 centre, float radius, Color colour, bool filled, Transform2D? xf = null)
    {
        if (!On) return;
        var f = Begin("ellipse", c);
        f.Append(",\"r\":").Append(Ltrb(Screen(c, new Rect2(centre - Vector2.One * radius, Vector2.One * 2 * radius), xf)));
        f.Append(filled ? ",\"brush\":\"" : ",\"pen\":\"").Append(Rgb(colour)).Append('"');
        End(f);
    }

    static Rect2 Screen(CanvasItem c, Rect2 r, Transform2D? xf = null) =>
        c.GetGlobalTransformWithCanvas() * (xf.HasValue ? xf.Value * r : r);

    /// <summary>
    /// Subscribes to the draws of the nodes already in the tree and of every node added later.
    /// </summary>
    static void Hook()
    {
        void Walk(Node n)
        {
            Watch(n);
            foreach (Node child in n.GetChildren()) Walk(child);
        }

        // Without a log, or when the main loop is not a SceneTree, no node is ever watched.
        if (!On || Engine.GetMainLoop() is not SceneTree tree) return;
        tree.NodeAdded += Watch;
        Walk(tree.Root);                 // the nodes that are in the tree already
    }

    static void Watch(Node n)
    {
        // Only these node types are watched. A node already in Watched is skipped, because a node
        // can be reached both by the walk and by NodeAdded.
        if (n is not (Label or Button or LineEdit or RichTextLabel or TextureRect or ColorRect or Sprite2D)
            || !Watched.Add(n.GetInstanceId())) return;
        switch (n) {
        case Label l:      l.Draw += () => Text(l, new Rect2(Vector2.Zero, l.Size), l.Text, -1,
            Tint(l, l.LabelSettings?.FontColor ?? l.GetThemeColor("font_color")), default); break;
        case Button b:     b.Draw += () => Text(b, new Rect2(Vector2.Zero, b.Size), b.Text, -1,
            Tint(b, b.GetThemeColor("font_color")), default); break;
        case LineEdit e:   e.Draw += () => Text(e, new Rect2(Vector2.Zero, e.Size), e.Text, -1,
            Tint(e, e.GetThemeColor("font_color")), default); break;
        case RichTextLabel r: r.Draw += () => Text(r, new Rect2(Vector2.Zero, r.Size), r.GetParsedText(), -1,
            Tint(r, r.GetThemeColor("default_color")), default); break;
        case TextureRect t: t.Draw += () =>
            Bitmap(t, t.Texture, new Rect2(Vector2.Zero, t.Size), null, null, Origin(t)); break;
        // A ColorRect with a material is not logged, since its Color need not be what is drawn.
        case ColorRect c when c.Material != null: break;
        case ColorRect c: c.Draw += () => Fill(c, new Rect2(Vector2.Zero, c.Size), c.Color); break;
        case Sprite2D s: s.Draw += () =>
        {
            Texture2D texture = s.Texture;
            if (texture == null) return;
            Vector2 size = texture.GetSize();
            // A centred sprite is drawn about its position. A 64×32 texture with no offset spans
            // (-32,-16) to (32,16).
            Bitmap(s, texture, new Rect2((s.Centered ? -size / 2 : Vector2.Zero) + s.Offset, size), null, null, Origin(s));
        }; break;
        }
    }

    static Color Tint(CanvasItem c, Color colour)
    {
        // The node's SelfModulate, then its own and every CanvasItem ancestor's Modulate.
        colour *= c.SelfModulate;
        // The loop stops at the first ancestor that is not a CanvasItem.
        for (Node n = c; n is CanvasItem ci; n = n.GetParent()) colour *= ci.Modulate;
        return colour;
    }

    /// <summary>
    /// The parent's type name is used, or the node's own type name when it has no parent.
    /// </summary>
    static string Origin(Node n) => n.GetParent()?.GetType().Name ?? n.GetType().Name;

    /// <summary>
    /// Opens a line: <c>{"seq": n, "ev": "...", "t": ms, "node": "..."</c>, where <c>t</c> is the
    /// milliseconds since the engine started and <c>node</c> the drawing node's type.
    /// </summary>
    static StringBuilder Begin(string ev, CanvasItem c) =>
        new StringBuilder("{\"seq\":").Append(_seq++)
            .Append(",\"ev\":\"").Append(ev).Append("\",\"t\":").Append(Time.GetTicksMsec()).Append(",\"node\":").Append(Json(c.GetType().Name));

    /// <summary>Closes a line and writes it.</summary>
    static void End(StringBuilder f)
    {
        Out.WriteLine(f.Append('}').ToString());
    }

    static void Num(StringBuilder f, string name, float v) =>
        f.Append(",\"").Append(name).Append("\":").Append(v.ToString(CultureInfo.InvariantCulture));

    static string Ltrb(Rect2 r, int extra = 0) =>
        FormattableString.Invariant($"[{r.Position.X},{r.Position.Y},{r.End.X + extra},{r.End.Y + extra}]");

    /// <summary>
    /// Alpha is dropped. Only Fill writes it separately.
    /// </summary>
    static string Rgb(Color c) => $"{c.R8:x2}{c.G8:x2}{c.B8:x2}";
    /// <summary>
    /// The string is serialised, so quotes and control characters are escaped inside the quoted
    /// value.
    /// </summary>
    static string Json(string s) => System.Text.Json.JsonSerializer.Serialize(s);
}

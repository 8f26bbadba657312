using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using OpenSWR.Data;

/// <summary>
/// The game's assets: bitmaps, sounds, menus, strings and fonts, read straight
/// out of the shipped game's resource modules and cached.
/// </summary>
public static class Assets
{
    /// <summary>The palette index drawn transparent in the bitmaps.</summary>
    public const int ColourKey = 252;

    /// <summary>
    /// Whether a COMMON.DLL bitmap is drawn whole, without the key colour.
    /// </summary>
    private static bool Opaque(ushort id) => id switch
    {
        >= 10017 and <= 10019 or >= 10043 and <= 10045 or >= 10052 and <= 10057 or 20001 or 20002 => true,
        _ => false,
    };

    /// <summary>Where the shipped game's files are.</summary>
    public static string GameDir { get; set; } = "";

    private static readonly List<AudioStreamPlayer> Players = [];

    /// <summary>The loaded resource modules, by file name.</summary>
    private static readonly Dictionary<string, PeResources> Modules = [];

    private static readonly Dictionary<(string Module, ushort Id), Texture2D> Bitmaps = [];
    private static readonly Dictionary<(string Module, ushort Id), Vector2I> Sizes = [];
    private static readonly Dictionary<(string Module, ushort Id), AudioStream?> Waves = [];

    /// <summary>The modules' RT_STRING tables, per module.</summary>
    private static readonly Dictionary<string, Dictionary<int, string>> Strings = [];

    /// <summary>Fonts by index.</summary>
    private static readonly Dictionary<int, Font> Fonts = [];

    /// <summary>Bitmaps that may not be there.</summary>
    private static readonly Dictionary<(string Module, ushort Id), Texture2D?> Optional = [];

    /// <summary>Bitmaps as indices rather than colours.</summary>
    private static readonly Dictionary<(string Module, ushort Id), IndexedBitmap?> IndexedBitmaps = [];

    /// <summary>
    /// The pictures in the EData folder, keyed by the picture's id.
    /// </summary>
    private static readonly Dictionary<int, Texture2D?> EDataPictures = [];

    /// <summary>A resource module of the game, loaded once.</summary>
    public static PeResources Module(string name) =>
        Modules.TryGetValue(name, out var hit) ? hit : Modules[name] = PeResources.Load(Path.Combine(GameDir, name));

    /// <summary>A module's RT_BITMAP as a texture; throws when the module has none with that id.</summary>
    public static Texture2D Bitmap(ushort id, string module = "COMMON.DLL")
    {
        if (Bitmaps.TryGetValue((module, id), out var hit)) return hit;
        var r = Module(module).Find(ResId.Bitmap, (ResId)id) ?? throw new FileNotFoundException($"Bitmap {id} not in {module}.");
        var b = IndexedBitmap.FromDib(r.Data.Span);
        Sizes[(module, id)] = new Vector2I(b.Width, b.Height);
        // The opaque list holds COMMON.DLL ids only; the same id in any other module keeps the key
        // colour.
        var opaque = module == "COMMON.DLL" && Opaque(id);
        var image = Image.CreateFromData(b.Width, b.Height, false,
            Image.Format.Rgba8, IndexedBitmap.ToRgba(b.Pixels, b.Palette, opaque ? -1 : ColourKey));
        // The texture is cached before DrawLog sees it, so a later call for the same module and id
        // returns this same instance.
        var tex = Bitmaps[(module, id)] = ImageTexture.CreateFromImage(image);
        DrawLog.Register(tex, module, id, Sizes[(module, id)], opaque ? -1 : ColourKey, 2);
        return tex;
    }

    public static Texture2D? EData(int id)
    {
        if (EDataPictures.TryGetValue(id, out var hit)) return hit;
        // The file name comes from ENCYBMAP.DLL's string table under the same id; ids outside
        // 1..65535 can't be resource ids and get no name.
        var file = id > 0 && id <= ushort.MaxValue ? Text("ENCYBMAP.DLL", id) : "";
        var path = Path.Combine(GameDir, "EData", file);
        // A missing picture is cached as null too, so the string lookup and file check run once
        // per id.
        if (file.Length == 0 || !File.Exists(path)) return EDataPictures[id] = null;
        // A .bmp file starts with a 14-byte file header that resource bitmaps lack, so it is
        // skipped to reach the DIB that FromDib expects.
        var b = IndexedBitmap.FromDib(File.ReadAllBytes(path).AsSpan(14));
        var tex = ImageTexture.CreateFromImage(Image.CreateFromData(b.Width, b.Height, false,
            Image.Format.Rgba8, IndexedBitmap.ToRgba(b.Pixels, b.Palette, -1)));
        if (DrawLog.On) DrawLog.Tag(tex, "edata:" + file, -1);
        return EDataPictures[id] = tex;
    }

    /// <summary>Bitmap(id, module) when the module has it, else null.</summary>
    public static Texture2D? TryBitmap(ushort id, string module = "COMMON.DLL")
    {
        if (Optional.TryGetValue((module, id), out var hit)) return hit;
        try
        {
            // The Find check keeps the usual miss out of the exception path; the catch still
            // covers a module file that isn't there.
            return Optional[(module, id)] = Module(module).Find(ResId.Bitmap, (ResId)id) is null ? null : Bitmap(id, module);
        }
        catch (FileNotFoundException)
        {
            return Optional[(module, id)] = null;
        }
    }

    /// <summary>The bitmap as an index raster.</summary>
    public static IndexedBitmap? Indexed(ushort id, string module) =>
        IndexedBitmaps.TryGetValue((module, id), out var hit) ? hit :
        IndexedBitmaps[(module, id)] = Module(module).Find(ResId.Bitmap, (ResId)id) is { } r ? IndexedBitmap.FromDib(r.Data.Span) : null;

    /// <summary>An indexed raster's RGBA texture, with <paramref name="key"/> drawn transparent.</summary>
    public static Texture2D Texture(IndexedBitmap b, int key) =>
        ImageTexture.CreateFromImage(Image.CreateFromData(b.Width, b.Height, false,
            Image.Format.Rgba8, IndexedBitmap.ToRgba(b.Pixels, b.Palette, key)));

    public static (Texture2D Texture, Vector2 Size)? ObjectPicture(int id)
    {
        // Resource ids are 16-bit, so anything outside 1..65535 has no picture in either place.
        if (id <= 0 || id > ushort.MaxValue) return null;
        // A STRATEGY.DLL bitmap wins over an EData picture with the same id.
        if (Module("STRATEGY.DLL").Find(ResId.Bitmap, (ResId)(ushort)id) is not null)
            return (Strategy((ushort)id), (Vector2)BitmapSize((ushort)id, "STRATEGY.DLL"));
        return EData(id) is { } p ? (p, p.GetSize()) : null;
    }

    public static Texture2D Strategy(ushort id) => Bitmap(id, "STRATEGY.DLL");

    /// <summary>A bitmap's pixel size, any module's.</summary>
    public static Vector2I BitmapSize(ushort id, string module = "COMMON.DLL")
    {
        // Sizes is only filled by Bitmap, so asking for a size loads and caches the whole texture;
        // a missing bitmap throws here.
        if (!Sizes.ContainsKey((module, id))) Bitmap(id, module);
        return Sizes[(module, id)];
    }

    /// <summary>A module's scroll art: an RT_RCDATA scroll block, decoded.</summary>
    public static ScrollSkin? Skin(ushort id, string module = "STRATEGY.DLL") =>
        Module(module).Find(ResId.RcData, (ResId)id) is { } r ? ScrollSkin.Decode(r.Data.Span) : null;

    /// <summary>A module's RT_RCDATA block, raw.</summary>
    public static byte[]? RcData(int id, string module) =>
        id is > 0 and <= ushort.MaxValue && Module(module).Find(ResId.RcData, (ResId)(ushort)id) is { } r ? r.Data.ToArray() : null;

    /// <summary>A menu popup: RT_RCDATA blocks 256..624 and 32..41 in STRATEGY.DLL.</summary>
    public static MenuItem? Menu(int id) =>
        id is (>= 256 and <= 624) or (>= 32 and <= 41) && Module("STRATEGY.DLL").Find(ResId.RcData, (ResId)(ushort)id) is { } r
            ? MenuItem.Decode(r.Data.Span) : null;

    /// <summary>
    /// The id is cast to ushort unchecked, so an id over 65535 wraps around to a lower resource id.
    /// </summary>
    public static LegendPanel? Legend(int id) =>
        Module("STRATEGY.DLL").Find(ResId.RcData, (ResId)(ushort)id) is { } r ? LegendPanel.Decode(r.Data.Span) : null;

    /// <summary>A run of consecutive COMMON.DLL bitmaps.</summary>
    public static Texture2D[] Frames(ushort first, int count)
    {
        var frames = new Texture2D[count];
        // Ids run on from first, so first 100 with count 3 gives COMMON.DLL bitmaps 100, 101 and
        // 102; a zero count gives an empty array.
        for (var i = 0; i < count; i++) frames[i] = Bitmap((ushort)(first + i));
        return frames;
    }

    /// <summary>A module's WAVE resource, or null when it has none.</summary>
    public static AudioStream? Wave(ushort id, string module = "COMMON.DLL") =>
        Waves.TryGetValue((module, id), out var hit) ? hit :
        Waves[(module, id)] = Module(module).Find(ResId.Wave, (ResId)id) is { } r ? AudioStreamWav.LoadFromBuffer(r.Data.ToArray()) : null;

    /// <summary>The click sound: STRATEGY.DLL's wave 608.</summary>
    public static AudioStream Click => Wave(608, "STRATEGY.DLL")!;

    /// <summary>Plays STRATEGY.DLL's wave <paramref name="id"/> once.</summary>
    public static void PlayStrategy(int id) => PlaySound(Wave((ushort)id, "STRATEGY.DLL"));

    public static void PlaySound(AudioStream? sound)
    {
        // With no live SoundRoot nothing plays and no player is made.
        if (sound is null || SoundRoot is null || !GodotObject.IsInstanceValid(SoundRoot)) return;
        // Players freed along with their parent are dropped before reuse, so a freed node is never
        // touched.
        Players.RemoveAll(p => !GodotObject.IsInstanceValid(p));
        // An idle player is reused; a new one is added only when all are playing, so the pool
        // grows to the most sounds heard at once.
        var player = Players.Find(q => !q.Playing);
        if (player is null)
        {
            // Players go through the "Sound" audio bus.
            player = new AudioStreamPlayer { Bus = "Sound" };
            SoundRoot.AddChild(player);
            Players.Add(player);
        }
        player.Stream = sound;
        player.Play();
    }

    /// <summary>
    /// The node the sound players are added under.
    /// </summary>
    public static Node? SoundRoot { get; set; }

    /// <summary>A string from the module's RT_STRING table, "" when missing - the table is cached per module.</summary>
    public static string Text(string module, int id) =>
        (Strings.TryGetValue(module, out var table) ? table :
            Strings[module] = StringTable.All(Module(module))).GetValueOrDefault(id, "");

    /// <summary>A TEXTCOMM.DLL string.</summary>
    public static string Comm(int id) => Text("TEXTCOMM.DLL", id);

    /// <summary>A TEXTSTRA.DLL string.</summary>
    public static string Stra(int id) => Text("TEXTSTRA.DLL", id);

    /// <summary>
    /// A TEXTSTRA.DLL message with its %1, %2, ... slots filled from
    /// <paramref name="args"/> in order; a slot with no argument is left out.
    /// An argument that is a Func&lt;uint, string&gt; is called with the slot's kind.
    /// </summary>
    public static string Message(int id, params object[] args)
    {
        // The id is cast to ushort unchecked, so an id over 65535 wraps around. A missing block,
        // or one that isn't a message, gives "".
        if (Module("TEXTSTRA.DLL").Find(ResId.RcData, (ResId)(ushort)id) is not { } r ||
            !MessageText.IsMessage(r.Data.Span)) return "";
        var s = new System.Text.StringBuilder();
        foreach (var p in MessageText.Decode(r.Data.Span))
            s.Append(p switch
            {
                MessageLiteral { Text: var t } => t,
                MessagePlaceholder { Slot: var i } when i >= 1 && i <= args.Length =>
                    args[i - 1] is Func<uint, string> f ? f(((MessagePlaceholder)p).Kind) : args[i - 1].ToString(),
                _ => "",
            });
        return s.ToString();
    }

    /// <summary>A side's name for a message slot, by the slot's kind; falls back on the plain name when the kind's string is empty.</summary>
    public static Func<uint, string> Side(bool sideOne) => kind =>
    {
        // Each kind picks a pair of strings, side one's then side two's; kinds 16 to 25 step by
        // two, so kind 18 reads 19844 or 19845. Any other kind reads the plain names at 19792 and
        // 19793.
        var id = kind switch { 2 or 33 => 19808, 4 => 19824, >= 16 and <= 25 => 19840 + 2 * ((int)kind - 16), _ => 19792 };
        var name = Stra(id + (sideOne ? 0 : 1));
        // A kind with an empty string for this side falls back on the plain name.
        return name != "" ? name : Stra(19792 + (sideOne ? 0 : 1));
    };

    public static string Dialog(int id) => Text("REBDLOG.DLL", id);

    /// <summary>Lets the text layout measure characters it has no width for with the game's fonts.</summary>
    static Assets()
    {
        // Set in the static constructor, so it is in place before any Assets member runs. Widths
        // are rounded to whole pixels, since layout works in integers.
        OpenSWR.Data.TextLayout.Fallback = (index, c) =>
            (int)Math.Round(Font(index).GetCharSize(c, FontSize(index)).X);
    }

    /// <summary>
    /// The font size is the layout's ppem, so the drawn glyphs match the widths that layout
    /// measured.
    /// </summary>
    public static int FontSize(int index) => TextLayout.Ppem(index);

    /// <summary>The line pitch of a font.</summary>
    public static int LineHeight(int index) => OpenSWR.Data.TextLayout.LineHeight(index);

    /// <summary>A font's ascent - the pixels above its baseline.</summary>
    public static int Ascent(int index) => OpenSWR.Data.TextLayout.Ascent(index);

    /// <summary>The font at an index: Arial at the layout's weight, capped at bold, with grey antialiasing.</summary>
    public static Font Font(int index) => Fonts.TryGetValue(index, out var hit) ? hit : Fonts[index] = new SystemFont
    {
        FontNames = ["Arial"],
        FontWeight = Math.Min(TextLayout.Weight(index), 700),
        Antialiasing = TextServer.FontAntialiasing.Gray,
        Hinting = TextServer.Hinting.Normal,
        SubpixelPositioning = TextServer.SubpixelPositioning.Disabled,
    };

    /// <summary>A string's width in pixels in the given font.</summary>
    public static int TextWidth(int index, string text) => TextLayout.TextWidth(index, text);

    /// <summary>The string broken into lines - see TextLayout.Lines.</summary>
    public static List<string> Lines(int index, string text, int width = -1) =>
        TextLayout.Lines(index, text, width, false, true);

    /// <summary>The tooltip text for a string - see TextLayout.Tooltip.</summary>
    public static string Tip(string text) => TextLayout.Tooltip(text);

    /// <summary>
    /// Draws text into a rectangle glyph by glyph, as TextLayout places it.
    /// </summary>
    public static void DrawText(CanvasItem canvas, Rect2 rect, string text, int font, Color colour, TextFormat format)
    {
        // DrawLog sees each call before any glyph is drawn.
        DrawLog.Text(canvas, rect, text, font, colour, format);
        var f = Font(font);
        var size = FontSize(font);
        var ascent = Ascent(font);
        foreach (var g in TextLayout.Glyphs(rect.Position.X, rect.Position.Y,
            rect.Size.X, rect.Size.Y, text, font, format))
        {
            // Each glyph is centred in its advance.
            canvas.DrawChar(f, new Vector2(g.X + (g.Advance - f.GetCharSize(g.C, size).X) / 2, g.Y + ascent),
                g.C.ToString(), size, colour);
            // The underline is one pixel tall, one pixel under the baseline, and spans the glyph's
            // full advance.
            if (g.Underline) canvas.DrawRect(new Rect2(g.X, g.Y + ascent + 1, g.Advance, 1), colour);
        }
    }

    /// <summary>Draws a text item, its rectangle and format worked out by TextLayout.TextItem.</summary>
    public static void DrawTextItem(CanvasItem canvas, Rect2 rect, string text, int font, Color colour,
        TextFormat format, TextItemSize size = default)
    {
        var (x, y, w, h, flags) = TextLayout.TextItem(rect.Position.X, rect.Position.Y,
            rect.Size.X, rect.Size.Y, text, font, format, size);
        DrawText(canvas, new Rect2(x, y, w, h), text, font, colour, flags);
    }

    /// <summary>Draws a cell's text, its rectangle and format worked out by TextLayout.CellText.</summary>
    public static void DrawCellText(CanvasItem canvas, Rect2 rect, string text, int font, Color colour,
        TextFormat format, float offset = 1)
    {
        var (x, y, w, h, flags) = TextLayout.CellText(rect.Position.X, rect.Position.Y,
            rect.Size.X, rect.Size.Y, format, offset);
        DrawText(canvas, new Rect2(x, y, w, h), text, font, colour, flags);
    }

    /// <summary>A modal Yes/No question; <paramref name="yes"/> runs on Yes, and the dialog frees itself either way.</summary>
    public static void Confirm(Node parent, string text, Action yes)
    {
        var d = new ConfirmationDialog { DialogText = text, OkButtonText = "Yes", CancelButtonText = "No", Exclusive = true };
        // Yes runs before the dialog is queued for freeing, because the handlers fire in the order
        // they were added.
        d.Confirmed += yes;
        d.Confirmed += d.QueueFree;
        d.Canceled += d.QueueFree;
        parent.AddChild(d);
        // Exclusive makes the dialog modal; it has to be in the tree before PopupCentered can show
        // it.
        d.PopupCentered();
    }
}

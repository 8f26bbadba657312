using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using static OpenSWR.Sim.ScreenViews;

/// <summary>
/// Pictures a mod ships beside the install, and the install's own bitmaps as cached textures.
/// </summary>
public static class ModArt
{
    static readonly Dictionary<string, Texture2D> Textures = new();
    static readonly Dictionary<(uint Family, int Form), Vector2> Boxes = new();
    static readonly Dictionary<(bool Gokres, int Id), Texture2D> Keyed = new();
    static readonly Dictionary<string, (Texture2D Texture, Vector2 Size)?> Composed = new();

    /// <summary>
    /// The picture number carried in a section's string id.
    /// </summary>
    public static int PictureNumber(int stringId) => stringId % 4096;

    /// <summary>
    /// The catalogue reference of the object: a character's, mission's or system's own
    /// definition reference; anything else its type.
    /// </summary>
    public static uint Ref(GameObject o) => o switch
    {
        Character c => c.Definition.Common.Ref,
        Mission m => m.Record.Common.Ref,
        StarSystem s => s.Definition.Common.Ref,
        _ => o.Type,
    };

    /// <summary>
    /// Only the mod textures are dropped; the install boxes, keyed bitmaps and composed layers stay
    /// cached.
    /// </summary>
    public static void Forget() => Textures.Clear();

    /// <summary>The mod's picture for <paramref name="sdRef"/>, or null where the mod has none
    /// or its file cannot be read as an image.</summary>
    public static Texture2D Texture(GameDefinitions d, uint sdRef)
    {
        // An sdRef with no mod picture returns null without touching the cache.
        if (!d.Pictures.TryGetValue(sdRef, out var path)) return null;
        if (Textures.TryGetValue(path, out var t)) return t;
        var image = Image.LoadFromFile(path);
        var tex = image == null || image.IsEmpty() ? null : ImageTexture.CreateFromImage(image);
        if (tex == null)
            GD.PushError($"mod picture '{path}' cannot be read; the install picture is drawn.");
        else if (DrawLog.On)
            DrawLog.Tag(tex, $"mod:{Path.GetFileName(path)}");
        // Unreadable files are cached as null too, so each bad path is read and reported only once
        // until Forget.
        return Textures[path] = tex;
    }

    /// <summary>The texture's size scaled to fit inside <paramref name="box"/>, keeping its
    /// aspect, rounded down.</summary>
    public static Vector2 Fit(Texture2D t, Vector2 box)
    {
        var s = t.GetSize();
        // One factor for both axes keeps the aspect, and it can scale up as well as down. A
        // 200x100 texture in a 37x37 box gets f = 0.185, giving 37x18.5, which floors to 37x18.
        var f = Mathf.Min(box.X / s.X, box.Y / s.Y);
        return (s * f).Floor();
    }

    /// <summary>The mod's picture for <paramref name="sdRef"/>, fitted to the size of the install
    /// picture of the same family and form (string module 240 has none); at its own size where
    /// no such install picture is found; null where the mod has no picture.</summary>
    public static (Texture2D Texture, Vector2 Size)? Picture(GameDefinitions d, uint sdRef, int form)
    {
        var texture = Texture(d, sdRef);
        if (texture == null)
            return null;
        var family = new SdRef(sdRef).Family;
        // The box is looked up once per family and form, and a zero result is cached as well.
        if (!Boxes.TryGetValue((family, form), out var box))
        {
            box = Vector2.Zero;
            // Looked up once per family and form; a zero box means no install picture was found.
            foreach (var (_, _, records) in d.SdFiles)
            foreach (var rec in records)
                if (box == Vector2.Zero && new SdRef(rec.Common.Ref).Family == family
                    && rec.Common.StringModule != 240)
                    if (Install(true, PictureNumber(rec.Common.StringId) + form) is var p && p.HasValue)
                        box = p.Value.Size;
            Boxes[(family, form)] = box;
        }
        // A zero box means no install picture was found, so the texture keeps its own size.
        return (texture, box == Vector2.Zero ? texture.GetSize() : Fit(texture, box));
    }

    /// <summary>An install bitmap from GOKRES.DLL or STRATEGY.DLL as a cached texture with its
    /// size; null where the id is out of range or the module does not have it.</summary>
    public static (Texture2D Texture, Vector2 Size)? Install(bool gokres, int id)
    {
        // This range check makes the ushort casts below lossless.
        if (id <= 0 || id > ushort.MaxValue)
            return null;
        var bitmap = Assets.Indexed((ushort)id, gokres ? "GOKRES.DLL" : "STRATEGY.DLL");
        if (bitmap == null)
            return null;
        // Each module and id pair is turned into a texture and registered with DrawLog only once.
        if (!Keyed.TryGetValue((gokres, id), out var tex))
        {
            Keyed[(gokres, id)] = tex = Assets.Texture(bitmap, bitmap.Key);
            DrawLog.Register(tex, gokres ? "GOKRES.DLL" : "STRATEGY.DLL", (ushort)id,
                new Vector2I(bitmap.Width, bitmap.Height), bitmap.Key, 2);
        }
        return (tex, new Vector2(bitmap.Width, bitmap.Height));
    }

    /// <summary>The textures that draw an object's picture. Where the base layer comes from
    /// GOKRES.DLL and the mod has a picture for the object, that picture is drawn, preceded by
    /// the composition of the non-GOKRES layers before the base, if any. Otherwise all layers
    /// are composed over the base bitmap's box. Empty where there is nothing to draw.</summary>
    public static List<(Texture2D Texture, Vector2 Size)> Layers(GameState game, GameObject o, List<PictureLayer> layers)
    {
        var pic = layers.FindIndex(l => l.Role == PictureRole.Base);
        if (pic < 0)
            return [];
        var bitmap = layers[pic];
        if (bitmap.Gokres && ModArt.Picture(game.Definitions, ModArt.Ref(o),
            bitmap.Id - ScreenViews.PictureId(game, o)) is var subst && subst.HasValue)
        {
            var layer = subst.Value;
            // Only layers that come before the base and are not from GOKRES are laid over the mod
            // picture. The rest are dropped.
            var rest = layers.Take(pic).Where(l => !l.Gokres).ToList();
            if (rest.Count > 0 && Compose(rest, (int)layer.Size.X, (int)layer.Size.Y, 252) is { } overlays)
                return [overlays, layer];
            return [layer];
        }
        // This cast has no range check, so an id above ushort.MaxValue wraps around.
        var @base = Assets.Indexed((ushort)bitmap.Id, bitmap.Gokres ? "GOKRES.DLL" : "STRATEGY.DLL");
        if (@base == null)
            return [];
        return Compose(layers, @base.Width, @base.Height, @base.Key) is { } c ? [c] : [];
    }

    /// <summary>Composes (and caches by size, fill and layers) the readable layers over a box
    /// of the given fill. Null when none of the layers can be read.</summary>
    static (Texture2D Texture, Vector2 Size)? Compose(List<PictureLayer> layers, int w, int h, int fill)
    {
        // The role is part of the key, so the same bitmaps used in different roles are composed
        // separately.
        var signature = $"{w}x{h}:{fill}:" + string.Join(",", layers.Select(l => $"{(l.Gokres ? "G" : "S")}{l.Id}{(int)l.Role}"));
        if (Composed.TryGetValue(signature, out var cached))
            return cached;
        var parts = layers.Select(l =>
        {
            var bitmap = l.Id is > 0 and <= ushort.MaxValue
                ? Assets.Indexed((ushort)l.Id, l.Gokres ? "GOKRES.DLL" : "STRATEGY.DLL") : null;
            return (Bitmap: bitmap, BitmapLayer: l.Role == PictureRole.Base);
        }).Where(p => p.Bitmap != null)
          .Select(p => (Bitmap: p.Bitmap!, BitmapLayer: p.BitmapLayer)).ToList();
        // A result with no readable layers is cached as null, so the lookup is not repeated.
        if (parts.Count == 0)
            return Composed[signature] = null;
        // The palette comes from the first readable layer.
        var (pixels, key) = IndexedBitmap.Compose(w, h, fill, parts[0].Bitmap.Palette, parts);
        var tex = Assets.Texture(pixels, key);
        if (DrawLog.On)
            DrawLog.Tag(tex, "composed:" + string.Join("+", layers.Select(l => (l.Gokres ? "G" : "S") + l.Id)), key);
        return Composed[signature] = (tex, new Vector2(w, h));
    }

    /// <summary>A system's map picture: the mod's picture fitted to 37x37 where it has one and
    /// the system is not destroyed, else the install's STRATEGY.DLL bitmap for the picture
    /// number (or the destroyed picture).</summary>
    public static (Texture2D Texture, Vector2 Size) SystemPicture(GameDefinitions d, StarSystem s, int picture, bool destroyed)
    {
        if (!destroyed && Texture(d, s.Definition.Common.Ref) is { } t)
            return (t, Fit(t, new Vector2(37, 37)));
        // Where the module lacks the picture's own bitmap, the older numbering is used.
        var id = (ushort)(destroyed ? 10240 : 14000 + picture);
        // The fallback applies only to live systems. The destroyed bitmap is used as is.
        if (!destroyed && Assets.Module("STRATEGY.DLL").Find(ResId.Bitmap, (ResId)id) == null)
            id = (ushort)(picture <= 23 ? 10211 + picture : 10213 + picture);
        return (Assets.Strategy(id), (Vector2)Assets.BitmapSize(id, "STRATEGY.DLL"));
    }
}

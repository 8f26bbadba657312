using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Data.Tactical;
using OpenSWR.Sim;

/// <summary>
/// The tactical models and textures come out of TACTICAL.DLL: models as 3-D
/// (.X) meshes, textures as paletted RLE images. Meshes are converted
/// once and shared by every instance.
/// </summary>
public static class TacticalModels
{
    private const string Module = "TACTICAL.DLL";

    private static readonly Dictionary<int, ArrayMesh> Meshes = new();
    private static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Node3D> GltfScenes = new();
    private static Dictionary<string, PeResource> _named;
    private static Color[] _palette;

    /// <summary>The ship model for a battle entity: the converted glTF model when the
    /// definitions name one and it loads, the three-variant low-poly set for capitals,
    /// a placeholder when there's still nothing to draw.</summary>
    public static Node3D Ship(GameDefinitions defs, uint type)
    {
        Node3D root = new Node3D();
        // The cached scene is duplicated so every ship owns its own nodes.
        if (defs.Models.TryGetValue(type, out string high) && GltfScene(high)?.Duplicate() is Node3D duplicate)
        {
            root.AddChild(duplicate);
            // Turning by pi radians, i.e. 180 degrees about Y.
            duplicate.RotationDegrees = new Vector3(0f, Mathf.Pi * Mathf.RadToDeg(1f), 0f); // gltf models face +Z; ours faces -Z
            return root;
        }
        // Only types below Shuttle use the set, and all three meshes must load, since Lod toggles
        // exactly three children.
        if (Family.Of(type) < Family.Shuttle && ModelId(defs, type) is int id && Mesh(id) is { } && Mesh(id + 1) is { } && Mesh(id + 2) is { })
        {
            for (int i = 0; i < 3; i++)
                root.AddChild(new MeshInstance3D { Name = $"{i}", Mesh = Mesh(id + i), Visible = i == 1 });
            return root;
        }
        root.AddChild(new MeshInstance3D
        {
            Mesh = Family.Of(type) is >= Family.Fighter and < Family.Buoy
                ? new SphereMesh { Radius = 9.5f, Height = 19f }
                : new BoxMesh { Size = new Vector3(1, 0.5f, 3) },
        });
        return root;
    }

    /// <summary>Loads (and caches) a converted glTF model, or null when it can't (missing or bad file); a
    /// null is cached as "use the low poly set".</summary>
    private static Node3D GltfScene(string path)
    {
        // A failed load is cached as null, so a bad file is tried only once.
        if (!GltfScenes.TryGetValue(path, out Node3D scene))
            GltfScenes[path] = scene = Gltf(path);
        return scene;
    }

    private static Node3D Gltf(string path)
    {
        try
        {
            GltfDocument document = new();
            GltfState state = new();
            if (document.AppendFromFile(path, state) != Error.Ok)
                return null;

            Node3D scene = document.GenerateScene(state) as Node3D;
            if (scene == null)
                return null;
            // Searches recursively for meshes at any depth.
            if (scene.FindChildren("*", nameof(MeshInstance3D), true).Count == 0)
            {
                // A model with no meshes has nothing to draw, so keep the low-poly set instead.
                scene.Free();
                return null;
            }
            return scene;
        }
        catch (Exception exception)
        {
            GD.PushWarning($"glTF model {path}: {exception.Message}");
            return null;
        }
    }

    public static void Lod(Node3D ship, float depth, float f, bool high)
    {
        if (ship.GetChildCount() != 3 || ship.GetChild(0).Name != "0") return; // only sync the 0/1/2 variants
        // Which variant is already on - so a band the depth doesn't reach keeps its own; at scale 0 every depth is 0, so the first band would otherwise always win.
        int current = Enumerable.Range(0, 3).FirstOrDefault(i => ship.GetChild<Node3D>(i).Visible, 1);
        // Bands scale by f: with f = 1 a high-detail ship shows variant 0 under 15, 1 between 15
        // and 40, 2 beyond 40; at exactly 15 or 40 it keeps the current variant. Without high
        // detail, variant 0 is never picked.
        int pick = high
            ? depth < 15f / f ? 0 : depth > 40f / f ? 2 : depth > 15f / f && depth < 40f / f ? 1 : current
            : depth < 20f / f ? 1 : depth > 20f / f ? 2 : current;
        for (int i = 0; i < 3; i++) ship.GetChild<Node3D>(i).Visible = i == pick;
    }

    private static ArrayMesh Mesh(int id)
    {
        if (Meshes.TryGetValue(id, out ArrayMesh cached)) return cached;
        ArrayMesh mesh = null;
        // A damaged resource is read as none.
        try
        {
            if (Assets.Module(Module).Find(new(RT.XFile), (ushort)id) is { } resource &&
                XFile.Parse(XFile.Decompress(resource.Data.Span)).FirstOrDefault(n => n.Type == "Mesh") is { } node)
                mesh = Build(XMesh.From(node));
        }
        catch (InvalidDataException) { }
        // Null is cached too, so a missing or unparsable resource is not read again.
        return Meshes[id] = mesh;
    }

    /// <summary>An X mesh as an ArrayMesh - one surface per material, with the
    /// per-face normals of its NormalFaces array.</summary>
    private static ArrayMesh Build(XMesh x)
    {
        ArrayMesh mesh = new();
        // A mesh with no materials still gets one surface, so its faces aren't dropped.
        int surfaces = Math.Max(1, x.Materials.Count);
        for (int material = 0; material < surfaces; material++)
        {
            SurfaceTool surface = new();
            surface.Begin(Godot.Mesh.PrimitiveType.Triangles);
            int vertices = 0;
            for (int f = 0; f < x.Faces.Length; f++)
            {
                // With no materials every face lands in the single surface; a face without a
                // material entry joins every surface.
                if (x.FaceMaterials.Length > f && x.FaceMaterials[f] != material && x.Materials.Count > 0) continue;
                int[] face = x.Faces[f];
                int[] normals = x.NormalFaces.Length > f ? x.NormalFaces[f] : null;
                // A face of n corners gives n - 2 triangles sharing corner 0, e.g. a quad 0,1,2,3
                // yields 0,2,1 and 0,3,2; the reversed order offsets the mirror from negating Z.
                for (int corner = 1; corner + 1 < face.Length; corner++)       // fan-triangulate
                foreach (int vertex in new[] { 0, corner + 1, corner })
                {
                    int p = face[vertex];
                    if (normals is not null && vertex < normals.Length)
                    {
                        int n = normals[vertex];
                        // Normals have Z negated like positions, so lighting stays consistent in
                        // Godot's frame.
                        surface.SetNormal(new Vector3(x.Normals[3 * n], x.Normals[3 * n + 1], -x.Normals[3 * n + 2]));
                    }
                    if (x.TexCoords.Length > 2 * p + 1) surface.SetUV(new Vector2(x.TexCoords[2 * p], x.TexCoords[2 * p + 1]));
                    surface.AddVertex(new Vector3(x.Positions[3 * p], x.Positions[3 * p + 1], -x.Positions[3 * p + 2]));
                    vertices++;
                }
            }
            // Surfaces with no faces are skipped, so surface indices need not match material
            // indices.
            if (vertices == 0) continue;
            // Culling is off so faces are drawn whichever way they wind.
            StandardMaterial3D material3 = new() { CullMode = BaseMaterial3D.CullModeEnum.Disabled };
            if (material < x.Materials.Count && x.Materials[material].Texture is { } file &&
                Texture(file) is { } texture)
                material3.AlbedoTexture = texture;
            else if (material < x.Materials.Count)
            {
                material3.AlbedoColor = new Color(
                    x.Materials[material].FaceColor[0],
                    x.Materials[material].FaceColor[1],
                    x.Materials[material].FaceColor[2]);
            }
            surface.SetMaterial(material3);
            surface.Commit(mesh);
        }
        return mesh;
    }

    /// <summary>A named texture out of TACTICAL.DLL, fully opaque.</summary>
    private static Texture2D Texture(string file)
    {
        if (Textures.TryGetValue(file, out Texture2D cached)) return cached;
        // A model's texture is looked up by exact name, so index the named images in the module once instead of scanning all of them per lookup.
        _named ??= Assets.Module(Module).OfType(new(RT.Bitmap)).Where(r => r.Name.Name != null)
            .GroupBy(r => r.Name.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        Texture2D texture = null;
        // Resources that are palettes rather than images are not decoded.
        if (_named.TryGetValue(file, out PeResource resource) &&
            !RleImage.IsPalette(resource.Data.Span))
            texture = Texture(RleImage.Decode(resource.Data.Span), -1);
        return Textures[file] = texture;
    }

    /// <summary>An RLE image as an RGBA texture through a palette, with the
    /// transparent index cleared.</summary>
    private static Texture2D Texture(RleImage image, int transparent, int paletteId = 15001)
    {
        // Only palette 15001 is cached; any other palette is read again on every call.
        Color[] palette = paletteId == 15001 ? _palette ??= Palette(15001) : Palette(paletteId);
        byte[] rgba = new byte[image.Width * image.Height * 4];
        for (int i = 0; i < image.Pixels.Length; i++)
        {
            Color c = palette[image.Pixels[i]];
            (rgba[4 * i], rgba[4 * i + 1], rgba[4 * i + 2]) = ((byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255));
            // Pixels equal to the transparent index get alpha 0; every other pixel 255.
            rgba[4 * i + 3] = (byte)(image.Pixels[i] == transparent ? 0 : 255);
        }
        Godot.Image godot = Godot.Image.CreateFromData(image.Width, image.Height, false, Godot.Image.Format.Rgba8, rgba);
        godot.GenerateMipmaps();
        return ImageTexture.CreateFromImage(godot);
    }

    public static Texture2D Image(int id, int palette = 15001)
    {
        // Keyed per palette so the same image drawn through two palettes doesn't collide.
        string key = $"#{id}/{palette}";
        if (Textures.TryGetValue(key, out Texture2D cached)) return cached;
        Texture2D texture = null;
        if (Assets.Module(Module).Find(new(RT.Bitmap), (ushort)id) is { } resource &&
            !RleImage.IsPalette(resource.Data.Span))
        {
            // Index 0 is transparent for these images; a corrupt image caches as null.
            try { texture = Texture(RleImage.Decode(resource.Data.Span), 0, palette); }
            catch (InvalidDataException) { }
        }
        return Textures[key] = texture;
    }

    /// <summary>The image id for one of a fighter type's two images (local 0 or 1); only eight
    /// fighter types have them.</summary>
    public static int? FighterImage(GameDefinitions defs, uint type, int local)
    {
        int[][] images =
        {
            new[] { 4000, 4010, 4020, 4030, 4104, 4114, 4124, 4134 },
            new[] { 4004, 4014, 4024, 4034, 4100, 4110, 4120, 4130 },
        };
        // Type indices 29 to 36 map to entries 0 to 7.
        int index = BattleEngine.TypeIndex(defs, type) - 29;            // anything outside the eight has no imagery
        return index is >= 0 and < 8 ? images[local][index] : null;
    }

    /// <summary>
    /// Index must be 0 to 255.
    /// </summary>
    public static Color PaletteColour(int index) => (_palette ??= Palette(15001))[index];

    /// <summary>The first resource id of a type's three-model set, where one is known: the first fifteen
    /// types 2010.., the next fourteen 2510..; any other type has none.</summary>
    private static int? ModelId(GameDefinitions defs, uint type)
    {
        int index = BattleEngine.TypeIndex(defs, type);
        // Example: index 3 gives 2040, index 16 gives 2520; each set takes ids id, id+1 and id+2.
        return index <= 14 ? 2010 + 10 * index : index <= 28 ? 2510 + 10 * (index - 15) : null;
    }

    private static Color[] Palette(int id)
    {
        PeResources module = Assets.Module(Module);
        byte[] data = module.Find(new(RT.Bitmap), (ushort)id)?.Data.ToArray()
            ?? module.Find(new(RT.Bitmap), (ushort)5557)?.Data.ToArray() // a missing one falls back to palette 5557
            ?? new byte[3 * 256];
        // Each palette entry is three bytes, red, green, blue, 0 to 255.
        return Enumerable.Range(0, 256).Select(i => Color.Color8(data[3 * i], data[3 * i + 1], data[3 * i + 2])).ToArray();
    }

    /// <summary>Godot's right-handed frame with Z flipped, for X's left-handed
    /// frame (both have Y up and the camera looking down -Z).</summary>
    public static Vector3 ToGodot(double x, double y, double z) => new((float)x, (float)y, -(float)z);
}

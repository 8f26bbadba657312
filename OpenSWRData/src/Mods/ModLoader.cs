using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using OpenSWR.Data.Dat;

namespace OpenSWR.Data.Mods;

/// <summary>Mods change game data: the records (sd.dat/tb.dat) and the galaxy picture. Every enabled mod is read
/// and checked first; all errors found are reported together.</summary>
public static class ModLoader
{
    private const int MaxPictureSide = 4096;

    public static OpenSWR.Data.Dat.GameDefinitions Load(string gameDir, string modsDir, IReadOnlyList<string> enabled)
    {
        // With no mods enabled, the plain game data is returned and neither the mods folder nor
        // any manifest is read.
        if (enabled.Count == 0) return OpenSWR.Data.Dat.GameDefinitions.Load(gameDir);
        var errors = new List<string>();
        var manifests = ReadManifests(modsDir, enabled, errors);
        // Manifest errors stop the load before any record is touched, because applying a mod that
        // failed its checks would add noise to the reported errors.
        if (errors.Count > 0) throw new ModLoadException(errors);

        var set = new ModSet(OpenSWR.Data.Dat.GameDefinitions.ReadSd(gameDir), OpenSWR.Data.Dat.GameDefinitions.ReadTb(gameDir),
            errors);
        // Mods are applied in the enabled order, so a later mod's change to the same record wins
        // over an earlier one.
        foreach (var m in manifests) set.Apply(m);
        if (errors.Count > 0) throw new ModLoadException(errors);

        var (definitions, overrides) = set.Finish(manifests);
        // Validation runs only on a fully built result; errors from applying or finishing would
        // otherwise be mixed with errors caused by them.
        if (errors.Count > 0) throw new ModLoadException(errors);
        errors.AddRange(ModValidator.Validate(definitions, overrides));
        if (errors.Count > 0) throw new ModLoadException(errors);
        return definitions;
    }

    // ----- discovery -----

    public static List<string> ParseList(string? list)
        => (list ?? "").Split(new[] { ',', ';', ' ', '\t', '\n', '\r' },
            StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>Every mod present in <paramref name="modsDir"/>, by id and display name; an invalid mod.json still
    /// appears (with its id as its name) so the user can see and remove it; validation reports why.</summary>
    public static List<ModManifest> Available(string modsDir)
        => !Directory.Exists(modsDir) ? [] :
            Directory.GetDirectories(modsDir).Select(Path.GetFileName).Where(id => id is not null
                && File.Exists(Path.Combine(modsDir, id!, "mod.json"))).OrderBy(id => id, StringComparer.Ordinal)
                .Select(id => ReadManifests(modsDir, [id!], []).FirstOrDefault()
                    ?? new ModManifest(id!, id!, "", [], [], Path.Combine(modsDir, id!), null)).ToList();

    // ----- manifests -----

    private static readonly System.Text.RegularExpressions.Regex IdPattern = new("^[a-z0-9_-]+$");

    private static List<ModManifest> ReadManifests(string modsDir, IReadOnlyList<string> enabled, List<string> errors)
    {
        var list = new List<ModManifest>();
        foreach (var id in enabled)
        {
            // Ids must also be usable as folder names; 'base' is refused as a mod id.
            if (!IdPattern.IsMatch(id) || id == "base")
            {
                errors.Add($"{id}: mod id must be lower-case letters, digits, '_' or '-' and not 'base'.");
                continue;
            }
            // A duplicate is reported once per extra occurrence and is not read again, so later
            // checks see each mod only once.
            if (list.Any(m => m.Id == id)) { errors.Add($"{id}: enabled twice."); continue; }
            var dir = Path.Combine(modsDir, id);
            var file = Path.Combine(dir, "mod.json");
            if (!File.Exists(file)) { errors.Add($"{id}: {file} not found."); continue; }
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var r = doc.RootElement;
                // The folder name is the mod's identity.
                if (Str(r, "id") != id) errors.Add($"{id} mod.json: id: must be \"{id}\" (the folder name).");
                var version = Str(r, "version");
                if (string.IsNullOrWhiteSpace(version)) errors.Add($"{id} mod.json: version: required (a string, e.g. \"1.0\").");
                var picture = r.TryGetProperty("galaxyPicture", out var gv) ? ModFile(dir, gv, [".png"],
                    $"{id} mod.json", "galaxyPicture", errors) : null;
                // Compared by cross-multiplying in long, so no division or rounding is involved:
                // 1214×874 passes because 1214×437 equals 874×607, while 608×437 fails.
                if (picture is not null && PngSize(picture) is { } sz && (sz.Width * 437L != sz.Height * 607L))
                    // Exact multiples only: a scaled picture would no longer overlay the board.
                    errors.Add($"{id} mod.json: galaxyPicture: {sz.Width}×{sz.Height} must have the galaxy's shape 607×437 (or a multiple, e.g. 1214×874).");
                // A missing name falls back to the id, and a missing version becomes an empty
                // string; the version error has already been recorded.
                list.Add(new ModManifest(id, Str(r, "name") ?? id, version ?? "", StrList(r, "requires"), StrList(r, "conflicts"), dir, picture));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
            { errors.Add($"{id} mod.json: {ex.Message}"); }
        }
        // Pairwise requires/conflicts (load order is the enabled order).
        for (var i = 0; i < list.Count; i++)
        {
            foreach (var need in list[i].Requires)
            {
                var at = list.FindIndex(m => m.Id == need);
                if (at < 0) errors.Add($"{list[i].Id} mod.json: requires: mod '{need}' is not enabled.");
                else if (at > i) errors.Add($"{list[i].Id} mod.json: requires: mod '{need}' must come before '{list[i].Id}' in the load order.");
            }
            foreach (var no in list[i].Conflicts)
                if (list.Any(m => m.Id == no)) errors.Add($"{list[i].Id} mod.json: conflicts: mod '{no}' is enabled too.");
        }
        return list;
    }

    /// <summary>A string property, or null when it is missing or not a string.</summary>
    private static string? Str(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>An array property as strings, or empty when it is missing or not an array.</summary>
    private static string[] StrList(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.GetString() ?? "").ToArray()
            : [];

    // ----- file paths -----

    /// <summary>A mod file path, relative to the mod folder, confined to it (no '..', no escape) and to the
    /// accepted extensions, returned as a full path. <paramref name="where"/> names the manifest entry for errors.</summary>
    internal static string? ModFile(string modDir, JsonElement value, string[] extensions, string where, string field,
        List<string> errors)
    {
        var rel = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // GetFullPath resolves any '..' segments first, so the prefix check sees where the path
        // really lands; a rooted rel replaces modDir entirely and is then caught by that check.
        var full = rel is null ? null : Path.GetFullPath(Path.Combine(modDir, rel));
        // The trailing separator keeps a sibling folder whose name merely starts with the mod's
        // name from passing the prefix check below.
        var root = Path.GetFullPath(modDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (full is null || !extensions.Any(x => full.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
            errors.Add($"{where}: {field}: a {string.Join(" or ", extensions)} path relative to the mod folder.");
        else if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            errors.Add($"{where}: {field}: must lie inside the mod folder.");
        else if (!File.Exists(full))
            errors.Add($"{where}: {field}: file '{rel}' not found.");
        else if (full.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && PngSize(full) is null)
            errors.Add($"{where}: {field}: '{rel}' is not a PNG file.");
        else if (full.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && Math.Max(PngSize(full)!.Value.Width, PngSize(full)!.Value.Height) > MaxPictureSide)
            // Pictures are decoded fully to memory: a huge claimed size is refused.
            errors.Add($"{where}: {field}: '{rel}' is larger than {MaxPictureSide} pixels on a side (it is decoded to memory).");
        else
            return full;
        // Every failed check falls through to here, after its error has been added.
        return null;
    }

    /// <summary>Width/height of a PNG (the IHDR chunk), or null for a file that is not one.</summary>
    public static (int Width, int Height)? PngSize(string path)
    {
        var h = new byte[24];
        // A file shorter than the 8-byte signature plus the IHDR length, type, width and height
        // (24 bytes) cannot be a PNG, so it yields null and is never read further.
        using (var fs = File.OpenRead(path)) { if (fs.Read(h, 0, 24) < 24) return null; }
        ReadOnlySpan<byte> sig = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!h.AsSpan(0, 8).SequenceEqual(sig) || h[12] != 'I' || h[13] != 'H' || h[14] != 'D' || h[15] != 'R') return null;
        var w = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(16));
        var ht = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(20));
        // Widths and heights are read as signed big-endian values; zero, or anything with the top
        // bit set (which reads as negative), is treated as not a PNG.
        return w > 0 && ht > 0 ? (w, ht) : null;
    }

    // ----- base ids -----

    /// <summary>Every id a mod can override, read from the game folder: name/id from sd.dat, texts from the base
    /// language's message table.</summary>
    public static List<string> BaseIds(string gameDir)
    {
        var definitions = OpenSWR.Data.Dat.GameDefinitions.Load(gameDir);
        return ModSet.BaseIds(definitions, StringTable.All(PeResources.Load(Path.Combine(gameDir, "TEXTSTRA.DLL"))));
    }
}

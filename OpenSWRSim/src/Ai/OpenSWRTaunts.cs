using System.Text.Json;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Diplomatic remarks an empire makes on a few occasions: a battle won or lost,
/// a system taken or lost, an attack launched. The player writes them as a JSON
/// object of occasion key to a bare array of remarks. Unknown keys are ignored.
/// </summary>
public sealed class OpenSWRTaunts
{
    /// <summary>The occasions, in the order of <see cref="Keys"/>.</summary>
    public enum Occasion { BattleWon, BattleLost, SystemTaken, SystemLost, AttackLaunched }

    /// <summary>The JSON key of each occasion, in order.</summary>
    public static readonly string[] Keys = ["battleWon", "battleLost", "systemTaken", "systemLost", "attackLaunched"];

    private readonly string[][] _lines;
    private OpenSWRTaunts(string[][] lines) => _lines = lines;

    /// <summary>The remarks of an occasion, possibly empty.</summary>
    public IReadOnlyList<string> Lines(Occasion occasion) => _lines[(int)occasion];

    /// <summary>Parses a player file; invalid JSON or a root that is not an object fails.</summary>
    public static OpenSWRTaunts Parse(string json)
    {
        JsonDocument doc;
        // Trailing commas and comments are accepted so hand-written files parse. Syntax errors are
        // rethrown as InvalidDataException, keeping the cause.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException e) { throw new InvalidDataException("Taunt file is not valid JSON: " + e.Message, e); }
        // The document is disposed even when the root-kind check throws.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Taunt file must hold a JSON object.");
            // One array per key is built in Keys order, so Lines can index by the occasion's
            // value. A missing or non-array key, non-string items and empty strings all become
            // nothing rather than errors.
            var lines = Keys.Select(key =>
                doc.RootElement.TryGetProperty(key, out var array) && array.ValueKind == JsonValueKind.Array
                ? array.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!).Where(s => s.Length > 0).ToArray()
                : Array.Empty<string>()).ToArray();
            return new OpenSWRTaunts(lines);
        }
    }
}

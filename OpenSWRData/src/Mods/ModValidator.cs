using OpenSWR.Data.Dat;

namespace OpenSWR.Data.Mods;

/// <summary>Checks the definitions that the enabled mods produced, after every mod was applied. Each error names
/// the mod that last touched the bad item, from the origins map that <see cref="ModSet.Finish"/> returns.</summary>
public static class ModValidator
{
    /// <summary>The SdRefs that the game's code names directly: a mod may change these records but not remove them.</summary>
    public static readonly HashSet<uint> Protected =
    [
        0x10000002, 0x10000008, // the two sides' armies
        0x20000001, 0x2C000001, 0x2D000002, // the facilities that new games and planners build
        0x30000240, 0x31000241, 0x32000242, 0x33000243, 0x34000280, 0x35000281, // major characters
        0x38000341, 0x38000343, 0x38000344,
        0x90000109, 0x92000121, // the capitals and the headquarters
        0x98000440, 0x98000441, 0x98000442, 0x98000480, // the abodes and the two jails
    ];

    public static IEnumerable<string> Validate(GameDefinitions d, Dictionary<string, string> origins)
    {
        string By(string key) => origins.TryGetValue(key, out var by) ? by : "base";
        bool Dangling(uint sdRef) => sdRef != 0 && d.SdFiles.Any(f => sdRef >> 24 >= f.Header.FamilyMin
            && sdRef >> 24 < f.Header.FamilyMax) && d.Resolve(sdRef) is null;

        foreach (var r in Protected.Where(r => d.Resolve(r) is null && d.SdFiles.Any(f => f.Records.Count > 0
            && r >> 24 >= f.Header.FamilyMin && r >> 24 < f.Header.FamilyMax)))
            yield return $"{By(r.ToString("X8"))}: record {r:X8} is missing; the game code refers to it directly.";

        var sectors = d.Sectors.Select(s => s.Common.Index).ToHashSet();
        foreach (var s in d.Systems.Where(s => !sectors.Contains(s.SectorIndex)))
            yield return $"{By(s.Common.Ref.ToString("X8"))}: system {s.Common.Ref:X8} lies in sector {s.SectorIndex}, which does not exist.";

        foreach (var (table, entries) in d.Tables)
            foreach (var e in entries.Where(e => Dangling((uint)e.Value)))
                yield return $"{By(table)}: {table} entry {e.Key}: no record {(uint)e.Value:X8}.";

        foreach (var (table, entries) in d.SeedFamilies)
            foreach (var e in entries)
                foreach (var item in e.Items.Where(i => Dangling(i.Ref.Value)))
                    yield return $"{By(table)}: {table} entry {e.Key}: no record {item.Ref.Value:X8}.";
    }
}

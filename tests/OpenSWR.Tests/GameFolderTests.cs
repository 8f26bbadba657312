using OpenSWR.Data.Dat;
using OpenSWR.Data.Mods;
using OpenSWR.Stubs.GameFolder;

// The screens and the computer opponents share process-wide state (the scene tree, user://, a shared random).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenSWR.Tests;

/// <summary>Reading the game data from a folder, through the stand-in game folder written to a temp dir.</summary>
public sealed class GameFolderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("openswr-").FullName;

    public GameFolderTests() => GameFolderWriter.Write(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Path of a GData data file from its stem, such as GData/CAPSHPSD.DAT.
    /// </summary>
    private string GData(string stem) => Path.Combine(_dir, "GData", stem + ".DAT");

    [Fact]
    public void LoadReadsRecordsAndResolvesReferences()
    {
        var d = GameDefinitions.Load(_dir);
        Assert.Equal(30, d.Systems.Count);
        Assert.Equal(17, d.SdFiles.Count);
        // Resolve finds a record by its reference and gives null for one that is not loaded.
        Assert.Equal(0x90000109u, d.Resolve(0x90000109)!.Common.Ref);
        Assert.Equal(10u, d.Facilities.Single(f => f.Common.Ref == 0x2C000001).ProcessingRate);
        Assert.Equal(2, d.SeedFamilies["FACLHQTB"][1].Key);
        Assert.Null(d.Resolve(0x900000FF));
    }

    [Fact]
    public void MissingSdFileThrowsAnIoError()
    {
        File.Delete(GData("TROOPSD"));
        Assert.IsAssignableFrom<IOException>(Record.Exception(() => GameDefinitions.Load(_dir)));
    }

    [Fact]
    public void LengthNotMatchingTheCountThrowsInvalidData()
    {
        var data = File.ReadAllBytes(GData("CAPSHPSD"));
        // Dropping the last four bytes makes the file's length disagree with its record count.
        File.WriteAllBytes(GData("CAPSHPSD"), data[..^4]);
        Assert.Throws<InvalidDataException>(() => GameDefinitions.Load(_dir));
        // The file is restored first, so the failures that follow come from the .TB table alone.
        File.WriteAllBytes(GData("CAPSHPSD"), data);
        // So does a .TB table cut inside its entries or inside its type name.
        var tb = File.ReadAllBytes(GData("ESCAPETB"));
        foreach (var cut in new[] { tb[..^4], tb[..16] })
        {
            File.WriteAllBytes(GData("ESCAPETB"), cut);
            Assert.Throws<InvalidDataException>(() => GameDefinitions.Load(_dir));
        }
    }

    /// <summary>
    /// Writes a mod with a valid mod.json and the given records wrapped in a records array, and
    /// returns the mods folder to pass to ModLoader.Load.
    /// </summary>
    private string Mod(string id, string records)
    {
        var mods = Path.Combine(_dir, "mods");
        var dir = Directory.CreateDirectory(Path.Combine(mods, id)).FullName;
        File.WriteAllText(Path.Combine(dir, "mod.json"), $$"""{"id": "{{id}}", "version": "1.0"}""");
        File.WriteAllText(Path.Combine(dir, "records.json"), "{\"records\": [" + records + "]}");
        return mods;
    }

    [Fact]
    public void ModAddsOverridesAndRemovesRecordsAndParams()
    {
        var mods = Mod("tweak", """
            {"op": "add", "type": "troop", "id": "pikes", "name": "Pike Guard", "alliance": 1, "maintenanceCost": 2},
            {"op": "override", "type": "capitalShip", "id": "base:18000038", "hull": 999},
            {"op": "remove", "type": "troop", "id": "base:10000005"},
            {"op": "override", "type": "generalParam", "id": "200", "value": 7}
            """);
        var d = ModLoader.Load(_dir, mods, ["tweak"]);
        // The added troop carries the mod string module, and its name is found under the reference
        // it was given.
        var added = d.Troops.Single(t => t.Common.StringModule == GameDefinitions.ModStringModule);
        Assert.Equal("Pike Guard", d.Names[added.Common.Ref]);
        Assert.Equal(999u, d.CapitalShips.Single(s => s.Common.Ref == 0x18000038).Hull);
        Assert.DoesNotContain(d.Troops, t => t.Common.Ref == 0x10000005);
        // The id "200" is matched as ParamId 0x200, and after the override every value it holds is
        // 7.
        Assert.Equal([7], d.GeneralParams.Single(p => p.ParamId == 0x200).Values.Distinct());
    }

    [Fact]
    public void ModFailingValidationNamesTheMod()
    {
        var mods = Mod("lost", """
            {"op": "remove", "type": "sector", "id": "base:80000003"},
            {"op": "override", "type": "system", "id": "base:9200006B", "x": 401}
            """);
        var e = Assert.Throws<ModLoadException>(() => ModLoader.Load(_dir, mods, ["lost"]));
        // The error about the system in the removed sector 3 starts with the mod's id, lost.
        Assert.Contains(e.Errors, m => m.StartsWith("lost") && m.Contains("9200006B lies in sector 3"));
    }
}

namespace OpenSWR.Data.Dat;

/// <summary>
/// Definitions for one game, loaded from its GData directory.
/// </summary>
public sealed class GameDefinitions
{
    /// <summary>The SD types that are loaded, by file stem.</summary>
    public static readonly string[] LoadedSd =
    [
        "ABODESD", "ALLFACSD", "CAPSHPSD", "DEFFACSD", "FIGHTSD", "FLEETSD", "MJCHARSD", "MANFACSD",
        "MANMGRSD", "MNCHARSD", "MISSNSD", "PROFACSD", "SECTORSD", "SPECFCSD", "SYSTEMSD", "TROOPSD",
        "UNIQUESD",
    ];

    public required List<SectorRecord> Sectors { get; init; }
    public required List<SystemRecord> Systems { get; init; }
    public required List<CapitalShipRecord> CapitalShips { get; init; }
    public required List<FighterRecord> Fighters { get; init; }
    public required List<TroopRecord> Troops { get; init; }
    /// <summary>
    /// Every FACSD — base, manufacturing and procurement — in that order.
    /// </summary>
    public required List<FacilityRecord> Facilities { get; init; }
    public required List<DefenseFacilityRecord> DefenseFacilities { get; init; }
    public required List<CharacterRecord> MajorCharacters { get; init; }
    public required List<CharacterRecord> MinorCharacters { get; init; }
    public required List<SpecialForceRecord> SpecialForces { get; init; }
    public required List<MissionRecord> Missions { get; init; }

    /// <summary>
    /// Every SD type in <see cref="LoadedSd"/>, each with the header its records decoded under.
    /// </summary>
    public required List<(string Name, SdHeader Header, List<SdRecord> Records)> SdFiles { get; init; }

    /// <summary>Indexed list tables, keyed by file stem (e.g. "ALLFACTB"), for the records that reference those files.</summary>
    public required Dictionary<string, List<TableEntry>> Tables { get; init; }

    /// <summary>Per-seed-family tables, keyed by file stem. See <see cref="SeedFamilyTableEntry"/>.</summary>
    public required Dictionary<string, List<SeedFamilyTableEntry>> SeedFamilies { get; init; }

    /// <summary>GENERALTB.DAT. See <see cref="ParamTableEntry"/>.</summary>
    public required List<ParamTableEntry> GeneralParams { get; init; }

    /// <summary>SIDETB.DAT.</summary>
    public required List<ParamTableEntry> SideParams { get; init; }

    /// <summary>The game's active overriding data directories, each paired with its .MOD file name. Empty until <see cref="Build"/>'s caller supplies them.</summary>
    public IReadOnlyList<(string Dir, string Name)> Mods { get; init; } = [];

    public IReadOnlyDictionary<uint, string> Names { get; init; } = new Dictionary<uint, string>();
    public IReadOnlyDictionary<uint, string> Pictures { get; init; } = new Dictionary<uint, string>();
    public IReadOnlyDictionary<uint, string> Descriptions { get; init; } = new Dictionary<uint, string>();

    public IReadOnlyDictionary<uint, string> Models { get; init; } = new Dictionary<uint, string>();
    public string? GalaxyPicture { get; init; }

    public static GameDefinitions Load(string gameDir) => Build(ReadSd(gameDir), ReadTb(gameDir));

    /// <summary>
    /// The .SD files named in <see cref="LoadedSd"/>, keyed by their stem.
    /// </summary>
    public static Dictionary<string, byte[]> ReadSd(string gameDir)
        => LoadedSd.ToDictionary(f => f, f => File.ReadAllBytes(Path.Combine(gameDir, "GData", f + ".DAT")));

    /// <summary>Every .TB file in the data directory, grouped by entry type.</summary>
    public static TbSet ReadTb(string gameDir)
    {
        var tables = new Dictionary<string, List<TableEntry>>();
        var seed = new Dictionary<string, List<SeedFamilyTableEntry>>();
        var general = new List<ParamTableEntry>();
        var side = new List<ParamTableEntry>();
        foreach (var path in Directory.GetFiles(Path.Combine(gameDir, "GData"), "*TB.DAT"))
        {
            var data = File.ReadAllBytes(path);
            var stem = Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
            switch (TbFile.EntryType(data))
            {
                case "SeedFamilyTableEntry": seed[stem] = TbFile.ReadSeedFamilies(data); break;
                case "GeneralParamTableEntry": general = TbFile.ReadParams(data); break;
                case "SideParamTableEntry": side = TbFile.ReadParams(data); break;
                default: tables[stem] = TbFile.ReadTable(data); break;
            }
        }
        return new TbSet(tables, seed, general, side);
    }

    /// <param name="mods">The game's active mod files, each with its directory path and .MOD base name; empty when the source data directory serves all loaded data.</param>
    public static GameDefinitions Build(
        IReadOnlyDictionary<string, byte[]> sd, TbSet tb,
        IReadOnlyList<(string Dir, string Name)>? mods = null,
        IReadOnlyDictionary<uint, string>? names = null,
        IReadOnlyDictionary<uint, string>? pictures = null,
        IReadOnlyDictionary<uint, string>? descriptions = null,
        IReadOnlyDictionary<uint, string>? models = null,
        string? galaxyPicture = null)
    {
        byte[] Data(string name) => sd[name];
        (string, SdHeader header, List<SdRecord> records) Load(string f)
        {
            var (header, records) = SdRecord.Read(Data(f));
            return (f, header, records);
        }

        var def = new GameDefinitions
        {
            Sectors = SectorRecord.Read(Data("SECTORSD")),
            Systems = SystemRecord.Read(Data("SYSTEMSD")),
            CapitalShips = CapitalShipRecord.Read(Data("CAPSHPSD")),
            Fighters = FighterRecord.Read(Data("FIGHTSD")),
            Troops = TroopRecord.Read(Data("TROOPSD")),
            Facilities = [
                .. FacilityRecord.Read(Data("ALLFACSD")),
                .. FacilityRecord.Read(Data("MANFACSD")),
                .. FacilityRecord.Read(Data("PROFACSD")),
            ],
            DefenseFacilities = DefenseFacilityRecord.Read(Data("DEFFACSD")),
            MajorCharacters = CharacterRecord.Read(Data("MJCHARSD")),
            MinorCharacters = CharacterRecord.Read(Data("MNCHARSD")),
            SpecialForces = SpecialForceRecord.Read(Data("SPECFCSD")),
            Missions = MissionRecord.Read(Data("MISSNSD")),
            SdFiles = LoadedSd.Select(Load).ToList(),
            Tables = tb.Tables,
            SeedFamilies = tb.SeedFamilies,
            GeneralParams = tb.General,
            SideParams = tb.Side,
            Mods = mods ?? Array.Empty<(string, string)>(),
            Names = names ?? new Dictionary<uint, string>(),
            Pictures = pictures ?? new Dictionary<uint, string>(),
            Descriptions = descriptions ?? new Dictionary<uint, string>(),
            Models = models ?? new Dictionary<uint, string>(),
            GalaxyPicture = galaxyPicture,
        };
        return def;
    }

    /// <summary>The .TB files' seed families and the two parameter files, decoded separately from the indexed list tables.</summary>
    public sealed record TbSet(
        Dictionary<string, List<TableEntry>> Tables,
        Dictionary<string, List<SeedFamilyTableEntry>> SeedFamilies,
        List<ParamTableEntry> General,
        List<ParamTableEntry> Side);

    /// <summary>Resolve a cross-reference: the top byte picks the SD file whose family range holds it, the low 24 bits the record index.</summary>
    public SdRecord? Resolve(uint sdRef)
    {
        var family = sdRef >> 24;
        var index = sdRef & 0xFFFFFF;
        _byIndex ??= SdFiles.Select(f => {
            var d = new Dictionary<uint, SdRecord>();
            foreach (var r in f.Records) d.TryAdd(r.Common.Index, r);
            return d;
        }).ToArray();
        for (int i = 0; i < SdFiles.Count; i++)
            if (family >= SdFiles[i].Header.FamilyMin && family < SdFiles[i].Header.FamilyMax)
                return _byIndex[i].GetValueOrDefault(index);
        return null;
    }
    private Dictionary<uint, SdRecord>[]? _byIndex;

    public const ushort ModStringModule = 0xF0;
}

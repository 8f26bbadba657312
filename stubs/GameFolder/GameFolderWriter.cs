// Stand-in for the game folder: writes an invented game folder (a small galaxy, its tables and the
// resource DLLs) in the formats OpenSWR.Data reads, for tests and local runs. It holds no data of
// the original game; every name and number here is made up.
namespace OpenSWR.Stubs.GameFolder;

public static class GameFolderWriter
{
    /// <summary>Writes the whole invented game folder into <paramref name="dir"/>.</summary>
    public static void Write(string dir)
    {
        var names = new Dictionary<int, string>();
        var gdata = Directory.CreateDirectory(Path.Combine(dir, "GData")).FullName;
        foreach (var (stem, data) in Sd(names).Concat(Tb()))
            File.WriteAllBytes(Path.Combine(gdata, stem + ".DAT"), data);
        new PeWriter().Strings(names).Save(Path.Combine(dir, "TEXTSTRA.DLL"));
        new PeWriter().Save(Path.Combine(dir, "STRATEGY.DLL"));
    }

    private const uint A = 1, E = 2, Both = 3;

    /// <summary>A whole record of <paramref name="size"/> bytes: the common prefix, every body word
    /// <paramref name="fill"/>, then the side flags (for unit records) and the given fields by byte offset.</summary>
    private static uint[] Rec(Dictionary<int, string> names, uint sdRef, int size, string name, uint fill,
        uint sides, (uint Min, uint Max) producer, params (int Offset, uint Value)[] fields)
    {
        var w = new uint[size / 4];
        Array.Fill(w, fill, 6, w.Length - 6);
        int id = names.Count + 1;
        names[id] = name;
        (w[0], w[2], w[3], w[4], w[5]) = (sdRef & 0xFFFFFF, producer.Min, producer.Max, sdRef >> 24, (uint)id);
        if (sides != 0) (w[6], w[7]) = (sides & A, (sides & E) >> 1);
        foreach (var (offset, value) in fields) w[offset / 4] = value;
        return w;
    }

    private static readonly (uint, uint) None = (0, 0), Yards = (0x28, 0x29), Barracks = (0x29, 0x2A),
        Builders = (0x2A, 0x2B);

    /// <summary>The 17 SD files of GameDefinitions.LoadedSd; <paramref name="names"/> collects each record's name by StringId.</summary>
    public static IEnumerable<(string Stem, byte[] Data)> Sd(Dictionary<int, string> names)
    {
        uint[] R(uint sdRef, int size, string name, uint fill, uint sides, (uint, uint) producer,
            params (int, uint)[] fields) => Rec(names, sdRef, size, name, fill, sides, producer, fields);
        (string, byte[]) F(string stem, uint min, uint max, params uint[][] records)
            => (stem, DatWriter.Sd(min, max, records));

        // Sector 1 is the core (Group 1); 2 and 3 are rim sectors. Every sector is in the smallest galaxy.
        yield return F("SECTORSD", 0x80, 0x90,
            R(0x80000001, 36, "Hearth Sector", 0, 0, None, (0x18, 1), (0x1C, 1), (0x20, 150 | 120u << 16)),
            R(0x80000002, 36, "Drift Sector", 0, 0, None, (0x18, 2), (0x1C, 1), (0x20, 380 | 110u << 16)),
            R(0x80000003, 36, "Ember Sector", 0, 0, None, (0x18, 2), (0x1C, 1), (0x20, 420 | 320u << 16)));
        uint[] Sys(uint sdRef, string name, uint sector, uint x, uint y)
            => R(sdRef, 44, name, 0, 0, None, (0x18, sector), (0x1C, 1), (0x24, x | y << 16));
        yield return F("SYSTEMSD", 0x90, 0x98,
            Sys(0x90000009, "Capitalis", 1, 140, 110), Sys(0x90000109, "Vantor", 1, 170, 130),
            Sys(0x9000000A, "Oressa", 1, 120, 140), Sys(0x9000000B, "Kelm", 1, 180, 95),
            Sys(0x9000000C, "Tiros", 1, 105, 100), Sys(0x9000000D, "Ambrel", 1, 155, 150),
            Sys(0x92000021, "Greenhold", 2, 360, 90), Sys(0x92000121, "Duskmere", 2, 400, 130),
            Sys(0x92000022, "Farlow", 2, 420, 80), Sys(0x92000023, "Cindra", 3, 400, 300),
            Sys(0x92000024, "Ashfall", 3, 450, 340));
        yield return F("ABODESD", 0x98, 0xA0,
            R(0x98000440, 32, "Rebel Cells", 0, 0, None), R(0x98000441, 32, "Free Port", 0, 0, None),
            R(0x98000442, 32, "Smugglers' Den", 0, 0, None), R(0x98000480, 32, "Imperial Cells", 0, 0, None));
        yield return F("FLEETSD", 0x08, 0x10, R(0x08000004, 32, "Fleet", 0, 0, None));
        yield return F("MANMGRSD", 0xA0, 0xA8, R(0xA0000001, 32, "Manufacturing", 0, 0, None));
        yield return F("UNIQUESD", 0xF0, 0x100,
            R(0xF2000003, 32, "Staging", 0, 0, None), R(0xF8000006, 32, "Mission Manager", 0, 0, None),
            R(0xF9000007, 32, "Bounty Office", 0, 0, None), R(0xF300000F, 32, "Alliance", 0, 0, None),
            R(0xF3000010, 32, "Empire", 0, 0, None));

        // Capital ships: one type per family 0x14-0x1B; every unstated stat is 5.
        uint[] Ship(uint sdRef, string name, uint side, uint order) => R(sdRef, 200, name, 5, side, Yards,
            (0x20, 20 + 5 * order), (0x24, 2 + order), (0x28, order), (0x38, 30), (0x98, 60 + 20 * order),
            (0xA4, 0), (0xBC, 2), (0xC0, 2), (0xC4, 0));
        yield return F("CAPSHPSD", 0x14, 0x1C,
            Ship(0x14000031, "Lantern Corvette", A, 1), Ship(0x15000032, "Warden Frigate", E, 1),
            Ship(0x16000033, "Heron Cruiser", A, 2), Ship(0x17000034, "Bastion Cruiser", E, 2),
            Ship(0x18000038, "Tyrant Destroyer", E, 3), Ship(0x19000035, "Osprey Carrier", A, 3),
            Ship(0x1A000036, "Anvil Dreadnought", E, 4), Ship(0x1B000037, "Falconer Battleship", A, 4));
        yield return F("FIGHTSD", 0x1C, 0x20,
            R(0x1C00003B, 168, "Kestrel Squadron", 5, A, Yards, (0x20, 8), (0x24, 1), (0x28, 1), (0xA0, 6)),
            R(0x1D00003C, 168, "Hornet Squadron", 5, E, Yards, (0x20, 6), (0x24, 1), (0x28, 1), (0xA0, 6)));
        uint[] Troop(uint n, string name, uint side) => R(0x10000000 | n, 68, name, 5, side, Barracks,
            (0x20, 4 + n % 5), (0x24, 1), (0x28, 1 + n % 5));
        yield return F("TROOPSD", 0x10, 0x14,
            Troop(1, "Alliance Militia", A), Troop(2, "Alliance Army", A), Troop(3, "Alliance Rangers", A),
            Troop(4, "Alliance Guard", A), Troop(5, "Alliance Commandos", A), Troop(6, "Imperial Levy", E),
            Troop(7, "Imperial Marines", E), Troop(8, "Imperial Army", E), Troop(9, "Imperial Guard", E),
            Troop(10, "Imperial Shocktroops", E));

        // Facilities: ALLFACSD holds 52-byte records; MANFACSD and PROFACSD 56-byte ones with a ProcessingRate.
        uint[] Fac(uint sdRef, string name, int size, uint sides) => R(sdRef, size, name, 5, sides, Builders,
            (0x20, 10), (0x24, 1), (0x28, 1), (size - 4, size == 56 ? 10u : 5u));
        yield return F("ALLFACSD", 0x20, 0x22, Fac(0x20000001, "Relay Station", 52, Both),
            Fac(0x21000002, "Command Post", 52, A));
        yield return F("DEFFACSD", 0x22, 0x28,
            R(0x22000001, 60, "Ion Battery", 5, Both, Builders, (0x20, 10), (0x24, 1), (0x28, 2)),
            R(0x23000002, 60, "Shield Dome", 5, Both, Builders, (0x20, 10), (0x24, 1), (0x28, 2)),
            R(0x24000003, 60, "Generator Core", 5, Both, Builders, (0x20, 12), (0x24, 1), (0x28, 3)),
            R(0x25000004, 60, "Moon Shield", 5, E, Builders, (0x20, 20), (0x24, 2), (0x28, 4)));
        yield return F("MANFACSD", 0x28, 0x2C, Fac(0x28000001, "Orbital Yard", 56, Both),
            Fac(0x29000002, "Drill Camp", 56, Both), Fac(0x2A000003, "Construction Yard", 56, Both));
        yield return F("PROFACSD", 0x2C, 0x30, Fac(0x2C000001, "Ore Mine", 56, Both),
            Fac(0x2D000002, "Refinery", 56, Both));

        // Characters: eight skills of base and variance at 0x30-0x6F, Jedi chance 0x70, known Jedi
        // 0x74, Jedi level 0x78/0x7C, may lead fleets/forces/armies 0x80-0x88, loyal 0x8C, trainer 0x90.
        uint[] Char(uint sdRef, string name, uint side, uint jedi, uint known, uint loyal, uint trainer)
        {
            var skills = Enumerable.Range(0, 16).Select(i => (0x30 + 4 * i, i % 2 == 0 ? 40u : 20u));
            return R(sdRef, 148, name, 0, side, None, [.. skills, (0x70, jedi), (0x74, known), (0x78, 20),
                (0x7C, 10), (0x80, 1), (0x84, 1), (0x88, 1), (0x8C, loyal), (0x90, trainer)]);
        }
        yield return F("MJCHARSD", 0x30, 0x38,
            Char(0x30000240, "Mara Vell", A, 90, 0, 1, 0), Char(0x31000241, "Dorin Kast", A, 10, 0, 1, 0),
            Char(0x32000242, "Lysa Tor", A, 30, 0, 1, 0), Char(0x33000243, "Old Bren", A, 100, 1, 1, 1),
            Char(0x34000280, "Lord Varkas", E, 100, 1, 1, 0), Char(0x35000281, "Regent Hollin", E, 5, 0, 1, 0));
        yield return F("MNCHARSD", 0x38, 0x3C,
            Char(0x38000341, "Tam Ordo", A, 5, 0, 0, 0), Char(0x38000343, "Wes Calder", A, 5, 0, 0, 0),
            Char(0x38000344, "Nia Sorn", A, 5, 0, 0, 0), Char(0x38000345, "Pell Ardan", A, 5, 0, 0, 0),
            Char(0x38000380, "Admiral Krenn", E, 5, 0, 0, 0), Char(0x38000381, "General Vosk", E, 5, 0, 0, 0),
            Char(0x38000382, "Moff Telar", E, 5, 0, 0, 0), Char(0x38000383, "Captain Idris", E, 5, 0, 0, 0),
            Char(0x3800038C, "Agent Sable", E, 5, 0, 0, 0), Char(0x38000390, "Colonel Marr", E, 5, 0, 0, 0));

        // Special forces: 1-4 Alliance, 5-8 Empire, one mission bit each.
        uint[] Force(uint n, string name) => R(0x3C000000 | n, 116, name, 0, n <= 4 ? A : E, Barracks,
            [(0x20, 6), (0x24, 1), (0x28, 1), (0x2C, 10),
             .. Enumerable.Range(0, 16).Select(i => (0x30 + 4 * i, i % 2 == 0 ? 30u : 15u)), (0x70, 1u << (int)((n - 1) % 4))]);
        yield return F("SPECFCSD", 0x3C, 0x40, Force(1, "Envoys"), Force(2, "Scouts"), Force(3, "Saboteurs"),
            Force(4, "Infiltrators"), Force(5, "Diplomats"), Force(6, "Spies"), Force(7, "Demolitionists"),
            Force(8, "Assassins"));

        // Missions: both sides, every special force and characters allowed (0x24 bit 16), 10+-5 days,
        // encounters possible, and every objective and system kind allowed (flags 0x54-0x6C).
        uint[] Mission(uint sdRef, string name) => R(sdRef, 112, name, 1, Both, None,
            (0x20, 0xF), (0x24, 0x10000), (0x28, 10), (0x2C, 5), (0x30, 0), (0x34, 0), (0x3C, 0), (0x40, 0),
            (0x48, 0), (0x4C, 0));
        yield return F("MISSNSD", 0x50, 0x70,
            Mission(0x51000010, "Diplomacy"), Mission(0x52000013, "Espionage"), Mission(0x53000020, "Recruitment"),
            Mission(0x53000021, "Recruit Officers"), Mission(0x53000022, "Recruit Leaders"),
            Mission(0x54000015, "Reconnaissance"), Mission(0x55000016, "Rally Support"),
            Mission(0x56000040, "Incite Uprising"), Mission(0x57000080, "Subdue Uprising"),
            Mission(0x61000011, "Rescue"), Mission(0x62000017, "Abduction"), Mission(0x63000081, "Assassination"),
            Mission(0x69000012, "Sabotage"), Mission(0x6A000041, "Station Sabotage"));
    }

    /// <summary>The TB tables and the general and side parameters that the simulation reads.</summary>
    public static IEnumerable<(string Stem, byte[] Data)> Tb()
    {
        (int, int)[] chances = [(-1000, 5), (-20, 25), (0, 50), (20, 75), (60, 95)];
        foreach (var t in new[] { "ABDCMSTB", "ASSNMSTB", "DIPLMSTB", "DSSBMSTB", "ESCAPETB", "ESPIMSTB", "FDECOYTB",
                     "FOILTB", "INCTMSTB", "RCRTMSTB", "RESCMSTB", "RLEVADTB", "SBTGMSTB", "SUBDMSTB", "TDECOYTB" })
            yield return (t, DatWriter.Table(chances));
        yield return ("INFORMTB", DatWriter.Table([(0, 1), (50, 2), (90, 3)]));
        yield return ("UPRIS1TB", DatWriter.Table([(-1000, 0), (10, 1), (30, 2)]));
        yield return ("UPRIS2TB", DatWriter.Table([(-1000, 0), (20, 1), (40, 3)]));
        yield return ("RESRCTB", DatWriter.Table([(0, 0), (90, 1), (93, 2), (96, 3), (98, 4)]));
        yield return ("CSCRHTTB", DatWriter.Table([(0, 1), (40, 2), (55, 3), (70, 4), (85, 5), (95, 6)]));
        // Random facilities by a roll of 0-100: none, a refinery, a shipyard or a drill camp.
        yield return ("SYFCCRTB", DatWriter.Table([(0, 0), (60, 0x2D000002), (80, 0x28000001), (90, 0x29000002)]));
        yield return ("SYFCRMTB", DatWriter.Table([(0, 0), (70, 0x2D000002), (90, 0x29000002)]));

        // Seed families, keys 1-2 (the general params 5130-5143 give that range). A first reference
        // of 0 puts the rest straight into the target; otherwise the first item hosts the rest.
        yield return ("FACLHQTB", DatWriter.SeedFamilies([(1, 1, [0, 0x28000001, 0x2C000001]), (2, 1, [0, 0x29000002, 0x2A000003])]));
        yield return ("FACLCRTB", DatWriter.SeedFamilies([(1, 1, [0, 0x28000001, 0x2C000001]), (2, 1, [0, 0x29000002, 0x22000001])]));
        yield return ("CMUNYVTB", DatWriter.SeedFamilies([(1, 2, [0, 0x10000002]), (2, 1, [0, 0x3C000002])]));
        yield return ("CMUNHQTB", DatWriter.SeedFamilies([(1, 1, [0, 0x10000001]), (2, 1, [0, 0x3C000001])]));
        yield return ("CMUNCRTB", DatWriter.SeedFamilies([(1, 2, [0, 0x10000008]), (2, 1, [0, 0x3C000006])]));
        yield return ("CMUNAFTB", DatWriter.SeedFamilies([(1, 1, [0x14000031, 0x1C00003B]), (2, 1, [0x16000033, 0x10000003])]));
        yield return ("CMUNEFTB", DatWriter.SeedFamilies([(1, 1, [0x18000038, 0x1D00003C]), (2, 1, [0x15000032, 0x10000007])]));
        yield return ("CMUNALTB", DatWriter.SeedFamilies([(1, 1, [0, 0x10000004]), (50, 1, [0x14000031])]));
        yield return ("CMUNEMTB", DatWriter.SeedFamilies([(1, 1, [0, 0x10000009]), (50, 1, [0x15000032])]));

        yield return ("GENERALTB", DatWriter.Params(false, ParamIds.Select(id => (id, General.GetValueOrDefault(id, 10))).ToList()));
        yield return ("SIDETB", DatWriter.Params(true, ParamIds.Select(id => (id, Side.GetValueOrDefault(id, 10))).ToList()));
    }

    /// <summary>Every parameter id the simulation reads (by range); those not in the tables below are 10.</summary>
    private static readonly uint[] ParamIds = new (uint From, uint To)[]
    {
        (512, 520), (1048, 1050), (1536, 1543), (1991, 1996), (2048, 2054), (2560, 2590), (3076, 3090),
        (3584, 3590), (4096, 4100), (4608, 4612), (5120, 5200), (6144, 6200), (7168, 7172), (7680, 7780),
    }.SelectMany(r => Enumerable.Range((int)r.From, (int)(r.To - r.From)).Select(i => (uint)i)).ToArray();

    private static readonly Dictionary<uint, int> General = new()
    {
        // Seed key ranges of the CMUN*, FACL* tables: 1 to 2; the Alliance fleet starts at Yavin half the time.
        [5129] = 50, [5130] = 1, [5131] = 2, [5132] = 1, [5133] = 2, [5134] = 1, [5135] = 2, [5136] = 1, [5137] = 2,
        [5138] = 1, [5139] = 2, [5140] = 1, [5141] = 2, [5142] = 1, [5143] = 2,
        // Timers (days, base and variance).
        [6146] = 30, [6147] = 10, [6148] = 60, [6149] = 20, [7169] = 20, [7170] = 10, [7703] = 15, [7704] = 5,
        [7717] = 40, [7718] = 10, [7719] = 80, [7720] = 20,
        // Raw materials and energy: bounds 7711-7714, core 7721-7724, rim 7725-7729.
        [7711] = 0, [7712] = 15, [7713] = 1, [7714] = 15, [7721] = 5, [7722] = 5, [7723] = 3, [7724] = 4,
        [7725] = 2, [7726] = 3, [7727] = 3, [7728] = 1, [7729] = 3,
        // Populated chances, support spreads, mine chance multipliers, starting-unit threshold and (negative) step.
        [7730] = 80, [7731] = 50, [7764] = 40, [7765] = 40, [7766] = 10, [7767] = 10, [7761] = 60, [7762] = -10,
    };

    private static readonly Dictionary<uint, int> Side = new()
    {
        // Random minor characters per galaxy size, budget percent per galaxy size.
        [5120] = 1, [5121] = 1, [5122] = 1, [5168] = 50, [5169] = 50, [5170] = 50,
        // Share of the core held loyal / disloyal, and the support base and spread of each.
        [7680] = 25, [7681] = 20, [7682] = 60, [7683] = 20, [7684] = 30, [7685] = 20,
    };
}

// Stand-in for the game folder: writes an invented game folder (a small galaxy, its tables and the
// resource DLLs) in the formats OpenSWR.Data reads, for tests and local runs. It holds no data of
// the original game; every name and number here is made up.
using System.Text;
using OpenSWR.Data;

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
        File.WriteAllBytes(Path.Combine(gdata, "C3POACT.SPT"), Script);
        File.WriteAllBytes(Path.Combine(gdata, "IMP22ACT.SPT"), Script);
        foreach (var (name, module) in Modules(names))
            module.Save(Path.Combine(dir, name));
        var edata = Directory.CreateDirectory(Path.Combine(dir, "EData")).FullName;
        foreach (var id in names.Keys)
            File.WriteAllBytes(Path.Combine(edata, Picture(id % 4096 + 4096)), Dib.ToBmp(MediaWriter.Dib(8, 8, Grey)));
        var mdata = Directory.CreateDirectory(Path.Combine(dir, "MDATA")).FullName;
        // Movies: the intro pair, the side openings, the credits, the event and end movies.
        foreach (var n in new[] { 0, 1, 3, 4, 5, 101, 102, 103, 104, 105, 106, 107, 108 })
            File.WriteAllBytes(Path.Combine(mdata, $"MDATA.{n:D3}"), MediaWriter.Smacker(16, 16, 2, Grey));
        // Music: the menu track 300 and the advisor's and battle windows' tracks 301-315.
        for (int n = 300; n <= 315; n++)
            File.WriteAllBytes(Path.Combine(mdata, $"MDATA.{n}"), MediaWriter.Wave());
    }

    private const uint A = 1, E = 2, Both = 3;

    private static readonly (byte, byte, byte) Grey = (96, 96, 96);

    /// <summary>Both advisors' scripts: actions 1-80, each a two-frame clip (RCDATA 404) and the idle still (403);
    /// the briefings (41, 74) play the briefing module's clip (flag 2) and then relay a clip to the second advisor
    /// (408); the game-end actions 84-87, a still that posts the end (406).</summary>
    private static byte[] Script => DatWriter.Spt(Enumerable.Range(1, 87).Where(i => i is <= 80 or >= 84)
        .Select(i => ((uint)i, i > 80 ? new[] { ((ushort)406, 0u) } : i is 41 or 74
            ? new[] { ((ushort)404, 2u), ((ushort)408, 0u), ((ushort)403, 0u) } : new[] { ((ushort)404, 0u), ((ushort)403, 0u) })).ToList());

    private static IEnumerable<ushort> Ids(params (int From, int To)[] ranges)
        => ranges.SelectMany(r => Enumerable.Range(r.From, r.To - r.From + 1)).Select(i => (ushort)i);

    /// <summary>The bitmap ids 002 draws from COMMON.DLL and STRATEGY.DLL (it reads sizes of one from the
    /// other too): every id it names, and the runs it counts on from them, lie in these ranges.</summary>
    private static readonly ushort[] Art = [.. Ids((900, 906), (1018, 1039), (9000, 9010), (10000, 10999), (11000, 11700), (20001, 20002))];

    /// <summary>String ids the front end and the screens read by number (TEXTSTRA.DLL).</summary>
    private static readonly ushort[] StraIds = [.. Ids((4866, 4866), (5381, 5381), (5948, 5956), (6177, 6180), (6201, 6211),
        (6274, 6279), (6407, 6412), (6440, 6484), (12563, 12564), (14352, 14358), (32773, 32774), (32793, 32817),
        (34052, 34080), (34819, 34819))];

    /// <summary>The message ids (TEXTSTRA.DLL RCDATA) the screens and the simulation's messages name.</summary>
    private static readonly ushort[] MessageIds = [.. Ids((512, 512), (2869, 2869), (28672, 29311))];

    /// <summary>A menu item's label is this plus its id (clear of the record names' string ids).</summary>
    private const int MenuLabel = 8192;

    /// <summary>Every PE module of the folder, with its resources.</summary>
    private static IEnumerable<(string Name, PeWriter Module)> Modules(IReadOnlyDictionary<int, string> names)
    {
        var blank = MediaWriter.Dib(8, 8, Grey);
        var wave = MediaWriter.Wave(110);
        PeWriter Bitmaps(IEnumerable<ushort> ids)
        {
            var pe = new PeWriter();
            foreach (var id in ids) pe.Add(ResId.Bitmap, id, blank);
            return pe;
        }
        Dictionary<int, string> Numbered(IEnumerable<ushort> ids) => ids.ToDictionary(i => (int)i, i => $"Text {i}");

        var strategy = Bitmaps(Art.Where(id => id > 901));
        // The sides' frames (900, 901) hold the map where their blue holes are.
        strategy.Add(ResId.Bitmap, 900, MediaWriter.Frame(640, 480, Grey, (55, 40, 485, 350)))
            .Add(ResId.Bitmap, 901, MediaWriter.Frame(640, 480, Grey, (120, 40, 480, 355)));
        foreach (var id in Ids((32, 41), (256, 624)))
            strategy.Add(ResId.RcData, id, new MenuItem(id, 0, id, 0, 0, (ushort)(MenuLabel + id), 0, 10100, 10101, 10102, 10103, 0, 0, []).ToBytes());
        foreach (var id in Ids((10183, 10201), (11600, 11607)))
            strategy.Add(ResId.RcData, id, new LegendPanel(200, 60, 0, 0,
                [new LegendImage(1, 8, 8, 10108), new LegendText(40, 8, 5948, 0, 255, 255, 255)], []).ToBytes());
        foreach (var id in new ushort[] { 10650, 10652, 10653, 10699, 10700, 10748 })
            strategy.Add(ResId.RcData, id, new ScrollSkin(8, 10600, 10601, 10602, 10603, 10604, 10605, 10606, 10607, 0).ToBytes());
        // Sounds: the screens' clicks and window sounds (600-640) and the messages' (1140-1160).
        foreach (var id in Ids((600, 640), (1140, 1160))) strategy.Add(ResId.Wave, id, wave);
        yield return ("STRATEGY.DLL", strategy);

        var common = Bitmaps(Art);
        foreach (var id in Ids((8000, 8010))) common.Add(ResId.Wave, id, wave);
        yield return ("COMMON.DLL", common);
        yield return ("GOKRES.DLL", Bitmaps(Ids((10000, 10010))));
        yield return ("REBDLOG.DLL", Bitmaps([11061]).Strings(Numbered(Ids((4608, 4624)))));

        // TEXTCOMM: the front end's tooltips and captions, and the accelerators (RT_ACCELERATOR 9, id 11):
        // Alt+1..9, Alt+W and the frame's Alt+P/Y/O/H/S/I and Alt+numpad +/- (virtual key and Alt), Alt+= and Alt+-
        // (character and Alt), Ctrl+X and Ctrl+Tab (virtual key and Control); the last ends the table.
        List<(int Flags, ushort Key)> keys = [.. Ids((0x31, 0x39)).Select(k => (17, k)), (17, 'W'), .. "PYOHSI".Select(k => (17, (ushort)k)),
            (17, 107), (17, 109), (16, '='), (16, '-'), (9, 'X'), (9, 9)];
        var accel = keys.SelectMany((k, i) => new[] { (ushort)(k.Flags | (i == keys.Count - 1 ? 0x80 : 0)), k.Key, (ushort)(40001 + i), (ushort)0 });
        yield return ("TEXTCOMM.DLL", new PeWriter().Strings(Numbered(Ids((4096, 4111), (4192, 4193))))
            .Add(new ResId(9), 11, [.. accel.SelectMany(BitConverter.GetBytes)]));

        // TEXTSTRA: every record's name, the sides' names, the numbered strings, the messages (text, one
        // placeholder: '|', slot 1, kind 0, then the 0x01 end) and three advice topics a side (count, then
        // per topic kind and key at base + 3n, its title and text at + 1 and + 2): kind 7 (posted at the
        // start), 2 (the manufacturing tip) and 1 (the timer's).
        var stra = new Dictionary<int, string>(names) { [19792] = "Alliance", [19793] = "Empire" };
        foreach (var (id, text) in Numbered([.. StraIds, .. Ids((MenuLabel + 32, MenuLabel + 624))])) stra.TryAdd(id, text);
        var textstra = new PeWriter().Strings(stra);
        foreach (var id in MessageIds)
            textstra.Add(ResId.RcData, id, [.. Encoding.Latin1.GetBytes($"Report {id}: "), (byte)'|', 1, 0, 0, 0, 0, 1]);
        foreach (ushort b in new ushort[] { 24576, 26624 })
        {
            textstra.Add(ResId.RcData, b, [3, 0]);
            textstra.Add(ResId.RcData, (ushort)(b + 3), [7, 0, 10, 0]);
            textstra.Add(ResId.RcData, (ushort)(b + 6), [2, 0, 20, 0]);
            textstra.Add(ResId.RcData, (ushort)(b + 9), [1, 0, 30, 0]);
            foreach (int n in new[] { 3, 6, 9 })
                textstra.Add(ResId.RcData, (ushort)(b + n + 1), [.. Encoding.Latin1.GetBytes($"Advice {n / 3}"), 1])
                    .Add(ResId.RcData, (ushort)(b + n + 2), [.. Encoding.Latin1.GetBytes($"Advice {n / 3}: an invented tip."), 1]);
        }
        yield return ("TEXTSTRA.DLL", textstra);
        yield return ("TEXTTACT.DLL", new PeWriter().Strings(Numbered(Ids((1, 64), (44417, 44417), (44433, 44433), (44443, 44443)))));

        // TACTICAL: the panels' and HUD's bitmaps (1000-1400, 2001-2160), the palettes 15001 and 5557 (the
        // fallback), the ships' models, and run-length images: the fighters' (4000-4140), the effects' (5500-5526, 14000-14030).
        var tactical = Bitmaps(Ids((1000, 1400), (2001, 2160)));
        foreach (ushort id in new ushort[] { 15001, 5557 }) tactical.Add(ResId.Bitmap, id, MediaWriter.Palette());
        foreach (var id in Ids((4000, 4140), (5500, 5526), (14000, 14030))) tactical.Add(ResId.Bitmap, id, MediaWriter.Rle(8, 8, 1));
        // The ships' models (.X, type 300): the three of each set 2010.. and 2510.., all one box.
        var mesh = MediaWriter.XMesh();
        foreach (var set in Ids((0, 28))) foreach (var i in Ids((0, 2))) tactical.Add(new ResId(300), (ushort)((set < 15 ? 2010 + 10 * set : 2510 + 10 * (set - 15)) + i), mesh);
        yield return ("TACTICAL.DLL", tactical);

        // The encyclopaedia: per record (entry StringId % 4096 + 4096) a text page and the name of its
        // picture in EData.
        var ency = names.Keys.ToDictionary(k => k % 4096 + 4096, k => k);
        yield return ("ENCYBMAP.DLL", new PeWriter().Strings(ency.ToDictionary(e => e.Key, e => Picture(e.Key))));
        var encytext = new PeWriter();
        foreach (var (id, sid) in ency) encytext.Add(ResId.RcData, (ushort)id, Encoding.Latin1.GetBytes($"{names[sid]}: an invented entry.\r\n\0"));
        yield return ("ENCYTEXT.DLL", encytext);

        // Advisor sprites: the idle stills 401-403 (a hold whose second word is bitmap 5001), RCDATA 5001
        // naming bitmap 5001 in both words, the secondary's end command 11575 (a still), the game end 406 (a
        // still posting 3), a clip command 404 playing clip 405: voice wave 700 (a second), two frames from
        // bitmap 5001, the second a delta (5002), the relay 408 (its words 409: bitmap 5001, then command 404
        // on the second advisor), and the characters' voice lists (200-267, 305: one voice, 700). The
        // briefing modules (ALBRIEF and EMBRIEF, kept as .bak for OPENSWR_DEMO_BRIEFING) are the same, their
        // clip's voice their own (13).
        foreach (var name in new[] { "ALSPRITE.DLL", "EMSPRITE.DLL", "ALBRIEF.DLL.bak", "EMBRIEF.DLL.bak" })
        {
            var sprites = Bitmaps([5001]);
            foreach (ushort id in new ushort[] { 401, 402, 403 }) sprites.Add(ResId.RcData, id, Words(18, 5001, 15, 0));
            sprites.Add(ResId.RcData, 5001, Words(5001, 5001));
            sprites.Add(ResId.RcData, 11575, Words(17, 5001, 0, 0)).Add(ResId.RcData, 406, Words(17, 5001, 3, 0));
            sprites.Add(ResId.RcData, 404, Words(4, 405, 0, 0)).Add(ResId.RcData, 405, Words(0, 700, name.Contains("BRIEF") ? (ushort)13 : (ushort)0, 2, 5001));
            sprites.Add(ResId.RcData, 408, Words(20, 409, 0, 0)).Add(ResId.RcData, 409, Words(0, 5001, 404)).Add(ResId.Wave, 700, MediaWriter.Wave(11025));
            sprites.Add(new ResId(302), 5002, MediaWriter.Delta(8, 8));
            foreach (var id in Ids((200, 267), (305, 305))) sprites.Add(ResId.RcData, id, Words(1, 700));
            yield return (name, sprites);
        }

        // REBEXE.EXE: the arrow (group 1001) and cross (group 1002) cursors.
        var exe = new PeWriter();
        foreach (var (group, image, hot) in new[] { ((ushort)1001, (ushort)1, 8), ((ushort)1002, (ushort)2, 16) })
        {
            var (g, i) = MediaWriter.Cursor(image, hot, hot);
            exe.Add(OpenSWR.Data.Cursors.GroupType, group, g).Add(OpenSWR.Data.Cursors.ImageType, image, i);
        }
        yield return ("REBEXE.EXE", exe);
    }

    /// <summary>The EData file of an encyclopaedia picture.</summary>
    private static string Picture(int id) => $"E{id}.BMP";

    private static byte[] Words(params ushort[] words) => [.. words.SelectMany(BitConverter.GetBytes)];

    /// <summary>A whole record of <paramref name="size"/> bytes: the common prefix (word 1, set: the type is in play), every body word
    /// <paramref name="fill"/>, then the side flags (for unit records) and the given fields by byte offset.</summary>
    private static uint[] Rec(Dictionary<int, string> names, uint sdRef, int size, string name, uint fill,
        uint sides, (uint Min, uint Max) producer, params (int Offset, uint Value)[] fields)
    {
        var w = new uint[size / 4];
        Array.Fill(w, fill, 6, w.Length - 6);
        int id = names.Count + 1;
        names[id] = name;
        (w[0], w[1], w[2], w[3], w[4], w[5]) = (sdRef & 0xFFFFFF, 1, producer.Min, producer.Max, sdRef >> 24, (uint)id);
        if (sides != 0) (w[6], w[7]) = (sides & A, (sides & E) >> 1);
        foreach (var (offset, value) in fields) w[offset / 4] = value;
        return w;
    }

    private static readonly (uint, uint) None = (0, 0), Yards = (0x28, 0x29), Barracks = (0x29, 0x2A),
        Builders = (0x2A, 0x2B);

    /// <summary>The 17 SD files of GameDefinitions.LoadedSd; <paramref name="names"/> collects each record's name by StringId.</summary>
    private static IEnumerable<(string Stem, byte[] Data)> Sd(Dictionary<int, string> names)
    {
        uint[] R(uint sdRef, int size, string name, uint fill, uint sides, (uint, uint) producer,
            params (int, uint)[] fields) => Rec(names, sdRef, size, name, fill, sides, producer, fields);
        (string, byte[]) F(string stem, uint min, uint max, params uint[][] records)
            => (stem, DatWriter.Sd(min, max, records));

        // Sector 1 is the core (Group 1); 2 and 3 are rim sectors. Every sector is in the smallest galaxy and holds
        // ten systems, as the computer opponent's sector rules assume; each is placed at the top left of its systems
        // (a sector spans 1024/13 by 1024/10).
        yield return F("SECTORSD", 0x80, 0x90,
            R(0x80000001, 36, "Hearth Sector", 0, 0, None, (0x18, 1), (0x1C, 1), (0x20, 102 | 90u << 16)),
            R(0x80000002, 36, "Drift Sector", 0, 0, None, (0x18, 2), (0x1C, 1), (0x20, 355 | 75u << 16)),
            R(0x80000003, 36, "Ember Sector", 0, 0, None, (0x18, 2), (0x1C, 1), (0x20, 395 | 295u << 16)));
        uint[] Sys(uint sdRef, string name, uint sector, uint x, uint y)
            => R(sdRef, 44, name, 0, 0, None, (0x18, sector), (0x1C, 1), (0x24, x | y << 16));
        yield return F("SYSTEMSD", 0x90, 0x98,
            Sys(0x90000109, "Capitalis", 1, 140, 110), Sys(0x90000064, "Vantor", 1, 150, 130),
            Sys(0x90000065, "Oressa", 1, 120, 140), Sys(0x90000066, "Kelm", 1, 160, 95),
            Sys(0x90000067, "Tiros", 1, 105, 100), Sys(0x90000068, "Ambrel", 1, 155, 150),
            Sys(0x92000121, "Greenhold", 2, 360, 90), Sys(0x92000069, "Duskmere", 2, 400, 130),
            Sys(0x9200006A, "Farlow", 2, 420, 80), Sys(0x9200006B, "Cindra", 3, 400, 300),
            Sys(0x9200006C, "Ashfall", 3, 450, 340), Sys(0x9000006D, "Lumen", 1, 125, 95),
            Sys(0x9000006E, "Serrat", 1, 110, 125), Sys(0x9000006F, "Quorra", 1, 170, 120),
            Sys(0x90000070, "Halden", 1, 135, 165), Sys(0x92000071, "Morrow", 2, 375, 110),
            Sys(0x92000072, "Thessal", 2, 390, 85), Sys(0x92000073, "Vell", 2, 410, 105),
            Sys(0x92000074, "Brackwater", 2, 365, 140), Sys(0x92000075, "Orin", 2, 425, 125),
            Sys(0x92000076, "Sable", 2, 385, 160), Sys(0x92000077, "Corvin", 2, 415, 155),
            Sys(0x92000078, "Emberly", 3, 420, 310), Sys(0x92000079, "Kaddis", 3, 440, 305),
            Sys(0x9200007A, "Pell", 3, 405, 325), Sys(0x9200007B, "Rusk", 3, 425, 335),
            Sys(0x9200007C, "Tamber", 3, 465, 320), Sys(0x9200007D, "Ulric", 3, 410, 355),
            Sys(0x9200007E, "Wend", 3, 435, 365), Sys(0x9200007F, "Yarrow", 3, 455, 370));
        yield return F("ABODESD", 0x98, 0xA0,
            R(0x98000440, 32, "Rebel Cells", 0, 0, None), R(0x98000441, 32, "Free Port", 0, 0, None),
            R(0x98000442, 32, "Smugglers' Den", 0, 0, None), R(0x98000480, 32, "Imperial Cells", 0, 0, None),
            R(0x98000481, 32, "Sandstone Palace", 0, 0, None));
        yield return F("FLEETSD", 0x08, 0x10, R(0x08000004, 32, "Fleet", 0, 0, None));
        yield return F("MANMGRSD", 0xA0, 0xA8, R(0xA0000001, 32, "Manufacturing", 0, 0, None));
        yield return F("UNIQUESD", 0xF0, 0x100,
            R(0xF2000003, 32, "Staging", 0, 0, None), R(0xF8000006, 32, "Mission Manager", 0, 0, None),
            R(0xF9000007, 32, "Bounty Office", 0, 0, None), R(0xF300000F, 32, "Alliance", 0, 0, None),
            R(0xF3000010, 32, "Empire", 0, 0, None));

        // Capital ships: two types per family 0x14-0x17, each side's first buildable from the start, and the Empire's
        // Death Star (family 0x18), which no start fleet holds; every unstated stat is 5.
        uint[] Ship(uint sdRef, string name, uint side, uint order) => R(sdRef, 200, name, 5, side, Yards,
            (0x20, 20 + 5 * order), (0x24, 2 + order), (0x28, order - 1), (0x38, 30), (0x98, 60 + 20 * order),
            (0xA4, 0), (0xBC, 2), (0xC0, 2), (0xC4, 0));
        yield return F("CAPSHPSD", 0x14, 0x1C,
            Ship(0x14000031, "Lantern Corvette", A, 1), Ship(0x15000032, "Warden Frigate", E, 1),
            Ship(0x16000033, "Heron Cruiser", A, 2), Ship(0x17000034, "Bastion Cruiser", E, 2),
            Ship(0x18000038, "Tyrant Station", E, 3), Ship(0x16000035, "Osprey Carrier", A, 3),
            Ship(0x17000036, "Anvil Dreadnought", E, 4), Ship(0x14000037, "Falconer Battleship", A, 4));
        yield return F("FIGHTSD", 0x1C, 0x20,
            R(0x1C00003B, 168, "Kestrel Squadron", 5, A, Yards, (0x20, 8), (0x24, 1), (0x28, 1), (0xA0, 6)),
            R(0x1D00003C, 168, "Hornet Squadron", 5, E, Yards, (0x20, 6), (0x24, 1), (0x28, 1), (0xA0, 6)));
        uint[] Troop(uint n, string name, uint side) => R(0x10000000 | n, 68, name, 5, side, Barracks,
            (0x20, 4 + n % 5), (0x24, 1), (0x28, n % 5));
        yield return F("TROOPSD", 0x10, 0x14,
            Troop(1, "Alliance Militia", A), Troop(2, "Alliance Army", A), Troop(3, "Alliance Rangers", A),
            Troop(4, "Alliance Guard", A), Troop(5, "Alliance Commandos", A), Troop(6, "Imperial Levy", E),
            Troop(7, "Imperial Marines", E), Troop(8, "Imperial Army", E), Troop(9, "Imperial Guard", E),
            Troop(10, "Imperial Shocktroops", E));

        // Facilities: ALLFACSD holds 52-byte records; MANFACSD and PROFACSD 56-byte ones with a ProcessingRate.
        uint[] Fac(uint sdRef, string name, int size, uint sides) => R(sdRef, size, name, 5, sides, Builders,
            (0x20, 10), (0x24, 1), (0x28, 0), (size - 4, size == 56 ? 10u : 5u));
        yield return F("ALLFACSD", 0x20, 0x22, Fac(0x20000001, "Relay Station", 52, Both),
            Fac(0x21000002, "Command Post", 52, A));
        yield return F("DEFFACSD", 0x22, 0x28,
            R(0x22000001, 60, "Ion Battery", 5, Both, Builders, (0x20, 10), (0x24, 1), (0x28, 2)),
            R(0x23000002, 60, "Shield Dome", 5, Both, Builders, (0x20, 10), (0x24, 1), (0x28, 2)),
            R(0x24000003, 60, "Generator Core", 5, Both, Builders, (0x20, 12), (0x24, 1), (0x28, 3)),
            R(0x25000004, 60, "Moon Shield", 5, E, Builders, (0x20, 20), (0x24, 2), (0x28, 3)));
        yield return F("MANFACSD", 0x28, 0x2C, Fac(0x28000001, "Orbital Yard", 56, Both),
            Fac(0x29000002, "Drill Camp", 56, Both), Fac(0x2A000003, "Construction Yard", 56, Both));
        yield return F("PROFACSD", 0x2C, 0x30, Fac(0x2C000001, "Ore Mine", 56, Both),
            Fac(0x2D000002, "Refinery", 56, Both));

        // Characters: eight skills of base and variance at 0x30-0x6F, Jedi chance 0x70, known Jedi
        // 0x74, Jedi level 0x78 (variance 10 at 0x7C), may lead fleets/forces/armies 0x80-0x88, loyal 0x8C, trainer 0x90.
        // For the story: 0x32000242 has the potential that the trainer 0x38000341, placed beside it and stronger than
        // any Force it finds, discovers and can teach; 0x35000281 knows the Force from the start.
        uint[] Char(uint sdRef, string name, uint side, uint jedi, uint known, uint loyal, uint trainer, uint level = 20)
        {
            var skills = Enumerable.Range(0, 16).Select(i => (0x30 + 4 * i, i % 2 == 0 ? 40u : 20u));
            return R(sdRef, 148, name, 0, side, None, [.. skills, (0x70, jedi), (0x74, known), (0x78, level),
                (0x7C, 10), (0x80, 1), (0x84, 1), (0x88, 1), (0x8C, loyal), (0x90, trainer)]);
        }
        yield return F("MJCHARSD", 0x30, 0x38,
            Char(0x30000240, "Mara Vell", A, 90, 0, 1, 0), Char(0x31000241, "Dorin Kast", A, 10, 0, 1, 0),
            Char(0x32000242, "Lysa Tor", A, 100, 0, 1, 0), Char(0x33000243, "Old Bren", A, 5, 0, 1, 0),
            Char(0x34000280, "Lord Varkas", E, 100, 1, 1, 0), Char(0x35000281, "Regent Hollin", E, 100, 1, 1, 0));
        yield return F("MNCHARSD", 0x38, 0x3C,
            Char(0x38000341, "Tam Ordo", A, 100, 1, 0, 1, 60), Char(0x38000343, "Wes Calder", A, 5, 0, 0, 0),
            Char(0x38000344, "Nia Sorn", A, 5, 0, 0, 0), Char(0x38000345, "Pell Ardan", A, 5, 0, 0, 0),
            Char(0x38000380, "Admiral Krenn", E, 5, 0, 0, 0), Char(0x38000381, "General Vosk", E, 5, 0, 0, 0),
            Char(0x38000382, "Moff Telar", E, 5, 0, 0, 0), Char(0x38000383, "Captain Idris", E, 5, 0, 0, 0),
            Char(0x3800038C, "Agent Sable", E, 5, 0, 0, 0), Char(0x38000390, "Colonel Marr", E, 5, 0, 0, 0));

        // Special forces: 1-4 Alliance, 5-9 Empire, one mission bit each; the bounty hunters' bit 4 is the bounty hunt's.
        uint[] Force(uint n, string name) => R(0x3C000000 | n, 116, name, 0, n <= 4 ? A : E, Barracks,
            [(0x20, 6), (0x24, 1), (0x28, 1), (0x2C, 10),
             .. Enumerable.Range(0, 16).Select(i => (0x30 + 4 * i, i % 2 == 0 ? 30u : 15u)), (0x70, n == 9 ? 0x10u : 1u << (int)((n - 1) % 4))]);
        yield return F("SPECFCSD", 0x3C, 0x40, Force(1, "Envoys"), Force(2, "Scouts"), Force(3, "Saboteurs"),
            Force(4, "Infiltrators"), Force(5, "Diplomats"), Force(6, "Spies"), Force(7, "Demolitionists"),
            Force(8, "Assassins"), Force(9, "Bounty Hunters"));

        // Missions: both sides, the special forces of bits 0-3 and characters allowed (0x24 bit 16), 10+-5 days,
        // encounters possible, and every objective and system kind allowed (flags 0x54-0x6C).
        // The unlisted ones (0x34) are the moves the simulation makes by itself; the story missions (kinds 100-115)
        // are one side's, and the bounty hunt takes the bounty hunters alone. A team stays where its mission ends
        // (clean-up rule 0x40: 0), but the bounty hunters always go back (2).
        uint[] Mission(uint sdRef, string name, uint unlisted = 0, uint sides = Both, uint forces = 0xF,
            uint characters = 0x10000, uint cleanUp = 0) => R(sdRef, 112, name, 1, sides, None,
            (0x20, forces), (0x24, characters), (0x28, 10), (0x2C, 5), (0x30, 0), (0x34, unlisted), (0x3C, 0), (0x40, cleanUp),
            (0x48, 0), (0x4C, 0));
        yield return F("MISSNSD", 0x40, 0x74,
            Mission(0x41000001, "Transfer", 1), Mission(0x42000002, "Regroup", 1), Mission(0x43000003, "Autoroute", 1),
            Mission(0x44000004, "Adrift", 1),
            Mission(0x51000010, "Diplomacy"), Mission(0x52000013, "Espionage"), Mission(0x53000020, "Recruitment"),
            Mission(0x53000021, "Recruit Officers"), Mission(0x53000022, "Recruit Leaders"),
            Mission(0x54000015, "Reconnaissance"), Mission(0x55000016, "Rally Support"),
            Mission(0x56000040, "Incite Uprising"), Mission(0x57000080, "Subdue Uprising"),
            Mission(0x61000011, "Rescue"), Mission(0x62000017, "Abduction"), Mission(0x63000081, "Assassination"),
            Mission(0x69000012, "Sabotage"), Mission(0x6A000041, "Station Sabotage"), Mission(0x58000018, "Jedi Training"),
            Mission(0x64000019, "Palace Rescue", sides: A), Mission(0x6500001A, "Bounty Hunt", sides: E, forces: 0x10,
                characters: 0, cleanUp: 2),
            Mission(0x7100001B, "Hermit's Training", sides: A), Mission(0x7200001C, "Den Errand", sides: A),
            Mission(0x7300001D, "Palace Pickup", sides: E));
    }

    /// <summary>The TB tables and the general and side parameters that the simulation reads.</summary>
    private static IEnumerable<(string Stem, byte[] Data)> Tb()
    {
        (int, int)[] chances = [(-1000, 5), (-20, 25), (0, 50), (20, 75), (60, 95)];
        foreach (var t in new[] { "ABDCMSTB", "ASSNMSTB", "DIPLMSTB", "DSSBMSTB", "ESPIMSTB", "FDECOYTB",
                     "FOILTB", "INCTMSTB", "RCRTMSTB", "RESCMSTB", "RLEVADTB", "SBTGMSTB", "SUBDMSTB", "TDECOYTB" })
            yield return (t, DatWriter.Table(chances));
        // A captive's escape try (every 10-20 days, general 2584/2585) seldom works, even unguarded (keys 100 and up).
        yield return ("ESCAPETB", DatWriter.Table([(-1000, 1), (50, 2), (100, 5)]));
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
        yield return ("FACLHQTB", DatWriter.SeedFamilies([(1, 1, [0, 0x28000001, 0x2C000001, 0x21000002]), (2, 1, [0, 0x29000002, 0x2A000003])]));
        yield return ("FACLCRTB", DatWriter.SeedFamilies([(1, 1, [0, 0x28000001, 0x2C000001]), (2, 1, [0, 0x29000002, 0x2A000003])]));
        yield return ("CMUNYVTB", DatWriter.SeedFamilies([(1, 2, [0, 0x10000002]), (2, 1, [0, 0x3C000002])]));
        yield return ("CMUNHQTB", DatWriter.SeedFamilies([(1, 1, [0, 0x10000001]), (2, 1, [0, 0x3C000001])]));
        yield return ("CMUNCRTB", DatWriter.SeedFamilies([(1, 2, [0, 0x10000008]), (2, 1, [0, 0x3C000006])]));
        yield return ("CMUNAFTB", DatWriter.SeedFamilies([(1, 1, [0x14000031, 0x1C00003B]), (2, 1, [0x16000033, 0x10000003])]));
        yield return ("CMUNEFTB", DatWriter.SeedFamilies([(1, 1, [0x17000034, 0x1D00003C]), (2, 1, [0x15000032, 0x10000007])]));
        yield return ("CMUNALTB", DatWriter.SeedFamilies([(1, 1, [0, 0x10000004]), (50, 1, [0x14000031])]));
        yield return ("CMUNEMTB", DatWriter.SeedFamilies([(1, 1, [0, 0x10000009]), (50, 1, [0x15000032])]));

        yield return ("GENERALTB", DatWriter.Params(false, ParamIds.Select(id => (id, General.GetValueOrDefault(id, 10))).ToList()));
        yield return ("SIDETB", DatWriter.Params(true, ParamIds.Select(id => (id, Side.GetValueOrDefault(id, 10))).ToList()));
    }

    /// <summary>Every parameter id the simulation reads (by range); those not in the tables below are 10.</summary>
    private static readonly uint[] ParamIds = new (uint From, uint To)[]
    {
        (1, 2), (512, 520), (1048, 1050), (1536, 1543), (1991, 1996), (2048, 2054), (2560, 2590), (3076, 3090),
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
        // Support a bombardment costs its attacker: a destroyed planet, civilians hit.
        [7705] = -20, [7706] = -5,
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

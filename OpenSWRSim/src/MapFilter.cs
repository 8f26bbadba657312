/*
 * Builds the per-system glyphs for the galaxy map's filter modes from one side's point of view.
 * Cells merges what the side sees live in each system with its frozen views of objects it can no
 * longer see, then Cell chooses a glyph by mode. Most modes reduce a count or level to a step of
 * 0–3 through Glyph, which picks from the owner colour's four-glyph set. Personnel, Idle and
 * AssignableShip feed the personnel modes, and a few helpers serve the title, the mode list and
 * the load sound.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>
/// Hidden marks a cell that gets no glyph; every hidden result from Cell also carries glyph 0.
/// </summary>
public readonly record struct FilterCell(int Glyph, bool Hidden);

/// <summary>Resolved-colour family for each visible map filter's three bands.</summary>
public static class MapFilter {
    /// <summary>
    /// Off is the saved-filter value that LoadSound ignores, and Conflict is the glyph returned
    /// when both sides have fleets in a system.
    /// </summary>
    public const int Off = 128, Conflict = 10160;
    /// <summary>DC.FLT.06 paints only the side-specific title over its map-only background.</summary>
    public static (float, float, float, float, TextFormat) Title(bool sideOne, string text)
        => TextLayout.TextItem(sideOne ? 55 : 120, 40f, sideOne ? 485 : 480, 0f, text, 14, TextFormat.Centred, new(true, false, false));
    /// <summary>The labelled modes.</summary>
    public static bool Supported(int mode) => mode is 16 or 17 or 18 or
        32 or 33 or 34 or 67 or 68 or (>= 81 and <= 84) or (>= 98 and <= 103) or
        (>= 113 and <= 117);
    /// <summary>True when the saved filter differs from the shown one and is not Off.</summary>
    public static bool LoadSound(int shown, int saved) => saved != shown && saved != Off;
    /// <summary>
    /// One row per colour (indexed by colour minus one), each ordered from step 0 to step 3.
    /// </summary>
    private static readonly int[][] Sets = [[10149, 10148, 10147, 10146], [10150, 10151, 10152, 10153], [10154, 10155, 10156, 10157]];
    /// <summary>Maps a value against four break ranges and picks the glyph from the colour's set.</summary>
    public static int Glyph(int c, Owner colour, int a, int b, int d, int e, int f = 1) {
        // Colours outside 1–3 have no glyph set.
        if ((int)colour is < 1 or > 3) return 0;
        int step = c >= a ? 3 : d <= c && c <= b ? 2 : f <= c && c <= e ? 1 : 0;
        return Sets[(int)colour - 1][step];
    }
    private readonly record struct Seen(GameObject Object, Owner Owner, bool Usable, bool Existing, bool Enroute);
    public static Dictionary<StarSystem, FilterCell> Cells(GameState game, Owner side, int mode, IReadOnlyCollection<int>? list = null) {
        // Views keyed by (object, side) whose object sits in a system but is not currently seen;
        // their stored owner and flags stand in for live values, and "existing" means created and
        // not destroyed.
        var frozen = game.Views.Where(kv => kv.Key.Item2 == side && kv.Value.Parent is StarSystem && !Sees(kv.Key.Item1, side))
            .ToLookup(kv => (StarSystem)kv.Value.Parent!, kv => new Seen(kv.Key.Item1, kv.Value.Owner, kv.Value.Usable, kv.Value.Created && !kv.Value.Destroyed, kv.Value.Enroute));
        return game.Systems.ToDictionary(s => s, s => {
            // Live objects the side owns or sees come first, then that system's frozen views, so
            // Count and My cover both.
            var contents = s.Contents.Where(o => Sees(o, side)).Select(o => new Seen(o, o.Owner, o.Usable, o.Existing, o.Enroute))
                .Concat(frozen[s]).ToList();
            return Cell(game, side, s, mode, contents, list);
        });
    }
    private static bool Sees(GameObject o, Owner side) => o.Owner == side || Knowledge.IsLive(o, side);
    private static FilterCell Cell(GameState game, Owner side, StarSystem s, int mode, List<Seen> contents, IReadOnlyCollection<int>? list) {
        var seen = Knowledge.See(game, s, side);
        var other = side == Owner.Alliance ? Owner.Empire : Owner.Alliance;
        if (mode is 146 or 147)
            return seen.Explored && list is not null && list.Contains((int)OpenSWR.Data.Dat.SdRef.IndexOf(s.Type)) ? new(Glyph(7, mode == 146 ? Owner.Empire : Owner.Alliance, 6, 5, 3, 2), false) : new(0, true);
        if (mode == 23) return seen.Explored ? new(0, true) : new(Glyph(82, Owner.Neutral, 81, 80, 60, 59, 50), false);
        // && binds before ||, so unexplored systems are hidden except in modes 34 and 68, and
        // destroyed ones except in the fleet and personnel modes.
        if (!seen.Explored && mode is not (34 or 68) || seen.Destroyed && mode is not (32 or 33 or 34 or 67 or 68))
            return new(0, true);
        Owner colour = seen.Owner;
        int Count(uint lo, uint hi) => contents.Count(x => x.Owner == colour && x.Usable && Family.Of(x.Object.Type) >= lo && Family.Of(x.Object.Type) < hi);
        int Val(int c) => Glyph(c, colour, 6, 5, 3, 2);
        switch (mode) {
            // Support is stored from the Alliance view, so the Empire sees 100 minus it; e.g. 30
            // becomes 70, which lands in 60–80, step 2.
            case 16 or 17: int support = side == Owner.Alliance ? seen.Support : 100 - seen.Support; return new(Glyph(support, colour, 81, 80, 60, 59, 50), false);
            case 18: return new(Glyph(seen.Uprising ? 1 : 0, colour, 1, 1, 1, 1, 1), false);
            case 19 or 20 or 21 or 22: {
                Owner want = mode is 19 or 20 ? side : other;
                bool truth = Knowledge.Control(game, s, side).Support == want;
                // Modes 19 and 21 light a cell when the system's control matches want, and 20 and
                // 22 when it does not; in both cases the display colour must also equal want.
                bool value = colour == want && (mode is 19 or 21 ? truth : !truth);
                return new(Glyph(value ? 82 : 0, colour, 81, 80, 60, 59, 50), false);
            }
            case 32 or 33 or 34: {
                // Mode 34 counts fleets that exist and are en route, the other modes count usable
                // fleets.
                int My(Owner o) => contents.Count(x => x.Object is Fleet && x.Owner == o && (mode == 34 ? x.Enroute && x.Existing : x.Usable));
                int m = My(side), h = My(other);
                if (m > 0 && h > 0) return new(Conflict, false);
                if (h > 0) return new(Glyph(h, other, 3, 2, 2, 1, 1), false);
                if (m > 0) return new(Glyph(m, side, 3, 2, 2, 1, 1), false);
                // With nothing seen, an unexplored system stays visible but empty.
                if (mode == 34 && !seen.Explored) return new(0, false); // ground truth decides presence
                return new(Glyph(My(colour), colour, 3, 2, 2, 1, 1), false);
            }
            case 67 or 68: {
                // Mode 67 counts idle personnel, mode 68 busy ones; own counts win the colour over
                // the other side's.
                var (u, h) = Personnel(s, side, mode == 67);
                Owner o = u > 0 ? side : h > 0 ? other : colour;
                return new(Glyph(u > 0 ? u : h, o, 1, 1, 1, 1, 1), false);
            }
            case 81: return new(Val(s.Energy - s.UsedEnergy), false);
            case 82: return new(Glyph(s.RawMaterials - s.UsedRaw, colour, 3, 2, 2, 1, 1), false);
            case 83: return new(Val(Count(44, 45)), false);
            case 84: return new(Val(Count(45, 46)), false);
            case 97: return new(Glyph(Count(40, 44) > 0 ? 1 : 0, colour, 1, 1, 1, 1, 1), false);
            case 98: return new(Glyph(Count(40, 41), colour, 5, 4, 2, 1, 1), false);
            case 99: return new(Glyph(Count(41, 42), colour, 5, 4, 2, 1, 1), false);
            case 100: return new(Glyph(Count(42, 43), colour, 5, 4, 2, 1, 1), false);
            case 101 or 102 or 103: {
                var kind = mode == 101 ? ManufacturingKind.Ship : mode == 102 ? ManufacturingKind.Training : ManufacturingKind.Construction;
                // 15 marks an own manager that has members but no orders, which reaches step 3
                // under both break sets.
                int idle = colour == side && s.Managers[(int)kind] is {} man && Economy.Members(man).Count > 0 && man.Orders.Count == 0 ? 15 : 0;
                return new(mode == 103 ? Glyph(idle, colour, 5, 4, 3, 1, 1) : Glyph(idle, colour, 5, 4, 2, 1, 1), false);
            }
            case 113: return new(Val(Count(16, 20)), false);
            case 114: return new(Val(Count(28, 32)), false);
            case 115: return new(Glyph(Count(37, 38), colour, 1, 1, 1, 1, 1), false);
            case 116: return new(Val(Count(36, 37)), false);
            case 117: return new(Val(Count(34, 35) + Count(35, 36)), false);
            case 145: return new(Val(Count(16, 20) + Count(34, 40) + Count(28, 32)), false);
            default: return new(0, false);
        }
    }
    /// <summary>
    /// Non-characters need only be usable and off mission; characters must also be uncaptured and
    /// hold a military command.
    /// </summary>
    internal static bool Idle(Agent a) => a.Usable && !a.OnMission && a is not Character { Captured: true } && a is not Character { CommandKind: not CharacterCommandKind.Military };
    internal static bool AssignableShip(GameObject o) { uint f = Family.Of(o.Type); return f is >= 48 and < 64 && o.Existing; }
    private static (int Usable, int Hidden) Personnel(StarSystem s, Owner side, bool idle) {
        // Agents aboard capital ships in visible fleets; characters of any owner are included,
        // other agents only when they belong to the side.
        var sensed = s.Contents.OfType<Fleet>().Where(f => Sees(f, side))
            .SelectMany(f => f.Contents.Where(x => Family.IsCapitalShip(x.Type)))
            .SelectMany(ship => ship.Contents.OfType<Agent>().Where(a => AssignableShip(a) && (a is Character || a.Owner == side))).ToList();
        var own = s.Contents.OfType<Agent>().Where(a => AssignableShip(a) && a.Owner == side).Concat(sensed.Where(a => a.Owner == side)).Count(a => Idle(a) == idle);
        var hidden = sensed.Where(a => a.Owner != side).Count(a => Idle(a) == idle);
        return (own, hidden);
    }
}

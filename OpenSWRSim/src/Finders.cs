using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>One finder row: the object plus its display text and, for location rows, the per-type
/// unit counts and whether all units of each type are usable (empty for systems and characters).
/// </summary>
public sealed record FinderRow(GameObject Key, string Text, int[]? Counts = null, bool[]? Usable = null);

/// <summary>The list-producing finders (20..23) and their row texts. Every list is sorted by its
/// row text, ignoring case.</summary>
public static class Finders
{
    public const int SystemFinder = 20;
    public const int FleetFinder = 21;
    public const int TroopFinder = 22;
    public const int PersonnelFinder = 23;

    /// <summary>
    /// OrdinalIgnoreCase matches the char.ToUpperInvariant comparison in TypeAhead, which depends
    /// on rows being in this order.
    /// </summary>
    private static List<FinderRow> Sorted(IEnumerable<FinderRow> rows)
        => rows.OrderBy(r => r.Text, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The systems finder: every system, filtered by what the viewer knows — 2 Alliance,
    /// 3 Empire, 4 explored neutral, 5 unexplored, else all.</summary>
    public static List<FinderRow> Systems(GameState game, Owner side, int filter, Func<GameObject, string> name)
        => Sorted(from s in game.Systems.OrderBy(s => s.Key)
                  where filter switch
                  {
                      // Each filter reads the viewer's knowledge of the system rather than the
                      // system itself, so a list can disagree with the real owner.
                      2 => Knowledge.See(game, s, side).Owner == Owner.Alliance,
                      3 => Knowledge.See(game, s, side).Owner == Owner.Empire,
                      4 => Knowledge.See(game, s, side).Owner == Owner.Neutral && Knowledge.See(game, s, side).Explored,
                      5 => !Knowledge.See(game, s, side).Explored,
                      _ => true,
                  }
                  select new FinderRow(s, name(s)));

    /// <summary>The fleets finder (capital ships when <paramref name="ships"/>, else fleets): existing
    /// objects with a known location outside staging, filtered by the viewed owner — 1 all, 2 owner 1,
    /// else owner 2.</summary>
    public static List<FinderRow> Fleets(GameState game, Owner side, bool ships, int filter, Func<GameObject, string> name)
    {
        IEnumerable<GameObject> list = ships
            ? game.Created.Where(o => Family.IsCapitalShip(o.Type))
            : game.Fleets;
        // Ordering by key before the case-insensitive sort gives rows with equal text a fixed
        // order, because OrderBy is stable.
        return Sorted(from o in list.OrderBy(o => o.Key)
                      select (o, Record: ScreenViews.View(game, o, side))
                      into x
                      where x.Record.Existing && ViewParent(game, x.o, side) is { } parent
                            && !ReferenceEquals(parent, game.Staging) && Family.Of(parent.Type) != 242
                            && (filter == 1 || (int)x.Record.Owner == (filter == 2 ? 1 : 2))
                      select new FinderRow(x.o, name(x.o)));
    }

    /// <summary>The viewer's record of an object's location: its container when seen, else the
    /// parent stored in the viewer's view of it (null when there is none).</summary>
    public static GameObject? ViewParent(GameState game, GameObject o, Owner side)
        => ScreenViews.Sees(o, side) ? o.Container
         : game.Views.TryGetValue((o, side), out var view) ? view.Parent : null;

    /// <summary>The locations finder (troops / personnel): per system and, one level deep, per
    /// carrier of family 8..15, the given owner's units in type range; a row carries the count of
    /// each listed type and whether all units of that type are usable.</summary>
    public static List<FinderRow> Locations(GameState game, Owner side, Owner s, uint lo, uint hi,
                                            uint[] types, Func<GameObject, string> name)
    {
        var rows = new List<FinderRow>();

        // Filters to the given owner and the type range first, so a location whose units are all
        // of other owners or types yields no row.
        FinderRow? Row(GameObject key, List<ViewObject> units)
        {
            units = units.Where(u => u.In(lo, hi) && u.Owner == s).ToList();
            if (units.Count == 0) return null;
            // Counts and usability follow the order of types, one entry per listed type; a type
            // with no units counts 0 and reports usable, since All is true on an empty set.
            return new FinderRow(key, name(key),
                types.Select(t => units.Count(u => u.Object.Type == t)).ToArray(),
                types.Select(t => units.Where(u => u.Object.Type == t).All(u => u.Usable)).ToArray());
        }

        foreach (var sys in game.Systems.OrderBy(x => x.Key))
        {
            var units = ScreenViews.Existing(game, sys, side);
            if (Row(sys, units) is { } a) rows.Add(a);
            // Carriers are family 8..15 (In takes an exclusive upper bound of 16); their contents
            // are read one level deep only, so units inside a carrier within a carrier are not
            // listed.
            foreach (var v in units.Where(c => c.In(8, 16) && c.Owner == s))  // carriers, one level deep
            {
                var sub = ScreenViews.Ships(game, v.Object, side)
                    .SelectMany(x => ScreenViews.Existing(game, x.Object, side)).ToList();
                if (Row(v.Object, sub) is { } b) rows.Add(b);
            }
        }
        // Sorting by text happens last, so systems and carriers are interleaved by name rather
        // than grouped under their system.
        return Sorted(rows);
    }

    /// <summary>The side a character's definition belongs to: Alliance or Empire when only that one
    /// is set, else neutral.</summary>
    public static Owner DefinitionSide(Character c)
        => c.Definition.Alliance != 0 && c.Definition.Empire == 0 ? Owner.Alliance
         : c.Definition.Empire != 0 && c.Definition.Alliance == 0 ? Owner.Empire
         : Owner.Neutral;

    /// <summary>The character finder: characters of family 48..59 of the given side that the viewer
    /// knows to be created, with their row text.</summary>
    public static List<FinderRow> Characters(GameState game, Owner side, Owner filter, Func<GameObject, string> name,
                                             Func<int, string> text)
        => Sorted(from c in game.Characters.Where(c => { uint f = Family.Of(c.Type); return f >= 48 && f < 60; }).OrderBy(c => c.Key)
                  where DefinitionSide(c) == filter && (ScreenViews.Sees(c, side) ? c.Created :
                        game.Views.TryGetValue((c, side), out var v) && v.Created)
                  select new FinderRow(c, CharacterText(game, side, c, name, text)));

    /// <summary>The finder row text of a character — name + location + status and command suffixes,
    /// from the viewer's perspective.</summary>
    public static string CharacterText(GameState game, Owner side, Character c, Func<GameObject, string> name,
                                       Func<int, string> text)
    {
        var view = ScreenViews.View(game, c, side);
        string place;
        // Destroyed reasons 20..22 share one text and every other reason uses another; a destroyed
        // character never shows a location name.
        if (view.Destroyed) place = text(c.DestroyedReason is >= 20 and <= 22 ? 34712 : 34713);
        else if (ViewParent(game, c, side) is { } parent &&
                 (parent is StarSystem || Family.IsCapitalShip(parent.Type) ||
                  Family.Of(parent.Type) is >= 152 and < 160))
            place = name(parent);
        else place = text(6293);
        var full = name(c) + text(6295) + place;
        // Only one status suffix is shown, taken in this order: captured, then a mission of kind
        // 80..127, then injury, then en route.
        var reason = Knowledge.See(game, c, side).Captured ? 34630
                   : view.Mission is { Kind: >= 80 and < 128 } ? 34629
                   : c.Injury != 0 ? 34631 : view.Enroute ? 34628
                   : 0;
        if (reason != 0) full += " ( " + text(reason) + " ) ";
        // Command kinds 1..3 map to text ids 34818, 34817 and 34816; other kinds add no suffix.
        if (c.CommandKind is >= 1 and <= 3)
            full += " ( " + text(34819 - c.CommandKind) + " ) ";
        return full;
    }

    /// <summary>Type-ahead selection: the row with the longest matching case-insensitive prefix
    /// (the first on a tie); 0 when nothing matches, -1 when there is nothing to match.</summary>
    public static int TypeAhead(IReadOnlyList<FinderRow> rows, string typed)
    {
        // An empty typed string or an empty list gives -1; callers must handle it before indexing
        // rows.
        if (typed.Length == 0 || rows.Count == 0) return -1;
        int best = 0, bestMatch = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var text = rows[i].Text;
            int match = 0;
            while (match < typed.Length && match < text.Length &&
                   char.ToUpperInvariant(typed[match]) == char.ToUpperInvariant(text[match])) match++;
            // A row sharing no first character is skipped without ending the search, so leading
            // non-matching rows do not stop it.
            if (match == 0) continue;
            // Only a strictly longer match replaces the best, which keeps the first row on a tie;
            // with no match at all, best stays 0.
            if (match > bestMatch) { best = i; bestMatch = match; }
            else if (match < bestMatch) break;        // stops at a shorter match than the best
        }
        return best;
    }

    /// <summary>The first listed unit of the row's area — the system's units, else the first child
    /// unit's (null when none).</summary>
    public static GameObject? FirstUnit(GameState game, GameObject location, Owner side, uint lo, uint hi)
        => location is StarSystem system
            ? ScreenViews.Existing(game, system, side).FirstOrDefault(u => u.In(lo, hi)).Object
            : ScreenViews.Ships(game, location, side)
                .Select(x => ScreenViews.Existing(game, x.Object, side).FirstOrDefault(u => u.In(lo, hi)).Object)
                .FirstOrDefault(o => o != null);

    /// <summary>The unit types listed per side on the troops screen.</summary>
    public static readonly uint[][] TroopTypes =
    {
        new[] { 0x10000002u, 0x10000001u, 0x10000005u, 0x10000003u, 0x10000004u },
        new[] { 0x10000008u, 0x1000000Au, 0x10000007u, 0x10000006u, 0x10000009u },
    };

    /// <summary>
    /// Special force types listed per side, in the same order as TroopTypes: index 0 and index 1
    /// each hold one side's types.
    /// </summary>
    public static readonly uint[][] SpecialForceTypes =
    {
        new[] { 0x3C000004u, 0x3C000002u, 0x3C000001u, 0x3C000003u },
        new[] { 0x3C000007u, 0x3C000006u, 0x3C000008u, 0x3C000005u },
    };
}

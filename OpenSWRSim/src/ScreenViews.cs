using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// The view objects and mission summaries the screens list, built from the one knowledge rule
/// (<see cref="Knowledge"/>). The alien entries are the same objects as our own view
/// (<c>stellar-systems.md</c>, "Presenting node contents to a side").
/// </summary>
public static class ScreenViews
{
    /// <summary>Whether the side has one of the object's own records: its own, or one triggered.</summary>
    public static bool Sees(GameObject o, Owner side) => o.Owner == side || Knowledge.IsLive(o, side);

    /// <summary>The object as that side lists it: its own record, or the one it was last shown.</summary>
    public static ViewObject View(GameState game, GameObject o, Owner side)
    {
        // A seen object shows its live state; otherwise the last view recorded for this side is
        // used, and with no view at all it lists as a neutral, non-existing object with every flag
        // false.
        if (Sees(o, side))
            return new ViewObject(
                o,
                o.Owner,
                o.Existing,
                o.Usable,
                o.Enroute,
                o.Destroyed,
                o.Completed,
                o.Damaged,
                o is Agent a && a.OnMission ? a.Mission : null);
        // A created-then-destroyed view counts as not existing, so Existing leaves it out.
        game.Views.TryGetValue((o, side), out View? v);
        return new ViewObject(
            o,
            v?.Owner ?? Owner.Neutral,
            v is { Created: true, Destroyed: false },
            v?.Usable ?? false,
            v?.Enroute ?? false,
            v?.Destroyed ?? false,
            v?.Completed ?? false,
            v?.Damaged ?? false,
            v?.RoleMission);
    }

    /// <summary>Everything at the location the side knows of, in key order.</summary>
    public static List<ViewObject> Contents(GameState game, GameObject container, Owner side)
    {
        IEnumerable<ViewObject> l =
            from o in container.Contents where Sees(o, side) select View(game, o, side);

        // And the things we learnt were there but no longer see.
        List<ViewObject> list = [.. l];
        // Views this side recorded at this container whose object it no longer sees are added
        // back, so remembered objects stay listed; an object both seen and viewed appears once,
        // through the first query.
        foreach (((GameObject o, Owner owner), View v) in game.Views)
        {
            if (owner == side && v.Parent == container && !Sees(o, side))
                list.Add(View(game, o, side));
        }
        // Ordering by key keeps the list stable whatever order the dictionary yields.
        return list.OrderBy(x => x.Object.Key).ToList();
    }

    /// <summary>What is currently there, alive or not.</summary>
    public static List<ViewObject> Existing(GameState game, GameObject container, Owner side) =>
        [.. Contents(game, container, side).Where(x => x.Existing)];

    private static Owner Enemy(Owner side) => side == Owner.Alliance ? Owner.Empire : Owner.Alliance;

    /// <summary>
    /// Where a system's stars and icon sit on the sector picture (starsystems.md:422-426): the
    /// positions are stored as fractions of the 13 x 10 star grid the sector background images
    /// cut the system pictures into, taken relative to the sector's own bounds.
    /// </summary>
    public static (int X, int Y) PicturePosition(StarSystem s) =>
        (
            (int)Math.Truncate((s.Definition.X - s.Sector.Definition.X) * 13.0 * 235.0 / 1024.0),
            (int)Math.Truncate((s.Definition.Y - s.Sector.Definition.Y) * 10.0 * 360.0 / 1024.0)
        );

    /// <summary>The galaxy map, one sector at a time.</summary>
    public static List<SectorSystem> Sector(GameState game, Sector sector, Owner side) => [.. game.Systems
        .Where(s => s.Sector == sector)
        .OrderBy(s => s.Key)
        .Select(s => SectorEntry(game, s, side))];

    /// <summary>One system as the sector screen lists it.</summary>
    public static SectorSystem SectorEntry(GameState game, StarSystem s, Owner side)
    {
        Seen seen = Knowledge.See(game, s, side);
        (int screenX, int screenY) = PicturePosition(s);
        List<ViewObject> contents = Existing(game, s, side);
        Owner owner = seen.Owner;
        // Support is stored from the Alliance's point of view; the other side sees its complement,
        // e.g. 30 becomes 70.
        int support = side == Owner.Alliance ? seen.Support : 100 - seen.Support;
        return new(
            s,
            (int)s.Definition.Picture,
            screenX,
            screenY,
            owner,
            seen.Destroyed,
            seen.Explored,
            seen.Populated,
            seen.Uprising,
            contents.Any(c => c.In(32u, 34u)),
            s.Energy,
            s.UsedEnergy,
            s.RawMaterials,
            s.UsedRaw,
            support,
            [
                new(4, Facilities(contents, owner).Count, owner),
                new(8, PlanetUnits(contents, owner).Count, owner),
                FleetIcon(contents, side, owner),
                MissionIcon(game, s, side),
            ]
        );
    }

    private static List<ViewObject> Facilities(List<ViewObject> contents, Owner owner) =>
        [
            .. contents.Where(c =>
                c.In(40u, 48u) && c.Owner == owner
            ),
        ];

    // Units at the system, and the characters not on a listed mission.
    private static List<ViewObject> PlanetUnits(List<ViewObject> contents, Owner owner) =>
        [
            .. contents.Where(c =>
                c.Owner == owner
                && (
                    c.In(34u, 40u)
                    || c.In(16u, 20u)
                    || c.In(28u, 32u)
                    || (c.In(48u, 64u) && !Listed(c.Mission))
                )
            ),
        ];

    // Ours where we have fleets, else the enemy's, else those of the system's owner.
    private static SectorIcon FleetIcon(List<ViewObject> contents, Owner side, Owner owner)
    {
        Owner enemy = Enemy(side);
        int n(Owner o) => contents.Count(c => c.In(8u, 16u) && c.Owner == o);
        // n is recounted for each use; the owner fallback maps Neutral to None so an unowned
        // system's icon is uncoloured.
        return n(side) > 0
            ? new(16, n(side), side)
            : n(enemy) > 0
                ? new(16, n(enemy), enemy)
                : new(16, n(owner), owner == Owner.Neutral ? Owner.None : owner);
    }

    /// <summary>Whether a mission is one a player lists at all (<c>missions.md</c>).</summary>
    public static bool Listed(Mission? m) => m is { Record.Unlisted: false };

    /// <summary>The missions a side lists at a system, its own and the enemy's.</summary>
    public static List<Mission> Missions(GameState game, StarSystem s, Owner side) =>
        [
            .. Existing(game, s, side)
                .Where(c => c.In(48u, 64u) && Listed(c.Mission))
                .Select(c => c.Mission)
                .Distinct()
                .OrderBy(m => m.Key),
        ];

    // The enemy's missions colour the icon when there are any; else our own, uncoloured when
    // there are none. Unlisted missions stay out of the count, as they stay off the list itself.
    private static SectorIcon MissionIcon(GameState game, StarSystem s, Owner side)
    {
        List<Mission> list = Missions(game, s, side);
        int n(Owner o) => list.Count(m => m.Owner == o);
        Owner enemy = Enemy(side);
        // Enemy missions win the icon even when this side has more of its own.
        return n(enemy) > 0
            ? new(64, n(enemy), enemy)
            : new(64, n(side), n(side) > 0 ? side : Owner.None);
    }

    /// <summary>The side a system shows a mission in (<c>missions.md</c>).</summary>
    public static Owner MissionSide(GameState game, StarSystem s, Owner side) =>
        MissionIcon(game, s, side).Colour == Owner.None ? Owner.Neutral : MissionIcon(game, s, side).Colour;

    // Those in the family range, still alive; a screen that wants the wrecks too asks for them itself.
    private static List<ViewObject> Of(List<ViewObject> list, uint lo, uint hi) =>
        [.. list.Where(c => c.In(lo, hi) && !c.Destroyed)];

    public static List<ViewObject> Fleets(GameState game, StarSystem s, Owner side) =>
        Of(Existing(game, s, side), 8u, 16u);

    public static List<ViewObject> Ships(GameState game, GameObject fleet, Owner side) =>
        Of(Existing(game, fleet, side), 20u, 28u);

    /// <summary>The tabbed fleet grid's page for <paramref name="tab"/> (<c>ui-screens/stellar-position.md</c>).</summary>
    public static List<ViewObject> FleetContents(GameState game, IEnumerable<GameObject> fleets, int tab, Owner side)
    {
        // A fleet stands for its live ships, anything else for itself; DistinctBy keeps an object
        // from listing twice when fleets overlap.
        List<ViewObject> kept = [.. fleets.SelectMany(f => f is Fleet ? Ships(game, f, side) : [View(game, f, side)]).DistinctBy(x => x.Object)];
        // The first page is the ships themselves; the others look inside them.
        if (tab == 102)
            return kept;
        (uint lo, uint hi) = tab switch
        {
            103 => (28u, 32u),
            104 => (16u, 20u),
            _ => (48u, 64u),
        };
        // Pages other than 102 list what the kept ships carry in that family range, again without
        // repeats.
        return [.. kept.SelectMany(x => Of(Existing(game, x.Object, side), lo, hi)).DistinctBy(x => x.Object)];
    }

    /// <summary>
    /// Which categories are present at the object: a fleet's are those of its ships taken
    /// together, and an object the side sees that cannot move is marked immobile.
    /// </summary>
    public static Presence PresenceMask(GameState game, GameObject o, Owner side)
    {
        // A fleet has no categories of its own; it takes the union of its ships' masks.
        if (o is Fleet)
            return Ships(game, o, side).Aggregate(
                Presence.None,
                (m, s) => m.Or(PresenceMask(game, s.Object, side))
            );
        List<ViewObject> contents = Existing(game, o, side);
        return new(
            contents.Any(c => c.In(28u, 32u)),
            contents.Any(c => c.In(16u, 20u)),
            contents.Any(c => c.In(48u, 64u)),
            Sees(o, side) && Orders.Speed(game, o) == 0
        );
    }

    /// <summary>
    /// The object's category icons in screen order, as (PI.RES id, x) pairs. The other side's
    /// sprites sit fifty ids after the Alliance's, in the same slots (`misc/pictures.md`).
    /// </summary>
    public static List<(int Id, int X)> PresenceIcons(Presence mask, Owner owner)
    {
        // The other side's icons sit fifty ids later; Neutral and None use that offset as well.
        int offset = owner == Owner.Alliance ? 0 : 50;
        List<(int Id, int X)> list = [];
        if (mask.Fighters)
            list.Add((10404 + offset, 25));
        if (mask.Troops)
            list.Add((10405 + offset, 41));
        if (mask.Characters)
            list.Add((10406 + offset, 57));
        if (mask.Immobile)
            list.Add((10430 + offset, 9));
        return list;
    }

    /// <summary>The planet-screen list behind a tab (<c>ui-screens/stellar-position.md</c>).</summary>
    public static List<ViewObject> Planet(GameState game, StarSystem s, int tab, Owner side)
    {
        Seen seen = Knowledge.See(game, s, side);
        // Only objects of the owner this side sees at the system are listed, whatever tab.
        List<ViewObject> at = [.. Existing(game, s, side).Where(c => c.Owner == seen.Owner)];
        return tab switch
        {
            1 => [.. Of(at, 48u, 64u).Where(c => !Listed(c.Mission))],
            2 => Of(at, 16u, 20u),
            3 => Of(at, 28u, 32u),
            4 => Of(at, 36u, 38u),
            _ => Of(at, 34u, 36u),
        };
    }

    /// <summary>The objects of a family range at a system that belong to the owner the side sees there.</summary>
    public static List<ViewObject> Facilities(
        GameState game,
        StarSystem s,
        uint lo,
        uint hi,
        Owner side
    ) =>
        [
            .. Of(Existing(game, s, side), lo, hi)
                .Where(c => c.Owner == Knowledge.See(game, s, side).Owner),
        ];

    /// <summary>The ship, research and crew managers standing at a system, in the order the planet screen stacks them (`stellar-systems.md`, "The manager below the objects' lists"); empty where the system is destroyed (`Starsystem derelict.md`).</summary>
    public static List<ManufacturingManager> ManagerRows(StarSystem s) =>
        s.Destroyed
            ? []
            : [
                .. (
                    from k in new[] { ManufacturingKind.Ship, ManufacturingKind.Training, ManufacturingKind.Construction }
                    select s.Managers[(int)k]
                ).Where(m => m is not null)
            ];

    /// <summary>The planet screen's manager rows, where the side holds the system.</summary>
    public static List<ManufacturingManager> Managers(StarSystem s, Owner side) =>
        s.Owner != side ? [] : ManagerRows(s);

    /// <summary>The picture of a facility: its kind's base, or the wreck's, offset while it is under construction or on its way.</summary>
    public static int FacilityPicture(ViewObject f)
    {
        uint r = SdRef.IndexOf(f.Object.Type);
        int basePicture =
            f.In(44u, 48u)
            ? (r == 2 ? 9030 : 9001)
            : r switch
            {
                1 => 9006,
                2 => 9014,
                3 => 9022,
                4 => 9010,
                5 => 9018,
                _ => 9026,
            };
        // Unfinished takes priority over en route, so an unfinished object en route shows the
        // construction picture; the Alliance's uses +2, everyone else's +1.
        return !f.Completed
            ? basePicture + (f.Owner == Owner.Alliance ? 2 : 1)
            : f.Enroute
                ? basePicture + 3
                : basePicture;
    }

    /// <summary>A mission's team, or its decoys.</summary>
    public static List<Agent> MissionMembers(Mission m, bool decoys) => [.. decoys ? m.Decoys : m.Team];

    /// <summary>The picture string id of an object: a character's or a mission's own, else its definition's (`info/pi-res-index.md`).</summary>
    public static int PictureId(GameState game, GameObject o) =>
        o is Character c ? c.Definition.Common.StringNumber :
        o is Mission m ? m.Record.Common.StringNumber :
        game.Definitions.Resolve(o.Type)?.Common.StringNumber ?? 0;

    /// <summary>How a layer takes part in a picture.</summary>
    public enum PictureRole
    {
        /// <summary>An icon drawn over the body.</summary>
        Overlay,

        /// <summary>A frame drawn before the body.</summary>
        Frame,

        /// <summary>The object's own picture.</summary>
        Base,
    }

    /// <summary>One layer of a picture, with the role it plays in it.</summary>
    public readonly record struct PictureLayer(bool Gokres, int Id, PictureRole Role = PictureRole.Overlay);

    /// <summary>The layers a position screen draws for an object, frames first, then the overlays, then the body.</summary>
    public static List<PictureLayer> Picture(
        GameState game,
        ViewObject v,
        Owner side,
        bool small,
        bool overlays
    )
    {
        int r = PictureId(game, v.Object);
        uint fam = v.Family;
        bool ours = v.Owner == Owner.Alliance;

        List<PictureLayer> layers = [];
        // Families 64–127 offset the body by 4096 for non-Alliance owners; fleets use fixed
        // sprites, 25 on for the small form.
        PictureLayer body =
            fam is >= 64u and < 128u
                ? new(true, (ours ? 0 : 4096) + (small ? r : r + 16384), PictureRole.Base)
                : fam is >= 8u and < 16u
                    ? new(false, (ours ? 10400 : 10450) + (25 * (small ? 1 : 0)), PictureRole.Base)
                : new(true, small ? r : r + 16384, PictureRole.Base);
        // The large character frame and the troop frame go in before the overlays and the body,
        // since frames are drawn first.
        if (!small && fam is >= 48u and < 64u)
            layers.Add(new(false, 11500, PictureRole.Frame));
        if (fam is >= 16u and < 20u)
            layers.Add(new(false, 11513 + (small ? 1 : 0), PictureRole.Frame));
        // Without overlays the body still follows the frames, so the layer order holds.
        if (!overlays)
        {
            // Without overlays only the frames and the bare body.
            layers.Add(body);
            return layers;
        }

        // A destroyed object never gets the en-route overlay.
        bool enroute = v.Enroute && !v.Destroyed;
        if (enroute)
        {
            // Large character pictures only; the small form gets no en-route mark.
            if (fam is >= 48u and < 60u)
            {
                if (!small)
                    layers.Add(new(false, 11501));
            }
            else if (
                fam is >= 60u and < 64u
                && v.Object.Type is not (1006632963 or 1006632965)
            )
                layers.Add(new(false, small ? 11520 : 11501));
            else if (fam is >= 34u and < 40u)
                layers.Add(new(false, 11509 + (small ? 1 : 0)));
            else if (fam is >= 32u and < 48u)
                layers.Add(new(false, 11505 + (small ? 1 : 0)));
            else if (
                fam is >= 16u and < 20u
                && v.Object.Type is not (Refs.AllianceArmy or Refs.EmpireArmy)
            )
                layers.Add(new(false, 11515 + (small ? 1 : 0)));
            else if (fam is >= 8u and < 16u)
                layers.Add(new(false, (ours ? 10423 : 10473) + (3 * (small ? 1 : 0))));
            else
                layers.Add(new(true, small ? r + 4096 : r + 20480));
        }

        if (v.Damaged)
        {
            if (fam is >= 48u and < 64u)
            {
                if (!small)
                    layers.Add(new(false, 11502));
            }
            else if (fam is >= 8u and < 16u)
                layers.Add(new(false, (ours ? 10424 : 10474) + (3 * (small ? 1 : 0))));
            else
                layers.Add(new(true, small ? r + 8192 : r + 24576));
        }

        // The construction mark depends on the owner as seen, not on the viewing side.
        if (!v.Completed)
            layers.Add(new(false, (ours ? 11570 : 11572) + (small ? 1 : 0)));

        // The body comes after the overlays; the prisoner mark, when any, is the only layer after
        // it.
        layers.Add(body);
        // A captured character's picture gets the prisoner overlay.
        if (!small && fam is >= 48u and < 60u
            && Knowledge.See(game, v.Object, side).Captured)
            layers.Add(new(true, r + 28672));
        return layers;
    }

    /// <summary>
    /// The orders a drag from a list of kind <paramref name="sourceKind"/> sends: the move (with
    /// Ctrl, the other order) to <paramref name="move"/>, and, from the crew list, a separate order
    /// taking the rows of kind 4 to <paramref name="dest"/>.
    /// </summary>
    public static List<(int Ctrl, List<(GameObject Object, int Command)> Selection, GameObject Destination)> Drop(
        int sourceKind,
        IReadOnlyList<(GameObject Object, int Command)> selection,
        GameObject? dest,
        GameObject? move,
        bool ctrl
    )
    {
        List<(int, List<(GameObject, int)>, GameObject)> list = [];
        // With nothing to move to, or nothing selected, no order is sent at all, even a 532.
        if (move == null || selection.Count == 0)
            return list;
        int verb = ctrl ? 514 : 513;

        // From the crew list one drag can yield two orders: rows of kind 4 go to dest under 532,
        // the rest go to move; rows of kind 0 go nowhere.
        if (sourceKind == 1)
        {
            // The rows of kind 4 go to the destination on their own; the rows of kinds 0 and 4
            // stay out of the move.
            var loose = selection
                .Where(e => e.Command is not (0 or 4))
                .Select(e => (e.Object, e.Command))
                .ToList();
            var alien = selection
                .Where(e => e.Command == 4)
                .Select(e => (e.Object, 4))
                .ToList();
            if (loose.Count > 0)
                list.Add((verb, loose, move));
            // Rows of kind 4 are dropped silently when there is no destination.
            if (alien.Count > 0 && dest != null)
                list.Add((532, alien, dest));
        }
        else if (sourceKind is 4 or 10)
            list.Add((verb, [.. selection], move));
        else if (sourceKind == 9)
            list.Add((532, [.. selection], move));
        return list;
    }

    /// <summary>
    /// The drop above, for a drop into the side's own fleet: the capital ships the order would take
    /// in are tried one at a time, and a set the order is refused with is listed on its own.
    /// </summary>
    public static List<(int Ctrl, List<(GameObject Object, int Command)> Selection, GameObject Destination)> Drop(
        GameState game,
        Owner side,
        int sourceKind,
        IReadOnlyList<(GameObject Object, int Command)> selection,
        GameObject? dest,
        GameObject? move,
        bool ctrl
    )
    {
        List<(int, List<(GameObject, int)>, GameObject)> set = Drop(sourceKind, selection, dest, move, ctrl);
        // Drops into anything but the side's own fleet keep the plain result.
        if (move is not Fleet fleet || fleet.Owner != side)
            return set;
        List<(int, List<(GameObject, int)>, GameObject)> list = [];
        foreach ((int ctrl2, List<(GameObject, int)> entries, GameObject destination) in set)
        {
            // Only the move orders (513 and 514) are split ship by ship; the 532 order passes
            // through unchanged.
            if (ctrl2 != 514 && ctrl2 != 513)
            {
                list.Add((ctrl2, entries, destination));
                continue;
            }
            // Everything the order would take, a fleet standing for its own capital ships.
            List<GameObject> eligible = [
                .. Orders.Targets(ObjectCommands.Build(ctrl2, side, entries, fleet))
                    .SelectMany(u => u is Fleet f
                        ? f.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Existing && x.Owner == f.Owner)
                        : [u])
                    .Where(u => u != fleet && u.Container != fleet)
                    .Distinct()
                    .OrderBy(u => u.Ref)
            ];
            // Each ship is added to those already accepted; a set the order refuses is listed apart.
            List<(GameObject, int)> eligible2 = [];
            foreach (GameObject ship in eligible)
            {
                // Each ship is tried together with every ship already accepted, so a ship is
                // refused only if it breaks the set so far; with ships A, B, C where B fails, the
                // lists become [A,B] refused and then [A,C] accepted.
                List<(GameObject, int)> grown = [.. eligible2, (ship, 0)];
                if (Orders.Validate(game, ObjectCommands.Build(ctrl2, side, grown, fleet)).Success)
                    eligible2 = grown;
                else
                    list.Add((ctrl2, grown, fleet));
            }
            if (eligible2.Count > 0)
                list.Add((ctrl2, eligible2, fleet));
        }
        return list;
    }

    /// <summary>The first of the side's usable fleets at a system, by reference.</summary>
    public static Fleet? IconFleet(StarSystem s, Owner side) =>
        s.Contents
            .OfType<Fleet>()
            .Where(f => f.Owner == side && f.Existing && f.Usable)
            .OrderBy(f => f.Ref)
            .FirstOrDefault();

    /// <summary>
    /// Where a row's go-to takes the player: the system the object stands at, the tab to open and
    /// the object to select. An object the side knows of no system for has no go-to.
    /// </summary>
    public static (StarSystem System, int Tab, GameObject Select)? GoTo(GameState game, GameObject o, Owner side)
    {
        if (o is StarSystem direct)
            return (direct, 0, direct);
        GameObject? at = o is ManufacturingManager m ? m.System : Parent(o);
        // Objects with no known parent, in staging or inside families 152–159 have no go-to.
        if (at is null || at == game.Staging || Family.Of(at.Type) is >= 152u and < 160u)
            return null;
        uint kind = Family.Of(o.Type);
        // A remembered object not directly at a system falls back to the location the side last
        // saw it at.
        StarSystem? system = at as StarSystem ?? Knowledge.See(game, o, side).Location as StarSystem;
        if (system is null)
            return null;
        if (o is ManufacturingManager)
            return (system, 9, system);
        if (kind is >= 8u and < 16u)
            return (system, 4, system);
        if (kind is >= 20u and < 28u)
            return (system, 4, at);
        if (kind is >= 16u and < 20u or >= 28u and < 32u or >= 48u and < 64u)
        {
            // An object inside something else selects its holder on tab 4 rather than the system.
            if (at is not StarSystem)
                return (system, 4, at);
            // At a system, characters on a listed mission open tab 11, everything else in this
            // group opens tab 10.
            return (system, kind >= 48u && Listed(View(game, o, side).Mission) ? 11 : 10, system);
        }
        if (kind is >= 34u and < 40u)
            return (system, 10, system);
        if (kind is >= 40u and < 48u)
            return (system, 9, system);
        if (kind is >= 64u and < 128u)
            return (system, 11, system);
        return (system, 0, system);

        GameObject? Parent(GameObject x) =>
            Sees(x, side) ? x.Container : game.Views.TryGetValue((x, side), out View? v) ? v.Parent : null;
    }

    /// <summary>
    /// The objects an order moves, each with the days its move takes, in reference order; empty
    /// when the order is refused.
    /// </summary>
    public static List<(GameObject, int)> Transit(
        GameState game,
        Command c
    )
    {
        SortedDictionary<uint, (GameObject, int)> list = new();
        if (!Orders.Validate(game, c).Success)
            return [];
        // from is taken from the order's argument; with no argument every move is 0 days unless
        // both ends are systems.
        GameObject? from = c.ArgRef == null ? null : OpenSWR.Sim.Missions.Location(c.ArgRef);
        foreach (Command o in Orders.Expand(c).Item1)
            foreach ((GameObject t, _) in o.Targets)
            {
                GameObject? at = OpenSWR.Sim.Missions.Location(t);
                // Keyed by reference, so an object reached through several expanded orders is
                // listed once, with the days of the last.
                list[t.Ref] = (
                    t,
                    at is StarSystem system && from is StarSystem origin
                        ? Orders.TravelDays(game, system, origin, Orders.Speed(game, t))
                        : o.Type == 577 && at != null && from != null && at != from ? 1 : 0
                );
            }
        return [.. list.Values];
    }

    /// <summary>The slot a sector's screen opens in: by the sector's side of the map, or the other one when only one is open.</summary>
    public static int SectorSlot(Sector sector, IReadOnlyCollection<int> open)
    {
        int slot = sector.Definition.X < 511 ? 0 : 1;
        // With exactly one screen open the new one takes the other slot whatever the sector's
        // position; this assumes open slots are 0 or 1.
        return open.Count == 1 ? 1 - open.First() : slot;
    }

    /// <summary>One row of the battle start list.</summary>
    public readonly record struct BattleStartRow(GameObject? Object, int StringId, int Font, bool Centred, int PictureX, int TextX);

    /// <summary>
    /// The battle start list for a tab: on tab 3 the system's facilities, troops and special forces;
    /// otherwise that side's fleets, each capital ship with what it carries, and the fighters at the system.
    /// </summary>
    public static List<BattleStartRow> BattleStartRows(StarSystem system, int tab)
    {
        List<BattleStartRow> rows = [];
        if (tab == 3)
        {
            rows.Add(new(null, 6437, 11, true, -1, 0));
            AddClasses(system.Contents, [x => Family.IsFacility(x.Type), x => Family.IsTroop(x.Type), x => Family.IsSpecialForce(x.Type)], 0);
            return rows;
        }

        Owner owner = tab == 1 ? Owner.Alliance : Owner.Empire;
        // Tabs 1 and 2 choose the side and its heading string, 6435 or 6436.
        rows.Add(new(null, 6434 + tab, 11, true, -1, 0));
        foreach (Fleet fleet in system.Contents.OfType<Fleet>().Where(f => f.Owner == owner && f.Usable))
        {
            rows.Add(new(fleet, 0, 5, true, -1, 0));
            foreach (GameObject ship in fleet.Contents.Where(x => Family.IsCapitalShip(x.Type) && x.Usable))
            {
                rows.Add(new(ship, 0, 5, false, 0, 70));
                AddClasses(ship.Contents, [IsFighter, x => Family.IsTroop(x.Type), x => Family.IsSpecialForce(x.Type)], 20);
            }
        }
        // The system heading row appears only if some fighter is usable, and then only usable
        // fighters are listed.
        List<GameObject> fighters = [.. system.Contents.Where(x => x.Owner == owner && IsFighter(x))];
        if (fighters.Any(x => x.Usable))
        {
            rows.Add(new(system, 0, 5, true, -1, 0));
            AddClasses(fighters, [IsFighter], 0);
        }
        return rows;

        void AddClasses(IEnumerable<GameObject> contents, Func<GameObject, bool>[] classes, int indent)
        {
            // Within each class only usable objects are listed, in class order, so one object
            // matching two classes shows twice.
            List<GameObject> usable = [.. contents.Where(x => x.Usable)];
            foreach (Func<GameObject, bool> kind in classes)
                rows.AddRange(usable.Where(kind).Select(x => new BattleStartRow(x, 0, 4, false, indent, indent == 0 ? 70 : 90)));
        }

        static bool IsFighter(GameObject x) => Family.Of(x.Type) is >= 28u and < 32u;
    }

    /// <summary>
    /// The report grid's cells row by row: the operational, captured (when given) and destroyed
    /// columns, an empty column's first cell carrying its caption.
    /// </summary>
    public static List<(T? Item, int StringId)> ReportCells<T>(
        IReadOnlyList<T> operational,
        IReadOnlyList<T>? captured,
        IReadOnlyList<T> destroyed
    ) where T : class
    {
        List<(T? Item, int StringId)> cells = [];
        // With nothing destroyed or captured, the operational caption switches to the one the
        // captured column also uses.
        bool clean = destroyed.Count == 0 && (captured == null || captured.Count == 0);
        (IReadOnlyList<T> List, int Caption)[] columns = captured == null
            ? [(operational, clean ? 34086 : 6464), (destroyed, 6465)]
            : [(operational, clean ? 34086 : 6464), (captured, 34086), (destroyed, 6465)];
        // Rows run to the longer of the operational and destroyed columns, at least one so an
        // empty report still shows its captions; a captured column longer than both is cut off at
        // that count.
        int count = Math.Max(1, Math.Max(operational.Count, destroyed.Count));
        for (int row = 0; row < count; row++)
            foreach ((IReadOnlyList<T> list, int caption) in columns)
                cells.Add(row < list.Count
                    ? (list[row], 0)
                    : (default(T), row == 0 && list.Count == 0 ? caption : 0));
        return cells;
    }
}

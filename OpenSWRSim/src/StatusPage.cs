/*
 * Builds the data behind the status screens: one page per object, a grouped overview of a side's
 * own objects, and the objectives page. Build asks ScreenViews what the given side knows about the
 * object and whether it sees it now. It then picks rows by the object's family number. Where the
 * side does not see the object live, it uses definition values or zeros instead. Each row pairs a
 * string id label with either a formatted value or a string id shown as text, and Num and Frac do
 * all number formatting. The shown code writes only to its own new lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>A status page: its title string and its ordered display items.</summary>
/// <remarks>The engine's status renderers are pure; the render layer turns these into the screen.</remarks>
public sealed record StatusPage(int Title, List<StatusRow> Rows, List<StatusItem> Items)
{
    /// <summary>
    /// String ids shared by several cases, passed to Row either as a label or as the text id shown
    /// in place of a value.
    /// </summary>
    private const int Status = 34406;
    private const int Eta = 34662;
    private const int Day = 14356;
    private const int Maintenance = 34385;
    private const int Yes = 34646;
    private const int No = 34645;
    private const int Attached = 34736;
    private const int Location = 34404;
    private const int EnrouteText = 34628;
    private const int UnderConstruction = 34647;
    private const int Active = 34659;
    private const int Awaiting = 34632;
    private const int NotAssigned = 34658;
    private const int None = 34644;
    private const int OnMission = 34629;

    /// <summary>Renders one object's status page.</summary>
    /// <remarks>Pure: it only reads state and the definitions.</remarks>
    public static StatusPage Build(GameState game, Owner side, GameObject o, Func<GameObject, string> name, Func<SdCommon, string> definition)
    {
        var rows = new List<StatusRow>();
        // view is the side's knowledge of o, and live says whether the side sees o now. Every
        // live-gated value below (critical levels, skills, damage, container) falls back to a
        // definition value or zero when live is false.
        var view = ScreenViews.View(game, o, side);
        var live = ScreenViews.Sees(o, side);
        // Callers use value and text as alternatives: a formatted string with text 0, or an empty
        // string with a text id.
        void Row(int label, string value = "", int text = 0, bool colon = false) => rows.Add(new(label, value, text, colon));
        void Yesno(int label, bool yes) => Row(label, "", yes ? Yes : No);
        string Named(GameObject? x) => x == null ? "" : name(x);
        // The ETA row is added only when the object is en route, seen live by this side and has a
        // nonzero Eta, so the number of rows on a page can vary.
        void EtaRow(GameObject x, ViewObject xv) { if (xv.Enroute && ScreenViews.Sees(x, side) && x.Eta != 0) Row(Eta, Num(x.Eta), Day); }
        // Only families 16 to 63 carry a maintenance cost; every other family shows 0.
        void Maint() => Row(Maintenance, Num(view.Family is >= 16 and < 64 ? game.MaintenanceCost(o.Type) : 0));
        // En route takes precedence; otherwise an incomplete object is under construction and a
        // completed one is active.
        void Activity() => Row(Status, "", view.Enroute ? EnrouteText : !view.Completed ? UnderConstruction : Active);
        int Critical(int k) => live ? o.Critical(k) : 0;
        // Each critical level removes a quarter of the value, multiplied as long so a large uint
        // cannot overflow. For example, value 12 at critical 1 gives 12*3/4 = 9, and at critical 4
        // gives 0. When not live, Critical is 0, so the full value shows.
        long Recharged(uint value, int k) => (long)value * (4 - Critical(k)) / 4;
        // Uses the agent's current skill in slot i only when the object is seen live and is an
        // Agent; otherwise it uses the definition's base value.
        int SkillOf(int i, Skill s) => live && o is Agent a ? (int)(uint)a.Skills[i] : (int)s.Base;

        // A live object reports its real container. Otherwise the last parent this side recorded
        // for it in game.Views is used, or null, which Named turns into an empty string.
        GameObject? located = live ? o.Container : game.Views.TryGetValue((o, side), out var known) ? known.Parent : null;
        var family = view.Family;
        var record = o is StarSystem or Mission or ManufacturingManager ? default! : game.Definitions.Resolve(o.Type);

        List<ViewObject> MembersOf(GameObject c) => ScreenViews.Existing(game, c, side);
        // Flattens depth-first: each member is followed by all of its own members, so characters
        // nested inside ships are reached.
        IEnumerable<ViewObject> Troops(GameObject c) => MembersOf(c).SelectMany(x => new[] { x }.Concat(Troops(x.Object)));
        // Takes the first Character in that depth-first order whose CommandKind equals kind, or an
        // empty name if there is none.
        string LeaderOf(GameObject c, int kind) => Troops(c).Select(x => x.Object).OfType<Character>().FirstOrDefault(ch => ch.CommandKind == kind) is Character leader ? Named(leader) : "";
        void Leader(int label, GameObject c, int kind, bool colon)
        { var named = LeaderOf(c, kind); if (named == "") Row(label, "", NotAssigned, colon); else Row(label, named, 0, colon); }

        // Cases match half-open family ranges. Every break below happens before any row is added,
        // so a missing definition or a mismatched type yields title 0 with no rows, the same as a
        // family no case covers.
        switch (family)
        {
            case >= 8 and < 16:
                // Unlike Activity, a completed object here shows the en-route text only when
                // EnrouteActive is set and it is seen live; otherwise it shows Awaiting.
                Row(Status, "", view.Enroute ? EnrouteText : view.Completed ? (o.EnrouteActive && live ? EnrouteText : Awaiting) : UnderConstruction);
                EtaRow(o, view);
                Leader(12358, o, 2, true);
                Leader(12360, o, 3, true);
                Leader(12356, o, 1, true);
                // Same 20–28 family range as the capital-ship case below.
                var ships = MembersOf(o).Where(x => x.In(20, 28)).ToList();
                Row(34624, Num(ships.Count));
                Row(34564);
                // Member ships without a capital-ship definition are dropped, so the capacity sums
                // cover only resolved records and are totalled as long.
                var capitals = ships.Select(x => game.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == x.Object.Type)).Where(r => r != null).ToList();
                Row(14368, Num(capitals.Sum(r => (long)r!.FighterCapacity)), 0, true);
                Row(34565, Num(capitals.Sum(r => (long)r!.TroopCapacity)));
                Row(34566);
                // Only the direct members of each ship are counted, one level down, unlike the
                // recursive Troops.
                var carried = ships.SelectMany(x => MembersOf(x.Object)).ToList();
                Row(14368, Num(carried.Count(x => x.In(28, 32))), 0, true);
                Row(34565, Num(carried.Count(x => x.In(16, 20))));
                Row(34567, Num(carried.Count(x => x.In(48, 64))));
                Row(34625, Num(ships.Count(x => x.Damaged)));
                // Live objects use the real speed from Orders.Speed; otherwise the answer is yes
                // if any member's definition has a nonzero hyperdrive.
                Yesno(34387, live ? Orders.Speed(game, o) != 0 : capitals.Any(r => r!.Hyperdrive != 0));
                return new(34616, rows, new());
            case >= 20 and < 28:
                // Capital-ship definitions are looked up by matching Common.Ref to the object's
                // type. With no match, the case breaks before adding rows.
                CapitalShipRecord capital = game.Definitions.CapitalShips.FirstOrDefault(r => r!.Common.Ref == o.Type)!;
                if (capital == null) break;
                Row(34819, definition(capital.Common));
                Row(34563, Named(located));
                Row(Status, "", view.Enroute ? EnrouteText : !view.Completed ? UnderConstruction : Awaiting);
                EtaRow(o, view);
                Maint();
                Row(34564);
                Row(34457, Num(capital.FighterCapacity));
                Row(34565, Num(capital.TroopCapacity));
                Row(34566);
                var members = MembersOf(o).ToList();
                Row(34457, Num(members.Count(x => x.In(28, 32))));
                Row(34565, Num(members.Count(x => x.In(16, 20))));
                Row(34567, Num(members.Count(x => x.In(48, 64))));
                Yesno(34568, view.Damaged);
                // Any critical level at slot 4 zeroes the current hyperdrive. For example,
                // Hyperdrive 2 shows "2:2" at level 0 and "0:2" at level 1 or more.
                Row(34569, Frac(capital.Hyperdrive * (1 - Math.Min(1, Critical(4))), capital.Hyperdrive));
                // Hull damage is subtracted only when seen live, so an unseen ship always shows a
                // full hull.
                Row(34576, Frac(capital.Hull - (live ? o.HullDamage : 0), capital.Hull));
                Row(34577, Num(capital.DamageControl));
                // In this code, critical slot 0 scales shields, 1 weapons, 2 the tractor beam and
                // 3 speed.
                Row(34578, Frac(Recharged(capital.ShieldRechargeRate, 0), capital.ShieldRechargeRate));
                Row(34388, Num(capital.ShieldStrength));
                Row(34579, Frac(Recharged(capital.TractorBeamPower, 2), capital.TractorBeamPower));
                Row(34580, Frac(Recharged(capital.Speed, 3), capital.Speed));
                Row(34390, Num(capital.Maneuverability));
                Row(34391, Num(capital.Detection));
                Row(34581, Frac(Recharged(capital.WeaponRechargeRate, 1), capital.WeaponRechargeRate));
                Row(34582, Num(capital.Bombardment));
                // Four arcs, each a header row followed by turbolaser, ion cannon and laser cannon
                // counts.
                foreach (var (head, loads) in new[] { (34583, capital.Fore), (34592, capital.Aft), (34593, capital.Starboard), (34594, capital.Port) })
                {
                    Row(head); Row(34584, Num(loads.Turbolaser)); Row(34401, Num(loads.IonCannon)); Row(34585, Num(loads.LaserCannon));
                }
                return new(34562, rows, new());
            case >= 48 and < 60:
                if (o is not Character agent) break;
                int CharacterSkill(int i, Skill s) => (int)(live ? (uint)agent.Skills[i] : s.Base);
                // A vessel is named only for a live character with a nonzero CommandKind. It is
                // the container when that is a Fleet or StarSystem, otherwise the container's
                // container if that is a Fleet, otherwise null and the None text.
                GameObject? vessel = live && agent.CommandKind != 0
                    ? agent.Container is Fleet or StarSystem ? agent.Container : agent.Container?.Container as Fleet
                    : null;
                if (vessel == null) Row(34596, "", None);
                else Row(34596, name(vessel));
                Row(Attached, Named(located));
                var seen = Knowledge.See(game, agent, side);
                // Precedence: en route, then captured as this side knows it, then injured (live
                // only), then on a mission whose record is not unlisted, else awaiting.
                Row(Status, "", view.Enroute ? EnrouteText : seen.Captured ? 34630 : live && agent.Injury != 0 ? 34631 : view.Mission is { Record.Unlisted: false } ? OnMission : Awaiting);
                EtaRow(o, view);
                var forceValue = (int)(live ? (uint)agent.Force : agent.Definition.JediLevel.Base);
                // Tiers by threshold 120, 100, 80, 20, 10. For example, 85 gives 34641 and 9 gives
                // None.
                Row(34597, "", forceValue >= 120 ? 34643 : forceValue >= 100 ? 34642 : forceValue >= 80 ? 34641 : forceValue >= 20 ? 34640 : forceValue >= 10 ? 34633 : None);
                var agentSkills = agent.Definition.Skills;
                Row(34598, Num(CharacterSkill(0, agentSkills.Diplomacy)));
                Row(34599, Num(CharacterSkill(1, agentSkills.Espionage)));
                Row(34600, Num(CharacterSkill(5, agentSkills.Combat)));
                Row(34601, Num(CharacterSkill(6, agentSkills.Leadership)));
                Row(34608);
                Yesno(34609, CharacterSkill(2, agentSkills.ShipDesign) != 0);
                Yesno(34610, CharacterSkill(3, agentSkills.TroopTraining) != 0);
                Yesno(34611, CharacterSkill(4, agentSkills.FacilityDesign) != 0);
                Row(34615);
                Yesno(34435, agent.Definition.CanBeAdmiral != 0);
                Yesno(34433, agent.Definition.CanBeGeneral != 0);
                Yesno(34434, agent.Definition.CanBeCommander != 0);
                return new(34595, rows, new());
            // Defense values are added only from family 34 up, and only when a defense facility
            // definition matches the type.
            case >= 32 and < 40:
                EtaRow(o, view);
                Row(Location, Named(located));
                Activity();
                Maint();
                if (family >= 34) { if (game.Definitions.DefenseFacilities.FirstOrDefault(r => r!.Common.Ref == o.Type) is { } df) { Row(34393, Num(df.AttackStrength)); Row(34627, Num(df.ShieldStrength)); Row(34409, Num(df.BombardmentDefense)); } }
                return new(34403, rows, new());
            case >= 28 and < 32:
                if (game.Definitions.Fighters.FirstOrDefault(r => r!.Common.Ref == o.Type) is not { } fighter) break;
                Row(Attached, Named(located));
                EtaRow(o, view);
                Maint();
                // Squadron size less live squadron damage. For example, size 12 with damage 3
                // shows "9:12".
                Row(34386, Frac(fighter.SquadronSize - (live ? o.SquadSizeDamage : 0), fighter.SquadronSize));
                Row(34387, Num(fighter.Hyperdrive));
                // Passing the same value twice shows a full fraction such as "4:4".
                Row(34388, Frac(fighter.ShieldStrength, fighter.ShieldStrength));
                Row(34389, Num(fighter.Speed));
                Row(34390, Num(fighter.Maneuverability));
                Row(34391, Num(fighter.Detection));
                Row(34392, Frac(fighter.TorpedoRange, fighter.TorpedoRange));
                Row(34393);
                Row(34400, Frac(fighter.AttackStrength.LaserCannon, fighter.AttackStrength.LaserCannon));
                Row(34401, Frac(fighter.AttackStrength.IonCannon, fighter.AttackStrength.IonCannon));
                Row(34402, Frac(fighter.Torpedoes, fighter.Torpedoes));
                return new(34384, rows, new());
            case >= 16 and < 20:
                if (game.Definitions.Troops.FirstOrDefault(r => r!.Common.Ref == o.Type) is not { } troop) break;
                Row(Attached, Named(located));
                // An incomplete troop shows 34673 rather than the under-construction text used
                // elsewhere.
                Row(Status, "", view.Enroute ? EnrouteText : view.Completed ? Awaiting : 34673);
                EtaRow(o, view);
                Maint();
                Row(34407, Num(troop.AttackStrength)); Row(34408, Num(troop.DefenseStrength)); Row(34392, Num(troop.BombardmentDefense));
                Row(34417, Num(troop.Detection));
                return new(34405, rows, new());
            case >= 40 and < 48:
                // facility may be null, in which case both value rows show 0.
                var facility = game.Definitions.Facilities.FirstOrDefault(r => r!.Common.Ref == o.Type);
                Row(Location, Named(located));
                EtaRow(o, view);
                Activity();
                Maint();
                Row(34561, Num(facility?.ProcessingRate ?? 0));
                Row(34392, Num(facility?.BombardmentDefense ?? 0));
                return new(34560, rows, new());
            case >= 144 and < 152:
                if (o is not StarSystem system) break;
                var local = Knowledge.See(game, system, side);
                // Ownership comes from this side's knowledge of the system, not from its actual
                // owner field.
                Row(Status, "", local.Owner switch { Owner.Alliance => 34648, Owner.Empire => 34649, _ => 34657 });
                Leader(34433, system, 3, false);
                Leader(34434, system, 1, false);
                Row(34436, Num(local.Support));
                // The second row is the complement of support. For example, support 65 shows 35.
                Row(34437, Num(100 - local.Support));
                Row(34438, Frac(system.UsedEnergy, system.Energy));
                Row(34439, Frac(system.UsedRaw, system.RawMaterials));
                Row(34440);
                var inside = MembersOf(system);
                // Counts direct members only, passing lo and hi as family bounds to In; each pair
                // below picks one family or a small range.
                int Count(uint lo, uint hi) => inside.Count(x => x.In(lo, hi));
                Row(34441, Num(Count(44, 45))); Row(34448, Num(Count(45, 46))); Row(34449, Num(Count(40, 41)));
                Row(34450, Num(Count(41, 42))); Row(34451, Num(Count(42, 43))); Row(34452, Num(Count(36, 37)));
                Row(34453, Num(Count(34, 36))); Row(34454, Num(Count(37, 38))); Row(34455);
                Row(34456, Num(Count(16, 20))); Row(34457, Num(Count(28, 32)));
                return new(34432, rows, new());
            case >= 80 and < 128:
                if (o is not Mission mission) break;
                // The unlisted kinds keep only their title.
                if (mission.Record.Unlisted) return new(34422, rows, new());
                // Candidates are characters and created objects of families 48–63 whose view, for
                // this side, places them on this mission.
                var candidates = game.Characters.Cast<GameObject>().Concat(game.Created).Where(x => Family.Of(x.Type) is >= 48 and < 64)
                    .Select(x => ScreenViews.View(game, x, side)).Where(v => v.Mission == mission).ToList();
                var first = candidates.FirstOrDefault();
                // For a mission run by the other side, kinds 80–95 target where this side believes
                // the first candidate is, and other kinds show no target. For the side's own
                // mission, the objective is shown. A null target shows text 34087.
                GameObject? target = first.Owner != side ? mission.Kind is >= 80 and < 96 ? Knowledge.Location(game, first.Object, side) : null : mission.Objective;
                if (target == null) Row(34423, "", 34087); else Row(34423, name(target));
                EtaRow(first.Object, first);
                Row(34424, Num(candidates.Count));
                // Counts candidates that appear in the mission's decoy list.
                Row(34425, Num(candidates.Count(x => mission.Decoys.Contains(x.Object))));
                return new(34422, rows, new());
            case >= 60 and < 64:
                if (game.Definitions.SpecialForces.FirstOrDefault(r => r!.Common.Ref == o.Type) is not { } special) break;
                Row(Attached, Named(located));
                Row(Status, "", view.Enroute ? EnrouteText : view.Mission != null ? OnMission : view.Completed ? Awaiting : UnderConstruction);
                EtaRow(o, view);
                Maint();
                Row(34418, Num(SkillOf(0, special.Skills.Diplomacy)));
                Row(34419, Num(SkillOf(1, special.Skills.Espionage)));
                Row(34420, Num(SkillOf(5, special.Skills.Combat)));
                Row(34421, Num(SkillOf(6, special.Skills.Leadership)));
                return new(34416, rows, new());
            case >= 160 and < 176:
                if (o is not ManufacturingManager manager) break;
                // The yard family depends on the kind: Ship uses 40, Construction 42, anything
                // else 41.
                var yard = manager.Kind switch { ManufacturingKind.Ship => 40u, ManufacturingKind.Construction => 42u, _ => 41u };
                var owner = Knowledge.See(game, manager.System, side).Owner;
                // Only yards owned by the system's owner, as this side sees it, count as docked.
                var docked = MembersOf(manager.System).Count(x => x.Family == yard && x.Owner == owner);
                Row(Location, name(manager.System));
                // Precedence: no yard gives 34674, an empty queue gives 34665, then Training kinds
                // show 34673 and the others 34672.
                Row(Status, "", docked == 0 ? 34674 : manager.Orders.Count == 0 ? 34665 : manager.Kind != ManufacturingKind.Training ? 34672 : 34673);
                if (manager.Orders.Count > 0)
                {
                    Row(34664, Num(manager.Orders.Count));
                    // The completion day is shown only when the manager's owner also owns the
                    // system and the estimate for the first order returns a value; it is shown as
                    // today plus that many days.
                    if (manager.Owner == manager.System.Owner && Economy.EstimateDays(game, manager, manager.Orders[0].Type, 1, true) is { } days) Row(34661, Num(game.Day + days));
                }
                return new(manager.Kind switch { ManufacturingKind.Ship => 6185, ManufacturingKind.Construction => 6195, _ => 6193 }, rows, new());
        }
        return new(0, rows, new());
    }

    private static string Num(long n) => n.ToString();

    /// <summary>
    /// Formats as "current:max". For example, (9, 12) gives "9:12".
    /// </summary>
    private static string Frac(long cur, long max) => $"{cur}:{max}";

    /// <summary>Which manager solution picture fits a manager, by kind.</summary>
    public static int ManagerPicture(ManufacturingManager m) => m.Kind switch
    {
        ManufacturingKind.Construction => 263,
        ManufacturingKind.Ship => 262,
        _ => 264
    };

    /// <summary>The ordered status-overview categories, each a half-open family range.</summary>
    private static readonly (uint Lo, uint Hi)[] Categories =
    [
        (32, 34), (42, 43), (24, 28), (37, 38), (28, 32), (34, 35), (44, 45), (36, 37),
        (45, 46), (40, 41), (60, 64), (20, 24), (41, 42), (16, 20), (35, 36)
    ];

    /// <summary>The status overview: your present objects grouped by type, each line counting its group.</summary>
    public static StatusPage Overview(GameState game, Owner side, Func<SdCommon, string> definition)
    {
        // Restore order, because grouping keeps the enumeration order within a group.
        var mine = game.Created.Cast<GameObject>().Concat(game.Characters).Where(o => o.Owner == side && o.Existing).ToList();
        // Categories are walked in array order. Inside each, groups appear in the order each type
        // first occurs in mine, and types with no definition are skipped.
        var items = new List<StatusItem>();
        foreach (var (lo, hi) in Categories)
            foreach (var group in mine.Where(o => Family.Of(o.Type) >= lo && Family.Of(o.Type) < hi).GroupBy(o => o.Type))
            {
                var record = game.Definitions.Resolve(group.Key);
                if (record == null) continue;
                // Total cost is count times the per-unit maintenance for families 16–63, otherwise
                // 0.
                var cost = Family.Of(group.Key) is >= 16 and < 64 ? group.Count() * game.MaintenanceCost(group.Key) : 0;
                // The text pads count to three digits and cost to four. For example, 5 units at
                // cost 3 each give "005  0015 " and then the name. Id is the family, and the
                // string id is the definition's number offset by 16384.
                items.Add(new((int)Family.Of(group.Key), record.Common.StringNumber + 16384, true, 0, $"{group.Count():D3}  {cost:D4} {definition(record.Common)}"));
            }
        // OrderBy is stable, so items sharing a family keep the category and first-appearance
        // order built above.
        return new(0, new(), items.OrderBy(i => i.Id).ToList());
    }

    /// <summary>The objectives page: the victory conditions and the side's own progress.</summary>
    public static StatusPage Objectives(GameState game, Owner side)
    {
        var v = game.VictoryState;
        // VictoryFlag 0 means standard rules; any other value hides the conditions marked Custom.
        var standard = game.Settings.VictoryFlag == 0;
        // Coruscant counts as done if either of its two flags is set.
        bool CoruscantDone = v.CoruscantAlliance || v.CoruscantDestroyed;
        // Both sides list the same six conditions in a side-specific order, each with its own
        // header, pending and done string ids.
        var conditions = side == Owner.Alliance
            ? new (int Row, int Header, int ColonHeader, int Done, bool Hold, bool Custom)[]
            {
                (Row: 1, Header: 1068, ColonHeader: 34689, Done: 34690, Hold: CoruscantDone, Custom: false),
                (2, 11013, 34697, 34698, v.PalpatineCaptured, true),
                (3, 11055, 34701, 34702, v.VaderCaptured, true),
                (4, 904, 34692, 34695, v.HqGone, false),
                (5, 11028, 34708, 34711, v.LukeCaptured, true),
                (6, 11032, 34704, 34707, v.MothmaCaptured, true)
            }
            : new (int Row, int Header, int ColonHeader, int Done, bool Hold, bool Custom)[]
            {
                (Row: 1, Header: 904, ColonHeader: 34693, Done: 34694, Hold: v.HqGone, Custom: false),
                (2, 11028, 34709, 34710, v.LukeCaptured, true),
                (3, 11032, 34705, 34706, v.MothmaCaptured, true),
                (4, 1068, 34688, 34691, CoruscantDone, false),
                (5, 11013, 34696, 34699, v.PalpatineCaptured, true),
                (6, 11055, 34700, 34703, v.VaderCaptured, true)
            };
        List<StatusItem> items = [.. conditions
            .Where(r => standard || !r.Custom)
            .Select(r => new StatusItem(r.Row, r.Header, false, r.Hold ? r.Done : r.ColonHeader, ""))];
        return new(0, [], items);
    }
}

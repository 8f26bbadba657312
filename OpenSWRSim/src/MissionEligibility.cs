/*
 * Decides whether a team may take a mission type against a target, returning an (c, k) OrderResult
 * for the first rule broken, or null when the order is allowed. Validate runs the team checks,
 * looks up the mission record, then runs the target checks, which also apply the type masks and
 * the per-family team rules. TypesForTarget runs Validate with command 576 over each listed
 * record, and WindowTypes keeps the ones that pass. TypesForTeam skips the target and agent-state
 * checks. MissionRank sets the order these lists are sorted in.
 */
namespace OpenSWR.Sim;
using OpenSWR.Data.Dat;

public static class MissionEligibility
{
    static OrderResult E(int c, int k) => new(c, k);
    /// <summary>
    /// Checks run in a fixed order and the first one that fails returns. perAgent adds owner,
    /// training, travel and mission-state checks for each agent. sides adds the final check that
    /// the agents belong to exactly one of the two playing sides.
    /// </summary>
    static OrderResult? Team(GameState game, Owner side, int commandType, IReadOnlyList<GameObject> team, IReadOnlyList<GameObject> decoys, bool perAgent, bool sides = true)
    {
        if (team.Concat(decoys).Any(o => o is not Agent)) return E(1, 1);
        if (team.Concat(decoys).Any(o => o.Destroyed)) return E(1, 18);
        var members = team.Cast<Agent>().ToList();
        // Fails with (64,145) when the team is empty or holds only captured characters, so
        // total[0] below always exists.
        if (!members.Any(a => a is not Character { Captured: true })) return E(64, 145);
        var total = members.Concat(decoys.Cast<Agent>()).ToList();
        if (total.All(a => Missions.Location(a) == null)) return E(1, 22);
        var location = Missions.Location(total[0]);
        // Every agent, decoys included, must share one non-null location, compared by reference.
        if (location == null || total.Any(a => !ReferenceEquals(Missions.Location(a), location))) return E(64, 3);
        if (perAgent) foreach (var a in total)
        {
            if (!(a.Owner is Owner.Alliance or Owner.Empire && a.Owner == side)) return E(1, 20);
            // Command 577 lets agents that are not yet completed pass; only 576 adds the injury
            // and capture checks.
            if (!a.Completed && commandType != 577) return E(1, 16);
            if (a.Destroyed) return E(1, 18);
            if (a.Enroute) return E(1, 17);
            if (a.OnMission) return E(48, 1);
            if (commandType == 576 && a is Character c) { if (c.Injury != 0) return E(48, 3); if (c.Captured) return E(48, 2); }
        }
        if (!sides) return null;
        bool al = total.Any(a => a.Owner == Owner.Alliance), em = total.Any(a => a.Owner == Owner.Empire);
        // Agents from both sides give (1,20); no agent on either side gives (1,22).
        return al && em ? E(1, 20) : al || em ? null : E(1, 22);
    }
    /// <summary>
    /// Each special-force agent's mask comes from the special-force definition whose Ref equals its
    /// type, or 0 when none matches, and the record must allow it. Characters need
    /// AllowsCharacters. The side mask is picked by the first agent's owner, so a zero mask for
    /// that side fails.
    /// </summary>
    static OrderResult? Masks(GameState game, MissionRecord r, IReadOnlyList<Agent> all)
    {
        if (!all.Where(a => Family.IsSpecialForce(a.Type)).All(a => r.AllowsSpecialForce(game.Definitions.SpecialForces.FirstOrDefault(s => s.Common.Ref == a.Type)?.MissionMask ?? 0)) ||
            all.Any(a => a is Character && !r.AllowsCharacters)) return E(64, 1);
        return (all[0].Owner == Owner.Alliance ? r.Alliance : r.Empire) != 0u ? null : E(64, 1);
    }
    /// <summary>
    /// Applies team rules keyed by the record's family; families not listed here pass.
    /// </summary>
    static OrderResult? TeamRules(GameState game, MissionRecord r, IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys)
    {
        var all = team.Concat(decoys).ToList(); var kind = Family.Of(r.Common.Ref);
        switch (kind)
        {
            // The skill index tested depends on the exact record: one Ref uses 2, another uses 4,
            // and the rest use 3. Any agent with 0 in that skill fails.
            case 83: { int st = r.Common.Ref switch { 1392508960 => 2, 1392508961 => 4, _ => 3 }; return all.Any(a => a.Skills[st] == 0) ? E(64, 4) : null; }
            case 85: return all.Any(a => !(Family.Of(a.Type) is >= 48 and < 56)) ? E(64, 6) : null;
            // The teacher is the first team character flagged as a trainer whose Force reaches
            // general parameter 2581. Every other character needs Force above 0 and below the
            // teacher's: with the teacher at 80, a student at 80 fails with 13. At least two team
            // members are required.
            case 88: { var jd = team.OfType<Character>().ToList(); var teacher = jd.FirstOrDefault(c => c.Definition.IsJediTrainer != 0 && c.Force >= game.Params.General(2581)); if (teacher == null) return E(64, 144); if (jd.Any(c => c.Force == 0)) return E(64, 5); if (jd.Any(c => !ReferenceEquals(c, teacher) && c.Force >= teacher.Force)) return E(64, 13); if (team.Count < 2) return E(64, 148); return null; }
            // Since all contains the decoys, the last test fails whenever any decoy is given; the
            // same holds in the two cases below.
            case 100: if (all.Any(a => a.Ref is not (Refs.Leia or Refs.Luke or Refs.Chewbacca))) return E(64, 10); if (all.Any(a => a is Character { Captured: true })) return E(64, 9); return all.Any(decoys.Contains) ? E(64, 8) : null;
            // Families 113 and 114 need every agent of type family 50, and family 115 needs 53,
            // with the error code chosen to match.
            case 113 or 114 or 115: if (all.Any(a => Family.Of(a.Type) != (kind == 115 ? 53u : 50u))) return E(64, kind == 115 ? 12 : 7); if (all.Any(a => a is Character { Captured: true })) return E(64, 9); return all.Any(decoys.Contains) ? E(64, 8) : null;
            case 101: if (all.Any(a => a.Type != 1006632969u)) return E(64, 11); return all.Any(decoys.Contains) ? E(64, 8) : null;
            default: return null;
        }
    }
    /// <summary>
    /// Masks are checked before the family team rules, and the first error is returned.
    /// </summary>
    static OrderResult? Type(GameState game, MissionRecord r, IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys)
        => Masks(game, r, [.. team, .. decoys]) is { } e ? e : TeamRules(game, r, team, decoys);
    /// <summary>
    /// Families 65–68 use the target itself as the location and return after the first group of
    /// checks. Other families first pass the side's knowledge check, then locate the target at its
    /// seen location once completed, or else at its builder's location. err starts from Masks, and
    /// F sets it only while it is still null, so the order of the F calls is the priority of the
    /// errors.
    /// </summary>
    static OrderResult? Target(GameState game, MissionRecord r, Owner side, GameObject target, IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys)
    {
        var kind = Family.Of(r.Common.Ref);
        if (kind is not (>= 65 and <= 68) && Knowledge.TargetCheck(game, target, side) is { } e) return e;
        var see = Knowledge.See(game, target, side);
        var location = kind is >= 65 and <= 68 ? target : see.Completed ? see.Location : Missions.Location(see.BuilderKey);
        var at = Knowledge.See(game, location!, side); OrderResult? err = Masks(game, r, [.. team, .. decoys]);
        void F(bool fails, int code) { if (err == null && fails) err = E(64, code); }
        // Which objective flag applies depends on whether the seen owner is this side, its
        // opponent or neither.
        F(at.Enroute, 19); F(r.RefusesDestroyedTarget && at.Destroyed, 18); F(!(see.Owner == side ? r.AllowsOwnObjective : see.Owner == Systems.Opp(side) ? r.AllowsEnemyObjective : r.AllowsNeutralObjective), 35);
        if (kind is >= 65 and <= 68) return err;
        F(r.NeedsExploredTarget && location is StarSystem && !at.Explored, 17); F(r.RefusesDestroyedObjective && see.Destroyed, 33); F(see.Enroute, 34); F(!ReferenceEquals(see.Location, at.Location), 32);
        F(r.NeedsPopulatedTarget && (location is not StarSystem || !at.Populated), 22);
        // Families 81–88 need a star system whose uprising or calm state the record accepts.
        if (kind is >= 81 and <= 88) { F(target is not StarSystem, 36); F(target is StarSystem && !(see.Uprising ? r.AllowsUprisingSystem : r.AllowsCalmSystem), 32); }
        // Families 97–101 need a character target; when the record refuses its captured state, the
        // code is 42 for a captured character and 43 for a free one.
        if (kind is >= 97 and <= 101) { F(target is not Character, 38); if (target is Character && !(see.Captured ? r.AllowsCapturedCharacter : r.AllowsFreeCharacter)) err = E(64, see.Captured ? 42 : 43); }
        if (kind is 105 or 106) { var tk = Family.Of(target.Type); F(tk is not (>= 16 and < 64), 39); F(!see.Completed, 52); }
        // For family 81 the side's support is Support for the Alliance and 100 minus it for the
        // Empire. Full support of 100 fails with 51, as with the Empire at Support 0.
        if (kind is 113 or 114 or 115) F(Family.Of(target.Type) != 152, 45); F(kind == 81 && (side == Owner.Alliance ? see.Support : 100 - see.Support) == 100, 51);
        // Asked only when nothing has failed yet. Results 12, 14 and 16 map to 44, 50 and 53; any
        // other result passes.
        if (err == null) err = Missions.ResearchRecruitCheck(game, r.Common.Ref, side, target) switch { 12 => E(64, 44), 14 => E(64, 50), 16 => E(64, 53), _ => null };
        // Team rules run only when no target error was found. The remaining checks tie families
        // 100 and 113–115 to particular Refs, and families 105 and 106 to what
        // DeathStar.IsDeathStar reports for the target.
        err ??= TeamRules(game, r, team, decoys); F(kind == 100 && location.Ref != 2550137985, 21); F(kind == 100 && target.Ref != Refs.Han, 48); F(kind == 113 && target.Ref != 2550137921, 47); F(kind == 114 && target.Ref != 2550137922, 46); F(kind == 115 && target.Ref != 2550137985, 49); F(kind == 105 && DeathStar.IsDeathStar(target.Type), 40); F(kind == 105 && target is Character, 37); F(kind == 106 && !DeathStar.IsDeathStar(target.Type), 41);
        return err;
    }
    /// <summary>
    /// Runs team checks only (agent types, destruction, captivity and a shared location), with no
    /// per-agent state or side check.
    /// </summary>
    internal static OrderResult? PreCheck(GameState game, Owner side, int commandType, IReadOnlyList<GameObject> team, IReadOnlyList<GameObject> decoys) => Team(game, side, commandType, team, decoys, false, false);
    /// <summary>
    /// Gives where a mission against the target takes place. Families 65–68 use the target itself.
    /// Otherwise it is the seen location if the target is completed, else the builder's location,
    /// else null. A failed knowledge check returns its error and no key.
    /// </summary>
    internal static (GameObject? Key, OrderResult? Error) TargetKey(GameState game, uint type, Owner side, GameObject target)
    {
        var kind = Family.Of(type);
        if (kind is >= 65 and <= 68) return (target, null);
        if (Knowledge.TargetCheck(game, target, side) is { } err) return (null, err);
        var see = Knowledge.See(game, target, side);
        return (see.Completed ? see.Location : see.BuilderKey is { } c ? Missions.Location(c) : null, null);
    }
    /// <summary>
    /// Team errors come first. An unknown type then gives (1,18) and a missing target (64,33),
    /// before any target check runs.
    /// </summary>
    public static OrderResult? Validate(GameState game, int commandType, Owner side, uint type, IReadOnlyList<GameObject> team, IReadOnlyList<GameObject> decoys, GameObject? target)
    {
        if (Team(game, side, commandType, team, decoys, true, true) is { } team_err) return team_err;
        var r = game.Definitions.Missions.FirstOrDefault(m => m.Common.Ref == type); if (r == null) return E(1, 18); if (target == null) return E(64, 33);
        return Target(game, r, side, target, team.Cast<Agent>().ToList(), decoys.Cast<Agent>().ToList());
    }
    /// <summary>
    /// Checked as command 576, so an injured or captured character in the team makes every type
    /// fail; unlisted records are left out.
    /// </summary>
    public static List<(MissionRecord Record, OrderResult? Error)> TypesForTarget(GameState game, Owner side, IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys, GameObject target)
        => game.Definitions.Missions.Where(r => !r.Unlisted).Select(r => (r, Validate(game, 576, side, r.Common.Ref, team, decoys, target))).ToList();
    /// <summary>
    /// The listed mission types the team may take, whatever the target: the team checks of a mission
    /// order, without the agents' present state (an agent still in training counts), then each
    /// type's masks and team rules.
    /// </summary>
    public static List<MissionRecord> TypesForTeam(GameState game, Owner side, IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys)
        => Team(game, side, 576, team, decoys, false) is not null ? []
            : game.Definitions.Missions.Where(r => !r.Unlisted && Type(game, r, team, decoys) is null).OrderBy(MissionRank).ToList();
    /// <summary>
    /// Lower ranks sort first. Three exact Refs rank 4 to 6, the listed families 1 to 15, and
    /// anything else 65. OrderBy keeps definition order among ties.
    /// </summary>
    public static int MissionRank(MissionRecord r) => r.Common.Ref switch
    {
        1392508960 => 4,
        1392508961 => 5,
        1392508962 => 6,
        _ => Family.Of(r.Common.Ref) switch
        {
            85 => 1,
            88 => 2, // Jedi training
            87 => 3,
            81 => 7,
            86 => 8,
            82 => 9,
            84 => 10,
            99 => 11,
            98 => 12,
            97 => 13,
            106 => 14,
            105 => 15,
            _ => 65
        }
    };
    /// <summary>
    /// Keeps only the types that pass every check against this target, in MissionRank order.
    /// </summary>
    public static List<MissionRecord> WindowTypes(GameState game, Owner side, IReadOnlyList<Agent> team, IReadOnlyList<Agent> decoys, GameObject target)
        => TypesForTarget(game, side, team, decoys, target).Where(x => x.Error is null).Select(x => x.Record).OrderBy(MissionRank).ToList();
}

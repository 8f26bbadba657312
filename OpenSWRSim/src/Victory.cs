/*
 * Computes a victory snapshot from four characters, Coruscant and the oldest HQ-family object,
 * stores it in VictoryState, and notifies human advisors when it changes. ExistingLost calls
 * Recompute when a star system or HQ-family object is lost. For an HQ-family object with a known
 * location, it first runs a Systems.Wave over that sector. When both sides qualify in the same
 * tick, the previously stored status breaks the tie.
 */
using OpenSWR.Sim.Ai;

namespace OpenSWR.Sim;

/// <summary>Per-tick snapshot of victory conditions.</summary>
public readonly record struct VictoryStatus
{
    public bool HqGone { get; init; }
    public bool LukeCaptured { get; init; }
    public bool MothmaCaptured { get; init; }
    public bool CoruscantAlliance { get; init; }
    public bool CoruscantDestroyed { get; init; }
    public bool VaderCaptured { get; init; }
    public bool PalpatineCaptured { get; init; }
    public bool EmpireWins { get; init; }
    public bool AllianceWins { get; init; }
    public bool GameOver { get; init; }
}

/// <summary>Victory evaluation – Alliance HQ gone (and Luke/Mothma captured) ⇒ Empire; Coruscant in alliance hands or destroyed (and Vader/Palpatine captured) ⇒ Alliance.</summary>
public static class Victory
{
    private const uint Mothma = 0x30000240u;

    /// <summary>Evaluates victory conditions after every tick. victory_flag: 0 also requires the leaders captured, 1 requires only HQ/Coruscant; other values skip evaluation.</summary>
    public static void Recompute(GameState game)
    {
        var luke = game.Characters.FirstOrDefault(c => c.Ref == Refs.Luke);
        var mothma = game.Characters.FirstOrDefault(c => c.Ref == Mothma);
        var vader = game.Characters.FirstOrDefault(c => c.Ref == Refs.Vader);
        var palpatine = game.Characters.FirstOrDefault(c => c.Ref == Refs.Palpatine);
        var coruscant = game.Systems.FirstOrDefault(s => s.Type == Refs.Coruscant);
        // If any of these five lookups finds nothing, VictoryState keeps its old value and no
        // advisor is notified.
        if (luke == null || mothma == null || vader == null || palpatine == null || coruscant == null) return;

        int flag = game.Settings.VictoryFlag;
        if (flag is < 0 or > 1) return;

        // The HQ is the created family 32–33 object with the lowest Key. If no such object exists
        // at all, it counts as gone.
        bool hqGone = game.Created.Where(o => Family.Of(o.Type) is >= 32 and < 34)
            .MinBy(o => o.Key)?.Destroyed ?? true;
        bool coruscantAlliance = coruscant.Owner == Owner.Alliance;

        bool hqmet = hqGone && (flag == 1 || luke.Captured && mothma.Captured);
        bool cormet = (coruscantAlliance || coruscant.Destroyed) && (flag == 1 || vader.Captured && palpatine.Captured);
        var prev = game.VictoryState;
        bool both = hqmet && cormet;
        // When both sides qualify at once, the Empire wins only if the previous status had the
        // Empire, not the Alliance, winning. Otherwise the Alliance wins. For example, with both
        // previous flags false, empire is false and alliance is true.
        bool empire = both ? prev.EmpireWins && !prev.AllianceWins : hqmet;
        bool alliance = both ? !empire : cormet;

        var vs = new VictoryStatus
        {
            HqGone = hqGone,
            LukeCaptured = luke.Captured,
            MothmaCaptured = mothma.Captured,
            CoruscantAlliance = coruscantAlliance,
            CoruscantDestroyed = coruscant.Destroyed,
            VaderCaptured = vader.Captured,
            PalpatineCaptured = palpatine.Captured,
            EmpireWins = empire,
            AllianceWins = alliance,
            GameOver = empire || alliance,
        };
        game.VictoryState = vs;

        // Notify human players' advisors when the victory status changes.
        if (vs != prev)
        {
            foreach (var ctrl in game.Controllers.Values.OfType<HumanController>())
                ctrl.Advisor?.StatusMask(vs);
        }
    }

    internal static void ExistingLost(GameState game, GameObject o, StarSystem? location)
    {
        // Any lost star system triggers a re-evaluation, with no wave.
        if (o is StarSystem) { Recompute(game); return; }
        var fam = Family.Of(o.Type);
        if (fam is >= 32 and < 34)
        {
            // The wave needs a sector, so it is skipped when location is null. Recompute still
            // runs.
            if (location != null)
                Systems.Wave(game, location.Sector, Owner.Alliance, Owner.Alliance,
                    game.Params.General(5128), game.Params.General(5127), 144u, 152u);
            Recompute(game);
        }
    }
}

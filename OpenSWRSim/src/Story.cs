namespace OpenSWR.Sim;

/// <summary>
/// A story event as posted by <see cref="GameState.StoryPost"/>: on <c>Day</c>, the value of kind
/// <c>Kind</c> of <c>Key</c> went from <c>Old</c> to <c>New</c>. <c>Live</c> are the sides that see
/// it; events of one post share a nonzero <c>Group</c>.
/// </summary>
public sealed record StoryEvent(int Day, int Kind, GameObject Key, SideSet Live, long Old, long New, GameObject? Other, int Group);

/// <summary>
/// The story progress flags (<see cref="StoryFlag"/>), saved with the game.
/// </summary>
public sealed class StoryFlags
{
    public bool LukeDagobahRequired { get; set; }
    public bool LukeDagobah { get; set; }
    public bool LukePalace { get; set; }
    public bool HanCapturedAtPalace { get; set; }
    public bool LeiaPalace { get; set; }
    public bool ChewbaccaPalace { get; set; }
    public bool DarthPickup { get; set; }
    public bool BountyHuntersActive { get; set; }
}

/// <summary>
/// The story rules: Luke's vision and his training on Dagobah (kind 113), his heritage and his
/// readiness for the final battle, the bounty hunters after Han, the palace rescue (kind 100) and
/// the other story missions (101, 114, 115). Jedi holds the parallel rules of training (kind 88).
/// </summary>
public static class Story
{
    private const int DagobahLeftEvent = 528, HeritageEvent = 529, BountyEvent = 530, VisionEvent = 544,
        DagobahEvent = 545, PickupEvent = 561;
    private const uint Palace = 0x98000481;

    private static Character? Find(GameState game, uint r) => game.Characters.FirstOrDefault(c => c.Ref == r);

    /// <summary>A story character changed place or state: Luke's readiness is rechecked, and Han
    /// held at the palace is known there.</summary>
    public static void Notified(GameState game, GameObject o)
    {
        if (o is Character c && c.Ref == Refs.Luke) RecomputeLukeReady(game, c);
        // Han left captive at the palace: the Alliance learns where he is held.
        else if (o is Character { Ref: Refs.Han, Captured: true, OnMission: false, Enroute: false } han
            && han.Container?.Type == Palace)
        {
            game.StoryFlags.HanCapturedAtPalace = true;
            Knowledge.Refresh(game, han, Owner.Alliance);
        }
    }

    public static void OnMissionChanged(GameState game, Agent a) => Notified(game, a);

    /// <summary>Luke is ready for the final battle once trained on Dagobah, aware of his heritage,
    /// free, and strong enough to face Vader unhurt (general 3077, as in the duel).</summary>
    public static void RecomputeLukeReady(GameState game, Character luke)
        => luke.FinalBattleReady = luke.DagobahCompleted && luke.KnowsHeritage
            && !luke.Captured && luke.Force >= game.Params.General(3077);

    /// <summary>Set once, in the duel's story group, so the encounter is reported as the heritage.</summary>
    public static void SetLukeKnowsHeritage(GameState game, Character luke)
    {
        if (luke.KnowsHeritage) return;
        luke.KnowsHeritage = true;
        game.StoryPost(HeritageEvent, luke, 0, 1);
        RecomputeLukeReady(game, luke);
    }

    /// <summary>Timer 914: Luke, aware of the Force and untrained, has the vision that calls him
    /// to Dagobah. The timer stops once it has come.</summary>
    public static void DagobahTimer(GameState game)
    {
        if (Find(game, Refs.Luke) is not { KnownJedi: true, DagobahCompleted: false, Destroyed: false } luke) return;
        game.StoryFlags.LukeDagobahRequired = true;
        game.StoryPost(VisionEvent, luke, 0, 1);
        TimerCatalogue.Slot(game, 914, game.MissionManager.Ref, null).SetActive(game, false);
    }

    /// <summary>Timer 915: while the bounty hunters are out, they take Han when he is free and
    /// not travelling or on a mission, to the palace, where he is held as in any place of his
    /// captors' side; the hunt then ends, and its end is the story event, told to both sides.</summary>
    public static void BountyTimer(GameState game)
    {
        if (!game.StoryFlags.BountyHuntersActive || Find(game, Refs.Han) is not { } han || han.Destroyed) return;
        if (!han.Captured && (han.OnMission || han.Enroute || han.System is null)) return;
        if (!han.Captured)
        {
            han.CapturedByBountyHunters = true;
            Prisoners.Capture(game, han, null);
            // He is carried there as Prisoners.NoDestination sends a captive to a jail.
            if (han.Captured) Missions.CreateAutorouting(game, false, han.Owner, game.Abode(Palace), [han], true);
        }
        game.StoryFlags.BountyHuntersActive = false;
        game.StoryPost(BountyEvent, han, 1, 0, null, SideSet.Both);
        TimerCatalogue.Slot(game, 915, game.MissionManager.Ref, null).SetActive(game, false);
    }

    /// <summary>Luke's arrival on Dagobah (phase 8 of kind 113) starts his training.</summary>
    public static void DagobahPhaseChanged(GameState game, Mission m, int now)
    {
        if (m.Kind != 113u || now != 8 || Find(game, Refs.Luke) is not { } luke || !m.Team.Contains(luke)) return;
        game.StoryFlags.LukeDagobah = true;
        game.StoryPost(DagobahEvent, luke, 0, 1);
    }

    /// <summary>The Dagobah mission's phase step: a successful one ends with Luke trained.</summary>
    public static void DagobahPhase(GameState game, Mission m, int phase)
    {
        if (phase != 11 || m.TaskStatus != 3 || Find(game, Refs.Luke) is not { DagobahCompleted: false } luke) return;
        luke.DagobahCompleted = true;
        game.StoryFlags.LukeDagobahRequired = false;
        game.StoryPost(DagobahLeftEvent, luke, 0, 1);
        RecomputeLukeReady(game, luke);
    }

    /// <summary>A failed palace rescue leaves the rescuers captive at the palace.</summary>
    public static void PalaceFailed(GameState game, Mission m)
    {
        m.TaskStatus = 2;
        foreach (var c in m.Team.OfType<Character>().Where(c => !c.Captured).ToList())
        {
            Prisoners.Capture(game, c, m.Objective);
            if (c.Ref == Refs.Luke) game.StoryFlags.LukePalace = true;
            else if (c.Ref == Refs.Leia) game.StoryFlags.LeiaPalace = true;
            else if (c.Ref == Refs.Chewbacca) game.StoryFlags.ChewbaccaPalace = true;
        }
    }

    /// <summary>The palace rescue rolls like a rescue; the other story missions always succeed
    /// once their team stands at the target.</summary>
    public static int Probability(GameState game, Mission m, Agent a)
        => m.Kind == 100u ? Missions.Table(game, "RESCMSTB", Missions.Enhanced(game, a, SkillIndex.Combat)) ?? 0 : 100;

    public static bool Attempt(GameState game, Mission m, Agent a, int p)
    {
        if (m.Kind == 100u && !game.Random.Chance(p)) return false;
        if (m.Kind == 100u && m.Objective is Character { Captured: true } held)
            Prisoners.Rescue(game, held);
        else if (m.Kind == 101u && m.Objective is Character { Captured: false } prey)
        {
            // Kind 101 returns to the palace (Missions.Fallback): the hunters' return point is
            // set there, and the prey, the hunter's captive, goes with them (Prisoners.Hold).
            foreach (var hunter in m.Team) hunter.ParentAtMission = game.Abode(Palace);
            Prisoners.Capture(game, prey, a);
        }
        else if (m.Kind == 115u && !game.StoryFlags.DarthPickup)
        {
            game.StoryFlags.DarthPickup = true;
            game.StoryPost(PickupEvent, a, 0, 1);
        }
        m.TaskStatus = 3;
        return true;
    }
}

using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// The Force rules: rank and training changes, awareness, discovery, training missions and duels.
/// </summary>
public static class Jedi
{
    private const uint Luke = 0x32000242, Leia = 0x31000241, Vader = 0x35000281, Emperor = 0x34000280;

    private const uint TrainMission = 88;

    private const int ForceChangedEvent = 481, EncounterEvent = 864, DiscoveredEvent = 866;

    private const int EncounterKeyAttribute = 6;

    /// <summary>Sets the Force rank, clamped. A change of the Force total is posted and
    /// rechecked.</summary>
    public static void SetForceRank(GameState game, Character c, int value)
    {
        // The rank is kept between 0 and 0x7fff; an unchanged rank posts nothing.
        value = Math.Clamp(value, 0, 0x7fff);
        if (value == c.ForceRank) return;
        int was = c.Force;
        c.ForceRank = value;
        // The story post and hook fire only when the combined total moves, not merely when the
        // rank does.
        if (c.Force != was) Changed(game, c, was);
    }

    /// <summary>
    /// Sets the Force training bonus, clamped.
    /// </summary>
    public static void SetForceTraining(GameState game, Character c, int value)
    {
        value = Math.Clamp(value, 0, 0x7fff);
        if (value == c.ForceBonus) return;
        int was = c.Force;
        c.ForceBonus = value;
        if (c.Force != was) Changed(game, c, was);
    }

    private static void Changed(GameState game, Character c, int was)
    {
        game.StoryPost(ForceChangedEvent, c, was, c.Force);
        ForceHook(game, c);
    }

    /// <summary>Everything that depends on a character's Force total.</summary>
    private static void ForceHook(GameState game, Character c)
    {
        // Prisoner and timer rules run only for a nonzero total, but Luke's readiness is always
        // rechecked.
        if (c.Force != 0)
        {
            Prisoners.ForceChanged(game, c);
            TimerCatalogue.RecomputeForceActive(game, c);
        }

        if (c.Ref == Luke) Story.RecomputeLukeReady(game, c);
    }

    /// <summary>
    /// Makes the character aware of the Force; a character with potential and no rank yet rolls
    /// its rank.
    /// </summary>
    public static void SetForceAware(GameState game, Character c)
    {
        // Awareness is set once; a second call neither rerolls nor posts.
        if (c.KnownJedi) return;
        c.KnownJedi = true;
        RankRoll(game, c);
    }

    private static void RankRoll(GameState game, Character c)
    {
        // Only an aware character with potential and a zero rank rolls, so an existing rank is
        // never overwritten.
        if (c.ForceRank != 0 || !c.JediPotential || !c.KnownJedi) return;
        Skill level = c.Definition.JediLevel;
        SetForceRank(game, c, (int)level.Base + game.Random.Roll((int)level.Variance, "0x4eee60"));
    }

    /// <summary>
    /// A character that is placed somewhere.
    /// </summary>
    private static bool Resolves(Character? c) => c is not null && c.Container is not null;

    private static Character? FindTeacher(GameState game, Mission m)
        => m.Team.OfType<Character>()
            .FirstOrDefault(c => Resolves(c) && c.Definition.IsJediTrainer != 0 && c.Force >= game.Params.General(2581));

    /// <summary>The training mission's phase-2 check — the first placed team character whose
    /// record's Jedi-trainer flag is set and whose Force is high enough becomes the teacher.</summary>
    internal static void TrainingPhase(GameState game, Mission m, int phase)
    {
        if (phase == 2 && FindTeacher(game, m) is { } t) m.Teacher = t;
    }

    /// <summary>The training chance: how far the teacher's Force exceeds the pupil's.</summary>
    internal static int Probability(Mission m, Agent a)
        => a is Character pupil && Resolves(m.Teacher) && m.Teacher != pupil ? m.Teacher!.Force - pupil.Force : 0;

    /// <summary>
    /// A training attempt: on success the pupil's bonus moves up by a roll over a share of the
    /// Force shortfall. A character already at or above its teacher gains nothing.
    /// </summary>
    internal static void Attempt(GameState game, Mission m, Agent a, int p)
    {
        if (!game.Random.Chance(p, "0x5712b0") || a is not Character pupil || !Resolves(m.Teacher)) return;
        int f = pupil.Force, t = m.Teacher!.Force;
        // A pupil at or above the teacher keeps its Force; otherwise the gain is a roll over a
        // percentage of the gap, e.g. a gap of 40 at 50% rolls over 20.
        int target = f >= t ? f : f + game.Random.Roll(GameMath.Pct(t - f, game.Params.General(6173)), "0x55ca20");
        // A zero roll leaves the bonus and the task status alone.
        if (target == f) return;
        SetForceTraining(game, pupil, pupil.ForceBonus + target - f);
        m.TaskStatus = 3; // Train_BecameEffective
    }

    /// <summary>The teacher left a training mission that has not completed — it aborts.</summary>
    internal static void Left(GameState game, Mission m, Agent a)
    {
        if (m.Kind == TrainMission && m.Teacher == a && m.CompletionStatus == (int)CompletionStatus.NotCompleted)
            Missions.SetCompletion(game, m, (int)CompletionStatus.Abort);
    }

    /// <summary>Every usable training mission aimed at the system past phase 6 that has not
    /// completed ends with the given status, in key order.</summary>
    internal static void Abort(GameState game, StarSystem s, int status)
    {
        foreach (Mission m in game.Missions.Where(m => m.Usable && m.Kind == TrainMission
                     && m.TargetLocation == s && m.Phase > 6).OrderBy(m => m.Key).ToList())
            if (m.CompletionStatus == (int)CompletionStatus.NotCompleted) Missions.SetCompletion(game, m, status);
    }

    /// <summary>
    /// Pairs two characters for an encounter unless either is already paired; both get the same
    /// serial.
    /// </summary>
    internal static void Pair(GameState game, Character b, Character a)
    {
        // Existing pairs are never overwritten, so a character is in at most one encounter at a
        // time.
        if (b.EncounterKey is not null || a.EncounterKey is not null) return;
        uint serial = game.Clock.NextSerial();
        Knowledge.UpdateAt(game, b, EncounterKeyAttribute, [Owner.Alliance, Owner.Empire]);
        (b.EncounterKey, a.EncounterKey, b.EncounterSerial, a.EncounterSerial) = (a, b, serial, serial);
        // Both encounter posts share one fresh group, and the group resets to 0 afterwards so
        // later posts stay ungrouped.
        game.StoryGroup = game.NextStoryGroup();
        game.StoryPost(EncounterEvent, b, 0, 1, a);
        game.StoryPost(EncounterEvent, a, 0, 1, b);
        game.StoryGroup = 0;
    }

    /// <summary>
    /// Resolves the duel of a paired couple: escape or capture, wounds, skill gains, then the pair
    /// is cleared and the Force growth applied.
    /// </summary>
    internal static void Duel(GameState game, Character a, Character b)
    {
        // The duel runs only for a mutually linked pair with the same nonzero serial; anything
        // else is a no-op.
        if (a.EncounterKey != b || b.EncounterKey != a || a.EncounterSerial == 0 || a.EncounterSerial != b.EncounterSerial) return;
        Params g = game.Params;
        int was = a.Injury;
        if (game.Random.Chance(Missions.Table(game, "RLEVADTB", Missions.Enhanced(game, a, 5) - Missions.Enhanced(game, b, 5)) ?? 0, "0x53e340"))
            Missions.Evaded(game, a);
        else Prisoners.Capture(game, a, b);
        // A nonzero value means the escape or capture already wounded the character, so no second
        // wound is rolled for it.
        int next = a.Injury - was;

        int delta = Missions.Enhanced(game, b, 5) - Missions.Enhanced(game, a, 5);
        if (next == 0) next = Wound(game, a, delta);
        // Each side's wound chance is its opponent's edge, but never below General(2571).
        int standoff = Wound(game, b, -delta);

        // Each character gains skill only when it wounded its opponent.
        if (standoff != 0) a.Skills[5] += g.General(2578);
        if (next != 0) b.Skills[5] += g.General(2578);

        // The pair is cleared before Growth runs, so nothing Growth triggers can see a live
        // encounter.
        a.EncounterKey = null; b.EncounterKey = null; a.EncounterSerial = 0; b.EncounterSerial = 0;
        game.StoryGroup = game.NextStoryGroup();
        game.StoryPost(EncounterEvent, a, 1, 0);
        game.StoryPost(EncounterEvent, b, 1, 0);
        Growth(game, a, b);
        game.StoryGroup = 0;
    }

    private static int Wound(GameState game, Character c, int d)
    {
        Params g = game.Params;
        int p = Math.Max(g.General(2571), d);
        if (!game.Random.Chance(p, "0x53ea70")) return 0;
        int injury = game.Random.Roll(p, "0x53ea70") + game.Random.Roll(g.General(2573), "0x53ea70") + g.General(2572);
        Missions.ApplyWound(game, c, injury);
        return injury;
    }

    /// <summary>
    /// The Force growth after a duel between Luke or Leia and Vader or the Emperor.
    /// </summary>
    private static void Growth(GameState game, Character a, Character b)
    {
        Params g = game.Params;
        Character? luke = Pick(Luke), leia = Pick(Leia), vader = Pick(Vader), emperor = Pick(Emperor);
        if (luke is not null && vader is not null)
        {
            Story.SetLukeKnowsHeritage(game, luke);
            if (!luke.Captured && luke.Force < g.General(3077))
                Missions.ApplyWound(game, luke, game.Random.Roll(g.General(3080), "0x55e810") + g.General(3079));
            if (!luke.Captured) Step(luke, vader, 3084, 3072);
        }
        // The Luke pair also runs after an escape, but a capture stops the step.
        if (luke is not null && emperor is not null && !luke.Captured) Step(luke, emperor, 3085, 3073);
        if (leia is not null && vader is not null && !leia.Captured && leia.KnownJedi) Step(leia, vader, 3086, 3074);
        if (leia is not null && emperor is not null && !leia.Captured && leia.KnownJedi) Step(leia, emperor, 3087, 3075);
        return;

        Character? Pick(uint r) => a.Ref == r ? a : b.Ref == r ? b : null;

        void Step(Character c, Character other, uint min, uint pct)
        {
            int gap = other.Force - c.Force;
            // The gain is the larger of a fixed minimum and a share of a positive gap; e.g. a gap
            // of 30 at 20% gives 6, so a minimum of 10 applies.
            SetForceRank(game, c, c.ForceRank + Math.Max(g.General(min), gap > 0 ? GameMath.Pct(gap, g.General(pct)) : 0));
        }
    }

    /// <summary>An escape raises Luke's rank, and Leia's once she knows of the Force.</summary>
    internal static void EvasionGain(GameState game, Agent a)
    {
        if (a is not Character c) return;
        if (c.Ref == Luke) SetForceRank(game, c, c.ForceRank + game.Params.General(3081));
        else if (c.Ref == Leia && c.KnownJedi) SetForceRank(game, c, c.ForceRank + game.Params.General(3082));
    }

    /// <summary>A character whose Force is active discovers every usable, free, unaware character
    /// with potential of its own side in the same system. Leia is found only by a Luke who knows
    /// his heritage, and learns it too.</summary>
    internal static void Discover(GameState game, Character t)
    {
        if (!t.ForceActive || t.Container is not { } sys) return;
        foreach (var atom in sys.Contents.OfType<Character>()
                     .Where(c => Family.Of(c.Type) < 60
                                 && c.Usable && c.Owner == t.Owner).ToList())
        {
            // Captured, busy, self, potential-less or already-aware characters are skipped.
            if (atom.Captured || atom.OnMission || atom == t || !atom.JediPotential || atom.KnownJedi) continue;
            if (atom.Ref == Leia)
            {
                if (t.Ref != Luke || !t.KnowsHeritage) continue;
                atom.KnowsHeritage = true;
            }
            SetForceAware(game, atom);
            // Only a new discovery is posted, so finding the same character twice posts once.
            if (t.DiscoveredForceUser == atom) continue;
            t.DiscoveredForceUser = atom;
            game.StoryPost(DiscoveredEvent, t, 0, 1, atom);
        }
    }
}

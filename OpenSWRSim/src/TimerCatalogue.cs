/*
 * Keeps one lazily created timer slot per type and target pair in the game's timer table and sends
 * each slot's firing to a per-type action. Slot creates, stores and returns a slot on first
 * request, binding Act as its callback, and hands back the stored one afterwards. Start goes
 * through Slot, so repeated starts for one pair share a single slot. RecomputeForceActive drives
 * the 0x0389 slot from a character's eligibility.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>The timer catalogue: one slot per type and target, and the action each type runs.</summary>
public static class TimerCatalogue
{
    public static TimerSlot Slot(GameState game, int type, uint target, object? subject)
    {
        // An existing slot keeps the subject it was created with, so the subject passed here
        // matters only on first creation.
        if (!game.Timers.TryGetValue((type, target), out var found))
            game.Timers[(type, target)] = found = new(type, target, subject, Act);
        return found;
    }

    public static void Start(GameState game, int type, uint target, object? subject, int @base, int variance)
        => Slot(game, type, target, subject).Start(game, @base, variance);

    /// <summary>Whether a timer type applies to a target of the given family.</summary>
    public static bool InRange(int type, uint target)
    {
        var a = Family.Of(target);
        // Type codes not listed here match no family and yield false.
        return type switch
        {
            0x0380 => a is >= 20 and < 32,
            0x0381 or 0x0382 => a == 0xF3,
            0x0383 or 0x0384 or 0x0385 or 0x0386 or 0x038D or 0x038E => a is >= 144 and < 152,
            0x0387 => a is >= 1 and < 256,
            0x0388 or 0x0389 or 0x038A => a is >= 48 and < 60,
            0x038B or 0x038C => a is >= 64 and < 128,
            0x038F or 0x0390 => a == 0xF9,
            0x0392 or 0x0393 => a == 0xF8,
            0x0394 => a is >= 40 and < 48,
            _ => false,
        };
    }

    /// <summary>One character's Force activation: a Jedi trainer with enough Force, not on a mission, usable and uncaptured. Turning on starts the discovery timer; turning off deactivates it.</summary>
    public static void RecomputeForceActive(GameState game, Character c)
    {
        var on = c.Definition.IsJediTrainer != 0
            && c.ForceRank + c.ForceBonus >= game.Params.General(2580)
            && !c.OnMission && c.Usable && !c.Captured;
        // Returning when nothing changed means the discovery timer is started or deactivated only
        // on a transition, not on every recompute.
        if (on == c.ForceActive)
            return;

        c.ForceActive = on;
        // The slot is keyed by the character's Ref, so turning off reaches the same slot that
        // turning on started.
        var slot = Slot(game, 0x0389, c.Ref, c);
        if (on) slot.Start(game, game.Params.General(2582), game.Params.General(2583));
        else slot.SetActive(game, false);
    }

    private static void Act(GameState game, TimerSlot slot)
    {
        // Type 0x0385 runs no action, and a type with no case throws rather than being ignored.
        switch (slot.Type)
        {
            case 0x0380: Repair.Step(game, (GameObject)slot.Subject!); break;
            case 0x0381: Research.Accrue(game, (SideState)slot.Subject!); break;
            case 0x0382: Economy.Autoscrap(game, (SideState)slot.Subject!); break;
            case 0x0383: Systems.SuppressTimer(game, (StarSystem)slot.Subject!); break;
            case 0x0384: Systems.UprisingSupport(game, (StarSystem)slot.Subject!); break;
            case 0x038D: Systems.Incident(game, (StarSystem)slot.Subject!); break;
            case 0x0385: break;
            case 0x0386: Combat.BlockadeSupport(game, (StarSystem)slot.Subject!); break;
            // The pattern test makes this a no-op for a subject that is not a GameObject or whose
            // hyperdrive is already off; otherwise it switches the hyperdrive off and clears Eta.
            case 0x0387: if (slot.Subject is GameObject h && h.HyperdriveActive) { Objects.SetHyperdriveActive(game, h, false); h.Eta = 0; } break;
            case 0x0388: Prisoners.Heal(game, (Character)slot.Subject!); break;
            case 0x038A: Prisoners.EscapeTimer(game, (Character)slot.Subject!); break;
            case 0x0389: Jedi.Discover(game, (Character)slot.Subject!); break;
            case 0x038B: Missions.PhaseTimer(game, (Mission)slot.Subject!); break;
            case 0x038C: Missions.CompletionTimer(game, (Mission)slot.Subject!); break;
            // An informant is raised only for a non-neutral system, and only when the chance drawn
            // on its owner's support fails.
            case 0x038E: if (slot.Subject is StarSystem si && si.Owner != Owner.Neutral && !game.Random.Chance(si.SupportFor(si.Owner), "0x559f90")) Systems.Informant(game, si); break;
            case 0x038F: Systems.DisasterEvent(game); break;
            case 0x0390: Systems.ResourceEvent(game); break;
            case 0x0392: Story.DagobahTimer(game); break;
            case 0x0393: Story.BountyTimer(game); break;
            case 0x0394: Economy.FacilityTimer(game, (Facility)slot.Subject!); break;
            default: throw new InvalidOperationException($"Timer type {slot.Type:X} has no action.");
        }
    }
}

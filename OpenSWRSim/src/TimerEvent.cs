using OpenSWR.Data;

namespace OpenSWR.Sim;

/// One timer trace entry: a scheduling or a firing (SWR.HPP:417-424,480-494).
public readonly record struct TimerRecord(
    int Day,
    bool Fire,
    int Type,
    uint Target,
    int Base,
    int Variance,
    int FireDay,
    uint Serial,
    bool Reinserted
);

/// SWR.HPP:417-424: exactly one event per (research thread, target); restarting tears down the old one before onecommand returns (SWR.CPP:1089-1090,1103), and the match test takes every extra condition (SWR.CPP:1240-1270).
public sealed class TimerSlot(int type, uint target, object? subject, Action<GameState, TimerSlot> action)
{
    private readonly Action<GameState, TimerSlot> _action = action;

    /// The C++ Target's class (SWR.CPP:71; the class is the object, SWR.HPP:1101-1105).
    public int Type { get; } = type;

    public uint Target { get; } = target;

    public object? Subject { get; } = subject;

    public uint Serial { get; private set; }

    public int Base { get; private set; }

    public int Variance { get; private set; }

    public bool Active { get; private set; }

    /// SWR.CPP:1864-1866: a fresh cost variation restarts the roll (SWR.CPP:1852), so the old ticket is torn down by rolling its match test against the new value.
    public void Start(GameState game, int @base, int variance)
    {
        // A new variance bumps Serial even when the base is unchanged, so any ticket that is
        // already scheduled stops matching; an active slot keeping its base is scheduled anew.
        if (variance != Variance)
        {
            Variance = variance;
            Serial++;
            if (@base == Base)
                ScheduleIfActive(game);
        }

        SetBase(game, @base);
        // When the slot was already active, SetActive does nothing, so rescheduling relies on
        // SetBase or the variance branch above having seen a change.
        SetActive(game, true);
    }

    public void SetBase(GameState game, int @base)
    {
        if (@base == Base)
            return;

        Base = @base;
        // Every base change bumps Serial and reschedules, so at most one pending ticket per slot
        // still matches.
        Serial++;

        // A negative base turns the slot off without touching Serial a second time; the
        // ScheduleIfActive call below then does nothing.
        if (@base < 0)
            Active = false;

        ScheduleIfActive(game);
    }

    public void SetActive(GameState game, bool active)
    {
        if (active == Active)
            return;

        Active = active;
        Serial++;
        ScheduleIfActive(game);
    }

    /// SWR.CPP:145,161 by way of SWR.CPP:2334-2344 and the argument guards (SWR.CPP:1864-1891).
    private void ScheduleIfActive(GameState game)
    {
        if (!Active)
            return;

        var e = new TimerEvent(this);

        // The delay is Base plus a roll on Variance, added to the current day.
        game.Clock.Schedule(e, Base + game.Random.Roll(Variance, "0x586130"));

        game.Clock.TimerTrace?.Add(new(
            game.Day,
            false,
            Type,
            Target,
            Base,
            Variance,
            e.FireDay,
            Serial,
            false
        ));

        if (Type == 903)
            game.Record(903, Target, Base, e.FireDay);
    }

    internal void Act(GameState game) => _action(game, this);

    internal void Restore(uint serial, int @base, int variance, bool active)
    {
        Serial = serial;
        Base = @base;
        Variance = variance;
        Active = active;
    }
}

/// Slots persist beside the event queues; a firing occurrence carries just enough identity to ignore a superseded ticket.
internal sealed class TimerEvent : GameEvent
{
    private readonly uint _serial;
    private TimerSlot _slot;
    private readonly int _base;
    private readonly int _variance;

    /// <summary>
    /// This overload takes explicit values so restored tickets keep their saved serial and
    /// snapshot.
    /// </summary>
    public TimerEvent(TimerSlot slot, uint serial, int @base, int variance)
    {
        _serial = serial;
        _slot = slot;
        _base = @base;
        _variance = variance;
    }

    public TimerEvent(TimerSlot slot)
        : this(slot, slot.Serial, slot.Base, slot.Variance)
    {
    }

    internal TimerSlot Slot => _slot;

    internal (uint Serial, int Base, int Variance) Copy => (_serial, _base, _variance);

    public override bool Run(GameState game)
    {
        var firedDay = FireDay;
        // A ticket acts only while its slot's key is still in the catalogue, its serial still
        // matches, and its subject, if it is a game object, has not been destroyed.
        var live = TimerCatalogue.InRange(_slot.Type, _slot.Target)
            && _slot.Serial == _serial
            && (_slot.Subject is not GameObject target
            || !target.Destroyed);

        if (live)
        {
            _slot.Act(game);
            // A live ticket keeps its own base and variance snapshot for the next interval, even
            // if the slot's values have since changed.
            FireDay += _base + game.Random.Roll(_variance, "0x586130");
        }
        // Defunct occurrences do not act (SWR.CPP:1096-1100,2239-2240); the last such occurrence of a deleted subject removes its slot (SWR.CPP:2158).
        game.Clock.TimerTrace?.Add(new(
            game.Day,
            true,
            _slot.Type,
            _slot.Target,
            _base,
            _variance,
            firedDay,
            _serial,
            live
        ));

        // The slot is removed only when it is still the registered slot for its key and no other
        // queued ticket refers to it.
        if (!live
            && _slot.Subject is GameObject { Deleted: true }
            && game.Timers.GetValueOrDefault((_slot.Type, _slot.Target)) == _slot
            && !game.Clock.TimedEvents.OfType<TimerEvent>().Any(e => e != this && e.Slot == _slot))
            game.Timers.Remove((_slot.Type, _slot.Target));

        // Returning live re-queues a live ticket, while a dead one is dropped.
        return live;
    }
}

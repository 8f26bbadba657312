using OpenSWR.Data;

namespace OpenSWR.Sim;

public abstract class GameEvent
{
    public int FireDay { get; set; }

    public virtual int Priority => 0;

    public abstract bool Run(GameState game);
}

/// <summary>
/// Both run-now event kinds act once: Run returning false means the dispatcher drops the event
/// instead of re-inserting it.
/// </summary>
public sealed class ActionEvent(int priority, Action<GameState> action) : GameEvent
{
    public override int Priority => priority;

    public override bool Run(GameState game)
    {
        action(game);

        return false;
    }
}

/// EventQueue::event_key, SWR.HPP:211; C++ inserts equal due days after their predecessors rather than prescribing one source-order policy (SWR.CPP:125-128).
internal sealed class EventQueue(Func<GameEvent, int>? key)
{
    private readonly List<GameEvent> _events = [];

    public int Count => _events.Count;

    public GameEvent? Head => _events.Count > 0 ? _events[0] : null;

    /// C++ walks the same key-ordered chain to this point (SWR.CPP:130).
    public void Insert(GameEvent e)
    {
        if (key is null)
        {
            _events.Add(e);
            return;
        }

        // Insert goes after the last event whose key is not greater, so equal keys keep arrival
        // order; with no key an event simply appends.
        var index = _events.FindLastIndex(other => key(other) <= key(e)) + 1;

        _events.Insert(index, e);
    }

    public GameEvent Pop()
    {
        var e = _events[0];

        _events.RemoveAt(0);

        return e;
    }

    public IReadOnlyList<GameEvent> Events => _events;
}

public sealed class Clock
{
    public int Tick { get; private set; } = 1;

    public int Day { get; private set; } = 1;

    public int TicksPerDay { get; private set; } = 1;

    public int SubTick { get; private set; }

    public bool DayDue { get; private set; }

    public List<TimerRecord>? TimerTrace { get; set; }

    private readonly EventQueue _timed = new(e => e.FireDay);

    private readonly EventQueue _fifo = new(null);

    private readonly EventQueue _priority = new(e => e.Priority);

    private readonly List<(Command Command, Action<OrderResult>? Done)> _commands = [];

    public void Schedule(GameEvent e, int delay)
    {
        // FireDay is absolute, so a delay of zero makes the event due on the current day.
        e.FireDay = Day + delay;
        _timed.Insert(e);
    }

    public void Post(GameEvent e) => _priority.Insert(e);

    public void PostFifo(GameEvent e) => _fifo.Insert(e);

    public uint Serial { get; private set; }

    public uint NextSerial() => ++Serial;

    public List<Command>? CommandTrace { get; set; }

    public Action<Command, OrderResult>? Executed { get; set; }

    public void Submit(Command command, Action<OrderResult>? done = null)
    {
        // Stable after the last queued order that has not arrived later; C++ parameter deliveries beat that same-tick order (SWR.CPP:1991-1995).
        var index = _commands.FindLastIndex(c => c.Command.Sequence <= command.Sequence) + 1;

        _commands.Insert(index, (command, done));
    }

    internal IEnumerable<Command> PendingCommands => _commands.Select(c => c.Command);

    internal IReadOnlyList<GameEvent> TimedEvents => _timed.Events;

    internal bool HasQueuedNotifications => _priority.Count > 0 || _fifo.Count > 0;

    internal void Restore(
        int tick,
        int day,
        int ticksPerDay,
        int subTick,
        bool dayDue,
        uint serial
    )
    {
        Tick = tick;
        Day = day;
        TicksPerDay = ticksPerDay;
        SubTick = subTick;
        DayDue = dayDue;
        Serial = serial;
    }

    internal void RestoreTimed(GameEvent e) => _timed.Insert(e);

    /// <summary>
    /// Unknown UI speeds fall back to the speed 2 value.
    /// </summary>
    public static int TicksForSpeed(int uiSpeed) => uiSpeed switch
    {
        1 => 600,
        2 => 60,
        3 => 12,
        4 => 4,
        _ => 60,
    };

    public void Step(GameState game)
    {
        Ai.Controller.StartGame(game);

        // SWR.CPP BATtLE::battle_manager; entering it cedes execution (JPI.DOC:1726), so nothing else runs until a combat round finishes, and the board is open for command-driven participants alone.
        if (game.HostedBattle != null)
        {
            Combat.HostBattles(game);

            return;
        }

        // SWR.CPP:141-163; the next due time is computed when the timer runs (SWR.CPP:168), and timers do not run once the game has ended (SWR.CPP:800).
        if (!game.GameOver)
            Advance(game);

        var ais = game.Controllers.Values;

        // Each side's orders for a tick go out on its own schedule — a side moves `speed` times per day, on the days it is due to — and all of them are committed before the tick's timers resolve, so the engine sees every order given on that tick as it resolves (the ordering SWR.CPP:1991-1996 gives, across sides as well as within one).
        foreach (var ai in ais)
            ai.MakeToken();

        foreach (var ai in ais)
            ai.SubmitOutbox(game);

        while (DispatchOne(game))
        {
        }

        // ... then opponent battle reports and battle requests (SWR.CPP:1997-2010, 2063-2083), read from each character file by its own fixed schedule while that file's own battle manager is not running (SWR.CPP:1990: a human's is, so a human is never read).
        Ai.Controller.Deliver(game);

        foreach (var ai in ais)
            ai.Think(game);

        if (game.BattleRequired)
            Combat.HostBattles(game);

        if (DayDue)
        {
            foreach (var ai in ais)
                ai.DayDue();
        }
    }

    /// Run pending notifications and due timed events, leaving queued commands alone (SWR.CPP:446-448).
    public void Flush(GameState game)
    {
        // Passing false keeps commands queued while notifications and due timers drain.
        while (DispatchOne(game, false))
        {
        }
    }

    public void RunUntilDay(GameState game, int day)
    {
        // Stops early when the game ends or a hosted battle takes over, because Step then runs
        // only the battle and the clock no longer moves.
        while (Day < day && !game.GameOver && game.HostedBattle == null)
            Step(game);
    }

    /// SWR.CPP:141-163: the next due time is computed when the timer runs (SWR.CPP:168), and timers do not run once the game has ended (SWR.CPP:800).
    private void Advance(GameState game)
    {
        Tick++;

        // The day advances on the tick after DayDue was raised, and SubTick restarts at zero; the
        // AIs see DayDue on the tick that raised it.
        if (DayDue)
        {
            DayDue = false;
            SubTick = 0;
            Day++;
        }
        else
            SubTick++;

        // The faster side sets the day length: with speeds 4 and 12, a day lasts 12 sub-ticks plus
        // the rollover tick.
        TicksPerDay = Math.Max(game.Sides[Owner.Alliance].Speed, game.Sides[Owner.Empire].Speed);
        DayDue = SubTick >= TicksPerDay;
    }

    public bool DispatchOne(GameState game, bool commands = true)
    {
        // Dispatch order: priority notifications first, then timed events due by today, then FIFO
        // notifications, and queued commands only when all three are empty.
        var active = _priority.Count > 0
            ? _priority
            : _timed.Head is { } head && head.FireDay <= Day ? _timed :
            _fifo.Count > 0 ? _fifo : null;

        if (active is null)
        {
            if (!commands || _commands.Count == 0)
                return false;

            var (command, done) = _commands[0];

            _commands.RemoveAt(0);
            CommandTrace?.Add(command);
            // Commands are still dequeued and traced after the game ends, but they no longer
            // execute and their callbacks never fire.
            if (!game.GameOver)
            {
                var result = Orders.Execute(game, command);

                Executed?.Invoke(command, result);
                done?.Invoke(result);
            }

            return true;
        }

        var e = active.Pop();

        // A true result re-queues the same event; timed events re-sort by the FireDay that Run has
        // just advanced.
        if (e.Run(game))
            active.Insert(e);

        return true;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Sim.Ai;

/// <summary>The per-side controller: computer or human.</summary>
public abstract class Controller
{
    protected Controller(Owner side)
    {
        Side = side;
        // Sides draw sequence numbers from separate ranges starting at 1 and 2000000001, so
        // commands from both sides never share a key in the outbox.
        NextSequence = side == Owner.Alliance ? 1u : 2000000001u;
    }

    internal virtual double BattleFloat(GameState game, StarSystem s) => 0;
    // the computer controller's prepared attack always runs; the human never
    // does without his consultation
    internal virtual bool BattleAnswered(GameState game, StarSystem s) => true;

    internal virtual bool BattleTactical => false;

    internal virtual void BattleDone() { }

    public Owner Side { get; }
    public uint NextSequence { get; internal set; }

    private readonly SortedList<uint, Command> _outbox = new();

    /// <summary>Outbox handled by the host.</summary>
    public IList<Command> Outbox => _outbox.Values;

    public void Append(Command c)
    {
        // A preset nonzero sequence is kept; SortedList.Add throws if two commands share one.
        if (c.Sequence == 0) c.Sequence = NextSequence++;
        // The outbox is keyed by sequence, so commands are submitted in issue order whatever order
        // they were appended.
        _outbox.Add(c.Sequence, c);
    }

    public abstract int Kind { get; }

    protected abstract void Start(GameState game);

    /// <summary>The sequence token so observers can find the side.</summary>
    internal void MakeToken() => Append(new Command(1, Side));

    /// <summary>Hands each outbox command to the clock.</summary>
    internal void SubmitOutbox(GameState game)
    {
        // Clearing after the loop, not during, avoids changing the list while it is enumerated.
        foreach (Command c in _outbox.Values) game.Clock.Submit(c, null);
        _outbox.Clear();
    }

    internal virtual void Receive(GameState game, int type, GameObject? o, GameObject? a, GameObject? b)
    {
        // Notification 770 is answered with command 517 on the same object for every controller
        // kind; subclasses call this base.
        if (type == 770 && o != null)
            Append(new Command(517, Side) { Targets = { (o, 0) } });
    }

    internal virtual void Observe(GameState game) { }
    public bool Started { get; private set; }

    /// <summary>Controller start for a fresh game.</summary>
    public static void StartGame(GameState game)
    {
        foreach (var c in game.Controllers.Values)
            if (!c.Started) { c.Start(game); c.Started = true; }
    }

    /// <summary>After a load: controllers in side order; a computer controller
    /// reloads its effects, a human rebuilds its catalogue lists; all count
    /// as started.</summary>
    public static void AfterLoad(GameState game)
    {
        // Side order keeps the rebuild deterministic regardless of dictionary order.
        foreach (var c in game.Controllers.Values.OrderBy(c => c.Side))
        {
            if (c is ComputerController computer) computer.LoadEffects(game);
            else if (c is HumanController h) WorldModel.CatalogueLists(game, h.Side, h.Rand);
            // Loaded controllers are marked started without calling Start, so a fresh catalogue is
            // not built over the loaded state.
            c.Started = true;
        }
    }

    internal virtual void Think(GameState game) { }

    // A turn-of-day has happened since the last call.
    internal virtual void DayDue() { }

    public static void Deliver(GameState game)
    {
        if (game.Controllers.Count == 0) return;
        // Every controller observes before any message is delivered, so receivers see the same
        // state.
        foreach (var c in game.Controllers.Values) c.Observe(game);
        foreach (var (side, type, o, a, b) in game.Messages)
            if (game.Controllers.TryGetValue(side, out Controller? c)) c.Receive(game, type, o, a, b);
        // Messages for a side without a controller are dropped with the rest.
        game.Messages.Clear();
    }
}

/// <summary>A human player: the advisor's alarm lights and the battle
/// consultation.</summary>
public sealed class HumanController : Controller
{
    /// <summary>The UI's random source, used for the catalogue lists.</summary>
    public Func<int, int> Rand { get; init; } = n => UiRandom.Shared.Rand(n);

    public HumanController(Owner side) : base(side) { }

    public override int Kind => 1;

    /// <summary>The human player consults the advisor before fighting and
    /// enters the battle only when asked.</summary>
    public bool AskBattles { get; set; }

    /// <summary>The system a battle consultation is pending for.</summary>
    public StarSystem? BattleRequest { get; private set; }

    /// <summary>The advisor's answer to a battle consultation.</summary>
    public double? BattleAnswer { get; set; }

    /// <summary>The player takes tactical command of the battle.</summary>
    public bool TakeCommand { get; set; }

    internal override double BattleFloat(GameState game, StarSystem s) => BattleAnswer.GetValueOrDefault();

    /// <summary>
    /// Tactical command needs an answer; TakeCommand alone is ignored.
    /// </summary>
    internal override bool BattleTactical => TakeCommand && BattleAnswer.HasValue;

    internal override bool BattleAnswered(GameState game, StarSystem s)
    {
        // Without consultation enabled, or once answered, the battle proceeds; otherwise the
        // pending system is recorded and the battle waits.
        if (!AskBattles || BattleAnswer.HasValue) return true;
        BattleRequest = s;
        return false;
    }

    internal override void BattleDone()
    {
        BattleRequest = null;
        // Clearing the answer makes the next battle ask again.
        BattleAnswer = default(double?);
        TakeCommand = false;
    }

    /// <summary>The advisor: the player's delegation proposals. Null without
    /// a session.</summary>
    public Advisor? Advisor { get; set; }

    protected override void Start(GameState game) => WorldModel.CatalogueLists(game, Side, Rand);

    /// <summary>The human's advisor lights (alarm counts).</summary>
    public int UprisingAlarms { get; set; }
    public int NeverControlledAlarms { get; set; }
    public int AssaultAlarms { get; set; }

    /// <summary>The advisor's delegation after every controller action.</summary>
    internal override void Think(GameState game)
    {
        // Delegation waits until the controller is started, since the catalogue lists come from
        // Start or the load.
        if (Started) Advisor?.Delegate(game, this);
    }

    internal override void DayDue() => Advisor?.DayDue();

    internal override void Receive(GameState game, int type, GameObject? o, GameObject? a, GameObject? b)
    {
        // uprisings and never-controlled-system alarms
        if (type == 331 && o is StarSystem sy && Knowledge.See(game, sy, Side).Uprising) UprisingAlarms++;
        if (type == 332 && a != null) NeverControlledAlarms++;
        base.Receive(game, type, o, a, b);
    }
}

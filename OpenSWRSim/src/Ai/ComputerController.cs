/*
 * Runs a computer-controlled side. It feeds game events into a WorldModel, builds one planner per
 * type on the first think, and on every think lets each planner reschedule itself before stepping
 * planners to produce commands until the issue budget is used up. State goes from 1 (not started)
 * to 2 (model initialised) to 4 (planners built), and is 3 only while Issue runs. Each command is
 * validated before it is appended, and a rejected command is passed back to its planner. Save and
 * Load store the scheduling cursors as planner types, not list indices.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace OpenSWR.Sim.Ai;

public sealed class ComputerController : Controller
{
    /// <summary>
    /// The list is sorted by Type right after creation, so this order only sets the sequence of
    /// factory calls.
    /// </summary>
    public static readonly int[] CreationOrder = [13, 2, 1, 3, 6, 7, 4, 5, 8, 9, 10, 11, 12, 14];

    /// <summary>
    /// Caps loop iterations per Issue call; when the cap is hit the current planner is dropped, so
    /// the next call starts with a fresh Pick.
    /// </summary>
    private const int MaxIssueSteps = 100000;

    /// <summary>
    /// Planner being stepped; it is kept across Think calls until it reports Done.
    /// </summary>
    private Planner _current;
    /// <summary>
    /// Rotating start indices into Planners for the two passes of Pick; -1 means unused, and the
    /// first increment makes them 0.
    /// </summary>
    private int _urgent = -1;
    private int _roundRobin = -1;

    public ComputerController(Owner side) : base(side)
    {
        State = 1;
        Model = new WorldModel(side);
        PlannerFactory = CreateDefaultPlanner;
        Planners = [];
    }

    public override int Kind => 3;
    public int State { get; private set; }
    public int Budget { get; private set; }
    public int Issued { get; internal set; }
    public int DaysSinceReset { get; internal set; }
    public WorldModel Model { get; }

    public Func<int, Planner> PlannerFactory { get; init; }
    public Func<int, int> Rand { get => Model.Rand; init => Model.Rand = value; }
    public Func<int, string> Strings { get; set; }
    public List<Planner> Planners { get; }

    public List<(int Planner, Command Command, OrderResult Result)> IssueTrace { get; set; }
    public List<(int Tick, int Planner, int Phase, int Command, bool Done, bool Dirty)> StepTrace { get; set; }

    internal override void Receive(GameState game, int type, GameObject o, GameObject a, GameObject b)
    {
        // Events count only after the model is initialised, and missions of other sides are
        // ignored; base.Receive always runs.
        if (State > 1 && (o is not Mission || o.Owner == Side))
        {
            switch (type)
            {
                case 256:
                    if (o is StarSystem) Model.TheatersDue = true;
                    Model.Changed(game, o);
                    break;
                case >= 257 and <= 260 or 262 or 320 or >= 329 and <= 334 or 352:
                    Model.Changed(game, o);
                    break;
                case 768:
                    Model.ParentChanged(game, o, a, b);
                    break;
                // The related object and the ended object are refreshed before the ended object is
                // detached from the model.
                case 770:
                    if (o is Mission) MissionOps.MissionEnded(Model, o);
                    if (a != null) Model.Changed(game, a);
                    Model.Changed(game, o);
                    Model.Detach(o);
                    break;
                case 880:
                    Model.Changed(game, o);
                    // Stamps the current day on the record of the second object and marks that
                    // system dirty.
                    if (Model.Record(a) is { } drill)
                    {
                        drill.BlockadeDay = game.Day;
                        Model.DirtySystem(drill);
                    }

                    break;
                case 1280:
                    Model.Named(game, o);
                    break;
                case 496 when o is Mission task:
                    MissionOps.TaskStatus(game, Model, task);
                    break;
                case 497 when o is Mission mission:
                    MissionOps.Completion(Model, mission);
                    break;
            }
        }

        base.Receive(game, type, o, a, b);
    }

    internal override void Observe(GameState game)
    {
        if (State > 1) Model.Observe(game);
    }

    protected override void Start(GameState game)
    {
        if (State == 1)
        {
            Model.Init(game);
            State = 2;
        }
    }

    internal override void Think(GameState game)
    {
        Start(game);

        // Runs once, on the first think after initialisation; planner types already present are
        // not created again.
        if (State == 2)
        {
            foreach (var type in CreationOrder)
                if (Planners.All(planner => planner.Type != type)) Planners.Add(PlannerFactory(type));

            Planners.Sort((a, b) => a.Type.CompareTo(b.Type));
            Budget = 10;
            State = 4;
        }

        Model.Update(game);

        foreach (var planner in Planners) planner.Think(this);

        // State is 3 only while commands are being issued.
        State = 3;
        Issue(game);
        State = 4;
    }

    private void Issue(GameState game)
    {
        var steps = 0;

        // Issued is cleared by DayDue, so once the budget is reached nothing more is issued until
        // then.
        while (Issued < Budget)
        {
            if (++steps > MaxIssueSteps)
            {
                _current = null;
                return;
            }

            if (_current == null)
            {
                if ((_current = Pick()) == null)
                {
                    StepTrace?.Add((game.Clock.Tick, 0, 0, 0, true, Model.Dirty));
                    return;
                }

                // Loops back so the budget and step cap are checked before the picked planner
                // runs.
                continue;
            }

            var planner = _current;
            // Clearing Priority stops this planner from winning the urgent pass again unless it
            // raises Priority.
            planner.Priority = 0;

            var before = planner.Phase;
            var command = planner.Step(game, this);

            if (command != null)
            {
                if (command.Side != Side)
                    throw new InvalidOperationException($"Planner {planner.Type} issued a command for side {command.Side}.");

                // Targets and decoys are reordered by Ref so validation and the trace see the same
                // order whatever order the planner added them in.
                var targets = command.Targets.OrderBy(target => target.Item1.Ref).ToList();
                command.Targets.Clear();
                command.Targets.AddRange(targets);
                var decoys = command.Decoys.OrderBy(decoy => decoy.Ref).ToList();
                command.Decoys.Clear();
                command.Decoys.AddRange(decoys);

                var result = Orders.Validate(game, command);
                IssueTrace?.Add((planner.Type, command, result));

                if (result.Success)
                {
                    Append(command);
                    // Type 515 commands are appended but do not use up budget.
                    if (command.Type != 515) Issued++;
                }
                else planner.Failure(result, command);
            }

            StepTrace?.Add((game.Clock.Tick, planner.Type, before, command?.Type ?? 0, planner.Done, Model.Dirty));

            // An unfinished planner keeps being stepped in the next iteration.
            if (!planner.Done) continue;

            planner.Status = 0;
            _current = null;

            // A finished planner ends this Issue call if its last step produced a command or the
            // model is dirty; otherwise the next planner is picked.
            if (command != null || Model.Dirty) return;
        }
    }

    /// <summary>
    /// First pass: advance _urgent by one and, among Status 1 planners, take the highest Priority
    /// compared as unsigned. Priority 0 never qualifies, a negative value ranks above any positive
    /// one, and ties go to the first planner found. Second pass: take the next Status 1 planner
    /// after _roundRobin. Example: 3 planners, _roundRobin -1 becomes 0; if planner 0 is inactive
    /// and planner 1 is active, planner 1 is returned and _roundRobin becomes 1.
    /// </summary>
    private Planner Pick()
    {
        var count = Planners.Count;
        if (count == 0) return null;

        _urgent = (_urgent + 1) % count;
        Planner urgent = null;

        for (var offset = 0; offset < count; offset++)
        {
            var planner = Planners[(_urgent + offset) % count];

            if (planner is { Status: 1 } && (uint)planner.Priority > (uint)(urgent?.Priority ?? 0))
                urgent = planner;
        }

        if (urgent != null) return urgent;

        _roundRobin = (_roundRobin + 1) % count;

        for (var offset = 0; offset < count; offset++)
        {
            if (Planners[(_roundRobin + offset) % count].Status != 1) continue;
            return Planners[_roundRobin = (_roundRobin + offset) % count];
        }

        return null;
    }

    internal override double BattleFloat(GameState game, StarSystem s)
    {
        // Returns 0.9 when not started, when the system is not ours, or when it has no usable
        // fighters, and 0 for a key system. Otherwise it returns our firepower over theirs, capped
        // at 0.9, so 30 against 60 gives 0.5. With no enemy firepower our raw total is used: 0
        // gives 0, any positive total gives 0.9.
        if (State == 1 || Model.Record(s) is not { Own: true } own) return 0.9;
        if (own.UsableFighters <= 0) return 0.9;
        if (own.KeySystem) return 0;

        var fleets = Model.FleetRecords().Where(fleet => ReferenceEquals(fleet.Location, s)).ToList();
        var ours = fleets.Where(fleet => fleet.Own).Sum(fleet => fleet.Firepower);
        var theirs = fleets.Where(fleet => !fleet.Own).Sum(fleet => fleet.Firepower);
        return Math.Min(0.9, theirs > 0 ? ours / (double)theirs : ours);
    }

    internal override void DayDue()
    {
        // A negative value delays the reset. Starting at -3, the first two calls return and the
        // third reaches 0 and clears Issued. From 0 or above, every call clears it.
        if (++DaysSinceReset < 0) return;

        DaysSinceReset = 0;
        Issued = 0;
    }

    internal void Restore(int issued, int daysSinceReset)
    {
        Issued = issued;
        DaysSinceReset = daysSinceReset;
    }

    /// <summary>
    /// Index -1 maps to type 0. IndexOf returns -1 for a type that is not found, so a saved 0 loads
    /// back as -1.
    /// </summary>
    private int TypeAt(int index) => index < 0 ? 0 : Planners[index].Type;
    private int IndexOf(int type) => Planners.FindIndex(p => p.Type == type);

    /// <summary>
    /// The model and every planner write through one shared writer, and the table is taken last,
    /// after all fields have been written.
    /// </summary>
    internal JsonObject Save(Func<GameObject, uint> r)
    {
        var table = new AiSave.Writer(r);
        var planners = new JsonArray();
        foreach (var p in Planners)
            planners.Add(new JsonObject { ["type"] = p.Type, ["f"] = table.Fields(p) });

        return new JsonObject
        {
            ["state"] = State, ["budget"] = Budget,
            ["current"] = _current?.Type ?? 0, ["urgent"] = TypeAt(_urgent), ["roundRobin"] = TypeAt(_roundRobin),
            ["model"] = table.Fields(Model), ["planners"] = planners, ["table"] = table.Table(),
        };
    }

    /// <summary>
    /// The model is filled first, then each planner is rebuilt by the factory from its saved type
    /// and filled, then the table is filled. The cursors are resolved by type only after Planners
    /// has been rebuilt.
    /// </summary>
    internal void Load(JsonObject j, GameState game, Func<uint, GameObject> o)
    {
        var reader = new AiSave.Reader(game, Model, o, j["table"].AsArray());
        reader.Fill(Model, j["model"].AsObject());

        Planners.Clear();
        foreach (var pn in j["planners"].AsArray())
        {
            var p = PlannerFactory((int)pn["type"]);
            reader.Fill(p, pn["f"].AsObject());
            Planners.Add(p);
        }

        reader.FillTable();
        State = (int)j["state"]; Budget = (int)j["budget"];
        var current = IndexOf((int)j["current"]);
        _current = current < 0 ? null : Planners[current];
        var urgent = IndexOf((int)j["urgent"]); var rr = IndexOf((int)j["roundRobin"]);
        _urgent = urgent; _roundRobin = rr;
    }

    internal void LoadEffects(GameState game)
    {
        Model.AfterLoad(game);
        foreach (var p in Planners) p.AfterLoad();
    }

    /// <summary>
    /// Any type not listed gets a base Planner, whose Step marks it done without issuing a command.
    /// </summary>
    private static Planner CreateDefaultPlanner(int type) => type switch
    {
        1 => new ConstructionPlanner(),
        4 => new MissionOpPlanner(),
        8 => new FleetOpPlanner(),
        9 => new FleetTaskPlanner(),
        12 => new CharacterOpPlanner(),
        13 => new StrategyPlanner(),
        2 => new MinePlanner(),
        3 => new DefencePlanner(),
        5 => new SpecialForcePlanner(),
        6 => new TroopPlanner(),
        7 => new SystemFighterPlanner(),
        10 => new FleetFighterPlanner(),
        11 => new CapitalShipPlanner(),
        14 => new NamingPlanner(),
        _ => new Planner(type),
    };
}

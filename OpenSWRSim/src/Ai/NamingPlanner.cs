namespace OpenSWR.Sim.Ai;

/// <summary>The ship-naming manager.</summary>
public sealed class NamingPlanner : Planner
{
    /// <summary>The per-side, per-hull name lists: first string id and count.</summary>
    private static readonly (int Start, int Count)[][] Lists =
    [
        [(20992, 20), (21088, 35), (21184, 16)],
        [(20736, 39), (20832, 34), (20928, 32)],
    ];

    /// <summary>The per-hull-class name counters.</summary>
    public int[] Used { get; } = new int[3];

    /// <summary>The roster position saved between cycles.</summary>
    private uint? _saved;

    /// <summary>The names ordered in the current cycle.</summary>
    private int _counter;

    /// <summary>The next roster position to evaluate in a staged cycle.</summary>
    private int _cursor = -1;

    public NamingPlanner() : base(14)
    {
    }

    /// <summary>The roster position is not kept across a load.</summary>
    internal override void AfterLoad()
    {
        _cursor = -1;
    }

    public override Command? Step(GameState game, ComputerController controller)
    {
        if (Status != AreaStatus.Active)
        {
            _counter = 0;
            Done = true;
            _cursor = -1;
            return null;
        }
        var m = controller.Model;

        // Ship keys are re-read every call, so positions are matched again by id rather than
        // trusted across calls.
        var ships = m.Ships.Keys.ToList();
        // First call of a cycle only positions the cursor: at the saved ship if still present,
        // else at 0.
        if (_cursor < 0)
        {
            int found = _saved is uint current ? ships.IndexOf(current) : -1;
            _cursor = found >= 0 ? found : 0;
            return null;
        }
        // At most 10 names per cycle; the next ship id is saved so the following cycle resumes
        // there.
        if (_counter >= 10)
        {
            _counter = 0;
            Done = true;
            _saved = _cursor < ships.Count ? ships[_cursor] : null;
            _cursor = -1;
            return null;
        }
        if (_cursor >= ships.Count)
        {
            _counter = 0;
            Done = true;
            _saved = null;
            _cursor = -1;
            return null;
        }
        var s = m.Ships[ships[_cursor++]];
        // Reaching the end still names the current ship, but Done is set, so it is not counted.
        if (_cursor >= ships.Count)
        {
            _counter = 0;
            Done = true;
            _saved = null;
            _cursor = -1;
        }
        if (!s.Own || s is not { Enroute: false, NotCompleted: false } || s.Named)
        {
            return null;
        }
        if (!Done)
        {
            ++_counter;
        }
        return new Command(515, controller.Side)
        {
            Targets = [(s.Ship, 0)],
            Text = Name(m, controller, s.Ship.Type),
        };
    }

    public override void Failure(OrderResult result, Command command)
    {
        Priority = 0;
    }

    /// <summary>The next free name of the vessel's hull class, else of a smaller one.</summary>
    private string? Name(WorldModel m, ComputerController controller, uint type)
    {
        var product = m.Catalogue[type];
        // Hulls map large 2, medium 1, small 0; an unknown product gives -1 and no name.
        int hull = product == null
            ? -1
            : product.LargeHull ? 2 : product.MediumHull ? 1 : product.SmallHull ? 0 : -1;
        // Alliance uses the first row; every other side uses the second.
        var side = Lists[controller.Side == Owner.Alliance ? 0 : 1];
        // When a class's list is used up, names come from the next smaller class; Used grows only
        // when a name is handed out.
        for (; hull >= 0; --hull)
        {
            if (Used[hull] < side[hull].Count)
            {
                return controller.Strings?.Invoke(side[hull].Start + Used[hull]++);
            }
        }
        return null;
    }
}

namespace OpenSWR.Sim.Ai;

/// <summary>The planner status under which a planner runs its steps (other planners test 1 itself).</summary>
public static class AreaStatus
{
    public const int Active = 1;
}

// ReSharper disable once CheckNamespace
public class Planner(int type)
{
    public int Type { get; } = type;
    public int Status { get; set; }
    public bool Done { get; set; }
    public int Priority { get; set; }
    public int Phase { get; protected set; }
    public int State { get; protected set; }

    /// <summary>
    /// Normal scheduling between turns: stale statuses become retryable.
    /// </summary>
    public virtual void Think(ComputerController controller)
    {
        // Naming planners are left untouched while the model counts no unnamed ships.
        if (Type == 14 && controller.Model.UnnamedShips <= 0) return;
        // Statuses 1 and 2 survive; any other status becomes 1 again so the planner can be picked,
        // with Done cleared.
        if (Status is not (1 or 2))
        {
            Status = 1;
            Done = false;
        }
    }

    public virtual Command Step(GameState game, ComputerController controller)
    {
        Done = true;
        return null;
    }

    internal virtual void AfterLoad()
    {
    }

    /// <summary>
    /// A rejected order clears phase, state and priority so the next step starts over with no
    /// urgency.
    /// </summary>
    public virtual void Failure(OrderResult result, Command command)
    {
        Done = true;
        Phase = 0;
        State = 0;
        Priority = 0;
    }
}

/*
 * Base for planners that yield one Command per step. Step ends the planner, setting Done and
 * resetting Machine, unless state is 1, and otherwise defers to the subclass's Run. Fail and
 * Failure end it the same way, and Failure also clears Priority.
 */
namespace OpenSWR.Sim;

public abstract class DelegatedPlanner
{
    protected DelegatedPlanner(int key) { Key = key; }
    public int Key { get; }
    public bool Done { get; set; }
    public int Priority { get; set; }
    public int Machine { get; set; }
    public int Count { get; set; }
    public object Target { get; set; }
    public object Producer { get; set; }
    public uint Product { get; set; }

    public Command Step(GameState game, AdvisorModel model, int state)
    {
        if (state != 1) { Machine = 0; Done = true; return null; }
        return Run(game, model);
    }

    protected abstract Command Run(GameState game, AdvisorModel model);
    protected Command Fail() { Machine = 0; Done = true; return null; }

    public void Failure()
    {
        Done = true;
        Machine = 0;
        Priority = 0;
    }

    protected static StarSystem System(object o) => (o as AdvisorSystem)?.System ?? o as StarSystem;
}

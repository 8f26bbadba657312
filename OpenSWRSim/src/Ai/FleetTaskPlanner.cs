
/*
 * Drives garrison tasks one at a time across Step calls: state 2 picks a task and remembers the
 * next larger key, and state 3 runs that task's Produce until it reports done, then the cycle
 * resumes at the remembered key.
 */
namespace OpenSWR.Sim.Ai;

public sealed class FleetTaskPlanner : Planner
{
	private int _current;

	private int _next;

	public FleetTaskPlanner()
		: base(9)
	{
	}

	public override Command? Step(GameState game, ComputerController controller)
	{
		if (Status != 1)
		{
			Done = true;
			return null;
		}
		WorldModel model = controller.Model;
		switch (State)
		{
			case 2:
			{
				GarrisonTask garrisonTask2 = model.Tasks.FirstOrDefault((GarrisonTask t) => _next != 0 && t.Key == _next) ?? model.Tasks.FirstOrDefault();
				if (garrisonTask2 == null)
				{
					State = 0;
					Done = true;
					_next = 0;
					return null;
				}
				_current = garrisonTask2.Key;
				// After the highest key DefaultIfEmpty gives 0, so the next pick wraps to the
				// first listed task.
				_next = model.Tasks.Where((GarrisonTask t) => t.Key > garrisonTask2.Key).Select((GarrisonTask t) => t.Key).DefaultIfEmpty()
					.Min();
				State = 3;
				return null;
			}
			case 3:
			{
				GarrisonTask garrisonTask = model.Tasks.FirstOrDefault((GarrisonTask t) => t.Key == _current);
				var (item, variant) = ((garrisonTask != null) ? garrisonTask.Produce(model, controller.Side) : (Command: null, Done: true));
				if (variant)
				{
					State = 0;
					Done = true;
				}
				else if (item != null)
				{
					Priority++;
					Done = true;
				}
				return item;
			}
			default:
				State = 2;
				return null;
		}
	}
}

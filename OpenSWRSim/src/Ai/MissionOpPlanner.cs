
/*
 * Runs mission ops in passes across Step calls: state 1 applies the model's pending retire and
 * create requests, states 2 and 3 serve at most one fleet op request per pass starting from the
 * remembered key, state 5 picks the next selectable mission op, and any other state drives that op
 * through MissionOps.Produce until it reports done.
 */
namespace OpenSWR.Sim.Ai;

public sealed class MissionOpPlanner : Planner
{
	private int _next;

	private int _current;

	private int _fleetOp;

	private int _nextFleetOp;

	public MissionOpPlanner() : base(4)
	{
	}

	public override Command? Step(GameState game, ComputerController controller)
	{
		MissionOp? missionOp;
		FleetOp? value;
		MissionOp? op;
		if (Status != 1)
		{
			Done = true;
			return null;
		}
		WorldModel model = controller.Model;
		switch (State)
		{
			case 0:
				State = 1;
				return null;
			case 1:
				if (model.MissionRetireKey != 0 && model.Ops.TryGetValue(model.MissionRetireKey, out missionOp))
				{
					MissionOps.Retire(model, missionOp);
				}
				model.MissionRetireKey = 0;
				if (model.MissionRequestKind != 0)
				{
					MissionOps.Create(model, (uint)model.MissionRequestKind, model.MissionRequestSubtype);
				}
				model.MissionRequestKind = 0;
				State = 2;
				return null;
			case 2:
			{
				FleetOp? nullable = model.FleetOps.Values.FirstOrDefault((FleetOp o) => (_nextFleetOp == 0 || o.Key >= _nextFleetOp) && (o.RequestKind != 0 || o.RetireKey != 0));
				if (nullable == null)
				{
					_fleetOp = (_nextFleetOp = 0);
					State = 5;
					return null;
				}
				_fleetOp = nullable.Key;
				// FirstOrDefault gives 0 past the last key, so the next scan starts over from the
				// beginning.
				_nextFleetOp = model.FleetOps.Keys.FirstOrDefault((int k) => k > nullable.Key);
				State = 3;
				return null;
			}
			case 3:
				if (model.FleetOps.TryGetValue(_fleetOp, out value))
				{
					if (value.RetireKey != 0 && model.Ops.TryGetValue(value.RetireKey, out MissionOp op2))
					{
						MissionOps.Retire(model, op2);
					}
					value.RetireKey = 0;
					// A created op is attached to the fleet op only when its class has the Object
					// flag.
					if (value.RequestKind != 0 && MissionOps.Create(model, (uint)value.RequestKind, value.RequestSubtype) is MissionOp created && created.Class.Object)
					{
						MissionOps.Attach(model, value, created);
					}
					value.RequestKind = 0;
				}
				State = 5;
				return null;
			case 5:
			{
				MissionOp? missionOp2 = model.Ops.Values.FirstOrDefault((MissionOp o) => (_next == 0 || o.Key >= _next) && o.Selectable);
				if (missionOp2 == null)
				{
					State = 0;
					Done = true;
					_next = 0;
					return null;
				}
				_current = missionOp2.Key;
				_next = model.Ops.Keys.FirstOrDefault((int k) => k > missionOp2.Key);
				State = 6;
				return null;
			}
		}
		// States not handled above land here; an op removed since selection ends the pass.
		if (!model.Ops.TryGetValue(_current, out op))
		{
			State = 0;
			Done = true;
			return null;
		}
		(Command? item, bool variant) = MissionOps.Produce(game, model, op);
		// An unfinished op's command raises priority and ends this turn with State unchanged, so
		// the same op resumes on the next call.
		if (item != null && !variant)
		{
			Priority++;
			Done = true;
		}
		else if (variant)
		{
			State = 0;
			Done = true;
		}
		return item;
	}
}

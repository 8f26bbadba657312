using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// The special-force planner: it builds special forces in a rotation of four types, taking a type while fewer of
/// it are marked than the larger of the enemy's unit count and eight, as many as the special-force budget allows.
/// When that budget is over, a special-force agent is disbanded.
/// </summary>
public sealed class SpecialForcePlanner : ProductionPlanner
{
    private const int StartPhase = 1012;
    private const int ProducePhase = 1004;
    private const int CycleBase = 90;
    private const uint TrainingFamily = 41;

    /// <summary>The training manager the product order goes to.</summary>
    private ManufacturingManager _manager;

    /// <summary>The special-force type the next cycle looks at, counted from <see cref="CycleBase"/>.</summary>
    private int _cycle;

    /// <summary>How many of the cycle's type are wanted.</summary>
    private int _want;

    /// <summary>How many special forces the order makes.</summary>
    private int _count;

    /// <summary>The remembered product type.</summary>
    private ProductFilter _filter;

    /// <summary>The picked generated type.</summary>
    private uint _product;

    /// <summary>The training-facility probe the special-force planner runs before its product picks.</summary>
    protected override Clone K { get; } = new(
                SystemRole.Training, ManufacturingKind.Training, ProductionPlanner.TrainingOf, ProductFilter.TrainingFacility,
        5, s => s.TrainingSlot, s => s.TrainingFacilities, r => r.TrainingRole || r.Unrest, ProductionPlanner.TrainingOf, ProductionPlanner.FreeSlotsOf,
        4, 30, r => r.TrainingMaintenance, false, false);

    public SpecialForcePlanner() : base(5) { }

    /// <summary>Done: the next run starts a fresh special-force cycle.</summary>
    protected override void Exit()
    {
        Phase = StartPhase;
        State = 0;
        Done = true;
    }

    private void EndUnit()
    {
        Phase = FacilityPhase;
        State = 0;
        Done = true;
    }

    /// <summary>A new facility site failed: with the facility budget over, go on at state 104; otherwise start a
    /// fresh cycle.</summary>
    protected override Command NewSystemFailed(WorldModel m, Owner side)
    {
        if (FacilityBudget(m) < 0)
        {
            State = 104;
            return null;
        }
        Phase = StartPhase;
        State = 0;
        return null;
    }

    public override Command Step(GameState game, ComputerController controller)
    {
        if (Status != 1)
        {
            Done = true;
            return null;
        }
        WorldModel m = controller.Model;

        // Any phase other than start or produce resets to start, so the facility branch below only
        // runs when FacilityPhase equals one of these two.
        if (Phase != StartPhase && Phase != ProducePhase)
        {
            Phase = StartPhase;
            return null;
        }
        if (Phase == FacilityPhase) return Facility(m, controller.Side);

        switch (State)
        {
            case 0:
                State = 9;
                return null;
            case 9:
                AiSystem target = Recheck(m);
                if (target is not null)
                {
                    ManufacturingManager manager = ManagerOf(target.System, ManufacturingKind.Training);
                    _manager = manager;
                    State = 1;
                }
                else State = 6;
                return null;
            case 6:
                // A budget of zero or more leaves nothing to disband, so the pass ends.
                if (OverBudgetBy(m) >= 0) EndUnit();
                else State = 2;
                return null;
            case 1:
                // A zero cycle is read as fresh and starts at the first type.
                if (_cycle == 0) _cycle = CycleBase;
                _want = 0;
                // At most four types are tried, one full turn, stopping at the first that is
                // wanted; the cycle always moves on past the type it looked at.
                for (int three = 0; three < 4 && _want == 0; three++)
                {
                    int cycle = _cycle - CycleBase;
                    _filter = cycle switch
                    {
                        0 => ProductFilter.SpecialForceType1,
                        1 => ProductFilter.SpecialForceType2,
                        2 => ProductFilter.SpecialForceType3,
                        _ => ProductFilter.SpecialForceType4
                    };
                    // A type is wanted while fewer are marked than the larger of enemy units and
                    // eight: with 5 enemy units, under 8 marked.
                    _want = m.MarkedSpecialForces(cycle) < System.Math.Max(m.MaxEnemyUnits, 8) ? 1 : 0;
                    _cycle = CycleBase + (cycle + 1) % 4;
                }
                // When no type is wanted the pass checks the budget to disband or stop.
                State = _want == 1 ? 5 : 6;
                return null;
            case 5:
                int reservedBalance = OverBudgetBy(m);
                if (reservedBalance < 0) { State = 2; return null; }
                // A budget of exactly zero builds nothing and disbands nothing.
                if (reservedBalance == 0) { EndUnit(); return null; }
                var found = m.PickProduct(TrainingFamily, _filter, Criterion.MaintenanceCost, 1);
                if (found.Item1 is { } product)
                {
                    _product = product.Type;
                    // The count is cut to what the budget pays for: budget 7 and cost 3 gives 2; a
                    // cost above the budget gives 0 and no order.
                    if (found.Item2 > 0 && found.Item2 * _want > reservedBalance) _want = reservedBalance / found.Item2;
                }
                else _want = 0;
                // A failed pick sets _want to 0, so no order is issued then.
                if (_want > 0) { _count = _want; State = 11; return null; }
                EndUnit();
                return null;
            case 11:
                EndUnit();
                return _manager is null ? null : new Command(CommandType.BuildTraining, controller.Side)
                {
                    Targets = new List<(GameObject, int)> { (_manager, 0) },
                    Fields = new[] { _product, (uint)_count }
                };
            case 2:
            default:
                // Ending first means the pass closes even when no agent is found.
                EndUnit();
                // Unassigned agents are tried first, then any disbandable agent that is neither on
                // a mission nor en route.
                object picked = ProductionPlanner.PickOne([m.AgentList(a => a.Unassigned && a.Disbandable && !a.OnMission && !a.Enroute,
                    a => a.Maintenance, 0, 1000, 1, false)]);
                picked ??= ProductionPlanner.PickOne([m.AgentList(a => a.Disbandable && !a.OnMission && !a.Enroute,
                    a => a.Maintenance, 0, 1000, 1, false)]);
                // Only a special force is disbanded; any other pick issues no order.
                return picked is not AiAgent agent || !Family.IsSpecialForce(agent.Agent.Type)
                    ? null
                    : new Command(CommandType.Scrap, controller.Side) { Targets = new List<(GameObject, int)> { (agent.Agent, 0) } };
        }
    }

    /// <summary>The special-force units the maintenance budget still allows; negative when over.</summary>
    private static int OverBudgetBy(WorldModel m) => m.UnitBudget(4, 70, m.SpecialForceMaintenance);
}

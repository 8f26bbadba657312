namespace OpenSWR.Sim.Ai;

/// <summary>
/// Plans capital ship production at the shipyards: one ship per order, the strongest for its
/// maintenance that the budget allows.
/// </summary>
public sealed class CapitalShipPlanner : ProductionPlanner
{
    private const int Unit = 1012;
    private const uint ShipyardFamily = 40;

    private ManufacturingManager? _manager;
    private uint _product;

    // The maintenance share left to capital ships by the other unit planners (22, 17, 9, 8 and 4).
    protected override Clone K { get; } = new(
        SystemRole.Shipyard, ManufacturingKind.Ship, ShipyardsOf,
        ProductFilter.Shipyard, 6,
        x => x.ShipyardSlot, x => x.Shipyards,
        r => r.ShipyardRole || r.Unrest, ShipyardsOf, FreeSlotsOf,
        40, 20,
        r => r.ShipyardMaintenance, true, false);

    public CapitalShipPlanner() : base(11) { }

    internal override void AfterLoad()
    {
        _product = 0;
        _fProduct = 0;
    }

    protected override void Exit()
    {
        Phase = Unit;
        State = 3;
        Done = true;
    }

    private void EndUnit()
    {
        Phase = FacilityPhase;
        State = 100;
        Done = true;
    }

    private int Budget(WorldModel m) => m.UnitBudget(40, 80, m.ShipMaintenance);

    public override Command? Step(GameState game, ComputerController controller)
    {
        if (Status != 1) { Done = true; return null; }
        var m = controller.Model;
        var side = controller.Side;
        if (Phase == 0) { Phase = Unit; State = 3; }
        if (Phase == FacilityPhase) return Facility(m, side);
        switch (State)
        {
            case 3:
                // A shipyard with work; without one the facility phase may build one.
                _manager = Recheck(m) is { } y ? ManagerOf(y.System, ManufacturingKind.Ship) : null;
                State = _manager is null ? 8 : 4;
                return null;
            case 4:
            {
                var b = Budget(m);
                var (product, cost) = m.PickProduct(ShipyardFamily, ProductFilter.CapitalShip, Criterion.StrengthPerMaintenance, 1);
                if (b <= 0 || product is null || cost > b) { EndUnit(); return null; }
                _product = product.Type;
                State = 9;
                return null;
            }
            case 8:
                EnterFacility();
                return null;
            case 9:
                if (_manager is null) { EndUnit(); return null; }
                State = 10;
                // The ship is built for the shipyard's own system.
                return Urgent(new(CommandType.Retarget, side)
                {
                    Targets = [((GameObject)_manager, 0)],
                    ArgRef = _manager.System,
                });
            default:
                EndUnit();
                return new(CommandType.BuildShip, side)
                {
                    Targets = [((GameObject)_manager!, 0)],
                    Fields = [_product, 1],
                };
        }
    }
}

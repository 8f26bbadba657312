using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// The defence planner.  It scraps generation cores and batteries from a system that holds more than its targets,
/// builds a battery, a generation core or a Death Star shield for a defence-short system while the unit budget
/// allows, scraps defences at a surplus or over-budget site when the budget is over, and sets up mine and
/// refinery facilities.
/// </summary>
public sealed class DefencePlanner : ProductionPlanner
{
    private const int ConsolidatePhase = 1005;
    private const int ClearPhase = 1006;
    private const uint DeathStarSystemId = 265;
    private const uint BatteryFamily = 34;
    private const uint ShieldFamily = 35;
    private const uint GenCoreFamily = 36;
    private const uint ShipyardFamily = 40;
    private const uint TrainingFamily = 41;
    private const uint ConstructionFamily = 42;
    private const uint MineFamily = 44;
    private const uint RefineryFamily = 45;
    private const uint MineType = 738197505;
    private const uint RefineryType = 754974722;

    /// <summary>The system the current pass works on: a site with surplus defences, a defence-short site, or the
    /// site for a new facility.</summary>
    private StarSystem _site;

    /// <summary>The construction-yard probe the defence planner runs before its own picks.</summary>
    protected override Clone K { get; } = new Clone(
        SystemRole.Defence, ManufacturingKind.Construction, ProductionPlanner.YardsOf, ProductFilter.ConstructionYard,
        7, s => s.ConstructionSlot, s => s.ConstructionYards, r => r.AnyConstructionRole || r.Unrest, ProductionPlanner.YardsOf, ProductionPlanner.FreeSlotsOf,
        9, 10, r => r.ConstructionMaintenance, true, false);

    public DefencePlanner() : base(3) { }

    /// <summary>A restored planner forgets the product it meant to set.</summary>
    internal override void AfterLoad() => _fProduct = 0u;

    /// <summary>Done: the next run starts by thinning out surplus defences.</summary>
    protected override void Exit() { Phase = ConsolidatePhase; State = 1; Done = true; }

    /// <summary>The defence units the maintenance budget still allows; negative when over.</summary>
    private int UnitBudget(WorldModel m) => m.UnitBudget(9, 90, m.DefenceMaintenance);

    public override Command Step(GameState game, ComputerController controller)
    {
        if (Status != 1)
        {
            Done = true;
            return null;
        }
        WorldModel m = controller.Model;
        Owner me = controller.Side;

        if (Phase == 0)
        {
            Phase = ConsolidatePhase;
            State = 1;
        }
        if (Phase == FacilityPhase) return Facility(m, me);
        if (Phase == ConsolidatePhase)
        {
            switch (State)
            {
                case 1:
                    AiSystem surplus = Surplus(m);
                    if (surplus is not null)
                    {
                        _site = surplus.System;
                        State = 2;
                    }
                    else
                    {
                        Phase = ClearPhase;
                        State = 4;
                    }
                    return null;
                default:
                    Phase = ClearPhase;
                    State = 4;
                    // The phase moves to clearing before the scrap is sent, so the next run never
                    // scraps the same site twice even if the order fails.
                    List<GameObject> excess = ExcessDefences(m, m.Systems[_site]);
                    if (excess.Count == 0) return null;
                    // Done is set only when a scrap goes out; with nothing to scrap the pass goes
                    // straight on to the clear phase.
                    Done = true;
                    return Scrap(me, excess);
            }
        }

        switch (State)
        {
            case 4:
                AiSystem cleared = Recheck(m);
                if (cleared is not null)
                {
                    ManufacturingManager manager = ManagerOf(cleared.System, ManufacturingKind.Construction);
                    Builder = manager;
                    State = 1;
                }
                else EnterFacility();
                return null;
            case 1:
            {
                AiSystem shortfall = Shortfall(m);
                if (shortfall is not null && shortfall.DefenceBalance < 0)
                {
                    _site = shortfall.System;
                    State = 6;
                    return null;
                }
                // With no short system and spare budget, the core target is raised one step at a
                // time and never past two.
                if (shortfall is null && UnitBudget(m) > 0 && m.Constant(ModelConstant.GenCores) < 2) m.RaiseConstant(ModelConstant.GenCores);
                State = 9;
                return null;
            }
            case 6:
                State = 5;
                // State moves to 5 first, so the build pick runs next whether or not anything was
                // scrapped.
                List<GameObject> siteScrap = SiteScrap(m, _site);
                return siteScrap.Count > 0 ? Urgent(Scrap(me, siteScrap)) : null;
            case 5:
            {
                _fCount = 0;
                int budget = UnitBudget(m);
                // Over budget, the pass goes to state 7 to scrap defences instead of building.
                if (budget < 0)
                {
                    State = 7;
                    return null;
                }
                AiSystem site = m.Systems[_site];
                State = 9;
                // A zero budget or no free energy ends the build and goes on to facilities.
                if (budget == 0 || site.FreeEnergy <= 0) return null;
                // At the Death Star system a wanted shield out-ranks the battery/core pick.
                ProductFilter product;
                Criterion rank;
                if (_site.Id != DeathStarSystemId || !site.DeathStarShieldWanted)
                {
                    (product, rank) = site.GenCoreShort
                        ? (ProductFilter.GenCore, Criterion.Shields)
                        : (ProductFilter.Battery, Criterion.DefenceAttack);
                }
                else
                {
                    (product, rank) = (ProductFilter.DeathStarShield, Criterion.Shields);
                }
                (Product found, int upgrade) = m.PickProduct(ConstructionFamily, product, rank, 1);
                // The pick is kept only if its upgrade cost fits; an upgrade equal to the budget
                // still fits.
                if (found is not null && upgrade <= budget)
                {
                    _fProduct = found.Type;
                    _fCount = 1;
                    State = 11;
                }
                return null;
            }
            case 7:
            {
                AiSystem surplus = Surplus(m);
                // Sites that keep shipyard, training and construction slots are tried before any
                // defended non-key site.
                surplus ??= OverBudgetSite(m, x => x.DefendedNonKey && x.ShipyardSlot && x.TrainingSlot && x.ConstructionSlot)
                    ?? OverBudgetSite(m, x => x.DefendedNonKey);
                // Batteries go first, then shields, then generation cores; only the first usable
                // one is scrapped per pass.
                GameObject found = surplus is null
                    ? null
                    : ProductionPlanner.Usable(m, surplus.System, [BatteryFamily])
                        .Concat(ProductionPlanner.Usable(m, surplus.System, [ShieldFamily]))
                        .Concat(ProductionPlanner.Usable(m, surplus.System, [GenCoreFamily]))
                        .FirstOrDefault();
                if (found is null)
                {
                    State = 9;
                    return null;
                }
                Exit();
                return Scrap(me, [found]);
            }
            case 9:
                // A refinery is built only while refineries trail mines, so equal counts build a
                // mine: 3 mines, 3 refineries gives a mine.
                bool makeRefinery = m.Refineries < m.Mines;
                _fProduct = makeRefinery ? RefineryType : MineType;
                AiSystem yardSite = OwnSite(m, Builder, makeRefinery);
                _site = yardSite?.System;
                if (yardSite is null)
                {
                    // With no site the facility phase starts from its first step, budget
                    // included, so no unsited mine or refinery is ordered.
                    Phase = FacilityPhase;
                    State = FN;
                }
                else _fCount = 1;
                break;
            case 10:
                break;
            case 11:
                // Without a construction manager there is nothing to order, so the pass ends.
                if (Builder is null)
                {
                    Exit();
                    return null;
                }
                State = 12;
                return Urgent(new Command(CommandType.Retarget, me)
                {
                    Targets = new List<(GameObject, int)> { (Builder, 0) },
                    ArgRef = _site
                });
            default:
                Exit();
                return new Command(CommandType.BuildFacility, me)
                {
                    Targets = new List<(GameObject, int)> { (Builder, 0) },
                    Fields = new[] { _fProduct, (uint)_fCount }
                };
        }
        // Facility placement leaves State alone so the facility phase keeps its own state; other
        // paths go on to issue the production change.
        if (Phase != FacilityPhase) State = 11;
        // Facilities are thinned only at a system without a role, so a site that uses its yards
        // keeps them.
        if (_site is null || m.Systems[_site].HasRole) return null;
        List<GameObject> onSite = ProductionPlanner.Usable(m, _site, [ShipyardFamily, TrainingFamily, ConstructionFamily]);
        return onSite.Count > 0 ? Urgent(Scrap(me, onSite)) : null;
    }

    /// <summary>The site for a new refinery or mine: the nearest sector that has such a site, then the nearest
    /// fitting system in it that has no role and no unrest.</summary>
    private static AiSystem OwnSite(WorldModel m, GameObject manager, bool refinery) =>
        manager is null ? null : ProductionPlanner.SectorThenSystem(
            () => [m.SectorDistanceList(manager, x => refinery ? x.RefinerySite : x.MineSite, 2)],
            x => [m.SystemDistanceList(x, manager, r => (refinery ? r.RefinerySite && r.Own : r.MineSite) && !r.HasRole && !r.Unrest, 2)]);

    /// <summary>What a site gives up before its defences are built: the shipyards, training facilities and
    /// construction yards its roles do not need.  Where there are none and the site has no free energy, one mine
    /// or refinery is demolished instead.</summary>
    private static List<GameObject> SiteScrap(WorldModel m, StarSystem s)
    {
        AiSystem site = m.Systems[s];
        List<GameObject> found = [];
        if (!site.ShipyardRole) found.AddRange(ProductionPlanner.Usable(m, s, [ShipyardFamily]));
        if (!site.TrainingRole) found.AddRange(ProductionPlanner.Usable(m, s, [TrainingFamily]));
        if (!site.AnyConstructionRole) found.AddRange(ProductionPlanner.Usable(m, s, [ConstructionFamily]));
        // Mines and refineries are demolished only when no other facility can go and the site has
        // no free energy at all.
        if (found.Count > 0 || site.FreeEnergy != 0) return found;
        // Worked through: with mines at or above refineries and mines on site, a mine is
        // demolished (the inner test cannot hold then); otherwise a refinery.
        GameObject demolish = m.Mines >= m.Refineries && site.Mines != 0
            ? m.Refineries > m.Mines && site.Refineries != 0
                ? ProductionPlanner.Usable(m, s, [ShipyardFamily]).Concat(ProductionPlanner.Usable(m, s, [TrainingFamily]))
                    .Concat(ProductionPlanner.Usable(m, s, [ConstructionFamily])).FirstOrDefault()
                : ProductionPlanner.Usable(m, s, [MineFamily]).FirstOrDefault()
            : ProductionPlanner.Usable(m, s, [RefineryFamily]).FirstOrDefault();
        // Where nothing matches, the empty list comes back and nothing is scrapped.
        return demolish is null ? found : [demolish];
    }

    /// <summary>The own system with the highest defence balance in a sector with defence surplus, if that balance
    /// is positive.</summary>
    private static AiSystem Surplus(WorldModel m) =>
        ProductionPlanner.SectorThenSystem(
            () => [m.SectorList(x => x.DefenceSurplus, x => x.DefenceSurplusSystems, 1)],
            x => [m.SystemList(x, r => r.Own, r => r.DefenceBalance, 1)])
        is { DefenceBalance: > 0 } s ? s : null;

    /// <summary>The most defended own system without a role of a sector that passes the filter.</summary>
    private static AiSystem OverBudgetSite(WorldModel m, Func<AiSector, bool> pass) =>
        ProductionPlanner.SectorThenSystem(
            () => [m.SectorList(pass, x => x.OwnSystems, 1)],
            x => [m.SystemList(x, r => r.Own && !r.HasRole && !r.Coruscant, r => r.GenCores, 1),
                  m.SystemList(x, r => r.Own && !r.HasRole && !r.Coruscant, r => r.Batteries, 1)]);

    /// <summary>The generation cores and batteries a system holds over its targets: cores first, then batteries.</summary>
    private List<GameObject> ExcessDefences(WorldModel m, AiSystem r) =>
    [
        .. ProductionPlanner.Usable(m, r.System, [GenCoreFamily]).Take(Math.Max(0, r.GenCores - r.GenCoreTarget)),
        .. ProductionPlanner.Usable(m, r.System, [BatteryFamily]).Concat(ProductionPlanner.Usable(m, r.System, [ShieldFamily]))
            .Take(Math.Max(0, r.Batteries - r.BatteryTarget))
    ];

    /// <summary>The defence-short system to build for: the Death Star system when it is under balance and wants a shield or cores, else
    /// a short own calm system in a role-short sector, then the Death Star system if under balance, then any short
    /// system without unrest.</summary>
    private AiSystem Shortfall(WorldModel m)
    {
        AiSystem deathStar = m.Systems.Values.FirstOrDefault(r => r.System.Id == DeathStarSystemId);
        bool home = deathStar is not null && ProductionPlanner.Own(deathStar) && !deathStar.Blockade;
        // The Death Star system comes first only while it is owned, not blockaded and under balance.
        if (home && deathStar.DefenceBalance < 0 && (deathStar.DeathStarShieldWanted || deathStar.GenCores < m.Constant(ModelConstant.RoleGenCores)))
            return deathStar;
        // Without a builder no sector search by distance is possible, so only the Death Star
        // fallback is left.
        if (Builder is null) return home && deathStar.DefenceBalance < 0 ? deathStar : null;
        return ProductionPlanner.SectorThenSystem(
                () => [m.SectorList(x => x.RoleDefenceShort, x => x.DefenceShortSystems, 1), m.SectorDistanceList(Builder, x => x.RoleDefenceShort, 2)],
                x => [m.SystemList(x, r => r.DefenceShort && r.Own && !r.Unrest && !r.CalmWithoutRole, r => r.DefenceBalance, 2)])
            ?? (home && deathStar.DefenceBalance < 0 ? deathStar : null)
            ?? ProductionPlanner.SectorThenSystem(
                () => [m.SectorDistanceList(Builder, x => x.DefenceShort, 2)],
                x => [m.SystemList(x, r => r.DefenceShort && !r.Unrest, r => r.DefenceBalance, 2)]);
    }
}

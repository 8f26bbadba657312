using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using static OpenSWR.Tests.GameFolderFixture;

namespace OpenSWR.Tests;

/// <summary>The Original computer opponent, played headless on the stand-in game folder; each computer side draws from its own seeded generator.</summary>
public sealed class ComputerOpponentTests(GameFolderFixture folder) : IClassFixture<GameFolderFixture>
{
    private readonly GameDefinitions _defs = GameDefinitions.Load(folder.Dir);

    private static Func<int, int> Rand(int seed) { var r = new UiRandom(() => seed); return n => r.Rand(n); }

    /// <summary>A new game with the player on <paramref name="player"/>, the Original on the other side (and on both with <paramref name="both"/>).</summary>
    private GameState Game(Owner player, int seed, bool both = false)
    {
        var g = NewGame.Create(new GameSettings(player, 1, 0, 0, seed), _defs);
        foreach (var side in new[] { Owner.Alliance, Owner.Empire })
            if (both || side != player) g.Controllers[side] = new ComputerController(side) { Rand = Rand(seed + (int)side) };
        return g;
    }

    /// <summary>Counts each side's orders that were carried out, by command type.</summary>
    private static Dictionary<(Owner, int), int> Carried(GameState g)
    {
        var done = new Dictionary<(Owner, int), int>();
        g.Clock.Executed = (c, r) => { if (r.Success) done[(c.Side, c.Type)] = done.GetValueOrDefault((c.Side, c.Type)) + 1; };
        return done;
    }

    private static int Built(Dictionary<(Owner, int), int> done, Owner side) =>
        new[] { CommandType.BuildFacility, CommandType.BuildShip, CommandType.BuildTraining }.Sum(t => done.GetValueOrDefault((side, t)));

    [Theory]
    [InlineData(Owner.Alliance, 8), InlineData(Owner.Empire, 2)]
    public void OriginalBuildsMovesSendsMissionsAndFights(Owner player, int seed)
    {
        var g = Game(player, seed);
        var ai = player == Owner.Alliance ? Owner.Empire : Owner.Alliance;
        var done = Carried(g);
        // A fleet has moved once it stands in another system than the one it was first seen in; no
        // move order may send a fleet to the system it stands in.
        var seen = new Dictionary<Fleet, StarSystem>();
        bool moved = false;
        int idle = 0;
        g.Clock.Executed += (c, r) => idle += c.Side == ai && c.Type == CommandType.Move && c.Targets[0].Target is Fleet f && f.System == c.ArgRef ? 1 : 0;
        g.BattleTrace = [];
        for (int day = 2; day <= 300; day++)
        {
            g.Clock.RunUntilDay(g, day);
            foreach (var f in g.FleetsOf(ai).Where(f => !f.Enroute && f.System is not null))
                moved |= !seen.TryAdd(f, f.System!) && seen[f] != f.System;
        }
        Assert.True(Built(done, ai) > 0 && moved && done.GetValueOrDefault((ai, CommandType.MissionCreate)) > 0,
            string.Join(" ", done.Select(kv => $"{kv.Key}x{kv.Value}")));
        Assert.Equal(0, idle);
        Assert.NotEmpty(g.BattleTrace);
    }

    /// <summary>Loading rebuilds the Original's records from the game, so it may go on otherwise than the saved game did:
    /// the loaded Original plays on, and with idle sides the loaded game goes on as the saved one.</summary>
    [Theory]
    [InlineData(8, false, 60), InlineData(9, true, 130)]
    public void SaveThenLoadGoesOnTheSame(int seed, bool both, int day)
    {
        var g = Game(Owner.Alliance, seed, both);
        g.Clock.RunUntilDay(g, day);
        GameState Loaded() => SaveGame.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Json(g))), _defs);
        var (h, played) = (Loaded(), Loaded());
        Assert.Equal(both ? 2 : 1, h.Controllers.Values.OfType<ComputerController>().Count());
        var done = Carried(played);
        played.Clock.RunUntilDay(played, day + 100);
        // Past its daily token (type 1), the loaded Original's orders are carried out.
        Assert.Contains(done.Keys, x => x.Item1 == Owner.Empire && x.Item2 != 1);
        foreach (var x in new[] { g, h })
            foreach (var side in x.Controllers.Keys.ToList()) x.Controllers[side] = new HumanController(side);
        g.Clock.RunUntilDay(g, day + 100);
        h.Clock.RunUntilDay(h, day + 100);
        Assert.Equal(Json(g), Json(h));
    }

    // The planners' rules, one test a rule, on a started Original (Empire) whose model the test sets.

    /// <summary>The Empire's started controller, its ship research done.</summary>
    private (GameState, ComputerController) Started()
    {
        var g = Game(Owner.Alliance, 8);
        g.Clock.RunUntilDay(g, 2);
        g.Sides[Owner.Empire].ResearchOrder[0] = 4;
        return (g, (ComputerController)g.Controllers[Owner.Empire]);
    }

    /// <summary>Steps a planner for the controller until it ends, and the orders it gave.</summary>
    private static List<Command> Steps(GameState g, ComputerController ai, Planner p)
    {
        var orders = new List<Command>();
        for (int i = 0; i < 20; i++)
        {
            p.Done = false;
            var c = p.Step(g, ai);
            if (c is not null) orders.Add(c);
            // A retarget is urgent: it ends the step, and the build order comes on the next.
            if (p.Done && c?.Type != CommandType.Retarget) break;
        }
        return orders;
    }

    /// <summary>Ships at 95% of their 40% share still leave room; a short of 0 leaves no operation short: one armed ship
    /// is built for the yard's own system.</summary>
    [Theory]
    [InlineData(1, 1), InlineData(100000, 2), InlineData(0, 1)]
    public void CapitalShipPlannerOrdersShipsForAnOpShortOfFirepowerElseForItsYard(int shortBy, int count)
    {
        var (g, ai) = Started();
        var m = ai.Model;
        var site = g.SystemsOf(Owner.Empire).First();
        var r = m.Systems[site];
        (r.Shipyards, r.IdleShipyard, m.MaintenanceCapacity, m.MaintenanceDemand, m.ShipMaintenance) = (2, true, 1000, 0, 380);
        r.SetRole(SystemRole.Shipyard, true);
        var at = g.SystemsOf(Owner.Empire).Last();
        m.FleetOps.Clear();
        if (shortBy > 0) m.FleetOps[1] = new FleetOp(1) { Base = at, ShortFirepower = true, Firepower = -shortBy };
        var p = new CapitalShipPlanner { Status = 1 };
        p.List.Add(site);
        var orders = Steps(g, ai, p);
        // Ships of equal firepower tie, and the pick among them is drawn.
        var best = Research.Buildable(g, Owner.Empire, 0x28).Select(x => m.Catalogue![x.Common.Ref]!)
            .Where(x => x.Is(ProductFilter.ArmedShip)).Max(x => x.Value(Criterion.Firepower));
        Assert.Equal([CommandType.Retarget, CommandType.BuildShip], orders.Select(c => c.Type));
        Assert.Same(shortBy > 0 ? at : site, orders[0].ArgRef);
        var ship = m.Catalogue![orders[1].Fields[0]]!;
        Assert.True(ship.Is(ProductFilter.ArmedShip) && ship.Value(Criterion.Firepower) == best);
        Assert.Equal((uint)count, orders[1].Fields[1]);
    }

    [Fact]
    public void CapitalShipPlannerOverBudgetScrapsTheWeakestShip()
    {
        var (g, ai) = Started();
        var m = ai.Model;
        (m.MaintenanceCapacity, m.MaintenanceDemand, m.ShipMaintenance) = (0, 0, 10);
        var orders = Steps(g, ai, new CapitalShipPlanner { Status = 1 });
        var scrap = Assert.Single(orders);
        Assert.Equal(CommandType.Scrap, scrap.Type);
        var ship = Assert.Single(scrap.Targets).Target;
        Assert.True(Family.IsCapitalShip(ship.Type) && ship.Owner == Owner.Empire);
        var fleet = m.Ships.Values.Where(x => x.Ship.Container == ship.Container && x.Own && x.Free && !x.Enroute && !x.DeathStar).ToList();
        Assert.Equal(fleet.Min(x => x.Firepower), fleet.Single(x => x.Ship == ship).Firepower);
    }

    /// <summary>An operation short of fighter room gets a capital ship with fighter room, anti-fighter guns or not.</summary>
    [Fact]
    public void CapitalShipPlannerOrdersACarrierForAnOpShortOfFighterRoom()
    {
        var (g, ai) = Started();
        var m = ai.Model;
        var site = g.SystemsOf(Owner.Empire).First();
        var r = m.Systems[site];
        (r.Shipyards, r.IdleShipyard, m.MaintenanceCapacity, m.MaintenanceDemand, m.ShipMaintenance) = (2, true, 1000, 0, 380);
        r.SetRole(SystemRole.Shipyard, true);
        m.FleetOps.Clear();
        m.FleetOps[1] = new FleetOp(1) { Base = site, ShortFighterCapacity = true, FighterCapacity = -3 };
        var p = new CapitalShipPlanner { Status = 1 };
        p.List.Add(site);
        var orders = Steps(g, ai, p);
        Assert.Equal([CommandType.Retarget, CommandType.BuildShip], orders.Select(c => c.Type));
        var ship = m.Catalogue![orders[1].Fields[0]]!;
        Assert.True(ship.CapitalShip && ship.HasFighterCapacity);
    }

    /// <summary>A held Death Star system short of cores but at its defence balance leaves the build to a short system.</summary>
    [Fact]
    public void DefencePlannerBuildsForAShortSystemWhileTheDeathStarSystemIsAtBalance()
    {
        var (g, ai) = Started();
        var m = ai.Model;
        g.Sides[Owner.Empire].ResearchOrder[1] = 3;
        (m.MaintenanceCapacity, m.MaintenanceDemand, m.DefenceMaintenance) = (1000, 0, 0);
        var deathStar = m.Systems.Values.Single(x => x.System.Id == 265);
        Assert.True(deathStar.Own && deathStar.DefenceBalance >= 0 && deathStar.GenCores < m.Constant(ModelConstant.RoleGenCores));
        var site = g.SystemsOf(Owner.Empire).First();
        var r = m.Systems[site];
        (r.ConstructionYards, r.IdleConstruction) = (1, true);
        r.SetRole(SystemRole.Defence, true);
        var p = new DefencePlanner { Status = 1 };
        p.List.Add(site);
        var orders = Steps(g, ai, p);
        Assert.Equal([CommandType.Retarget, CommandType.BuildFacility], orders.Select(c => c.Type));
        Assert.True(m.Systems[(StarSystem)orders[0].ArgRef!].DefenceBalance < 0);
    }

    /// <summary>Special forces not yet researched give no order; once they are, one of the cycle's first type is trained.</summary>
    [Theory]
    [InlineData(0), InlineData(1)]
    public void SpecialForcePlannerTrainsOnlyAPickedSpecialForce(int research)
    {
        var (g, ai) = Started();
        var m = ai.Model;
        g.Sides[Owner.Empire].ResearchOrder[2] = research;
        var site = g.SystemsOf(Owner.Empire).First();
        var r = m.Systems[site];
        (r.TrainingFacilities, r.IdleTraining, m.MaintenanceCapacity, m.MaintenanceDemand, m.SpecialForceMaintenance) = (1, true, 1000, 0, 0);
        r.SetRole(SystemRole.Training, true);
        var p = new SpecialForcePlanner { Status = 1 };
        p.List.Add(site);
        var orders = Steps(g, ai, p);
        if (research == 0) Assert.Empty(orders);
        else Assert.True(m.Catalogue![Assert.Single(orders).Fields[0]]!.Is(ProductFilter.SpecialForceType1));
    }

    /// <summary>A key-system operation whose general was taken by another operation releases its hub's claim and keeps
    /// the hub: the claim is held just while a general holds the operation.</summary>
    [Fact]
    public void CharacterOpThatLostItsGeneralReleasesItsHub()
    {
        var (g, ai) = Started();
        var m = ai.Model;
        var hub = m.Systems[g.SystemsOf(Owner.Empire).First()];
        (hub.Hub, hub.CharacterClaim, m.CharacterRequestType, m.CharacterRetireKey) = (true, true, 0, 0);
        m.FleetOps.Clear();
        m.CharacterOps.Clear();
        var op = m.CharacterOps[1] = new CharacterOp(1, 1)
            { State = 2, Target = hub.System, Character = m.Agents.Values.First(a => a.CharacterOpKey != 1 && !a.OnMission && !a.Enroute) };
        Steps(g, ai, new CharacterOpPlanner { Status = 1 });
        Assert.Same(hub.System, op.Target);
        Assert.Equal(op.Assigned, hub.CharacterClaim);
    }

    /// <summary>A diplomacy op whose kept target fails its test (an enemy fleet came) and that picks another world unmarks
    /// the old one, so later searches may take it again.</summary>
    [Fact]
    public void DiplomacyOpMovingToAnotherTargetUnmarksTheOld()
    {
        var (g, ai) = Started();
        var m = ai.Model;
        var (old, next) = (m.Systems[g.SystemsOf(Owner.Empire).First()], m.Systems[g.SystemsOf(Owner.Empire).Last()]);
        foreach (var r in m.Systems.Values) r.DiplomacyTarget = false;
        foreach (var x in m.Sectors) (x.HasDiplomacyTarget, x.OpenDiplomacyTarget) = (false, false);
        (old.DiplomacyTarget, old.EnemyFleet, old.DiplomacyMark) = (true, true, true);
        (next.DiplomacyTarget, next.Sector!.HasDiplomacyTarget) = (true, true);
        var op = MissionOps.Create(m, Family.Diplomacy, 0);
        (op.State, op.TeamComplete, op.Target) = (5, true, old.System);
        MissionOps.Produce(g, m, op);
        Assert.Same(next.System, op.Target);
        Assert.False(old.DiplomacyMark);
    }

    [Fact]
    public void ControllerIssuesAtMostItsBudgetBetweenDailyResets()
    {
        var g = Game(Owner.Alliance, 10, both: true);
        var ai = (ComputerController)g.Controllers[Owner.Empire];
        ai.IssueTrace = [];
        int Counted() => ai.IssueTrace.Count(t => t.Result.Success && t.Command.Type != 515);
        var periods = new List<int>();
        int start = 0;
        while (g.Day < 120)
        {
            g.Clock.Step(g);
            // The reset comes at the end of a step that raised DayDue, after that step's orders.
            if (g.Clock.DayDue) { periods.Add(Counted() - start); start = Counted(); }
        }
        // Without the resets the count would stop at the budget for good.
        Assert.True(periods.Max() <= ai.Budget && periods.Skip(60).Sum() > ai.Budget, string.Join(",", periods));
    }

    [Theory]
    [InlineData(2, 2, true), InlineData(3, 1, false)]
    public void PlannerStatusesOneAndTwoSurviveATurnAndOthersRunAgain(int status, int after, bool done)
    {
        var (_, ai) = Started();
        var p = new Planner(3) { Status = status, Done = true };
        p.Think(ai);
        Assert.Equal((after, done), (p.Status, p.Done));
        ai.Model.UnnamedShips = 0;
        var naming = new Planner(14) { Status = 0, Done = true };
        naming.Think(ai);
        Assert.Equal((0, true), (naming.Status, naming.Done));
    }

    [Fact]
    public void DelegateOutsideStateOneEndsWithoutAnOrder()
    {
        var d = new ProductionDelegate { Machine = 3, Done = false };
        Assert.Null(d.Step(null!, null!, 2));
        Assert.Equal((0, true), (d.Machine, d.Done));
    }
}

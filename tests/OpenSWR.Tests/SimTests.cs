using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;

namespace OpenSWR.Tests;

/// <summary>The game's jobs, played headless on the stand-in game folder with a human on each side.</summary>
public sealed class SimTests(GameFolderFixture folder) : IClassFixture<GameFolderFixture>
{
    private readonly GameDefinitions _defs = GameDefinitions.Load(folder.Dir);

    private GameState Game()
    {
        var g = NewGame.Create(new GameSettings(Owner.Alliance, 1, 0, 0, 7), _defs);
        foreach (Owner o in new[] { Owner.Alliance, Owner.Empire }) g.Controllers[o] = new HumanController(o);
        return g;
    }

    private static void Days(GameState g, int n) => g.Clock.RunUntilDay(g, g.Day + n);

    /// <summary>Gives the order as the player does and runs the tick that carries it out.</summary>
    private static OrderResult Order(GameState g, Command c)
    {
        OrderResult r = new(-1, -1);
        Orders.Submit(g, c, x => r = x);
        g.Clock.Step(g);
        return r;
    }

    private static Fleet Fleet(GameState g, Owner side) =>
        g.FleetsOf(side).First(f => f.Contents.Any(x => Family.IsCapitalShip(x.Type)));

    /// <summary>A neutral system with no ships.</summary>
    private static StarSystem Empty(GameState g) =>
        g.SystemsOf(Owner.Neutral).First(s => s.Contents.OfType<Fleet>().All(f => f.Contents.Count == 0));

    private static Command Move(Owner side, GameObject what, GameObject? to) =>
        new(CommandType.Move, side) { Targets = [(what, 0)], ArgRef = to };

    [Fact]
    public void ProductionCompletes()
    {
        var g = Game();
        var m = g.SystemsOf(Owner.Alliance).Select(s => s.Managers[(int)ManufacturingKind.Ship])
            .First(m => Economy.Members(m).Count > 0);
        int Built() => g.Created.Count(o => o.Type == 0x1C00003B && o.Completed);
        int before = Built();
        var r = Order(g, new Command(CommandType.BuildShip, Owner.Alliance) { Targets = [(m, 0)], Fields = [0x1C00003B, 1] });
        Assert.True(r.Success, r.ToString());
        Days(g, 100);
        Assert.Equal(before + 1, Built());
        // A later order lost (as to a battle) leaves the head order's progress.
        Assert.True(Order(g, new Command(CommandType.BuildShip, Owner.Alliance) { Targets = [(m, 0)], Fields = [0x1C00003B, 2] }).Success);
        while (m.CompletedPoints == 0) Days(g, 1);
        int points = m.CompletedPoints;
        Objects.Destroy(g, m.Orders[1], 12);
        g.Clock.Flush(g);
        Assert.Equal(points, m.CompletedPoints);
    }

    [Fact]
    public void ResearchAccrues()
    {
        var g = Game();
        var side = g.Sides[Owner.Alliance];
        int[] before = [.. side.ResearchOrder];
        Days(g, 40);
        Assert.Contains(side.ResearchOrder.Zip(before), p => p.First > p.Second);
    }

    [Fact]
    public void BountyHuntersHoldHanAtThePalace()
    {
        // The hunt's end (timer 915): Han, taken where he stands, is carried to the palace and held
        // there; both sides read that he is captured. The palace rescue (kind 100), refused against him
        // away from the palace (64,21), is set against him there, and once freed he goes home as any
        // freed captive.
        var g = Game();
        g.StoryTrace = [];
        var feeds = new[] { Owner.Alliance, Owner.Empire }.Select(side => new Messages(g, side, _ => "")).ToList();
        var han = g.Characters.Single(c => c.Ref == Refs.Han);
        var rescuers = g.Characters.Where(c => c.Ref is Refs.Leia or Refs.Chewbacca).Select(c => ((GameObject)c, 0)).ToList();
        var rescue = new Command(CommandType.MissionCreate, Owner.Alliance) { Targets = rescuers, ArgRef = han, Fields = [0, 0, 0x64000019] };
        Assert.Equal(new OrderResult(64, 21), Orders.Validate(g, rescue));
        Days(g, 100);
        Assert.Single(g.StoryTrace, e => e.Kind == 530);
        Assert.All(feeds, f => Assert.Contains(f.Update(), m => m.Title.Template == 29036));
        Assert.True(han.Captured && han.Container == g.Abode(0x98000481) && g.StoryFlags.HanCapturedAtPalace);
        Assert.True(Order(g, rescue).Success);
        Days(g, 40);
        Assert.True(han.State == Prisoners.Rescued && han.System?.Owner == Owner.Alliance);
    }

    [Fact]
    public void BountyHuntersBringTheirPreyToThePalace()
    {
        // Kind 101 through the order: the hunters take Leia, her base left unguarded, and bring her
        // to the palace as their captive.
        var g = Game();
        var leia = g.Characters.Single(c => c.Ref == Refs.Leia);
        foreach (var guard in leia.System!.Contents.Where(x => Family.IsTroop(x.Type) || x is Fleet).ToList())
            Objects.Destroy(g, guard, 20);
        var hunters = Objects.Create(g, 0x3C000009, Owner.Empire, g.SystemsOf(Owner.Empire).First(), true);
        var hunt = new Command(CommandType.MissionCreate, Owner.Empire) { Targets = [(hunters, 0)], ArgRef = leia, Fields = [0, 0, 0x6500001A] };
        Assert.True(Order(g, hunt).Success);
        Days(g, 40);
        var palace = g.Abode(0x98000481);
        Assert.True(leia.Captured && leia.Container == palace && !leia.OnMission && hunters.Container == palace);
    }

    /// <summary>The story missions that take an abode as target, ordered as the player orders: each is refused against
    /// the agent's own system, which is no abode (64,45), and taken against its abode (kinds 113 and 114 by Luke, 115
    /// by Vader), where its story attempt succeeds.</summary>
    [Fact]
    public void StoryMissionsTakeTheirAbodes()
    {
        foreach (var (type, who, abode) in new[] { (0x7100001Bu, Refs.Luke, 0x98000441u), (0x7200001Cu, Refs.Luke, 0x98000442u), (0x7300001Du, Refs.Vader, 0x98000481u) })
        {
            var g = Game();
            var a = g.Characters.Single(c => c.Ref == who);
            Command Send(GameObject to) => new(CommandType.MissionCreate, a.Owner) { Targets = [(a, 0)], ArgRef = to, Fields = [0, 0, type] };
            Assert.Equal(new OrderResult(64, 45), MissionEligibility.Validate(g, CommandType.MissionCreate, a.Owner, type, [a], [], a.System));
            Assert.Equal(new OrderResult(64, 45), Order(g, Send(a.System!)));
            Assert.Null(MissionEligibility.Validate(g, CommandType.MissionCreate, a.Owner, type, [a], [], g.Abode(abode)));
            Assert.True(Order(g, Send(g.Abode(abode))).Success);
            var m = a.Mission!;
            Assert.Same(g.Abode(abode), m.TargetLocation);
            Days(g, 20);
            Assert.Equal(3, m.TaskStatus);
        }
        // Kind 100, the palace rescue, against Han away from the palace and held there: BountyHuntersHoldHanAtThePalace.
    }

    [Fact]
    public void FleetArrivesAndBattleIsApplied()
    {
        var g = Game();
        g.BattleTrace = [];
        var fleet = Fleet(g, Owner.Alliance);
        var empty = Empty(g);
        Assert.True(Order(g, Move(Owner.Alliance, fleet, empty)).Success);
        Days(g, 10);
        Assert.True(fleet.System == empty && !fleet.Enroute);
        var at = Fleet(g, Owner.Empire).System!;
        var ships = fleet.Contents.Concat(Fleet(g, Owner.Empire).Contents).ToList();
        Assert.True(Order(g, Move(Owner.Alliance, fleet, at)).Success);
        Days(g, 10);
        var report = Assert.Single(g.BattleTrace);
        Assert.Same(at, report.System);
        Assert.True(report.AllianceLost + report.EmpireLost > 0);
        Assert.Contains(ships, o => o.Destroyed);
    }

    [Fact]
    public void VictoryEndsAWonGame()
    {
        // The default mode: the Alliance HQ gone is not enough while Luke and Mothma are free; taken
        // by an Empire troop (as a foiled mission's members are), they are its prisoners and the Empire wins.
        var g = Game();
        var hq = g.HeadquartersSystem!.Contents.Single(o => Family.Of(o.Type) is 32 or 33);
        Objects.Destroy(g, hq, 20);
        Victory.Recompute(g);
        Assert.False(g.GameOver);
        var troop = g.Created.First(o => o.Owner == Owner.Empire && Family.IsTroop(o.Type) && o.Container is StarSystem);
        var leaders = g.Characters.Where(c => c.Ref is Refs.Luke or 0x30000240u).ToList();
        foreach (var leader in leaders) Prisoners.Capture(g, leader, troop);
        g.Clock.Flush(g);
        Assert.All(leaders, c => Assert.True(c.Captured && c.Owner == Owner.Empire && c.System == troop.System));
        Assert.True(g.GameOver);
        Assert.Equal(Owner.Empire, g.Winner);
        int day = g.Day;
        Days(g, 5);
        Assert.Equal(day, g.Day);
    }

    [Fact]
    public void StrongerSideWinsTheBattle()
    {
        var g = Game();
        var at = Empty(g);
        void Ships(Owner side, uint type, int n)
        {
            var fleet = Objects.Create(g, new Fleet(0x08000004, side, g.NextId()), side, at, true, true);
            for (int i = 0; i < n; i++) Objects.Create(g, type, side, fleet, true);
        }
        Ships(Owner.Alliance, 0x14000031, 1);
        Ships(Owner.Empire, 0x17000036, 3);
        var r = BattleEngine.Run(g, at);
        Assert.True(r.S[1] == 0 && r.S[3] > 0, string.Join(",", r.S));
    }

    /// <summary>A bombardment that hits civilians (order 545 aims at them alone) costs the attacker the civilian
    /// support change (the stand-in's -5), not a destroyed planet's (-20).</summary>
    [Fact]
    public void BombardingCiviliansCostsTheAttackerSupport()
    {
        var g = Game();
        var at = g.SystemsOf(Owner.Empire).First(s => s.Populated && s.Contents.Any(x => Family.Of(x.Type) is >= 40 and < 48));
        var fleet = Objects.Create(g, new Fleet(0x08000004, Owner.Alliance, g.NextId()), Owner.Alliance, at, true, true);
        Objects.Create(g, 0x14000031, Owner.Alliance, fleet, true);
        g.Clock.Flush(g);
        var support = at.SupportFor(Owner.Alliance);
        Assert.True(Order(g, new Command(545, Owner.Alliance) { Targets = [(fleet, 0)], ArgRef = at }).Success);
        Assert.Equal(support + g.Params.General(7706), at.SupportFor(Owner.Alliance));
    }

    [Fact]
    public void OrdersRefuseEnemyFleetAndNowhere()
    {
        var g = Game();
        var own = Fleet(g, Owner.Alliance);
        Assert.Equal(20, Orders.Validate(g, Move(Owner.Alliance, Fleet(g, Owner.Empire), own.System)).Code);
        Assert.Equal(34, Orders.Validate(g, Move(Owner.Alliance, own, null)).Code);
    }
}

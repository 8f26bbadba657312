using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using static OpenSWR.Tests.GameFolderFixture;

namespace OpenSWR.Tests;

/// <summary>The OpenSWR computer opponent, played headless against an idle human on the stand-in game folder.</summary>
public sealed class OpenSWRControllerTests(GameFolderFixture folder) : IClassFixture<GameFolderFixture>
{
    private readonly GameDefinitions _defs = GameDefinitions.Load(folder.Dir);
    private static readonly OpenSWRTaunts Lines = OpenSWRTaunts.Parse(File.ReadAllText("openswr-taunts.json"));

    /// <summary>A human against OpenSWR; its chat lines attached as the main screen does, only while computer chat is on.</summary>
    private OpenSWRController Game(int seed, Owner human, bool chat, out GameState g)
    {
        g = NewGame.Create(new GameSettings(human, 1, 0, 0, seed, Opponent: ComputerOpponent.OpenSWR), _defs);
        var ai = (OpenSWRController)g.Controllers[human == Owner.Alliance ? Owner.Empire : Owner.Alliance];
        ai.Taunts = chat ? Lines : null;
        return ai;
    }

    private static List<GameMessage> Chat(GameState g) => [.. g.Log.Where(m => m.Category == 32 && m.Kind == 3)];

    [Theory]
    [InlineData(3, Owner.Empire), InlineData(4, Owner.Alliance)]
    public void PlaysBuildsMovesSpiesFightsAndTaunts(int seed, Owner human)
    {
        var ai = Game(seed, human, true, out var g);
        var ran = new List<int>();
        g.Clock.Executed = (c, r) => { if (c.Side == ai.Side && r.Success) ran.Add(c.Type); };
        g.BattleTrace = [];
        g.Clock.RunUntilDay(g, 300);
        Assert.Equal(300, g.Day);
        Assert.Contains(ran, t => t is CommandType.BuildFacility or CommandType.BuildShip or CommandType.BuildTraining);
        Assert.Contains(CommandType.Move, ran);
        Assert.Contains(CommandType.MissionCreate, ran);
        Assert.NotEmpty(g.BattleTrace);
        Assert.NotEmpty(Chat(g));
    }

    [Fact]
    public void ChatOffSendsNone()
    {
        Game(3, Owner.Empire, false, out var g);
        g.Clock.RunUntilDay(g, 60);
        Assert.Empty(Chat(g));
    }

    [Fact]
    public void SaveThenLoadGoesOnTheSame()
    {
        Game(5, Owner.Alliance, true, out var g);
        g.Clock.RunUntilDay(g, 100);
        var h = SaveGame.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Json(g))), _defs);
        var ai = Assert.IsType<OpenSWRController>(h.Controllers[Owner.Empire]);
        Assert.True(ai.Started && h.Controllers[Owner.Alliance].Started);
        ai.Taunts = Lines;
        g.Clock.RunUntilDay(g, 200);
        h.Clock.RunUntilDay(h, 200);
        Assert.Equal(Json(g), Json(h));
    }

    // Its rules, one test each.

    [Fact]
    public void FeatureListSelectsTheDoctrine()
    {
        var doctrine = OpenSWRController.ParseFeatures("doctrine, Watch")!;
        Assert.Equal(OpenSWRController.Doctrine.Add(OpenSWRController.Feature.Watch), doctrine);
        Assert.Equal(5, OpenSWRController.Doctrine.Count);
        Assert.Equal(OpenSWRController.AllFeatures, OpenSWRController.ParseFeatures("ALL,"));
        Assert.Empty(OpenSWRController.ParseFeatures("none")!);
        Assert.Null(OpenSWRController.ParseFeatures("6"));
        Assert.Null(OpenSWRController.ParseFeatures("Watch, bogus"));
    }

    [Fact]
    public void TauntFileKeepsEachOccasionsLines()
    {
        var t = OpenSWRTaunts.Parse("{ \"battleLost\": [\"a\", \"\", 3, \"b\",], \"systemTaken\": \"c\", \"other\": [\"d\"] // by hand\n}");
        Assert.Equal(["a", "b"], t.Lines(OpenSWRTaunts.Occasion.BattleLost));
        Assert.Empty(t.Lines(OpenSWRTaunts.Occasion.SystemTaken));
        Assert.Empty(t.Lines(OpenSWRTaunts.Occasion.BattleWon));
        Assert.Throws<InvalidDataException>(() => OpenSWRTaunts.Parse("[]"));
        Assert.Throws<InvalidDataException>(() => OpenSWRTaunts.Parse("{"));
    }

    [Fact]
    public void TauntsAreTenDaysApartCycleTheirLinesAndNameOnlySeenSystems()
    {
        var ai = Game(14, Owner.Empire, true, out var g);
        ai.Names = _ => "Far Point";
        g.Clock.RunUntilDay(g, 120);
        var chat = Chat(g);
        Assert.True(chat.Count > 2 && chat.Any(m => m.Subject != 0));
        Assert.All(chat.Zip(chat.Skip(1)), p => Assert.True(p.Second.Day - p.First.Day >= OpenSWRController.TauntCooldownDays));
        // Each occasion's lines are taken in turn from the seed on; the system is named only where the rival sees it.
        var said = chat.Select(m => Enumerable.Range(0, OpenSWRTaunts.Keys.Length).SelectMany(o =>
            Lines.Lines((OpenSWRTaunts.Occasion)o).Select((x, i) => (o, i, x.Replace("{system}", m.Subject != 0 ? "Far Point" : "that system"))))
            .Single(x => x.Item3 == m.Text)).ToList();
        foreach (var o in said.GroupBy(x => x.o))
            Assert.Equal(o.Select((_, n) => (14 + n) % Lines.Lines((OpenSWRTaunts.Occasion)o.Key).Count), o.Select(x => x.i));
    }

    /// <summary>A swarm offers a new group only to a fleet at rest in none yet: no fleet stands in two groups (saved as
    /// [target, staging, held since, fleet]). On seed 9 one fleet held two groups from day 15.</summary>
    [Fact]
    public void SwarmGroupsTakeEachFleetOnce()
    {
        Game(9, Owner.Empire, false, out var g);
        for (var day = 10; day <= 30; day++)
        {
            g.Clock.RunUntilDay(g, day);
            var fleets = System.Text.Json.Nodes.JsonNode.Parse(Json(g))!["controllers"]!.AsArray()
                .SelectMany(c => c!["openSWR"]?["groups"]?.AsArray() ?? []).Where(e => e!.AsArray().Count > 3)
                .Select(e => (uint)e![3]!).ToList();
            Assert.Equal(fleets.Distinct().Count(), fleets.Count);
        }
    }

    /// <summary>Diplomacy goes to a neutral world only in a power base or frontier sector, or a rim-safe one. On seed 7 the
    /// Alliance sends it to Ulric, in a rim sector; on seed 3 the Empire, which would send it to Brackwater without that
    /// rule, leaves it be: Brackwater lies outside the Empire's power base and frontier and within 60 days of the Alliance.</summary>
    [Theory]
    [InlineData(Owner.Empire, 7, 0x9200007Du, true), InlineData(Owner.Alliance, 3, 0x92000074u, false)]
    public void DiplomacyGoesToNeutralWorldsInItsSectorsOrRimSafe(Owner human, int seed, uint world, bool sent)
    {
        var ai = Game(seed, human, false, out var g);
        var far = g.Systems.Single(s => s is { Owner: Owner.Neutral, Populated: true, Sector.IsCore: false } && s.Ref == world);
        var targets = new List<GameObject>();
        g.Clock.Executed = (c, r) => { if (r.Success && c.Side == ai.Side && c.Type == CommandType.MissionCreate && c.Fields[2] >> 24 == 81) targets.Add(c.ArgRef!); };
        g.Clock.RunUntilDay(g, 30);
        Assert.Equal(sent, targets.Contains(far));
    }

    /// <summary>A galaxy of one sector: the sector map rings it alone, and the opponent plays on.</summary>
    [Fact]
    public void OneSectorGalaxyIsMapped()
    {
        var ai = Game(3, Owner.Empire, false, out var g);
        var home = g.Systems.First(x => x.Owner == ai.Side).Sector;
        g.Systems.RemoveAll(x => x.Sector != home);
        g.Clock.RunUntilDay(g, 30);
        Assert.Equal(30, g.Day);
    }

    [Fact]
    public void OrdersStayInTheDailyBudget()
    {
        var ai = Game(5, Owner.Empire, false, out var g);
        var most = 0;
        ai.IssueTrace = [];
        // One step thinks at most once.
        for (; g.Day < 20; ai.IssueTrace.Clear())
        {
            g.Clock.Step(g);
            most = Math.Max(most, ai.IssueTrace.Count(x => x.Item2.Success));
        }
        Assert.Equal(OpenSWRController.Budget, most);
    }

    [Fact]
    public void OneMoveOrMissionPerUnitADay()
    {
        var ai = Game(1, Owner.Empire, false, out var g);
        var given = new List<(int Tick, GameObject Unit)>();
        g.Clock.Executed = (c, r) =>
        {
            if (c.Side == ai.Side && c.Type is CommandType.Move or CommandType.MissionCreate)
                given.AddRange(c.Targets.Select(t => (g.Clock.Tick, t.Item1)).Concat(c.Decoys.Select(d => (g.Clock.Tick, d))));
        };
        g.Clock.RunUntilDay(g, 200);
        Assert.Empty(given.GroupBy(x => x).Where(x => x.Count() > 1).Select(x => $"tick {x.Key.Tick}: {x.Key.Unit.Ref:X}"));
    }
}

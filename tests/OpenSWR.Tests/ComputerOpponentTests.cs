using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using OpenSWR.Stubs.GameFolder;

namespace OpenSWR.Tests;

/// <summary>The Original computer opponent, played headless on the stand-in game folder; each computer side draws from its own seeded generator.</summary>
public sealed class ComputerOpponentTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("openswr-").FullName;
    private readonly GameDefinitions _defs;

    public ComputerOpponentTests()
    {
        GameFolderWriter.Write(_dir);
        _defs = GameDefinitions.Load(_dir);
    }

    public void Dispose() => Directory.Delete(_dir, true);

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

    private static string Json(GameState g) { var s = new MemoryStream(); SaveGame.Save(g, s); return System.Text.Encoding.UTF8.GetString(s.ToArray()); }

    [Theory]
    [InlineData(Owner.Alliance, 8), InlineData(Owner.Empire, 10)]
    public void OriginalBuildsMovesSendsMissionsAndFights(Owner player, int seed)
    {
        var g = Game(player, seed);
        var ai = player == Owner.Alliance ? Owner.Empire : Owner.Alliance;
        var done = Carried(g);
        int moved = 0;
        g.Clock.Executed += (c, r) => moved += r.Success && c.Side == ai && c.Type == CommandType.Move && c.Targets.Any(t => t.Target is Fleet) ? 1 : 0;
        g.BattleTrace = [];
        g.Clock.RunUntilDay(g, 300);
        Assert.True(Built(done, ai) > 0 && moved > 0 && done.GetValueOrDefault((ai, CommandType.MissionCreate)) > 0,
            string.Join(" ", done.Select(kv => $"{kv.Key}x{kv.Value}")));
        Assert.NotEmpty(g.BattleTrace);
    }

    [Fact]
    public void OriginalOnBothSides()
    {
        var g = Game(Owner.Alliance, 11, both: true);
        var done = Carried(g);
        g.Clock.RunUntilDay(g, 200);
        Assert.All(new[] { Owner.Alliance, Owner.Empire }, side =>
            Assert.True(Built(done, side) > 0 && done.GetValueOrDefault((side, CommandType.Move)) > 0, side.ToString()));
    }

    /// <summary>Loading draws on the computer's generator (its lists are ranked afresh), so both games take up one fresh generator a side after the load.</summary>
    [Theory]
    [InlineData(8, false, 60), InlineData(3, true, 80), InlineData(9, true, 130)]
    public void SaveThenLoadGoesOnTheSame(int seed, bool both, int day)
    {
        var g = Game(Owner.Alliance, seed, both);
        g.Clock.RunUntilDay(g, day);
        var h = SaveGame.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Json(g))), _defs);
        foreach (var k in g.Controllers.Values.Concat(h.Controllers.Values).OfType<ComputerController>()) k.Model.Rand = Rand(99 + (int)k.Side);
        Assert.Equal(both ? 2 : 1, h.Controllers.Values.OfType<ComputerController>().Count());
        g.Clock.RunUntilDay(g, day + 100);
        h.Clock.RunUntilDay(h, day + 100);
        Assert.Equal(Json(g), Json(h));
    }
}

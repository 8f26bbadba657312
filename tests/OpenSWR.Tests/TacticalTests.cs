/*
 * Builds a tactical battle from a new game and checks how it ends and what it leaves in the
 * strategy game. Battle sends the first Alliance fleet with ships to the Empire's fleet at system
 * 0x90000109 and steps the clock until a battle opens. Both sides get a HumanController, and the
 * Alliance's takes command. Each test then chooses which sides the computer plays and advances the
 * battle with Run. To check results it steps the clock with Host until Combat has applied the
 * battle, then reads the system and the ships.
 */
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;

namespace OpenSWR.Tests;

/// <summary>A tactical battle in a fresh game: the Alliance fleet moved onto the Empire's at Capitalis,
/// the Alliance player taking command when the battle is hosted. Death Stars (0x18000038) added to the Empire's
/// fleet: the first stands over the battle as the scene, the others stay out of it.</summary>
public sealed class TacticalTests(GameFolderFixture folder) : IClassFixture<GameFolderFixture>
{
    private (GameState, TacticalBattle) Battle(bool noHyperdrives = false, int deathStars = 0)
    {
        var game = NewGame.Create(new GameSettings(Owner.Alliance, 1, 0, 0, 1), GameDefinitions.Load(folder.Dir));
        var empire = game.FleetsOf(Owner.Empire).First(f => f.System == game.System(0x90000109));
        // Each added Death Star joins the Empire fleet at the battle system before the move is
        // ordered.
        for (int i = 0; i < deathStars; i++) Objects.Create(game, 0x18000038, Owner.Empire, empire, true);
        game.Controllers[Owner.Empire] = new HumanController(Owner.Empire);
        var human = (HumanController)game.Controllers[Owner.Alliance];
        (human.TakeCommand, human.BattleAnswer) = (true, 0);
        var fleet = game.FleetsOf(Owner.Alliance).First(f => f.Contents.Count > 0);
        // Setting criticals 4 and 5 on every ship is what leaves the side unable to retreat in
        // WithdrawalIsRefusedWithoutHyperdrives.
        if (noHyperdrives) foreach (var ship in fleet.Contents) { ship.SetCritical(4, 1); ship.SetCritical(5, 1); }
        Orders.Submit(game, new Command(CommandType.Move, Owner.Alliance) { Targets = [(fleet, 0)], ArgRef = game.System(0x90000109) });
        // At most 100 clock steps; the ! assumes a battle has opened by then.
        for (int i = 0; i < 100 && game.Tactical == null; i++) game.Clock.Step(game);
        return (game, game.Tactical!);
    }

    /// <summary>
    /// At most 100,000 steps of 100, so a battle that never ends stops the loop instead of hanging
    /// the test.
    /// </summary>
    private static void Run(TacticalBattle t) { for (int i = 0; i < 100_000 && !t.Done; i++) t.Advance(100); }

    // Advances the clock until Combat has applied the finished battle.
    private static void Host(GameState game) { for (int i = 0; i < 100 && game.HostedBattle != null; i++) game.Clock.Step(game); }

    private static GameObject Ship(GameState game, uint type) => game.Created.First(x => x.Type == type);

    [Fact]
    public void ComputerFoughtBattleEndsAndItsLossesShowInTheGame()
    {
        var (game, t) = Battle();
        t.SetComputer(0, true);
        t.SetComputer(1, true);
        Run(t);
        Assert.True(t.Done);
        // State 11 is read as destroyed and, after hosting, compared with each ship's Destroyed
        // flag; fighters are left out.
        var ships = t.Units.Where(u => !u.Fighter).ToDictionary(u => u.Object, u => u.State == 11);
        Host(game);
        Assert.Null(game.Tactical);
        Assert.Contains(true, ships.Values);
        Assert.All(ships, s => Assert.Equal(s.Value, s.Key.Destroyed));
        Assert.NotEqual([0, 0, 0], game.System(0x90000109).BattleLoss);
    }

    [Fact]
    public void AttackOrderSendsTheGroupOnItsTarget()
    {
        var (_, t) = Battle();
        t.SetComputer(1, false);
        var g = t.Units.First(u => u.Side == 0 && !u.Fighter).Group;
        var frigate = t.Units.First(u => u.Side == 1 && !u.Fighter);
        for (int i = 0; i < 100; i++) t.Advance(100);
        // With side 1 not played by the computer, the frigate still has full hull after 100 steps,
        // before any order.
        Assert.Equal(frigate.HullMax, frigate.Hull);
        // Order code 54 is aimed at the frigate, and the loop runs until the frigate is no longer
        // active.
        t.Order(g, 54, frigate);
        for (int i = 0; i < 1000 && frigate.Active; i++) t.Advance(100);
        Assert.Equal(11, frigate.State);
        Assert.Contains(t.Shots, s => s.To == frigate && s.From.Group == g);
    }

    [Fact]
    public void WithdrawalTakesTheSideOut()
    {
        var (game, t) = Battle();
        t.SetComputer(0, true);
        t.SetComputer(1, true);
        // Withdraw asks first; the Yes answer takes effect on the next UI frame.
        t.Ui.WithdrawPressed();
        Assert.True(t.Ui.WithdrawShown);
        t.Ui.WithdrawAnswer(true);
        t.Ui.Frame();
        Run(t);
        // A side that withdrew has state 2, while the refused case below stays at 0.
        Assert.Equal(2, t.SideState(0));
        Assert.DoesNotContain(t.Units, u => u.Side == 0 && u.State == 11);
        Host(game);
        Assert.Equal(Owner.Alliance, game.System(0x90000109).BattleWithdrew);
        // The Alliance cruiser 0x16000033 has left the system.
        Assert.NotEqual(game.System(0x90000109), Ship(game, 0x16000033).System);
    }

    [Fact]
    public void DeathStarsLeftOutOfTheBattleDoNotHoldTheFieldForTheirSide()
    {
        var (game, t) = Battle(deathStars: 2);
        t.SetComputer(0, true);
        // The Empire withdraws at once; the Alliance still wins and keeps its cruiser at the
        // system, although two Empire Death Stars remain there.
        t.Withdraw(1);
        Run(t);
        Host(game);
        Assert.Equal(Owner.Alliance, game.System(0x90000109).BattleWon);
        Assert.Equal(game.System(0x90000109), Ship(game, 0x16000033).System);
    }

    [Fact]
    public void WithdrawalIsRefusedWithoutHyperdrives()
    {
        var (_, t) = Battle(noHyperdrives: true);
        t.SetComputer(0, true);
        Assert.False(t.RetreatPossible(0));
        t.Ui.WithdrawPressed();
        Assert.False(t.Ui.WithdrawShown);
        t.Ui.WithdrawAnswer(true);
        t.Ui.Frame();
        Assert.Equal(0, t.SideState(0));
    }

    [Fact]
    public void ChargedSuperlaserDestroysItsTarget()
    {
        var (_, t) = Battle(deathStars: 1);
        t.SetComputer(1, false);
        var cruiser = t.Units.Single(u => u.Object.Type == 0x16000033);
        t.FireSuperlaser(cruiser);
        Assert.True(cruiser.Active);
        // 610 steps of 100 bring the scene's charge to 100; the earlier firing, uncharged, left
        // the cruiser active.
        for (int i = 0; i < 610; i++) t.Advance(100);
        Assert.Equal(100, t.Scene!.Charge);
        t.FireSuperlaser(cruiser);
        Assert.Equal(11, cruiser.State);
        Assert.Equal(0, t.Scene.Charge);
    }
}

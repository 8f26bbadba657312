using Godot;
using OpenSWR.Data.Dat;
using OpenSWR.Data.Tactical;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using OpenSWR.Stubs.GameFolder;
using Environment = System.Environment;

namespace OpenSWR.Tests;

/// <summary>The battle screens run as MainScreen runs them: the Alliance (galaxy 1) with the battle demo's
/// fleet moved onto the Empire's, the switches read at the start, frames run; user:// is a fresh folder.</summary>
[Collection("Scene tree")]
public sealed class BattleScreenTests(GameFolderFixture folder) : UserFolderTest, IClassFixture<GameFolderFixture>
{
    private SceneTree _tree = null!;

    private MainScreen Start(params string[] switches)
    {
        foreach (var s in switches) Environment.SetEnvironmentVariable("OPENSWR_" + s.Split('=')[0], s.Split('=')[1]);
        _tree = new SceneTree();
        Assets.GameDir = folder.Dir;
        var screen = new MainScreen { GameDir = folder.Dir, Settings = new GameSettings(Owner.Alliance, 1, 0, 0, 7) };
        _tree.Root.AddChild(screen);
        foreach (var s in switches) Environment.SetEnvironmentVariable("OPENSWR_" + s.Split('=')[0], null);
        _tree.Iterate();
        return screen;
    }


    private IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
    private T? Find<T>() where T : class => All(_tree.Root).OfType<T>().FirstOrDefault();

    private void Mouse(Vector2 at, MouseButton button = MouseButton.Left)
    {
        foreach (bool pressed in new[] { true, false })
            _tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at });
        _tree.Iterate();
    }

    private void Click(Control c) => Mouse(c.GetGlobalRect().GetCenter());

    private void Press(Key key)
    {
        _tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = true });
        _tree.Iterate();
    }

    [Theory, InlineData(false), InlineData(true)]
    public void BattleIsAnsweredReportedAndStruck(bool retreat)
    {
        var game = Start("DEMO_BATTLE=start").Game!;
        var s = game.HostedBattle!;
        // The Empire will retreat too; the window's buttons: four tabs, retreat, fight, take command.
        game.Controllers[Owner.Empire] = new HumanController(Owner.Empire) { BattleAnswer = 10000 };
        var buttons = Find<BattleStartWindow>()!.GetChildren().OfType<FrontButton>().ToList();
        Assert.Equal(!BattleEngine.RetreatEnabled(game, s, Owner.Alliance), buttons[4].Disabled);
        Click(buttons[retreat ? 4 : 5]);
        Assert.Null(Find<BattleWaitWindow>());
        Assert.Equal((s, retreat ? Owner.Alliance : Owner.Empire), (game.BattleTrace!.Single().System, s.BattleWithdrew));
        Assert.NotNull(Find<BattleReportWindow>());
        foreach (var key in new[] { Key.Right, Key.Right, Key.Right, Key.Escape }) Press(key);
        Assert.Null(Find<BattleReportWindow>());
        if (retreat) return;
        // A bombardment by the fleet that held the system: its result opens the next day.
        var fleet = s.Contents.OfType<Fleet>().First(f => f.Owner == Owner.Alliance && f.Usable);
        Orders.Submit(game, new Command(CommandType.Bombard, Owner.Alliance) { Targets = [(fleet, 0)], ArgRef = s });
        Press(Key.Space);
        Assert.NotNull(Find<StrikeResultWindow>());
        foreach (var key in new[] { Key.Right, Key.Right, Key.Right, Key.Escape }) Press(key);
        Assert.Null(Find<StrikeResultWindow>());
    }

    [Fact]
    public void TacticalBattleShowsItsUnitsTakesOrdersAndHandsBackItsResult()
    {
        var game = Start("DEMO_TACTICAL=pause,pause", "DEMO_DEATHSTAR=1").Game!;
        var t = game.Tactical!;
        var screen = Find<TacticalScreen>()!;
        var camera = Find<Camera3D>()!;
        // Each unit has its node in the world; the planet and the Death Star stand behind them.
        Assert.Equal(t.Units.Count, camera.GetParent().GetChildren().Count(n => n.GetType() == typeof(Node3D)));
        Assert.Equal(2, camera.GetParent().GetChildren().OfType<Sprite3D>().Count());
        // A press on a unit where the camera shows it: the picture is drawn at half size in the view at 17, 30.
        Vector2 At(TacticalUnit u) => camera.UnprojectPosition(TacticalModels.ToGodot(u.Position.X, u.Position.Y, u.Position.Z)) / 2 + new Vector2(17, 30);
        var own = t.Units.First(u => u.Side == t.Local && !u.Fighter);
        var enemy = t.Units.First(u => u.Side != t.Local && !u.Fighter);
        Mouse(At(own));
        Assert.Equal(own, t.Ui.Current.Subject);
        Mouse(At(enemy), MouseButton.Right);
        Assert.Contains(59, t.Ui.Voices);
        // The panel's missions page, then the HUD's pause.
        Click(screen.GetNode("TacticalPanel").GetChildren().OfType<HudButton>().Last());
        Assert.Equal(25, t.Ui.Page);
        // Mission 4 picked and confirmed there; the tactics page confirmed unchanged keeps it.
        HudButton Panel(int x, int y) => screen.GetNode("TacticalPanel").GetChildren().OfType<HudButton>().Last(b => b.Position == new Vector2(x, y));
        foreach (var (x, y) in new[] { (18, 159), (66, 202), (12, 210), (66, 202) }) Click(Panel(x, y));
        Assert.Equal(4, own.UiGroup.UiMission);
        Click(screen.GetNode("TacticalHud").GetChildren().OfType<HudButton>().ElementAt(18));
        Assert.True(t.Paused);
        t.Paused = false;
        for (int i = 0; i < 4000 && Find<TacticalScreen>() != null; i++) _tree.Iterate(0.5);
        Assert.Null(game.Tactical);
        Assert.Contains(t.Shots, s => s.From.Side == t.Local && s.To == enemy);
        Assert.NotNull(Find<BattleReportWindow>());
    }

    [Fact]
    public void ShipModelsReadFromTheModuleAndADamagedMeshIsRefused()
    {
        Assets.GameDir = folder.Dir;
        Assert.Equal(3, TacticalModels.Ship(GameDefinitions.Load(folder.Dir), 0x15000032).GetChildCount());
        var packed = MediaWriter.XMesh();
        var text = XFile.Decompress(packed);
        var mesh = XMesh.From(XFile.Parse(text).Single(n => n.Type == "Mesh"));
        Assert.Equal((24, 6, 1), (mesh.Positions.Length, mesh.Faces.Length, mesh.Materials.Count));
        Assert.Throws<InvalidDataException>(() => XFile.Decompress(packed[..^10]));
        Assert.Throws<InvalidDataException>(() => XMesh.From(XFile.Parse(text[..200]).Single()));
    }
}

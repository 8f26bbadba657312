using Godot;
using OpenSWR.Data.Dat;
using OpenSWR.Data.Tactical;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using OpenSWR.Stubs.GameFolder;

namespace OpenSWR.Tests;

/// <summary>The battle screens on the stand-in folder: the Alliance fleet moved onto the Empire's first, the Alliance a human player. Each test has its own user:// folder (the tests that set it run one at a
/// time).</summary>
[Collection("user://")]
public sealed class BattleScreenTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("openswr-").FullName;
    private readonly string _user = Directory.CreateTempSubdirectory("openswr-user-").FullName;

    public BattleScreenTests()
    {
        GameFolderWriter.Write(_dir);
        System.Environment.SetEnvironmentVariable("OPENSWR_USER_DIR", _user);
        Assets.GameDir = _dir;
    }

    public void Dispose()
    {
        System.Environment.SetEnvironmentVariable("OPENSWR_USER_DIR", null);
        Directory.Delete(_dir, true);
        Directory.Delete(_user, true);
    }

    /// <summary>The game stepped until the battle at Capitalis is hosted; with command taken, until its
    /// tactical battle is made.</summary>
    private GameState Battle(bool command)
    {
        var game = NewGame.Create(new GameSettings(Owner.Alliance, 1, 0, 0, 1), GameDefinitions.Load(_dir));
        game.BattleTrace = [];
        game.Controllers[Owner.Empire] = new HumanController(Owner.Empire) { BattleAnswer = 0 };
        var human = (HumanController)game.Controllers[Owner.Alliance];
        if (command) (human.TakeCommand, human.BattleAnswer) = (true, 0);
        var fleet = game.FleetsOf(Owner.Alliance).First(f => f.Contents.Count > 0);
        Orders.Submit(game, new Command(513, Owner.Alliance) { Targets = [(fleet, 0)], ArgRef = game.FleetsOf(Owner.Empire).First(f => f.Contents.Count > 0).System });
        for (int i = 0; i < 100 && game.HostedBattle == null; i++) game.Clock.Step(game);
        for (int i = 0; i < 100 && command && game.Tactical == null; i++) game.Clock.Step(game);
        return game;
    }

    /// <summary>A left press and release in the middle of the control, then a frame.</summary>
    private static void Click(SceneTree tree, Control c)
    {
        foreach (bool pressed in new[] { true, false })
            tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = c.GetGlobalRect().GetCenter() });
        tree.Iterate();
    }

    [Fact]
    public void TacticalScreenShowsTheBattleTakesOrdersAndHandsBackItsResult()
    {
        var game = Battle(true);
        var t = game.Tactical!;
        bool finished = false;
        var screen = new TacticalScreen(t, game.Definitions) { Finished = () => finished = true };
        var tree = new SceneTree();
        tree.Root.AddChild(screen);
        t.SkipIntro();
        tree.Iterate();
        var camera = (Camera3D)screen.FindChildren("*", "Camera3D", true, false)[0];
        Assert.Equal(t.Units.Count, camera.GetParent().GetChildren().Count(n => n.GetType() == typeof(Node3D)));
        // A press on a unit where the camera shows it: the picture is drawn at half size in the view at 17, 30.
        void Press(TacticalUnit u, MouseButton button)
        {
            var at = camera.UnprojectPosition(TacticalModels.ToGodot(u.Position.X, u.Position.Y, u.Position.Z)) / 2 + new Vector2(17, 30);
            foreach (bool pressed in new[] { true, false })
                tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at });
            tree.Iterate();
        }
        var own = t.Units.First(u => u.Side == t.Local && !u.Fighter);
        var enemy = t.Units.First(u => u.Side != t.Local && !u.Fighter);
        Press(own, MouseButton.Left);
        Assert.Equal(own, t.Ui.Current.Subject);
        Press(enemy, MouseButton.Right);
        Assert.Contains(59, t.Ui.Voices);
        Click(tree, screen.GetNode<TacticalPanel>("TacticalPanel").FindChildren("*", "HudButton", true, false).OfType<Control>().Last());
        Assert.Equal(25, t.Ui.Page);
        for (int i = 0; i < 2000 && !finished; i++) tree.Iterate(0.5);
        Assert.True(finished);
        Assert.Contains(t.Shots, s => s.From.Side == t.Local && s.To == enemy);
        for (int i = 0; i < 100 && game.HostedBattle != null; i++) game.Clock.Step(game);
        Assert.Null(game.Tactical);
        Assert.NotEmpty(game.BattleTrace);
    }

    [Fact]
    public void ShipModelsReadFromTheModuleAndADamagedMeshIsRefused()
    {
        Assert.Equal(3, TacticalModels.Ship(GameDefinitions.Load(_dir), 0x15000032).GetChildCount());
        // A mod's glTF model for the frigate: its mesh spans the bounds the file gives.
        var mod = Directory.CreateDirectory(Path.Combine(_dir, "mods", "hull")).FullName;
        File.WriteAllText(Path.Combine(mod, "mod.json"), """{"id": "hull", "version": "1.0"}""");
        File.WriteAllText(Path.Combine(mod, "records.json"), """{"records": [{"op": "override", "type": "capitalShip", "id": "base:15000032", "model": "frigate.gltf"}]}""");
        File.WriteAllText(Path.Combine(mod, "frigate.gltf"), """{"meshes": [{"primitives": [{"attributes": {"POSITION": 0}}]}], "accessors": [{"min": [-1, -2, -3], "max": [1, 2, 3]}]}""");
        var model = TacticalModels.Ship(Data.Mods.ModLoader.Load(_dir, Path.GetDirectoryName(mod)!, ["hull"]), 0x15000032);
        Assert.Equal(new Vector3(2, 4, 6), ((MeshInstance3D)model.FindChildren("*", "MeshInstance3D")[0]).Mesh.GetAabb().Size);
        var packed = MediaWriter.XMesh();
        var text = XFile.Decompress(packed);
        var mesh = XMesh.From(XFile.Parse(text).Single(n => n.Type == "Mesh"));
        Assert.Equal((24, 6, 1), (mesh.Positions.Length, mesh.Faces.Length, mesh.Materials.Count));
        Assert.Throws<InvalidDataException>(() => XFile.Decompress(packed[..^10]));
        Assert.Throws<InvalidDataException>(() => XMesh.From(XFile.Parse(text[..200]).Single()));
    }
}

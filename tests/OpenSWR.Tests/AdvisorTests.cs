using Godot;
using OpenSWR.Example;
using OpenSWR.Stubs.GameFolder;

namespace OpenSWR.Tests;

/// <summary>The advisor in a game and the two stand-alone screens, run as the host runs them, each
/// test with its own user:// folder.</summary>
[Collection("Scene tree")]
public sealed class AdvisorTests : IDisposable
{
    private static readonly string[] Vars = ["OPENSWR_USER_DIR", "OPENSWR_FRONT_DEMO", "OPENSWR_DEMO_SEED", "OPENSWR_DEMO_DAYS", "OPENSWR_DEMO_ADVISOR", "OPENSWR_DEMO_BRIEFING"];
    private readonly string _game = Directory.CreateTempSubdirectory("openswr-game-").FullName;
    private readonly string _user = Directory.CreateTempSubdirectory("openswr-user-").FullName;

    public AdvisorTests()
    {
        GameFolderWriter.Write(_game);
        System.Environment.SetEnvironmentVariable("OPENSWR_USER_DIR", _user);
    }

    public void Dispose()
    {
        foreach (string v in Vars) System.Environment.SetEnvironmentVariable(v, null);
        Directory.Delete(_game, true);
        Directory.Delete(_user, true);
    }

    private static void Key(SceneTree tree, Key key, int times = 1)
    {
        for (int i = 0; i < times; i++) tree.Root.PushInput(new InputEventKey { Pressed = true, Keycode = key });
    }

    /// <summary>Runs frames until <paramref name="done"/> or 600 frames; whether it came.</summary>
    private static bool Until(SceneTree tree, Func<bool> done)
    {
        for (int i = 0; i < 600 && !done(); i++) tree.Iterate();
        return done();
    }

    private static bool Says(Node display) => display.GetChildren().OfType<AudioStreamPlayer>().Any(p => p.Playing);

    [Fact]
    public void GalaxyOverviewShowsTheGalaxyAndZooms()
    {
        var tree = Host.Start("GalaxyOverview", _game);
        var camera = tree.Root.GetNode<Camera2D>("GalaxyOverview/Camera");
        Assert.StartsWith("3 sectors, 11 systems.", tree.Root.GetNode<Label>("GalaxyOverview/Hud/Info").Text);
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
        Key(tree, Godot.Key.Tab);
        Assert.Equal(1.15f, camera.Zoom.X, 3);
        Assert.False(tree.Root.GetNode<GalaxyMap>("GalaxyOverview/Map").ShowSectors);
    }

    [Fact]
    public void AdvisorTestPlaysAnActionAndRelaysItsClipToTheSecondAdvisor()
    {
        var tree = Host.Start("AdvisorTest", _game);
        Key(tree, Godot.Key.Right, 40);
        Assert.StartsWith("Alliance action 41/80: briefing 404 | 406: type 20 | 403: type 18", tree.Root.GetNode<Label>("AdvisorTest/Hud/Info").Text);
        Key(tree, Godot.Key.Enter);
        Assert.True(Until(tree, () => Says(tree.Root.GetNode("AdvisorTest/Secondary"))));
    }
}

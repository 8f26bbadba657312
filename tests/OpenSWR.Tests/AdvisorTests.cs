using Godot;
using OpenSWR.Example;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;

namespace OpenSWR.Tests;

/// <summary>The advisor in a game and the two stand-alone screens, run as the host runs them, each
/// test with its own user:// folder.</summary>
[Collection("Scene tree")]
public sealed class AdvisorTests(GameFolderFixture folder) : UserFolderTest, IClassFixture<GameFolderFixture>
{
    private readonly string _game = folder.Dir;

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

    /// <summary>A new game from the front end's demo start with the given OPENSWR_DEMO_ variables; the
    /// screen and its advisor, whose lines are noted in <paramref name="played"/>.</summary>
    private (SceneTree, MainScreen, Advisor) Start(List<int> played, params (string Var, string Value)[] demo)
    {
        foreach (var (v, value) in demo.Append(("FRONT_DEMO", "start")).Append(("DEMO_SEED", "1")))
            System.Environment.SetEnvironmentVariable("OPENSWR_" + v, value);
        var tree = Host.Start("FrontEnd", _game);
        var screen = tree.Root.FindChildren("*", nameof(MainScreen), true, false).OfType<MainScreen>().Single();
        var advisor = ((HumanController)screen.Game.Controllers[screen.Game.Settings.PlayerSide]).Advisor;
        var play = advisor.Play;
        advisor.Play = id => { played.Add(id); play(id); };
        return (tree, screen, advisor);
    }

    /// <summary>The second advisor and the main one, in the order they stand in the HUD.</summary>
    private static (AdvisorDisplay, AdvisorDisplay) Displays(MainScreen screen) =>
        screen.GetNode("Hud").GetChildren().OfType<AdvisorDisplay>().ToList() is [var secondary, var main] ? (secondary, main) : default;

    [Fact]
    public void TheBriefingPlaysWithItsVoiceRelaysToTheSecondAdvisorAndAClickSkipsIt()
    {
        var played = new List<int>();
        var (tree, screen, advisor) = Start(played, ("DEMO_BRIEFING", "1"));
        var (secondary, main) = Displays(screen);
        Assert.True(Until(tree, () => played.Contains(advisor.Imp ? 74 : 41) && Says(main)));
        Assert.True(Until(tree, () => Says(secondary)));
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(320, 200) });
        tree.Iterate();
        Assert.False(Says(main) || Says(secondary));
        Assert.True(Until(tree, () => played.Contains(advisor.Imp ? 73 : 40) && Says(main)));
    }

    [Fact]
    public void TheAdvisorMenuOpensWithALineAndAPickIsAnswered()
    {
        var played = new List<int>();
        var (tree, screen, advisor) = Start(played, ("DEMO_DAYS", "1"), ("DEMO_ADVISOR", "menu"));
        var menu = tree.Root.FindChildren("*", nameof(GameMenu), true, false).OfType<GameMenu>().Single();
        Assert.True(Until(tree, () => played.Contains(advisor.Imp ? 75 : 76) && Says(Displays(screen).Item2)));
        // Without a briefing the advisor opened with its tips: the first topic (kind 7) is posted.
        Assert.Contains(screen.Game.Log, m => m.Type == 42 && m.Title.Template == (advisor.Imp ? 26628 : 24580));
        // The sixth row: the garrisons handed to the advisor.
        foreach (var key in Enumerable.Repeat(Godot.Key.Down, 6).Append(Godot.Key.Enter))
            menu.HandleKey(key);
        Assert.True(advisor.Row(277).Checked);
        Assert.True(Until(tree, () => played.Contains(advisor.Imp ? 29 : 36)));
    }

    [Fact]
    public void GalaxyOverviewShowsTheGalaxyAndZooms()
    {
        var tree = Host.Start("GalaxyOverview", _game);
        var camera = tree.Root.GetNode<Camera2D>("GalaxyOverview/Camera");
        Assert.StartsWith("3 sectors, 30 systems.", tree.Root.GetNode<Label>("GalaxyOverview/Hud/Info").Text);
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
        Key(tree, Godot.Key.Tab);
        Assert.Equal(1.15f, camera.Zoom.X, 3);
        Assert.False(tree.Root.GetNode<GalaxyMap>("GalaxyOverview/Map").ShowSectors);
    }

    [Fact]
    public void AdvisorTestPlaysAnActionAndRelaysItsClipToTheSecondAdvisor()
    {
        // On a folder that is not the game's, it asks for one.
        var asks = Host.Start("AdvisorTest", _user);
        Host.Run(asks, 5);
        Assert.IsType<FileDialog>(asks.Root.GetNode("AdvisorTest/FileDialog"));
        var tree = Host.Start("AdvisorTest", _game);
        Key(tree, Godot.Key.Right, 40);
        Assert.StartsWith("Alliance action 41/84: briefing 404 | 408: type 20 | 403: type 18", tree.Root.GetNode<Label>("AdvisorTest/Hud/Info").Text);
        Key(tree, Godot.Key.Enter);
        Assert.True(Until(tree, () => Says(tree.Root.GetNode("AdvisorTest/Secondary"))));
    }
}

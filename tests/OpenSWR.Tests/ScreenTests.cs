using Godot;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using Environment = System.Environment;

namespace OpenSWR.Tests;

/// <summary>The game's jobs on screen, run from the start as the host runs them: a SceneTree with
/// FrontEnd (the menu's start pressed) or a MainScreen on fixed settings, the OPENSWR_ switches set,
/// frames run; user:// is a fresh folder per test.</summary>
[Collection("Scene tree")]
public sealed class ScreenTests(GameFolderFixture folder) : IClassFixture<GameFolderFixture>, IDisposable
{
    private readonly string _user = Directory.CreateTempSubdirectory("openswr-user-").FullName;
    private readonly List<string> _set = [];
    private SceneTree _tree = null!;

    private MainScreen Start(string switches = "", bool menu = false)
    {
        foreach (var s in $"USER_DIR={_user};{switches}".Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = s.Split('=', 2);
            _set.Add("OPENSWR_" + kv[0]);
            Environment.SetEnvironmentVariable("OPENSWR_" + kv[0], kv[1]);
        }
        _tree = new SceneTree();
        Assets.GameDir = folder.Dir;
        Assets.SoundRoot = _tree.Root;
        _tree.Root.AddChild(menu ? new FrontEnd { GameDir = folder.Dir }
            : new MainScreen { GameDir = folder.Dir, Settings = new GameSettings(Owner.Alliance, 1, 0, 0, 7) });
        Frames(3);
        return Find<MainScreen>()!;
    }

    private void Frames(int n, double delta = 1.0 / 60) { for (var i = 0; i < n; i++) _tree.Iterate(delta); }
    private void Press(Key key, bool shift = false, bool alt = false) =>
        _tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = true, ShiftPressed = shift, AltPressed = alt });
    private void Mouse(Vector2 at, bool? pressed, bool ctrl = false)
    {
        _tree.Root.PushInput(pressed is { } p ? new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = p, CtrlPressed = ctrl }
            : new InputEventMouseMotion { Position = at, CtrlPressed = ctrl });
        Frames(1);
    }
    private IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
    private T? Find<T>() where T : class => All(_tree.Root).OfType<T>().FirstOrDefault();
    private string Status(MainScreen s) => s.GetNode<Label>("Hud/Status").Text;

    public void Dispose()
    {
        foreach (var name in _set) Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_user, true);
    }

    [Fact]
    public void NewGameFromTheMenu()
    {
        Environment.SetEnvironmentVariable("OPENSWR_USER_DIR", _user);
        (FrontSettings.Opponent, FrontSettings.ComputerChat) = (ComputerOpponent.OpenSWR, true);
        FrontSettings.Save();
        // Bay 3, the hardest difficulty, the other victory mode; then start as the Empire.
        var game = Start("FRONT_DEMO=start;DEMO_PRESS=6D,70,71", menu: true).Game!;
        Assert.Equal((Owner.Empire, 3, 2, 1), (game.Settings.PlayerSide, game.Settings.GalaxySize, game.Settings.Difficulty, game.Settings.VictoryFlag));
        Assert.IsType<HumanController>(game.Controllers[Owner.Empire]);
        Assert.NotNull(Assert.IsType<OpenSWRController>(game.Controllers[Owner.Alliance]).Taunts);
    }

    [Fact]
    public void DaysRunAndPause()
    {
        var screen = Start();
        Press(Godot.Key.Space);
        Assert.Equal(2, screen.Game!.Day);
        // Run; the first advice slows the clock until Alt+W closes it; two speeds up (Alt+=: a day in
        // 1.25 s), ten seconds, pause.
        Press(Godot.Key.A);
        Frames(20, 1);
        Press(Godot.Key.W, alt: true);
        Press(Godot.Key.Equal, alt: true);
        Press(Godot.Key.Equal, alt: true);
        Frames(10, 1);
        Press(Godot.Key.A);
        int day = screen.Game.Day;
        Frames(10, 1);
        Assert.True(day > 5 && screen.Game.Day == day, Status(screen));
    }
}

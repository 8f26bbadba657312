using Godot;
using OpenSWR.Example;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using Environment = System.Environment;

namespace OpenSWR.Tests;

/// <summary>The game's jobs on screen, run from the start as the host runs them: a SceneTree with
/// FrontEnd or a MainScreen on fixed settings, the OPENSWR_ switches set, frames run, input pushed;
/// user:// is a fresh folder per test.</summary>
[Collection("Scene tree")]
public sealed class ScreenTests(GameFolderFixture folder) : UserFolderTest, IClassFixture<GameFolderFixture>
{
    private SceneTree _tree = null!;

    private MainScreen Start(string switches = "", bool menu = false)
    {
        foreach (var s in switches.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = s.Split('=', 2);
            Environment.SetEnvironmentVariable("OPENSWR_" + kv[0], kv[1]);
        }
        _tree = menu ? Host.Start("FrontEnd", folder.Dir) : new SceneTree();
        (Assets.GameDir, Assets.SoundRoot) = (folder.Dir, _tree.Root);
        if (!menu) _tree.Root.AddChild(new MainScreen { GameDir = folder.Dir, Settings = new GameSettings(Owner.Alliance, 1, 0, 0, 7) });
        Frames(3);
        return Find<MainScreen>()!;
    }

    private void Frames(int n, double delta = 1.0 / 60) { for (var i = 0; i < n; i++) _tree.Iterate(delta); }
    private void Press(Key key, bool shift = false, bool alt = false)
    {
        _tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = true, ShiftPressed = shift, AltPressed = alt });
        Frames(1);
    }
    private void Mouse(Vector2 at, bool? pressed)
    {
        _tree.Root.PushInput(pressed is { } p ? new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = p }
            : new InputEventMouseMotion { Position = at });
        Frames(1);
    }
    private void Click(Vector2 at, bool doubleClick = false)
    {
        Mouse(at, null);
        _tree.Root.PushInput(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = true, DoubleClick = doubleClick });
        Mouse(at, false);
    }
    private void Click(Control c, bool doubleClick = false) => Click(c.GetGlobalRect().GetCenter(), doubleClick);
    private T Wait<T>() where T : class
    {
        for (var i = 0; i < 600 && Find<T>() == null; i++) Frames(1);
        return Find<T>()!;
    }
    private IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
    private T? Find<T>() where T : class => All(_tree.Root).OfType<T>().FirstOrDefault();
    private string Status(MainScreen s) => s.GetNode<Label>("Hud/Status").Text;


    [Fact]
    public void NewGameFromTheMenu()
    {
        (FrontSettings.Opponent, FrontSettings.ComputerChat) = (ComputerOpponent.OpenSWR, true);
        FrontSettings.Save();
        // After the intro movies, the menu: bay 3, the hardest difficulty, the other victory mode, the
        // Empire; its movie, then the game.
        Start(menu: true);
        var menu = Wait<MainMenu>();
        foreach (var id in new[] { 0x6D, 0x70, 0x71, 102 }) menu.Controls[id].Click();
        Assert.NotNull(Wait<OpenSWR.MoviePlayer>());
        var game = Wait<MainScreen>().Game!;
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
        Assert.True(day > 3 && screen.Game.Day == day, Status(screen));
    }

    [Fact]
    public void GalaxyMapSectorsFiltersLegendAndBay()
    {
        var screen = Start("DEMO_DAYS=1");
        var map = Find<GalaxyMap>()!;
        // A click on a system opens its sector; a double click on its fleets icon, the fleets window.
        var home = screen.Game!.Systems.First(s => Icons(screen, s).Any(i => i.Mode == 16 && i.Shown && i.Colour == Owner.Alliance));
        Click(map.ScreenPosition(home));
        Frames(60);
        var sector = Find<SectorWindow>()!;
        var view = ScreenViews.Sector(screen.Game, sector.Sector, Owner.Alliance).First(v => v.System == home);
        Click(sector.GetGlobalRect().Position + new Vector2(view.X + 33, view.Y + 8), doubleClick: true);
        // The fleets window goes to the bay by its minimise button and comes back on a double click.
        var fleets = Find<FleetWindow>()!;
        Click(fleets.GetGlobalRect().Position + new Vector2(fleets.Size.X - 24, 8));
        Frames(60);
        Assert.False(fleets.Visible);
        Click(Find<WindowSlot>()!, doubleClick: true);
        Frames(60);
        Assert.True(fleets.Visible);
        // Alt+W closes the windows; Alt+3: a filter with a legend; its cross zooms it down to its button
        // and frees both.
        Press(Godot.Key.W, alt: true);
        Press(Godot.Key.Key3, alt: true);
        Assert.Equal(33, map.FilterMode);
        var legend = Find<LegendWindow>()!;
        var button = legend.GetParent().GetChild<FrontButton>(legend.GetIndex() - 1);
        Click(legend.GetChildren().OfType<FrontButton>().Single());
        Frames(60);
        Assert.False(GodotObject.IsInstanceValid(legend) || GodotObject.IsInstanceValid(button));
    }

    [Fact]
    public void OrdersMenusConfirmAndDragAndDrop()
    {
        // A fleet's order that asks first (OPENSWR_DEMO_MENU=confirm, as its object menu gives it): Yes sends it.
        var screen = Start("DEMO_DAYS=1;DEMO_MENU=confirm");
        Click(Find<ConfirmWindow>()!.GetChildren().OfType<FrontButton>().First());
        Assert.EndsWith("done", Status(screen));
        // Dragged in its sector, a planet onto another system is refused; a fleet moves there.
        var home = screen.Game!.Systems.First(s => Icons(screen, s).Any(i => i.Mode == 16 && i.Shown && i.Colour == Owner.Alliance));
        Click(Find<GalaxyMap>()!.ScreenPosition(home));
        Frames(60);
        var sector = Find<SectorWindow>()!;
        Vector2 At(StarSystem s, float x, float y) => sector.GetGlobalRect().Position + new Vector2(x, y)
            + ScreenViews.Sector(screen.Game, sector.Sector, Owner.Alliance).Where(v => v.System == s).Select(v => new Vector2(v.X, v.Y)).Single();
        void Drag(Vector2 from, Vector2 to) { Mouse(from, true); Mouse(from + new Vector2(4, 0), null); Mouse(to, null); Mouse(to, false); }
        var other = screen.Game.Systems.First(s => s.Sector == home.Sector && s != home);
        Click(At(home, 18, 18));
        Drag(At(home, 18, 18), At(other, 18, 18));
        Assert.Contains("refused", Status(screen));
        // The fleet's object menu (a right click on its icon), by the keys its first row (by id): the encyclopedia.
        Click(At(home, 33, 8));
        _tree.Root.PushInput(new InputEventMouseButton { Position = At(home, 33, 8), ButtonIndex = MouseButton.Right, Pressed = true });
        _tree.Root.PushInput(new InputEventMouseButton { Position = At(home, 33, 8), ButtonIndex = MouseButton.Right, Pressed = false });
        Press(Godot.Key.Down);
        Press(Godot.Key.Enter);
        Assert.NotNull(Find<EncyclopediaWindow>());
        Press(Godot.Key.Escape);
        Drag(At(home, 33, 8), At(other, 18, 18));
        Assert.EndsWith("done", Status(screen));
        // A submenu opened by a half-second hover and closed by Escape stays closed under the resting
        // pointer: a click where it stood lands outside the menu.
        GameMenu.Entry Row(int id, List<GameMenu.Entry> children) => new(id, "Row", 0, 0, 0, 0, true, false, children);
        var chosen = new List<int>();
        var menu = new GameMenu([Row(1, [Row(2, [])])], Vector2.Zero, true, chosen.Add);
        _tree.Root.AddChild(menu);
        Vector2 parent = GameMenu.MenuLayout([Row(1, [Row(2, [])])]).Rect.Size, child = GameMenu.MenuLayout([Row(2, [])]).Rect.Size;
        Mouse(new Vector2(parent.X / 2, parent.Y / 2), null);
        Frames(40);
        menu.HandleKey(Godot.Key.Escape);
        Frames(40);
        Click(new Vector2(parent.X - 3 + child.X / 2, child.Y / 2));
        Assert.True(chosen.Count == 0 && menu.ClickedAway);
    }

    [Theory]
    [InlineData("DEMO_RESEARCH=1", "ResearchPanel")]
    [InlineData("DEMO_PRODUCTION=list", "ProductionWindow")]
    [InlineData("DEMO_MESSAGES=79+display", "MessageWindow")]
    [InlineData("DEMO_ENCY=entry", "EncyclopediaWindow")]
    [InlineData("DEMO_FINDER=fleet;DEMO_TYPE=1", "FinderWindow")]
    [InlineData("DEMO_STATUS=fleet", "StatusWindow")]
    [InlineData("DEMO_WINDOWS=4+8+16+64", "ManufacturingWindow+PlanetWindow+FleetWindow+MissionsWindow")]
    public void PanelsOpenByTheirSwitches(string switches, string panels)
    {
        Start("DEMO_DAYS=1;" + switches);
        foreach (var panel in panels.Split('+'))
            Assert.Contains(All(_tree.Root).OfType<Control>(), c => c.GetType().Name == panel && c.IsVisibleInTree());
    }

    [Fact]
    public void ProductionAndMissions()
    {
        var game = Start("DEMO_DAYS=1;DEMO_PRODUCTION=order;DEMO_MISSIONWINDOW=send").Game!;
        Assert.Contains(game.Systems.SelectMany(s => s.Managers), m => m?.Owner == Owner.Alliance && m.Orders.Count > 0);
        var mission = game.Created.OfType<Mission>().First(m => m.Owner == Owner.Alliance);
        // Alt+S: the status of what the focused window selects, or the overview.
        Press(Godot.Key.S, alt: true);
        Assert.NotNull(Find<StatusWindow>());
        // The days on (battles fought out, reports closed) until the mission ends: its result in the messages.
        for (var i = 0; i < 40 && mission.CompletionStatus == 0; i++)
        {
            Find<OpenSWR.BattleStartWindow>()?.Press(false);
            Frames(2);
            Press(Godot.Key.Escape);
            Press(Godot.Key.Space);
        }
        Assert.Contains(game.Log, m => m.Category == MessageCategory.Mission && m.Day == game.Day);
    }

    [Fact]
    public void SaveAndLoad()
    {
        // In the game, the options save slot 1 and go back (OPENSWR_DEMO_OPTIONS); a quick save
        // (Shift+F5); each quick load (Shift+F9) and five days give the same game. (The game that ran
        // on unsaved may differ: a load, like a track's end, picks music by the random the computer
        // opponent shares.)
        var screen = Start("FRONT_DEMO=ingame;DEMO_OPTIONS=6F,90", menu: true);
        Assert.True(File.Exists(Path.Combine(_user, "saves", "slot1.json")));
        // The window layout: the messages (F6) saved open come back on loading.
        Press(Godot.Key.F6);
        // The presentation random seeds itself from the clock on its first draw; seeded before the save,
        // every load takes it up at the same state.
        OpenSWR.Sim.UiRandom.Shared.Rand(2);
        Press(Godot.Key.F5, shift: true);
        Press(Godot.Key.W, alt: true);
        Assert.Null(Find<MessageWindow>());
        Press(Godot.Key.F9, shift: true);
        Assert.NotNull(Find<MessageWindow>());
        string Run(string name)
        {
            Press(Godot.Key.F9, shift: true);
            // A battle the opponent brings meanwhile is fought, as a save waits for its answer, and its
            // report closed, as the report takes every key (the next Shift+F9 too).
            for (var i = 0; i < 5 || screen.Game!.HostedBattle != null && i < 10; i++)
            {
                Find<OpenSWR.BattleStartWindow>()?.Press(false);
                Press(Godot.Key.Space);
                Find<BattleReportWindow>()?.HandleKey(Godot.Key.Escape);
            }
            Assert.True(screen.SaveTo("user://" + name), MainScreen.LastSaveError);
            return Convert.ToHexString(File.ReadAllBytes(Path.Combine(_user, name)));
        }
        Assert.Equal(Run("a"), Run("b"));
        // Windows closed (Alt+W), the options (Escape), slot 1's load, Yes: the game as saved on day 1.
        Press(Godot.Key.W, alt: true);
        Press(Godot.Key.Escape);
        Find<OptionsScreen>()!.Controls[0x79].Click();
        Press(Godot.Key.Enter);
        Assert.True(screen.IsInsideTree() && screen.Game!.Day == 1);
    }

    [Fact]
    public void GameEndVictoryOrDefeatThenAFreshMenu()
    {
        // The Empire wins (OPENSWR_DEMO_GAMEOVER): the advisor's end posts the end, its movie plays, a new menu.
        var screen = Start("FRONT_DEMO=start;DEMO_DAYS=1;DEMO_GAMEOVER=1", menu: true);
        string? movie = null;
        for (var i = 0; i < 300 && Find<MainMenu>() == null; i++) { Frames(1); movie ??= Find<OpenSWR.MoviePlayer>()?.File; }
        Assert.True(movie == "MDATA.107" && !GodotObject.IsInstanceValid(screen) && Find<MainMenu>() != null);
        // For the Alliance the same end is a defeat, with its own movie.
        Start("DEMO_DAYS=1;DEMO_GAMEOVER=1").GameEnded = m => movie = m;
        Frames(300);
        Assert.Equal("MDATA.106", movie);
    }

    [Fact]
    public void TheHostPrintsTheTreeAndTheDrawLog()
    {
        // The host from the start, a new game (OPENSWR_FRONT_DEMO), a day, the fleets and production
        // windows (OPENSWR_DEMO_*); the printed tree and OPENSWR_DRAWLOG's JSON line per draw call.
        string log = Path.Combine(_user, "draw.jsonl");
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", [typeof(Host).Assembly.Location, folder.Dir]) { RedirectStandardOutput = true };
        foreach (var (k, v) in new[] { ("OPENSWR_USER_DIR", _user), ("OPENSWR_FRONT_DEMO", "start"), ("OPENSWR_DEMO_DAYS", "1"),
            ("OPENSWR_DEMO_WINDOWS", "16"), ("OPENSWR_DEMO_PRODUCTION", "open"), ("OPENSWR_DRAWLOG", log), ("OPENSWR_FRAMES", "30") }) start.Environment[k] = v;
        using var host = System.Diagnostics.Process.Start(start)!;
        string tree = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Contains("  MainScreen MainScreen\n", tree);
        Assert.Contains("FleetWindow FleetWindow", tree);
        var draws = File.ReadAllLines(log).Select(l => System.Text.Json.JsonDocument.Parse(l).RootElement).ToList();
        Assert.Contains(draws, d => d.GetProperty("node").GetString() == "FleetWindow");
        Assert.Contains(draws, d => d.TryGetProperty("res", out var r) && r.GetString() == "strategy.dll:2:901");
        // The production window opens on the costs of a count of 1 (refined, maintenance: white, font 4), not on zeros.
        var costs = draws.Where(d => d.GetProperty("node").GetString() == "ProductionWindow" && d.TryGetProperty("font", out var f)
            && f.GetInt32() == 4 && d.GetProperty("c").GetString() == "ffffff").Select(d => d.GetProperty("s").GetString()).ToList();
        Assert.True(costs.Count > 0 && !costs.Contains("0"), string.Join(",", costs));
    }

    private static SectorIcon[] Icons(MainScreen screen, StarSystem s) =>
        ScreenViews.Sector(screen.Game!, s.Sector, Owner.Alliance).First(v => v.System == s).Icons;
}

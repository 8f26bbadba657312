using Godot;
using OpenSWR.Data.Mods;
using OpenSWR.Example;
using OpenSWR.Sim;

namespace OpenSWR.Tests;

/// <summary>The front end's jobs, run as the host runs them: a scene tree with a FrontEnd, frames,
/// and input pushed through the root window. Each test has its own user:// folder.</summary>
[Collection("Scene tree")]
public sealed class FrontEndTests(GameFolderFixture folder) : UserFolderTest, IClassFixture<GameFolderFixture>
{
    private readonly string _game = folder.Dir;

    /// <summary>
    /// An empty folder argument means none is given, which the first test shows by getting the
    /// launcher with no folder chosen.
    /// </summary>
    private static SceneTree Run(string gameDir, int frames, params string[] userArgs)
    {
        var tree = Host.Start("FrontEnd", gameDir, userArgs);
        Host.Run(tree, frames);
        return tree;
    }

    /// <summary>
    /// Searches the whole subtree, owned or not, for nodes whose type name matches T, then keeps
    /// those that really are T; the list is empty when none match.
    /// </summary>
    private static List<T> All<T>(Node under) where T : class =>
        under.FindChildren("*", typeof(T).Name, true, false).OfType<T>().ToList();

    /// <summary>
    /// Gives null rather than throwing when no T is in the tree, which is how the tests see that a
    /// screen has closed.
    /// </summary>
    private static T One<T>(SceneTree tree) where T : class => All<T>(tree.Root).FirstOrDefault();

    /// <summary>A left click in the middle of the control, then a frame.</summary>
    private static void Click(SceneTree tree, Control c)
    {
        Vector2 at = c.GetGlobalRect().GetCenter();
        // A press and a release at the same point make one click; the frame after it lets work
        // queued during the click run.
        foreach (bool pressed in new[] { true, false })
            tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = at });
        tree.Iterate();
    }

    private static void Type(SceneTree tree, string text)
    {
        // Each character is sent as a pressed key carrying that Unicode, except a backspace
        // character, which is sent as the Backspace key.
        foreach (char ch in text)
            tree.Root.PushInput(ch == '\b' ? new InputEventKey { Pressed = true, Keycode = Key.Backspace } : new InputEventKey { Pressed = true, Unicode = ch });
    }

    [Fact]
    public void LauncherChecksAFolderInOrderAndRemembersAGoodOne()
    {
        // The user folder is fresh, so nothing is remembered yet and the launcher opens with Start
        // disabled.
        var tree = Run("", 1);
        var launcher = One<Launcher>(tree);
        var status = launcher.GetNode<Label>("VBoxContainer/Label3");
        var start = All<Button>(launcher).Single(b => b.Text == "Start");
        Assert.Equal("No folder chosen.", status.Text);
        Assert.True(start.Disabled);
        // Focuses the text field so the typed keys reach it.
        Click(tree, One<LineEdit>(tree));
        Type(tree, _game + "x");
        Assert.Equal("This folder does not exist.", status.Text);
        // Moves one entry aside, retypes to run the check again, reads the status and moves the
        // entry back. The first call's "\b" removes the trailing x, so the field holds the real
        // folder. The later "x\b" leaves the text as it was but checks it twice, the last time on
        // that folder.
        string Broken(string from, string to, string retype)
        {
            if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
            Type(tree, retype);
            string seen = status.Text;
            if (Directory.Exists(to)) Directory.Move(to, from); else File.Move(to, from);
            return seen;
        }
        string Path(string name) => System.IO.Path.Combine(_game, name);
        Assert.Equal("STRATEGY.DLL is not in this folder.", Broken(Path("STRATEGY.DLL"), Path("S.BAK"), "\b"));
        Assert.Equal("The GData folder is missing.", Broken(Path("GData"), Path("G.BAK"), "x\b"));
        Assert.Equal("COMMON.DLL is missing from this folder.", Broken(Path("COMMON.DLL"), Path("C.BAK"), "x\b"));
        string dat = Path("GData/CAPSHPSD.DAT"), bak = Path("CAPSHPSD.BAK");
        File.Copy(dat, bak);
        // Dropping the last four bytes leaves the data file too short to read, and the status
        // shows the reader's message after the prefix.
        File.WriteAllBytes(dat, File.ReadAllBytes(dat)[..^4]);
        Type(tree, "x\b");
        Assert.StartsWith("The game data cannot be read: ", status.Text);
        File.Move(bak, dat, true);
        Type(tree, "x\b");
        Assert.Equal("Game files found.", status.Text);
        // Start closes the launcher and saves the folder as the remembered one.
        Click(tree, start);
        Assert.Null(One<Launcher>(tree));
        Assert.Equal(_game, GameFiles.RememberedGameDir());
        // The next start goes on the remembered folder without the launcher.
        Assert.Null(One<Launcher>(Run("", 1)));
        // Once it loses its GData, the launcher opens on it with its message and Start disabled.
        Directory.Move(Path("GData"), Path("G.BAK"));
        // The finally puts GData back even if the start throws, so later tests find the folder
        // whole.
        try { launcher = One<Launcher>(Run("", 1)); }
        finally { Directory.Move(Path("G.BAK"), Path("GData")); }
        Assert.Equal("The GData folder is missing.", launcher.GetNode<Label>("VBoxContainer/Label3").Text);
        Assert.True(All<Button>(launcher).Single(b => b.Text == "Start").Disabled);
    }

    [Fact]
    public void LauncherSettingsAreSavedAtOnce()
    {
        var tree = Run("", 1);
        var picks = All<OptionButton>(One<Launcher>(tree));
        Click(tree, picks[0]);
        // The first click on the first list already applies a new window size to the root.
        Assert.Equal(new Vector2I(1600, 1200), tree.Root.Size);
        for (int i = 0; i < 3; i++) Click(tree, picks[0]);
        Click(tree, picks[1]);
        Click(tree, picks[2]);
        (FrontSettings.Fullscreen, FrontSettings.Opponent, FrontSettings.ComputerChat) = (false, ComputerOpponent.Original, true);
        FrontSettings.Load();
        Assert.True(FrontSettings.Fullscreen);
        Assert.Equal(new Vector2I(2560, 1920), FrontSettings.Resolution);
        Assert.Equal(ComputerOpponent.OpenSWR, FrontSettings.Opponent);
        Assert.False(FrontSettings.ComputerChat);
    }

    [Fact]
    public void ListIdsWritesTheBaseIdsAndQuits()
    {
        string file = System.IO.Path.Combine(_user, "ids.txt");
        // The folder from OPENSWR_GAME_DIR: no launcher.
        System.Environment.SetEnvironmentVariable("OPENSWR_GAME_DIR", _game);
        // The file named after --list-ids gets one base id per line, in the order
        // ModLoader.BaseIds gives them.
        var tree = Run("", 5, "--list-ids", file);
        Assert.True(tree.QuitRequested);
        Assert.Equal(ModLoader.BaseIds(_game), File.ReadAllLines(file));
    }

    [Fact]
    public void MoviesPlayBeforeTheMenuWithMusicOnMenusOnly()
    {
        // No frames run at start, so the loop below sees the first movie from its first frame.
        var tree = Host.Start("FrontEnd", _game);
        var music = tree.Root.GetNode<AudioStreamPlayer>("FrontEnd/AudioStreamPlayer");
        var movies = new List<string>();
        // Runs one frame at a time, at most 100, until the main menu appears, recording each movie
        // the first time it plays and checking that the music is silent then.
        for (int i = 0; i < 100 && One<MainMenu>(tree) == null; i++, tree.Iterate())
            if (One<MoviePlayer>(tree) is { } m && !movies.Contains(m.File)) { movies.Add(m.File); Assert.False(music.Playing); }
        Assert.Equal(["MDATA.000", "MDATA.001"], movies);
        Assert.Null(One<Launcher>(tree));
        Assert.True(music.Playing);
        // Main menu control 115 starts a movie of its own, MDATA.005, and the menu music stops.
        One<MainMenu>(tree).Controls[115].Click();
        tree.Iterate();
        Assert.Equal("MDATA.005", One<MoviePlayer>(tree).File);
        Assert.False(music.Playing);
    }

    [Fact]
    public void MissingMoviesAreSkippedWithAWarningAndTheDemoSkipsThem()
    {
        string movie = System.IO.Path.Combine(_game, "MDATA", "MDATA.000");
        // Moving the first movie aside makes it missing; the finally moves it back.
        File.Move(movie, movie + ".BAK");
        var errors = new StringWriter();
        // Standard error is captured so that the warning can be read, and it is restored even if
        // the run fails.
        var was = Console.Error;
        Console.SetError(errors);
        try { Assert.NotNull(One<MainMenu>(Run(_game, 30))); }
        finally { Console.SetError(was); File.Move(movie + ".BAK", movie); }
        Assert.Contains("WARNING: movie MDATA.000", errors.ToString());
        // With the demo switch set to menu, the menu stands right after the start and no movie
        // player is made.
        System.Environment.SetEnvironmentVariable("OPENSWR_FRONT_DEMO", "menu");
        var tree = Host.Start("FrontEnd", _game);
        Assert.Null(One<MoviePlayer>(tree));
        Assert.NotNull(One<MainMenu>(tree));
    }

    [Fact]
    public void ModsAreListedEnabledOrderedAndCheckedAndErrorsShowOverTheMenuUntilFixed()
    {
        string mods = System.IO.Path.Combine(_user, "packs");
        // Writes mod.json in the mod's own folder under packs, creating the folder as needed;
        // writing the same id again replaces the file.
        void Mod(string id, string json) => File.WriteAllText(System.IO.Path.Combine(Directory.CreateDirectory(System.IO.Path.Combine(mods, id)).FullName, "mod.json"), json);
        Mod("bad", """{"id": "bad"}""");
        Mod("good", """{"id": "good", "version": "1.0"}""");
        System.Environment.SetEnvironmentVariable("OPENSWR_MODS_DIR", mods);
        System.Environment.SetEnvironmentVariable("OPENSWR_FRONT_DEMO", "mods");
        var tree = Run(_game, 1);
        var screen = One<ModsScreen>(tree);
        // Only buttons still inside the tree count, so a button of a screen that has gone is never
        // picked.
        Button Named(Node under, string text) => All<Button>(under).First(b => b.Text == text && b.IsInsideTree());
        // Clicking every box enables both mods; after Down, the saved order puts good before bad.
        foreach (var box in All<CheckBox>(screen)) Click(tree, box);
        Click(tree, Named(screen, "Down"));
        Click(tree, Named(screen, "Save"));
        Assert.Equal(["good", "bad"], GameFiles.EnabledMods());
        Assert.Contains(All<Label>(screen), l => l.Text.Contains("have errors") && l.Text.Contains("bad mod.json: version"));
        Click(tree, Named(screen, "Back"));
        tree.Iterate();
        Assert.NotNull(One<MainMenu>(tree));
        Assert.Contains(All<Label>(tree.Root), l => l.Text.StartsWith("Mods not loaded") && l.Text.Contains("bad mod.json"));
        // Gives the bad mod its version, but the message goes only after Mods is opened and left
        // again, which checks the list anew.
        Mod("bad", """{"id": "bad", "version": "1.0"}""");
        Click(tree, Named(One<MainMenu>(tree), "Mods"));
        Click(tree, Named(One<ModsScreen>(tree), "Back"));
        tree.Iterate();
        Assert.DoesNotContain(All<Label>(tree.Root), l => l.Text.StartsWith("Mods not loaded"));
    }

    [Fact]
    public void OptionsVolumesMusicAndTacticalTogglesPersistRestartAndExit()
    {
        System.Environment.SetEnvironmentVariable("OPENSWR_FRONT_DEMO", "options");
        var tree = Run(_game, 1);
        var music = tree.Root.GetNode<AudioStreamPlayer>("FrontEnd/AudioStreamPlayer");
        Assert.True(music.Playing);
        var options = One<OptionsScreen>(tree);
        // Two toggles are clicked here, and after the restart below both read unchecked.
        Click(tree, options.Controls[0x99]);
        Click(tree, options.Controls[0xA1]);
        var slider = options.GetNode<FrontSlider>("Slider8D");
        // A press and release at the slider's top-left corner set it to its lowest value, 0. This
        // stops the music with no frame run and stores -9600 as the music volume.
        foreach (bool pressed in new[] { true, false })
            tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = slider.GetGlobalRect().Position });
        Assert.False(music.Playing);
        // Exit asks first; Yes quits.
        options.Controls[0x8F].Click();
        // Enter answers Yes in the confirm box that the exit control opened.
        tree.Root.PushInput(new InputEventKey { Pressed = true, Keycode = Key.Enter });
        tree.Iterate();
        Assert.True(tree.QuitRequested);
        // A new run reads the saved options back from the same user folder.
        tree = Run(_game, 1);
        options = One<OptionsScreen>(tree);
        Assert.False(options.Controls[0x99].Checked);
        Assert.False(options.Controls[0xA1].Checked);
        Assert.True(options.Controls[0xA2].Checked);
        Assert.Equal(0, options.GetNode<FrontSlider>("Slider8D").Value);
        Assert.Equal(-9600, FrontSettings.MusicVolume);
        // Restart, with no game to lose, goes back to the menu.
        options.Controls[0x91].Click();
        tree.Iterate();
        Assert.True(One<OptionsScreen>(tree) == null && One<MainMenu>(tree) != null);
    }
}

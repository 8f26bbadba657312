using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data.Mods;
using OpenSWR.Sim;

/// <summary>The shell around the game: it shows movies between menus, owns the
/// one running MainScreen and the menu music, and decides what the Escape key
/// means.</summary>
/// <remarks>The port's own addition. It keeps the movie sequence and the
/// credits playing to the menu's end, runs one game per view, and offers the
/// port's own launcher and mod list.</remarks>
public partial class FrontEnd : Node
{
    /// <summary>The folder to run on without asking.</summary>
    [Export] public string GameDir { get; set; } = "";
    private MainMenu _menu;
    private MainScreen _game;
    private Node _screen;
    private AudioStreamPlayer _music;
    private string _demo = "";
    private bool _skipMovies;
    private Label _modStatus;

    public override void _Ready()
    {
        GetWindow().Title = "Open-SWR";
        _ = DrawLog.On;
        _demo = System.Environment.GetEnvironmentVariable("OPENSWR_FRONT_DEMO") ?? "";
        // Any demo value skips every movie, including the side movie that plays on StartGame.
        _skipMovies = _demo != "";
        FrontSettings.Load();
        FrontSettings.ApplyWindow(GetWindow());
        Assets.SoundRoot = this;
        _music = new AudioStreamPlayer { Bus = "Music" };
        AddChild(_music);
        // The track loops by replaying itself whenever it ends.
        _music.Finished += () => _music.Play();
        // OPENSWR_GAME_DIR or the remembered folder stands in for a GameDir not handed over.
        if (!GameFiles.IsGameDir(GameDir)) GameDir = GameFiles.RememberedGameDir();
        // Only a folder that passes the launcher's check skips it; else the launcher opens on it.
        if (Launcher.Problem(GameDir) is null)
            Begin(GameDir);
        else
        {
            var launcher = new Launcher { GameDir = GameDir };
            launcher.Started = dir => { launcher.QueueFree(); Begin(dir); };
            AddChild(launcher);
        }
    }

    /// <summary>Run on a folder: the cursors, the movies (skipped in a demo),
    /// then the menu.</summary>
    private void Begin(string dir)
    {
        Assets.GameDir = GameDir = dir;
        GameCursors.Install(this);
        var cmd = OS.GetCmdlineUserArgs();
        // With --list-ids the base ids are written to the file that follows the flag, or to
        // base-ids.txt, and the program quits before the menu.
        int li = System.Array.IndexOf(cmd, "--list-ids");
        if (li >= 0)
        {
            string outFile = li + 1 < cmd.Length ? cmd[li + 1] : "base-ids.txt";
            System.IO.File.WriteAllLines(outFile, ModLoader.BaseIds(dir));
            GD.Print("base ids written to " + System.IO.Path.GetFullPath(outFile));
            GetTree().Quit();
            return;
        }
        CheckMods();
        if (_skipMovies)
            Menu();
        else
            Movie("MDATA.000", () => Movie("MDATA.001", Menu));
    }

    /// <summary>Try loading the enabled packs; on failure the errors are shown
    /// over the screens until the packs load.</summary>
    private void CheckMods()
    {
        try
        {
            GameFiles.Definitions(GameDir);
            // Loading succeeded, so any earlier error label goes away.
            _modStatus?.QueueFree();
            _modStatus = null;
        }
        catch (ModLoadException e)
        {
            // Reuse the one label across retries, so that repeated failures only replace its text.
            if (_modStatus == null)
            {
                var label = _modStatus = new Label
                {
                    Position = new Vector2(8, 8), Size = new Vector2(624, 440),
                    AutowrapMode = TextServer.AutowrapMode.Word,
                    Modulate = new Color(1, 0.4f, 0.4f), ZIndex = 100,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                // The label is added deferred because CheckMods can run from _Ready or from a
                // deferred callback, when adding a child directly may not be allowed.
                Callable.From(() => AddChild(label)).CallDeferred();
            }
            _modStatus.Text = "Mods not loaded (fix or disable them on the Mods screen, or OPENSWR_MODS):\n"
                              + string.Join("\n", e.Errors);
        }
    }

    /// <summary>The mods clicked on the menu's bottom-left button.</summary>
    private void Mods()
    {
        // The error label is hidden while the Mods screen is up. Back checks the mods again, and
        // the label is shown again only if an error still remains.
        if (_modStatus != null) _modStatus.Visible = false;
        Show(new ModsScreen { GameDir = GameDir, Back = () =>
            Callable.From(() => { CheckMods(); if (_modStatus != null) _modStatus.Visible = true; Menu(); }).CallDeferred() });
    }

    private void Show(Node screen)
    {
        if (_screen != null)
        {
            RemoveChild(_screen);
            // The menu and the running game are kept alive and shown again later, so they are only
            // detached. Every other screen is a one-off and is freed here.
            if (_screen != (Node)_menu && _screen != (Node)_game)
                _screen.QueueFree();
        }
        AddChild(_screen = screen);
        UpdateMusic();
    }

    /// <summary>The menu music (MDATA.300): on while a menu is up, off once a
    /// game is running, restarting at the track's end; a missing track is a
    /// warning.</summary>
    private void UpdateMusic()
    {
        // Music plays only with no game running and only on the menu-type screens. A movie or the
        // Options opened from a game stops it.
        bool on = _game == null && FrontSettings.MusicOn
            && (_screen is MainMenu or OptionsScreen or ModsScreen);
        if (!on) { _music.Stop(); return; }
        // The music is not restarted while it is already playing, so moving between menu screens
        // keeps it going.
        if (_music.Playing) return;
        try
        {
            // The track is read once and then kept on the player. A file that cannot be read
            // leaves Stream null, so the read is tried again next time.
            _music.Stream ??= AudioStreamWav.LoadFromBuffer(
                System.IO.File.ReadAllBytes(System.IO.Path.Combine(GameDir, "MDATA", "MDATA.300")));
            _music.Play();
        }
        catch (System.IO.IOException e) { GD.PushWarning("menu music: " + e.Message); }
    }

    /// <summary>Plays a movie file, then calls <c>next</c>; the screen is
    /// freed in between, so its sound and unfinished buffering stop.</summary>
    private void Movie(string file, Action next) =>
        Show(new MoviePlayer { File = file, Finished = () => Callable.From(next).CallDeferred() });

    private void Menu()
    {
        _menu ??= new MainMenu
        {
            Start = StartGame,
            Load = () => Options(),
            Exit = Quit,
            Credits = () => Movie("MDATA.005", Menu),
        };
        // The mods button sits at the menu's bottom-left.
        if (_menu.GetNodeOrNull("Mods") == null)
        {
            var b = new Button { Name = "Mods", Text = "Mods", Position = new Vector2(4, 454),
                Size = new Vector2(56, 22) };
            // The button is added once. The menu is kept across calls to Menu and only rebuilt
            // after a game ends.
            b.Pressed += Mods;
            _menu.AddChild(b);
        }
        Show(_menu);
        if (_demo == "")
            return;
        // The demo runs once. _demo is cleared before any clicks, so a Menu call reached from them
        // does not replay it.
        string demo = _demo;
        _demo = "";
        foreach (string id in (System.Environment.GetEnvironmentVariable("OPENSWR_DEMO_PRESS")
                               ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries))
            _menu.Controls[System.Convert.ToInt32(id.Trim(), 16)].Click();
        if (demo == "options")
            _menu.Controls[104].Click();
        if (demo == "mods")
            Mods();
        if (demo is "start" or "ingame")
            _menu.Controls[102].Click();
        if (demo == "ingame")
            Callable.From(() => Options()).CallDeferred(); // after the Show
    }

    /// <summary>Starts a new game on a fresh screen, after the chosen side's
    /// movie unless movies are skipped.</summary>
    private void StartGame(GameSettings settings)
    {
        var screen = NewMainScreen();
        screen.Settings = settings;
        if (_skipMovies)
        {
            Enter(screen);
            return;
        }
        string movie = settings.PlayerSide == OpenSWR.Sim.Owner.Alliance ? "MDATA.003" : "MDATA.004";
        Movie(movie, () => Enter(screen));
    }

    private MainScreen NewMainScreen()
    {
        var screen = GD.Load<PackedScene>("res://MainScreen.tscn").Instantiate<MainScreen>();
        screen.GameDir = GameDir;
        screen.OptionsRequested = () => Options();
        screen.GameEnded = movie =>
        {
            Callable.From(() =>
            {
                // Take the game out of _game before Menu and Movie run, so that UpdateMusic and
                // Show treat this as menu time. Free it last, after it has been detached. The menu
                // is also thrown away so that a new one is built after the end movie.
                var gone = _game;
                _game = null;
                _menu?.QueueFree();
                _menu = null;
                Movie(movie, Menu);
                gone?.QueueFree();
            }).CallDeferred();
        };
        return screen;
    }

    private void Enter(MainScreen screen)
    {
        // If the same screen is entered twice, it must not be freed. Any other previous game is
        // replaced.
        if (_game != screen)
            _game?.QueueFree();
        _game = screen;
        Show(screen);
    }

    private void Options()
    {
        // These fields are all read from the game at the moment Options opens. With no game, Side
        // falls back to the Alliance.
        var options = new OptionsScreen { InGame = _game?.Game != null, FromTactical = _game?.InTactical ?? false, Side = _game?.Game?.Settings.PlayerSide ?? OpenSWR.Sim.Owner.Alliance,
            Save = path => _game.SaveTo(path) ? _game.Game.Settings.PlayerSide : (Owner?)null,
            Load = LoadGame,
            Restart = () => { var gone = _game; _game = null; Menu(); gone?.QueueFree(); },
            Return = () => Show(_game),
            Exit = Quit,
            MusicChanged = () => { UpdateMusic(); _game?.MusicSwitched(); },
        };
        Show(options);
        // Demo-only: press controls after the Show, the way the menu's do.
        foreach (string id in (System.Environment.GetEnvironmentVariable("OPENSWR_DEMO_OPTIONS")
                                ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries))
            options.Controls[System.Convert.ToInt32(id.Trim(), 16)].Click();
        // The options presses are a one-time thing, so later Options screens open untouched.
        System.Environment.SetEnvironmentVariable("OPENSWR_DEMO_OPTIONS", null);
    }

    /// <summary>The Options's Load. A running game loads in place; the menu
    /// loads into a fresh screen.</summary>
    private void LoadGame(string path)
    {
        if (_game != null)
        {
            // If the load fails, the Options screen stays up.
            if (_game.LoadFrom(path)) Show(_game);
            return;
        }
        var screen = NewMainScreen();
        // A fresh screen only records the path here and is then entered without a side movie.
        screen.LoadPath = path;
        Enter(screen);
    }

    private void Quit() => Assets.Confirm(this, Assets.Dialog(4610), () => GetTree().Quit());
}

/// <summary>The port's user settings (settings.cfg in user://, not a game
/// file).</summary>
public static class FrontSettings
{
    private const string Path = "user://settings.cfg";

    public static int MusicVolume { get; set; }
    public static int Volume { get; set; }
    /// <summary>The Options' music switch.</summary>
    public static bool MusicOn { get; set; } = true;
    /// <summary>
    /// Every display option starts on until Load reads it.
    /// </summary>
    private static readonly Dictionary<DisplayOption, bool> Displays =
        Enum.GetValues<DisplayOption>().ToDictionary(o => o, _ => true);

    public static bool Display(DisplayOption option) => Displays[option];
    public static void SetDisplay(DisplayOption option, bool on) => Displays[option] = on;
    /// <summary>The port's settings.cfg key for a display option.</summary>
    private static string DisplayKey(DisplayOption option) => "display_" + option.ToString().ToLowerInvariant();

    /// <summary>The window resolutions offered, all at the game's 4:3.</summary>
    public static readonly Vector2I[] Resolutions =
    {
        new(640, 480), new(800, 600), new(1024, 768), new(1280, 960), new(1600, 1200),
        new(1920, 1440), new(2560, 1920),
    };
    /// <summary>The window size in windowed mode.</summary>
    public static Vector2I Resolution { get; set; } = new(1280, 960);
    public static bool Fullscreen { get; set; }
    public static ComputerOpponent Opponent { get; set; }
    /// <summary>The computer opponent's comms chatter.</summary>
    public static bool ComputerChat { get; set; } = true;

    public static void Load()
    {
        var cf = new ConfigFile();
        // A missing or unreadable file leaves the ConfigFile empty, so every GetValue below
        // returns its default.
        cf.Load(Path);
        MusicVolume = (int)cf.GetValue("options", "music_volume", 0);
        Volume = (int)cf.GetValue("options", "volume", 0);
        MusicOn = (bool)cf.GetValue("options", "music_on", true);
        foreach (var option in Enum.GetValues<DisplayOption>())
            Displays[option] = (bool)cf.GetValue("options", DisplayKey(option), true);
        Resolution = (Vector2I)cf.GetValue("display", "resolution", Resolution);
        Fullscreen = (bool)cf.GetValue("display", "fullscreen", false);
        // Only a stored 1 means OpenSWR, and any other number falls back to Original. Save writes
        // the enum's int, so the two stay in step only while OpenSWR casts to 1.
        Opponent = (int)cf.GetValue("options", "computer_opponent", 0) == 1
            ? ComputerOpponent.OpenSWR : ComputerOpponent.Original;
        ComputerChat = (bool)cf.GetValue("options", "computer_chat", true);
        Apply();
    }

    /// <summary>Saves the port's user settings to the port's own
    /// settings.cfg in user://; nothing is written when there is no settings
    /// file to write to.</summary>
    public static void Save()
    {
        var cf = GameFiles.SettingsToWrite();
        // When there is no file to write to, nothing is saved and the settings stay in memory
        // only.
        if (cf == null) return;
        cf.SetValue("options", "music_volume", MusicVolume);
        cf.SetValue("options", "volume", Volume);
        cf.SetValue("options", "music_on", MusicOn);
        foreach (var option in Enum.GetValues<DisplayOption>())
            cf.SetValue("options", DisplayKey(option), Displays[option]);
        // Forget the removed Checkbox-list key left in older files.
        if (cf.HasSectionKey("options", "display_opts"))
            cf.EraseSectionKey("options", "display_opts");
        cf.SetValue("display", "resolution", Resolution);
        cf.SetValue("display", "fullscreen", Fullscreen);
        cf.SetValue("options", "computer_opponent", (int)Opponent);
        cf.SetValue("options", "computer_chat", ComputerChat);
        cf.Save(Path);
    }

    public static void Apply()
    {
        SetBus("Music", MusicVolume);
        SetBus("Sound", Volume);
    }

    /// <summary>Applies the window settings to one window (the game's own
    /// window, or a sub-window opened the way it does).</summary>
    public static void ApplyWindow(Window window)
    {
        // Windowed size = the chosen resolution, capped by the display's
        // usable area so the title bar fits too; fullscreen, the display
        // itself.
        window.ContentScaleAspect = Window.ContentScaleAspectEnum.Keep;
        if (Fullscreen)
        {
            window.Mode = Window.ModeEnum.Fullscreen;
            return;
        }
        window.Mode = Window.ModeEnum.Windowed;
        var screen = DisplayServer.ScreenGetUsableRect(window.CurrentScreen).Size;
        // A usable rect of zero size means the display could not be queried. In that case the
        // chosen resolution is used uncapped instead of shrinking the window to nothing.
        window.Size = screen.X > 0 && screen.Y > 0 ? Resolution.Min(screen) : Resolution;
        window.MoveToCenter();
    }

    private static void SetBus(string name, int attenuation)
    {
        int index = AudioServer.GetBusIndex(name);
        if (index < 0)
        {
            AudioServer.AddBus();
            index = AudioServer.BusCount - 1;
            AudioServer.SetBusName(index, name);
        }
        // Attenuation is kept in hundredths of a dB, so -2000 sets the bus to -20 dB and the floor
        // of -9600 is -96 dB.
        AudioServer.SetBusVolumeDb(index, attenuation / 100f);
        // Mute at the floor as well, because -96 dB is only quiet and not silent, and slider 0
        // must give silence.
        AudioServer.SetBusMute(index, attenuation <= -9600);
    }

    /// <summary>Attenuation: 0..−96 dB, the volumes slider is 0..100.</summary>
    public static int ToAttenuation(int v) => v > 0 ? (int)(2000 * Math.Log10(v / 100.0)) : -9600;

    /// <summary>The attenuation's number on the slider: the slider runs from
    /// 0% up to its maximum on a logarithmic scale, −20 dB = 10%.</summary>
    public static int ToSlider(int a) => a >= -9600 ? (int)Math.Round(100 * Math.Pow(10, a / 2000.0)) : 0;
}

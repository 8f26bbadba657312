/*
 * Runs the main screen's session: showing a side's frame, starting, saving and loading a game,
 * setting up controllers, routing unhandled input, and a set of demo hooks driven mostly by
 * OPENSWR_DEMO_* environment variables. StartGame and LoadFrom follow the same order:
 * AttachControllers runs on the new GameState before _game is replaced, then AttachAdvisor,
 * PickMusic, a fresh Messages log and rebinding of the map. LoadFrom changes frame through
 * ShowSide with start false, so it never begins a second game. AttachControllers also drops the
 * battle, movie and strike UI state, so none of it carries over between games. _UnhandledInput
 * hands each event to the first layer that claims it: zoom, movie or tactical view, strike window,
 * open window, menu, targeting, accelerators, then plain keys and clicks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using Godot;
using Environment = System.Environment;
using FileAccess = Godot.FileAccess;
using MessageText = OpenSWR.Sim.MessageText;

/// <summary>The main game screen.</summary>
public partial class MainScreen : Node2D
{
    /// <summary>
    /// Switches the screen to a side's frame and, unless start is false, begins a new game on it.
    /// </summary>
    private void ShowSide(int side, bool start = true)
    {
        _side = side;
        var (texture, area) = Frame(Frames[side].id);
        _frame.Texture = texture;
        // Stretches the frame texture to the logical screen size; a texture half the logical size
        // in each direction gets a scale of 2.
        _frame.Scale = LogicalSize / texture.GetSize();
        _clip.Position = area.Position;
        _clip.Size = area.Size;
        _map.Position = Frames[side].at - _clip.Position;
        // LoadFrom keeps this filter when the saved FilterMode is also 128 and sets the saved one
        // otherwise.
        SetFilter(128);
        BuildFrame();
        if (start) StartGame();
    }

    /// <summary>Starts the game down a new settings record, on the side this window shows</summary>
    void StartGame(GameSettings settings = null)
    {
        // TryParse leaves demoSeed at 0 when the variable is unset or not a number, so a random
        // seed from 1 to 0x7ffffffe is drawn; any positive value repeats the same galaxy.
        int.TryParse(Environment.GetEnvironmentVariable("OPENSWR_DEMO_SEED"), out var demoSeed);
        // Without a settings record, frame 0 plays the Alliance and any other frame the Empire, at
        // the current galaxy size.
        settings ??= new GameSettings(
            _side == 0 ? OpenSWR.Sim.Owner.Alliance : OpenSWR.Sim.Owner.Empire, _galaxySize, 1, 0,
            demoSeed > 0 ? demoSeed : GD.RandRange(1, 0x7ffffffe),
            false, FrontSettings.Opponent);
        // Side and seed come from the settings, so a record passed in decides the player's side
        // for the log and map, not the frame shown.
        var (side, seed) = (settings.PlayerSide, settings.Seed);
        _galaxySize = settings.GalaxySize;
        var game = NewGame.Create(settings, _definitions);
        // Controllers are attached, and old battle UI cleared, before _game points at the new
        // state.
        AttachControllers(game);
        _game = game;
        // Clearing the fault lets SaveTo write this game again.
        _fault = null;
        AttachAdvisor(game, true);
        Controller.StartGame(game);
        PickMusic();
        _log = new Messages(game, side, _map.DisplayName, VoicePick);
        LightMessageButtons();
        Only(null);
        Windows.Clear();
        _auto = false;
        // Speed 2 is also the fallback LoadFrom uses for a speed it does not recognise.
        _speed = 2;
        _map.Side = side;
        SendSpeed();
        _message = $"new game, galaxy size {_galaxySize} ({game.Systems.Count} systems), seed {seed}";
        _map.Side = side;
        _map.Selected = null;
        _map.Game = game;
        SetFilter(17, sound: false);
        HideLegend(false);
        _info.Text = Help;
        UpdateStatus();
    }

    /// <summary>Saves the game; the overwrite check is the caller's</summary>
    public bool SaveTo(string file)
    {
        // Reset first so that a successful save leaves it null.
        LastSaveError = null;
        // The game is written to a sibling .tmp file and only moved over the real path once the
        // write is complete.
        string path = ProjectSettings.GlobalizePath(file), temporary = path + ".tmp";
        // A game stopped by an error is refused; the reason goes to the status line and
        // LastSaveError.
        if (_fault != null) { _message = LastSaveError = "the game stopped on an error"; UpdateStatus(); return false; }
        try
        {
            // Creates any missing folders on the path; nothing happens if they already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The windows, their restoration a screen's code, are captured here and
            // reopened by it on loading: the simulation keeps only what it is shown
            _game.Windows.Clear();
            _game.Windows.AddRange(Windows.Snapshot());
            using (var stream = File.Create(temporary))
            using (var gzip = new System.IO.Compression.GZipStream(
                stream, System.IO.Compression.CompressionLevel.Optimal))
                SaveGame.Save(_game, gzip, true);
            // Overwrites any existing save, so a write that fails part way leaves the previous
            // save in place.
            File.Move(temporary, path, true);
            _message = $"saved day {_game.Day} to {file}";
            UpdateStatus();
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _message = "save failed: " + e.Message;
            LastSaveError = e.Message;
            try { File.Delete(temporary); } catch (Exception de) when (de is IOException or UnauthorizedAccessException) { }
        }
        UpdateStatus();
        return false;
    }

    /// <summary>
    /// Static, so the last save's error can be read without the screen instance; null after a
    /// success.
    /// </summary>
    public static string LastSaveError { get; private set; }

    /// <summary>
    /// Loads a save and makes it the running game; returns false, with the reason in the status
    /// line, when the file cannot be read.
    /// </summary>
    public bool LoadFrom(string file)
    {
        string path = ProjectSettings.GlobalizePath(file);
        GameState game;
        try
        {
            using var stream = File.OpenRead(path);
            game = SaveGame.Load(stream, _definitions);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _message = e is FileNotFoundException or DirectoryNotFoundException ?
                "no save at " + file : "load failed: " + e.Message;
            // With no game running the message also goes to the info panel, where it is visible.
            if (_game == null) _info.Text = _message;
            UpdateStatus();
            return false;
        }
        // The filter in use before loading is kept to decide whether switching to the saved filter
        // plays a sound.
        int filter = _filter;
        Only(null);
        Windows.Clear();
        // start: false keeps ShowSide from starting a fresh game over the one just loaded; any
        // side other than the Alliance shows frame 1.
        ShowSide(game.Settings.PlayerSide != OpenSWR.Sim.Owner.Alliance ? 1 : 0, start: false);
        AttachControllers(game);
        _game = game;
        _fault = null;
        AttachAdvisor(game, false);
        PickMusic();
        _galaxySize = game.Settings.GalaxySize;
        _auto = false;
        // Maps the saved day speed back to a speed step: 600 gives 1, 12 gives 3, 4 gives 4,
        // anything else 2.
        _speed = game.Sides[game.Settings.PlayerSide].Speed switch { 12 => 3, 4 => 4, 600 => 1, _ => 2 };
        _log = new Messages(game, game.Settings.PlayerSide, _map.DisplayName, VoicePick);
        LightMessageButtons();
        _map.Side = game.Settings.PlayerSide;
        _map.Selected = null;
        _map.Game = game;
        if (game.FilterMode != 128)
            SetFilter(game.FilterMode, sound: MapFilter.LoadSound(filter, game.FilterMode));
        HideLegend(false);
        // Windows are reopened last, once the map and log already hold the loaded game.
        Windows.Reopen(game.Windows, ReopenWindow);
        _message = $"loaded day {game.Day} from {file}";
        UpdateStatus();
        return true;
    }

    /// <summary>Loads the computer's chat lines; none when the file is missing or unreadable</summary>
    static OpenSWRTaunts LoadTaunts()
    {
        // A missing file gives null after a warning; a parse error does the same, and other
        // exceptions reach the caller.
        if (!FileAccess.FileExists(TauntFile))
        {
            GD.PushWarning(TauntFile + " is missing: the OpenSWR AI sends no chat lines.");
            return null;
        }
        try { return OpenSWRTaunts.Parse(FileAccess.GetFileAsString(TauntFile)); }
        catch (InvalidDataException e)
        {
            GD.PushWarning(TauntFile + ": " + e.Message + " The OpenSWR AI sends no chat lines.");
            return null;
        }
    }

    /// <summary>
    /// Readies a game's controllers and clears every piece of battle and window UI left from the
    /// previous game.
    /// </summary>
    void AttachControllers(GameState game)
    {
        // A game with no controllers, such as a save without them, gets the defaults.
        if (game.Controllers.Count == 0)
            NewGame.Controllers(game);
        // Human players are asked about each battle.
        foreach (var human in game.Controllers.Values.OfType<HumanController>())
            human.AskBattles = true;
        // Battle tracing and the count of reports seen start again from empty.
        game.BattleTrace = [];
        _reportsSeen = 0;
        CloseWindow();
        _events.Clear();
        _movie?.QueueFree();
        _movie = null;
        _waitingStrikes.Clear();
        CloseWait();
        _tactical?.QueueFree();
        _tactical = null;
        EndTargeting();
        _battleUnits = [];
        // Frees each strike window, then empties the list so NewestStrike finds none.
        foreach (var window in _strikeWindows.ToList()) window.QueueFree();
        _strikeWindows.Clear();
        foreach (var computer in game.Controllers.Values.OfType<ComputerController>())
            computer.Strings = _map.Text;
        foreach (var openswr in game.Controllers.Values.OfType<OpenSWRController>())
        {
            openswr.Names = _map.DisplayName;
            // Each OpenSWR controller parses the taunt file itself when computer chat is enabled
            // and gets null otherwise.
            openswr.Taunts = FrontSettings.ComputerChat ? LoadTaunts() : null;
        }
    }

    void CloseWindow()
    {
        if (_window == null) return;
        // The Closed callback is detached first, so freeing the window does not run it.
        _window.Closed = null;
        _window.QueueFree();
        _window = null;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // While a zoom outline plays, all unhandled input is ignored.
        if (_zoom != null) return;
        if (_gameDir == "" || _movie != null || _tactical != null) return;
        // A strike window takes Escape, Enter and the left and right arrows only when no other
        // window is open or focused.
        if (_window == null && NewestStrike != null && Windows.Focused == null &&
            e is InputEventKey { Pressed: true } strikeKey && strikeKey.Keycode is Key.Escape or
            Key.Enter or Key.KpEnter or Key.Left or Key.Right)
        { NewestStrike.HandleKey(strikeKey.Keycode); return; }
        // An open window takes every pressed key and blocks all other input, including mouse
        // clicks.
        if (_window != null) { if (e is InputEventKey { Pressed: true } key) _window.HandleKey(key.Keycode); return; }
        if (_menu != null) { if (e is InputEventKey { Pressed: true } key) _menu.HandleKey(key.Keycode); return; }
        if (_pending is { } && TargetingInput(e)) return;
        if (e is InputEventKey chord && chord.Pressed && (chord.CtrlPressed || chord.AltPressed))
        {
            // A chord that Accelerator returns null for is consumed here.
            if (Accelerator(chord) is null) return;
            // Alt with a digit from 1 to 9 picks a map filter
            if (chord.AltPressed && chord.Keycode is >= Key.Key1 and <= Key.Key9)
            {
                // AltModes is indexed from 0, so Alt+1 picks AltModes[0] and Alt+9 AltModes[8].
                if (_game != null) SetFilter(FilterPicker.AltModes[chord.Keycode - Key.Key1]);
                return;
            }
            // Repeated key events reach window keys but never frame keys.
            if (!WindowKey(chord) && !chord.Echo) FrameKey(chord);
            return;
        }
        if (e is InputEventKey windowKey && windowKey.Pressed && WindowKey(windowKey)) return;
        if (e is InputEventKey frameKey && frameKey.Pressed && !frameKey.Echo && FrameKey(frameKey)) return;
        // A key the research panel handled may have changed the game, so the map is redrawn.
        if (e is InputEventKey { Pressed: true } panelKey && _research.HandleKey(panelKey.Keycode)) { _map.Refresh(); return; }
        switch (e)
        {
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }:
                // A left click inside the map's clip area selects a system; outside it, a click on
                // an advisor area opens the message log.
                var system = _clip.GetGlobalRect().HasPoint(GetViewport().GetMousePosition()) ? _map.SectorSystemAt() : null;
                if (system != null) Click(system);
                else if (_game != null && (AdvisorRect(0).HasPoint(
                             ((InputEventMouse)e).Position) || AdvisorRect(1).HasPoint(((InputEventMouse)e).Position)))
                    OpenMessages(121);
                break;
            // Right clicks act on release and are ignored once the game is over.
            case InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: false } clickRight when _game is { GameOver: false }:
                RightClick(clickRight.Position);
                break;
            case InputEventKey { Pressed: true, Keycode: Key.Escape } when OptionsRequested != null:
                RequestOptions();
                break;
            case InputEventKey { Pressed: true, Keycode: Key.Space }: NextDay(); break;
            // A passes 0 while auto is on and the stored speed otherwise.
            case InputEventKey { Pressed: true, Keycode: Key.A }: SetSpeed(_auto ? 0 : _speed); break;
            case InputEventKey { Pressed: true, Keycode: Key.R } when _game != null: OpenResearch(); break;
            case InputEventKey { Pressed: true, Keycode: Key.S }:
                // Cycles through the frames, and so the sides, starting a new game after
                // confirmation.
                Assets.Confirm(GetNode("Hud"), "Start a new game as the other side?", () => ShowSide((_side + 1) % Frames.Length));
                break;
            case InputEventKey { Pressed: true, Keycode: Key.N }:
                Assets.Confirm(GetNode("Hud"), "Start a new game?", () => StartGame());
                break;
            case InputEventKey { Pressed: true, Keycode: Key.G }:
                Assets.Confirm(GetNode("Hud"), "Change the galaxy size and start a new game?",
                    () => { _galaxySize = _galaxySize % 3 + 1; StartGame(); }); break;
            case InputEventKey { Pressed: true, Keycode: Key.Tab }:
                _map.ShowSectors = !_map.ShowSectors;
                break;
            // A quick save needs a running game; a quick load does not.
            case InputEventKey { Pressed: true, ShiftPressed: true, Keycode: Key.F5 } when _game != null:
                SaveTo(QuickSave); break;
            case InputEventKey { Pressed: true, ShiftPressed: true, Keycode: Key.F9 }:
                LoadFrom(QuickSave); break;
        }
    }

    /// <summary>Demo hooks: all disabled unless an environment variable is set.</summary>
    void DemoBattle(string mode)
    {
        var game = _game;
        var other = _map.Side == OpenSWR.Sim.Owner.Alliance ? OpenSWR.Sim.Owner.Empire : OpenSWR.Sim.Owner.Alliance;
        // Uses the first own fleet holding a usable capital ship.
        Fleet ours = game.Systems.SelectMany(OwnFleets).FirstOrDefault(fleet => fleet.Contents.Any(x => Family.IsCapitalShip(x.Type) && x.Usable));
        // Only the part of mode before the first '+' picks the kind of demo; suffixes such as +1,
        // +3, +msg and +reopen tune it.
        bool strike = mode.Split('+')[0] is "bombard" or "assault" or "strikeunits" or "assaultunits";
        // Strike modes target the first enemy-owned system; others the first system not ours
        // holding a usable enemy fleet.
        var theirs = (strike
            ? game.Systems.FirstOrDefault(system => system.Owner == other)
            : game.Systems.FirstOrDefault(system => system.Owner != _map.Side && system.Contents.Any(o => o is Fleet { Usable: true } && o.Owner == other)));
        if (ours == null || theirs == null) return;
        Move(ours, theirs);
        // Advances up to 100 days, stopping once a window opens or, for strikes, once our fleet
        // has arrived.
        for (int day = 0; day < 100 && _window == null && (!strike ||
             !OwnFleets(theirs).Any()); day++) NextDay();
        if (strike)
        {
            if (_window == null)
            {
                var strikeFleet = OwnFleets(theirs).FirstOrDefault();
                if (strikeFleet != null) Strike(strikeFleet, mode.StartsWith("assault") ? 17 * 32 + 20 : 17 * 32);
            }
            if (mode.Split('+')[0] is "strikeunits" or "assaultunits")
                for (int clicks = mode.EndsWith("+1") ? 1 : mode.EndsWith("+3") ? 3 : 2; clicks-- > 0;)
                    NewestStrike?.HandleKey(Key.Right);
            if (mode.EndsWith("+msg") || mode.EndsWith("+reopen"))
            {
                NewestStrike?.HandleKey(Key.Escape);
                OpenMessages(32 * 4);
                (Windows.Find(WindowAddress.Messages) as MessageWindow)?.DemoDisplay();
                if (mode.EndsWith("+reopen")) NewestStrike?.HandleKey(Key.Escape);
            }
            return;
        }
        if (mode == "startlist") (_window as BattleStartWindow)?.Demo(1);
        if (mode is "start" or "startlist") return;
        if (_window is not BattleStartWindow) return;
        if (mode == "wait") { ShowWait(); return; }
        if (mode == "tactical")
        {
            if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_DEATHSTAR") == "1" && game.HostedBattle is { } at) DemoDeathStar(at);
            (_window as BattleStartWindow).TakeCommand();
            return;
        }
        (_window as BattleStartWindow).Press(false);
        // A zero-length timer delays closing the battle window, or finishing the tactical view,
        // until after this call returns.
        GetTree().CreateTimer(0).Timeout += () => { if (_window != null) CloseWindow(); else if (_tactical != null) FinishTactical(); };
    }

    /// <summary>OPENSWR_DEMO_DEATHSTAR: more ships for both sides' fleets in the battle's system</summary>
    void DemoDeathStar(StarSystem at)
    {
        var game = _game;
        // Finds the first non-empty fleet of that owner in the battle's system.
        Fleet Present(Owner owner) => at.Contents.Concat(at.Contents.OfType<Fleet>())
            .OfType<Fleet>().FirstOrDefault(fleet => fleet.Owner == owner && fleet.Contents.Count > 0);
        // The Empire's extra object goes into its fleet, the Alliance's into the first capital
        // ship of its fleet.
        if (Present(OpenSWR.Sim.Owner.Empire) is { } empire) Objects.Create(game, 0x18000038, OpenSWR.Sim.Owner.Empire, empire, true);
        if (Present(OpenSWR.Sim.Owner.Alliance)?.Contents.FirstOrDefault(ship => Family.IsCapitalShip(ship.Type)) is { } carrier)
            Objects.Create(game, 0x1C00003B, OpenSWR.Sim.Owner.Alliance, carrier, true);
    }

    /// <summary>
    /// Each OPENSWR_DEMO_* variable is checked in turn, so several panels can be opened in one run,
    /// in this order.
    /// </summary>
    void DemoPanels()
    {
        DemoDelegate(false);
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_RESEARCH") == "1") OpenResearch();
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_LOG") == "1") OpenLog();
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_MENU") is { Length: > 0 } menu) DemoMenu(menu);
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_FILTER") is { Length: > 0 } demoFilter)
            DemoFilter(demoFilter);
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_SPEED") == "menu")
            OpenSpeedMenu(SpeedRect.GetCenter());
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_MESSAGES") is { Length: > 0 } demoMessages
            && int.TryParse(demoMessages.Split('+')[0], System.Globalization.NumberStyles.HexNumber, null, out var messages))
        {
            OpenMessages(messages);
            if (demoMessages.EndsWith("+display")) (Windows.Find(WindowAddress.Messages) as MessageWindow)?.DemoDisplay();
        }
        DemoWindows();
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_PRODUCTION") is { Length: > 0 } production) DemoProduction(production);
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_MISSIONWINDOW") is { Length: > 0 } mission) DemoMission(mission);
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_STATUS") is { Length: > 0 } status) DemoStatus(status);
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_ADVISOR") is { Length: > 0 } advisor)
            DemoAdvisor(advisor);
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_MOVIE") is { Length: > 0 } movie
            && uint.TryParse(movie, System.Globalization.NumberStyles.HexNumber, null, out var type))
        {
            var world = _game.Systems.First(s => s.Type == Refs.Coruscant);
            MessageText perspective = type switch
            {
                111 => new MessageText(28873, [MessageArg.Of(OpenSWR.Sim.Owner.Empire), "", _map.DisplayName(world.Definition.Common)]),
                114 => new MessageText(29118, [_map.DisplayName(world.Definition.Common)]),
                115 => new MessageText(29065, []),
                _ => new MessageText(29041, []),
            };
            _events.Enqueue(new GameMessage { Kind = 6, Subject = type,
                Body = [perspective] });
            PlayEvent();
        }
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_ENCY") is { Length: > 0 } ency)
        {
            if (_game is { } game)
            {
                // "entry" with no DemoRef opens the first capital ship the player created; other
                // values open the encyclopedia without an entry.
                GameObject shown = ency == "entry" && !DemoRef.HasValue
                    ? game.Created.First(o => o.Owner == Side && Family.IsCapitalShip(o.Type)) : null;
                OpenEncyclopedia(shown, ency == "entry" ? DemoRef ?? 0 : 0);
            }
        }
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_FINDER") is { Length: > 0 } finder)
        {
            // Maps the finder name to a window; any unknown name opens the planet finder.
            var address = finder switch
            {
                "fleet" or "ships" => WindowAddress.Ships, "troop" => WindowAddress.Troops,
                "personnel" or "specforces" => WindowAddress.SpecialForces, _ => WindowAddress.Planets
            };
            OpenFinder(address);
            if (Windows.Find(address) is FinderWindow opened)
            {
                opened.Demo(finder);
                if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_TYPE") is { Length: > 0 } shipType)
                    opened.DemoType(shipType);
            }
        }
    }

    /// <summary>The research window over the screen, like its buttons do.</summary>
    void OpenResearch()
    {
        // The research panel is opened for the map's side.
        Only(_research);
        _research.Open(_game, _map.Side, _map.DisplayName);
    }

    /// <summary>
    /// Opens the same message log as a click on the advisor.
    /// </summary>
    void OpenLog() { OpenMessages(121); }

    /// <summary>An outline growing from one rectangle to another; the then runs when it ends,
    /// skipped or played out, once</summary>
    internal void Zoom(Rect2 from, Rect2 to, Action then)
    {
        // Truncates each rectangle's position and size to whole pixels.
        Rect2I Whole(Rect2 r) => new((int)r.Position.X, (int)r.Position.Y, (int)r.Size.X, (int)r.Size.Y);
        // Finishing the previous zoom runs its then before this one starts.
        _zoom?.Finish();
        ZoomOutline line = new(Whole(from), Whole(to));
        // _zoom is cleared only if it still holds this line, so a newer zoom started meanwhile is
        // kept.
        line.Then = () => { if (_zoom == line) _zoom = null; then(); };
        // OPENSWR_DEMO_ZOOM, when it parses as a number, sets how long the outline holds.
        if (int.TryParse(Environment.GetEnvironmentVariable("OPENSWR_DEMO_ZOOM"), out var pause)) line.Hold = pause;
        _zoom = line;
        GetNode("Hud").AddChild(line);
    }
}

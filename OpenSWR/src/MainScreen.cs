/*
 * Binds the player's advisor to the running game and turns its scripted actions into sound and
 * animation on the strategy screen. AttachAdvisor loads the side's sprite and briefing modules and
 * action script, then points the advisor's Play, Post, Flush and TopicSource callbacks back at
 * this screen. PlayAction and Build turn script steps into commands for two advisor displays.
 * Commands posted back through PostCommand either end the game or run guided steps that set map
 * filters and titles. The _hooks flag marks a briefing in progress, during which BriefingInput
 * takes Escape and mouse clicks to skip it. AttachAdvisor must run before BuildDisplays,
 * PlayAction or VoicePick, since they read _sprites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Advisor;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using Environment = System.Environment;

public partial class MainScreen : Node2D
{
    public GameSettings? Settings { get; set; }
    public string? LoadPath { get; set; }
    public Action? OptionsRequested { get; set; }
    public Action<string>? GameEnded { get; set; }
    [Export] public int DemoDays { get; set; }
    public GameState? Game => _game;

    private const string Help = "Space: next day   A: run / pause (speed: right click the speed box, Alt+= / Alt+-)   " +
        "Click a system: sector window   Double click an icon: system window   Right click in a window: object menu   Drag: move (Ctrl: confirmed)   " +
        "F1-F7: frame buttons (finders, messages, encyclopedia)   R: research   Alt+W: close windows   Ctrl+Tab: next window   " +
        "N: new game   G: galaxy size   S: side   Shift+F5 / Shift+F9: quick save / load   " +
        "Alt+1-9: map filters   Tab: sectors";
    private const string QuickSave = "user://saves/quick.json";

    private Advisor? _advisor;
    private AdvisorSprites? _sprites;
    private AdvisorSprites? _briefing;
    private AdvisorDisplay? _advMain;
    private AdvisorDisplay? _advSecondary;
    /// <summary>
    /// Set by PlayAction for actions 41 and 74 when a briefing module exists, and by guided step
    /// 12; cleared by Flush, AdviceStep and AttachAdvisor.
    /// </summary>
    private bool _hooks;
    private AudioStreamPlayer? _music;
    private bool _musicOn;
    /// <summary>
    /// Real frame time summed by AdvisorFrame; the advisor's IdleNow reads it in quarter seconds,
    /// so 2.6 s gives 10.
    /// </summary>
    private double _advisorSeconds;
    private bool _endPending;
    private AudioStreamPlayer? _messageSound;
    private AudioStreamPlayer? _messageVoice;
    /// <summary>
    /// Stays -1 until set; 0 selects one branch in LoadTopics, Guided and the secondary rest
    /// sprite, and every other value, -1 included, selects the other.
    /// </summary>
    private int _side = -1;
    private GameDefinitions? _definitions;
    private GalaxyMap? _map;
    private Control? _clip;
    private Sprite2D? _frame;
    private Label? _info;
    private Label? _status;
    private ResearchPanel? _research;
    private Messages? _log;
    private GameState? _game;
    private bool _auto;
    private string _fault = "";
    private double _autoTimer;
    private BattleWindow? _window;
    private MoviePlayer? _movie;
    private int _targetDay;
    private int _reportsSeen;
    private GameMenu? _menu;
    private (int, List<(GameObject, int)>)? _pending;
    private BattleWaitWindow? _wait;
    private TacticalScreen? _tactical;
    private ZoomOutline? _zoom;
    private Control? _title;
    private LegendWindow? _legend;
    private FrontButton? _legendButton;
    private Control? _frameControls;
    private TopBar? _topBar;
    private FrontButton? _gidButton;
    private int? _adviceSpeed;
    private Control? _windowLayer;
    private (GameWindow Window, Vector2 Mouse, TextureRect Bar)? _drag;
    private static List<Accelerator>? _accelerators;

    private const string TauntFile = "res://Data/openswr-taunts.json";
    /// <summary>
    /// Resource whose word list holds, at index 1, the main display's resting bitmap.
    /// </summary>
    private const ushort MainIdle = 403;
    /// <summary>
    /// Command appended to the end of every relay that Build creates.
    /// </summary>
    private const ushort SecondaryEnd = 11575;

    /// <summary>
    /// The advisor already on the human controller is kept (??=), so only its clock, idle source
    /// and callbacks are rebound. The third constructor argument is whether a briefing module
    /// exists for a new game, and null for a loaded one.
    /// </summary>
    private void AttachAdvisor(GameState game, bool newGame)
    {
        Owner side = game.Settings.PlayerSide;
        // Only the Alliance uses the AL modules; every other side gets the EM ones.
        bool alium = side == OpenSWR.Sim.Owner.Alliance;
        _sprites = new AdvisorSprites(new SpriteDll(PeResources.Load(Path.Combine(_gameDir, alium ? "ALSPRITE.DLL" : "EMSPRITE.DLL"))));
        if (DrawLog.On)
        {
            _sprites.Module = alium ? "ALSPRITE.DLL" : "EMSPRITE.DLL";
        }
        string briefing = Path.Combine(_gameDir, alium ? "ALBRIEF.DLL" : "EMBRIEF.DLL");
        // The .bak fallback applies only when the plain file is missing and OPENSWR_DEMO_BRIEFING
        // is exactly "1".
        if (!File.Exists(briefing) && Environment.GetEnvironmentVariable("OPENSWR_DEMO_BRIEFING") == "1" && File.Exists(briefing + ".bak"))
        {
            briefing += ".bak";
        }
        // A null _briefing makes PlayAction skip briefing steps and never turn on the hook for
        // actions 41 and 74.
        _briefing = File.Exists(briefing) ? new AdvisorSprites(new SpriteDll(PeResources.Load(briefing))) : null;
        if (DrawLog.On && _briefing != null)
        {
            _briefing.Module = alium ? "ALBRIEF.DLL" : "EMBRIEF.DLL";
        }
        // ToDictionary throws if two script actions share an Id.
        _script = SptFile.Read(File.ReadAllBytes(Path.Combine(_gameDir, "GData", alium ? "C3POACT.SPT" : "IMP22ACT.SPT"))).ToDictionary(a => a.Id);
        // The cast throws if the player's side is not run by a HumanController.
        var human = (HumanController)game.Controllers[side];
        human.Advisor ??= new Advisor(side, () => game.Clock.Tick, newGame ? _briefing != null : null, game.Settings.Column is 1 or 4);
        _advisor = human.Advisor;
        // Rebound even for a reused advisor, so it reads this game's clock instead of whatever
        // clock it captured before.
        _advisor.Now = () => game.Clock.Tick;
        _advisor.IdleNow = () => (int)(_advisorSeconds * 4);
        _advisor.MessageWindow(false);
        _advisor.Play = PlayAction;
        _advisor.Post = PostCommand;
        _advisor.Flush = () =>
        {
            _advMain?.Flush();
            _advSecondary?.Flush();
            _hooks = false;
        };
        _advisor.TopicSource = LoadTopics;
        _hooks = false;
        BuildDisplays();
    }

    /// <summary>
    /// Frees any earlier displays first, so calling this twice leaves only one pair. Moving both to
    /// index 0 leaves the secondary first and the main second, so both draw beneath every other Hud
    /// child.
    /// </summary>
    private void BuildDisplays()
    {
        _advMain?.QueueFree();
        _advSecondary?.QueueFree();
        // If AttachAdvisor has not run, the Bitmap calls below fail with a NullReferenceException.
        var sprites = _sprites!;
        _advMain = new AdvisorDisplay { Position = AdvisorRect(0).Position };
        _advSecondary = new AdvisorDisplay { Position = AdvisorRect(1).Position };
        Node hud = GetNode("Hud");
        hud.AddChild(_advMain);
        hud.AddChild(_advSecondary);
        hud.MoveChild(_advMain, 0);
        hud.MoveChild(_advSecondary, 0);
        Texture2D mainRest = sprites.Bitmap(sprites.Dll.Words(MainIdle)[1]);
        Texture2D secondRest = sprites.Bitmap(sprites.Dll.Words(_side == 0 ? (ushort)402 : (ushort)401)[1]);
        // Each Idle factory builds a fresh 15-length still of the rest frame; finishing it calls
        // GateOpen for the main display and sets SecondaryIdle to 1 for the secondary one.
        _advMain.Idle = () => new StillCommand(mainRest, 15, () =>
        {
            _advisor?.GateOpen();
        });
        _advSecondary.Idle = () => new StillCommand(secondRest, 15, () =>
        {
            if (_advisor != null) _advisor.SecondaryIdle = 1;
        });
        // The short opening stills show the rest frames at once.
        _advMain.Enqueue(new StillCommand(mainRest, 5));
        _advSecondary.Enqueue(new StillCommand(secondRest, 5));
    }

    /// <summary>
    /// The player is created once, and its Finished event calls this method again, so each finished
    /// track loads a new one from MusicTrack. Track 3, for example, reads MDATA/MDATA.3.
    /// </summary>
    private void PickMusic()
    {
        _musicOn = FrontSettings.MusicOn;
        if (_advisor == null || !_musicOn)
        {
            _music?.Stop();
            return;
        }
        int track = _advisor.MusicTrack();
        if (_music == null)
        {
            _music = new AudioStreamPlayer { Bus = "Music" };
            _music.Finished += PickMusic;
        }
        try
        {
            _music.Stream = AudioStreamWav.LoadFromBuffer(File.ReadAllBytes(Path.Combine(_gameDir, "MDATA", $"MDATA.{track}")));
            // This method never adds the player to a tree. The deferred call attaches it to the
            // scene root, not to this node, so music keeps playing when this screen leaves the
            // tree. Validity and the setting are checked again because either can change before
            // the deferred call runs.
            if (_music.IsInsideTree())
            {
                _music.Play();
            }
            else
            {
                var music = _music;
                Callable.From(() =>
                {
                    if (!GodotObject.IsInstanceValid(music))
                    {
                        return;
                    }
                    if (!music.IsInsideTree())
                    {
                        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(music);
                    }
                    if (FrontSettings.MusicOn)
                    {
                        music.Play();
                    }
                }).CallDeferred();
            }
        }
        catch (IOException e)
        {
            GD.PushWarning("strategy music: " + e.Message);
        }
    }

    /// <summary>
    /// When the screen re-enters the tree, music is stopped if switched off, reloaded if it was off
    /// before or has no stream, and otherwise resumed if paused.
    /// </summary>
    public override void _EnterTree()
    {
        if (_game == null || _advisor == null)
        {
            return;
        }
        if (!FrontSettings.MusicOn)
        {
            _music?.Stop();
        }
        else if (!_musicOn || _music?.Stream == null)
        {
            PickMusic();
        }
        else if (!_music.Playing)
        {
            _music.Play();
        }
        _musicOn = FrontSettings.MusicOn;
    }

    /// <summary>
    /// Only stops the music; turning it back on takes effect the next time _EnterTree runs.
    /// </summary>
    public void MusicSwitched()
    {
        if (!FrontSettings.MusicOn)
        {
            _music?.Stop();
        }
    }

    /// <summary>
    /// The music player lives under the scene root, so it must be freed here or it would outlast
    /// the screen.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationPredelete && _music != null && GodotObject.IsInstanceValid(_music))
        {
            _music.QueueFree();
        }
    }

    /// <summary>
    /// Time is summed even before a game exists; tips due from TipTimer go through the normal
    /// message path.
    /// </summary>
    private void AdvisorFrame(double delta)
    {
        _advisorSeconds += delta;
        if (_game == null || _advisor == null)
        {
            return;
        }
        _advisor.Tick();
        var tips = _advisor.TipTimer(_game);
        if (tips != null && tips.Count > 0)
        {
            MessagesArrived(tips);
        }
    }

    /// <summary>
    /// Maps a sub-window mode to a tip kind, so 16 gives Fleet; any other mode does nothing.
    /// </summary>
    internal void SubWindowTip(int mode)
    {
        AdvisorTip? tip = mode switch
        {
            4 => AdvisorTip.Manufacturing,
            16 => AdvisorTip.Fleet,
            8 => AdvisorTip.Planet,
            64 => AdvisorTip.Missions,
            _ => null,
        };
        if (tip is { } kind && _game != null && _advisor != null)
        {
            MessagesArrived(_advisor.TipTrigger(_game, kind));
        }
    }

    private IReadOnlyList<AdviceTopic> LoadTopics()
    {
        return AdviceTopic.Read(Assets.Module("TEXTSTRA.DLL"), _side == 0);
    }

    /// <summary>
    /// Unknown or disabled actions, and calls made before BuildDisplays, do nothing. Steps the
    /// advisor does not play, or whose resource is missing, are dropped silently.
    /// </summary>
    private void PlayAction(int id)
    {
        if (!_script.TryGetValue((uint)id, out var action) || action.Enabled == 0 || _advMain == null)
        {
            return;
        }
        if ((id == 41 || id == 74) && _briefing != null)
        {
            _hooks = true;
        }
        foreach (var step in action.Steps)
        {
            if (!_advisor!.Plays(step.Commentary))
            {
                continue;
            }
            var sprites = step.Briefing ? _briefing : _sprites;
            if (sprites == null || !sprites.Dll.Has(step.RcId))
            {
                continue;
            }
            var command = sprites.Dll.Command(step.RcId);
            var (p1, p2) = command.Parameters(step);
            // Build passes this callback on only to still commands, so only those steps report
            // their parameters back through Posted.
            var enqueued = Build(sprites, command, () => _advisor.Posted((int)p1, (int)p2));
            if (enqueued != null)
            {
                _advMain.Enqueue(enqueued);
            }
        }
    }

    /// <summary>
    /// Turns one sprite command into a display command, or returns null when its resource is
    /// missing or its type is not handled.
    /// </summary>
    private AdvisorCommand? Build(AdvisorSprites sprites, SpriteCommand cmd, Action? finished = null)
    {
        var dll = sprites.Dll;
        switch (cmd.Type)
        {
            case SpriteCommand.Clip or SpriteCommand.VoiceClip:
                if (!dll.Has(cmd.ResId))
                {
                    return null;
                }
                var clip = dll.Clip(cmd.ResId);
                // A clip whose VoiceModule is 13 takes its voice from the briefing module; any
                // other value uses the main sprites.
                return sprites.Clip(cmd.ResId, clip.VoiceModule == 13 ? _briefing : _sprites);
            case SpriteCommand.Still or SpriteCommand.SecondaryStill:
                return new StillCommand(sprites.Bitmap(dll.Words(cmd.ResId)[0]), 2, finished);
            case 5 or SpriteCommand.Hold:
                var rest = sprites.Bitmap(dll.Words(cmd.ResId)[1]);
                // The duration is W2 when positive and 15 otherwise, so W2 = 0 gives 15 and W2 =
                // 40 gives 40.
                return new StillCommand(rest, cmd.W2 <= 0 ? 15 : cmd.W2);
            case SpriteCommand.Relay:
                var metaphor = dll.Words(cmd.ResId);
                var main = _sprites!;
                // The secondary display shows bitmap 1 of the relay's list, then runs the command
                // named at index 2 and SecondaryEnd, both built from the main sprites. OfType
                // drops any that Build returned as null, and only SecondaryEnd receives done.
                return new RelayCommand(sprites.Bitmap(metaphor[1]), _advSecondary!,
                    done => new[] { Build(main, main.Dll.Command(metaphor[2])), Build(main, main.Dll.Command(SecondaryEnd), done) }.OfType<AdvisorCommand>());
            default:
                return null;
        }
    }

    /// <summary>
    /// 3 ends the game and 2 runs guided step p2; any other p1 is ignored.
    /// </summary>
    private void PostCommand(int p1, int p2)
    {
        if (p1 == 3)
        {
            EndGame();
        }
        else if (p1 == 2)
        {
            Guided(p2);
        }
    }

    private void EndGame()
    {
        // Nothing happens without a game or when the end state has no movie.
        if (_game == null || OpenSWR.Sim.Advisor.EndMovie(OpenSWR.Sim.Advisor.EndState(_game.VictoryState, _map.Side)) is not { } movie)
        {
            return;
        }
        // This assigns as well as tests: while a movie plays, the end is marked pending, and
        // otherwise the flag is cleared and the game ends now.
        if (_endPending = _movie != null)
        {
            return;
        }
        _menu?.Close();
        Windows.Clear();
        foreach (var strike in _strikeWindows.ToList())
        {
            strike.QueueFree();
        }
        _strikeWindows.Clear();
        // Menus and all windows are closed before GameEnded receives the movie name.
        GameEnded?.Invoke(movie);
    }

    private void RequestOptions()
    {
        // Options stay closed while the advisor shows its game-over UI.
        if (_advisor is { GameOverUi: true })
        {
            return;
        }
        OptionsRequested?.Invoke();
    }

    /// <summary>
    /// Picks a filter tile, a title text and a family for step n and side; _side -1 counts as emp.
    /// For example, n = 2 with _side 0 gives tile 19, no title and no type list. Steps 12 and 13
    /// return before the table is used, and an unknown n yields tile 0, which does nothing.
    /// </summary>
    private void Guided(int n)
    {
        bool emp = _side != 0;
        (int Tile, int Text, uint Family) step = n switch
        {
            2 when !emp => (19, 0, 0u),
            18 when !emp => (147, 5666, 289u),
            2 or 18 => (146, 5668, 265u),
            3 when !emp => (147, 5667, 536870917u),
            3 => (147, 5666, 289u),
            8 or 20 when emp => (147, 5666, 289u),
            8 or 20 => (146, 5668, 265u),
            4 when !emp => (146, 5668, 265u),
            4 => (23, 0, 0u),
            7 when !emp => (147, 5669, 805306944u),
            7 => (146, 5671, Refs.Palpatine),
            16 when !emp => (22, 0, 0u),
            16 => (20, 0, 0u),
            19 when !emp => (147, 5670, Refs.Luke),
            19 => (146, 5672, Refs.Vader),
            1 or 11 => (17, 0, 0u),
            14 => (19, 0, 0u),
            5 => (32, 0, 0u),
            6 => (145, 0, 0u),
            9 => (128, 0, 0u),
            15 => (21, 0, 0u),
            17 => (23, 0, 0u),
            _ => (0, 0, 0u),
        };
        if (n == 12)
        {
            _hooks = true;
            return;
        }
        if (n == 13)
        {
            AdviceStep();
            return;
        }
        if (step.Tile != 0)
        {
            // A family of 0 sets no type list. Values up to 0xFFFFFF are used as the type itself.
            // Larger values are looked up as an object ref among created objects and characters,
            // and that object's known star system gives the type index. If the object is not found
            // or is not in a star system, the list is empty.
            int[]? types = step.Family switch
            {
                0 => null,
                <= 0xFFFFFF => [(int)step.Family],
                _ => _game!.Created.Concat<GameObject>(_game!.Characters).FirstOrDefault(o => o.Ref == step.Family) is { } anyRef
                    && OpenSWR.Sim.Knowledge.Location(_game!, anyRef, _map.Side) is StarSystem located
                        ? [(int)new SdRef(located.Type).Index] : [],
            };
            SetFilter(step.Tile, types);
            if (step.Text != 0)
            {
                SetTitle(Assets.Stra(step.Text));
            }
        }
    }

    /// <summary>
    /// Any open advice window is closed first so the new topics open in a fresh one. Briefing
    /// capture ends even when tips are off.
    /// </summary>
    private void AdviceStep()
    {
        var prior = Windows.Find(WindowAddress.Advice);
        if (prior != null)
        {
            Windows.Close(prior, false);
        }
        _hooks = false;
        if (_advisor.TipsOff)
        {
            return;
        }
        MessagesArrived(_advisor!.BuildTopics(_game!));
        OpenMessages(130);
    }

    /// <summary>
    /// Active only while _hooks is set. Escape skips on release and a left or right click skips on
    /// press. Every key event and every left or right button event is consumed, and any other event
    /// passes through.
    /// </summary>
    private bool BriefingInput(InputEvent e)
    {
        if (!_hooks || _advisor == null)
        {
            return false;
        }
        if (e is InputEventKey key)
        {
            if (!key.Pressed && key.Keycode == Key.Escape)
            {
                _advisor.Skip();
            }
        }
        else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right } button)
        {
            if (button.Pressed)
            {
                _advisor.Skip();
            }
        }
        else
        {
            return false;
        }
        GetViewport().SetInputAsHandled();
        return true;
    }

    /// <summary>
    /// Refused orders go to Refused without sound. For accepted ones, list 305 is tried first when
    /// DagobahFirst holds, then the acknowledgement list; a voice of 0 plays nothing.
    /// </summary>
    private void AdvisorOrder(Command command, OrderResult valid)
    {
        if (_advisor == null)
        {
            return;
        }
        if (!valid.Success)
        {
            _advisor.Refused(valid.Category, valid.Code, command, _game!);
            return;
        }
        int voice = Messages.DagobahFirst(command) ? VoicePick(305) : 0;
        if (voice == 0 && Messages.Acknowledgement(command) is { } words and > 0)
        {
            voice = VoicePick(words);
        }
        PlayVoice(voice);
        _advisor.Accepted(command);
    }

    private int VoicePick(int list)
    {
        // Returns 0 when sprites are missing or lack the list; otherwise the advisor's Rand picks
        // the voice, falling back to the shared UI random source.
        return _sprites != null && _sprites.Dll.Has((ushort)list)
            ? OpenSWR.Sim.Advisor.Voice(_sprites.Dll.Words((ushort)list), _advisor?.Rand ?? (n => OpenSWR.Sim.UiRandom.Shared.Rand(n))) : 0;
    }

    internal void PlayVoice(int wave)
    {
        Assets.PlaySound(Voice(wave));
    }

    private AudioStream? Voice(int wave) => wave == 0 ? null : _sprites?.Wave((ushort)wave);

    /// <summary>
    /// Non-human sides are skipped. Each nonzero count plays one sound, and then all three
    /// counters, NeverControlledAlarms included, are reset.
    /// </summary>
    private void UprisingAlarm(GameState game)
    {
        if (game.Controllers.GetValueOrDefault(_map.Side) is not HumanController human)
        {
            return;
        }
        if (human.UprisingAlarms > 0)
        {
            Assets.PlayStrategy(621);
        }
        if (human.AssaultAlarms > 0)
        {
            Assets.PlayStrategy(620);
        }
        human.UprisingAlarms = human.NeverControlledAlarms = human.AssaultAlarms = 0;
    }

    /// A message's sound and voice, each on its own player.
    internal void PlayMessage(GameMessage m)
    {
        // Both players are created once, lazily, as children of this node.
        if (_messageSound == null)
        {
            _messageSound = new AudioStreamPlayer { Bus = "Sound" };
            AddChild(_messageSound);
            _messageVoice = new AudioStreamPlayer { Bus = "Sound" };
            AddChild(_messageVoice);
        }
        // Stopping both first lets a new message cut off the previous one; a message without a
        // sound or voice leaves that player silent.
        _messageSound.Stop();
        _messageVoice.Stop();
        foreach (var (player, stream) in new[]
        {
            (_messageSound, m.Sound != 0 ? Assets.Wave((ushort)m.Sound, "STRATEGY.DLL") : null),
            (_messageVoice, Voice(m.Voice)),
        })
        {
            if (stream != null)
            {
                player.Stream = stream;
                player.Play();
            }
        }
    }

    /// <summary>
    /// With no command from HelperPick, the status message is just cleared.
    /// </summary>
    private void HelperTarget(GameObject target)
    {
        var game = _game!;
        if (_advisor?.HelperPick(game, target) is not var (command, next))
        {
            _message = "";
            UpdateStatus();
            return;
        }
        var valid = Orders.Validate(game, command);
        if (!valid.Success)
        {
            _advisor!.Refused(valid.Category, valid.Code, command, game);
            // Category and code are shown in hex, so category 26 and code 3 read "(1A, 3)".
            _message = $"{RowLabel(command.Type)}: refused ({valid.Category:X}, {valid.Code:X})";
            UpdateStatus();
            return;
        }
        Orders.Submit(game, command);
        // Dispatches queued clock events until none is left, so the order's effects are visible
        // before the refresh.
        while (game.Clock.DispatchOne(game, true))
        {
        }
        _map.Refresh();
        Windows.Refresh();
        _advisor!.Watch(next);
        OpenProduction(next);
        _message = "";
        UpdateStatus();
    }

    /// <summary>
    /// OPENSWR_DEMO_DELEGATE set to 115, 116 or both toggles 277, 278 or both and starts a command
    /// trace. The stop call lists the player's dispatched commands of type 528, 530 or 532 and then
    /// jumps to the last one's manufacturing manager.
    /// </summary>
    private void DemoDelegate(bool start)
    {
        if (_advisor == null || _game == null || Environment.GetEnvironmentVariable("OPENSWR_DEMO_DELEGATE") is not { Length: > 0 } which)
        {
            return;
        }
        if (start)
        {
            if (which is "115" or "both")
            {
                _advisor.Toggle(277);
            }
            if (which is "116" or "both")
            {
                _advisor.Toggle(278);
            }
            _game.Clock.CommandTrace = [];
            return;
        }
        var ran = _game.Clock.CommandTrace!.Where(c =>
            c.Side == _map.Side && c.Sequence != 0 && c.Type is 528 or 530 or 532).ToList();
        // Shows the count and the last six commands as hex type and target ref, followed by the
        // argument ref or the first field.
        _message = $"delegated {ran.Count}: " + string.Join(", ", ran.TakeLast(6).Select(c =>
            $"{c.Type:X} {c.Targets[0].Item1.Ref:X8}" + (c.ArgRef != null ? $">{c.ArgRef.Ref:X8}" : $" {c.Fields[0]:X8}")));
        UpdateStatus();
        if (ran.LastOrDefault()?.Targets[0].Item1 is ManufacturingManager manager)
        {
            GoTo(manager);
        }
    }

    /// Diagnostic hooks for the advisor windows.
    private void DemoAdvisor(string mode)
    {
        if (_advisor == null || _game == null)
        {
            return;
        }
        // Submits two identical 0x240 commands with three zero fields, one after the other.
        if (mode == "refuse")
        {
            var tooMany = new Command(0x240, _map.Side) { Fields = new uint[3] };
            Submit(tooMany);
            Submit(new Command(0x240, _map.Side) { Fields = new uint[3] });
        }
        else if (mode == "idle")
        {
            _advisor.MessageCode(4);
        }
        else if (mode == "tips")
        {
            // Toggles 286 only when tips are off, so this mode only turns them on.
            if (_advisor.TipsOff)
            {
                _advisor.Toggle(286);
            }
        }
        else if (mode == "menu")
        {
            OpenAdvisorMenu(AdvisorRect(0).GetCenter(), true);
        }
        else if (mode == "build")
        {
            // Issues advisor command 272, then aims it at the system of the first own fleet found,
            // ending any earlier targeting first.
            AdvisorCommand(272);
            if (_game.Systems.SelectMany(OwnFleets).FirstOrDefault() is { System: { } system })
            {
                EndTargeting();
                HelperTarget(system);
            }
        }
    }
}

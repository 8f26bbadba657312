/*
 * Loads one side's sprite library, action script and background from the game directory found by
 * GameFiles.Locate, then lets keys step through the actions and play them on the main advisor
 * display. LoadSide replaces _dll, _sprites and _actions together, and every handler reads them.
 * Nothing reacts to input until _gameDir is set. Play turns each non-briefing step into a command
 * through Build and queues it on _main. Relay commands show a bitmap on _secondary and build their
 * follow-up commands only when that display asks for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Advisor;
using OpenSWR.Data.Dat;

/// <summary>Local inspector for advisor .SPT actions.</summary>
public partial class AdvisorTest : Node2D
{
  private const string Help = "Left/Right: action   Enter: play   S: switch side";
  private const ushort IdleHold = 403;
  private const ushort IdleTicks = 15;
  private const ushort SecondaryEnd = 11575;
  private static readonly Vector2 LogicalSize = new(640, 480);
  private static readonly Vector2 MainAt = new(541, 337);
  private static readonly Vector2 SecondaryAt = new(316, 411);
  private static readonly (string Name, string Rcd, string Dll, ushort Frame)[] Sides =
  [
    ("Alliance", "C3POACT.SPT", "ALSPRITE.DLL", 900),
    ("Empire", "IMP22ACT.SPT", "EMSPRITE.DLL", 901),
  ];
  private int _side;
  private int _action;
  private List<SptAction> _actions = [];
  private SpriteDll _dll;
  private AdvisorSprites _sprites;
  private AdvisorDisplay _main;
  private AdvisorDisplay _secondary;
  private Sprite2D _frame;
  private Label _info;
  [Export]
  public string GameDir { get; set; } = "";
  [Export]
  public int AutoPlay { get; set; }
  private string _gameDir = "";

  public AdvisorTest()
  {
    AddChild(new Sprite2D { Name = "Frame", Centered = false });
    AddChild(new AdvisorDisplay { Name = "Main" });
    AddChild(new AdvisorDisplay { Name = "Secondary" });
    var hud = new CanvasLayer { Name = "Hud" };
    hud.AddChild(new Label { Name = "Info" });
    AddChild(hud);
  }

  public override void _Ready()
  {
    _frame = GetNode<Sprite2D>("Frame");
    _main = GetNode<AdvisorDisplay>("Main");
    _secondary = GetNode<AdvisorDisplay>("Secondary");
    _info = GetNode<Label>("Hud/Info");
    _main.Position = MainAt;
    _secondary.Position = SecondaryAt;
    // The lambda reads _dll when it runs rather than when it is assigned, so after a side switch
    // it uses the new library. It takes word 1 of the IdleHold words resource.
    _main.Idle = () => new StillCommand(Bitmap(_dll.Words(IdleHold)[1]), IdleTicks);
    // In the located callback, side 0 is always loaded first. AutoPlay counts from 1: a value of 3
    // selects action index 2 and plays it at once, and 0 only loads.
    GameFiles.Locate(
      this,
      GameDir,
      dir =>
      {
        _gameDir = dir;
        LoadSide(0);
        if (AutoPlay > 0)
        {
          _action = AutoPlay - 1;
          UpdateInfo();
          Play(_actions[_action]);
        }
      },
      status => _info.Text = status
    );
  }

  private void LoadSide(int side)
  {
    _side = side;
    (string name, string rcd, string dll, ushort frame) = Sides[side];
    // _dll must be loaded before _sprites, which is built from it, and before UpdateInfo, which
    // looks up commands in it.
    _dll = new SpriteDll(PeResources.Load(Path.Combine(_gameDir, dll)));
    _sprites = new AdvisorSprites(_dll);
    _actions = SptFile.Read(File.ReadAllBytes(Path.Combine(_gameDir, "GData", rcd)));
    var background = ImageTexture.CreateFromImage(
      GameFiles.LoadBitmap(_gameDir, "STRATEGY.DLL", frame)
    );
    _frame.Texture = background;
    // Stretches the background to 640x480 whatever its bitmap size; a 320x240 bitmap gets a scale
    // of (2, 2).
    _frame.Scale = LogicalSize / background.GetSize();
    // The new side's action list may be shorter, so the index is reset to keep it in range.
    _action = 0;
    UpdateInfo();
  }

  public override void _UnhandledInput(InputEvent e)
  {
    // Until the directory is located _actions is empty, and the modulo steps below would divide by
    // zero.
    if (_gameDir == "" || e is not (InputEventKey { Pressed: true } key))
      return;
    switch (key.Keycode)
    {
      case Key.Right:
        _action = (_action + 1) % _actions.Count;
        UpdateInfo();
        break;
      case Key.Left:
        // Adding Count before subtracting keeps the left operand non-negative: from 0 with 5
        // actions, (0 + 5 - 1) % 5 = 4 wraps to the last action.
        _action = (_action + _actions.Count - 1) % _actions.Count;
        UpdateInfo();
        break;
      case Key.Enter or Key.KpEnter:
        Play(_actions[_action]);
        break;
      case Key.S:
        LoadSide((_side + 1) % Sides.Length);
        break;
    }
  }

  private void UpdateInfo()
  {
    var action = _actions[_action];
    var commands = string.Join(
      " | ",
      action.Steps.Select(step =>
        step.Briefing ? $"briefing {step.RcId}" : $"{step.RcId}: type {_dll.Command(step.RcId).Type}"
      )
    );
    _info.Text =
      $"{Sides[_side].Name} action {action.Id}/{_actions.Count}: {commands}   {Help}";
  }

  private void Play(SptAction action)
  {
    foreach (var step in action.Steps)
    {
      // Briefing steps are only listed in the info line, never played.
      if (step.Briefing)
        continue;
      SpriteCommand command = _dll.Command(step.RcId);
      (uint p1, uint p2) = command.Parameters(step);
      AdvisorCommand item = Build(
        command,
        () => _info.Text = $"Post-action command ({p1}, {p2})   {Help}"
      );
      // Step types that Build does not handle come back null and are dropped.
      if (item is not null)
        _main.Enqueue(item);
    }
  }

  private AdvisorCommand Build(SpriteCommand command, Action finished = null) =>
    command.Type switch
    {
      SpriteCommand.Clip or SpriteCommand.VoiceClip => Clip(command.ResId),
      SpriteCommand.Still or SpriteCommand.SecondaryStill => new StillCommand(Bitmap(_dll.Words(command.ResId)[0]), 2, finished),
      SpriteCommand.Relay => Relay(_dll.Words(command.ResId)),
      _ => null,
    };

  /// <summary>
  /// words[1] is the bitmap handed to the relay. The follow-up is the command named by words[2],
  /// then the SecondaryEnd command, which receives done. OfType drops any that Build returned as
  /// null, and done is lost unless SecondaryEnd is a still command.
  /// </summary>
  private AdvisorCommand Relay(ushort[] words) =>
    new RelayCommand(
      Bitmap(words[1]),
      _secondary,
      done => new[] { Build(_dll.Command(words[2])), Build(_dll.Command(SecondaryEnd), done) }.OfType<AdvisorCommand>()
    );

  private ClipCommand Clip(ushort rcId) => _sprites.Clip(rcId, _sprites);

  private Texture2D Bitmap(ushort id) => _sprites.Bitmap(id);
}

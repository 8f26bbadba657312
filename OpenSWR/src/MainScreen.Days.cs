using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using OpenSWR.Sim.Ai;
using Environment = System.Environment;

public partial class MainScreen : Node2D
{
  /// <summary>
  /// The demo harness takes the day count and the battle demo from environment variables.
  /// </summary>
  public override void _Ready()
  {
    // An explicit day count wins; the battle and tactical demos only need one day so the battle
    // comes up.
    if (DemoDays == 0 && int.TryParse(Environment.GetEnvironmentVariable("OPENSWR_DEMO_DAYS"), out var days))
      DemoDays = days;
    if (DemoDays == 0 && Environment.GetEnvironmentVariable("OPENSWR_DEMO_BATTLE") is { Length: > 0 })
      DemoDays = 1;
    if (DemoDays == 0 && Environment.GetEnvironmentVariable("OPENSWR_DEMO_TACTICAL") is { Length: > 0 })
      DemoDays = 1;

    _map = GetNode<GalaxyMap>("Clip/Map");
    _clip = GetNode<Control>("Clip");
    _frame = GetNode<Sprite2D>("Frame");
    _info = GetNode<Label>("Hud/Info");
    _status = GetNode<Label>("Hud/Status");
    _title = new Control { Size = LogicalSize, MouseFilter = Control.MouseFilterEnum.Ignore };
    _title.Draw += DrawFilterTitle;
    GetNode("Hud").AddChild(_title);
    BuildWindowLayer();
    _research = new ResearchPanel { Position = new Vector2(372, 40), Size = new Vector2(264, 356) };
    GetNode("Hud").AddChild(_research);
    _map.HoverChanged += () => _info.Text = _map.HoverText ?? Help;
    // The map counts as covered while a window or the visible legend
    // lies under the pointer.
    _map.Covered = () =>
    {
      var pointer = GetViewport().GetMousePosition();
      return Windows.WindowAt(pointer) is not null
        || (_legend is { Visible: true } && _legend.GetGlobalRect().HasPoint(pointer));
    };
    GameFiles.Locate(this, GameDir, li, status => _info.Text = status);
  }

  /// <summary>Auto mode: one day at a time on a timer.</summary>
  public override void _Process(double delta)
  {
    if (_auto && _game is not null && _window is null)
    {
      _autoTimer += delta;
      if (_autoTimer >= DayInterval)
      {
        _autoTimer = 0;
        NextDay();
      }
    }
    AdvisorFrame(delta);
  }

  private void NextDay()
  {
    if (_game is null || _game.GameOver || _window is not null || _tactical is not null || _fault is not null)
      return;
    _targetDay = _game.Day + 1;
    Run();
  }

  /// <summary>
  /// Advance until the target day, or until the player must act: a battle report to
  /// review, a battle request to answer, a tactical battle, the game end.
  /// </summary>
  private void Run()
  {
    var game = _game;
    while (true)
    {
      // Each report in BattleTrace opens once; _reportsSeen counts the ones shown, so a later Run
      // resumes with the next unseen report.
      if (game.BattleTrace.Count > _reportsSeen)
      {
        if (EventFirst())
          return;  // an event movie plays before the report
        OpenReport(game.BattleTrace[_reportsSeen++]);
        return;
      }
      // A hosted battle holds the day loop until the human controller's BattleAnswer is set, so
      // the request reopens on every Run while that answer is still null.
      if (game.HostedBattle is { } host
          && game.Controllers.GetValueOrDefault(_map.Side) is HumanController human
          && human.BattleAnswer is null)
      {
        if (!EventFirst())
          OpenBattleRequest(host);
        return;
      }
      if (game.Tactical is { Done: false } battle)
      {
        if (!MovieBusy)
          OpenTactical(battle);
        return;
      }
      // The target day alone does not end the loop while a battle is still hosted; stepping goes
      // on until the battle resolves or the game ends.
      if ((game.Day >= _targetDay && game.HostedBattle is null) || game.GameOver)
        break;
      try
      {
        game.Clock.Step(game);
      }
      catch (Exception e) when (e is not OutOfMemoryException)
      {
        _fault = e.Message;
        _auto = false;
        GD.PushError(e.ToString());
        Assets.Confirm(GetNode("Hud"),
          "The game hit an error and stopped: " + e.Message + "\nSaving is disabled; load a saved game.", () => { });
        UpdateStatus();
        return;
      }
    }
    if (game.GameOver)
      _auto = false;
    var delivered = Deliver();
    // Only the last two delivered messages make up the status line, joined by "; ".
    _message = string.Join("; ", delivered.TakeLast(2).Select(MessageFormat.Title));
    _map.Refresh();
    _research.Refresh();
    Windows.Refresh();
    UpdateStatus();
    PlayEvent();
  }

  /// <summary>
  /// Plays the next queued event movie.  When the last one has finished, the waiting
  /// strike results open and the day loop resumes.
  /// </summary>
  private void PlayEvent()
  {
    if (_movie is not null || !_events.TryDequeue(out var m))
      return;
    if (!Messages.EventMovies.TryGetValue(m.Subject, out var file))
    {
      // A subject with no movie is skipped by recursion, so each skipped message adds one level to
      // the call depth.
      PlayEvent();  // nothing to play for this subject; the queue may hold more
      return;
    }
    _movie = new MoviePlayer
    {
      File = file,
      Caption = MessageFormat.Body(m),
      Swallow = true,
      Finished = () => Callable.From(() =>
      {
        _movie?.QueueFree();
        _movie = null;
        // A pending game end takes over, and queued movies and any waiting strike results are
        // dropped.
        if (_endPending)
        {
          _events.Clear();
          EndGame();
          return;
        }
        PickMusic();
        PlayEvent();
        // A chained movie keeps strike results waiting; they open only after the last movie in the
        // queue has finished.
        if (MovieBusy)
          return;  // a chained movie is playing now
        var waiting = _waitingStrikes.ToList();
        _waitingStrikes.Clear();
        foreach (var strike in waiting)
          OpenStrike(strike);
        // The day loop resumes only when no battle window or tactical screen has opened from the
        // strike results.
        if (_window is null && _tactical is null && _game is { GameOver: false })
          Run();
      }).CallDeferred(),
    };
    // The music stops while the movie plays.
    _music?.Stop();
    GetNode("Hud").AddChild(_movie);
  }

  /// <summary>
  /// Delivers the messages due and plays their event movie first; true while a movie
  /// plays or waits.
  /// </summary>
  private bool EventFirst()
  {
    Deliver();
    PlayEvent();
    return MovieBusy;
  }

  /// <summary>True while an event movie plays or waits in the queue.</summary>
  private bool MovieBusy => _movie is not null || _events.Count > 0;

  private void Open(BattleWindow window)
  {
    // The wait window shown after a battle start closes once the battle report takes its place.
    if (window is BattleReportWindow)
      CloseWait();
    _window = window;
    window.Closed += () =>
    {
      _window = null;
      _map.Refresh();
      // After the battle start window closes, the wait window shows while the hosted battle
      // resolves in the next Run.
      if (window is not BattleStartWindow)
        Run();
      else
      {
        ShowWait();
        Run();
      }
    };
    GetNode("Hud").AddChild(window);
  }

  private void ShowWait()
  {
    _wait?.QueueFree();
    _wait = new BattleWaitWindow(MapRect, _map.Side == OpenSWR.Sim.Owner.Alliance);
    GetNode("Hud").AddChild(_wait);
  }

  private void CloseWait()
  {
    _wait?.QueueFree();
    _wait = null;
  }

  /// <summary>
  /// A battle is hosted at a system where the human player takes part: the battle start
  /// window asks for his answer.
  /// </summary>
  private void OpenBattleRequest(StarSystem s)
  {
    var game = _game;
    var controller = game.Controllers.GetValueOrDefault(_map.Side);
    if (controller is not HumanController human)
      return;

    // The units are kept so that the later report lists the same targets even if the battle has
    // changed the system's contents.
    _battleUnits = BattleUnits(s);
    _auto = false;
    Open(new BattleStartWindow(game, s, _map.Side, _map.DisplayName,
      BattleEngine.RetreatEnabled(game, s, _map.Side),
      f => human.BattleAnswer = f,
      () =>
      {
        // Taking command answers with zero and hands the battle to the tactical screen.
        human.BattleAnswer = 0.0;
        human.TakeCommand = true;
      }));
    _message = "battle at " + _map.DisplayName(s.Definition.Common);
    UpdateStatus();
  }

  /// <summary>True while the tactical screen is open.</summary>
  internal bool InTactical => _tactical is not null;

  /// <summary>The tactical screen takes over until the battle ends.</summary>
  private void OpenTactical(TacticalBattle battle)
  {
    // Run may reach the tactical branch more than once; a second screen is never created while one
    // is open.
    if (_tactical is not null)
      return;
    _auto = false;
    _music?.Stop();
    _tactical = new TacticalScreen(battle, _definitions)
    {
      OptionsRequested = RequestOptions,
      Finished = () => Callable.From(() =>
      {
        _tactical?.QueueFree();
        _tactical = null;
        Run();
      }).CallDeferred(),
    };
    // Layer 50 draws the tactical screen above the map and the HUD; the layer is freed when the
    // screen leaves the tree.
    var layer = new CanvasLayer { Layer = 50 };
    layer.AddChild(_tactical);
    AddChild(layer);
    _tactical.TreeExiting += layer.QueueFree;
  }

  private void OpenReport(BattleReport report)
  {
    var game = _game;
    var fleet = report.System.Contents.OfType<Fleet>()
      .FirstOrDefault(f => f.Owner == _map.Side && f.Usable);
    // Units saved at the battle request are used once and then cleared; with none saved, the
    // system's present contents are used.
    var units = _battleUnits.Count > 0 ? _battleUnits : BattleUnits(report.System);
    _battleUnits = [];
    Open(new BattleReportWindow(game, report, _map.Side, _map.DisplayName, units,
      s => GoTo(s, true), fleet, f => GoTo(f, false)));
  }

  /// <summary>The objects a player picks battle targets from.</summary>
  private static List<GameObject> BattleUnits(StarSystem s)
  {
    var units = new List<GameObject>(Combat.Units(s));
    // Only characters and special forces of the Alliance or the Empire join the combat units as
    // targets.
    units.AddRange(All(s).Where(o => (o is Character || Family.IsSpecialForce(o.Type)) && o.Usable
      && o.Owner is OpenSWR.Sim.Owner.Alliance or OpenSWR.Sim.Owner.Empire));
    return units;
  }

  private void Strike(Fleet fleet, int type)
  {
    var system = fleet.System;
    if (system is null)
      return;
    var result = Submit(new Command(type, _map.Side) { Targets = [(fleet, 0)], ArgRef = system });
    if (result is not { Success: true })
    {
      _message = $"order refused ({result?.Category:X}, {result?.Code:X})";
      UpdateStatus();
      return;
    }
    Deliver();
    // A movie for the player's own strike plays at once, before any day passes.
    PlayEvent();  // a player's own strike announces itself at once
  }

  /// <summary>Collect the messages the last step announced.</summary>
  private List<GameMessage> Deliver()
  {
    var delivered = _log.Update();
    UprisingAlarm(_game);
    MessagesArrived(delivered);
    // Event movies queue up; one plays at a time.
    foreach (var m in delivered.Where(m => m.Kind == 6))
      _events.Enqueue(m);
    // Strike results open at once, unless a movie is playing or waiting; then they wait for it.
    foreach (var m in delivered.Where(m => m.Kind == 7))
    {
      // A strike result that arrives while a movie plays or waits is held until the movie queue
      // empties.
      if (MovieBusy)
        _waitingStrikes.Add(m);
      else
        OpenStrike(m);
    }
    return delivered;
  }

  private StrikeResultWindow? NewestStrike => _strikeWindows.LastOrDefault();

  /// <summary>
  /// Opens a strike result window.  Given a reopen callback, the older windows give up
  /// theirs so only the newest one returns.
  /// </summary>
  internal void OpenStrike(GameMessage m, Action? reopen = null)
  {
    if (_game is null)
      return;
    // Only the newest window keeps a reopen callback, so closing several windows returns to one
    // place.
    if (reopen is not null)
      foreach (var open in _strikeWindows)
        open.Reopen = null;
    StrikeResultWindow? window = null;
    window = new StrikeResultWindow(_game, _map.DisplayName, _map.Side, m,
      (s, views) =>
      {
        Windows.OpenSector(s.Sector);
        if (views)
        {
          // OpenSector is called again here to get the sector window, whose rect places the system
          // window.
          var sector = Windows.OpenSector(s.Sector);
          var (sx, sy) = ScreenViews.PicturePosition(s);
          OpenSystemWindow(s, 16,
            sector.GetGlobalRect().Position + new Vector2(sx + 37, sy));
        }
      }){ Reopen = reopen };
    window.Closed = () => _strikeWindows.Remove(window);
    _strikeWindows.Add(window);
    GetNode("Hud").AddChild(window);
  }

  private static IEnumerable<GameObject> All(GameObject o)
    => o.Contents.SelectMany(c => All(c).Prepend(c));

  /// <summary>Hides the research panel unless it is the one to keep.</summary>
  private void Only(Control? keep)
  {
    // With keep null, as the demo passes it, the research panel is always hidden.
    if (keep != _research)
      _research.Visible = false;
  }

  private void UpdateStatus()
  {
    if (_game is null) return;
    var mode = _game.GameOver ? $"GAME OVER: {_game.Winner} wins" : _auto ? "auto" : "paused";
    var selected = _map.Selected is { } f
      ? $"   selected: fleet {f.Id:X} at {f.System?.Definition.Common.Index:X} (click a destination)" : "";
    _status.Text = $"{Frames[_side].Item1}   day {_game.Day}   {mode}{selected}   {_message}";
    UpdateTopBar();
  }

  /// <summary>The pieces of the player's own fleet at that system.</summary>
  private List<Fleet> OwnFleets(StarSystem s)
    => s.Contents.OfType<Fleet>()
      .Where(f => f.Owner == _map.Side && f.Usable && f.Contents.Any(x => Family.IsCapitalShip(x.Type)))
      .ToList();

  /// <summary>Clicking a system opens its sector window.</summary>
  private void Click(StarSystem target)
  {
    if (_game is null || _game.GameOver)
      return;
    OpenSectorOf(target);
    UpdateStatus();
  }

  /// <summary>Orders the fleet to the target system.</summary>
  private void Move(Fleet fleet, StarSystem target)
  {
    var result = Submit(new Command(
      513, _map.Side) { Targets = [(fleet, 0)], ArgRef = target });
    _message = result is { Success: true }
      ? $"fleet {fleet.Id:X} en route, ETA day {fleet.Eta}"
      : $"order refused ({result?.Category:X}, {result?.Code:X})";
    UpdateStatus();
  }

  /// <summary>Scripted demo, driven by environment variables.</summary>
  private void Demo()
  {
    var game = _game;
    DemoDelegate(true);
    if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_GAMEOVER") == "1")
    {
      game.VictoryState = game.VictoryState with { EmpireWins = true, GameOver = true };
      _advisor?.StatusMask(game.VictoryState);
      RequestOptions();
      _message = $"game over: {game.Winner} wins, options locked = {_advisor?.GameOverUi}";
      UpdateStatus();
      return;
    }
    if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_BATTLE") is { Length: > 0 } wide)
    {
      DemoBattle(wide);
      return;
    }
    if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_TACTICAL") is { Length: > 0 } tac)
    {
      DemoBattle("tactical");
      GetTree().CreateTimer(0).Timeout += () => _tactical?.Demo(tac);
      return;
    }
    var fleet = game.Systems.SelectMany(OwnFleets).FirstOrDefault();
    var from = fleet?.System;
    if (from is not null)
    {
      var to = game.Systems.Where(s => s.Owner == _map.Side && s != from)
        .MinBy(s => (s.Definition.X - from.Definition.X) * (s.Definition.X - from.Definition.X)
          + (s.Definition.Y - from.Definition.Y) * (s.Definition.Y - from.Definition.Y));
      // With no other own system the fleet is not moved, but the demo days still run.
      if (to is not null)
        Move(fleet, to);
      var depotBuilder = Environment.GetEnvironmentVariable("OPENSWR_DEMO_ADVISOR") == "build"
        ? null : DemoProduction("order");
      if (depotBuilder is not null && to is not null
        && Environment.GetEnvironmentVariable("OPENSWR_DEMO_TARGET") == "1")
        Dispatch(532, [(depotBuilder, 0)], to, false);
      if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_MISSION") == "1")
        DemoMission("send");
      // NextDay returns early while a window, a tactical screen or a movie blocks the loop, so
      // fewer days than DemoDays may pass.
      for (var i = 0; i < DemoDays; i++)
        NextDay();
      if (to is not null)
        _info.Text = _map.DescribeSystem(to);
      if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_FLEETS") == "1"
        && fleet.Contents.FirstOrDefault(x => Family.IsCapitalShip(x.Type)) is { } one)
      {
        Only(null);
        GoTo(one, false);
      }
      DemoPanels();
      return;
    }
    for (var i = 0; i < DemoDays; i++)
      NextDay();
    DemoPanels();
  }
}

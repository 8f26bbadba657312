using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;
using Environment = System.Environment;

public partial class MainScreen : Node2D
{
    /// <summary>The nodes _Ready looks up: the backdrop, the map in its clip, the HUD with its
    /// info and status lines.</summary>
    public MainScreen()
    {
        AddChild(new Sprite2D { Name = "Frame", Centered = false });
        var clip = new Control { Name = "Clip", ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        clip.AddChild(new GalaxyMap { Name = "Map" });
        var hud = new Control { Name = "Hud", Size = LogicalSize, MouseFilter = Control.MouseFilterEnum.Ignore };
        hud.AddChild(new Label { Name = "Info", Position = new Vector2(4, 2), Size = new Vector2(632, 16) });
        hud.AddChild(new Label { Name = "Status", Position = new Vector2(4, 462), Size = new Vector2(632, 16) });
        AddChild(clip);
        AddChild(hud);
    }

    /// <summary>Shows an object where it is: its sector window with its system selected and, for
    /// anything but a system (for a system only with views), the system window of the object's
    /// kind beside the system's picture, with the object selected.</summary>
    internal void GoTo(GameObject o, bool views = false)
    {
        if ((o as StarSystem ?? o.System) is not { } s) return;
        var sector = Windows.OpenSector(s.Sector);
        sector.SelectObject(s);
        if (o is StarSystem && !views) return;
        int mode = o is StarSystem or Fleet || o.Container is Fleet || o.Container?.Container is Fleet ? 16
            : o is ManufacturingManager ? 4 : 8;
        var (sx, sy) = ScreenViews.PicturePosition(s);
        OpenSystemWindow(s, mode, sector.GetGlobalRect().Position + new Vector2(sx + 37, sy))?.SelectObject(o);
    }

    /// <summary>Input before the windows: a briefing's skip (BriefingInput); a drag begun in a window
    /// (BeginDrag) follows the mouse and drops on the left release: the dragged selection moves to the
    /// target under the pointer (a window's move target, else the map's hovered system), managers as
    /// their target (532), with Ctrl through the confirm window.</summary>
    public override void _Input(InputEvent e)
    {
        if (BriefingInput(e) || _drag is not { } drag) return;
        if (e is InputEventMouseMotion motion && drag.Bar != null) drag.Bar.Position = motion.Position - drag.Bar.Size / 2;
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } up) return;
        EndDragImage();
        var over = Windows.WindowAt(up.Position);
        var target = over == null ? _map.HoveredSystem : over.MoveAt(up.Position - over.GetGlobalRect().Position);
        List<(GameObject, int)> selection = GodotObject.IsInstanceValid(drag.Window) ? drag.Window.Selection : [];
        if (target == null || selection.Count == 0) return;
        Dispatch(selection[0].Item1 is ManufacturingManager ? 532 : 513, selection, target, up.CtrlPressed);
    }

    /// <summary>A menu of built rows at a screen point.</summary>
    internal void OpenMenuAt(List<MenuRow> rows, Vector2 at, Action<int> command) =>
        OpenMenu(new GameMenu(rows, at, SideOne, command));

    /// <summary>The status window on an object, or with none on the overview or the objectives;
    /// one already open is replaced.</summary>
    internal void OpenStatus(GameObject? o, bool overview)
    {
        if (_game == null) return;
        _menu?.Close();
        if (Windows.Find(StatusWindow.WindowId) is { } old) Windows.Close(old, false);
        Windows.Open((WindowAddress)StatusWindow.WindowId, () => new StatusWindow(this, o, overview));
    }

    /// <summary>Alt+S: the status of the first object selected in the focused window, or the
    /// overview with none.</summary>
    void StatusKey()
    {
        var o = Windows.Focused?.Selection.FirstOrDefault().Item1;
        OpenStatus(o, o == null);
    }

    /// <summary>The mission window for the selected agents against a target; one already open is
    /// replaced.</summary>
    internal void OpenMission(List<(GameObject Target, int Share)> selection, GameObject target)
    {
        var team = selection.Select(s => s.Target).OfType<Agent>().ToList();
        if (_game == null || team.Count == 0) return;
        _menu?.Close();
        if (Windows.Find(WindowAddress.Mission) is { } old) Windows.Close(old, false);
        Windows.Open(WindowAddress.Mission, () => new MissionWindow(this,
            MissionEligibility.WindowTypes(_game, _map.Side, team, [], target), team, target));
    }

    static bool IsFinder(int kind) => kind is >= WindowAddress.SpecInfo and <= WindowAddress.SocInfo;

    /// <summary>Ends the open tactical battle at once, as its abort does.</summary>
    void FinishTactical() => _tactical?.Demo("abort");

    /// <summary>OPENSWR_DEMO_REF: a definition (hex) for the encyclopedia demo.</summary>
    static uint? DemoRef => uint.TryParse(Environment.GetEnvironmentVariable("OPENSWR_DEMO_REF"),
        System.Globalization.NumberStyles.HexNumber, null, out var r) ? r : null;

    /// <summary>The production window of the player's first live manager that has something to
    /// build: "list" opens its product list, "order" places an order for one of the first product.
    /// Returns the manager.</summary>
    ManufacturingManager? DemoProduction(string mode)
    {
        foreach (var manager in _game.Systems.SelectMany(s => s.Managers).OfType<ManufacturingManager>().Where(m => m.Owner == _map.Side && !m.Destroyed))
        {
            List<(GameObject, int)> selection = [(manager, 0)];
            if (ObjectCommands.Rows(_game, _map.Side, selection).FirstOrDefault(r => r.Id is >= 528 and <= 530 && r.Enabled) is not { Id: > 0 } row) continue;
            Dispatch(row.Id, selection);
            if (Windows.Find(ProductionWindow.WindowId) is not ProductionWindow window) continue;
            if (mode.Contains("list")) window.DemoOpenList();
            if (mode.Contains("order")) window.Demo(0, 1, true);
            return manager;
        }
        return null;
    }

    /// <summary>The mission window for the player's first agent, against its own system: "+"
    /// separated words pick the personnel page, a decoy, the open list, and "send" begins; a hex
    /// word picks the mission family.</summary>
    void DemoMission(string mode)
    {
        if (_game.Created.OfType<Agent>().FirstOrDefault(a => a.Owner == _map.Side && !a.Destroyed && a.System != null) is not { } agent) return;
        OpenMission([(agent, 0)], agent.System);
        if (Windows.Find(WindowAddress.Mission) is not MissionWindow window) return;
        var words = mode.Split('+');
        uint family = words.Select(w => uint.TryParse(w, System.Globalization.NumberStyles.HexNumber, null, out var f) ? f : 0).Max();
        if (words.Contains("list")) window.DemoOpenList();
        window.Demo(words.Contains("personnel"), family, words.Contains("decoy"), words.Contains("send"));
    }

    /// <summary>OPENSWR_DEMO_STATUS: "overview", "objectives", or the status of the player's first
    /// fleet.</summary>
    void DemoStatus(string mode) => OpenStatus(mode is "overview" or "objectives" ? null
        : _game.Systems.SelectMany(OwnFleets).FirstOrDefault(), mode == "overview");

    /// <summary>OPENSWR_DEMO_WINDOWS: the player's first system's windows of the given modes (4,
    /// 8, 16, 64, separated by '+'), beside its sector window.</summary>
    void DemoWindows()
    {
        if (Environment.GetEnvironmentVariable("OPENSWR_DEMO_WINDOWS") is not { Length: > 0 } modes
            || _game?.Systems.FirstOrDefault(s => s.Owner == _map.Side) is not { } system) return;
        GoTo(system);
        foreach (var mode in modes.Split('+'))
            if (int.TryParse(mode, out int m)) OpenSystemWindow(system, m, MapRect.Position);
    }
}

/*
 * Builds and runs the strategy screen's frame around the map: it loads frame bitmaps with their
 * blue key pixels cut out, sets the map filter with its title, legend and picker, lights the
 * message-category buttons, and drives the game speed, the top bar, the keyboard shortcuts and the
 * right-click menus. Frame buttons, function keys and menu rows all end in the same few handlers
 * (FrameCommand, SetFilter, SetSpeed, AdvisorCommand, OpenMessages). Shared fields such as
 * _filter, _speed, _auto, _legend, _legendButton and _menu carry state between these paths. Most
 * handlers do nothing while _game is null.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data;
using OpenSWR.Sim;

public partial class MainScreen : Node2D
{
    /// <summary>A frame bitmap from STRATEGY.DLL with its blue key pixels made transparent, and the
    /// blue region around its middle.</summary>
    (Texture2D Texture, Rect2I Region) Frame(ushort bitmap)
    {
        // Results are cached per bitmap id, so loading and the pixel scan happen once per id.
        if (_frames.TryGetValue(bitmap, out var hit)) return hit;
        var image = GameFiles.LoadBitmap(_gameDir, "STRATEGY.DLL", bitmap);
        // Converting to Rgba8 gives 8-bit channels for IsKey and lets transparent pixels be
        // written back.
        image.Convert(Image.Format.Rgba8);
        // The region is found before keying, because a pixel turned transparent no longer reads as
        // pure blue. The seed is the horizontal middle, one third down: a 640x480 bitmap starts at
        // (320,160).
        var region = BlueRegion(image, new Vector2I(image.GetWidth() / 2, image.GetHeight() / 3));
        // Every pixel that is exactly (0,0,255) becomes fully transparent.
        for (int y = 0; y < image.GetHeight(); y++) for (int x = 0; x < image.GetWidth(); x++)
                if (IsKey(image.GetPixel(x, y))) image.SetPixel(x, y, Colors.Transparent);
        var texture = ImageTexture.CreateFromImage(image);
        DrawLog.Register(texture, "STRATEGY.DLL", bitmap, image.GetSize(), 252, 2);
        _frames[bitmap] = (texture, region);
        return (texture, region);
    }
    /// <summary>
    /// Only an exact match counts, so a pixel of (0,0,254) stays opaque.
    /// </summary>
    static bool IsKey(Color c) => c.R8 == 0 && c.G8 == 0 && c.B8 == 255;
    /// <summary>The blue region: the bitmap's blue flood fill from its start point.</summary>
    static Rect2I BlueRegion(Image image, Vector2I start)
    {
        int width = image.GetWidth(), height = image.GetHeight();
        // Visited flags for each pixel, indexed y * width + x.
        var seen = new bool[width * height];
        // An explicit stack keeps a large region from deepening the call stack. All four
        // neighbours are pushed unchecked, and bounds are tested when they are popped.
        var stack = new Stack<Vector2I>([start]);
        // If the seed itself is not key blue, nothing is marked and the result is a 1x1 rect at
        // the seed.
        var min = start; var max = start;
        while (stack.Count > 0)
        {
            var p = stack.Pop();
            // Out-of-range, already visited and non-key pixels are dropped here.
            if (p.X < 0 || p.Y < 0 || p.X >= width || p.Y >= height || seen[p.Y * width + p.X]
                || !IsKey(image.GetPixelv(p))) continue;
            seen[p.Y * width + p.X] = true;
            min = new Vector2I(Mathf.Min(min.X, p.X), Mathf.Min(min.Y, p.Y));
            max = new Vector2I(Mathf.Max(max.X, p.X), Mathf.Max(max.Y, p.Y));
            stack.Push(p + Vector2I.Right); stack.Push(p + Vector2I.Left);
            stack.Push(p + Vector2I.Down); stack.Push(p + Vector2I.Up);
        }
        // max is inclusive, so one is added: min (10,5) and max (19,14) give a 10x10 rect.
        return new Rect2I(min, max - min + Vector2I.One);
    }
    bool SideOne => _map.Side == OpenSWR.Sim.Owner.Alliance;

    void SetFilter(int mode, IReadOnlyCollection<int> list = null, bool? sound = null)
    {
        // By default a sound plays unless the mode is 128. Reselecting the current mode without a
        // list is also silent: mode 19 with _filter already 19 and list null plays nothing.
        sound ??= mode != 128 && (mode != _filter || list != null);
        // The filter list is kept only for modes 146 and 147 and cleared for every other mode.
        _filter = mode; _map.FilterList = mode is 146 or 147 ? list : null; _map.FilterMode = mode;
        if (sound.Value) Assets.PlayStrategy(601);
        // The gid button stays lit for every mode except 128.
        if (_gidButton != null) _gidButton.Checked = mode != 128;
        if (_game != null) _game.FilterMode = mode;
        // Mode 128, and any mode whose title lookup yields 0, gets an empty title.
        int titleId = mode == 128 ? 0 : FilterTitle(mode);
        SetTitle(titleId == 0 ? "" : Assets.Stra(titleId));
        RebuildLegend(mode);
    }

    /// <summary>The frame's map title.</summary>
    void SetTitle(string text) { _titleText = text; _title.QueueRedraw(); }
    void DrawFilterTitle()
    {
        // An empty title draws nothing.
        if (_titleText == "") return;
        var (x, y, width, height, format) = OpenSWR.Sim.MapFilter.Title(_side == 0, _titleText);
        Assets.DrawText(_title, new Rect2(x, y, width, height), _titleText, 14, UiFrame.SideColour(_side == 0), format);
    }

    /// <summary>The map title string per filter mode.</summary>
    int FilterTitle(int mode) => mode switch
    {
        19 => SideOne ? 5663 : 5664,
        21 => SideOne ? 5664 : 5663,
        20 or 22 => 5665,
        23 => 5673,
        145 => 5674,
        146 or 147 => 0,
        _ => FilterPicker.Titles.GetValueOrDefault(mode),
    };

    /// <summary>The filter legend window under its toggle button, rebuilt on every filter change.</summary>
    void RebuildLegend(int mode)
    {
        // The old legend and its button are freed first, so at most one pair exists.
        if (_legend != null) { _legend.QueueFree(); _legend = null; }
        _legendButton?.QueueFree(); _legendButton = null;
        int row = FilterPicker.Legend(mode, _side == 0);
        // Mode 128 or a zero legend row leaves the frame with no legend at all.
        if (mode == 128 || row == 0) return;
        var size = Assets.BitmapSize(10168, "STRATEGY.DLL");
        // The toggle button is sized to bitmap 10168, and clicking it runs ShowLegend.
        _legendButton = new FrontButton { Up = Assets.Strategy(10168), TooltipText = UiFrame.Label(5948), Command = ShowLegend };
        var position = new Vector2(_side == 0 ? 55 : 113, 50);
        _legendButton.Place((int)position.X, (int)position.Y, size.X, size.Y);
        GetNode("Hud").AddChild(_legendButton);
        // The legend's close callback zooms it back into its button.
        _legend = new LegendWindow(row, position, () => HideLegend(zoom: true));
        GetNode("Hud").AddChild(_legend);
        // Each node is moved to the window layer's index in turn, which leaves the order button,
        // legend, window layer, so windows draw over both.
        GetNode("Hud").MoveChild(_legendButton, _windowLayer.GetIndex());
        GetNode("Hud").MoveChild(_legend, _windowLayer.GetIndex());
    }
    void HideLegend(bool zoom = false)
    {
        if (_legend == null) return;
        // The nodes are copied to locals so the zoom callback frees exactly these nodes after the
        // fields are cleared.
        var legend = _legend; var button = _legendButton;
        // The zoom animation runs only when the legend is showing and its button exists; freeing
        // waits until the zoom ends.
        if (zoom && legend.Visible && button != null) Zoom(legend.GetGlobalRect(), button.GetGlobalRect(), () => { legend.QueueFree(); button.QueueFree(); });
        else { legend.QueueFree(); button?.QueueFree(); }
        // The fields are cleared at once, so later calls see no legend even while the zoom is
        // still running.
        _legend = null; _legendButton = null;
    }
    void ShowLegend()
    {
        var legend = _legend;
        // Nothing happens without a legend or a game.
        if (legend == null || _game == null) return;
        var button = _legendButton;
        // The button is only hidden, not freed: HideLegend and OpenPicker zoom the legend back to
        // it, and HideLegend or RebuildLegend frees it with the legend.
        if (button != null) Zoom(button.GetGlobalRect(), legend.GetGlobalRect(), () => { button.Visible = false; legend.Visible = true; });
        else legend.Visible = true;
    }

    /// <summary>Opens the filter picker from the gid button; a visible legend is zoomed away first.</summary>
    void OpenPicker()
    {
        if (_game == null) return;
        // A showing legend is zoomed back into its button before the picker opens.
        if (_legend is { Visible: true } legend && _legendButton is { } legendButton)
        {
            var legendRect = legend.GetGlobalRect();
            Zoom(new Rect2(legendRect.Position, new Vector2(legendRect.Size.X, legendRect.Size.Y - legendRect.Position.Y)),
                legendButton.GetGlobalRect(), () => { HideLegend(); PickerZoom(); });
            return;
        }
        PickerZoom();
    }

    void PickerZoom()
    {
        if (_game == null) return;
        // The picker hides the research panel and the open windows while it is up.
        var hidden = new List<Control>(new Control[] { _research }.Where(p => p.Visible));
        foreach (var p in hidden) p.Visible = false;
        Windows.HideAll();
        // Choosing a picker row calls SetFilter with the default sound rule.
        var picker = FilterPicker.Create(SideOne, mode => SetFilter(mode));
        // Without a gid button, the zooms start and end at a zero rect.
        var gid = _gidButton?.GetGlobalRect() ?? default;
        // at is captured by the close callback but assigned later, so the closing zoom uses the
        // picker rect measured after it was added.
        Rect2 at = default;
        OpenMenu(picker, () =>
        {
            // Clicking away from the picker plays sound 601.
            if (picker.ClickedAway) Assets.PlayStrategy(601);
            Zoom(at, gid, () => { foreach (var p in hidden) p.Visible = true; Windows.ShowHidden(); });
        });
        // The rect is read once the picker is in the tree; the picker then stays hidden until the
        // opening zoom ends.
        at = picker.GetGlobalRect(); picker.Visible = false;
        // The picker may already be freed when the zoom finishes, hence the validity check.
        Zoom(gid, at, () => { if (GodotObject.IsInstanceValid(picker)) picker.Visible = true; });
    }

    void DemoFilter(string arg)
    {
        Only(null);
        // "picker3" opens the picker and demos row 3, since arg[6..] skips the six letters of
        // "picker". Any other argument is read as a hex mode: "92" sets mode 146.
        if (arg.StartsWith("picker"))
        {
            OpenPicker();
            if (int.TryParse(arg[6..], out int row)) _menu?.Demo(row, true);
        }
        else if (int.TryParse(arg, System.Globalization.NumberStyles.HexNumber, null, out int mode)) SetFilter(mode);
    }

    /// <summary>The message-category buttons: click opens the messages window on the category's tab.</summary>
    void BuildMessageButtons()
    {
        bool red = _side == 0;
        _messageButtons.Clear();
        // Each entry carries the left-side values (leftY, leftDown, leftUp) and the right-side
        // ones (y, rightDown, rightUp); the side picks which set is used.
        foreach (var (_, label, category, leftY, leftDown, leftUp, y, (rightDown, rightUp)) in MessageButtons)
        {
            var down = Assets.Strategy(red ? leftDown : rightDown);
            // The pressed art doubles as the checked image, so a lit button looks pressed.
            var button = new FrontButton { Up = Assets.Strategy(red ? leftUp : rightUp), Down = down,
                CheckedImage = down,
                TooltipText = UiFrame.Label(label) };
            // The tab is computed outside the lambda so each button keeps its own tab.
            int capturedTab = OpenSWR.Sim.MessageCategory.TabOf(category);
            button.Command = () => OpenMessages(capturedTab);
            // Red buttons sit at x 3 and blue ones at x 611, each 27x22.
            button.Place(red ? 3 : 611, red ? leftY : y, 27, 22);
            // Buttons are keyed by category; the Clear above drops the previous build's entries.
            _messageButtons[category] = button;
            _frameControls.AddChild(button);
        }
        // The buttons get their lit state as soon as they are built.
        LightMessageButtons();
    }
    internal void OpenMessages(int tab)
    {
        // No second window opens while one exists.
        if (_game == null || Windows.Find(WindowAddress.MessageWindow) != null) return;
        Only(null);
        Windows.Open(WindowAddress.MessageWindow, () => new MessageWindow(this, tab));
        _advisor?.MessageWindow(true);
    }
    /// <summary>Arriving alerts with an advisor code are spoken unless their category is silenced.</summary>
    void MessagesArrived(IEnumerable<GameMessage> added)
    {
        foreach (var message in added)
            if ((message.Kind is >= 3 and <= 5 or 8) && message.AdvisorCode != 0 && !AlertSilent(message.Category))
                _advisor?.MessageCode(message.AdvisorCode);
        // The buttons are relit whether or not anything was spoken.
        LightMessageButtons();
    }
    /// <summary>Lights the buttons of categories with new messages while the messages window is closed.</summary>
    void LightMessageButtons()
    {
        // While the messages window is open the buttons keep their current state.
        if (_game == null || Windows.Find(WindowAddress.MessageWindow) != null) return;
        var categories = OpenSWR.Sim.Messages.LitCategories(_game);
        foreach (var (category, button) in _messageButtons) button.Checked = categories.Contains(category);
    }
    /// <summary>Leaving a tab marks its category read and clears its button.</summary>
    internal void MessageTabExit(int tab)
    {
        int category = OpenSWR.Sim.MessageCategory.OfTab(tab);
        OpenSWR.Sim.Messages.ClearNew(_game, category);
        // Category 0 clears every button; any other category clears only its own.
        foreach (var (c, button) in _messageButtons) if (category == 0 || c == category) button.Checked = false;
    }
    internal void MessageWindowClosed()
    {
        _advisor?.MessageWindow(false);
        LightMessageButtons();
    }
    /// <summary>Per-category silence flags; absent falls back to the flag at 0.</summary>
    internal bool AlertSilent(int mask) => _silent.GetValueOrDefault(mask, _silent.GetValueOrDefault(0));
    /// <summary>
    /// The toggle starts from the effective value, so the first toggle of an unstored mask stores
    /// the inverse of the fallback.
    /// </summary>
    internal void ToggleAlert(int mask) => _silent[mask] = !AlertSilent(mask);
    /// <summary>Slows the clock during advice, remembering the running speed.</summary>
    internal void AdviceSpeed()
        { _adviceSpeed ??= _auto ? _speed : 0; if (_auto) SetSpeed(1); }
    /// <summary>Resumes the speed remembered by AdviceSpeed.</summary>
    internal void RestoreAdviceSpeed()
    {
        // With no remembered speed this does nothing.
        if (_adviceSpeed is not { } speed) return;
        // A remembered 0 means the clock was stopped, and it stays stopped.
        _adviceSpeed = null; if (speed > 0) SetSpeed(speed);
    }

    /// <summary>
    /// The speed panel rect per side; it is also the speed tooltip area and the speed right-click
    /// target.
    /// </summary>
    Rect2 SpeedRect => _side == 0 ? new Rect2(103, 21, 82, 12) : new Rect2(499, 19, 81, 12);

    /// <summary>Builds the frame on _frameControls: the buttons, the top bar, the indicator tooltips
    /// and the message buttons.</summary>
    void BuildFrame()
    {
        // A rebuild frees the previous frame controls first.
        _frameControls?.QueueFree();
        _frameControls = new Control { Size = LogicalSize, MouseFilter = Control.MouseFilterEnum.Ignore };
        GetNode("Hud").AddChild(_frameControls);
        // Index 0 draws the frame behind every other HUD child.
        GetNode("Hud").MoveChild(_frameControls, 0);
        bool red = _side == 0;
        foreach (var (id, label, red_art, red_up, red_down, blue_art, blue_up, blue_down) in Buttons)
        {
            var (art, up, down) = red ? (red_art, red_up, red_down) : (blue_art, blue_up, blue_down);
            var button = new FrontButton { Up = Assets.Strategy(up), Down = Assets.Strategy(down), TooltipText = UiFrame.Label(label) };
            button.Sound = id == 306 ? Assets.Wave(600, "STRATEGY.DLL") : Assets.Click;
            // Button 306 is the gid button: it shows pressed art when checked, is lit while a
            // filter other than 128 is on, and is kept for SetFilter.
            if (id == 306) { button.CheckedImage = button.Down; button.Checked = _filter != 128; _gidButton = button; }
            // The id is captured per iteration, so each button sends its own command.
            button.Command = () => FrameCommand(id);
            button.Place(art.Position.X, art.Position.Y, art.Size.X, art.Size.Y);
            _frameControls.AddChild(button);
        }
        _topBar = new TopBar { SideOne = red };
        _frameControls.AddChild(_topBar);
        // Four indicators, each with its own tooltip.
        var indicatorRects = red
            ? new[] { SpeedRect, new Rect2(240, 16, 90, 17), new Rect2(335, 16, 90, 17), new Rect2(430, 16, 90, 17) }
            : new[] { SpeedRect, new Rect2(149, 18, 92, 19), new Rect2(248, 18, 92, 19), new Rect2(345, 18, 92, 19) };
        // The tooltips pair with the rects in order, the speed panel first.
        var indicatorTips = new[] { 5395, 5392, 5393, 5394 };
        for (int i = 0; i < indicatorRects.Length; i++)
            _frameControls.AddChild(new Control { Position = indicatorRects[i].Position, Size = indicatorRects[i].Size,
                TooltipText = UiFrame.Label(indicatorTips[i]), MouseFilter = Control.MouseFilterEnum.Pass });
        BuildMessageButtons();
        UpdateTopBar();
    }

    /// <summary>Copies day, stocks, maintenance and speed into the top bar.</summary>
    void UpdateTopBar()
    {
        if (_game == null) return;
        var side = _game.Sides[_map.Side];
        _topBar.Day = _game.Day;
        _topBar.Raw = side.RawStock;
        _topBar.Refined = side.RefinedStock;
        // The free maintenance is capacity minus allocation: 20 capacity with 14 allocated shows
        // 6.
        _topBar.Maintenance = side.MaintenanceCapacity - side.MaintenanceAllocated;
        _topBar.Capacity = side.MaintenanceCapacity;
        // A stopped clock shows speed 0.
        _topBar.Speed = _auto ? _speed : 0;
        _topBar.QueueRedraw();
    }

    /// <summary>A frame button's command.</summary>
    void FrameCommand(int id)
    {
        if (_game == null) return;
        switch (id)
        {
            // Ids 301 to 304 open finder modes 20 to 23, with 303 going to 23 and 304 going to 22.
            case 301: OpenFinder(20); break;
            case 302: OpenFinder(21); break;
            case 304: OpenFinder(22); break;
            case 303: OpenFinder(23); break;
            case 305: OpenEncyclopedia(null, 0); break;
            case 306: OpenPicker(); break;
            case 307: RequestOptions(); break;
        }
        // The status is refreshed after any command id, even one that does nothing.
        UpdateStatus();
    }

    /// <summary>Sets the game speed; 0 stops the clock. A running speed is sent to the game.</summary>
    void SetSpeed(int s)
    {
        if (_game == null) return;
        // Speed 0 only stops the clock and keeps _speed for later. A nonzero speed is stored and
        // sent, but the clock runs only if the game is not over.
        if (s == 0) _auto = false; else { _speed = s; _auto = !_game.GameOver; SendSpeed(); }
        _autoTimer = 0; UpdateTopBar(); UpdateStatus();
    }
    /// <summary>Submits the speed order and drains the clock's queued dispatches.</summary>
    void SendSpeed()
    {
        OpenSWR.Sim.Orders.Submit(_game, new OpenSWR.Sim.Command(640, _map.Side) { ArgInt = (uint)OpenSWR.Sim.Clock.TicksForSpeed(_speed) });
        // Dispatches repeat until DispatchOne returns false.
        while (_game.Clock.DispatchOne(_game, true)) { }
    }
    /// <summary>
    /// Three ticks per speed step give (3 + 1) * 0.25 = 1.0.
    /// </summary>
    double DayInterval => (OpenSWR.Sim.Clock.TicksForSpeed(_speed) + 1) * 0.25;

    /// <summary>The speed-panel right-click menu: five rows, the picked row minus the first sets the speed.</summary>
    void OpenSpeedMenu(Vector2 at)
    {
        // Row ids start at 32 for red and 37 for blue. The first row sets speed 0 and stops the
        // clock; on the blue side id 39 sets speed 2.
        int first = _side == 0 ? 32 : 37;
        var rows = UiRcData.BuildMenu(Enumerable.Range(first, 5).Select(id => (id, true, false)), Assets.Menu);
        OpenMenu(new GameMenu(rows, at, SideOne, id => SetSpeed(id - first)));
    }

    bool FrameKey(InputEventKey k)
    {
        if (_game == null) return false;
        if (k.CtrlPressed)
        {
            // Ctrl+X is the only Ctrl key handled. It asks to quit, using "Exit?" when the dialog
            // text is empty.
            if (k.Keycode != Key.X) return false;
            var text = Assets.Dialog(4610);
            Assets.Confirm(GetNode("Hud"), string.IsNullOrEmpty(text) ? "Exit?" : text, () => GetTree().Quit());
            return true;
        }
        if (k.AltPressed)
        {
            switch (k.Keycode)
            {
                // Alt+P only pauses a running clock, and Alt+plus only raises a running speed, up
                // to 4.
                case Key.P when _auto: SetSpeed(0); return true;
                case Key.Equal or Key.KpAdd when _auto && _speed < 4: SetSpeed(_speed + 1); return true;
                // Alt+minus lowers the speed down to 1. A stopped clock stays stopped and only
                // shows the new speed when it starts again.
                case Key.Minus or Key.KpSubtract when _speed > 1:
                    _speed--;
                    if (_auto) SetSpeed(_speed); else UpdateTopBar();
                    return true;
                case Key.Y: OpenMessages(121); return true;
                // Alt+O, Alt+H and Alt+S are ignored while an advisor target pick is pending.
                case Key.O when _pending == null: AdvisorCommand(275); return true;
                case Key.H when _pending == null: AdvisorCommand(276); return true;
                case Key.S when _pending == null: StatusKey(); return true;
                case Key.I when Windows.Find(WindowAddress.MessageWindow) is { } window: return window.HandleKey(k);
            }
            return false;
        }
        // The function keys do nothing while the finder is open (Shift+F5 excepted).
        if (k.Keycode is >= Key.F1 and <= Key.F7 && !(k.Keycode == Key.F5 && k.ShiftPressed) && FinderOpen)
            return true;
        switch (k.Keycode)
        {
            case Key.F1: FrameCommand(307); return true;
            case Key.F2: FrameCommand(301); return true;
            case Key.F3: FrameCommand(302); return true;
            case Key.F4: FrameCommand(304); return true;
            // Shift+F5 falls through and is not consumed.
            case Key.F5 when !k.ShiftPressed: FrameCommand(303); return true;
            case Key.F6: OpenMessages(121); return true;
            case Key.F7: FrameCommand(305); return true;
        }
        return false;
    }

    // ── Right-click menus ──────────────────────────────────────────────────────────────────
    void RightClick(Vector2 at)
    {
        // The advisor rects are tested before the speed rect.
        if (AdvisorRect(0).HasPoint(at)) OpenAdvisorMenu(at, window: true);
        else if (AdvisorRect(1).HasPoint(at)) OpenAdvisorMenu(at, window: false);
        else if (SpeedRect.HasPoint(at)) OpenSpeedMenu(at);
    }
    /// <summary>The two advisor right-click rects per side.</summary>
    Rect2 AdvisorRect(int i) => (i, _side == 0) switch
    {
        (0, true) => new Rect2(541, 337, 67, 116),
        (1, true) => new Rect2(316, 411, 47, 69),
        (0, false) => new Rect2(0, 347, 107, 133),
        _ => new Rect2(302, 401, 101, 79),
    };

    /// <summary>The advisor's menu: the advice commands, or the messages row with the alert toggles.</summary>
    void OpenAdvisorMenu(Vector2 at, bool window)
    {
        if (_game == null) return;
        _advisor?.MenuOpen();
        // The advisor window menu has nine fixed rows. The other menu has row 284 followed by one
        // alert row per AlertRows entry, checked while that alert is not silenced.
        IEnumerable<(int Id, bool Enabled, bool Checked)> rows = window
            ? new[] { 272, 273, 274, 275, 276, 277, 278, 283, 286 }.Select(id => (id, true, false))
            : new[] { (284, true, false) }
                .Concat(AlertRows.Select(r => (r.Key, true, !AlertSilent(r.Value))));
        OpenMenu(new GameMenu(UiRcData.BuildMenu(rows, Assets.Menu), at, SideOne, AdvisorCommand));
    }
    void AdvisorCommand(int id)
    {
        switch (id)
        {
            case 275: OpenStatus(null, true); return;
            case 276: OpenStatus(null, false); return;
            case 284: OpenMessages(121); return;
            // These three start a target pick: an empty pending selection, a cross cursor and a
            // status prompt. Without an advisor they fall through to the alert lookup.
            case 272 or 273 or 274:
                if (_advisor != null)
                {
                    _advisor.HelperStart(id);
                    _pending = (id, new List<(GameObject Object, int X)>());
                    Input.SetDefaultCursorShape(Input.CursorShape.Cross);
                    DisplayServer.CursorSetShape(DisplayServer.CursorShape.Cross);
                    _message = RowLabel(id) + ": click the target (Esc / right click: cancel)";
                    UpdateStatus();
                    return;
                }
                break;
            case 277: case 278: case 283: case 286: _advisor?.Toggle(id); return;
        }
        // Any other id is tried as an alert toggle; ids not in AlertRows are ignored.
        if (AlertRows.TryGetValue(id, out int mask)) ToggleAlert(mask);
    }
    internal void OpenObjectMenu(List<(GameObject Object, int X)> selection, Vector2 at)
    {
        var rows = UiRcData.BuildMenu(ObjectCommands.Rows(_game, _map.Side, selection).Select(r => (r.Id, r.Enabled, r.Checked)), Assets.Menu);
        // No menu opens when the selection offers no rows.
        if (rows.Count > 0) OpenMenuAt(rows, at, id => Dispatch(id, selection, null, true));
    }

    /// <summary>Shows a menu on the HUD, closing any menu already open.</summary>
    void OpenMenu(GameMenu menu, Action closed = null)
    {
        // Any open menu is closed before the new one is kept.
        _menu?.Close();
        _menu = menu;
        // Closing clears _menu before the caller's callback runs.
        menu.Closed = () => { _menu = null; closed?.Invoke(); };
        GetNode("Hud").AddChild(menu);
    }
    static string RowLabel(int id)
    {
        var item = Assets.Menu(id);
        // A missing menu item shows the id in hex: 272 shows "110".
        return item == null ? $"{id:X}" : UiFrame.Label(item.Label);
    }
}

/*
 * Turns player commands into game actions and manages the windows opened around them. Dispatch
 * sorts each command id into one of several paths: it opens a window, starts a targeting mode,
 * asks for text, or builds a Command. Targeting stores the id and selection in _pending.
 * TargetingInput ends it on a mouse release and calls Dispatch again with the picked target. Built
 * commands may pass through ConfirmWindow, and they reach Submit either directly or through
 * Execute. Submit validates the command, drains the game clock and refreshes the map, windows and
 * status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/// <summary>
/// The simulator's shell: the galaxy map, the window system over it, and the commands the player gives from there.
/// </summary>
public partial class MainScreen : Node2D
{
    /// <summary>The window stack, over the map.</summary>
    internal WindowManager Windows { get; private set; }

    /// <summary>The side the player commands.</summary>
    internal Owner Side => _map.Side;

    /// <summary>Defines a command, or continues one, from the controls.</summary>
    /// <remarks>
    /// <paramref name="target"/> continues a pending command on a clicked body or system; <paramref name="confirm"/> false
    /// skips the confirmation dialog.
    /// </remarks>
    internal void Dispatch(int id, List<(GameObject Target, int Share)> selection, GameObject target = null, bool confirm = true)
    {
        // The selection must hold at least one entry, because an empty list throws here.
        GameObject first = selection[0].Target;
        switch (id)
        {
            case 256:
                OpenEncyclopedia(first, 0);
                break;
            case 259:
                OpenStatus(first, false);
                break;
            // This case must stay above the next one, which also lists 576. A mission command that
            // already has a target opens the mission window instead of starting targeting again.
            case 576 when target != null:
                OpenMission(selection, target);
                break;
            // The when clause covers all four ids. When TargetingInput calls back with a target,
            // 513, 514 and 532 fail this case and fall through to default, which builds the
            // command with that target.
            case 513 or 514 or 532 or 576 when target == null:
                _pending = (id, selection);
                // The cross cursor is set on both Input and DisplayServer, and EndTargeting
                // restores both to the arrow.
                Input.SetDefaultCursorShape(Input.CursorShape.Cross);
                DisplayServer.CursorSetShape(DisplayServer.CursorShape.Cross);
                _message = $"{RowLabel(id)}: click the target (Shift: normal click; Esc / right click: cancel)";
                break;
            case 515:
            case 533:
                // The command runs later, in the dialog callback, with the typed name as its text.
                // The early return skips UpdateStatus.
                TextEntry(RowLabel(id), name =>
                    { Execute(id, selection, null, name); });
                return;
            case >= 528 and <= 530:
                // Ids 528 to 530 are built without a target and then handed to the production
                // window rather than submitted.
                OpenProduction(ObjectCommands.Build(id, _map.Side, selection));
                break;
            default:
                Command command = ObjectCommands.Build(id, _map.Side, selection, target);
                if (confirm && ObjectCommands.NeedsConfirm(_game, _map.Side, command, selection))
                {
                    // On acceptance the callback calls Submit with the already built command, so
                    // Execute's lone-fleet strike shortcut is not taken.
                    ConfirmWindow.Show(this, id, selection, ConfirmText(command, selection), () => Submit(command));
                    return;
                }
                Execute(id, selection, target);
                return;
        }
        // Only cases that break get here; the returning paths handle status on their own.
        UpdateStatus();
    }

    /// <summary>A command's confirmation text: the targets of a route, the managers involved, or what a blockade
    /// holds in transit.</summary>
    private string ConfirmText(Command c, IReadOnlyList<(GameObject Target, int Share)> selection)
    {
        // Type 512 takes its list from Orders.Targets. Every other type lists the command's own
        // targets, sorted by Ref so the text has a stable order.
        List<GameObject> here = c.Type == 512 ? Orders.Targets(c)
            : c.Targets.Select(t => t.Item1).OrderBy(o => o.Ref).ToList();
        return c.Type switch
        {
            512 or 578 =>
                Assets.Message(c.Type == 512 ? 28752 : 28753)
                + string.Concat(here.Select(o => Assets.Message(28756, ObjectName(o)))),
            531 =>
                Assets.Message(28755)
                + string.Concat(here.OfType<ManufacturingManager>()
                    .Select(m => Assets.Message(28757, new Func<uint, string>(kind => kind switch { 6 => m.Orders.Count.ToString(), 5 => ManufactureOrder(m), _ => "" })))),
            513 or 514
                => Assets.Message(ConfirmWindow.Blockaded(_game, _map.Side, selection) ? 28758 : 28759)
                   + string.Concat(ScreenViews.Transit(_game, c).Select(t => $"\n{ObjectName(t.Item1)}:  {t.Item2}")),
            _ => Assets.Message(28754),
        };
    }

    /// <summary>Runs a command: a lone fleet's strike goes straight through, anything else is submitted.</summary>
    private void Execute(int id, List<(GameObject Target, int Share)> selection, GameObject target, string text = null)
    {
        // Operator precedence reads the id test as 544 to 547, or 564. The shortcut applies only
        // when exactly one entry is selected, it is a fleet with share 0, and no target is given.
        if ((id is >= 544 and <= 547 or 564)
            && selection is [var only] && only.Target is Fleet f0 && only.Share == 0 && target == null)
        { Strike(f0, id); return; }
        Submit(ObjectCommands.Build(id, _map.Side, selection, target, text));
    }

    /// <summary>Submits one command: validates it, sends it if valid, and dispatches until the clock settles.</summary>
    /// <returns>The command's result.</returns>
    internal OrderResult? Submit(Command command)
    {
        GameState game = _game;
        // The result starts as the validation outcome. Only when the command is sent can the
        // callback replace it.
        OrderResult checkResult = Orders.Validate(game, command);
        OrderResult? result = checkResult;
        // The advisor is told about every command, including ones that fail validation.
        AdvisorOrder(command, checkResult);
        if (checkResult.Success)
            Orders.Submit(game, command, r => result = r);
        while (game.Clock.DispatchOne(game, true));
        _message = result is { Success: true }
            ? $"{RowLabel(command.Type)}: done"
            : $"{RowLabel(command.Type)}: refused ({result?.Category:X}, {result?.Code:X})";
        _map.Selected = null;
        _map.Refresh();
        Windows.Refresh();
        UpdateStatus();
        return result;
    }

    /// <summary>Handles the click that sets a pending target, or cancels.</summary>
    /// <remarks>A Shift click is left to the normal handling; the target is taken when the left button is released.</remarks>
    private bool TargetingInput(InputEvent e)
    {
        // This method runs only while _pending is set, since every path other than the
        // Shift/non-left return reads _pending.Value.
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: false }
            || e is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            // Ids 272 to 274 are helper picks, so a cancel also tells the advisor that nothing was
            // picked.
            if (_pending.Value.Item1 is >= 272 and <= 274)
                _advisor?.HelperPick(_game, null);
            EndTargeting();
            _message = "cancelled";
            UpdateStatus();
            return true;
        }

        // Returning false passes other events and Shift clicks on to the normal handling.
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse || mouse.ShiftPressed)
            return false;
        // The press is swallowed so the release alone picks the target.
        if (mouse.Pressed)
            return true;

        var p = _pending.Value;
        int id = p.Item1;
        List<(GameObject Target, int Share)> picked = p.Item2;

        // _pending is cleared before dispatching, and p keeps its values, so a missed click also
        // ends targeting.
        EndTargeting();
        GameWindow over = Windows.WindowAt(mouse.Position);
        // Window coordinates are relative to the window's global rectangle.
        Vector2 local = over == null ? Vector2.Zero : mouse.Position - over.GetGlobalRect().Position;
        // If no window is under the cursor, the hovered map system is taken. Move ids 513, 514 and
        // 532 ask the window with MoveAt; other ids use DestAt.
        GameObject target = over is null ? _map.HoveredSystem
            : id is 513 or 514 or 532 ? over.MoveAt(local) : over.DestAt(local);
        // Helper picks are passed on even when the target is null. Other commands re-dispatch only
        // with a real target.
        if (id is >= 272 and <= 274)
            HelperTarget(target);
        else if (target != null)
            Dispatch(id, picked, target);
        else UpdateStatus();
        return true;
    }

    /// <summary>
    /// Ends targeting mode without dispatching, and restores the arrow cursor on both cursor APIs.
    /// </summary>
    private void EndTargeting()
    {
        _pending = null;
        Input.SetDefaultCursorShape(Input.CursorShape.Arrow);
        DisplayServer.CursorSetShape(DisplayServer.CursorShape.Arrow);
    }

    /// <summary>Asks for a line of text in a modal dialog and hands it to <paramref name="done"/> once.</summary>
    private void TextEntry(string title, Action<string> done)
    {
        var edit = new LineEdit { CustomMinimumSize = new Vector2(200, 0) };
        var dialog = new AcceptDialog { Title = title, Exclusive = true };
        dialog.AddChild(edit);
        // Enter and the OK button can both fire, so this flag makes sure done runs at most once.
        bool sent = false;
        dialog.Confirmed += () =>
        {
            if (sent) return;
            sent = true;
            done(edit.Text);
        };
        edit.TextSubmitted += text =>
        {
            if (!sent)
            {
                sent = true;
                done(text);
            }
            // Hiding fires VisibilityChanged, which frees the dialog.
            dialog.Hide();
        };
        dialog.VisibilityChanged += () =>
        {
            // The dialog is freed on every hide, including cancel, and in that case done is never
            // called.
            if (!dialog.Visible)
                dialog.QueueFree();
        };
        GetNode("Hud").AddChild(dialog);
        dialog.PopupCentered();
        edit.GrabFocus();
    }

    /// <summary>
    /// Opens menus and commands on the first own fleet found, chosen by mode string. The window and
    /// alert modes open the advisor menu at its rectangle's center. Nothing happens when no fleet
    /// is found or the fleet is not in a system.
    /// </summary>
    private void DemoMenu(string mode)
    {
        if (mode is "window" or "alert")
        {
            Only(null);
            Rect2 r = AdvisorRect(mode == "window" ? 0 : 1);
            OpenAdvisorMenu(r.GetCenter(), mode == "window");
            return;
        }
        Fleet fleet = _game.Systems.SelectMany(OwnFleets).FirstOrDefault();
        if (fleet?.System == null) return;
        Vector2 anchor = _map.ScreenPosition(fleet.System) + new Vector2(6, 4);
        if (mode == "system")
        {
            OpenObjectMenu(new List<(GameObject, int)> { (fleet.System, 16) }, anchor);
            return;
        }
        if (mode == "target")
        {
            Dispatch(513, new List<(GameObject, int)> { (fleet, 0) });
            return;
        }
        if (mode == "confirm")
        {
            Dispatch(512, new List<(GameObject, int)> { (fleet, 0) });
            return;
        }
        if (mode == "confirm2")
        {
            Dispatch(512, new List<(GameObject, int)> { (fleet, 0) });
            // The target is the nearest other system by Orders.Distance. If there is none, MinBy
            // yields null and 514 starts targeting instead.
            Dispatch(514, new List<(GameObject, int)> { (fleet, 0) },
                _game.Systems.Where(s => s != fleet.System).MinBy(s => Orders.Distance(fleet.System, s)));
            return;
        }
        OpenObjectMenu(new List<(GameObject, int)> { (fleet, 0) }, anchor);
        // Modes not matched above open the fleet's object menu and run one of its demos.
        if (mode == "bombard")
            _menu?.Demo(2, true);
        else _menu?.Demo(0, false);
    }

    /// <summary>Opens the production window for a command.</summary>
    /// <remarks>Only one production window is open at a time: opening another closes the open one first.</remarks>
    internal void OpenProduction(Command command)
    {
        // Looking the window up by its fixed address finds any production window already open.
        GameWindow old = Windows.Find((WindowAddress)98);
        if (old != null)
            Windows.Close(old, false);
        _menu?.Close();
        ProductionWindow window = ProductionWindow.Create(this, command);
        // Create may return null, and then nothing opens.
        if (window != null)
            Windows.Open((WindowAddress)98, () => window, 0);
    }

    /// <summary>A definition's display name, as the map shows it.</summary>
    internal string DisplayName(SdCommon c) => _map.DisplayName(c);

    /// <summary>The current map frame's screen rectangle.</summary>
    internal Rect2 MapRect => Frames[_side].Item4;

    /// <summary>An object's name, by the game's own composition where it has one.</summary>
    internal string ObjectName(GameObject o) => ObjectName(o, true);

    /// <param name="title">Whether an own commander's name is preceded by his title.</param>
    internal string ObjectName(GameObject o, bool title)
    {
        switch (o)
        {
            case StarSystem s: return DisplayName(s.Definition.Common);
            // The prefix is chosen by kind, for example kind 2 reads string 34817. It applies only
            // to the player's own commanders when title is true.
            case Character { CommandKind: 1 or 2 or 3 } ch when title && ch.Owner == _map.Side:
                return Assets.Stra(34819 - ch.CommandKind) + " " + DisplayName(ch.Definition.Common);
            case Character ch: return DisplayName(ch.Definition.Common);
            // The label falls back to "Fleet" when the map has no text for it, followed by the
            // fleet id in hex.
            case Fleet f: return $"{_map.Text(11523) ?? "Fleet"} {f.Id:X}";
            case Mission m: return DisplayName(m.Record.Common);
            case ManufacturingManager m: return $"{m.Kind} manager";
            default:
                SdRecord def = _game.Definitions.Resolve(o.Type);
                // Unresolved types show as eight hex digits.
                return def != null ? DisplayName(def.Common) : $"{o.Type:X8}";
        }
    }

    /// <summary>
    /// Creates the full-size layer that hosts windows and the WindowManager that owns it.
    /// </summary>
    private void BuildWindowLayer()
    {
        // The layer ignores the mouse, so clicks on empty areas reach the map below.
        _windowLayer = new Control { Size = LogicalSize, MouseFilter = Control.MouseFilterEnum.Ignore };
        GetNode("Hud").AddChild(_windowLayer);
        Windows = new WindowManager(this, _windowLayer);
    }

    /// <summary>Opens a system's sector window, hiding the legend first.</summary>
    private void OpenSectorOf(StarSystem s)
    {
        if (_legend is { Visible: true }) HideLegend(false);
        Windows.OpenSector(s.Sector);
    }

    /// <summary>Opens one of a system's windows (manufacturing, planets, fleets or missions), kept inside the map frame.</summary>
    internal GameWindow OpenSystemWindow(StarSystem s, int mode, Vector2 at)
    {
        int kind = mode switch
        {
            4 => 9,
            8 => 10,
            16 => 4,
            64 => 11,
            _ => 0,
        };
        // Modes outside 4, 8, 16 and 64 open nothing.
        if (kind == 0)
            return null;
        // The address combines the window kind with the system's ref index; ReopenWindow looks
        // systems up by the same index.
        var id = new WindowAddress(kind, (int)new SdRef(s.Ref).Index);
        return Windows.Open<GameWindow>(id, () =>
        {
            GameWindow window = kind switch
            {
                9 => new ManufacturingWindow(this, id, s),
                10 => new PlanetWindow(this, id, s),
                4 => new FleetWindow(this, id, s),
                _ => new MissionsWindow(this, id, s),
            };
            Rect2 area = MapRect;
            // The clamp keeps the window inside the map frame. For example, with the frame
            // spanning 0 to 800, a width of 300 and at.X of 650, X becomes 500.
            window.Position = new Vector2(
                Mathf.Clamp(at.X, area.Position.X, area.End.X - window.Size.X),
                Mathf.Clamp(at.Y, area.Position.Y, area.End.Y - window.Size.Y));
            return window;
        }, 606);
    }

    /// <summary>Reopens a window saved with the game.</summary>
    private GameWindow ReopenWindow(SavedWindow saved)
    {
        int kind = saved.Kind;
        int index = saved.Index;
        GameState game = _game;
        switch (kind)
        {
            case 1:
                Sector sector = game.Systems.Select(s => s.Sector).FirstOrDefault(x => x.Definition.Common.Index == index);
                return sector == null ? null : Windows.OpenSector(sector);
            case 4:
            case 9:
            case 10:
            case 11:
                StarSystem system = game.Systems.FirstOrDefault(s => new SdRef(s.Ref).Index == index);
                if (system == null)
                    return null;
                // This is the inverse of OpenSystemWindow's mapping, so the saved kind reopens the
                // same window at its saved position.
                int mode = kind switch
                {
                    9 => 4,
                    10 => 8,
                    4 => 16,
                    _ => 64,
                };
                return OpenSystemWindow(system, mode, new Vector2((float)saved.X, (float)saved.Y));
            // These windows are single, so only index 0 is accepted. Their openers return nothing,
            // and the window is found afterwards by address.
            case 13 when index == 0:
                OpenMessages(121);
                break;
            case >= 20 and <= 23 when index == 0:
                OpenFinder(kind);
                break;
            case 25 when index == 0:
                OpenEncyclopedia(null, 0);
                break;
            default:
                return null;
        }
        return Windows.Find(new WindowAddress(kind, index));
    }

    /// <summary>Starts dragging from a window, with an optional half-transparent image under the cursor.</summary>
    internal void BeginDrag(GameWindow source, Vector2 start, Texture2D image, Vector2? size = null)
    {
        // Any earlier drag image is freed first.
        EndDragImage();
        TextureRect picture = null;
        if (image != null)
        {
            picture = new TextureRect
            {
                Texture = image,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Modulate = new Color(1f, 1f, 1f, 0.7f),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            };
            picture.Size = size ?? image.GetSize();
            GetNode("Hud").AddChild(picture);
            // The image is centered on the start point at 70% opacity and ignores the mouse.
            picture.Position = start - picture.Size / 2f;
        }
        _drag = (source, start, picture);
    }

    /// <summary>
    /// Frees the drag image, if any, and clears the drag state.
    /// </summary>
    private void EndDragImage()
    {
        _drag?.Item3?.QueueFree();
        _drag = null;
    }
}

/*
 * Builds a fixed 640x480 overlay of bitmap buttons and a drawn power meter over the tactical view,
 * and keeps them in step with the screen's UI state. The constructor lays out every button through
 * the shared Button helper and wires each to a TacticalUi command or a screen operation. Camera
 * buttons either repeat through Hold and Release or act once through Operate. Refresh pulls task
 * forces, fighters, modes, highlight flags, pause state and the panel value back into the buttons'
 * images, checks, captions and tooltips; until it runs, the buttons keep their starting images.
 */
using System;
using Godot;
using OpenSWR.Sim;

// The tactical heads-up overlay: the chrome & readouts drawn over the 3D fight. The buttons run TacticalUi and
// screen operations.
public partial class TacticalHud : Control
{
    readonly TacticalScreen _s;
    readonly HudButton[] _taskForces = new HudButton[8];
    readonly HudButton[] _fighters = new HudButton[4];
    readonly HudButton[] _navs = new HudButton[4];
    readonly HudButton _highlightEmpire, _highlightAlliance, _pause, _superlaser;
    /// <summary>
    /// Hidden until Refresh sees ui.DeathStarPanel; ignoring the mouse stops the panel itself from
    /// swallowing clicks, while its superlaser child still receives them.
    /// </summary>
    readonly Control _deathStar = new() { Position = new Vector2(474, 0), Size = new Vector2(166, 25), Visible = false, MouseFilter = MouseFilterEnum.Ignore };

    public TacticalHud(TacticalScreen screen)
    {
        _s = screen;
        Size = new Vector2(640, 480);
        // Lets clicks on empty areas pass to the view beneath, since each button handles its own
        // input.
        MouseFilter = MouseFilterEnum.Ignore;
        var ui = screen.Ui;
        // Local side 0 picks the empire bitmap set; any other side gets the alliance set.
        bool empire = screen.Battle.Local == 0;
        AddChild(new TextureRect { Texture = Bmp(empire ? 1001 : 1004), Position = new Vector2(9, 1), Size = new Vector2(49, 19), TooltipText = Assets.Tip(TacticalScreen.Text(44433)), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale });
        AddChild(new TextureRect { Texture = Bmp(empire ? 1008 : 1010), Position = new Vector2(296, 1), Size = new Vector2(49, 19), TooltipText = Assets.Tip(TacticalScreen.Text(44443)), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale });
        // task forces
        for (int i = 0; i < 8; i++)
        {
            // Copies the loop variable, because a C# for loop shares one i across iterations and
            // every lambda would otherwise see 8.
            int slot = i;
            // Each slot starts on the unavailable image 1007 for every state, and Refresh swaps in
            // 1005/1006 once a task force fills it. With a 29 px step, slot 3 sits at x = 60 + 87
            // = 147.
            _taskForces[i] = Button(this, 60 + 29 * i, 2, 25, 17, 1007, 1007, 44434, () => ui.PressTaskForce(slot), 1007);
        }
        // fighters
        for (int i = 0; i < 4; i++)
        {
            int colour = i;
            // Fighter colours 0..3 send commands 11..14.
            _fighters[i] = Button(this, 347 + 29 * i, 2, 25, 15, 1012 + i, 1016 + i, 44444, () => ui.Command(11 + colour), 1020);
        }
        // flight orders
        for (int i = 0; i < 4; i++)
        {
            // Flight orders send commands 16..19, but Refresh checks _navs[i] against NavShown[3 -
            // i], so the first button shows the last flag.
            int id = 16 + i;
            _navs[i] = Button(this, 485 + 39 * i, 272, 27, 27, 1026 + i, 1030 + i, 44450 + i, () => ui.Command(id));
        }
        // event highlight buttons
        _highlightEmpire = Button(this, 483, 305, 30, 26, 1036, 1037, 44456, () => ui.Command(21));
        _highlightAlliance = Button(this, 515, 305, 30, 26, 1034, 1035, 44454, () => ui.Command(20));
        // pause, and the page switch
        _pause = Button(this, 561, 308, 28, 21, 1060, 1061, 44471, screen.TogglePause);
        Button(this, 608, 309, 20, 20, 1038, 1039, 44458, () => ui.ShowPage(27));
        // camera pad: the held buttons repeat, the others act once
        Camera(491, 343, 24, 24, 1044, 1045, 44470, 1, repeat: true);
        Camera(607, 343, 24, 24, 1046, 1047, 44469, 2, repeat: true);
        Camera(539, 338, 43, 43, 1052, 1053, 44466, 5, repeat: true);
        Camera(497, 381, 42, 43, 1048, 1049, 44468, 3, repeat: true);
        Camera(582, 381, 43, 43, 1050, 1051, 44467, 4, repeat: true);
        Camera(549, 391, 23, 23, 1058, 1059, 44464, 9, repeat: false);
        Camera(540, 424, 43, 43, 1055, 1056, 44465, 6, repeat: true);
        Camera(486, 444, 43, 25, 1042, 1043, 44461, 7, repeat: false);
        Camera(594, 444, 43, 25, 1040, 1041, 44459, 8, repeat: false);
        // the death star panel: a drawn power meter and the superlaser control button
        AddChild(_deathStar);
        _deathStar.Draw += DrawDeathStar;
        // The superlaser is a child of the panel, so x 137 is panel-relative (611 on screen), and
        // it hides along with the panel.
        _superlaser = Button(_deathStar, 137, 2, 21, 20, 1021, 1022, 44449, () => ui.Command(15), 1023);
    }

    static Texture2D Bmp(int id) => Assets.TryBitmap((ushort)id, "TACTICAL.DLL");

    // every hud button is a tacticon sprite from TACTICAL.DLL
    HudButton Button(Control parent, int x, int y, int w, int h, int up, int down, int tooltip, Action command = null, int? disabled = null, bool toggle = false)
    {
        // The checked image reuses the down bitmap, so a checked button looks held down; without a
        // disabled id, the disabled image stays null.
        var button = new HudButton { Up = Bmp(up), Down = Bmp(down), CheckedImage = Bmp(down), DisabledImage = disabled != null ? Bmp(disabled.Value) : null, Toggle = toggle, Command = command, TooltipText = Assets.Tip(TacticalScreen.Text(tooltip)), FocusMode = FocusModeEnum.None };
        button.Place(x, y, w, h);
        parent.AddChild(button);
        return button;
    }

    void Camera(int x, int y, int w, int h, int up, int down, int tooltip, int op, bool repeat)
    {
        var b = Button(this, x, y, w, h, up, down, tooltip);
        // Repeating buttons call Hold on press and Release on release; the others call Operate
        // once per click.
        if (repeat)
        {
            b.Pressed = () => _s.Hold(op);
            b.Released = _s.Release;
        }
        else b.Command = () => _s.Operate(op);
    }

    // the plate, then the power meter filled left to right by the panel value
    void DrawDeathStar()
    {
        var plate = Bmp(1024);
        _deathStar.DrawTextureRect(plate, new Rect2(0, 0, 166, 25), false);
        DrawLog.Bitmap(_deathStar, plate, new Rect2(0, 0, 166, 25));
        // Width is 95 × PanelValue/100, clamped to 0..1. For example, a value of 40 gives 38 px,
        // anything above 100 fills all 95 px, and a negative value draws nothing.
        var meter = new Rect2(34, 9, (float)(95 * Math.Clamp(_s.Ui.PanelValue / 100.0, 0, 1)), 6);
        _deathStar.DrawRect(meter, new Color(0, 0.8f, 0, 1), true);
        DrawLog.Fill(_deathStar, meter, new Color(0, 0.8f, 0, 1));
    }

    // re-reads the operation state into the buttons
    public void Refresh()
    {
        var ui = _s.Ui;
        for (int i = 0; i < 8; i++)
        {
            var b = _taskForces[i];
            bool available = ui.TaskForces[i] != null;
            b.Up = Bmp(available ? 1005 : 1007);
            b.Down = b.CheckedImage = Bmp(available ? 1006 : 1007);
            b.Caption = available ? TacticalScreen.Text(44417 + i) : "";
            b.Disabled = !ui.TaskForceEnabled(i);
            // Checked only while the current mode is a task force mode for this exact slot.
            b.Checked = ui.Current is TacticalUi.TaskForceMode { Slot: var slot } && slot == i;
            b.TooltipText = Assets.Tip(TacticalScreen.Text(available ? 44435 + i : 44434));
            b.QueueRedraw();
        }
        for (int i = 0; i < 4; i++)
        {
            var b = _fighters[i];
            // An empty fighter colour disables its button and falls back to the generic tooltip.
            b.Disabled = ui.Fighters[i] == null;
            b.Checked = ui.Current is TacticalUi.FighterMode { Colour: var colour } && colour == i;
            b.TooltipText = Assets.Tip(TacticalScreen.Text(ui.Fighters[i] == null ? 44444 : 44445 + i));
        }
        for (int i = 0; i < 4; i++) _navs[i].Checked = ui.NavShown[3 - i];
        _highlightEmpire.Checked = ui.Highlight[1];
        _highlightEmpire.TooltipText = Assets.Tip(TacticalScreen.Text(ui.Highlight[1] ? 44457 : 44456));
        _highlightAlliance.Checked = ui.Highlight[0];
        _highlightAlliance.TooltipText = Assets.Tip(TacticalScreen.Text(ui.Highlight[0] ? 44455 : 44454));
        _pause.Checked = _s.Battle.Paused;
        _pause.Disabled = _s.Battle.InIntro;
        _pause.TooltipText = Assets.Tip(TacticalScreen.Text(_s.Battle.Paused ? 44472 : 44471));
        _deathStar.Visible = ui.DeathStarPanel;
        // Panel state is only touched while it is shown.
        if (_deathStar.Visible)
        {
            // Enabled only at exactly 100, so a partly charged meter leaves the button disabled.
            _superlaser.Disabled = ui.PanelValue != 100; // the game's own max charge
            _superlaser.Checked = ui.Current is TacticalUi.SuperlaserMode;
            _deathStar.QueueRedraw();
        }
    }
}

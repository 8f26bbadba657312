using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

namespace OpenSWR;

/// <summary>
/// What the strategy windows have in common: STRATEGY.DLL's art on a
/// 470x331 panel, one music track, a row of tabs on <see cref="FrontButton"/>s,
/// and the unit cells their lists draw.
/// </summary>
public abstract partial class BattleWindow : Control
{
    /// <summary>
    /// Whether the window belongs to the alliance.  It picks the ink:
    /// red for the alliance, green otherwise.
    /// </summary>
    protected readonly bool A;
    protected Color Ink => A ? new Color(1f, 0f, 0f) : new Color(0f, 1f, 0f);
    protected static readonly Color White = Colors.White;
    protected static readonly Color Black = Colors.Black;

    protected int Tab { get; private set; }

    public Action? Closed { get; set; }

    private readonly AudioStreamPlayer _music = new() { Bus = "Music" };
    private string? _track;
    private readonly List<FrontButton> _tabs = [];

    protected BattleWindow(bool alliance)
    {
        A = alliance;
        Position = new Vector2(96, 57);
        Size = new Vector2(470, 331);
        MouseFilter = MouseFilterEnum.Stop;

        AddChild(_music);
    }

    protected static Texture2D? Pic(int id) => Assets.TryBitmap((ushort)id, "STRATEGY.DLL");

    protected void Blit(int id, float x, float y, float w, float h)
    {
        if (Pic(id) is not { } t) return;
        DrawTextureRect(t, new Rect2(x, y, w, h), tile: false);
        DrawLog.Bitmap(this, t, new Rect2(x, y, w, h));
    }

    protected void Shadowed(Rect2 rect, string text, int font, Color colour, TextFormat format)
    {
        // The black copy is drawn first, one pixel right and down, so the coloured text lands on
        // top of its own shadow.
        Assets.DrawText(this, new Rect2(rect.Position + Vector2.One, rect.Size), text, font, Black, format);
        Assets.DrawText(this, rect, text, font, colour, format);
    }

    /// <summary>
    /// A unit's cell: the caller's header near the top, the unit's picture
    /// layers centred in the cell, and its name halfway between the top of
    /// the art and the bottom of the cell.
    /// </summary>
    protected static void DrawUnitCell(CellList c, Rect2 r, GameState game, Func<SdCommon, string> name, Owner viewer, GameObject? unit, int text, bool small)
    {
        if (text != 0)
            Assets.DrawCellText(c, Line(r, 10, 6), Assets.Stra(text), 6, White, TextFormat.Centred);
        if (unit is null)
            return;

        var layers = ModArt.Layers(game, unit, ScreenViews.Picture(game, ScreenViews.View(game, unit, viewer), viewer, small, true));
        foreach (var (texture, at) in layers)
            CellList.Centred(c, texture, at, r);
        // The name sits halfway between the first layer's top and the cell's bottom. In a 100-high
        // cell with art starting at 40, that is 40 + 60/2 = 70. With no layers it falls back to
        // 50.
        float top = layers.Count > 0 ? layers[0].Item2.Y : 0;
        Assets.DrawCellText(c, Line(r, top + (r.Size.Y - top) / 2, 10), Label(game, name, unit), 10, White, TextFormat.Centred);
    }

    private static Rect2 Line(Rect2 r, float dy, int font) => new(r.Position.X, r.Position.Y + dy, r.Size.X, Assets.LineHeight(font));

    // -- Songs ------------------------------------------------------------

    protected void PlayMusic(string file) => _track = file;

    public override void _Ready()
    {
        // Only a track set before the window enters the tree is ever played. Calling PlayMusic
        // later has no effect.
        if (_track is not { } file || !FrontSettings.MusicOn)
            return;
        // An unreadable or missing track file only leaves the window silent.
        try
        {
            _music.Stream = AudioStreamWav.LoadFromBuffer(File.ReadAllBytes(Path.Combine(Assets.GameDir, "MDATA", file)));
            _music.Play();
        }
        catch (IOException)
        {
        }
    }

    // -- Buttons and tabs ------------------------------------

    protected FrontButton Button(int x, int y, int w, int h, int up, int down, int disabled = 0, int tooltip = 0, Action? command = null)
    {
        var button = new FrontButton
        {
            Up = Pic(up),
            Down = Pic(down),
            DisabledImage = disabled == 0 ? null : Pic(disabled),
            Command = command,
        };
        if (tooltip != 0)
            button.TooltipText = Assets.Tip(Assets.Stra(tooltip));
        button.Place(x, y, w, h);
        AddChild(button);
        return button;
    }

    /// <summary>
    /// A button that stays in while its tab is open, showing its down
    /// picture for as long as it does.
    /// </summary>
    protected void AddTab(int x, int y, int w, int h, int up, int down, int tooltip)
    {
        // The tab is captured at its position in _tabs before it is added, so Select(i) addresses
        // this same button.
        int i = _tabs.Count;
        var button = Button(x, y, w, h, up, down, tooltip: tooltip, command: () => Select(i));
        // Reusing the down picture as the checked picture is what keeps the open tab looking
        // pressed.
        button.CheckedImage = button.Down;
        button.Sound = Assets.Click;
        _tabs.Add(button);
    }

    protected void Select(int index)
    {
        Tab = index;
        for (int i = 0; i < _tabs.Count; i++)
            _tabs[i].Checked = i == index;
        QueueRedraw();
    }

    /// <summary>
    /// Takes the window out of the tree, frees it and raises <see cref="Closed"/>.
    /// </summary>
    protected void Close()
    {
        // After the first call the window is out of the tree, so a second Close returns here and
        // Closed is raised once.
        if (!IsInsideTree())
            return;
        // The window is detached at once rather than waiting for QueueFree, which only takes
        // effect at the end of the frame.
        GetParent().RemoveChild(this);
        QueueFree();
        Closed?.Invoke();
    }

    /// <summary>
    /// The left and right arrows step through the tabs.  Every key counts as
    /// handled.
    /// </summary>
    public virtual bool HandleKey(Key key)
    {
        // Left adds Count - 1 so the modulo wraps backwards without going negative. With 3 tabs,
        // Left from tab 0 gives (0 + 2) % 3 = 2.
        if (_tabs.Count > 0 && key is Key.Left or Key.Right)
            Select((Tab + (key == Key.Left ? _tabs.Count - 1 : 1)) % _tabs.Count);
        return true;
    }

    protected static string Label(GameState game, Func<SdCommon, string> name, GameObject o) => o switch
    {
        Character c => name(c.Definition.Common),
        StarSystem s => name(s.Definition.Common),
        _ => game.Definitions.Resolve(o.Type) is { } record ? name(record.Common) : $"{o.Type:X8}",
    };
}

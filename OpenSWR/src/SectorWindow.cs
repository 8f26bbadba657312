/*
 * Draws a sector map of star systems, each with a picture, resource blocks, a support bar and up
 * to four corner icons, and turns mouse input into a selection of system and mode pairs. Refresh
 * rebuilds the system list from ScreenViews and drops selected pairs that no longer match it.
 * Drawing, hit testing, tooltips and drag images all read that one list. Mode 1 means the system
 * picture, and any other mode means the icon of that mode. A left press stores _press, so a later
 * motion can start a drag and a release can Ctrl-toggle the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

/// One sector map: every known system with its picture and its icons.
public partial class SectorWindow : GameWindow
{
  /// <summary>
  /// The list is replaced on each Refresh and starts empty, so drawing before the first refresh
  /// shows no systems.
  /// </summary>
  private readonly Sector _sector;
  private List<SectorSystem> _systems = [];

  /// <summary>
  /// Each entry pairs a system with a mode: 1 for its picture, otherwise an icon mode such as 4, 8
  /// or 16.
  /// </summary>
  private readonly List<(StarSystem System, int Mode)> _selected = [];
  /// <summary>
  /// Holds the left-press position until the release or until a drag starts or is refused.
  /// </summary>
  private Vector2? _press;
  /// <summary>
  /// Once set, a release does not Ctrl-toggle the selection and further motion does not start a
  /// second drag.
  /// </summary>
  private bool _dragging;

  public Sector Sector => _sector;

  /// Sized for the sector picture.
  public SectorWindow(MainScreen screen, WindowAddress id, Sector sector)
      : base(screen, id, new Vector2(235, 360))
  {
    _sector = sector;
    // The text actually shown depends on the position and comes from _GetTooltip.
    TooltipText = " ";
    Refresh();
  }

  protected override string Title => Screen.DisplayName(_sector.Definition.Common);

  public override GameObject Subject => null;

  public override void _Ready()
  {
    base._Ready();
    AddChild(new Darkened());
    // The button's left edge is the width minus 31, so at width 235 the 14-pixel button spans x
    // 204 to 218, 3 pixels from the top.
    Button(10210, 10211, (int)Size.X - 14 - 3 - 14, 3, () => Screen.Windows.SwapSector(this), 14, 14, Assets.Click);
  }

  public override void Refresh()
  {
    // With no game the previous list and selection stay as they are.
    if (Screen.Game == null)
      return;
    _systems = ScreenViews.Sector(Game, _sector, Side);

    // A picture selection survives while its system is still listed, but an icon selection also
    // needs that icon to be shown.
    _selected.RemoveAll(s => !_systems.Any(x => x.System == s.System && (s.Mode == 1 || IconOf(x, s.Mode).Shown)));
    QueueRedraw();
  }

  /// One icon of a system.
  private static SectorIcon IconOf(SectorSystem s, int mode) => s.Icons.First(i => i.Mode == mode);

  /// An icon occupies a 28×19 corner.
  private static Vector2 IconAt(SectorSystem s, int mode)
  {
    // x and y are the centre of the 37-pixel picture. Mode 4 is top-left, 8 bottom-left, 16
    // top-right and any other mode bottom-right, so a mode 4 icon starts at (X-10, Y-1).
    float x = s.X + 18, y = s.Y + 18;
    return mode switch
    {
      4 => new(x - 28, y - 19),
      8 => new(x - 28, y + 1),
      16 => new(x + 1, y - 19),
      _ => new(x + 1, y + 1),
    };
  }

  /// A system's picture is 37×37.
  private static Rect2 Picture(SectorSystem s) => new(s.X, s.Y, 37, 37);

  /// Mode and owner pick the strategy bitmap.
  private static ushort IconImage(int mode, Owner colour, bool selected)
  {
    int kind = mode switch
    {
      4 => 0,
      8 => 1,
      16 => 2,
      _ => 3,
    };
    int owner = colour switch
    {
      OpenSWR.Sim.Owner.Alliance => 10771,
      OpenSWR.Sim.Owner.Empire => 10779,
      _ => 10787,
    };
    // Each owner has a block of eight bitmaps, with kind choosing a pair and selection the second
    // of it. Example: an Empire mode 16 selected icon gives 10779 + 4 + 1 = 10784.
    return (ushort)(owner + 2 * kind + (selected ? 1 : 0));
  }

  /// Icons are tested before planets.
  private (StarSystem System, int Mode)? Hit(Vector2 p)
  {
    // Icons sit over the picture corners, so they are tried first, and the first shown icon
    // containing the point wins in list order.
    foreach (var s in _systems)
      foreach (var i in s.Icons.Where(i => i.Shown))
      {
        var r = new Rect2(IconAt(s, i.Mode), new Vector2(28, 19));
        if (r.HasPoint(p))
          return (s.System, i.Mode);
      }
    foreach (var s in _systems)
    {
      var r = Picture(s);
      if (r.HasPoint(p))
        return (s.System, 1);
    }
    return null;
  }

  public override List<(GameObject, int)> Selection =>
      _selected.Select(s => ((GameObject)s.System, s.Mode)).ToList();

  /// The system whose picture lies under the point.
  public override GameObject DestAt(Vector2 local) => _systems.FirstOrDefault(s => Picture(s).HasPoint(local))?.System;

  /// A fleet icon gives its fleet; anything else gives the system.
  public override GameObject MoveAt(Vector2 local)
  {
    // Empty space yields null.
    if (Hit(local) is not (var system, var mode))
      return null;
    // A mode 16 icon yields the fleet from ScreenViews.IconFleet, or the system when none is
    // returned.
    if (mode == 16) return ScreenViews.IconFleet(system, Side) ?? (GameObject)system;
    return system;
  }

  /// Selects a system's planet.
  public override void SelectObject(GameObject o)
  {
    if (o is not StarSystem s)
      return;
    _selected.Clear();
    _selected.Add((s, 1));
    QueueRedraw();
  }

  protected override void WindowInput(InputEvent e)
  {
    switch (e)
    {
      case InputEventMouseButton { Pressed: false } up:
        if (up.ButtonIndex == MouseButton.Left)
        {
          // The toggle needs a press recorded in this window, no drag begun, Ctrl held and an item
          // under the release point.
          if (!_dragging && _press is Vector2 pressed && up.CtrlPressed && Hit(up.Position) is var h && h != null)
          {
            if (!_selected.Remove(h.Value))
              _selected.Add(h.Value);
            QueueRedraw();
          }
          _press = null;
          _dragging = false;
        }
        else if (up.ButtonIndex == MouseButton.Right && _selected.Count > 0 && Hit(up.Position) != null)
          Screen.OpenObjectMenu(Selection, GetGlobalMousePosition());
        break;
      case InputEventMouseButton { Pressed: true } down:
        if (down.ButtonIndex != MouseButton.Left && down.ButtonIndex != MouseButton.Right)
          break;
        var pick = Hit(down.Position);
        if (down.ButtonIndex == MouseButton.Left)
        {
          _press = down.Position;
          _dragging = false;
        }
        // A press on empty space leaves the selection unchanged.
        if (pick is not (var system, var mode))
          break;
        // A double-click on an icon selects just that icon and opens its system window. Clearing
        // _press keeps the motion handler from dragging. A double-click on a picture falls through
        // to the plain-click rule.
        if (down.DoubleClick && down.ButtonIndex == MouseButton.Left && mode != 1)
        {
          _selected.Clear();
          _selected.Add((system, mode));
          Screen.OpenSystemWindow(system, mode, GetGlobalMousePosition());
          Screen.SubWindowTip(mode);
          _press = null;
        }
        else if (!down.CtrlPressed && !_selected.Contains(pick.Value))
        {
          _selected.Clear();
          _selected.Add(pick.Value);
        }
        QueueRedraw();
        break;

      // This runs only before a drag has begun and while the left button is still down.
      case InputEventMouseMotion motion when _press is Vector2 first && Input.IsMouseButtonPressed(MouseButton.Left) && !_dragging:
        var picked = Hit(first);
        // A drag starts from a selected item, or from any item with Ctrl held, which adds it.
        // Otherwise _press is cleared, so this press never drags.
        if (picked != null && (_selected.Contains(picked.Value) || motion.CtrlPressed))
        {
          if (!_selected.Contains(picked.Value))
            _selected.Add(picked.Value);
          _dragging = true;
          var (image, offset) = DragImage(picked.Value);
          // The press point is moved into global coordinates by adding the window's global
          // position.
          Screen.BeginDrag(this, first + GetGlobalRect().Position, image, offset);
        }
        else
          _press = null;
        break;
    }
  }

  /// The image of a dragged planet or icon.
  private (Texture2D Image, Vector2 Offset) DragImage((StarSystem System, int Mode) item)
  {
    var s = _systems.First(x => x.System == item.System);
    if (item.Mode == 1)
      return ModArt.SystemPicture(Game.Definitions, s.System, s.Picture, s.Destroyed);
    // The unselected bitmap is used, and its size is passed as the offset.
    ushort image = IconImage(item.Mode, IconOf(s, item.Mode).Colour, false);
    return (Assets.Strategy(image), (Vector2)Assets.BitmapSize(image, "STRATEGY.DLL"));
  }

  /// Owner colours; a destroyed system is drawn in the neutral colour.
  private static Color OwnerColour(Owner o, bool destroyed) => destroyed ? new(0f, 1f, 1f) : o switch
  {
    OpenSWR.Sim.Owner.Alliance => new(1f, 0f, 0f),
    OpenSWR.Sim.Owner.Empire => new(0f, 1f, 0f),
    _ => new(0f, 1f, 1f),
  };

  public override void _Draw()
  {
    UiFrame.Draw(this, new Rect2(Vector2.Zero, Size), false);
    DrawTitle();
    foreach (var s in _systems)
    {
      var frame = Picture(s);
      var (image, size) = ModArt.SystemPicture(Game.Definitions, s.System, s.Picture, s.Destroyed);
      CellList.Centred(this, image, size, frame);

      // The uprising overlay appears only for Alliance or Empire owners.
      if (s.Uprising && s.Owner is OpenSWR.Sim.Owner.Alliance or OpenSWR.Sim.Owner.Empire)
        Overlay((ushort)(s.Owner == OpenSWR.Sim.Owner.Alliance ? 905 : 906), frame);
      if (s.Headquarters)
        Overlay(904, frame);
      if (_selected.Contains((s.System, 1)))
        DrawRect(frame, Colors.White, false);

      // The label is 100 pixels wide, centred on the picture's centre x and placed 48 pixels below
      // its top.
      int label = Assets.LineHeight(10);
      Assets.DrawText(
        this,
        new Rect2(s.X + 18 - 50, s.Y + 48, 100, label),
        Screen.DisplayName(s.System.Definition.Common),
        10, OwnerColour(s.Owner, s.Destroyed), TextFormat.CentredRow);

      if (!s.Destroyed)
      {
        if (s.Explored)
        {
          // Each unit is 3 pixels wide, with energy at Y+39, raw at Y+43 and support at Y+47.
          // _GetTooltip tests these same rectangles, so the two must move together.
          Blocks(new(s.X, s.Y + 39, 3 * s.Energy, 3), s.UsedEnergy, s.Energy, new(1f, 1f, 1f), new(0f, 0f, 1f));
          Blocks(new(s.X, s.Y + 43, 3 * s.Raw, 3), s.UsedRaw, s.Raw, new(1f, 1f, 0f), new(249 / 255f, 92 / 255f, 15 / 255f));
        }
        if (s.Owner != OpenSWR.Sim.Owner.Neutral && s.Populated)
          Bar(new(s.X, s.Y + 47, 37, 3), s.Support, 100, UiFrame.SideColour(A), UiFrame.SideColour(!A));
      }

      foreach (var i in s.Icons.Where(i => i.Shown))
      {
        // The highlighted bitmap is used only for a selected icon whose colour equals Side.
        var others = _selected.Contains((s.System, i.Mode)) && i.Colour == Side;
        ushort image2 = IconImage(i.Mode, i.Colour, others);
        Overlay(image2, new Rect2(IconAt(s, i.Mode), (Vector2)Assets.BitmapSize(image2, "STRATEGY.DLL")));
      }
    }
  }

  /// A bar filled to value/max in the first colour, the rest in the second.
  private void Bar(Rect2 r, int value, int max, Color first, Color rest)
  {
    if (r.Size.X <= 0)
      return;
    Fill(r, rest);
    // The value is clamped into 0..max and truncated. Example: width 37 and support 60 give 37 *
    // 60 / 100 = 22.2, so 22 pixels.
    int w = max > 0 ? (int)(r.Size.X * Mathf.Clamp(value, 0, max) / max) : 0;
    if (w > 0)
      Fill(r with { Size = new Vector2(w, r.Size.Y) }, first);
  }

  private void Fill(Rect2 r, Color c)
  {
    DrawRect(r, c);
    // Every fill is both drawn and recorded through DrawLog.
    DrawLog.Fill(this, r, c, null);
  }

  private void Overlay(ushort image, Rect2 at)
  {
    var t = Assets.Strategy(image);
    DrawTextureRect(t, at, false);
    DrawLog.Bitmap(this, t, at, null, null);
  }

  /// Used units in the first colour, the rest in the second, with a grey divider per unit.
  private void Blocks(Rect2 r, int used, int total, Color first, Color rest)
  {
    if (total <= 0)
      return;
    // Scaling used and total by 3 puts the colour boundary on a block edge. Example: total 5 and
    // used 2 give a 15-pixel bar with its first 6 pixels in the first colour.
    Bar(new Rect2(r.Position, new Vector2(3 * total, r.Size.Y)), 3 * Mathf.Clamp(used, 0, total), 3 * total, first, rest);
    var line = new Color(128 / 255f, 128 / 255f, 128 / 255f);
    for (int i = 0; i < total; i++)
    {
      // Dividers are 1 pixel wide at offsets 0, 3, 6 and so on, one per unit.
      var c = new Rect2(r.Position.X + 3 * i, r.Position.Y, 1, r.Size.Y);
      DrawRect(c, line);
      DrawLog.Line(this, c, line);
    }
  }

  public override string _GetTooltip(Vector2 at)
  {
    // Destroyed systems have no tooltip rows, and the first matching row wins. Grow(1) adds a
    // pixel of slack around each 3-pixel bar.
    foreach (var s in _systems.Where(s => !s.Destroyed))
    {
      if (s.Explored && new Rect2(s.X, s.Y + 39, 3 * s.Energy, 3).Grow(1).HasPoint(at))
        return $"{Assets.Stra(6178)}{Assets.Stra(6180)}{s.UsedEnergy}{Assets.Stra(6181)}{s.Energy}";
      if (s.Explored && new Rect2(s.X, s.Y + 43, 3 * s.Raw, 3).Grow(1).HasPoint(at))
        return $"{Assets.Stra(6179)}{Assets.Stra(6180)}{s.UsedRaw}{Assets.Stra(6181)}{s.Raw}";
      if (s.Owner != OpenSWR.Sim.Owner.Neutral && s.Populated && new Rect2(s.X, s.Y + 47, 37, 3).Grow(1).HasPoint(at))
        return $"{Assets.Stra(6177)}{Assets.Stra(6180)}{s.Support}";
    }
    // An empty string means no tooltip at this point.
    return "";
  }
}

/*
 * Shows a fixed-size confirmation window centered on the map, with a picture, a text box and two
 * buttons. Each Show call takes a fresh serial, so every confirmation gets its own window address;
 * it then opens the window through screen.Windows. Yes runs the caller's action and then closes
 * the window, while No and Escape only close it. Picture chooses the picture's resource id from
 * the dialog id, the side and whether the first selected object sits in a blockaded system.
 */
using System;
using System.Collections.Generic;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

public partial class ConfirmWindow : GameWindow
{
  private readonly Action _yes;
  private readonly ushort _picture;
  private static int _serial;

  private ConfirmWindow(
    MainScreen screen,
    WindowAddress id,
    ushort picture,
    string text,
    Action yes
  )
    : base(screen, id, new Vector2(424, 331))
  {
    _yes = yes;
    _picture = picture;
    // Centers the window on the map and floors to whole pixels. With a map rect at (0,0) sized
    // 640x480: ((640-424)/2, (480-331)/2) = (108, 74.5), which floors to (108, 74).
    Position = (screen.MapRect.Position + (screen.MapRect.Size - Size) / 2).Floor();
    AddChild(
      new TextBox() { Text = text, Position = new Vector2(24, 242), Size = new Vector2(322, 70) }
    );
    // Each tuple gives the button's y, its up and down bitmaps, a tooltip string id and a handler.
    // Both buttons share x 355 and a 51x35 size.
    foreach (
      (int y, int upId, int downId, int tipId, Action command) in new (
        int,
        int,
        int,
        int,
        Action
      )[]
      {
        (244, 10926, 10927, 4864, Yes),
        (281, 10929, 10930, 4865, No),
      }
    )
    {
      var button = new FrontButton()
      {
        Up = Assets.Strategy((ushort)upId),
        Down = Assets.Strategy((ushort)downId),
        Command = command,
        TooltipText = Assets.Tip(Assets.Stra(tipId)),
      };
      button.Place(355, y, 51, 35);
      AddChild(button);
    }
  }

  protected override bool Framed => false;

  protected override string Title => "";

  public static void Show(
    MainScreen screen,
    int id,
    IReadOnlyList<(OpenSWR.Sim.GameObject Object, int RC)> selection,
    string text,
    Action yes
  )
  {
    // _serial is static and is pre-incremented, so the first window gets 1 and each later Show
    // gets a new number.
    var window = new WindowAddress(WindowAddress.Confirm, ++_serial);
    screen.Windows.Open(window, () => new ConfirmWindow(screen, window, Picture(screen.Game, screen.Side, id, selection), text, yes));
  }

  public static ushort Picture(
    GameState game,
    Owner side,
    int id,
    IReadOnlyList<(OpenSWR.Sim.GameObject Object, int RC)> selection
  )
  {
    bool alliance = side == OpenSWR.Sim.Owner.Alliance;
    // Ids 513 and 514 depend on the blockade check. Any other id maps to a base value, and the
    // Empire uses base + 1: id 578 gives 1034 for the Alliance and 1035 otherwise, and unlisted
    // ids give 1038 or 1039.
    if (id is 513 or 514)
      return Blockaded(game, side, selection)
        ? (ushort)(alliance ? 1031 : 1030)
        : (ushort)(alliance ? 1018 : 1019);

    int rc = id switch
    {
      512 => 1032,
      578 => 1034,
      592 => 1036,
      _ => 1038,
    };
    return (ushort)(alliance ? rc : rc + 1);
  }

  public static bool Blockaded(
    GameState game,
    Owner side,
    IReadOnlyList<(OpenSWR.Sim.GameObject Object, int RC)> selection
  )
  {
    // Only the first selected entry is checked, and fleets never count. The blockade comes from
    // the side's Knowledge view of the system, not from the game state directly.
    return selection.Count > 0
      && selection[0].Object is not Fleet
      && selection[0].Object.Container is StarSystem container
      && Knowledge.See(game, container, side).Blockade;
  }

  public override void _Draw()
  {
    var background = Assets.Strategy((ushort)(A ? 11125 : 11126));
    DrawTextureRect(background, new Rect2(Vector2.Zero, Size), tile: false);
    DrawLog.Bitmap(this, background, new Rect2(Vector2.Zero, Size));

    var picture = Assets.Strategy(_picture);
    // The picture is skipped when Assets.Strategy returns null for that id.
    if (picture is not null)
    {
      var center = new Rect2(12, 30, 400, 200);
      DrawTextureRect(picture, center, tile: false);
      DrawLog.Bitmap(this, picture, center);
    }
  }

  private void Yes()
  {
    // The caller's action runs before the window closes.
    _yes();
    Screen.Windows.Close(this);
  }

  private void No()
  {
    Screen.Windows.Close(this);
  }

  public override bool HandleKey(InputEventKey key)
  {
    switch (key.Keycode)
    {
      case Key.Enter or Key.KpEnter:
        Yes();
        break;
      case Key.Escape:
        No();
        break;
      default:
        // Returning false leaves other keys to other handlers.
        return false;
    }
    return true;
  }
}

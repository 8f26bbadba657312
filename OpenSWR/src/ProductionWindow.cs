using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/// <summary>
/// The Production window: picks one of a factory's products and a count, shows what it
/// would cost and how long it takes, and submits the production command.
///
/// One window per factory KIND (which dat the window reads is an argument, not a decoded
/// value). The product chosen last is kept on the screen (LastProduct, one per product
/// slot) rather than on the window, so the choice survives moving off a factory and back.
/// </summary>
public partial class ProductionWindow : GameWindow
{
    public const int WindowId = 98;

    private readonly Command _command;
    private readonly List<SdRecord> _products;

    private DropDownBox _box;
    private NameField _field;
    private FrontButton _done;
    private ProductionEstimate _estimate;
    private int _count;

    ProductionWindow(MainScreen screen, Command command, List<SdRecord> products)
        : base(screen, WindowAddress.Production, new Vector2(210f, 261f))
    {
        _command = command;
        _products = products;
        Rect2 map = screen.MapRect;
        // Centred on the map area and floored to whole pixels so the bitmap art is not drawn
        // between pixels.
        Position = (map.Position + (map.Size - Size) / 2f).Floor();
    }

    /// <summary>
    /// Null when the command has no factory among its targets or the factory can build
    /// nothing.
    /// </summary>
    public static ProductionWindow Create(MainScreen screen, Command command)
    {
        // Only the first manufacturing target is used; any further targets still travel unchanged
        // in Pending's Targets.
        var factory = command.Targets.Select(t => t.Item1)
                                     .OfType<ManufacturingManager>().FirstOrDefault();
        if (factory == null)
            return null;

        // The shipyard reads dat 40, the construction yard 42, and every other kind 41.
        uint dat = factory.Kind == ManufacturingKind.Ship ? 40u :
                   factory.Kind == ManufacturingKind.Construction ? 42u : 41u;
        var products = Research.Buildable(screen.Game, factory.Owner, dat);
        // An empty buildable list gives no window at all, so _products[0] and _box.Selected always
        // index a non-empty list.
        return products.Count == 0 ? null : new ProductionWindow(screen, command, products);
    }

    protected override string Title => Assets.Stra(14352);
    protected override bool Draggable => true;

    /// <summary>
    /// Which of the three last-product slots a product falls in: families 32 to 47 the
    /// first, 20 to 31 the second, everything else the third.
    /// </summary>
    static int Slot(uint product)
    {
        switch (Family.Of(product))
        {
            // Ranges are half-open: 48 falls to the third slot and 20 is the first value of the
            // second.
            case >= 32 and < 48: return 0;
            case >= 20 and < 32: return 1;
            default:             return 2;
        }
    }

    // A product with no picture has id 0.
    static int PictureId(SdRecord r) => ModArt.PictureNumber(r.Common.StringId);

    public override void _Ready()
    {
        base._Ready();

        _box = new DropDownBox
        {
            Position = new Vector2(6, 22), Size = new Vector2(195, 63),
            Count = _products.Count, DrawItem = DrawProduct,
            // On change: estimate again.
            Changed = Estimate,
            // The name and the picture's height.
            ItemText = i => (Screen.DisplayName(_products[i].Common), Picture(_products[i])?.size.Y ?? 0),
            Format = new TextFormat { Center = true, NoClip = true }, Font = 10,
            Colour = Colors.White, RowColours = (Color.Color8(128, 128, 128), Colors.White),
            RowHeight = 70, VisibleRows = 2
        };
        AddChild(_box);

        // The product chosen last time at this kind of factory, else the first.
        var last = Screen.LastProduct[Slot(_products[0].Common.Ref)];
        if (last != null)
        {
            // The same picture, not the same record; a row with no picture matches only
            // the same record.
            int lastPicture = PictureId(last);
            // A picture id of 0 would match every other row without a picture, so those rows match
            // only by record reference.
            int index = _products.FindIndex(p =>
                PictureId(p) == lastPicture && (PictureId(p) != 0 || p.Common.Ref == last.Common.Ref));
            // If nothing matches, the box keeps its default selection.
            if (index >= 0)
                _box.Select(index);
        }

        Add(10606, 10607, 79, 90, 6406, () => _box.Open()); // the list
        Add(10592, 10593, 5, 224, 6411, () => Screen.OpenEncyclopedia(null, _products[_box.Selected].Common.Ref)); // info
        _done = Add(10594, 10595, 73, 224, 6409, Done);     // done
        _done.DisabledImage = Assets.Strategy(11620);
        Add(10596, 10597, 141, 224, 6410, () => Screen.Windows.Close(this, true));

        // The count spinner: steps 1..255 and clamps.
        AddChild(new RepeatButton { Up = Assets.Strategy(10610), Down = Assets.Strategy(10611), Command = () => Step(1),
            TooltipText = Assets.Tip(Assets.Stra(6407)), Position = new Vector2(189f, 196f),
            Size = Assets.BitmapSize(10610, "STRATEGY.DLL") });
        AddChild(new RepeatButton { Up = Assets.Strategy(10612), Down = Assets.Strategy(10613), Command = () => Step(-1),
            TooltipText = Assets.Tip(Assets.Stra(6408)), Position = new Vector2(189f, 205f),
            Size = Assets.BitmapSize(10612, "STRATEGY.DLL") });

        // Digits only, typing estimates again, Enter submits.
        _field = new NameField(new Vector2(141f, 196f), new Vector2(45f, 17f), 4, 3)
        {
            Shadow = false, Accept = char.IsAsciiDigit, TooltipText = Assets.Tip(Assets.Stra(6412)),
            TextChanged = _ => { _count = Parse(); Estimate(); }, Submitted = Done,
            OtherKey = k =>
            {
                // The field takes keypad plus and minus itself because its Accept filter lets only
                // digits through as text; any other key is returned as unhandled.
                if (k.Keycode == Key.KpSubtract || k.Keycode == Key.KpAdd) Step(k.Keycode == Key.KpAdd ? 1 : -1);
                else if (k.Keycode == Key.Escape) Screen.Windows.Close(this, true);
                else return false;
                return true;
            }
        };
        // The count starts at 1; SetText raises no TextChanged, so the count is set here and
        // estimated by the explicit call below.
        _field.SetText("1");
        _count = 1;
        AddChild(_field);
        // Deferred because the field cannot take focus until it is inside the tree.
        _field.CallDeferred(Control.MethodName.GrabFocus);

        // Runs after _done exists, since Estimate sets its Disabled flag.
        Estimate();
    }

    FrontButton Add(int up, int down, int x, int y, int tip, Action command)
    {
        var b = new FrontButton
        {
            Up = Assets.Strategy((ushort)up), Down = Assets.Strategy((ushort)down),
            Command = command, TooltipText = Assets.Tip(Assets.Stra(tip))
        };
        var size = Assets.BitmapSize((ushort)up, "STRATEGY.DLL");
        b.Place(x, y, size.X, size.Y);
        AddChild(b);
        return b;
    }

    /// <summary>
    /// Empty, non-numeric or overflowing text counts as 1; any parsed value is clamped to 1..255,
    /// so "0" gives 1 and "900" gives 255.
    /// </summary>
    int Parse() => int.TryParse(_field.Text, out int n) ? Math.Clamp(n, 1, 255) : 1;

    /// <summary>
    /// Steps from the parsed field text rather than _count, so a half-typed value is read first;
    /// 255 plus one stays 255 and 1 minus one stays 1, and the field is rewritten with the clamped
    /// value.
    /// </summary>
    void Step(int d) { _count = Math.Clamp(Parse() + d, 1, 255); _field.SetText(_count.ToString()); Estimate(); }

    /// <summary>
    /// Fields are the product reference and the count, in that order; Type, Side and Targets are
    /// copied from the command the window was opened with.
    /// </summary>
    Command Pending => new Command(_command.Type, _command.Side)
    { Targets = _command.Targets, Fields = new[] { _products[_box.Selected].Common.Ref, (uint)_count } };

    void Estimate()
    {
        _estimate = Economy.ProductionEstimate(Screen.Game, Pending);
        // An invalid estimate disables Done only; Enter, the field's submit and Demo still call
        // Done directly.
        _done.Disabled = !_estimate.Valid;
        QueueRedraw();
    }

    void Done()
    {
        // Reparsed here because the field may not hold a clamped value yet; the submitted count is
        // always 1..255.
        _count = Parse();
        SdRecord chosen = _products[_box.Selected];
        // Remembered under the slot of the chosen product, which may differ from the slot read on
        // opening if this factory's list spans families.
        Screen.LastProduct[Slot(chosen.Common.Ref)] = chosen;
        // The window is closed before the command is submitted, and Pending is built after closing
        // from _box and _count, which are still held.
        Screen.Windows.Close(this, true);
        Screen.Submit(Pending);
    }

    /// <summary>
    /// Enter submits; keypad plus and minus step the count.
    /// </summary>
    public override bool HandleKey(InputEventKey key)
    {
        switch (key.Keycode)
        {
            case Key.Enter: case Key.KpEnter: Done(); return true;
            case Key.KpAdd: case Key.KpSubtract: Step(key.Keycode == Key.KpAdd ? 1 : -1); return true;
        }
        return false;
    }

    /// <summary>Drives the window from outside, for a demonstration.</summary>
    public void Demo(int product, int count, bool done)
    {
        _box.Select(product);
        _field.SetText(count.ToString());
        // Parsed through the same clamp as typing, so a demo count outside 1..255 is clamped.
        _count = Parse();
        Estimate();
        if (done)
            Done();
    }

    /// <summary>The list open, for a demonstration.</summary>
    public void DemoOpenList() => _box.Open();

    // The mod's own picture of the product, else the install's.
    (Texture2D tex, Vector2 size)? Picture(SdRecord p) => ModArt.Picture(Game.Definitions, p.Common.Ref, 0)
        ?? ModArt.Install(true, PictureId(p));

    void DrawProduct(CanvasItem c, int i, Rect2 r)
    {
        if (Picture(_products[i]) is (Texture2D tex, Vector2 size))
            CellList.Centred(c, tex, size, r);
    }

    /// <summary>
    /// Values above 9999 are shown as 9999 so they fit their boxes; for example 12000 draws as
    /// "9999".
    /// </summary>
    static string Clamp(int v) => Math.Min(v, 9999).ToString();

    public override void _Draw()
    {
        Texture2D art = Assets.Strategy(10800);
        DrawTextureRect(art, new Rect2(Vector2.Zero, Size), false);
        DrawLog.Bitmap(this, art, new Rect2(Vector2.Zero, Size));
        ushort cap = (ushort)(A ? 10801 : 10802); Texture2D capTex = Assets.Strategy(cap);
        Rect2 capRect = new Rect2(new Vector2(2, 2), Assets.BitmapSize(cap, "STRATEGY.DLL"));
        DrawTextureRect(capTex, capRect, false); DrawLog.Bitmap(this, capTex, capRect);
        Assets.DrawText(this, new Rect2(2, 2, 202, 14), Title, 5, Colors.Black,
            new TextFormat { Center = true, SingleLine = true });

        // The values in white, a dash where the estimate is not valid; the labels in the
        // key colour.
        ProductionEstimate e = _estimate;
        string dash = Assets.Stra(14358), gap = Assets.Stra(14357);
        // Refined and Maintenance use font 4; the day rows below use font 10 with the gap string
        // appended after the number.
        Assets.DrawText(this, new Rect2(36, 110, 64, 23), e.Valid ? Clamp(e.Refined) : dash, 4, Colors.White,
            new TextFormat { Center = true, VCenter = true, SingleLine = true, NoClip = true });
        Assets.DrawText(this, new Rect2(138, 110, 64, 23), e.Valid ? Clamp(e.Maintenance) : dash, 4, Colors.White,
            new TextFormat { Center = true, VCenter = true, SingleLine = true, NoClip = true });
        Color key = Color.Color8(255, 251, 240);
        Assets.DrawText(this, new Rect2(10, 145, 125, 15), Assets.Stra(14354), 10, key, TextFormat.Row);
        Assets.DrawText(this, new Rect2(140, 145, 60, 15), e.Valid ? Clamp(e.BuildDays) + gap : dash, 10,
            Colors.White, new TextFormat { Right = true, VCenter = true, SingleLine = true, NoClip = true });
        Assets.DrawText(this, new Rect2(10, 165, 125, 15), Assets.Stra(14355), 10, key, TextFormat.Row);
        Assets.DrawText(this, new Rect2(140, 165, 60, 15), e.Valid ? Clamp(e.DeliveryDays) + gap : dash, 10,
            Colors.White, new TextFormat { Right = true, VCenter = true, SingleLine = true, NoClip = true });
        Assets.DrawText(this, new Rect2(20, 196, 118, 15), Assets.Stra(14353), 4, key,
            new TextFormat { Right = true, SingleLine = true });
    }
}

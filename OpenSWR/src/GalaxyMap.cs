using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/// <summary>
/// The galaxy map. It draws the background bitmap, a dot per system coloured by owner, fleet
/// markers with counts, alert rings, the 'U' uprising caption and the sector names. Under a
/// filter mode it draws each matching system's glyph over the dimmed copy instead. Coordinates
/// are logical pixels of the galaxy bitmap. Each system is a 17x17 cell at
/// (floor(x*607/1024), floor(y*437/1024)).
/// </summary>
public partial class GalaxyMap : Node2D
{
    private const ushort GalaxyBitmap = 902;
    private const float HoverRadius = 4f;

    private Texture2D _galaxy;
    private Texture2D _dimmed;

    /// <summary>The dimmed picture's tint. A mod's galaxy picture doubles as the dimmed copy,
    /// drawn darkened.</summary>
    private Color _dimModulate = Colors.White;

    /// <summary>The galaxy bitmap's size, in logical pixels.</summary>
    private Vector2 _logicalSize;
    private int _filter = 128;
    private Dictionary<StarSystem, FilterCell> _cells = new();
    private List<SectorRecord> _sectors = new();
    private List<SystemRecord> _systems = new();
    private Dictionary<uint, SectorRecord> _sectorByIndex = new();
    private Dictionary<int, string> _names = new();
    private IReadOnlyDictionary<uint, string> _modNames = new Dictionary<uint, string>();
    private Dictionary<Sector, Rect2> _sectorBoxes = new();
    private bool _showSectors = true;
    private Dictionary<SystemRecord, StarSystem> _state = new();

    private static readonly FontVariation BoldFont = new FontVariation
    {
        BaseFont = ThemeDB.FallbackFont,
        VariationEmbolden = 0.8f,
    };

    /// <summary>The side whose view the map shows.</summary>
    public Owner Side { get; set; } = OpenSWR.Sim.Owner.Alliance;

    /// <summary>True while something covers the map, so that nothing counts as hovered.</summary>
    public Func<bool> Covered { get; set; }

    /// <summary>The selected fleet; its system gets a white ring.</summary>
    public Fleet Selected { get; set; }

    /// <summary>The galaxy bitmap's size in logical pixels.</summary>
    public Vector2 Size => _logicalSize;

    public int SectorCount => _sectors.Count;
    public int SystemCount => _systems.Count;

    /// <summary>The description of the system under the cursor, or null off a system.</summary>
    public string HoverText => _hovered is { } s ? Describe(s) : null;
    private SystemRecord _hovered;
    private Sector _hoveredSector;
    public event Action HoverChanged;

    /// <summary>The game's system under the cursor, or null.</summary>
    public StarSystem HoveredSystem => _hovered is null ? null : _state.GetValueOrDefault(_hovered);

    private GameState _game;

    public GameState Game
    {
        get => _game;
        set
        {
            _game = value;
            // ToDictionary throws if two game systems share one definition, so each definition
            // must belong to exactly one system.
            _state = value?.Systems.ToDictionary(s => s.Definition) ??
                     new Dictionary<SystemRecord, StarSystem>();
            // Each sector's box is the union of its systems' 17x17 cells. GroupBy yields only
            // non-empty groups, so Aggregate always has at least one cell to work with.
            _sectorBoxes = value?.Systems.GroupBy(s => s.Sector).ToDictionary(
                g => g.Key,
                g => g.Select(s => new Rect2(Pixel(s.Definition.X, s.Definition.Y),
                                             new Vector2(17, 17))).Aggregate((a, b) => a.Merge(b)))
                ?? new();
            // The old hovered record and sector may not exist in the new game, so both are cleared
            // before Refresh notifies listeners.
            _hovered = null;
            _hoveredSector = null;
            Refresh();
        }
    }

    /// <summary>The map filter mode; 128 is none.</summary>
    public int FilterMode
    {
        get => _filter;
        set { _filter = value; Refresh(); }
    }

    /// <summary>Whether the sector names are drawn.</summary>
    public bool ShowSectors
    {
        get => _showSectors;
        set { _showSectors = value; QueueRedraw(); }
    }

    private IEnumerable<SystemRecord> VisibleSystems =>
        _game is null ? _systems : _state.Keys;

    /// <summary>The values the filter mode matches against, for the modes that take any.</summary>
    public IReadOnlyCollection<int> FilterList { get; set; }

    /// <summary>Recalculates the filter's cells for the current game and mode, and redraws.</summary>
    public void Refresh()
    {
        // With no game, or with mode 128, there are no cells, and _Draw falls back to the normal
        // map.
        _cells = _game is null || _filter == 128 ? new() : MapFilter.Cells(_game, Side, _filter, FilterList);
        QueueRedraw();
        HoverChanged?.Invoke();
    }

    /// <summary>Loads the galaxy bitmaps, the sector and system tables and the string table.</summary>
    /// <param name="definitions">An override for the install's definition files, such as a mod's. Its galaxy
    /// picture and names replace the install's as well.</param>
    public void Load(string gameDir, GameDefinitions definitions = null)
    {
        Image pink2 = GameFiles.LoadBitmap(gameDir, "STRATEGY.DLL", 902);
        _logicalSize = pink2.GetSize();
        _galaxy = ImageTexture.CreateFromImage(pink2);
        Image pink3 = GameFiles.LoadBitmap(gameDir, "STRATEGY.DLL", 903);
        _dimmed = ImageTexture.CreateFromImage(pink3);
        DrawLog.Register(_galaxy, "STRATEGY.DLL", 902, pink2.GetSize(), -1);
        DrawLog.Register(_dimmed, "STRATEGY.DLL", 903, pink3.GetSize(), -1);

        _dimModulate = Colors.White;
        if (definitions?.GalaxyPicture is { } galaxyPicture &&
            Image.LoadFromFile(galaxyPicture) is { } galaxyImage && !galaxyImage.IsEmpty())
        {
            // A readable mod picture replaces both textures, and the dim tint set below darkens it
            // for filter modes.
            _galaxy = _dimmed = ImageTexture.CreateFromImage(galaxyImage);
            DrawLog.Tag(_galaxy, "mod:galaxy");
            // When no mod picture is used, this tint stays white because the install's own dimmed
            // bitmap is already dark.
            _dimModulate = new Color(0.35f, 0.35f, 0.35f);
        }
        else if (definitions?.GalaxyPicture is { } unreadable)
            // The mod's picture would not read, so the install's picture stands.
            GD.PushError($"mod galaxy picture '{unreadable}' cannot be read; the install's galaxy is drawn.");
        // The sector and system tables come from the definitions when they supply them, and
        // otherwise from the install's GData files.
        _sectors = definitions?.Sectors ?? SectorRecord.Read(File.ReadAllBytes(Path.Combine(gameDir, "GData", "SECTORSD.DAT")));
        _systems = definitions?.Systems ?? SystemRecord.Read(File.ReadAllBytes(Path.Combine(gameDir, "GData", "SYSTEMSD.DAT")));
        _modNames = definitions?.Names ?? new Dictionary<uint, string>();
        // ToDictionary throws on a duplicate sector index. Describe looks sectors up by index
        // through this dictionary.
        _sectorByIndex = _sectors.ToDictionary(s => s.Common.Index);

        _names = StringTable.All(PeResources.Load(Path.Combine(gameDir, "TEXTSTRA.DLL")));
        QueueRedraw();
    }

    /// <summary>Tracks the system within four logical pixels of the cursor and the sector box under
    /// it; redraws and notifies when either changes.</summary>
    public override void _Process(double delta)
    {
        if (_galaxy == null) return;
        Vector2 mouse = GetLocalMousePosition();
        // The hover radius is four screen pixels turned into logical pixels, so it keeps the same
        // size on screen at any zoom. At a canvas scale of 2 it is 2 logical pixels.
        float radius = 4f / GetGlobalTransformWithCanvas().Scale.X;
        // MinBy gives null when there are no systems, and the null check below relies on that.
        SystemRecord s = VisibleSystems.MinBy(r => WorldPos(r).DistanceTo(mouse));
        bool covered = Covered?.Invoke() == true;
        SystemRecord hovered = covered ? null :
            (s != null && WorldPos(s).DistanceTo(mouse) <= radius ? s : null);
        // When no box holds the cursor, FirstOrDefault returns the default pair, whose Key is
        // null, so no sector counts as hovered.
        Sector sector = covered ? null : _sectorBoxes.FirstOrDefault(b => b.Value.HasPoint(mouse)).Key;
        // Redrawing and notifying happen only on a change, not every frame.
        if (hovered != _hovered || sector != _hoveredSector)
        {
            _hovered = hovered;
            _hoveredSector = sector;
            QueueRedraw();
            HoverChanged?.Invoke();
        }
    }

    public override void _Draw()
    {
        if (_galaxy == null) return;
        if (_filter != 128 && _game is not null)
        {
            // Under a filter: the dimmed picture, each matching system's glyph over it.
            DrawTextureRect(_dimmed, new Rect2(Vector2.Zero, _logicalSize), false, _dimModulate);
            DrawLog.Bitmap(this, _dimmed, new Rect2(Vector2.Zero, _logicalSize));
            foreach (var (s, f) in _cells)
            {
                Vector2 v = Pixel(s.Definition.X, s.Definition.Y);
                // A hidden cell always shows glyph 10158, whatever its own glyph is. A glyph of 0
                // draws nothing.
                int g = f.Hidden ? 10158 : f.Glyph;
                if (g != 0)
                {
                    var tex = Assets.Strategy((ushort)g);
                    // The glyph is inset by one pixel on each side, so it fills 15x15 inside the
                    // 17x17 cell.
                    DrawTextureRect(tex, new Rect2(v + Vector2.One, new Vector2(15, 15)), false);
                    DrawLog.Bitmap(this, tex, new Rect2(v + Vector2.One, new Vector2(15, 15)));
                }
            }
            DrawSectorNames();
            return;
        }

        // The normal map draws in this order: picture, dots, markers, names. Each layer covers the
        // one before it.
        DrawTextureRect(_galaxy, new Rect2(Vector2.Zero, _logicalSize), false);
        DrawLog.Bitmap(this, _galaxy, new Rect2(Vector2.Zero, _logicalSize));
        foreach (SystemRecord s in VisibleSystems)
        {
            Vector2 p = WorldPos(s);
            Color colour = SystemColor(s);
            DrawCircle(p, 1.5f, colour);
            DrawLog.Ellipse(this, p, 1.5f, colour, true);
        }

        if (_game is not null)
        {
            Dictionary<StarSystem, List<Fleet>> fleets = SeenFleets();
            // Every system gets a call, even without fleets, because DrawMarkers also draws the
            // alerts and the selection ring.
            foreach (var (_, s) in _state)
                DrawMarkers(WorldPos(s.Definition), s, fleets.GetValueOrDefault(s) ?? new());
        }
        DrawSectorNames();
    }

    /// <summary>The sector names: centred at the top of the box around the sector's systems, or
    /// on the sector's own position when no box exists; bold and opaque on the sector under the
    /// cursor.</summary>
    private void DrawSectorNames()
    {
        if (!_showSectors) return;
        Dictionary<SectorRecord, (Rect2 box, bool hover)> boxes = _sectorBoxes.ToDictionary(
            b => b.Key.Definition, b => (b.Value, b.Key == _hoveredSector));
        // Only the sectors within the game's galaxy size.
        foreach (SectorRecord s in _sectors.Where(s => _game is null ||
                                                       s.GalaxySize <= _game.Settings.GalaxySize))
        {
            string name = DisplayName(s.Common);
            bool boxed = boxes.TryGetValue(s, out var box);
            Font font = boxed && box.hover ? BoldFont : ThemeDB.FallbackFont;
            Vector2 size = font.GetStringSize(name, fontSize: 8);
            // A boxed name sits one pixel below the top of the box, centred across it. An unboxed
            // name is centred on the sector's own cell centre.
            Vector2 at = boxed
                ? new Vector2(box.box.GetCenter().X - size.X / 2f, box.box.Position.Y + 1f)
                : Pixel(s.X, s.Y) + new Vector2(8.5f - size.X / 2f, 8.5f);
            var colour = new Color(0.5f, 1, 1, boxed && box.hover ? 1f : 0.8f);
            DrawString(font, at, name, HorizontalAlignment.Left,
                       -1, 8, colour);
            DrawLog.String(this, font, at, name, 8, colour);
        }
    }

    /// <summary>A system's dot colour: by the owner the side sees, darkened when unpopulated;
    /// without a game, gold for family 0x90 and white otherwise.</summary>
    private Color SystemColor(SystemRecord s)
    {
        if (!_state.TryGetValue(s, out StarSystem sys) || _game is null)
            return s.Common.Family == 0x90 ? Colors.Gold : Colors.White;
        Seen seen = Knowledge.See(_game, sys, Side);
        if (!seen.Populated)
            return OwnerColor(seen.Owner).Darkened(0.6f);
        return OwnerColor(seen.Owner);
    }

    private static Color OwnerColor(Owner o) => o switch
    {
        OpenSWR.Sim.Owner.Alliance => new Color(1f, 0.35f, 0.25f),
        OpenSWR.Sim.Owner.Empire => new Color(0.35f, 0.60f, 1f),
        _ => new Color(0.75f, 0.75f, 0.75f),
    };

    /// <summary>The fleets shown at each system. The side's own and live fleets show at their
    /// containing system while they exist and hold a completed capital ship; the others' show
    /// where the side last saw them, when that view exists and holds a completed ship.</summary>
    private Dictionary<StarSystem, List<Fleet>> SeenFleets()
    {
        var fleets = new Dictionary<StarSystem, List<Fleet>>();
        GameState st = _game;
        if (st is null)
            return fleets;
        foreach (Fleet f in st.Fleets)
        {
            StarSystem at;
            // A fleet of another side that is not seen live is placed where the side last saw it,
            // not where it really is.
            if (f.Owner != Side && !Knowledge.IsLive(f, Side))
                at = Knowledge.Location(st, f, Side) is StarSystem viewed &&
                     ScreenViews.View(st, f, Side) is { Existing: true } &&
                     ScreenViews.Ships(st, f, Side).Any(x => x.Completed)
                    ? viewed : null;
            else
                at = f.Container is StarSystem live && f.Existing &&
                     f.Contents.Any(x => Family.IsCapitalShip(x.Type) && x.Completed)
                    ? live : null;
            if (at is not null)
            {
                if (!fleets.TryGetValue(at, out var list))
                    fleets[at] = list = new List<Fleet>();
                list.Add(f);
            }
        }
        return fleets;
    }

    /// <summary>A system's fleet markers: the side's own square on the left, hollow when all its
    /// fleets are en route, the others' on the right, with counts above one; a white ring for
    /// the selected fleet, red and orange rings for a pending battle or a blockade, and 'U' for
    /// an uprising.</summary>
    private void DrawMarkers(Vector2 at, StarSystem s, List<Fleet> fleets)
    {
        var font = ThemeDB.FallbackFont;
        int mine = fleets.Count(f => f.Owner == Side);
        int theirs = fleets.Count - mine;
        bool selected = Selected is { } chosen && chosen.Container == s;
        // Alerts show only at the side's own systems and those it sees live.
        bool live = s.Owner == Side || Knowledge.IsLive(s, Side);
        // Nothing is drawn, and the transform is never set, when there is no fleet, no selection
        // and no visible alert.
        if (mine == 0 && theirs == 0 && !selected && !(live &&
            (s.BattlePending || s.Blockade || s.Uprising)))
            return;
        // Marker offsets are relative to the system centre. xf repeats the same translation for
        // the draw log.
        DrawSetTransform(at);
        var xf = new Transform2D(0, at);
        Owner other = Side == OpenSWR.Sim.Owner.Alliance ? OpenSWR.Sim.Owner.Empire : OpenSWR.Sim.Owner.Alliance;
        // The side's square is hollow only when every one of its fleets here is en route.
        if (mine > 0)
            MarkerSquare(new Vector2(-6, -7), mine, Side, fleets.Where(f => f.Owner == Side).All(f => f.Enroute));
        if (theirs > 0)
            MarkerSquare(new Vector2(2, -7), theirs, other, false);
        if (selected)
            Ring(6, Colors.White);
        if (live)
        {
            // A pending battle takes the place of the blockade ring, so only one of the two rings
            // ever shows.
            if (s.BattlePending) Ring(4.5f, Colors.Red);
            else if (s.Blockade) Ring(4.5f, Colors.Orange);
            if (s.Uprising)
            {
                DrawString(font, new Vector2(-2.5f, 11), "U", fontSize: 7, modulate: Colors.Yellow);
                DrawLog.String(this, font, new Vector2(-2.5f, 11), "U", 7, Colors.Yellow, xf);
            }
        }
        // The transform is reset so that later drawing, such as the sector names, is not shifted.
        DrawSetTransform(Vector2.Zero);

        void MarkerSquare(Vector2 offset, int n, Owner owner, bool hollow)
        {
            var rect = new Rect2(offset, new Vector2(4, 4));
            DrawRect(rect.Grow(0.5f), Colors.Black);
            DrawLog.Fill(this, rect.Grow(0.5f), Colors.Black, xf);
            if (hollow) { DrawRect(rect, OwnerColor(owner), false, 1f); DrawLog.Frame(this, rect, OwnerColor(owner), xf); }
            else { DrawRect(rect, OwnerColor(owner)); DrawLog.Fill(this, rect, OwnerColor(owner), xf); }
            if (n > 1)
            {
                // The count goes left of the left square and right of the right square, so it
                // never overlaps the other marker.
                Vector2 textAt = offset + (offset.X < 0 ? new Vector2(-6, 4) : new Vector2(5, 4));
                string digits = n.ToString();
                DrawString(font, textAt, digits, fontSize: 7, modulate: OwnerColor(owner));
                DrawLog.String(this, font, textAt, digits, 7, OwnerColor(owner), xf);
            }
        }

        void Ring(float radius, Color colour)
        {
            DrawArc(Vector2.Zero, radius, 0, Mathf.Pi * 2, 20, colour);
            DrawLog.Ellipse(this, Vector2.Zero, radius, colour, false, xf);
        }
    }

    /// <summary>A system record's description: the game's view when there is a game, else the
    /// record's own data.</summary>
    private string Describe(SystemRecord s)
    {
        if (_state.TryGetValue(s, out StarSystem sys)) return Describe(sys);
        // The indexer throws if the record's sector index has no sector.
        SectorRecord sr = _sectorByIndex[s.SectorIndex];
        string band = s.Common.Family == 0x90 ? "core" : "rim";
        return $"{DisplayName(s.Common)}   sector: {DisplayName(sr.Common)} (group {sr.Group}, galaxy size {sr.GalaxySize})   {band}   pos: ({s.X}, {s.Y})   index {s.Common.Index}   string {s.Common.StringModule}:{s.Common.StringId}   unk1C {s.Picture}";
    }

    /// <summary>A game system's description, as the hover text shows it.</summary>
    public string DescribeSystem(StarSystem s) => Describe(s);

    private string Describe(StarSystem s)
    {
        if (_game is null) return "";
        GameState game = _game;
        Seen seen = Knowledge.See(game, s, Side);
        bool mine = s.Owner == Side || Knowledge.IsLive(s, Side);
        // Only objects that exist and that the side owns, sees live, or places at this system are
        // counted.
        var objs = Nested(s).Where(o => o.Existing && (o.Owner == Side || Knowledge.IsLive(o, Side) ||
                                                   Knowledge.Location(game, o, Side) == s)).ToList();
        // The two support figures always add up to 100. For example, A 70 shows E 30.
        string support = seen.Populated ? $"support A {seen.Support} / E {100 - seen.Support}" : "unpopulated / unknown";
        // Battle and blockade show only where the side owns the system or sees it live. The
        // uprising flag comes from the side's view.
        string alert = (s.BattlePending && mine ? " BATTLE" : "") + (s.Blockade && mine ? " blockade" : "") +
                       (seen.Uprising ? " uprising" : "");
        string fleets = string.Join("; ", (SeenFleets().GetValueOrDefault(s) ?? new List<Fleet>())
            .Select(f =>
            {
                if (f.Owner != Side && !Knowledge.IsLive(f, Side))
                {
                    // Another side's fleet shows the view the side holds of it.
                    ViewObject v = ScreenViews.View(game, f, Side);
                    return $"{v.Owner} fleet {f.Id:X} (last seen): {ScreenViews.FleetContents(game, new[] { f }, 102, Side).Count} ships " +
                           $"{ScreenViews.FleetContents(game, new[] { f }, 103, Side).Count} fighters " +
                           $"{ScreenViews.FleetContents(game, new[] { f }, 104, Side).Count} troops";
                }
                var list = Nested(f).ToList();
                string eta = f.Enroute ? $" en route, ETA day {f.Eta}" : "";
                // Fighters are the families from 28 to 31 inclusive.
                return $"{f.Owner} fleet {f.Id:X}: {list.Count(x => Family.IsCapitalShip(x.Type))} ships {list.Count(x => Family.Of(x.Type) is >= 28 and < 32)} fighters {list.Count(x => Family.IsTroop(x.Type))} troops{eta}";
            }));
        string chars = string.Join(", ", objs.OfType<Character>().Select(
            c => DisplayName(c.Definition.Common) + (c.Captured ? " (prisoner)" : "")));
        return $"{DisplayName(s.Definition.Common)} ({(s.IsCore ? "core" : "rim")}): {seen.Owner}{alert}   {support}" +
               (mine ? $"   energy {s.Energy} raw {s.RawMaterials}" : "") +
               $"   facilities {objs.Count(o => Family.IsFacility(o.Type))} troops {objs.Count(o => Family.IsTroop(o.Type) && o.Container == s)}" +
               (fleets == "" ? "" : "\n" + fleets) + (chars == "" ? "" : "\n" + chars);
    }

    /// <summary>The first system of the sector under the cursor, or null when the cursor is over
    /// no sector or there is no game.</summary>
    public StarSystem SectorSystemAt()
    {
        if (_hoveredSector is null || _game is null) return null;
        // First throws when nothing matches. A hovered sector always has at least one system,
        // because its box is built from its systems.
        return _game.Systems.First(s => s.Sector == _hoveredSector);
    }

    public string Text(int id) => _names.GetValueOrDefault(id);

    /// <summary>The mod's substitute name when there is one, else the install's string.</summary>
    public string DisplayName(SdCommon c) => _modNames.TryGetValue(c.Ref, out string n) ? n : _names.GetValueOrDefault((int)c.StringId, $"#{c.StringId}");

    public Vector2 ScreenPosition(StarSystem s) => GetGlobalTransformWithCanvas() * WorldPos(s.Definition);

    /// <summary>A 1024x1024 galaxy coordinate's cell corner on the 607x437 map, in whole logical
    /// pixels.</summary>
    public static Vector2 Pixel(float x, float y) =>
        new Vector2((float)Math.Floor(x * 607 / 1024), (float)Math.Floor(y * 437 / 1024));

    /// <summary>A system's 17x17 cell centre.</summary>
    private Vector2 WorldPos(SystemRecord s) => Pixel(s.X, s.Y) + new Vector2(8.5f, 8.5f);

    /// <summary>Everything nested inside an object, each object before its own contents.</summary>
    internal static IEnumerable<GameObject> Nested(GameObject o) =>
        o.Contents.SelectMany(c => Nested(c).Prepend(c));
}

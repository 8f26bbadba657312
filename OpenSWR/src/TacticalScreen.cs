using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using Array = Godot.Collections.Array;

/// The tactical screen. The battle's three-dimensional picture sits in its own sub-viewport,
/// over the screen's backdrop. The cursor becomes a cross over a target.
public partial class TacticalScreen : Control
{
    internal const string Dll = "TACTICAL.DLL";
    internal readonly TacticalBattle Battle;
    internal readonly GameDefinitions Definitions;
    internal TacticalUi Ui => Battle.Ui;
    /// <summary>
    /// The picture renders in its own world with a clear background, so the screen's bitmap shows
    /// through behind the ships.
    /// </summary>
    readonly SubViewport _viewport = new() { Size = new Vector2I(878, 874), OwnWorld3D = true,
        Msaa3D = Viewport.Msaa.Msaa4X, TransparentBg = true };
    readonly Camera3D _camera = new() { KeepAspect = Camera3D.KeepAspectEnum.Width };
    readonly Dictionary<TacticalUnit, Node3D> _nodes = [];
    readonly Dictionary<TacticalNavPoint, MeshInstance3D> _navNodes = [];
    readonly ImmediateMesh _boxes = new();
    const float NavSize = 0.8f;
    internal static readonly Rect2 View = new(17, 30, 439, 437);
    Node3D _world;
    int _shotsSeen, _superSeen;
    public Action Finished { get; set; }
    public Action OptionsRequested { get; set; }
    MoviePlayer _movie;
    TacticalHud _hud;
    TacticalPanel _panel;
    (int Op, double At)? _held;
    bool _finished;
    readonly Control _overlay = new() { Position = View.Position, Size = View.Size,
        MouseFilter = MouseFilterEnum.Ignore };
    readonly bool _starfield, _planet, _pyro, _high, _holocube;
    /// <summary>
    /// The seed comes from the clock and is kept at least one, so the presentation's rolls differ
    /// from run to run and never start from a zero seed.
    /// </summary>
    readonly GameRandom _present = new(Math.Max(1, (int)(Time.GetTicksUsec() % int.MaxValue)));

    public TacticalScreen(TacticalBattle battle, GameDefinitions definitions)
    {
        Battle = battle;
        Definitions = definitions;
        // The sounds draw on the presentation's own generator, so picking among variants never
        // moves the battle's random sequence.
        _sounds = new TacticalSounds(Battle.Local, new Sink(this),
            count => _present.Rand(count));
        _starfield = FrontSettings.Display(DisplayOption.Starfield);
        _planet = FrontSettings.Display(DisplayOption.Planet);
        _pyro = FrontSettings.Display(DisplayOption.Pyrotechnics);
        _high = FrontSettings.Display(DisplayOption.HighDetailModels);
        _holocube = FrontSettings.Display(DisplayOption.Holocube);
        Battle.StartIntro();
        Size = new Vector2(640, 480);
        MouseFilter = MouseFilterEnum.Stop;
        foreach (var unit in Battle.Units)
        {
            var node = unit.Fighter ? Fighter(unit) : TacticalModels.Ship(Definitions, unit.Object.Type);
            _nodes[unit] = node;
            // Ships get their model's size for their selection box before the battle runs;
            // fighters keep whatever box the battle gives them.
            if (!unit.Fighter && Box(node) is { } box) Battle.SetBox(unit, box.X, box.Y, box.Z);
        }
    }

    /// The picture's world: the backdrop, the units, the nav points as tetrahedra and the boxes,
    /// seen by the camera in the sub-viewport. The overlay shows the picture over the view; the
    /// HUD and the panel go on top.
    public override void _Ready()
    {
        AddChild(_viewport);
        _viewport.AddChild(_world = new Node3D());
        _world.AddChild(_camera);
        Background(_world);
        foreach (var node in _nodes.Values) _world.AddChild(node);
        var marker = Tetrahedron();
        foreach (var point in Battle.NavPoints)
            _world.AddChild(_navNodes[point] = new MeshInstance3D { Mesh = marker,
                MaterialOverride = Flat(new Color(1, 1, 1)), Position = G(point.Position) });
        _world.AddChild(new MeshInstance3D { Mesh = _boxes,
            MaterialOverride = new StandardMaterial3D { VertexColorUseAsAlbedo = true,
                ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded } });
        _overlay.Draw += () =>
        {
            var picture = _viewport.GetTexture();
            _overlay.DrawTextureRect(picture, new Rect2(Vector2.Zero, View.Size), false);
            DrawLog.Bitmap(_overlay, picture, new Rect2(Vector2.Zero, View.Size));
        };
        AddChild(_overlay);
        AddChild(_hud = new TacticalHud(this));
        AddChild(_panel = new TacticalPanel(this));
    }

    /// A press in the view picks what is under it: the left button selects, the right orders
    /// the selection; Ctrl adds.
    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true } b || !View.HasPoint(b.Position)
            || b.ButtonIndex is not (MouseButton.Left or MouseButton.Right)) return;
        bool right = b.ButtonIndex == MouseButton.Right;
        var hit = Pick(b.Position, right);
        if (right) Ui.RightDown(hit, b.CtrlPressed);
        else Ui.LeftDown(hit, b.CtrlPressed);
        AcceptEvent();
    }

    // The size of a ship's model: its hull's, where the model has one, or else that of all
    // its meshes together.
    static Godot.Vector3? Box(Node3D node)
    {
        // A model with exactly three children is taken as carrying its hull second; its size alone
        // is used, so the other parts do not swell the box.
        if (node.GetChildCount() == 3
            && node.GetChild(1) is MeshInstance3D hull && hull.Mesh is { } hullMesh)
            return hullMesh.GetAabb().Size;
        var models = node.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>()
                         .Where(m => m.Mesh != null).ToList();
        // FindChildren looks only below the node, so a node that is itself a mesh is added by
        // hand.
        if (node is MeshInstance3D direct && direct.Mesh != null) models.Add(direct);
        if (models.Count != 0)
            return models.Select(m => m.Mesh.GetAabb())
                         .Aggregate((a, b) => a.Merge(b))
                         .Size;
        // With no mesh at all there is no size, and the battle's box is left as it was.
        return null;
    }

    public override void _Draw()
    {
        var background = Assets.Bitmap(1000, Dll);
        DrawTextureRect(background, new Rect2(0, 0, 640, 480), false);
        DrawLog.Bitmap(this, background, new Rect2(0, 0, 640, 480));
    }

    /// An unlit flat-colour material.
    static StandardMaterial3D Flat(Color c) => new()
    {
        AlbedoColor = c,
        ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
    };

    /// A regular tetrahedron: vertices at 0.4, the four faces as a closed triangle list.
    static ArrayMesh Tetrahedron()
    {
        float e = 0.4f;
        var p = new Vector3[] { new(e, e, e), new(-e, -e, e), new(-e, e, -e), new(e, -e, -e) };
        int[][] faces = [[0, 1, 2], [0, 3, 1], [0, 2, 3], [1, 3, 2]];
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var face in faces)
            foreach (var i in face) tool.AddVertex(p[i]);
        var mesh = new ArrayMesh();
        tool.Commit(mesh);
        return mesh;
    }

    /// A fighter squadron's node. It has two billboarded pictures, the near one and the one
    /// five images on, and a dot for when it is far off.
    Node3D Fighter(TacticalUnit unit)
    {
        var parent = new Node3D();
        var image = TacticalModels.FighterImage(Definitions, unit.Object.Type, Battle.Local);
        foreach (int offset in new[] { 0, 5 })
        {
            // With no base image, both pictures stay empty and only the dot can show.
            var texture = image is { } base_ ? TacticalModels.Image(base_ + offset) : null;
            var sprite = new Sprite3D { Name = offset == 0 ? "near" : "mid", Texture = texture,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Shaded = false, Visible = false };
            // The picture is scaled to 0.3 units across whatever its width; a 64-pixel picture
            // gets 0.3 / 64 per pixel.
            if (texture != null) sprite.PixelSize = 0.3f / texture.GetWidth();
            parent.AddChild(sprite);
        }
        var material = Flat(TacticalModels.PaletteColour(249));
        material.BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled;
        var dot = new MeshInstance3D { Name = "dot",
            Mesh = new QuadMesh { Size = new(0.3f, 0.3f), Material = material } };
        parent.AddChild(dot);
        return parent;
    }

    /// The rendition of a fighter to show at a depth. Near, it is the first picture (with
    /// high detail only); further off, the second; past that, the dot.
    static void FighterLod(Node3D node, float depth, float f, bool high)
    {
        // This is half the visible width at that depth. With a field of 1 radian at depth 10 it is
        // about 5.46, past the first picture's limit of 5.
        double target = Math.Tan(f * 0.5) * depth;
        int level = (high && target < 5 ? 0
            : target < 10 ? 1 : 2);
        var nearSprite = node.GetNode<Sprite3D>("near");
        var midSprite = node.GetNode<Sprite3D>("mid");
        // A level whose picture is missing falls through to the dot instead of leaving the
        // squadron unseen.
        nearSprite.Visible = level == 0 && nearSprite.Texture != null;
        midSprite.Visible = level == 1 && midSprite.Texture != null;
        node.GetNode<Node3D>("dot").Visible = !nearSprite.Visible && !midSprite.Visible;
    }

    /// A game position in Godot's coordinates.
    static Vector3 G(V3 p) => TacticalModels.ToGodot(p.X, p.Y, p.Z);

    /// A unit's own axes: sideways, up, and back against its facing. A unit that faces no way
    /// is taken as facing along z.
    static (V3 Right, V3 Up, V3 Forward) Frame(TacticalUnit unit)
    {
        var forward = unit.Facing.IsZero ? new V3(0, 0, 1) : unit.Facing.Normalised();
        // The sideways axis is level, so a unit facing straight up or down gives a zero vector
        // here.
        var right = new V3(-forward.Z, 0, forward.X).Normalised();
        return (right, new V3(0, 1, 0), -forward);
    }

    void Place()
    {
        var pose = Ui.Camera.Pose();
        double f = pose.Item3;
        bool high = _high;
        foreach (var (unit, node) in _nodes)
        {
            // Units in states 1, 5, 8, 9 and 11 are hidden, except a destroyed ship whose last
            // fire is still playing.
            node.Visible = (unit.State is not (1 or 5 or 8 or 9 or 11) || DeadShown(unit))
                        && !unit.Hidden;
            var position = Shown(unit);
            node.Position = position;
            var facing = G(unit.Facing);
            if (facing.LengthSquared() > 0)
                node.LookAt(position - facing,
                    Math.Abs(facing.Normalized().Y) > 0.999f ? Vector3.Right : Vector3.Up);
            // LOD: the depth along the viewing direction, from the camera to the unit.
            var depth = Math.Abs((position - _camera.GlobalPosition).Dot(-_camera.GlobalBasis.Z));
            if (unit.Fighter) FighterLod(node, (float)depth, (float)f, high);
            else TacticalModels.Lod(node, (float)depth, (float)f, high);
        }
        // The Death Star picture, while its hull holds and it has not withdrawn.
        if (_dsFrame != null)
            _dsFrame.Visible = Battle.SceneHull > 0 && !Battle.SceneWithdrawn;
        foreach (var (point, node) in _navNodes)
        {
            var style = Ui.NavStyle(point);
            node.Visible = style is not TacticalNavStyle.Hidden;
            var material = (StandardMaterial3D)node.MaterialOverride;
            material.AlbedoColor = style switch
            {
                TacticalNavStyle.First => new Color(1, 1, 0),
                TacticalNavStyle.Other => new Color(1, 0, 1),
                _ => point.Layer switch
                {
                    0 => new Color(0, 0.54f, 1),
                    1 => new Color(1, 0, 0),
                    _ => new Color(1, 1, 1),
                },
            };
        }
        // The boxes are drawn from node positions, so they must come after every node has been
        // placed for this frame.
        Boxes();
    }

    /// The corners and edges of a cube two units across.
    static readonly (int, int, int)[] CubeCorners =
        [(-1, -1, -1), (1, -1, -1), (-1, 1, -1), (1, 1, -1),
         (-1, -1, 1), (1, -1, 1), (-1, 1, 1), (1, 1, 1)];
    static readonly (int, int)[] CubeEdges =
        [(0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7),
         (0, 4), (1, 5), (2, 6), (3, 7)];

    /// The frame's unit boxes. Each visible unit that calls for one gets the twelve edges of
    /// its box along its own axes. They are white for a navigation effect and yellow for the
    /// target. Otherwise they are green for the own side and red for the other.
    void Boxes()
    {
        _boxes.ClearSurfaces();
        bool open = false;
        foreach (var (unit, node) in _nodes) if (node.Visible)
        {
            var kind = Ui.Box(unit);
            if (kind is TacticalBox.Hidden or TacticalBox.Selected) continue;
            var colour = kind switch
            {
                TacticalBox.Marked => new Color(1, 1, 1),
                TacticalBox.Primary => new Color(1, 1, 0),
                _ => unit.Side == Battle.Local ? new Color(0, 1, 0) : new Color(1, 0, 0),
            };
            // The surface is opened only once a box is due; an opened surface with no vertices
            // would fail on SurfaceEnd.
            if (!open) _boxes.SurfaceBegin(Mesh.PrimitiveType.Lines);  // no material
            open = true;
            var (right, up, forward) = Frame(unit);
            var at = node.Position;
            var half = unit.Box * 0.5;
            Vector3 Corner(int i) => at
                + G(right * (CubeCorners[i].Item1 * half.X)
                    + up * (CubeCorners[i].Item2 * half.Y)
                    + forward * (CubeCorners[i].Item3 * half.Z));
            foreach (var (a, b) in CubeEdges)
            {
                // The colour is set before each vertex because ImmediateMesh gives each vertex the
                // most recently set colour.
                _boxes.SurfaceSetColor(colour);
                _boxes.SurfaceAddVertex(Corner(a));
                _boxes.SurfaceSetColor(colour);
                _boxes.SurfaceAddVertex(Corner(b));
            }
        }
        if (open) _boxes.SurfaceEnd();
    }

    /// Where a unit is drawn: its place blended through the frame, moved by its
    /// introduction and jump offsets.
    Vector3 Shown(TacticalUnit unit)
        => Drawn(unit) + G(Battle.IntroOffset(unit) + Battle.JumpOffset(unit));

    Vector3 Drawn(TacticalUnit unit)
        => G(unit.Previous).Lerp(G(unit.Position), (float)Battle.FrameFraction);

    /// The camera at the battle camera's pose. It looks from the eye to the target with a
    /// near plane close in while it follows, and it sees out to two and a half of its distances.
    void UpdateCamera()
    {
        var (eye, look, fov) = Ui.Camera.Pose();
        var from = G(eye);
        var to = G(look);
        // An eye on its own target is given a forward point, so the look direction never
        // normalises a zero vector.
        if ((to - from).LengthSquared() < 1e-9f) to = from + Vector3.Forward;
        var direction = (to - from).Normalized();
        _camera.LookAtFromPosition(from, to,
            Math.Abs(direction.Y) > 0.999f ? Vector3.Forward : Vector3.Up);
        // A followed ship sits close to the eye, so the near plane comes in to 0.05 to keep it
        // from being clipped.
        float near = Ui.Camera.Follow == null ? 1f : 0.05f;
        // The frustum's width is 2 × fov × near, so fov is the half-width per unit of distance: at
        // fov 0.5 and near 1 the screen spans 1 unit at the near plane.
        _camera.SetFrustum((float)(2 * fov * near), Vector2.Zero, near, (float)(2.5 * Ui.Camera.Distance));
    }

    /// An object's name from its definition's string, or its type in hex.
    internal string Label(GameObject o)
    {
        var definition = Definitions.Resolve(o.Type);
        if (definition != null && Assets.Stra(definition.Common.StringId) is { Length: > 0 } name)
            return name;
        return $"{o.Type:X8}";
    }

    internal static string Text(int id) => Assets.Text("TEXTTACT.DLL", id);

    // --- Presentation ---
    TacticalSounds _sounds;
    int _soundsSeen, _voicesSeen, _effectsSeen;
    Node3D _dsFrame;                        // the Death Star picture
    readonly List<Bolt> _bolts = [];
    (MeshInstance3D Node, TacticalUnit Target, double Time)? _beam;
    readonly Dictionary<TacticalUnit, Fx> _fx = [];
    (TacticalUi.Mode, int?) _selection;

    sealed class Bolt
    {
        public readonly Node3D Node;
        public readonly Vector3 Start;
        public readonly TacticalUnit Target;
        public double Time;
        public Bolt(Node3D node, Vector3 start, TacticalUnit target)
            => (Node, Start, Target) = (node, start, target);
    }

    sealed class Fx
    {
        public int Flag, Base, Frames;
        public double Time, LoopTime;
        public bool MeshGone, LoopsOff;
        public readonly Sprite3D Hit = Decal(), Loop = Decal();
    }

    static Sprite3D Decal() => new()
    {
        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
        Shaded = false, Visible = false, AlphaCut = SpriteBase3D.AlphaCutMode.Discard,
    };

    /// A one-off sound's player. It is reused from the pool once idle. A wave that does not
    /// open leaves the sound mute.
    sealed class Sink(Node owner) : ITacticalSoundSink
    {
        readonly List<AudioStreamPlayer> _players = [];

        public object Start(string module, int wave)
        {
            AudioStream stream;
            try { stream = Assets.Wave((ushort)wave, module); }
            catch (FileNotFoundException) { return null; }
            if (stream == null) return null;   // a WAV that will not open: the sound stays mute
            // Any idle player is reused, so the pool grows only to the most sounds ever playing at
            // once.
            var player = _players.Find(p => !p.Playing);
            if (player == null)
            {
                owner.AddChild(player = new AudioStreamPlayer { Bus = "Sound" });
                _players.Add(player);
            }
            player.Stream = stream;
            player.Play();
            return player;
        }

        /// <summary>
        /// The handle is checked for validity first, since a freed player would throw on reading
        /// Playing.
        /// </summary>
        public bool Playing(object handle) => GodotObject.IsInstanceValid((AudioStreamPlayer)handle)
                                              && ((AudioStreamPlayer)handle).Playing;
        public void Stop(object handle) => ((AudioStreamPlayer)handle).Stop();
    }

    int Roll(int n) => _present.Rand(n);

    public override void _Process(double delta)
    {
        PlayMovie();
        Ui.Frame();
        // The battle's clock runs in milliseconds, and delta is in seconds.
        Battle.Advance(delta * 1000);
        MouseDefaultCursorShape = Ui.TargetCursor ? CursorShape.Cross : CursorShape.Arrow;
        if (_held is { } held && Time.GetTicksMsec() >= held.At)
        {
            Operate(held.Op);
            // After the first 100 ms wait, a held key repeats every 100 ms from its last due time,
            // not from the moment it is handled, so a slow frame does not push later repeats back.
            _held = (held.Op, held.At + 100);
        }
        UpdateCamera();
        // The presentation runs after the battle advances and the camera moves, so new shots start
        // from this frame's places. Place then draws the boxes last.
        Present(delta);
        Place();
        _hud.Refresh();
        _panel.Refresh();
        _overlay.QueueRedraw();
        if (Battle.Done) Finish();
    }

    /// A camera operation on the current selection's subject.
    internal void Operate(int op)
    {
        Ui.Camera.Operate(op, Ui.Current.Subject);
    }

    internal void Hold(int op)
    {
        Operate(op);
        // The first repeat waits 100 ms, so one short press operates only once.
        _held = (op, Time.GetTicksMsec() + 100u);
    }

    internal void Release() => _held = null;
    internal void TogglePause()
    {
        if (Battle.InIntro) return;  // the introduction cannot be paused
        Battle.Paused = !Battle.Paused;
    }

    /// The battle's waiting movie, played over the screen. The battle's sounds stop for it.
    /// When it has finished, the movie is cleared and the battle goes on unpaused.
    void PlayMovie()
    {
        // Only one movie plays at a time; another waiting movie starts on the next frame after
        // this one is cleared.
        if (_movie != null || Battle.Movie is not { } file) return;
        _sounds.StopAll();
        _movie = new MoviePlayer { File = $"MDATA.{file}",
            Finished = () => Callable.From(() =>
            {
                _movie?.QueueFree();
                _movie = null;
                Battle.Movie = null;
                Battle.Paused = false;
            }).CallDeferred() };
        AddChild(_movie);
    }

    void Finish()
    {
        // Finish may be reached both from the abort step and from Battle.Done; the callback runs
        // only once.
        if (_finished) return;
        _finished = true;
        Finished?.Invoke();
    }

    /// Where a mouse press strikes, with a little slack around the point: one pixel for a
    /// left press, two for a right one.
    object Pick(Vector2 p, bool right)
    {
        // Points are tried nearest first, so the centre wins over its neighbours. The right button
        // tries 13 points out to two pixels; the left tries 5 out to one.
        foreach (var (dx, dy) in right
            ? new[] { (0, 0), (-1, -1), (1, -1), (1, 1), (-1, 1), (-2, -2), (0, -2), (2, -2),
                      (2, 0), (2, 2), (0, 2), (-2, 2), (-2, 0) }
            : new[] { (0, 0), (-1, -1), (1, -1), (1, 1), (-1, 1) })
            if (PickAt(p + new Vector2(dx, dy)) is { } picked) return picked;
        return null;
    }

    /// What is drawn at a screen point: the nearest visible unit whose box covers it, else a nav
    /// point within its marker. The picture renders at the viewport's size, twice the view's.
    object PickAt(Vector2 p)
    {
        var at = (p - View.Position) * (_viewport.Size.X / View.Size.X);
        bool Hit(Vector3 centre, double radius) => !_camera.IsPositionBehind(centre) && _camera.UnprojectPosition(centre).DistanceTo(at)
            <= _camera.UnprojectPosition(centre + _camera.GlobalBasis.X * (float)radius).DistanceTo(_camera.UnprojectPosition(centre));
        return _nodes.Where(n => n.Value.Visible && Hit(n.Value.Position, n.Key.Box.Length / 2))
            .OrderBy(n => n.Value.Position.DistanceTo(_camera.GlobalPosition)).Select(n => (object)n.Key)
            .Concat(_navNodes.Where(n => n.Value.Visible && Hit(n.Value.Position, NavSize)).Select(n => (object)n.Key))
            .FirstOrDefault();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (e is not InputEventKey { Keycode: var key } key2) return;
        int? funKey = key switch
        {
            Key.Pageup or Key.KpAdd or Key.Kp9 => 1,
            Key.Pagedown or Key.KpSubtract or Key.Kp3 => 2,
            Key.Left or Key.Kp4 => 3,
            Key.Right or Key.Kp6 => 4,
            Key.Up or Key.Kp8 => 5,
            Key.Down or Key.Kp2 => 6,
            _ => null,
        };
        if (funKey is { } op)
        {
            // Only the press starts a hold, and key echoes are ignored, because repeating is timed
            // by _held. Any release clears the hold.
            if (!key2.Pressed) Release();
            else if (!key2.Echo) Hold(op);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Other keys act once, on a press and not on an echo.
        if (!key2.Pressed || key2.Echo) return;
        switch (key)
        {
            case >= Key.Key1 and <= Key.Key8:
                // Keys 1 to 8 give task forces 0 to 7.
                Ui.PressTaskForce((int)(key - Key.Key1));
                break;
            case Key.Space: Ui.Command(32);
                break;
            case Key.Enter or Key.KpEnter or Key.KpPeriod: Operate(9);
                break;
            case Key.Home or Key.Kp7: Operate(8);
                break;
            case Key.End or Key.Kp1: Operate(7);
                break;
            case >= Key.F1 and <= Key.F12:
                Ui.Camera.FollowGroup((int)(key - Key.F1), Ui);
                break;
            case Key.Tab:
                {
                    int page = Ui.Page;   // only the navigation pages cycle
                    if (page is 22 or 24)
                        Ui.Cycle(!key2.ShiftPressed);
                    else return;
                }
                break;
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// Runs the comma-separated demo steps on the battle. The introduction is skipped unless
    /// a step asks for it. Afterwards, everything heard so far counts as played.
    public void Demo(string modes)
    {
        var steps = modes.Split(',').Select(s => s.Trim()).Where(s => s != "").ToArray();
        // The steps run straight away, so the introduction is skipped first unless some step plays
        // part of it.
        if (!steps.Any(s => s.StartsWith("intro"))) Battle.SkipIntro();
        foreach (var step in steps) DemoStep(step);
        Ui.Frame();
        (_soundsSeen, _voicesSeen) = (Battle.Sounds.Count, Ui.Voices.Count);
        if (IsInsideTree()) { UpdateCamera(); Place(); }
    }

    void DemoStep(string mode)
    {
        var ownShips = Battle.Units.Where(u => u.Side == Battle.Local && !u.Fighter && u.Active).ToList();
        var enemyShips = Battle.Units.Where(u => u.Side != Battle.Local && !u.Fighter && u.Active).ToList();
        switch (mode)
        {
            case "abort":
                Battle.Abort();
                Finish();
                break;
            case "select": Press(ownShips.FirstOrDefault(), false); break;
            case "enemy": Press(enemyShips.FirstOrDefault(), false); break;
            case "multi":
                Press(ownShips.FirstOrDefault(), false);
                foreach (var u in ownShips.Skip(1)) Press(u, false, true);
                break;
            case "tf" or "closing" or "fire":
                Press(ownShips.FirstOrDefault(), false);
                foreach (var u in ownShips.Skip(1)) Press(u, false, true);
                Ui.PressTaskForce(0);
                Ui.Frame();
                Ui.Command(32);
                Ui.Frame();
                if (mode == "tf") Press(enemyShips.Skip(1).FirstOrDefault(), true, true);
                if (mode == "closing") RunFor(25);
                if (mode == "fire") RunFor(240, () => Battle.Shots.Any(s => s.From.Side == Battle.Local));
                // Bolts start from the local side's last shot, so at least one bolt is shown.
                // Math.Max keeps the index at zero when no such shot exists.
                if (mode == "fire") _shotsSeen = Math.Max(0, Battle.Shots.FindLastIndex(s => s.From.Side == Battle.Local));
                break;
            case "fighter": Ui.Command(11); Ui.Frame(); break;
            case "follow": Ui.Camera.FollowGroup(0, Ui); break;
            case "nav":
                // Pages 16 to 19 are pressed in turn before the navigation points are picked.
                for (int page = 16; page <= 19; page++) Ui.Command(page);
                Ui.Frame();
                var range = Battle.NavPoints.Where(p => p.Set == 2 && p.Layer == 2).Take(2).ToList();
                // This needs two points in set 2, layer 2; with fewer, the list index throws.
                Ui.RightDown(range[0], false);
                Ui.RightDown(range[1], true);
                Ui.Frame();
                break;
            case "options": Ui.ShowPage(27); break;
            case "gameoptions":
                if (!Battle.Paused) TogglePause();
                OptionsRequested?.Invoke();
                break;
            case "missions": Ui.ShowPage(25, Ui.PageObject); break;
            case "maneuvers": Ui.ShowPage(26, Ui.PageObject); break;
            case "withdraw":
                Ui.ShowPage(27);
                Ui.WithdrawPressed();
                break;
            case "highlight":
                Ui.Command(20); Ui.Command(21); Ui.Frame();
                break;
            case "pause": TogglePause(); break;
            case "observe": Ui.Command(123); Ui.Frame(); break;
            case string s when s.StartsWith("zoom"):     // N presses of the zoom-in control
                if (!int.TryParse(s[4..], out int zooms)) break;
                Operate(9);
                for (int i = 0; i < zooms; i++) Operate(1);
                break;
            case string s when s.StartsWith("close"):    // in on the first own ship
                var picked = ownShips.FirstOrDefault();
                if (picked == null) break;
                Press(picked, false);
                Operate(9);
                // Without a number, 12 zoom-in presses are used.
                for (int i = 0; i < (int.TryParse(s[5..], out int t) ? t : 12); i++) Operate(1);
                break;
            case string s when s.StartsWith("intro"):    // N milliseconds of the introduction
                if (!int.TryParse(s[5..], out int ms)) break;
                // The introduction is advanced in 50 ms steps and stops early once it has ended.
                for (int played = 0; played < ms && Battle.InIntro; played += 50) Battle.Advance(50);
                break;
            case "launch":
                RunFor(60, () => Battle.Units.Any(u => u.Fighter && u.Side != Battle.Local
                    && u.Active && u.Carrier != null));
                GD.Print($"demo launch: turn {Battle.Turn}, launched {Battle.Units.Count(u => u.Fighter && u.Active && u.Carrier != null)}");
                break;
            case "tractor":
                DemoStep("closing");
                RunFor(240, () => Battle.Units.Any(u => u.Holding != null));
                GD.Print($"demo tractor: turn {Battle.Turn}, {string.Join(", ", Battle.Units.Where(u => u.Holding != null).Select(u => $"{Label(u.Object)} holds {Label(u.Holding.Object)}, speed {Battle.Speed(u.Holding):0.00}"))}");
                break;
            case "retreat":
                Ui.Command(122); Ui.Frame();
                RunFor(60, () => Battle.Units.Any(u => u.Side == Battle.Local
                    && u.State is >= 6 and <= 9));
                GD.Print($"demo retreat: turn {Battle.Turn}, side state {Battle.SideState(Battle.Local)}, "
                         + $"states {string.Join(" ", Battle.Units.Where(u => u.Side == Battle.Local).Select(u => u.State))}");
                break;
            case "superlaser":
                if (Battle.Local == 1)
                {
                    Ui.Command(15); Ui.Frame();
                    Press(enemyShips.FirstOrDefault()
                        ?? Battle.Units.FirstOrDefault(u => u.Side != Battle.Local && u.Active), true);
                }
                RunFor(10, () => Battle.Superlasers.Count > 0);
                // Shots seen is kept one behind the last beam, so the beam is shown on the next
                // frame.
                _superSeen = Math.Max(0, Battle.Superlasers.Count - 1);
                GD.Print($"demo superlaser: turn {Battle.Turn}, beams {Battle.Superlasers.Count}, panel {Ui.DeathStarPanel} {Ui.PanelValue}");
                break;
            case "dsrun":
                GD.Print($"demo dsrun: fighters {Battle.Taking.Count(u => u.Fighter && u.Side == 0)} / {Battle.Taking.Count(u => u.Fighter && u.Side == 1)}, scene alive {Battle.SceneAlive}, attack possible {Battle.AttackPossible}");
                Ui.Command(11); Ui.Frame();
                Ui.AssignMission(6);
                Ui.Frame();
                RunFor(120, () => Battle.Units.Any(u => u.Hidden));
                GD.Print($"demo dsrun: turn {Battle.Turn}, attack possible {Battle.AttackPossible}, run {Battle.DeathStarRun}, hidden {Battle.Units.Count(u => u.Hidden)}");
                break;
            // The exact "run" case comes before the prefixed "run" case below, which would find no
            // number after "run".
            case "run":                                // let the battle run on
                RunFor(10);
                break;
            default:
                {
                    // an effect on the first enemy ship: spark, hull or explode, with an
                    // optional number of zoom-in presses
                    string id = mode.TrimEnd("0123456789".ToCharArray());
                    // The default case runs only if no earlier case matched; the guarded prefix
                    // cases below are still tried first.
                    if (id is not ("spark" or "hull" or "explode")) break;
                    if (enemyShips.FirstOrDefault() is not { } target) break;
                    Press(target, false);
                    Battle.Effects.Add(new(target, id == "spark" ? 2 : 1,
                        id == "spark" ? 0 : id == "hull" ? 1 : 2));
                    Operate(9);
                    // Without a number after the effect's name, 14 zoom-in presses are used.
                    for (int i = 0; i < (int.TryParse(mode[id.Length..], out int column) ? column : 14); i++) Operate(1);
                    break;
                }
            case string s when s.StartsWith("turn"):
                if (!int.TryParse(s[4..], out int turns)) break;
                for (int i = 0; i < turns; i++) Operate(3);
                break;
            case string s when s.StartsWith("tilt"):
                if (!int.TryParse(s[4..], out int tilts)) break;
                for (int i = 0; i < tilts; i++) Operate(6);
                break;
            case string s when s.StartsWith("run"):
                if (!int.TryParse(s[3..], out int secs)) break;
                RunFor(secs);
                break;
        }
    }

    /// Runs the battle on for at most `seconds` of its clock, a second at a time, until it
    /// ends or `stop` holds.
    void RunFor(int seconds, Func<bool> stop = null)
    {
        // Each pass is one second of battle time. The loop stops early when the battle ends or the
        // stop condition holds.
        for (int s = 0; s < seconds && !Battle.Ending && !Battle.Done && stop?.Invoke() != true; s++)
        {
            Ui.Frame();
            (_shotsSeen, _effectsSeen) = (Battle.Shots.Count, Battle.Effects.Count);
            Battle.Advance(1000);
        }
        // A last 25 ms step moves the frame on after the loop.
        Battle.Advance(25);
    }

    void Press(TacticalUnit u, bool right, bool ctrl = false)
    {
        if (u == null) return;
        if (right) Ui.RightDown(u, ctrl);
        else Ui.LeftDown(u, ctrl);
        Ui.Frame();
    }
}

using System;
using System.Collections.Generic;
using Godot;
using OpenSWR.Sim;
using Array = Godot.Collections.Array;

/// <summary>
/// The battle's presentation: the sounds, bolts, superlaser beam and effect pictures of what
/// the simulation has produced.
/// </summary>
public partial class TacticalScreen
{
    static double Now => Time.GetTicksMsec();

    void Present(double delta)
    {
        // Hints run only while the battle goes on; the battle takes milliseconds.
        if (!Battle.Done) Battle.Hints(delta * 1000);
        double now = Now;
        _sounds.Paused = Battle.Paused;
        // Each sound and voice is played once, in the order it was added; the counters mark where
        // the last frame stopped.
        for (; _soundsSeen < Battle.Sounds.Count; _soundsSeen++)
            _sounds.Play(Battle.Sounds[_soundsSeen], true, now);
        for (; _voicesSeen < Ui.Voices.Count; _voicesSeen++)
            _sounds.Play(Ui.Voices[_voicesSeen], true, now);
        SelectionSound(now);
        _sounds.Update(now);
        Bolts(delta);
        Beam(delta);
        Effects(delta);
    }

    void SelectionSound(double now)
    {
        var mode = Ui.Current;
        // A change of selection mode stops the old selection sound and clears its handle before a
        // new one is chosen.
        if (mode != _selection.Item1)   // a new selection: the old cue stops
        {
            if (_selection.Item2 is { } old) _sounds.Stop(old);
            _selection = (mode, null);
        }
        if (mode is not (TacticalUi.OwnShipMode or TacticalUi.EnemyMode
            or TacticalUi.FighterMode or TacticalUi.TaskForceMode) || Ui.Info is not { } info) return;
        // The handle is passed back in, so the sound player can keep or replace the sound already
        // playing.
        _selection.Item2 = _sounds.Selection(_selection.Item2, TacticalBattle.Selection(info),
            Battle.Paused, mode is TacticalUi.FighterMode && Battle.InIntro, now);
    }

    /// A bolt's line mesh for a style and length: a single line, one of three segments, or two
    /// lines side by side. The meshes are kept for reuse.
    static readonly Dictionary<(int, float), ArrayMesh> BoltMeshes = [];
    static readonly Dictionary<Color, StandardMaterial3D> BoltMaterials = [];

    static ArrayMesh BoltMesh(int style, float length)
    {
        // Meshes are cached by style and length. BoltShape gives only a few fixed lengths, so the
        // cache stays small.
        if (BoltMeshes.TryGetValue((style, length), out var existing)) return existing;
        Vector3[] points = style switch
        {
            2 => [new(0, 0, 0), new(0, 0, -0.333f * length), new(0, 0, -0.666f * length),
                  new(0, 0, -length)],
            3 => [new(-0.1f, 0, 0), new(-0.1f, 0, -length),
                  new(0.1f, 0, 0), new(0.1f, 0, -length)],
            _ => [new(0, 0, 0), new(0, 0, -length)],
        };
        var array = new Array();
        // The surface array must have an entry for every array type, with unused ones left empty,
        // before the vertices are set.
        array.Resize((int)Mesh.ArrayType.Max);
        array[(int)Mesh.ArrayType.Vertex] = points;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Lines, array);
        return BoltMeshes[(style, length)] = mesh;
    }

    /// A shot's bolt length and style from its weapon kind and value.
    static (float Length, int Style) BoltShape(TacticalShot s)
    {
        if (s.Kind == 13)
            return (0.5f, s.Value >= 28.8 ? 2 : 1);
        if (s.Kind == 14)
            return s.Value < 34.666668 ? (0.65f, 1)
                : s.To.TypeIndex is 11 or 13 or 14 or 22 or 25 ? (0.75f, 2) : (1f, 3);
        if (s.Kind == 15)
            return s.Value >= 32 ? (1f, 3) : (0.4f, 1);
        return (0.2f, s.Value >= 12.8 ? 3 : 1);
    }

    static StandardMaterial3D BoltMaterial(Color c)
        => BoltMaterials.TryGetValue(c, out var material) ? material : BoltMaterials[c] = Flat(c);

    /// Each new shot's bolt, started at its shooter and carried to its target over a second.
    void Bolts(double delta)
    {
        while (_shotsSeen < Battle.Shots.Count)
        {
            var shot = Battle.Shots[_shotsSeen];
            var (length, style) = BoltShape(shot);
            // Kind 15 bolts are blue whichever side fires them; otherwise side 0 fires red and the
            // other side green.
            var colour = shot.Kind == 15 ? new Color(0, 0, 1)
                : shot.From.Side == 0 ? new Color(1, 0, 0) : new Color(0, 1, 0);
            var node = new MeshInstance3D { Mesh = BoltMesh(style, length),
                MaterialOverride = BoltMaterial(colour) };
            _world.AddChild(node);
            var start = Shown(shot.From);
            var target = Shown(shot.To);
            node.Position = start;
            // With the shooter on its target there is no direction, and the bolt keeps its default
            // facing.
            if ((target - start).LengthSquared() > 1e-8f)
                node.LookAt(target, Math.Abs((target - start).Normalized().Y) > 0.99f
                    ? Vector3.Right : Vector3.Up);
            _bolts.Add(new(node, start, shot.To));
            _shotsSeen++;
        }
        // The list is walked backwards so removing a bolt does not skip the next one.
        for (int i = _bolts.Count - 1; i >= 0; i--)
        {
            var bolt = _bolts[i];
            bolt.Time += delta;
            if (bolt.Time >= 1) { bolt.Node.QueueFree(); _bolts.RemoveAt(i); }
            else bolt.Node.Position = bolt.Start + (Shown(bolt.Target) - bolt.Start) * (float)bolt.Time;
        }
    }

    /// The superlaser beam: a column from the Death Star's picture to its target, lit along
    /// its length through the pulse's second.
    void Beam(double delta)
    {
        while (_superSeen < Battle.Superlasers.Count)
        {
            if (_dsFrame != null)   // only a shown Death Star fires a beam
            {
                // A new beam replaces any that is still showing.
                _beam?.Node.QueueFree();
                _beam = (new MeshInstance3D
                    {
                        Mesh = new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f,
                            Height = 1, RadialSegments = 8 },
                        MaterialOverride = Flat(new Color(0, 1, 0)),
                    },
                    Battle.Superlasers[_superSeen].To, 0);
                _world.AddChild(_beam.Value.Node);
            }
            // Beams fired while no Death Star is shown are passed over but counted as seen.
            _superSeen++;
        }
        if (_beam is not { } beam) return;
        var (node, target, time) = beam;
        time += delta;
        if (time >= 1) { node.QueueFree(); _beam = null; return; }
        _beam = (node, target, time);
        // A beam exists only once _dsFrame has been set, so the frame can be read here.
        var start = _dsFrame.Position;
        var end = Shown(target);
        var lit = start.DistanceTo(end) * (float)time;
        // At the very start the column has no length, so it is hidden instead of being given a
        // zero scale.
        if (lit < 0.001f) { node.Visible = false; return; }
        node.Visible = true;
        var column = (end - start).Normalized();
        // The cylinder's height of 1 is stretched to the lit length and centred halfway along it.
        // For a 20-unit span at 0.25 s it is 5 long, centred 2.5 from the start.
        var orientation = new Basis(new Quaternion(Vector3.Up, column))
            * Basis.FromScale(new Vector3(1, lit, 1));
        node.Transform = new Transform3D(orientation, start + column * (lit / 2));
    }

    /// One unit's effect players, made at its first effect and kept for the battle.
    Fx FxOf(TacticalUnit u)
    {
        if (_fx.TryGetValue(u, out var fx)) return fx;
        fx = _fx[u] = new Fx();
        _world.AddChild(fx.Hit);
        _world.AddChild(fx.Loop);
        return fx;
    }

    /// An effect's flag, first picture and frame count from its kind and weapon. A new effect
    /// does not replace a greater or a like one already playing, except for the last fire.
    void StartEffect(TacticalEffect e)
    {
        static bool Spark(int x) => x is 4 or 8;
        static bool Hull(int x) => x is 16 or 32 or 64;

        var fx = FxOf(e.Unit);
        // With pyrotechnics off no pictures play, but a kind 2 effect still marks the mesh as
        // gone.
        if (!_pyro) { if (e.Kind == 2) fx.MeshGone = true; return; }
        if (Ui.Camera.Follow?.Subject == e.Unit) return;   // no effect is played on the camera's ship
        var (flag, at, frames) = e switch
        {
            { Kind: 0, Weapon: 2 } => (4, 3180, 6),
            { Kind: 0 } => (8, 3060, 6),
            { Kind: 1, Weapon: 2 } => (16, 3240, 16),
            { Kind: 1, Weapon: 3 } => (64, 3300, 7),
            { Kind: 1 } => (32, 3120, 7),
            _ => (128, 3360, 16),
        };
        var pile = fx.Flag;   // what is already playing on the unit
        // The last fire (128) always replaces what is playing. Otherwise a new effect plays only
        // if its flag is higher than the current one and not of the same group, so a spark never
        // replaces a spark and a hull hit never replaces a hull hit.
        if (pile != 0 && flag != 128 && (flag <= pile
            || (Spark(flag) && Spark(pile)) || (Hull(flag) && Hull(pile)))) return;
        (fx.Flag, fx.Base, fx.Frames, fx.Time) = (flag, at, frames, 0);
    }

    /// The effects' pictures, a frame every tenth of a second, set one unit towards the camera
    /// from their unit, with the unit's looping picture beside them.
    void Effects(double delta)
    {
        while (_effectsSeen < Battle.Effects.Count) StartEffect(Battle.Effects[_effectsSeen++]);
        var eye = _camera.GlobalPosition;
        foreach (var unit in Battle.Units)
        {
            var fx = _fx.GetValueOrDefault(unit);
            // After the last fire's eleventh frame, LoopsOff keeps the loop from coming back. The
            // loop also stays on while the last fire plays on a hidden unit.
            var loop = _pyro && fx is not { LoopsOff: true }
                && (_nodes[unit].Visible || fx is { Flag: 128 })
                ? (Battle.GravityLoop(unit) ? 2 : unit.HeldBy.Count > 0 ? 1 : 0)
                : 0;
            if (fx == null && loop == 0) continue;   // nothing to play yet
            // A unit's players are made only once it first has something to show.
            fx ??= FxOf(unit);
            var at = Shown(unit);
            var away = new Vector3(eye.X - at.X, 0, eye.Z - at.Z);   // towards the camera, level
            // The pictures sit one unit towards the camera along the level, so they draw in front
            // of the hull.
            var position = away.LengthSquared() > 1e-8f ? at + away.Normalized() : at;
            if (fx.Flag != 0)
            {
                fx.Time += delta;
                int frame = (int)(fx.Time / 0.1);
                // At frame 11 of the last fire the ship's mesh is dropped, so DeadShown stops
                // showing it while the rest of the fire plays on.
                if (fx.Flag == 128 && frame >= 11)
                    fx.MeshGone = fx.LoopsOff = true;
                if (frame >= fx.Frames) fx.Flag = 0;
                else Show(fx.Hit, fx.Base + frame, position);
            }
            if (fx.Flag == 0) fx.Hit.Visible = false;
            if (loop == 0) fx.Loop.Visible = false;
            else
            {
                fx.LoopTime += delta;
                Show(fx.Loop, (loop == 2 ? 3520 : 3620)
                    + (int)(fx.LoopTime / 0.1) % 8, position);
            }
        }

        /// One effect picture, sized and centred by its decal shape.
        static void Show(Sprite3D s, int image, Vector3 at)
        {
            var texture = TacticalModels.Image(image);
            s.Texture = texture;
            s.Visible = texture != null;
            s.Position = at;
            if (texture == null) return;
            var (size, originX, originY) = DecalShape(image);
            float w = texture.GetWidth(), h = texture.GetHeight();
            // Size is the picture's width in world units, and the height follows the picture's
            // aspect.
            s.PixelSize = size / w;
            s.Scale = new Vector3(1, 1, 1);
            // The offset moves the decal's centre point onto the position; a 128-pixel picture
            // with centre 64 needs no horizontal offset.
            s.Offset = new Vector2(w / 2 - originX, originY - h / 2);
        }
    }

    // A decal's size and centre by its picture's range.
    static (float Size, int X, int Y) DecalShape(int image) => image switch
    {
        >= 3360 and <= 3375 => (7.5f, 64, 64),
        >= 3240 and <= 3255 => (5, 64, 32),
        >= 3180 and <= 3185 => (2.5f, 32, 32),
        >= 3120 and <= 3126 => (5, 32, 32),
        >= 3060 and <= 3065 => (2.5f, 32, 32),
        _ => (5, 64, 64),
    };

    bool DeadShown(TacticalUnit u)   // a destroyed ship stays shown while its last fire plays
        => u is { Fighter: false, State: 11 }
            && _fx.TryGetValue(u, out var fx) && fx is { MeshGone: false, Flag: 128 };

    /// The world's light and backdrop: the ambient light and the sun. The system's planet is
    /// added where shown, then the Death Star picture for a battle with a scene, then the
    /// holocube.
    void Background(Node3D world)
    {
        double d = Battle.Size;
        world.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            // without ambient light the ships' unlit sides would go black
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.5f, 0.5f, 0.5f),
            AmbientLightEnergy = 1,
        }});
        var sun = new DirectionalLight3D
        {
            LightColor = new Color(0.8f, 0.8f, 0.8f),
            LightEnergy = 1,
        };
        world.AddChild(sun);
        sun.LookAtFromPosition(G(new V3(5, 5, -1)), Vector3.Zero, Vector3.Up);

        // Only values from 1 to 200 give a planet picture. The second picture range is tried only
        // up to 26.
        int body = (int)Battle.System.Definition.Picture;
        if (_planet && body is >= 1 and <= 200)
        {
            var texture = TacticalModels.Image(14000 + body, 15000 + body)
                ?? (body <= 26 ? TacticalModels.Image(5500 + body, 5530 + body) : null);
            if (texture != null)
            {
                // The placement is random within a fifth of the arena; a value below 5 gives Roll
                // a count of zero.
                int along = Roll((int)(0.2 * d)), across = Roll((int)(0.2 * d));
                // the planet as a sprite billboarded to the camera, well behind the battle
                world.AddChild(new Sprite3D
                {
                    Texture = texture, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Shaded = false,
                    PixelSize = (float)(d / texture.GetWidth()),
                    Position = G(new V3(2 * d, along - 0.1 * d, across - 0.1 * d)),
                    AlphaCut = SpriteBase3D.AlphaCutMode.Discard,
                });
            }
        }
        if (Battle.HasScene)   // the Death Star, finished or not
        {
            int along = Roll((int)(0.4 * d)), across = Roll((int)(0.4 * d));
            int image = Battle.SceneUnfinished ? 5020 : 5010;
            var texture = TacticalModels.Image(image);
            var surface = new Sprite3D { Texture = texture,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Shaded = false,
                AlphaCut = SpriteBase3D.AlphaCutMode.Discard };
            if (texture != null)   // the picture half the arena across
                surface.PixelSize = (float)(0.5 * d / texture.GetWidth());
            world.AddChild(_dsFrame = surface);
            // The picture sits two arena sizes behind on the side opposite the planet, shifted at
            // random within 0.4 of the arena size.
            _dsFrame.Position = G(new V3(-2 * d, along - 0.2 * d + 0.11 * d, across - 0.2 * d - 0.09 * d));
        }
        // the holocube: the arena's edges in blue
        if (_holocube)
        {
            // The cube is centred on the origin with an edge equal to the battle's size.
            float half = (float)(d / 2);
            Vector3 Corner(int i) => new(CubeCorners[i].Item1 * half, CubeCorners[i].Item2 * half,
                CubeCorners[i].Item3 * half);
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Lines);
            foreach (var (a, b) in CubeEdges)
            {
                tool.AddVertex(Corner(a));
                tool.AddVertex(Corner(b));
            }
            world.AddChild(new MeshInstance3D { Mesh = tool.Commit(), MaterialOverride = Flat(new Color(0, 0, 1)) });
        }
    }

    public override void _ExitTree() => _sounds?.StopAll();   // the battle's sounds end with its screen
}

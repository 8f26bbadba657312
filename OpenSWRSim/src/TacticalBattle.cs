using System;
using OpenSWR.Data.Dat;
using System.Linq;

namespace OpenSWR.Sim;

/// <summary>One shot fired in a tactical battle.</summary>
public readonly record struct TacticalShot(int Turn, int Kind, TacticalUnit From, TacticalUnit To, double Value);

#region Battle

/// <summary>Tactical unit states (<see cref="TacticalUnit.State"/>): 2, 4 and 6 are active.</summary>
internal static class TacticalState
{
    public const int Hangar = 1, Attack = 2, AttackEscort = 4, Landed = 5, Withdrawing = 6, Jumping = 7, Gone = 9, Destroyed = 11;
}

/// <summary>
/// A battle played out on the tactical screen: the two sides' units in groups and task forces,
/// moved and fired a turn at a time as time is advanced, under the player's orders or the
/// computer's, until one side is gone, withdraws, or the battle is aborted.
/// </summary>
public sealed class TacticalBattle
{
    /// <summary>Milliseconds of battle time in one turn; a unit fires once every ten turns.</summary>
    private const double TurnMs = 100, Dt = TurnMs / 1000;
    private const double IntroMs = 3000, EndingTurns = 30;
    private readonly GameState _game;
    private readonly List<TacticalGroup> _groups = [];
    private readonly List<Hangar> _hangars = [];
    private readonly HashSet<TacticalUnit> _wells = [];
    private readonly GameRandom _rand;
    /// <summary>Every unit the engine staged, the Death Star and units of neither side included.</summary>
    private readonly List<BattleEngine.Unit> _all;
    private double _clock, _intro, _ending = EndingTurns;
    private bool _aborted;

    public TacticalBattle(GameState game, StarSystem system, Owner side)
    {
        _game = game;
        _rand = new GameRandom(game.Day * 7919 + (int)system.Id + 1);
        System = system;
        Local = side == Owner.Empire ? 1 : 0;
        Computer[1 - Local] = true;
        Size = 150;
        _all = BattleEngine.Units(game, system);
        if (_all.FirstOrDefault(e => e.Type == 2 && e.State != 0) is { } ds) Scene = new(ds);
        // The other Death Stars stay out of the battle and out of its counts.
        foreach (var e in _all.Where(e => e.Type == 2 && e != Scene?.U)) e.State = 0;
        int[] count = new int[2];
        foreach (var e in _all.Where(e => e.Type != 2 && e.State != 0))
        {
            var u = new TacticalUnit(e) { Key = e.Side * 1_000_000 + ++count[e.Side], Box = new V3(0.3, 0.3, 0.3),
                TractorPower = Sd(e.Object, SdField.TractorBeamPower), TractorRange = Sd(e.Object, SdField.TractorBeamRange) > 0 ? 15 : 0 };
            if (!u.Fighter && Sd(e.Object, SdField.GravityWell) > 0) _wells.Add(u);
            if (!u.Fighter) Sides[e.Side].Ships.Add(e);
            Units.Add(u);
        }
        // Each side's ships stand in a line across its own end of the arena, facing the other;
        // carried fighters wait in their carriers' hangars, the rest stand before the ships.
        for (int s = 0; s < 2; s++)
        {
            var facing = new V3(0, 0, s == 0 ? 1 : -1);
            var ships = Units.Where(u => u.Side == s && !u.Fighter).ToList();
            for (int i = 0; i < ships.Count; i++)
                Place(ships[i], new V3((i - (ships.Count - 1) / 2.0) * 12, 0, -facing.Z * 0.3 * Size), facing, TacticalState.Attack);
            foreach (var g in ships.GroupBy(u => u.U.Group)) NewGroup(g, s, false);
            var fighters = Units.Where(u => u.Side == s && u.Fighter).ToList();
            for (int i = 0; i < fighters.Count; i++)
            {
                var f = fighters[i];
                var carrier = Carrier(f);
                if (carrier == null) { Place(f, new V3((i - (fighters.Count - 1) / 2.0) * 3, 2, -facing.Z * 0.22 * Size), facing, TacticalState.Attack); continue; }
                Place(f, carrier.Position, facing, TacticalState.Hangar);
                f.Hidden = true;
                var h = _hangars.FirstOrDefault(x => x.Owner == carrier.U);
                if (h == null) _hangars.Add(h = new Hangar(carrier.U) { Places = 1 + Sd(carrier.Object, SdField.FighterCapacity) / 4 });
                h.Launchable.Add(f);
            }
            // Fighters fly in up to four groups by colour, a carrier's squadrons together.
            var colours = fighters.GroupBy(f => f.U.Carrier).Select((g, i) => (g, i % 4)).GroupBy(x => x.Item2);
            foreach (var c in colours) NewGroup(c.SelectMany(x => x.g), s, true, c.Key);
        }
        // Four sets of nav points, each a grid of three by three on three layers, set n spanning
        // n tenths of the arena.
        for (int set = 1; set <= 4; set++)
            for (int layer = 0; layer < 3; layer++)
                for (int i = 0; i < 9; i++)
                {
                    double sp = 0.1 * Size * set;
                    _navPoints.Add(new(set * 100 + layer * 10 + i, set, new V3((i % 3 - 1) * sp, (layer - 1) * sp / 2, (i / 3 - 1) * sp), layer));
                }
        Ui = new TacticalUi(this);
        foreach (var g in _groups.Where(g => g.Fighters && g.Side == Local)) Ui.Fighters[g.Colour] = g;
    }

    private static void Place(TacticalUnit u, V3 at, V3 facing, int state)
    {
        u.Position = u.Previous = u.Desired = at;
        u.Facing = u.DesiredFacing = facing;
        u.U.State = state;
    }

    private int Sd(GameObject o, SdField f) => SdFields.GetOrZero(_game.Definitions.Resolve(o.Type), f);

    public TacticalUi Ui { get; }
    public StarSystem System { get; }
    /// <summary>The player's side: 0 the Alliance, 1 the Empire.</summary>
    public int Local { get; }
    /// <summary>The arena's edge; the camera and the backdrop are scaled by it.</summary>
    public double Size { get; }
    public List<TacticalUnit> Units { get; } = [];
    /// <summary>Each side's ships; <see cref="State"/> is 0 fighting, 1 withdrawing, 2 withdrawn.</summary>
    public Force[] Sides { get; } = [new(), new()];
    /// <summary>Which sides the computer commands.</summary>
    public bool[] Computer { get; } = new bool[2];
    public IReadOnlyList<TacticalNavPoint> NavPoints => _navPoints;
    private readonly List<TacticalNavPoint> _navPoints = [];
    public int Turn { get; private set; }
    public bool Paused { get; set; }
    public List<TacticalShot> Shots { get; } = [];
    public List<TacticalSuperlaser> Superlasers { get; } = [];
    public List<TacticalEffect> Effects { get; } = [];
    /// <summary>Sound lines for the screen to play, in order.</summary>
    public List<int> Sounds { get; } = [];
    /// <summary>A movie file number the screen plays before the battle goes on, or null.</summary>
    public string? Movie { get; set; }
    /// <summary>The place within the current turn, 0 to 1, for drawing between turns.</summary>
    public double FrameFraction => _clock / TurnMs;
    public bool InIntro { get; private set; }
    /// <summary>True once one side is gone; the battle is Done a few seconds later.</summary>
    public bool Ending { get; private set; }
    public bool Done => _aborted || _ending <= 0;
    /// <summary>The units still taking part: neither destroyed nor gone.</summary>
    public IEnumerable<TacticalUnit> Taking => Units.Where(u => u.State is not (TacticalState.Destroyed or TacticalState.Gone));
    public TacticalRun? DeathStarRun { get; private set; }

    public sealed class Force
    {
        public List<BattleEngine.Unit> Ships { get; } = [];
        public int State { get; internal set; }
    }

    /// <summary>The Death Star over the battle: its hull, its superlaser's charge (0-100) and whether it has left.</summary>
    public sealed class DeathStarScene(BattleEngine.Unit u)
    {
        internal BattleEngine.Unit U { get; } = u;
        public int Side => U.Side;
        public double Hull => U.Hull;
        public double HullMax => U.HullMax;
        public float Charge { get; internal set; }
        public bool Withdrawn { get; internal set; }
        public bool Unfinished => !U.Object.Completed;
    }

    public DeathStarScene? Scene { get; }
    public bool HasScene => Scene != null;
    public bool SceneAlive => Scene is { Hull: > 0, Withdrawn: false };
    public double SceneHull => Scene?.Hull ?? 0;
    public bool SceneWithdrawn => Scene?.Withdrawn ?? false;
    public bool SceneUnfinished => Scene?.Unfinished ?? false;
    /// <summary>Where the Death Star stands, behind side 0's end of the arena.</summary>
    public V3 ScenePoint => new(-2 * Size, 0.11 * Size, -0.09 * Size);
    /// <summary>A run on the Death Star is possible while it lives, none is under way and side 0 has fighters.</summary>
    public bool AttackPossible => SceneAlive && DeathStarRun is not { Started: true }
        && Units.Any(u => u.Side == 0 && u.Fighter && u.Active);

    public int SideState(int side) => Sides[side].State;
    public bool RetreatPossible(int side) => SideState(side) == 0 && !Ending && !Done
        && Units.Any(u => u.Side == side && u.Active && !u.Fighter && CanJump(u));
    /// <summary>A ship jumps with a working hyperdrive, held by no tractor beam, outside any enemy gravity well; a fighter with its carrier.</summary>
    public bool CanJump(TacticalUnit u) => u.Fighter
        ? Carrier(u) is { Active: true } c && CanJump(c)
        : u.U.Hyperdrives - u.U.HyperCh > 0 && u.HeldBy.Count == 0 && !Units.Any(e => e.Side != u.Side && GravityLoop(e));
    public bool GravityLoop(TacticalUnit u) => u.Active && _wells.Contains(u);
    /// <summary>A unit's tractor beam power after its tractor criticals.</summary>
    public static double TractorPowerOf(TacticalUnit u) => u.Active ? u.TractorPower * u.U.Share(2) : 0;
    /// <summary>A unit's speed after its drive criticals, slowed by the tractor beams holding it.</summary>
    public double Speed(TacticalUnit u) => !u.Active ? 0 : Math.Max(0, u.U.BaseSpeed * u.U.Share(3) - u.HeldBy.Sum(TractorPowerOf));
    /// <summary>The selection line of a unit: ships' lines by side, then fighters'.</summary>
    public static int Selection(TacticalUnit u) => (u.Fighter ? 3 : 0) + u.Side;

    public void SetBox(TacticalUnit u, double x, double y, double z)
    {
        u.Box = new V3(x, y, z);
        u.Size = Math.Max(x, Math.Max(y, z));
        u.HalfHeight = y / 2;
    }

    public void SetComputer(int side, bool on) => Computer[side] = on;
    public void Abort() => _aborted = true;

    public void StartIntro() { InIntro = true; _intro = IntroMs; }
    public void SkipIntro() => InIntro = false;
    /// <summary>During the intro the ships come out of hyperspace from behind their places.</summary>
    public V3 IntroOffset(TacticalUnit u) => InIntro ? u.Facing * (-Size * Math.Pow(_intro / IntroMs, 2)) : V3.Zero;
    /// <summary>A jumping unit streaks ahead along its facing.</summary>
    public V3 JumpOffset(TacticalUnit u) => u.State == TacticalState.Jumping ? u.Facing * (Size * u.JumpTimer * u.JumpTimer) : V3.Zero;

    /// <summary>Shows the superlaser panel to the side that owns a living Death Star.</summary>
    public void Hints(double ms)
    {
        if (!InIntro && Scene?.Side == Local && SceneAlive && SideState(Local) == 0) Ui.DeathStarPanel = true;
    }

    /// <summary>Runs the battle on by <paramref name="ms"/> milliseconds: the intro first, then a turn every <see cref="TurnMs"/>.</summary>
    public void Advance(double ms)
    {
        if (Done) return;
        if (InIntro) { if ((_intro -= ms) <= 0) InIntro = false; return; }
        if (Paused || Movie != null) return;
        for (_clock += ms; _clock >= TurnMs && !Done; _clock -= TurnMs) Step();
        if (Done) _clock = 0;
    }

    public TacticalUnit? Nearest(V3 at, int side)
        => Units.Where(u => u.Side != side && u.Active && !u.Hidden).MinBy(u => (u.Position - at).LengthSquared);

    /// <summary>What a group fires on: its ordered targets, then the nearest enemies.</summary>
    public IEnumerable<TacticalUnit> TargetList(TacticalGroup g)
        => g.UiTargets.Concat(g.NearestList).Where(t => t.Side != g.Side && t.Active && !t.Hidden).Distinct();

    #region Groups and orders

    private TacticalGroup NewGroup(IEnumerable<TacticalUnit> units, int side, bool fighters, int colour = 0)
    {
        var g = new TacticalGroup(new BattleEngine.Group(fighters), side, colour);
        _groups.Add(g);
        foreach (var u in units.ToList()) Join(g, u);
        return g;
    }

    // Moves a unit into a group; a group left empty is dropped, and freed from the panel.
    private void Join(TacticalGroup g, TacticalUnit u)
    {
        if (u.Group is { } old && old != g)
        {
            old.Members.Remove(u);
            old.UiMemberList.Remove(u);
            if (old.Members.Count == 0) { old.Deleted = true; _groups.Remove(old); Ui?.Free(old); }
            else Form(old);
        }
        u.Group = u.UiGroup = g;
        if (!g.Members.Contains(u)) { g.Members.Add(u); g.UiMemberList.Add(u); }
        Form(g);
    }

    // The leader and the formation slots: line abreast, column, wedge, echelon or stacked by the navigator's kind.
    private static void Form(TacticalGroup g)
    {
        g.UiLeader = g.SimLeader = g.Members.FirstOrDefault(u => u.Active) ?? g.Members.FirstOrDefault();
        var n = g.Nav ??= new Navigator(0, g.Members.FirstOrDefault()?.Key ?? 0);
        var list = g.Members.Where(u => !u.Fighter).ToList();
        n.Slots.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            double sp = n.Spacing, a = i - (list.Count - 1) / 2.0;
            int k = (i + 1) / 2, sign = i % 2 == 0 ? 1 : -1;
            var local = n.Kind switch
            {
                2 => new V3(0, 0, -i * sp),
                3 => new V3(sign * k * sp, 0, -k * sp),
                4 => new V3(i * sp, 0, -i * sp),
                5 => new V3(sign * k * sp, (i % 4 < 2 ? 0.5 : -0.5) * sp, 0),
                _ => new V3(a * sp, 0, 0),
            };
            n.Slots[list[i]] = local.RotateY(Angle(n.Heading));
        }
        n.MaxCount = Math.Max(n.MaxCount, n.Count = list.Count);
    }

    private static double Angle(V3 h) => Math.Atan2(-h.X, h.Z);

    public TacticalGroup CreateTaskForce(TacticalUnit u) => CreateTaskForce([u]);
    public TacticalGroup CreateTaskForce(IReadOnlyList<TacticalUnit> units) => NewGroup(units, units[0].Side, units[0].Fighter);
    public void JoinTaskForce(TacticalGroup g, TacticalUnit u) => Join(g, u);
    public void LeaveTaskForce(TacticalUnit u) => NewGroup([u], u.Side, u.Fighter);

    /// <summary>Orders a group on a unit: 52 adds a target, 53 drops one, 54 makes it the only order.</summary>
    public void Order(TacticalGroup g, int code, TacticalUnit t)
    {
        if (code == 54) { g.UiTargetList.Clear(); g.UiNavList.Clear(); }
        if (code == 53) g.UiTargetList.Remove(t);
        else if (!g.UiTargetList.Contains(t)) g.UiTargetList.Add(t);
    }

    /// <summary>Orders a group to a nav point: 56 adds a waypoint, 57 drops one, 58 makes it the only order.</summary>
    public void OrderNav(TacticalGroup g, int code, TacticalNavPoint n)
    {
        if (code == 58) { g.UiTargetList.Clear(); g.UiNavList.Clear(); }
        if (code == 57) g.UiNavList.Remove(n);
        else if (!g.UiNavList.Contains(n)) g.UiNavList.Add(n);
    }

    /// <summary>
    /// Missions: 0 as ordered, 1 escort, 2 fighters back to their carriers, 3 withdraw, 4 hold,
    /// 5 engage at will, 6 the run on the Death Star, 7-11 the formations 1-5.
    /// </summary>
    public void SetMission(TacticalGroup g, int m)
    {
        g.UiMission = m;
        if (m is >= 7 and <= 11) { g.Nav!.Kind = m - 6; Form(g); }
        if (m == 6 && g.Fighters && g.Side == 0 && AttackPossible) g.Object = DeathStarRun = new TacticalRun { Started = true, Timer = 20 };
    }

    /// <summary>Tactic 1 closes in on the target, 2 stands off at long range.</summary>
    public void SetTactic(TacticalGroup g, int t) => g.RequestedMode = t;

    public void FireSuperlaser(TacticalUnit t)
    {
        if (Scene is not { Charge: >= 100 } s || !SceneAlive || !t.Active) return;
        s.Charge = 0;
        Superlasers.Add(new(Turn, t));
        Kill(t);
    }

    /// <summary>A side withdraws: its ships turn away and jump once they can, its fighters go home to their carriers.</summary>
    public void Withdraw(int side)
    {
        if (Sides[side].State != 0) return;
        Sides[side].State = 1;
        if (Scene?.Side == side) Scene.Withdrawn = true;
        foreach (var g in _groups.Where(g => g.Side == side).ToList()) SetMission(g, g.Fighters ? 2 : 3);
        foreach (var u in Units.Where(u => u.Side == side && u.Active)) { u.U.State = TacticalState.Withdrawing; u.JumpTimer = 5; }
    }
    #endregion

    #region Turns

    private void Step()
    {
        Turn++;
        foreach (var u in Units) u.Previous = u.Position;
        if (Turn % 10 == 0) { Think(); Launch(); }
        foreach (var g in _groups.ToList()) Apply(g);
        foreach (var u in Units.ToList())
        {
            Move(u);
            if ((Turn + u.Key) % 10 == 0 && u.Active) Fire(u);
        }
        if (Scene is { Unfinished: false } ds && SceneAlive) ds.Charge = (float)Math.Min(100, ds.Charge + 100 * Dt / 60);
        Run();
        for (int s = 0; s < 2; s++)
            if (!Units.Any(u => u.Side == s && u.Active)) { Sides[s].State = 2; Ending = true; }
        if (Ending) _ending--;
    }

    // A turn's orders take effect: the sim copies of the group's orders, its range band, its
    // heading and its nearest enemies.
    private void Apply(TacticalGroup g)
    {
        g.UiTargetList.RemoveAll(t => !t.Active);
        g.Mission = g.UiMission;
        g.NavPoints.Clear();
        g.NavPoints.AddRange(g.UiNavList);
        if (g.AppliedMode != g.RequestedMode || g.Range.Value == 0)
        {
            g.AppliedMode = g.RequestedMode;
            double reach = g.Fighters ? 6 : 30;
            g.Range = g.AppliedMode == 1 ? new RangeBand(1) { Distance = reach / 3, Lo = 0, Hi = reach, Value = 1 }
                : new RangeBand(2) { Distance = 0.8 * reach, Lo = reach / 2, Hi = reach, Value = 0.8 };
        }
        if (g.SimLeader is not { Active: true }) Form(g);
        if (g.SimLeader is not { } lead) return;
        var way = new V3(lead.Desired.X - lead.Position.X, 0, lead.Desired.Z - lead.Position.Z);
        if (way.Length > 1 && Math.Abs(Angle(way) - Angle(g.Nav.Heading)) > 0.3)
        {
            g.Nav.Rotate(Angle(way) - Angle(g.Nav.Heading));
            g.Nav.Heading = way.Normalised();
        }
        g.Nav.Point = lead.Position;
        g.NearestList.Clear();
        g.NearestList.AddRange(Units.Where(e => e.Side != g.Side && e.Active && !e.Hidden)
            .OrderBy(e => (e.Position - lead.Position).LengthSquared).Take(3));
    }

    private TacticalUnit? Carrier(TacticalUnit u) => Units.FirstOrDefault(c => c.U == u.U.Carrier);

    // Where a unit heads this turn.
    private V3 Goal(TacticalUnit u, TacticalGroup g)
    {
        var away = new V3(0, 0, u.Side == 0 ? -1 : 1) * Size;
        if (u.Fighter && (u.State == TacticalState.Withdrawing || g.Mission is 2 or 3))
        {
            if (Carrier(u) is not { Active: true } c) return u.State == TacticalState.Withdrawing ? away * 2 : u.Position;
            if ((c.Position - u.Position).Length < 1) Land(u);
            return c.Position;
        }
        if (u.State == TacticalState.Withdrawing || g.Mission == 3) return away;
        if (g.Mission == 6 && g.Object is TacticalRun { State: 0 })
        {
            if ((ScenePoint - u.Position).Length < 2) u.Hidden = true;
            return ScenePoint;
        }
        if (g.Mission == 4) return u.Position;
        var slot = u.Fighter || g.SimLeader == null ? V3.Zero : g.Nav.Slot(u) - g.Nav.Slot(g.SimLeader);
        if (g.NavPoints.Count > 0)
        {
            var p = g.NavPoints[0];
            if (u == g.SimLeader && (p.Position - u.Position).Length < 3) g.UiNavList.Remove(p);
            return p.Position + slot;
        }
        var t = g.UiTargets.FirstOrDefault(t => t.Active)
            ?? (g.Mission == 5 || Computer[u.Side] || u.Fighter ? g.NearestList.FirstOrDefault() : null);
        if (t == null) return u.Position;
        // An escort keeps station behind its charge; an attacker stays at its band's distance.
        if (t.Side == u.Side) return t.Position - t.Facing * (t.Size + u.Size + 6) + slot;
        return t.Position + (u.Position - t.Position).Normalised() * g.Range.Distance + slot * 0.5;
    }

    private void Move(TacticalUnit u)
    {
        if (u.State == TacticalState.Jumping)
        {
            if ((u.JumpTimer += Dt) >= 1) { u.U.State = TacticalState.Gone; u.Hidden = true; }
            return;
        }
        if (!u.Active || u.Hidden) return;
        if (u.State == TacticalState.Withdrawing && !u.Fighter && (u.JumpTimer -= Dt) <= 0 && CanJump(u))
        {
            Release(u);
            u.U.State = TacticalState.Jumping;
            u.JumpTimer = 0;
            Sounds.Add(8);
            return;
        }
        var goal = u.Desired = Goal(u, u.Group);
        var d = goal - u.Position;
        double step = Math.Min(d.Length, Speed(u) * Dt);
        u.Velocity = d.Normalised() * (step / Dt);
        if (step < 1e-6) return;
        u.DesiredFacing = d.Normalised();
        u.Facing = (u.Facing + (u.DesiredFacing - u.Facing) * (u.Fighter ? 0.5 : 0.1)).Normalised();
        u.Position += u.DesiredFacing * step;
        // Fighters leaving without a carrier are gone once off the arena.
        if (u.Fighter && u.State == TacticalState.Withdrawing && Math.Abs(u.Position.Z) > Size) { u.U.State = TacticalState.Gone; u.Hidden = true; }
    }

    private void Land(TacticalUnit f)
    {
        f.U.State = TacticalState.Landed;
        f.Hidden = true;
        f.Recovery = 10;
        if (_hangars.FirstOrDefault(h => h.Owner == f.U.Carrier) is { } h) { h.InFlight.Remove(f); h.Landed.Add(f); }
    }

    // Each second a hangar readies the fighters recovered, and launches as many as it has places.
    private void Launch()
    {
        foreach (var h in _hangars)
        {
            var c = Units.First(x => x.U == h.Owner);
            foreach (var f in h.Landed.Where(f => --f.Recovery <= 0 && f.Group.Mission != 2).ToList()) { h.Landed.Remove(f); h.Launchable.Add(f); }
            if (c.State != TacticalState.Attack && c.State != TacticalState.AttackEscort || (h.Next -= 1) > 0) continue;
            foreach (var f in h.Launchable.Where(f => f.Group.Mission is not (2 or 3)).Take(h.Places).ToList())
            {
                h.Launchable.Remove(f);
                h.InFlight.Add(f);
                Place(f, c.Position, c.Facing, TacticalState.Attack);
                f.Hidden = false;
            }
            h.Next = 3;
        }
    }

    private static readonly SdField[][] ArcFields =
    [
        [SdField.ForeTurbolaser, SdField.ForeIonCannon, SdField.ForeLaserCannon],
        [SdField.PortTurbolaser, SdField.PortIonCannon, SdField.PortLaserCannon],
        [SdField.AftTurbolaser, SdField.AftIonCannon, SdField.AftLaserCannon],
        [SdField.StarboardTurbolaser, SdField.StarboardIonCannon, SdField.StarboardLaserCannon],
    ];

    // Once a second a unit recharges its shield, works its tractor beam and fires the arc that
    // faces its target: turbolasers (shot kind 14), ion cannon (15), laser cannon (13), fighters
    // (16). A second carries a fifth of one of the engine's rounds.
    private void Fire(TacticalUnit u)
    {
        const double pace = 0.2;
        var e = u.U;
        e.Shield = Math.Min(e.ShieldMax * e.Share(0), e.Shield + BattleEngine.ShieldRate(e) * pace);
        if (u.Hidden || u.State == TacticalState.Withdrawing) return;
        var g = u.Group;
        var t = TargetList(g).Concat(Units.Where(x => x.Side != u.Side && x.Active && !x.Hidden)
                .OrderBy(x => (x.Position - u.Position).LengthSquared))
            .FirstOrDefault(x => (x.Position - u.Position).Length <= g.Range.Hi);
        if (u.Held is { } held && (!held.Active || (held.Position - u.Position).Length > u.TractorRange)) { held.Holders.Remove(u); u.Held = null; }
        if (u.Held == null && t is { Fighter: false } && u.TractorPower > 0 && (t.Position - u.Position).Length <= u.TractorRange) { u.Held = t; t.Holders.Add(u); }
        if (t == null) return;
        var to = (t.Position - u.Position).Normalised();
        var f = u.Facing.Normalised();
        double ahead = to.Dot(f), port = to.X * f.Z - to.Z * f.X;
        int arc = ahead > 0.7 ? 0 : ahead < -0.7 ? 2 : port > 0 ? 1 : 3;
        double total = Enumerable.Range(0, 4).Sum(e.ArcCapacity);
        if (!u.Fighter && e.ArcCapacity(arc) <= 0) return;
        double k = (u.Fighter || total <= 0 ? 1 : e.ArcCapacity(arc) / total) * g.Range.Value * pace;
        double ion = BattleEngine.Volley(e, e.Ion) * k, laser = BattleEngine.Volley(e, e.Laser) * k;
        var v = ArcFields[arc].Select(x => Sd(u.Object, x)).ToList();
        int kind = u.Fighter ? 16 : v.IndexOf(v.Max()) is var i && i == 2 ? 13 : 14 + i;
        Shots.Add(new(Turn, kind, u, t, ion + laser));
        Sounds.Add(kind - 13);
        // The engine's strike: a spark while the shield holds, a hull hit after.
        double hull = t.Hull;
        BattleEngine.Strike(_game, t.U, ion, laser, _rand);
        if (t.Hull <= 0) Kill(t);
        else Effects.Add(new(t, kind == 15 ? 2 : kind == 14 ? 1 : 3, t.Hull < hull ? 1 : 0));
    }

    // A unit destroyed, with the fighters still aboard it.
    private void Kill(TacticalUnit t)
    {
        t.U.Hull = 0;
        t.U.State = TacticalState.Destroyed;
        Effects.Add(new(t, 0, 2));
        Sounds.Add(t.Fighter ? 5 : 4);
        Release(t);
        foreach (var h in _hangars.Where(h => h.Owner == t.U))
            foreach (var f in h.Launchable.Concat(h.Landed)) f.U.State = TacticalState.Destroyed;
    }

    private static void Release(TacticalUnit u)
    {
        if (u.Held is { } h) { h.Holders.Remove(u); u.Held = null; }
        foreach (var x in u.Holders) x.Held = null;
        u.Holders.Clear();
    }

    // The computer's side: it withdraws when outmatched four to one, fires a charged superlaser
    // at the largest enemy ship, sends side 0's fighters on the Death Star once, and sets each
    // idle group on its nearest enemy.
    private void Think()
    {
        for (int s = 0; s < 2; s++)
        {
            if (!Computer[s] || Sides[s].State != 0) continue;
            double Strength(int x) => Units.Where(u => u.Side == x && u.Active && !u.Fighter).Sum(u => u.U.Hull);
            if (Strength(s) * 4 < Strength(1 - s) && RetreatPossible(s)) { Withdraw(s); continue; }
            if (Scene is { Charge: >= 100 } ds && ds.Side == s && SceneAlive
                && Units.Where(u => u.Side != s && u.Active && !u.Fighter && !u.Hidden).MaxBy(u => u.HullMax) is { } big)
                FireSuperlaser(big);
            foreach (var g in _groups.Where(g => g.Side == s && g.Members.Any(u => u.Active)).ToList())
            {
                if (s == 0 && g.Fighters && DeathStarRun == null && AttackPossible) { SetMission(g, 6); continue; }
                if (g.Mission is 2 or 3 or 6 || g.UiTargets.Count > 0 || g.UiNav.Count > 0) continue;
                if (g.NearestList.FirstOrDefault(t => t.State is TacticalState.Attack or TacticalState.AttackEscort) is { } e) Order(g, 54, e);
            }
        }
    }

    // The run on the Death Star: once its fighters have all reached it they fly the trench for the
    // run's time, one in ten lost each second; any left at the end destroy it.
    private void Run()
    {
        if (DeathStarRun is not { Started: true } r) return;
        var g = _groups.FirstOrDefault(x => x.Object == r);
        var flying = g?.Members.Where(u => u.Active).ToList() ?? [];
        if (r.State == 0 && flying.Count > 0 && flying.All(u => u.Hidden)) r.State = 1;
        if (r.State == 1 && Turn % 10 == 0)
        {
            foreach (var f in flying.Where(f => _rand.Rand(10) == 0)) Kill(f);
            r.Timer -= 1;
        }
        bool lost = !flying.Any(u => u.Active) || !SceneAlive;
        if (!lost && (r.State != 1 || r.Timer > 0)) return;
        r.Started = false;
        r.Done = true;
        r.State = 2;
        if (!lost) { Scene!.U.Hull = 0; Sounds.Add(4); }
        foreach (var f in flying) f.Hidden = false;
        if (g != null) { g.Object = null; SetMission(g, 0); }
    }
    #endregion

    /// <summary>
    /// The outcome Combat applies, by the engine's counts: the tactical states fold into the
    /// engine's (destroyed 1, fighting 2, withdrawn 3, fighters aboard a carrier that jumped
    /// with it), and an aborted battle is left unfinished for Combat to settle.
    /// </summary>
    public BattleResult Result()
    {
        var states = Units.Select(u => u.State == TacticalState.Destroyed ? 1
            : u.State == TacticalState.Gone || u.State is TacticalState.Hangar or TacticalState.Landed && Carrier(u)?.State == TacticalState.Gone ? 3 : 2).ToList();
        for (int i = 0; i < Units.Count; i++) Units[i].U.State = states[i];
        if (Scene is { } ds) ds.U.State = ds.Hull <= 0 ? 1 : ds.Withdrawn ? 3 : 2;
        return BattleEngine.Result(_all, false, BattleEngine.Score(_all, _aborted ? 1 : 0));
    }
}
#endregion

#region Camera

/// <summary>Third-person camera state for the tactical view (yaw/pitch/field-of-view, full 360 degrees of yaw, pitch clamped).</summary>
public sealed class TacticalCamera
{
    private readonly TacticalBattle _b;

    public const int ZoomIn = 1;
    public const int ZoomOut = 2;
    public const int RotateLeft = 3;
    public const int RotateRight = 4;
    public const int TiltUp = 5;
    public const int TiltDown = 6;
    public const int ResetView = 7;
    public const int Remember = 8;
    public const int ResetSubject = 9;

    internal TacticalCamera(TacticalBattle battle) { _b = battle; Reset(); }

    /// <summary>Horizontal angle of the camera around the local ship.</summary>
    public int Yaw { get; private set; }
    /// <summary>Vertical angle of the camera (0 is level, positive is above).</summary>
    public int Pitch { get; private set; }
    /// <summary>Tangent of the half-angle of the visible field.</summary>
    public double Field { get; private set; }
    /// <summary>Zoom level; also sets the step (clamped to 1..5) of the rotate and tilt ops.</summary>
    public int Zoom { get; private set; } = 5;
    /// <summary>The unit the camera is centred on, null to track the local ship.</summary>
    public TacticalUnit Subject { get; private set; }
    /// <summary>The free-orbit follow camera, null when framing the local battle.</summary>
    public FollowCamera Follow { get; private set; }

    /// <summary>Distance from the local ship to the camera when framing the local battle.</summary>
    public double Distance => 1.7 * _b.Size;

    // fresh view from the local side of the battle.
    private void Reset() { Pitch = 30; Yaw = _b.Local == 0 ? -30 : 150; Field = 0.2; Subject = null; }

    /// <summary>Carries out a camera operation given by the constants <see cref="ZoomIn"/> ... <see cref="ResetSubject"/>.</summary>
    public void Operate(int op, TacticalUnit modeSubject = null)
    {
        // While a follow camera is active only zoom and reset ops apply; rotate, tilt and remember
        // return without effect, and zoom changes the follow field, not Field or Zoom.
        if (Follow != null)
        {
            switch (op)
            {
                case ZoomIn:  Follow.Field = Math.Max(0.005, Follow.Field * 0.9); return;
                case ZoomOut: Follow.Field = Math.Min(0.2, Follow.Field * 1.1); return;
                case ResetView: break;
                // Resetting the subject under a follow camera first performs a full ResetView,
                // which drops the follow camera, then falls through to set the subject.
                case ResetSubject: Operate(ResetView); break;
                default: return;
            }
        }
        // The rotate and tilt step in degrees equals the zoom level clamped to 1..5, so a
        // zoomed-in camera turns more finely; Zoom itself is not clamped and can go below 1 or
        // above 5.
        int steps = Math.Clamp(Zoom, 1, 5);
        switch (op)
        {
            case ZoomIn:   Field = Math.Max(0.005,       Field * 0.9); Zoom = Zoom - 1; break;
            case ZoomOut:  Field = Math.Min(1.5,         Field * 1.1); Zoom = Zoom + 1; break;
            case RotateLeft:  Yaw = Wrap(Yaw - steps); break;
            case RotateRight: Yaw = Wrap(Yaw + steps); break;
            // Pitch is checked before stepping, so it can overshoot the bounds by up to one step,
            // e.g. 89 + 5 gives 94.
            case TiltUp:      if (Pitch < 90) Pitch += steps; break;
            case TiltDown:    if (Pitch > -90) Pitch -= steps; break;
            // A remembered view takes priority over the default view; once Remember has run,
            // ResetView always restores it rather than the starting view.
            case ResetView when _remembered is { } r:
                Follow = null; Yaw = r.Yaw; Pitch = r.Pitch; Field = r.Field; Zoom = r.Zoom; Subject = r.Subject; break;
            case ResetView: Follow = null; Reset(); break;
            case Remember:    _remembered = (Yaw, Pitch, Field, Zoom, Subject); break;
            case ResetSubject: Subject = modeSubject; break;
        }
    }

    /// <summary>
    /// Only a single wrap is applied, which holds because each step is at most 5 degrees; for
    /// example 178 + 5 = 183 becomes -177.
    /// </summary>
    private static int Wrap(int deg) => deg > 180 ? deg - 360 : deg < -180 ? deg + 360 : deg;

    private (int Yaw, int Pitch, double Field, int Zoom, TacticalUnit Subject)? _remembered;

    /// <summary>Frames a follow camera on a task force or fighter group.</summary>
    public void FollowGroup(int index, TacticalUi ui)
    {
        // Indices below 8 select task forces, from 8 up select fighter groups offset by 8.
        var g = index < 8 ? ui.TaskForces[index] : ui.Fighters[index - 8];
        if (g == null) return;
        // When the selected task force is the one shown in the UI, the unit currently displayed
        // there is followed instead of the group leader.
        var subject = index < 8 && ui.Current is TacticalUi.TaskForceMode m && m.Slot == index && ui.Info != null
            ? ui.Info
            : g.UiLeader;
        if (subject == null) return;
        Follow = new FollowCamera(subject, LookAt(g));
    }

    // a group's look-at target: a carried fighter group looks at its carrier.
    private TacticalUnit LookAt(TacticalGroup g)
        => g.Fighters && g.Mission == 2 && g.UiLeader?.U.Carrier is { } c
            ? _b.Units.FirstOrDefault(u => ReferenceEquals(u.U, c))
            : _b.TargetList(g).FirstOrDefault();

    /// <summary>Follows a moving subject while keeping a follow camera framed.</summary>
    internal void Frame()
    {
        var f = Follow;
        if (f == null) return;
        // An inactive subject ends follow mode; otherwise the look-at target is refreshed each
        // frame since group targets change.
        if (!f.Subject.Active) Follow = null;
        else if (f.Subject.Group is { } g) f.LookAt = LookAt(g);
    }

    /// <summary>The eye position, the point the camera looks at, and the field tangent for the current frame.</summary>
    public (V3 Eye, V3 At, double Tan) Pose()
    {
        if (Follow is { } f)
        {
            var u = f.Subject;
            // A zero facing falls back to +Z so the basis below is never built from a zero vector.
            var ax = u.Facing.IsZero ? new V3(0, 0, 1) : u.Facing.Normalised();
            // This horizontal right vector becomes zero if facing is straight up or down, so the
            // eye offset then lies only along the facing axis.
            var bx = new V3(-ax.Z, 0, ax.X).Normalised();
            var by = new V3(0, 1, 0);
            var bz = -ax;
            double r = Math.Max(u.Box.X, u.Box.Y);
            V3 eye(V3 l) => u.Position + bx * l.X + by * l.Y + bz * l.Z;
            if (f.LookAt is { } g)
            {
                // put the eye behind the subject, offset towards the target.
                var e = g.Position - u.Position;
                double rx = e.Dot(bx), ry = e.Dot(by), rh = Math.Sqrt(rx * rx + ry * ry);
                // The eye sits two box radii behind the subject and one radius sideways towards
                // the target; with the target dead ahead the sideways part is omitted to avoid
                // dividing by zero.
                var local = rh == 0 ? new V3(0, 0, 2 * r) : new V3(rx * r / rh, ry * r / rh, 2 * r);
                return (eye(local), g.Position, f.Field);
            }
            var origin = eye(new V3(-r, r, 2 * r));
            return (origin, origin + ax, f.Field);
        }
        double yaw = Yaw * Math.PI / 180, pitch = Pitch * Math.PI / 180;
        // Negative sine of pitch makes positive pitch place the eye above the subject, since the
        // eye is at - dir * Distance.
        var dir = new V3(Math.Sin(yaw) * Math.Cos(pitch), -Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
        var at = Subject?.Position ?? V3.Zero;
        return (at - dir * Distance, at, Field);
    }

    /// <summary>Follow camera state.</summary>
    public sealed class FollowCamera(TacticalUnit subject, TacticalUnit lookAt)
    {
        public TacticalUnit Subject { get; } = subject;
        public TacticalUnit LookAt { get; internal set; } = lookAt;
        public double Field { get; internal set; } = 0.1;
    }
}
#endregion

#region Mission runner

/// <summary>A running tactical mission: its execution state and its pacing timers.</summary>
public sealed class TacticalRun : TacticalMission
{
    internal readonly double[] Times = new double[9];
    internal readonly int[] Ids = new int[9];

    internal TacticalRun() : base(6) { }

    /// <summary>Execution state of the mission.</summary>
    public int State { get; internal set; }
    /// <summary>Seconds left in the current delay.</summary>
    public double Timer { get; internal set; }
    /// <summary>True while the mission has asked for its next step but the host has not yet given one.</summary>
    public bool Pending { get; internal set; }
    internal int VoiceIndex;
}
#endregion

/*
 * Buffers the player's tactical-screen input during a frame and applies it in Drain: cycle presses
 * first, then panel command ids, then pointer picks. Each input goes to the current Mode. The mode
 * either returns null to stay or returns a replacement, which Switch installs and enters. Modes
 * issue orders to the battle, create task forces and bind them into eight numbered slots or four
 * fighter colours, and queue voice clips chosen by the local side. Alongside the mode, the class
 * tracks the shown page with a one-step back history and a lock, plus the withdraw prompt. It also
 * derives display data: the order text line, system bars, and box and nav-point styles.
 */
using System.Runtime.InteropServices;

namespace OpenSWR.Sim;

/// <summary>The tactical screen's mode automaton.
/// `Mode` is the base with the default selection handlers; each mode overrides
/// what it handles. Mode ids:
///   0 Idle; 1–8 TaskForce; 9–12 Fighter; 13 Nav; 14 OwnShip;
///   15 Enemy; 16 Multi; 17 Superlaser.</summary>
public sealed class TacticalUi
{
    /// <summary>
    /// The battle that every mode reads state from and sends orders to, reached from the modes
    /// through the B property.
    /// </summary>
    private readonly TacticalBattle _b;

    /// <summary>The mode machine's current state.</summary>
    private Mode _mode;

    /// <summary>
    /// Starts at 21, the one page that always gets past the lock and clears it.
    /// </summary>
    public int Page { get; private set; } = 21;
    /// <summary>
    /// One-step history for ShowPage(0). Because each call records the page it replaces, repeated
    /// back requests toggle between the last two pages.
    /// </summary>
    private int _previous = 21;
    private object? _previousObject;

    /// <summary>
    /// The first IdleMode is assigned without calling Enter, so Info stays null and Page stays 21
    /// until the first Switch.
    /// </summary>
    internal TacticalUi(TacticalBattle battle)
    {
        _b = battle;
        _mode = new IdleMode(this);
        Camera = new TacticalCamera(battle);
    }

    /// <summary>The unit the information panels show.</summary>
    public TacticalUnit? Info { get; internal set; }

    /// <summary>The current mode.</summary>
    public Mode Current => _mode;

    /// <summary>
    /// Advanced by Frame only after the frame's buffered input has been drained.
    /// </summary>
    public TacticalCamera Camera { get; }

    /// <summary>Whether the local player holds command. Starts true.</summary>
    public bool InCommand { get; internal set; } = true;

    /// <summary>
    /// The unit or group the current page is about, as passed by each mode's Enter.
    /// </summary>
    public object? PageObject { get; private set; }

    /// <summary>Set by pages 25–27; until page 21 or a panel replaces them,
    /// no other page is shown.</summary>
    public bool Locked { get; private set; }

    /// <summary>Whether the withdraw confirmation is shown.</summary>
    public bool WithdrawShown { get; private set; }

    /// <summary>
    /// True only when the local player holds command, the side asked about is the local one, and
    /// the local side's state is 0.
    /// </summary>
    public bool OrdersEnabled(int side) => InCommand && side == _b.Local && _b.SideState(_b.Local) == 0;

    /// <summary>
    /// Requires both sides to report state 0.
    /// </summary>
    public bool ImmediateEnabled => _b.SideState(0) == 0 && _b.SideState(1) == 0;

    /// <summary>
    /// Only shows the prompt; the withdrawal itself waits for WithdrawAnswer(true). The voice
    /// warning is queued when any active own ship fails CanJump, and the prompt is still shown
    /// afterwards.
    /// </summary>
    public void WithdrawPressed()
    {
        if (!_b.RetreatPossible(_b.Local)) return;
        if (Ships(_b.Local).Any(u => u.Active && !_b.CanJump(u)))
            Voice(149, 270);
        WithdrawShown = true;
    }

    public void WithdrawAnswer(bool ok)
    {
        WithdrawShown = false;
        // Queued rather than applied, so Dispatch rechecks command and RetreatPossible at the next
        // Drain.
        if (ok) Command(122);
    }

    /// <summary>
    /// Page 0 restores the previous page and its object. Example: locked on page 25, ShowPage(22)
    /// returns with nothing changed, ShowPage(22, fromPanel: true) is shown and stays locked, and
    /// ShowPage(21) clears the lock and shows page 21.
    /// </summary>
    public void ShowPage(int page, object? obj = null, bool fromPanel = false)
    {
        if (page == 0) { page = _previous; obj = _previousObject; } // last()
        // Locked pages give way only to page 21 or to a panel.
        if (page != 21 && Locked && !fromPanel) return;
        WithdrawShown = false; // every page change abandons the withdraw prompt
        if (page == 21) Locked = false;
        (_previous, _previousObject, Page, PageObject) = (Page, PageObject, page, obj);
        // Set after the move, so the locking page itself always gets shown.
        if (page is 25 or 26 or 27) Locked = true;
    }

    /// <summary>
    /// Clearing the lock first means the back request cannot be rejected.
    /// </summary>
    public void ClosePage() { Locked = false; ShowPage(0); }

    public void Frame()
    {
        Drain();
        // The panel readout is the superlaser's charge, truncated.
        if (_b.SceneAlive) PanelValue = (int)Math.Truncate(_b.Scene!.Charge);
        Camera.Frame(); // after the frame's input
    }

    /// <summary>
    /// Each buffer is iterated over a ToList snapshot and then cleared. Order matters because an
    /// earlier item can switch the mode that later items reach. For example, a task-force button
    /// and a right-click in the same frame send the pick to the new TaskForceMode.
    /// </summary>
    internal void Drain()
    {
        // Apply the frame's buffered input in order: cycling, commands, picks.
        foreach (var next in _cycle.ToList()) Switch(next ? _mode.Next() : _mode.Previous());
        _cycle.Clear();
        foreach (var id in _commands.ToList()) Dispatch(id);
        _commands.Clear();
        foreach (var (key, ctrl) in _picks.ToList()) Route(key, ctrl);
        _picks.Clear();
        // Let the mode drop a dead subject, at most 16 steps per frame.
        for (int i = 0; i < 16 && _mode.Refresh() is { } next; i++) Switch(next);
    }

    /// <summary>Apply one buffered pick: a unit, a nav point, or empty space (null).</summary>
    private void Route(object? key, bool ctrl)
    {
        // Without command, a unit pick only opens its info mode and a nav pick opens NavMode, so
        // no orders can be issued. A ctrl pick on empty space is ignored.
        switch (key)
        {
            case TacticalUnit unit:
                if (!InCommand) Switch(unit.Side != _b.Local ? new EnemyMode(this, unit)
                    : new OwnShipMode(this, unit));
                else Switch(_mode.Unit(unit, ctrl));
                break;
            case TacticalNavPoint nav:
                if (!nav.Hidden) Switch(InCommand ? _mode.Nav(nav, ctrl) : new NavMode(this, nav));
                break;
            case null:
                if (!ctrl) Switch(_mode.Empty());
                break;
        }
    }

    private void Dispatch(int id)
    {
        switch (id)
        {
            // Ids 2–9 map to slots 0–7. Pressing the current slot's button returns to Idle, and a
            // bound slot opens its mode. An unbound slot is handed to the mode, where OwnShipMode
            // and MultiMode bind their selection into it.
            case >= 2 and <= 9:
            {
                int slot = id - 2;
                if (TaskForces[slot] != null)
                    Switch(_mode is TaskForceMode t && t.Slot == slot ? new IdleMode(this) : new TaskForceMode(this, slot));
                else Switch(_mode.EmptyTaskForce(slot));
                break;
            }
            // Ids 11–14 map to fighter colours 0–3. Unbound colours are ignored.
            case >= 11 and <= 14:
            {
                int colour = id - 11;
                if (Fighters[colour] != null)
                    Switch(_mode is FighterMode f && f.Colour == colour ? new IdleMode(this) : new FighterMode(this, colour));
                break;
            }
            // Acts as a toggle: the press that enters SuperlaserMode also leaves it.
            case 15:
                if (_mode is SuperlaserMode) Switch(new IdleMode(this));
                else if (InCommand) Switch(_mode.Superlaser());
                break;
            case >= 16 and <= 19:
            {
                // The mapping is reversed: id 16 gives list 3 and id 19 gives list 0. Example: id
                // 17 gives list 2, which toggles NavShown[2] and hides or shows the points whose
                // Set is 3.
                int list = 3 - (id - 16);
                NavShown[list] = !NavShown[list];
                foreach (var n in _b.NavPoints.Where(p => p.Set == list + 1)) n.Hidden = !NavShown[list];
                break;
            }
            case 20 or 21:
                // Id 20 toggles side 0 and id 21 toggles side 1. Box marks every unit of a toggled
                // side.
                Highlight[id - 20] = !Highlight[id - 20];
                break;
            case 32:
                if (InCommand) Switch(_mode.Space());
                break;
            case 122:
                // Allowed while the computer controls the local side even without command. Giving
                // up command here makes later pick handling info-only.
                if ((InCommand || _b.Computer[_b.Local]) && _b.RetreatPossible(_b.Local))
                {
                    Locked = false;
                    DeathStarPanel = false;
                    InCommand = false;
                    _b.Withdraw(_b.Local);
                }
                break;
            case 123:
            {
                // Toggles computer control, and command follows as its inverse.
                bool computer = !_b.Computer[_b.Local];
                _b.SetComputer(_b.Local, computer);
                InCommand = !computer;
                break;
            }
            case 124:
                // Also requires the opposing side's state to be 0.
                if ((InCommand || _b.Computer[_b.Local]) && _b.SideState(1 - _b.Local) == 0) _b.Abort();
                break;
        }
    }

    /// <summary>
    /// The lowest unbound slot, or -1 when all eight are bound. Callers then fall back to one
    /// unbound task force per ship.
    /// </summary>
    public int FreeSlot() => Array.IndexOf(TaskForces, null);

    /// <summary>
    /// Cycle, Command and Pick only append; nothing changes until the next Drain.
    /// </summary>
    public void Cycle(bool next) => _cycle.Add(next);

    /// <summary>Queue a one-button panel's action id for this frame's Drain.</summary>
    public void Command(int id) => _commands.Add(id);

    public void Pick(object? key, bool ctrl) => _picks.Add((key, ctrl));

    /// <summary>Queue a press on task force i's panel button, if it is enabled.</summary>
    public void PressTaskForce(int i)
    {
        // 2 + i matches Dispatch's 2–9 range.
        if (TaskForceEnabled(i)) Command(2 + i);
    }

    /// <summary>A task force button is enabled when its slot is bound, or when
    /// own ships are selected.</summary>
    public bool TaskForceEnabled(int i) =>
        TaskForces[i] != null || _mode is OwnShipMode or MultiMode;

    /// <summary>
    /// Indexed by slot; the slot's mode id is 1 + slot.
    /// </summary>
    public TacticalGroup?[] TaskForces { get; } = new TacticalGroup?[8];
    /// <summary>
    /// -1 for null or for a group bound to no slot.
    /// </summary>
    public int SlotOf(TacticalGroup? g) => g == null ? -1 : Array.IndexOf(TaskForces, g);
    /// <summary>
    /// The unit's UI group, but only while it occupies no slot, so a slot's group is never reused
    /// as a private one.
    /// </summary>
    public TacticalGroup? Unassigned(TacticalUnit u)
        => u.UiGroup is { } g && SlotOf(g) < 0 ? g : null;
    /// <summary>
    /// Overwrites whatever the slot held, without freeing it.
    /// </summary>
    public void Bind(int slot, TacticalGroup g) => TaskForces[slot] = g;

    /// <summary>
    /// Clears every slot and colour holding the group, because the modes read their group through
    /// the slot. If the cleared slot's mode is current, it drops to Idle.
    /// </summary>
    internal void Free(TacticalGroup g)
    {
        for (int i = 0; i < 8; i++)
            if (ReferenceEquals(TaskForces[i], g))
            {
                TaskForces[i] = null;
                if (_mode.Id == 1 + i) Switch(new IdleMode(this));
            }
        for (int i = 0; i < 4; i++)
            if (ReferenceEquals(Fighters[i], g))
            {
                Fighters[i] = null;
                if (_mode.Id == 9 + i) Switch(new IdleMode(this));
            }
    }
    /// <summary>
    /// Null means stay. Enter runs after assignment, even when the new mode is of the same kind as
    /// the old.
    /// </summary>
    private void Switch(Mode? next) { if (next == null) return; _mode = next; next.Enter(); }

    /// <summary>
    /// Applied immediately, not buffered.
    /// </summary>
    public void AssignMission(int m) => Switch(_mode.Mission(m));
    public void AssignTactic(int t) => Switch(_mode.Tactic(t));

    /// <summary>
    /// A plain click queues an empty pick before the hit. The empty pick drops the current mode to
    /// Idle by default, so the hit only selects. Ctrl passes the hit to the current mode with ctrl
    /// set. A ctrl-click on empty space does nothing.
    /// </summary>
    public void LeftDown(object? hit, bool ctrl)
    {
        if (hit == null) { if (!ctrl) Pick(null, false); return; }
        if (ctrl) { Pick(hit, true); return; }
        Pick(null, false);
        Pick(hit, false);
    }

    /// <summary>
    /// A right-click keeps the current mode, so its handlers issue orders. Example: in OwnShipMode,
    /// right-clicking an attackable enemy orders an attack, where a plain left-click would only
    /// select it.
    /// </summary>
    public void RightDown(object? hit, bool ctrl) { if (hit != null) Pick(hit, ctrl); }

    public bool[] Highlight { get; } = new bool[2];

    /// <summary>Shown per nav point set.</summary>
    public bool[] NavShown { get; } = new bool[4];

    /// <summary>
    /// Indexed by colour; the colour's mode id is 9 + colour.
    /// </summary>
    public TacticalGroup?[] Fighters { get; } = new TacticalGroup?[4];

    /// <summary>
    /// Cleared by withdrawal and by SuperlaserMode.Refresh when the superlaser is no longer usable.
    /// </summary>
    public bool DeathStarPanel { get; internal set; }

    public int PanelValue { get; internal set; }

    /// <summary>The superlaser mode draws the target cursor.</summary>
    public bool TargetCursor => _mode is SuperlaserMode;

    /// <summary>Queued voice clip ids.</summary>
    public List<int> Voices { get; } = new();

    private readonly List<bool> _cycle = new();   // false = previous, true = next
    private readonly List<int> _commands = new(); // action ids of one-button panels
    private readonly List<(object? Key, bool Ctrl)> _picks = new(); // buffered pointer picks

    /// The lower-dock row of order texts for a task force.
    public List<object> OrdersLine(int side, TacticalGroup? ui, TacticalGroup? sim, TacticalUnit? unit)
    {
        // A side other than the local one gets a single fixed entry.
        if (side != _b.Local) return [56767];
        var stopped = unit != null && _b.Speed(unit) == 0;
        // The base text comes from the mission the player set. Example: mission 8 gives 56807 + 1
        // = 56808, and mission 3 on a stopped unit gives 56721.
        int mission = ui?.UiMission ?? 0;
        List<object> line = mission switch
        {
            1 => [56801],
            2 => [],
            3 => [stopped ? 56721 : 56803],
            4 => [56811],
            5 => [56805],
            6 => [56806],
            >= 7 and <= 10 => [56807 + mission - 7],
            _ => [56719],
        };
        // Pending nav orders on the simulation group replace the line. Targets replace it too,
        // unless the mission is 1, in which case the first target is appended after the text.
        if (sim == null) return line;
        if (sim.UiNav.Count > 0) return [stopped ? 56721 : 56718];
        if (sim.UiTargets.Count > 0)
        {
            if (mission != 1) return [56717];
            return [.. line, sim.UiTargets[0]];
        }
        return line;
    }

    /// <summary>System bars, each a percentage of its full value banded into 0–4.</summary>
    public int[] SystemLevels(TacticalUnit t)
    {
        // Five bars in order: shield, weapon, tractor, speed and hyperdrive. The weapon's full
        // value is 3.75 × Wrr, and hyperdrive counts Hyperdrives minus HyperCh.
        var u = t.U;
        int[] rates = [PercentOf(BattleEngine.ShieldRate(u), u.BaseSrr), PercentOf(BattleEngine.WeaponRate(u), 3.75 * u.Wrr),
            PercentOf(TacticalBattle.TractorPowerOf(t), t.TractorPower), PercentOf(_b.Speed(t), u.BaseSpeed),
            PercentOf(u.Hyperdrives - u.HyperCh, u.Hyperdrives)];
        // Banding: 0 gives 0, up to 24 gives 1, up to 49 gives 2, up to 74 gives 3, and 75 or more
        // gives 4. Values above 100 also give 4, and negative values give 1. Example: speed 30 of
        // base 80 is 37%, giving 2.
        return rates.Select(x => x switch { 0 => 0, <= 24 => 1, <= 49 => 2, <= 74 => 3, _ => 4 }).ToArray();
    }

    public IReadOnlyList<GameObject> Officers(TacticalUnit t) => t.U.Carried;

    /// <summary>The portrait image id for an officer key, or 0.</summary>
    public static int OfficerIcon(int key) => OfficerIcons.GetValueOrDefault(key);

    /// <summary>
    /// Read only through OfficerIcon.
    /// </summary>
    private static readonly Dictionary<int, int> OfficerIcons = new()
    {
        [2112] = 2234, [2113] = 2241, [2114] = 2230,
        [2115] = 2255,
        [2128] = 2229, [2176] = 2214, [2177] = 2260,
        [2624] = 2201, [2625] = 2204, [2626] = 2205,
        [2627] = 2206, [2628] = 2210, [2629] = 2231,
        [2630] = 2250, [2631] = 2202, [2632] = 2212,
        [2633] = 2217, [2634] = 2249, [2635] = 2209,
        [2636] = 2220, [2637] = 2225, [2638] = 2235,
        [2639] = 2237, [2640] = 2245, [2641] = 2254,
        [2642] = 2256, [2643] = 2263, [2644] = 2264,
        [2645] = 2223, [2646] = 2203, [2647] = 2248,
        [2648] = 2243, [2649] = 2232,
        [2688] = 2222, [2689] = 2244, [2690] = 2247,
        [2691] = 2261, [2692] = 2266, [2693] = 2207,
        [2694] = 2211, [2695] = 2215, [2696] = 2216,
        [2697] = 2219, [2698] = 2218, [2699] = 2226,
        [2700] = 2236, [2701] = 2239, [2702] = 2242,
        [2703] = 2246, [2704] = 2253, [2705] = 2258,
        [2706] = 2265, [2707] = 2208, [2708] = 2257,
        [2709] = 2228, [2710] = 2251, [2711] = 2240,
        [2712] = 2221, [2713] = 2233, [2714] = 2227,
        [2715] = 2262,
        [1344] = 2308, [1345] = 2309, [1346] = 2318,
        [1347] = 2302,
        [1408] = 2313, [1409] = 2305, [1410] = 2303,
        [1411] = 2312,
        [1088] = 2310, [1089] = 2301,
        [1090] = 2314, [1091] = 2316,
        [1092] = 2311,
        [1152] = 2317, [1153] = 2307, [1154] = 2306,
        [1155] = 2315,
        [1156] = 2304,
    };

    /// <summary>
    /// A zero full value gives 0 instead of dividing. Truncation toward zero makes 2 of 3 read 66.
    /// </summary>
    internal static int PercentOf(double value, double full) => full != 0 ? (int)Math.Truncate(100 * (value / full)) : 0;

    public TacticalBox Box(TacticalUnit u)
    {
        // The checks run in priority order. Fighters, units during an ending or finished battle,
        // and the camera's follow subject are never boxed.
        if (u.Fighter || _b.Ending || _b.Done || Camera.Follow?.Subject == u) return TacticalBox.Hidden;
        if (_mode.IsSelected(u)) return TacticalBox.Selected;
        var shown = _mode.Shown;
        // The shown group's first active target is primary; destroyed or inactive earlier targets
        // are skipped.
        var primary = shown?.UiTargets.FirstOrDefault(t => t.Active);
        if (u == primary) return TacticalBox.Primary;
        // Members are marked only when the shown group is bound to a slot, so a lone ship's
        // private group marks its targets but not the ship.
        if (shown != null && ((SlotOf(shown) >= 0 && shown.UiMembers.Contains(u))
            || shown.UiTargets.Contains(u))) return TacticalBox.Marked;
        return Highlight[u.Side] || _mode is EnemyMode e && e.U == u ? TacticalBox.Marked : TacticalBox.Normal;
    }

    public TacticalNavStyle NavStyle(TacticalNavPoint n)
    {
        // A hidden point is not drawn at all.
        if (n.Hidden) return TacticalNavStyle.Hidden;
        // The first nav order of the shown group is drawn First. Its other nav orders and
        // NavMode's point are drawn Other.
        var list = _mode.Shown?.UiNav;
        if (list is { Count: > 0 } && ReferenceEquals(list[0], n)) return TacticalNavStyle.First;
        return list?.Contains(n) == true || _mode is NavMode nm && ReferenceEquals(nm.N, n)
            ? TacticalNavStyle.Other : TacticalNavStyle.Layer;
    }

    /// <summary>
    /// Local side 0 hears the first clip; any other side hears the second.
    /// </summary>
    private void Voice(int alliance, int empire) => Voices.Add(_b.Local == 0 ? alliance : empire);

    /// <summary>
    /// A unit with no group qualifies, as does one whose group has mission 1 neither in the
    /// simulation nor in the UI. Every escort path in the modes checks this before ordering 54 and
    /// mission 1.
    /// </summary>
    private static bool Escortable(TacticalUnit u)
        => u.Group is not { } g || g.Mission != 1 && g.UiMission != 1;

    /// <summary>
    /// Picks on enemies in any other state open EnemyMode for inspection instead of ordering.
    /// </summary>
    private static bool Attackable(TacticalUnit u) => u.State is TacticalState.Attack or TacticalState.AttackEscort;

    /// <summary>
    /// Reuses the ship's unbound group so that repeated single-ship orders build on one group
    /// without taking a slot.
    /// </summary>
    private TacticalGroup TaskForceOf(TacticalUnit s) => Unassigned(s) ?? _b.CreateTaskForce(s);

    /// <summary>
    /// Filters only on Destroyed, so inactive units still count.
    /// </summary>
    private static IEnumerable<TacticalUnit> Alive(IEnumerable<TacticalUnit> units)
        => units.Where(u => u.State != TacticalState.Destroyed);

    private static V3 Centroid(IEnumerable<TacticalUnit> units)
    {
        var list = units.ToList();
        // An empty list gives the zero vector, so Space then looks for the unit nearest the
        // origin.
        return list.Count == 0 ? V3.Zero : list.Aggregate(V3.Zero, (sum, u) => sum + u.Position) * (1.0 / list.Count);
    }

    /// <summary>
    /// Requires a non-empty selection and a valid slot. Each target is ordered with 52 and each nav
    /// point with 56. When the first target is on the group's own side, Mission(1) runs on the new
    /// mode before Switch enters it, queuing its voice and setting the mission. The first selected
    /// unit becomes the mode's initial Info.
    /// </summary>
    private Mode FromSelection(IReadOnlyList<TacticalUnit> selection, IReadOnlyList<TacticalNavPoint> navs,
        IReadOnlyList<TacticalUnit> targets, int slot)
    {
        var g = _b.CreateTaskForce(selection);
        Bind(slot, g);
        foreach (var t in targets) _b.Order(g, 52, t);
        foreach (var n in navs) _b.OrderNav(g, 56, n);
        var mode = new TaskForceMode(this, slot) { InfoAtEnter = selection[0] };
        if (targets.Count > 0 && targets[0].Side == g.Side) mode.Mission(1);
        return mode;
    }

    private List<TacticalUnit> Ships(int side)
        => _b.Units.Where(u => u.Side == side && !u.Fighter && _b.Sides[side].Ships.Contains(u.U)).ToList();

    /// <summary>
    /// Wraps around both ways. A null or missing start gives the first unit for next and the last
    /// for previous. Example with three units: next from index 2 gives 0, and previous from index 0
    /// gives (0 + 2) % 3 = 2.
    /// </summary>
    private static TacticalUnit? Step(List<TacticalUnit> list, TacticalUnit? from, bool next)
    {
        if (list.Count == 0) return null;
        int i = from == null ? -1 : list.IndexOf(from);
        if (i < 0) return next ? list[0] : list[list.Count - 1];
        return list[(i + (next ? 1 : list.Count - 1)) % list.Count];
    }

    /// <summary>
    /// Handlers return null to keep the mode or a new mode for Switch to enter. By default Empty
    /// returns Idle and every other handler returns null.
    /// </summary>
    public abstract class Mode
    {
        protected readonly TacticalUi Ui;

        protected Mode(TacticalUi ui) => Ui = ui;

        public abstract int Id { get; }

        protected TacticalBattle B => Ui._b;

        public virtual TacticalUnit? Subject => null;
        public virtual TacticalUnit? Selected => null;
        public virtual bool IsSelected(TacticalUnit u) => ReferenceEquals(Selected, u);
        public virtual TacticalGroup? Shown => null;

        /// <summary>
        /// Clears Info and shows page 21, which also releases any page lock.
        /// </summary>
        internal virtual void Enter()
        {
            Ui.Info = null;
            Ui.ShowPage(21);
        }

        public virtual Mode? Unit(TacticalUnit u, bool ctrl) => null;
        public virtual Mode? Nav(TacticalNavPoint n, bool ctrl) => null;
        public virtual Mode? EmptyTaskForce(int slot) => null;
        public virtual Mode? Empty() => new IdleMode(Ui);
        public virtual Mode? Space() => null;
        public virtual Mode? Mission(int m) => null;
        public virtual Mode? Tactic(int t) => null;

        public virtual Mode? Superlaser()
            => B.Scene is { } s && s.Charge == 100f && s.HullMax > 0 ? new SuperlaserMode(Ui) : null;

        public virtual Mode? Refresh() => null;
        public virtual Mode? Next() => null;
        public virtual Mode? Previous() => null;

        protected Mode Select(TacticalUnit u)
            => u.Side != B.Local ? new EnemyMode(Ui, u) : new OwnShipMode(Ui, u);

        /// <summary>
        /// The nearest unit is handled as a plain pick by the current mode, so the effect depends
        /// on the mode.
        /// </summary>
        protected Mode? Attack(V3 at) => B.Nearest(at, B.Local) is { } u ? Unit(u, false) : null;
    }

    /// <summary>
    /// Only selects: units open EnemyMode or OwnShipMode, and nav points open NavMode.
    /// </summary>
    public sealed class IdleMode : Mode
    {
        public IdleMode(TacticalUi ui) : base(ui) { }

        public override int Id => 0;

        public override Mode? Unit(TacticalUnit u, bool ctrl) => Select(u);
        public override Mode? Nav(TacticalNavPoint n, bool ctrl) => new NavMode(Ui, n);
    }

    /// <summary>
    /// Inspection only: it shows page 22 for the unit and issues no orders.
    /// </summary>
    public sealed class EnemyMode : Mode
    {
        public EnemyMode(TacticalUi ui, TacticalUnit u) : base(ui) => U = u;

        public TacticalUnit U { get; }
        public override int Id => 15;
        public override TacticalUnit? Subject => U;

        internal override void Enter()
        {
            Ui.Info = U;
            Ui.ShowPage(22, U);
        }

        public override Mode? Unit(TacticalUnit u, bool ctrl) => Select(u);
        public override Mode? Nav(TacticalNavPoint n, bool ctrl) => new NavMode(Ui, n);
    }

    /// <summary>
    /// Keeps the default Enter, so Info is cleared and page 21 shown, while NavStyle draws its
    /// point as Other.
    /// </summary>
    public sealed class NavMode : Mode
    {
        public NavMode(TacticalUi ui, TacticalNavPoint n) : base(ui) => N = n;

        public TacticalNavPoint N { get; }
        public override int Id => 13;

        public override Mode? Unit(TacticalUnit u, bool ctrl) => Select(u);
        public override Mode? Nav(TacticalNavPoint n, bool ctrl) => new NavMode(Ui, n);
    }

    /// <summary>
    /// A single own ship. Its orders go to the ship's unbound group through TaskForceOf, so they
    /// occupy no slot.
    /// </summary>
    public sealed class OwnShipMode : Mode
    {
        public OwnShipMode(TacticalUi ui, TacticalUnit s) : base(ui) => S = s;

        public TacticalUnit S { get; }
        public override int Id => 14;
        public override TacticalUnit? Subject => S;
        public override TacticalUnit? Selected => S;
        public override TacticalGroup? Shown => S.UiGroup;

        internal override void Enter()
        {
            Ui.Info = S;
            Ui.ShowPage(22, S);
        }

        public override Mode? Unit(TacticalUnit u, bool ctrl)
        {
            if (u.Side == S.Side)
            {
                // A ctrl pick on a second friendly ship grows the selection into MultiMode. A
                // plain friendly pick orders an escort with 54 and mission 1.
                if (ctrl) return u == S ? null : new MultiMode(Ui, [S, u]);
                if (u == S || !Escortable(u)) return null;
                var escort = Ui.TaskForceOf(S);
                Ui.Voice(119, 245);
                B.Order(escort, 54, u);
                B.SetMission(escort, 1);
                return null;
            }
            if (!Attackable(u)) return new EnemyMode(Ui, u);
            var g = Ui.TaskForceOf(S);
            // A plain pick replaces the orders: mission 0, then 54. A ctrl pick on a new target
            // adds it with 52, unless the mission is 1, which is reset to 0 with 54. A ctrl pick
            // on an existing target sends 53. The voice plays only when the group had no orders of
            // that kind.
            if (!ctrl)
            {
                if (g.UiNav.Count == 0) Ui.Voice(59, 181);
                B.SetMission(g, 0);
                B.Order(g, 54, u);
            }
            else if (!g.UiTargets.Contains(u))
            {
                if (g.UiTargets.Count == 0 && g.UiNav.Count == 0) Ui.Voice(59, 181);
                if (g.UiMission == 1)
                {
                    B.SetMission(g, 0);
                    B.Order(g, 54, u);
                }
                else B.Order(g, 52, u);
            }
            else B.Order(g, 53, u);
            return null;
        }

        public override Mode? Nav(TacticalNavPoint n, bool ctrl)
        {
            var g = Ui.TaskForceOf(S);
            // A plain pick replaces the route with 58 after mission 0. Ctrl appends a new point
            // with 56 or sends 57 for one already listed.
            if (!ctrl)
            {
                B.SetMission(g, 0);
                B.OrderNav(g, 58, n);
                Ui.Voice(33, 155);
            }
            else if (!g.UiNav.Contains(n))
            {
                if (g.UiNav.Count == 0) Ui.Voice(33, 155);
                B.OrderNav(g, 56, n);
            }
            else B.OrderNav(g, 57, n);
            return null;
        }

        /// <summary>
        /// Binds this ship alone into the pressed empty slot.
        /// </summary>
        public override Mode? EmptyTaskForce(int slot) => Ui.FromSelection([S], [], [], slot);
        public override Mode? Space() => Attack(S.Position);

        public override Mode? Mission(int m)
        {
            // Uses CreateTaskForce directly rather than TaskForceOf.
            var g = B.CreateTaskForce(S);
            Ui.Voice(119, 245);
            B.SetMission(g, m);
            return null;
        }

        public override Mode? Tactic(int t)
        {
            B.SetTactic(B.CreateTaskForce(S), t);
            return null;
        }

        public override Mode? Next() => Step(Ui.Ships(S.Side), S, true) is { } u ? new OwnShipMode(Ui, u) : null;
        public override Mode? Previous() => Step(Ui.Ships(S.Side), S, false) is { } u ? new OwnShipMode(Ui, u) : null;
        /// <summary>
        /// Drops to Idle once the ship is inactive.
        /// </summary>
        public override Mode? Refresh() => S.Active ? null : new IdleMode(Ui);
    }

    /// <summary>
    /// Two or more own ships, held in a list that the handlers change in place. Info is the most
    /// recently added ship and gets page 24.
    /// </summary>
    public sealed class MultiMode : Mode
    {
        public MultiMode(TacticalUi ui, List<TacticalUnit> selection) : base(ui) => Selection = selection;

        public List<TacticalUnit> Selection { get; }
        public override int Id => 16;
        public override TacticalUnit? Subject => Selection.FirstOrDefault();
        public override TacticalUnit? Selected => Ui.Info;
        /// <summary>
        /// Every active ship in the selection is boxed as selected.
        /// </summary>
        public override bool IsSelected(TacticalUnit u) => u.Active && Selection.Contains(u);

        internal override void Enter()
        {
            Ui.Info = Selection[Selection.Count - 1];
            Ui.ShowPage(24, Ui.Info);
        }

        private int Side => Selection[0].Side;

        public override Mode? Unit(TacticalUnit u, bool ctrl)
        {
            // The free slot is computed first because most branches bind the selection into it.
            int slot = Ui.FreeSlot();
            if (u.Side == B.Local)
            {
                // Ctrl toggles membership. Removing down to one ship falls back to OwnShipMode,
                // and otherwise Info moves to the first ship.
                if (ctrl)
                {
                    if (!Selection.Contains(u))
                    {
                        Selection.Add(u);
                        Ui.Info = u;
                        return null;
                    }
                    Selection.Remove(u);
                    if (Selection.Count == 1) return new OwnShipMode(Ui, Selection[0]);
                    Ui.Info = Selection[0];
                    return null;
                }
                // A plain friendly pick removes the target from the selection and binds the rest
                // into the free slot to escort it. FromSelection then sets mission 1 because the
                // target is friendly. With no free slot, the pick just selects that ship.
                if (!Escortable(u)) return null;
                if (slot < 0) return new OwnShipMode(Ui, u);
                Selection.Remove(u);
                return Selection.Count == 0 ? null : Ui.FromSelection(Selection, [], [u], slot);
            }
            if (!Attackable(u)) return new EnemyMode(Ui, u);
            // With no free slot, each ship gets its own unslotted group ordered with 52, and the
            // clip follows the selection's side.
            if (slot < 0)
            {
                Ui.Voices.Add(Side == 0 ? 132 : 258);
                foreach (var s in Selection) B.Order(B.CreateTaskForce(s), 52, u);
                return new OwnShipMode(Ui, Selection[0]);
            }
            // The clip id is offset by the slot. Example: slot 2 gives 62 for side 0.
            Ui.Voice(60 + slot, 182 + slot);
            return Ui.FromSelection(Selection, [], [u], slot);
        }

        public override Mode? Nav(TacticalNavPoint n, bool ctrl)
        {
            int slot = Ui.FreeSlot();
            if (slot < 0)
            {
                Ui.Voices.Add(Side == 0 ? 132 : 258);
                foreach (var s in Selection) B.OrderNav(B.CreateTaskForce(s), 56, n);
                return new OwnShipMode(Ui, Selection[0]);
            }
            Ui.Voice(34 + slot, 156 + slot);
            return Ui.FromSelection(Selection, [n], [], slot);
        }

        public override Mode? EmptyTaskForce(int slot) => Ui.FromSelection(Selection, [], [], slot);
        public override Mode? Space() => Attack(Centroid(Selection));
        public override Mode? Mission(int m) => Order(120, 246, g => B.SetMission(g, m));
        public override Mode? Tactic(int t) => Order(111, 237, g => B.SetTactic(g, t));

        /// <summary>
        /// Binds the selection into a free slot and then applies the setting to that group. With no
        /// free slot, each ship gets its own group and no voice plays. Either way the result is a
        /// different mode.
        /// </summary>
        private Mode Order(int alliance, int empire, Action<TacticalGroup> set)
        {
            int slot = Ui.FreeSlot();
            if (slot < 0)
            {
                foreach (var s in Selection) set(B.CreateTaskForce(s));
                return new OwnShipMode(Ui, Selection[0]);
            }
            var mode = Ui.FromSelection(Selection, [], [], slot);
            Ui.Voice(alliance + slot, empire + slot);
            set(Ui.TaskForces[slot]!);
            return mode;
        }

        /// <summary>
        /// Stepping starts from Info and leaves multi-selection for a single ship.
        /// </summary>
        public override Mode? Next() => Step(Ui.Ships(B.Local), Ui.Info, true) is { } u ? new OwnShipMode(Ui, u) : null;
        public override Mode? Previous() => Step(Ui.Ships(B.Local), Ui.Info, false) is { } u ? new OwnShipMode(Ui, u) : null;

        /// <summary>
        /// Prunes inactive ships. It falls back to Idle or OwnShipMode when zero or one ship
        /// remains, and otherwise keeps Info inside the selection.
        /// </summary>
        public override Mode? Refresh()
        {
            Selection.RemoveAll(u => !u.Active);
            if (Selection.Count == 0) return new IdleMode(Ui);
            if (Selection.Count == 1) return new OwnShipMode(Ui, Selection[0]);
            if (Ui.Info == null || !Selection.Contains(Ui.Info)) Ui.Info = Selection[0];
            return null;
        }
    }

    /// <summary>
    /// Reads its group through the slot, so after Free empties the slot T is null, every handler
    /// returns null, and Refresh returns Idle.
    /// </summary>
    public sealed class TaskForceMode : Mode
    {
        /// <summary>
        /// Set by FromSelection so the ship that formed the group is shown first, instead of the
        /// leader.
        /// </summary>
        internal TacticalUnit? InfoAtEnter;

        public TaskForceMode(TacticalUi ui, int slot) : base(ui) => Slot = slot;

        public int Slot { get; }
        public TacticalGroup? T => Ui.TaskForces[Slot];
        public override int Id => 1 + Slot;
        public override TacticalUnit? Subject => Ui.Info ?? T?.UiLeader;
        public override TacticalUnit? Selected => Ui.Info;
        public override TacticalGroup? Shown => T;

        internal override void Enter()
        {
            Ui.Info = InfoAtEnter ?? T?.UiLeader;
            Ui.ShowPage(24, Ui.Info);
        }

        public override Mode? Unit(TacticalUnit u, bool ctrl)
        {
            if (T is not { } g) return null;
            int slot = Slot;
            if (u.Side == g.Side)
            {
                if (!ctrl)
                {
                    // A plain pick on a member splits it off: the remaining members go into a new
                    // slot and escort it. With no free slot, the pick just selects the ship.
                    if (g.UiMembers.Contains(u))
                    {
                        int free = Ui.FreeSlot();
                        if (free < 0) return new OwnShipMode(Ui, u);
                        var rest = g.UiMembers.Where(m => m != u).ToList();
                        return rest.Count == 0 ? null : Ui.FromSelection(rest, [], [u], free);
                    }
                    if (!Escortable(u)) return null;
                    B.Order(g, 54, u);
                    return Mission(1);
                }
                // Ctrl picks work through three cases in turn: an existing target gets 53 and
                // mission 0, a non-member joins, and a member leaves. When the last member leaves,
                // the mode drops to Idle.
                if (g.UiTargets.Contains(u))
                {
                    B.Order(g, 53, u);
                    B.SetMission(g, 0);
                    return null;
                }
                if (!g.UiMembers.Contains(u))
                {
                    B.JoinTaskForce(g, u);
                    return null;
                }
                B.LeaveTaskForce(u);
                return g.UiMembers.Count == 0 ? new IdleMode(Ui) : null;
            }
            if (!ctrl)
            {
                if (g.UiNav.Count == 0) Ui.Voice(60 + slot, 182 + slot);
                B.SetMission(g, 0);
                B.Order(g, 54, u);
                return null;
            }
            if (g.UiTargets.Contains(u))
            {
                B.Order(g, 53, u);
                return null;
            }
            // The Attackable test applies only to ctrl picks on units that are not already
            // targets.
            if (!Attackable(u)) return new EnemyMode(Ui, u);
            if (g.UiNav.Count == 0 && g.UiTargets.Count == 0) Ui.Voice(60 + slot, 182 + slot);
            if (g.UiMission == 1)
            {
                B.SetMission(g, 0);
                B.Order(g, 54, u);
            }
            else B.Order(g, 52, u);
            return null;
        }

        public override Mode? Nav(TacticalNavPoint n, bool ctrl)
        {
            if (T is not { } g) return null;
            if (!ctrl)
            {
                Ui.Voice(34 + Slot, 156 + Slot);
                B.SetMission(g, 0);
                B.OrderNav(g, 58, n);
            }
            else if (!g.UiNav.Contains(n))
            {
                if (g.UiNav.Count == 0) Ui.Voice(34 + Slot, 156 + Slot);
                B.OrderNav(g, 56, n);
            }
            else B.OrderNav(g, 57, n);
            return null;
        }

        /// <summary>
        /// Pressing an unbound slot's button while a task force is shown just returns to Idle.
        /// </summary>
        public override Mode? EmptyTaskForce(int slot) => new IdleMode(Ui);
        /// <summary>
        /// The centroid uses only members that are not destroyed.
        /// </summary>
        public override Mode? Space() => T is { } g ? Attack(Centroid(Alive(g.UiMembers))) : null;

        public override Mode? Mission(int m)
        {
            if (T is not { } g) return null;
            Ui.Voice(120 + Slot, 246 + Slot);
            B.SetMission(g, m);
            return null;
        }

        public override Mode? Tactic(int tactic)
        {
            if (T is not { } g) return null;
            Ui.Voice(111 + Slot, 237 + Slot);
            B.SetTactic(g, tactic);
            return null;
        }

        public override Mode? Next()
        {
            Cycle(true);
            return null;
        }

        public override Mode? Previous()
        {
            Cycle(false);
            return null;
        }

        /// <summary>
        /// Moves Info among living members without leaving the mode.
        /// </summary>
        private void Cycle(bool next)
        {
            if (T is { } g && Step(Alive(g.UiMembers).ToList(), Ui.Info, next) is { } u) Ui.Info = u;
        }

        public override Mode? Refresh()
        {
            // No group, no members, or mission 3 ends the mode.
            if (T is not { UiMembers.Count: > 0 } g || g.UiMission == 3) return new IdleMode(Ui);
            // Info falls back to the leader when it is inactive or no longer a member.
            if (Ui.Info is not { Active: true } info || !g.UiMembers.Contains(info)) Ui.Info = g.UiLeader;
            return null;
        }
    }

    public sealed class FighterMode : Mode
    {
        public FighterMode(TacticalUi ui, int colour) : base(ui) => Colour = colour;

        public int Colour { get; }
        public TacticalGroup? G => Ui.Fighters[Colour];
        public override int Id => 9 + Colour;
        /// <summary>
        /// The first member that is not destroyed; page 23 is about the whole group.
        /// </summary>
        public override TacticalUnit? Subject => Alive(G?.UiMembers ?? Array.Empty<TacticalUnit>()).FirstOrDefault();
        public override TacticalGroup? Shown => G;

        internal override void Enter()
        {
            Ui.Info = Subject;
            Ui.ShowPage(23, G);
        }

        public override Mode? Unit(TacticalUnit u, bool ctrl)
        {
            if (G is not { } g) return null;
            int colour = Colour;
            if (u.Side == g.Side)
            {
                // A ctrl pick on a friendly target removes it with 53 and mission 0. Any other
                // friendly pick orders an escort, if the unit qualifies.
                if (ctrl && g.UiTargets.Contains(u))
                {
                    B.Order(g, 53, u);
                    B.SetMission(g, 0);
                }
                else if (Escortable(u))
                {
                    B.Order(g, 54, u);
                    B.SetMission(g, 1);
                }
                return null;
            }
            if (!ctrl)
            {
                if (g.UiNav.Count == 0) Ui.Voice(68 + colour, 190 + colour);
                B.SetMission(g, 0);
                B.Order(g, 54, u);
            }
            else if (!g.UiTargets.Contains(u))
            {
                if (g.UiNav.Count == 0 && g.UiTargets.Count == 0) Ui.Voice(68 + colour, 190 + colour);
                B.Order(g, 52, u);
            }
            else B.Order(g, 53, u);
            return null;
        }

        public override Mode? Nav(TacticalNavPoint n, bool ctrl)
        {
            if (G is not { } g) return null;
            if (!ctrl)
            {
                Ui.Voice(42 + Colour, 164 + Colour);
                B.SetMission(g, 0);
                B.OrderNav(g, 58, n);
            }
            else if (!g.UiNav.Contains(n))
            {
                if (g.UiNav.Count == 0) Ui.Voice(42 + Colour, 164 + Colour);
                B.OrderNav(g, 56, n);
            }
            else B.OrderNav(g, 57, n);
            return null;
        }

        public override Mode? EmptyTaskForce(int slot) => new IdleMode(Ui);
        public override Mode? Space() => G is { } g ? Attack(Centroid(Alive(g.UiMembers))) : null;

        public override Mode? Mission(int m)
        {
            if (G is not { } g) return null;
            // Mission 6 is accepted only for side 0 while AttackPossible holds; otherwise the mode
            // returns to Idle with no order.
            if (m == 6 && (g.Side != 0 || !B.AttackPossible)) return new IdleMode(Ui);
            Ui.Voice(128 + Colour, 254 + Colour);
            B.SetMission(g, m);
            return null;
        }

        public override Mode? Tactic(int t)
        {
            if (G is { } g) B.SetTactic(g, t);
            return null;
        }

        /// <summary>
        /// Stepping leaves fighter mode for one of the local side's ships.
        /// </summary>
        public override Mode? Next() => Step(Ui.Ships(B.Local), Ui.Info, true) is { } u ? new OwnShipMode(Ui, u) : null;
        public override Mode? Previous() => Step(Ui.Ships(B.Local), Ui.Info, false) is { } u ? new OwnShipMode(Ui, u) : null;

        public override Mode? Refresh()
            => (G is not { UiMembers.Count: > 0 } g || g.UiMission is 2 or 3) ? new IdleMode(Ui) : null;
    }

    /// <summary>
    /// Shows the target cursor while a target is chosen. Every outcome returns to Idle.
    /// </summary>
    public sealed class SuperlaserMode : Mode
    {
        public SuperlaserMode(TacticalUi ui) : base(ui) { }

        public override int Id => 17;

        /// <summary>
        /// Empty, so Info and the current page stay as they were.
        /// </summary>
        internal override void Enter() { }

        public override Mode? Unit(TacticalUnit u, bool ctrl)
        {
            // A pick on an own unit, or a missing scene, cancels without firing.
            if (u.Side == B.Local || B.Scene == null) return new IdleMode(Ui);
            B.FireSuperlaser(u);
            Ui.Voices.Add(273);
            return new IdleMode(Ui);
        }

        /// <summary>
        /// The target is the unit nearest the scene point.
        /// </summary>
        public override Mode? Space() => B.Nearest(B.ScenePoint, B.Local) is { } u ? Unit(u, false) : null;

        public override Mode? Superlaser() => null;

        public override Mode? Refresh()
        {
            var s = B.Scene;
            // Charge below 100 or a zero hull cancels the mode.
            if (s is not { HullMax: > 0d } || s.Charge < 100f) return new IdleMode(Ui);
            // Stays only while the scene is alive and not withdrawn, side 1's state is 0, and the
            // player holds command. Otherwise it hides the panel and returns to Idle.
            if (!s.Withdrawn && B.SideState(1) == 0 && B.SceneAlive) return Ui.InCommand ? null : new IdleMode(Ui);
            Ui.DeathStarPanel = false;
            return new IdleMode(Ui);
        }
    }
}

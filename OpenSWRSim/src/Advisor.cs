/*
 * Keeps one side's advisor: a countdown per advisory line, the choice of which line plays each
 * tick, reactions to refused and accepted commands, delegated planners that issue commands for the
 * player, a tip queue and the music pick. Event methods such as MessageCode and Refused call
 * Request to put a deadline in _due. Toggle, Accepted, MenuOpen, Skip and GateOpen instead raise
 * one-shot flags that Rules turns into a Request on a later Tick. Tick plays at most one due line,
 * and only while the gate is open. Delegate counts the standing, arms the enabled records, then
 * steps the planner chosen by Pick until it is done or the daily budget runs out. Save and Load
 * round-trip all of this, storing planner object references as Ref keys.
 */
using OpenSWR.Data;
using OpenSWR.Sim.Ai;

// Advisor holds the per-message countdowns the message queue reads, the
// delegated systems' records and planners, and the daily decision budget.
namespace OpenSWR.Sim
{
    // <summary>The delegatable system.</summary>
    public sealed class Advisor
    {
        // <summary>The delegated production system.</summary>
        public const int Production = 20;
        // <summary>The delegated garrison fleets.</summary>
        public const int Garrisons = 21;
        // <summary>The conquering assist.</summary>
        public const int Helper = 23;

        // <summary>Disabled; a record in this state is not delegated.</summary>
        public const int Disabled = 0x02;

        /// <summary>
        /// Delegate checks Issued against this before each planner step, except while the current
        /// record is Helper. DayDue sets Issued back to zero.
        /// </summary>
        public const int DailyBudget = 5;

        /// <summary>
        /// Side sets Imp, and Imp chooses between the Empire and Alliance line ids in nearly every
        /// request below.
        /// </summary>
        public Owner Side { get; }
        /// <summary>
        /// One deadline per line id, indexed 0 to Slots-1. Zero means nothing is requested. Tick
        /// never looks at index 0, and Request refuses it.
        /// </summary>
        private readonly int[] _due;
        /// <summary>
        /// The time up to which a line id may not play again. Tick sets it to now + 60 whenever
        /// that id plays.
        /// </summary>
        private readonly int[] _cooldown;
        /// <summary>
        /// The (category, code) of the last refusal that got a specific reply. A repeat of the same
        /// pair gets the alternating repeat lines instead.
        /// </summary>
        private (int Category, int Code)? _pair;
        /// <summary>
        /// Flips on each repeat of _pair, so repeats alternate between two line ids until the pair
        /// is cleared.
        /// </summary>
        private bool _repeated;
        /// <summary>
        /// The Now() value when a line last played. GateOpen compares against it when no IdleNow
        /// clock is set.
        /// </summary>
        private int _lastPlay;
        // The idle clock when the last line played.
        private int _lastPlayIdle;

        // With no briefing, the first gate opening posts command (2, 13) instead.
        private bool _briefingFallback;

        /// <summary>
        /// briefing is three-valued: true schedules the briefing line, false arms the fallback
        /// command, and null (as Load passes) does neither.
        /// </summary>
        public Advisor(Owner side, System.Func<int> now, bool? briefing, bool tips, System.Func<int, int>? rand = null)
        {
            Side = side;
            Now = now;
            // Without an injected source, draws come from the shared UI random generator. Tests
            // can pass a fixed function instead.
            Rand = rand ?? (n => UiRandom.Shared.Rand(n, ""));
            _due = new int[Slots];
            _cooldown = new int[Slots];
            // Translate starts on, so Plays lets commentary through until panel row 283 turns it
            // off.
            Translate = true;
            TipsOff = !tips;
            // The briefing slot (74 for Empire, 41 for Alliance) is written directly as the
            // absolute deadline 40000, not through Request. Its deadline therefore doesn't depend
            // on Now().
            if (briefing == true) _due[Imp ? 74 : 41] = 40000;
            // Only an explicit false arms the one-time (2, 13) post, which GateOpen consumes.
            _briefingFallback = briefing == false;
        }

        public bool Imp => Side == Owner.Empire;
        /// <summary>
        /// Also the length of _due and _cooldown. Request ignores any id outside 1 to Slots-1, so
        /// Empire ids 86 and 87 are dropped.
        /// </summary>
        public int Slots => Imp ? 86 : 88;

        public System.Func<int> Now { get; set; }
        // the machine clock the speech interval runs on, between human turns
        public System.Func<int>? IdleNow { get; set; }
        public System.Func<int, int> Rand { get; set; }

        /// <summary>
        /// The raw absolute deadline. It is zero when nothing is pending.
        /// </summary>
        public int Due(int id) => _due[id];
        public bool Pending(int id) => _due[id] != 0;
        /// <summary>
        /// Sets the deadline to Now() + validity, replacing any earlier request for the same id.
        /// For example, at Now() = 100 with validity 10 the deadline is 110, and the line can play
        /// on any gated Tick up to and including 110.
        /// </summary>
        public void Request(int id, int validity) { if (id > 0 && id < Slots) _due[id] = Now() + validity; }

        /// <summary>
        /// Lines that aren't commentary always play. Commentary needs Translate on and the message
        /// window closed.
        /// </summary>
        public bool Plays(bool commentary) => !commentary || Translate && !MessageWindowOpen;

        // <summary>Post a pending command, or play the first due line while the gate's open, or run the rules.</summary>
        public void Tick()
        {
            // One clock read serves the whole tick. The expiry and cooldown tests and the new
            // cooldown all use this same value.
            int now = Now();
            // A queued command takes the whole tick: no line plays and Rules doesn't run until a
            // later Tick.
            if (PostCommand is (int p1, int p2) post)
            {
                PostCommand = null;
                // The command is cleared even when it isn't posted. A first value below 2 is
                // simply dropped.
                if (p1 >= 2) Post?.Invoke(p1, p2);
                return;
            }
            // Only an open gate lets lines play. Otherwise control goes straight to Rules.
            if (Gate)
                for (int i = 1; i < Slots; i++)
                {
                    int due = _due[i];
                    if (due == 0) continue;
                    // The slot is cleared before the checks, so an expired or cooling-down request
                    // is discarded, not retried.
                    _due[i] = 0;
                    // Expired when the deadline is already past now; blocked while the id's
                    // cooldown reaches now. Example: requested at 100 with validity 10 gives 110,
                    // so a Tick at 115 drops it unplayed.
                    if (due < now || _cooldown[i] >= now) continue;
                    _cooldown[i] = now + 60;
                    _lastPlay = now;
                    // Snapshots the idle clock if one is set, falling back to now. This is the
                    // base GateOpen measures its 50-unit quiet period from.
                    _lastPlayIdle = IdleNow?.Invoke() ?? now;
                    Play?.Invoke(i);
                    // Playing doesn't close the gate. Only Rules does, so later ticks can keep
                    // playing other due lines.
                    return;
                }
            // Reached when nothing was posted and no line played, whether the gate was closed or
            // nothing was due.
            Rules(now);
        }

        // <summary>Queue a command to post on the next tick.</summary>
        public void Posted(int p1, int p2) => PostCommand = (p1, p2);
        /// <summary>
        /// Called with the line id that Tick chose to play.
        /// </summary>
        public System.Action<int>? Play { get; set; }
        /// <summary>
        /// Called by Tick with a queued command pair whose first value is 2 or more.
        /// </summary>
        public System.Action<int, int>? Post { get; set; }
        /// <summary>
        /// Called when the SkipBriefing rule fires, after it requests the skip line.
        /// </summary>
        public System.Action? Flush { get; set; }

        // <summary>Open the gate for the next line.</summary>
        public void GateOpen()
        {
            // The gate stays open until the next Rules call closes it.
            Gate = true;
            // Nothing played for a while: the idle chatter may come up.
            if (IdleNow != null ? IdleNow() > _lastPlayIdle + 50 : Now() > _lastPlay + 50) Idle = true;
            // The fallback fires once, on the first gate opening after construction with briefing
            // false.
            if (_briefingFallback) { _briefingFallback = false; PostCommand = (2, 13); }
        }

        // <summary>The first rule whose flag is set requests its line.</summary>
        private void Rules(int now)
        {
            // Closes the gate before the checks. Each call consumes at most one flag, in this
            // priority order, and clears that flag as it requests the line.
            Gate = false;
            if (Hidden) { Hidden = false; Request(Imp ? 27 : 34, Imp ? 50 : 5); }
            else if (Shown) { Shown = false; Request(Imp ? 26 : 33, Imp ? 10 : 40000); }
            else if (SkipBriefing) { SkipBriefing = false; Request(Imp ? 73 : 40, 40000); Flush?.Invoke(); }
            else if (HelperDone) { HelperDone = false; Request(Imp ? 28 : 35, 10); }
            else if (ManageGarrisonsOn) { ManageGarrisonsOn = false; Request(Imp ? 29 : 36, 10); }
            else if (ManageProductionOn) { ManageProductionOn = false; Request(Imp ? 31 : 38, 10); }
            else if (ManageGarrisonsOff) { ManageGarrisonsOff = false; Request(Imp ? 30 : 37, 50); }
            else if (ManageProductionOff) { ManageProductionOff = false; Request(Imp ? 32 : 39, 50); }
            else if (!Imp && ToggledOften) { ToggledOften = false; Request(79, 5); }
            else if (MenuOpened)
            {
                MenuOpened = false;
                // The three menu lines run from first to first + 2: 75 to 77 for Empire, 76 to 78
                // for Alliance.
                int first = Imp ? 75 : 76, last = first + 2;
                // Click counts below 3 fall below first and are raised to first by the Max below.
                // For Empire, clicks 1 and 2 give 75, 3 gives 76 and 4 gives 77.
                int id = MenuClicks + first - 2;
                // Past the last line the id stays on last and the click count restarts. For
                // Empire, the fifth click computes 78, requests 77 and resets MenuClicks to 0.
                if (id > last) { id = last; MenuClicks = 0; }
                Request(System.Math.Max(id, first), 5);
            }
            else if (Idle)
            {
                Idle = false;
                // Draws 0 to 5 pick one of six idle lines (Empire 78 to 83, Alliance 80 to 85).
                // Larger draws request nothing.
                int i = Rand(12);
                if (i < 6) Request((Imp ? 78 : 80) + i, Imp ? 5 : 40000);
                // Reopens the gate right away, so an idle line can play on the next Tick without
                // waiting for GateOpen.
                Gate = true;
            }
        }

        /// <summary>
        /// These one-shot flags are raised by Accepted, Toggle, MenuOpen, Skip and GateOpen. Rules
        /// consumes them one per call.
        /// </summary>
        public bool HelperDone { get; private set; }
        public bool ManageGarrisonsOn { get; private set; }
        public bool ManageProductionOn { get; private set; }
        public bool ManageGarrisonsOff { get; private set; }
        public bool ManageProductionOff { get; private set; }
        public bool Translate { get; private set; }
        public bool SkipBriefing { get; private set; }
        public bool MessageWindowOpen { get; private set; }
        public bool TipsOff { get; private set; }
        public bool ToggledOften { get; private set; }
        public bool MenuOpened { get; private set; }
        public bool Shown { get; private set; }
        public bool Hidden { get; private set; }

        /// <summary>
        /// Set by Watch and cleared by every Accepted. HelperDone is raised only while this is set.
        /// </summary>
        public bool Watching { get; private set; }
        public bool Idle { get; private set; }

        /// <summary>
        /// Opened by GateOpen and by the Idle rule, and closed at the start of each Rules call.
        /// </summary>
        public bool Gate { get; private set; }

        public int SecondaryIdle { get; set; }
        /// <summary>
        /// Queued by Posted and GateOpen, and consumed by the next Tick.
        /// </summary>
        public (int P1, int P2)? PostCommand { get; private set; }

        /// <summary>
        /// Counts MenuOpen calls. Accepted resets it, and so does the menu rule once the clicks run
        /// past its last line.
        /// </summary>
        public int MenuClicks { get; private set; }
        /// <summary>
        /// Net count of enables minus disables of the two delegated systems. An enable that takes
        /// it above 3 raises ToggledOften instead of the usual "on" flag.
        /// </summary>
        public int ToggleCounter { get; private set; }
        /// <summary>
        /// Counts down the random picks left before MusicTrack picks by mood again.
        /// </summary>
        public int MusicCounter { get; private set; }

        /// <summary>
        /// Filled by Delegate from the systems the side sees as owned by itself or by its foe, and
        /// read by DayDue for the mood.
        /// </summary>
        public int StandingOwn { get; private set; }
        public int StandingEnemy { get; private set; }
        /// <summary>
        /// Set by StatusMask once an end line has been requested.
        /// </summary>
        public bool GameOverUi { get; private set; }

        // ---- message-driven requests ----

        // <summary>The advisory line each message code requests, per side, with its validity.</summary>
        private static readonly System.Collections.Generic.Dictionary<int, (int Alliance, int Empire, int AllianceValidity, int EmpireValidity)> Codes = new()
        {
            [1] = (52, 48, 10, 10), [2] = (53, 49, 10, 10), [3] = (56, 52, 5, 10), [4] = (58, 54, 10, 10), [5] = (59, 55, 10, 10),
            [6] = (61, 57, 10, 10), [8] = (60, 56, 10, 10), [9] = (62, 58, 10, 10), [12] = (57, 53, 10, 10), [13] = (65, 61, 10, 10),
            [14] = (67, 62, 10, 5), [20] = (42, 64, 10, 10), [21] = (66, 63, 10, 10),
            [22] = (45, 64, 40000, 40000), [23] = (43, 64, 40000, 40000), [24] = (44, 64, 40000, 40000), [25] = (46, 64, 40000, 40000),
            [26] = (42, 34, 40000, 40000), [27] = (42, 33, 40000, 40000), [28] = (55, 51, 10, 40000),
            [30] = (28, 42, 40000, 40000), [31] = (27, 41, 40000, 40000), [32] = (29, 43, 40000, 40000), [33] = (30, 44, 40000, 40000),
            [34] = (32, 46, 40000, 40000), [35] = (31, 45, 40000, 40000), [36] = (51, 47, 40000, 40000), [37] = (48, 38, 40000, 40000),
            [38] = (47, 37, 40000, 40000), [39] = (50, 40, 40000, 40000), [40] = (49, 39, 40000, 40000),
            [41] = (68, 65, 50, 50), [44] = (75, 0, 10, 0), [45] = (0, 72, 0, 10), [46] = (25, 35, 10, 10), [47] = (26, 36, 10, 10),
        };

        /// <summary>
        /// Unknown codes, and table entries whose id for this side is 0, request nothing.
        /// </summary>
        public void MessageCode(int code)
        {
            switch (code)
            {
                // Code 42 picks one of four consecutive ids (Empire 66 to 69, Alliance 69 to 72),
                // but only while none of the four is pending. This keeps a second one from queuing
                // behind the first.
                case 42: { int b = Imp ? 66 : 69; if (Enumerable.Range(b, 4).Any(Pending)) return; int i = Rand(4); if (i < 4) Request(b + i, 10); break; }
                // Code 43 picks one of two consecutive ids (Empire 70 and 71, Alliance 73 and 74).
                case 43: { int i = Rand(2); if (i < 2) Request((Imp ? 70 : 73) + i, 10); break; }
                default:
                    // The "and > 0" part filters out the zero entries, such as code 44 for Empire
                    // and code 45 for Alliance.
                    if (Codes.TryGetValue(code, out var r) && (Imp ? r.Empire : r.Alliance) is int id and > 0)
                        Request(id, Imp ? r.EmpireValidity : r.AllianceValidity);
                    break;
            }
        }

        /// <summary>
        /// The fallback reply, one of two consecutive ids: Empire 18 or 19, Alliance 17 or 18.
        /// </summary>
        private void Generic(int validity = 10) { int i = Rand(2); if (i < 2) Request((Imp ? 18 : 17) + i, validity); }

        /// <summary>
        /// The first refusal of a (category, code) pair gets a reply specific to it. Later refusals
        /// of the same pair alternate between two repeat lines.
        /// </summary>
        public void Refused(int category, int code, Command? command, GameState? game = null)
        {
            // Alliance trace: the second refusal requests 15 and sets _repeated. The third
            // requests 16, clears _pair and _repeated, so a fourth refusal is treated as new
            // again.
            if (_pair is (int c, int k) && c == category && k == code)
            {
                Request(Imp ? (_repeated ? 17 : 16) : (_repeated ? 16 : 15), 10);
                if (_repeated) _pair = null;
                _repeated = !_repeated;
            }
            else
            {
                _pair = (category, code);
                _repeated = false;
                var target = command?.ArgRef;
                // The family of the refused command's target type, or 0 without a target. The
                // range tests below depend on it.
                uint fam = target == null ? 0 : Family.Of(target.Type);
                // The names factory and planet stand for the family ranges 8 to 15 and 144 to 151.
                bool factory = fam >= 8 && fam < 16;
                bool planet = fam >= 144 && fam < 152;
                switch (category)
                {
                    case 144:
                        switch (code)
                        {
                            case 1: Request(Imp ? 12 : 11, 10); break;
                            case 2: Request(Imp ? 13 : 12, 10); break;
                            case 4: Request(Imp ? 22 : 21, 10); break;
                            // Code 3 has its own line only for Empire. For Alliance it falls
                            // through to Generic.
                            case 3 when Imp: Request(11, 10); break;
                            default: Generic(); break;
                        }
                        break;
                    case 160:
                        if (code == 2) Request(2, 10);
                        else if (code == 3) Request(Imp ? 25 : 24, 10);
                        else Generic();
                        break;
                    // The Production constant (20) is used here as a category, and only families
                    // 20 to 27 with code 1 or 2 match. Other category-20 refusals land in the
                    // tuple switch below and get Generic.
                    case Production when code is 1 or 2 && fam >= 20 && fam < 28:
                        // a capital ship: 8 when it has the capacity asked about, else 7.
                        var cs = game?.Definitions.CapitalShips.FirstOrDefault(r => r.Common.Ref == target!.Type);
                        uint full = cs == null ? 0u : code == 1 ? cs.FighterCapacity : cs.TroopCapacity;
                        Request(full != 0 ? 8 : 7, 5); break;
                    case Production when code is 1 or 2 && factory:
                        Request(9, 5); break;
                    case 243:
                        if (code == 1) Request(10, 10); else Generic();
                        break;
                    default:
                        switch ((category, code))
                        {
                            case (1, 17): case (1, 33): Request(1, 10); break;
                            // These pairs request nothing, but the pair is still remembered, so a
                            // repeat still gets the repeat lines.
                            case (1, 18): case (1, 22): case (1, 38): break;
                            case (1, 37): case (1, 39): Request(factory ? 7 : Imp ? 24 : Helper, 10); break;
                            case (1, 36): case (1, 40):
                                {
                                    // Looks at the first target's manager. When its target key
                                    // falls in the planet range, the refusal is answered as a
                                    // planet one even if the command's own target isn't.
                                    var manager = command?.Targets.FirstOrDefault().Item1 as ManufacturingManager;
                                    var key = manager == null ? null : Knowledge.TargetKey(manager, Owner.Alliance);
                                    uint keyFamily = key == null ? 0 : Family.Of(key.Type);
                                    bool plannedPlanet = keyFamily >= 144 && keyFamily < 152;
                                    Request(planet || plannedPlanet ? 2 : Imp ? 24 : Helper, 10);
                                    break;
                                }
                            case (1, 24): Request(5, 10); break;
                            case (1, 34):
                                if (planet && game != null && Knowledge.See(game, target!, Side).Destroyed) Request(6, 10);
                                break;
                            case (1, 32): Request(Imp ? Helper : 22, 10); break;
                            case (64, 146) when target != null:
                                Request(3, 10); break;
                            // Matches only a command of type 576 with no targets but at least one
                            // decoy. The Garrisons and Production values (21 and 20) serve here as
                            // line ids.
                            case (64, 145) when target != null && command!.Type == 576 && command.Targets.Count == 0
                                               && command.Decoys.Count > 0:
                                Request(Imp ? Garrisons : Production, 10); break;
                            default: Generic(); break;
                        }
                        break;
                }
            }
        }

        public Command? Watched { get; private set; }

        public void Accepted(Command command)
        {
            // Any accepted command clears the refusal memory and the menu click count, so the next
            // refusal or menu open starts fresh.
            _pair = null; _repeated = false; MenuClicks = 0;
            // The helper counts as done only when the accepted command has the watched build's
            // type and the same target objects in the same order.
            if (Watching && Watched != null && command.Type == Watched.Type
                && command.Targets.Select(t => t.Item1).SequenceEqual(Watched.Targets.Select(t => t.Item1)))
                HelperDone = true;
            Watching = false;
            Watched = null;
        }

        public int HelperKind { get; private set; }

        /// <summary>
        /// Panel ids 272, 273 and 274 map to kinds 2, 3 and 1. Any other id sets kind 0, which
        /// HelperPick rejects.
        /// </summary>
        public void HelperStart(int id) => HelperKind = id switch { 272 => 2, 273 => 3, 274 => 1, _ => 0 };

        /// <summary>
        /// Puts the Helper record back to Disabled, which makes the helper panel rows active again.
        /// </summary>
        private void HelperReset() { HelperKind = 0; Records[Helper] = Disabled; }

        public (Command Target, Command Source)? HelperPick(GameState game, GameObject? target)
        {
            int kind = HelperKind;
            // The kind is consumed before any check, so every outcome, including failure, needs a
            // new HelperStart.
            HelperReset();
            if (target == null || kind == 0) return null;
            uint family = Family.Of(target.Type);
            // Despite its name, this accepts three family ranges: 20 to 27, 144 to 151 and 8 to
            // 15.
            bool planet = family is (>= 20 and < 28) or (>= 144 and < 152) or (>= 8 and < 16);
            // A failed pick is routed through Refused, so the player hears the matching refusal
            // line.
            if (!planet) { Refused(1, 39, null, game); return null; }
            // training needs the system ours or a usable fleet of ours there.
            if (kind == 3 && target is StarSystem s && Knowledge.See(game, s, Side).Owner != Side
                && !s.Contents.OfType<Fleet>().Any(f => f.Owner == Side && f.Usable))
            { Refused(1, 36, new Command(CommandType.Retarget, Side) { ArgRef = target }, game); return null; }
            var producer = Producer(game, kind, target);
            // No producer found gives the (160, 3) refusal line.
            if (producer == null) { Refused(160, 3, null, game); return null; }
            // Pairs a retarget command that points the producer at the target with a build command
            // of the kind's type.
            var tgt = new Command(CommandType.Retarget, Side) { ArgRef = target, Targets = [(producer, 0)] };
            // Kind 1 gives 528, kind 2 gives 529, and kind 3 gives 530.
            int type = kind == 1 ? 528 : kind == 2 ? 529 : 530;
            var source = new Command(type, Side) { Targets = [(producer, 0)], Fields = new uint[2] };
            return (tgt, source);
        }

        public ManufacturingManager? Producer(GameState game, int kind, GameObject target)
        {
            // Kind 1, 2 and 3 choose the manager slot in Managers and the facility family (42, 40,
            // 41) a system must hold.
            var mk = kind == 1 ? ManufacturingKind.Construction : kind == 2 ? ManufacturingKind.Ship : ManufacturingKind.Training;
            uint family = kind == 1 ? 42u : kind == 2 ? 40u : 41u;
            // Distances are measured from the target if it is a star system, else from its known
            // location. With neither, every distance is 0.
            var at = target as StarSystem ?? Knowledge.Location(game, target, Side) as StarSystem;
            var systems = game.Systems.ToLookup(x => x.Sector);
            bool Owned(StarSystem s) => Knowledge.See(game, s, Side).Owner == Side;
            bool Free(StarSystem s)
            {
                var k = Knowledge.See(game, s, Side);
                // The side's view must show the system populated, explored, free of uprising and
                // not blockaded. It must also really be owned by the side or be live to it.
                if (!(k.Populated && k.Explored && !k.Uprising && !k.Blockade) || s.Owner != Side && !Knowledge.IsLive(s, Side)) return false;
                var facilities = s.Contents.Where(o => Family.Of(o.Type) == family && o.Existing).ToList();
                // Needs at least one existing facility of the family, with at least one usable.
                // The kind's manager must exist, not be destroyed, and have no orders.
                return facilities.Count > 0 && facilities.Any(o => o.Usable)
                       && s.Managers[(int)mk] is { Destroyed: false, Orders: { Count: 0 } };
            }
            // A sector qualifies with one owned system and one free system, even when they are
            // different systems.
            bool Occupied(Sector x) => systems[x].Any(Owned) && systems[x].Any(Free);
            var sectors = new ListStack();
            // Candidate sectors, taken in Ref order, are weighted by squared distance between
            // sector coordinates. RankedList and ListStack.Pick make the choice, with Rand.
            sectors.Push(new RankedList(game.Sectors.OrderBy(x => x.Ref)
                .Where(Occupied).Select(x => ((object)x, at == null ? 0 : DistanceSquared(x.Definition.X - at.Sector.Definition.X, x.Definition.Y - at.Sector.Definition.Y))), 2, Rand));
            if (sectors.Pick() is not Sector sector) return null;
            var systems_ = new ListStack();
            // Within the chosen sector a system must be both free and owned. A sector that passed
            // on two different systems leaves this list empty and gives null.
            systems_.Push(new RankedList(systems[sector].Where(x => Free(x) && Owned(x))
                .Select(x => ((object)x, at == null ? 0 : DistanceSquared(x.Definition.X - at.Definition.X, x.Definition.Y - at.Definition.Y))), 2, Rand));
            return systems_.Pick() is StarSystem system ? system.Managers[(int)mk] : null;
        }

        public void Watch(Command build) { Watching = true; Watched = build; }

        public void MenuOpen() { MenuClicks++; MenuOpened = true; }
        public void MessageWindow(bool open) => MessageWindowOpen = open;
        public void Skip() => SkipBriefing = true;

        // ---- panel commands ----

        public void Toggle(int id)
        {
            switch (id)
            {
                case 277: case 278:
                    {
                        // Row 277 controls Garrisons and row 278 controls Production.
                        int d = id == 277 ? Garrisons : Production;
                        if (Records[d] == Disabled)
                        {
                            // Enabling sets the record to 0. The next Delegate arms it to 1.
                            Records[d] = 0;
                            // Example: four enables in a row with no disables bring the counter to
                            // 4. The fourth enable then raises ToggledOften instead of its "on"
                            // flag.
                            if (++ToggleCounter > 3) ToggledOften = true;
                            else if (id == 277) ManageGarrisonsOn = true; else ManageProductionOn = true;
                        }
                        else
                        {
                            // Disabling takes effect at once, even mid-day. Delegate's final step
                            // then leaves the record Disabled.
                            Records[d] = Disabled;
                            ToggleCounter--;
                            if (id == 277) ManageGarrisonsOff = true; else ManageProductionOff = true;
                        }
                        break;
                    }
                case 283: Translate = !Translate; break;
                case 286: TipsOff = !TipsOff; break;
            }
        }

        // <summary>A panel row's state: whether it's active and whether it's checked.</summary>
        public (bool Active, bool Checked) Row(int id) => id switch
        {
            272 or 273 or 274 => (Records[Helper] == Disabled, false),
            275 or 276 => (true, false),
            277 => (true, Records[Garrisons] != Disabled),
            278 => (true, Records[Production] != Disabled),
            283 => (true, Translate),
            286 => (true, !TipsOff),
            _ => (false, false),
        };

        // =====================================================================
        // delegation: each day the delegated systems' planners issue commands
        // for the player, up to the daily budget
        // =====================================================================

        public System.Collections.Generic.Dictionary<int, int> Records { get; } = new()
        {
            [Production] = Disabled, [Garrisons] = Disabled, [Helper] = Disabled,
        };

        /// <summary>
        /// Only Production and Garrisons have planners. The Helper record has none.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, DelegatedPlanner> Planners { get; } = new()
        {
            [Production] = new ProductionDelegate(), [Garrisons] = new GarrisonDelegate(),
        };

        /// <summary>
        /// This fixed order is what both Pick cursors rotate over.
        /// </summary>
        private static readonly int[] RecordKeys = { Production, Garrisons, Helper };

        /// <summary>
        /// Created on the first Delegate call that gets past the all-disabled check, and kept
        /// afterwards.
        /// </summary>
        public AdvisorModel? Model { get; private set; }

        // How many commands have been given so far today. Five at the most.
        public int Issued { get; internal set; }

        // What's being carried out right now, if anything.
        public int? Current { get; private set; }

        // <summary>Count the standing, then let the delegated planners issue the day's commands.</summary>
        public void Delegate(GameState game, OpenSWR.Sim.Ai.HumanController human)
        {
            // Counts systems by the owner the side sees. Systems that appear unowned count for
            // neither side.
            var foe = Side == Owner.Alliance ? Owner.Empire : Owner.Alliance;
            int own = 0, enemy = 0;
            foreach (var s in game.Systems)
            {
                var o = Knowledge.See(game, s, Side).Owner;
                if (o == Side) own++; else if (o == foe) enemy++;
            }
            StandingOwn = own; StandingEnemy = enemy;

            // With nothing current and every system disabled, only the cursors move.
            if (Current == null && Records.Values.All(s => s == Disabled)) { Pick(); return; }

            (Model ??= new AdvisorModel(Side)).Rand = Rand;
            // The model is refreshed once per call, before any planner steps.
            Model.Update(game);
            // Records resting at 0 are armed to 1 and their planners' Done is reset. A record
            // still at 1 from an unfinished day keeps its planner's state.
            foreach (var d in RecordKeys) if (Records[d] == 0) { Records[d] = 1; if (Planners.TryGetValue(d, out var p)) p.Done = false; }
            while (true)
            {
                if (Current == null)
                {
                    Current = Pick();
                    // With no armed record left there is nothing to run today.
                    if (Current == null) return;
                }
                var id = Current.Value;
                // Once the budget is spent, Current stays set, and the same planner resumes on a
                // later call after DayDue.
                if (Issued >= DailyBudget && id != Helper) return;

                var planner = Planners[id];
                // Priority is cleared before each step, so only the planner's latest step decides
                // its urgency in Pick.
                planner.Priority = 0;
                var command = planner.Step(game, Model, Records[id]);
                if (command != null)
                {
                    // A command is appended and counted only if it validates. A rejected command
                    // is reported to the planner and doesn't use budget.
                    if (OpenSWR.Sim.Orders.Validate(game, command).Success) { human.Append(command); Issued++; }
                    else planner.Failure();
                }
                // Keeps stepping the same planner until it says it is done or the budget check
                // above ends the call.
                if (!planner.Done)
                    continue;
                // A finished record goes back to 0, unless it was disabled meanwhile. It is armed
                // again on the next call, so each call finishes at most one planner.
                if (Records[id] != Disabled) Records[id] = 0;
                Current = null;
                return;
            }
        }

        // <summary>The eligible system whose planner asks most urgently, starting from a rotating cursor; failing that, the next eligible one in turn.</summary>
        private int _urgent = -1;
        private int _roundRobin = -1;

        /// <summary>
        /// Both passes consider only records armed to 1.
        /// </summary>
        private int? Pick()
        {
            int n = RecordKeys.Length;
            // Moving the cursor first spreads equal-priority picks across calls.
            _urgent = (_urgent + 1) % n;
            int? high = null;
            int most = 0;
            for (int i = 0; i < n; i++)
            {
                int d = RecordKeys[(_urgent + i) % n];
                // The unsigned comparison ranks a negative priority above every positive one.
                // Priority 0 never wins. A strict greater-than keeps the earliest candidate in the
                // rotation on ties.
                if (Records[d] == 1 && Planners.TryGetValue(d, out var p) && (uint)p.Priority > (uint)most)
                {
                    high = d;
                    most = p.Priority;
                }
            }
            if (high != null) return high;
            _roundRobin = (_roundRobin + 1) % n;
            // The cursor is left on the chosen index. Example: from -1 it moves to 0; if record 20
            // isn't armed but 21 is, Pick returns 21 and the cursor becomes 1.
            for (int i = 0; i < n; i++) if (Records[RecordKeys[(_roundRobin + i) % n]] == 1) return RecordKeys[_roundRobin = (_roundRobin + i) % n];
            return null;
        }

        /// <summary>
        /// 0x08 is the neutral mood, which MusicTrack answers with a random track.
        /// </summary>
        public int Mood { get; internal set; } = 8;

        // A new day: the count of issued commands back to zero, and the mood recomputed.
        public void DayDue() { Issued = 0; Mood = MoodByte(StandingOwn, StandingEnemy); }

        // <summary>The mood byte from the standing.</summary>
        public static int MoodByte(int own, int enemy, int d = 0)
        {
            // A non-zero d sets the mood directly. Only d = 0 falls through to the standing ratio.
            int m = d >= 2 ? 0x01 : d == 1 ? 0x02 : d == -1 ? 0x20 : d <= -2 ? 0x40 : 0x08;
            if (m != 0x08) return m;
            // The ratio is own systems per enemy system times 100. With no enemy systems it is own
            // times 10, so 20 owned systems give 200.
            int r = enemy == 0 ? own * 10 : own * 100 / enemy;
            // Examples: 12 against 4 gives 300 and 0x02; 8 against 4 gives 200 and 0x04; 6 against
            // 4 gives 150 and 0x08; 2 against 5 gives 40 and 0x10.
            return r >= 300 ? 0x02 : r >= 200 ? 0x04 : r <= 50 ? 0x10 : 0x08;
        }

        public void StatusMask(VictoryStatus word)
        {
            // Nothing happens until the game is over. A finished game with no winner set requests
            // nothing and leaves GameOverUi false.
            if (!word.GameOver) return;
            if (word.EmpireWins) Request(Imp ? 84 : 87, 40000);
            else if (word.AllianceWins) Request(Imp ? 85 : 86, 40000);
            else return;
            GameOverUi = true;
        }

        // 0x10 alliance victory, 0x11 alliance defeat, 0x12 empire victory,
        // 0x13 empire defeat; 0 while nobody's won.
        public static int EndState(VictoryStatus word, Owner player) =>
            word.EmpireWins ? player == Owner.Alliance ? 0x11 : 0x12
            : word.AllianceWins ? player == Owner.Alliance ? 0x10 : 0x13 : 0;

        // The end movie for each end state; null for none.
        public static string? EndMovie(int state) => state switch
        {
            0x10 => "MDATA.105", 0x11 => "MDATA.106", 0x12 => "MDATA.107", 0x13 => "MDATA.108", _ => null,
        };

        /// <summary>
        /// Once set, BuildTopics keeps the existing queue and posts no more kind 7 topics.
        /// </summary>
        public bool TopicsBuilt { get; private set; }
        public bool GoToTipUsed { get; private set; }
        public bool ManufacturingTipUsed { get; private set; }
        public bool FleetTipUsed { get; private set; }
        public bool PlanetTipUsed { get; private set; }
        public bool MissionsTipUsed { get; private set; }
        /// <summary>
        /// The Now() value of the last tip attempt. TipTimer waits 300 past it.
        /// </summary>
        public int LastTip { get; private set; }
        public IReadOnlyList<AdviceTopic> Topics => _topics;
        private bool TipsOn => !TipsOff;
        /// <summary>
        /// Supplies the full topic list each time the queue is built or restored.
        /// </summary>
        public System.Func<IReadOnlyList<AdviceTopic>> TopicSource { get; set; } = () => System.Array.Empty<AdviceTopic>();
        // The still-unheard topics.
        private List<AdviceTopic> _topics = new();
        // The saved topics, kept until BuildTopics rebuilds the queue from them.
        private List<int>? _savedTopics;

        // Builds the topic queue once per game and posts the kind 7 topics.
        public List<GameMessage> BuildTopics(GameState game)
        {
            // A loaded game rebuilds the queue from the still-unheard set it saved.
            if (_savedTopics is { } saved)
            {
                // Restoring happens once. Save keeps writing the restored set in the meantime.
                _savedTopics = null;
                var keep = saved.ToHashSet();
                _topics = TopicSource().Where(t => keep.Contains(t.N)).OrderBy(t => t.Key).ToList();
            }
            // For an already-built queue this is the exit, so a restored queue survives. If the
            // saved game had not built it yet, the full source replaces the restored set.
            if (TopicsBuilt) return new List<GameMessage>();
            TopicsBuilt = true;
            // The queue is held in ascending Key order, so FirstOrDefault in the tip methods takes
            // the lowest key of a kind.
            _topics = TopicSource().OrderBy(t => t.Key).ToList();
            // Kind 7 topics are posted at once, highest key first.
            var posted = new List<GameMessage>();
            // The copy via ToList lets PostTopic remove from _topics while the loop runs.
            foreach (var t in _topics.Where(t => t.Kind == 7).OrderByDescending(t => t.Key).ToList())
                posted.Add(PostTopic(game, t));
            return posted;
        }

        private GameMessage PostTopic(GameState game, AdviceTopic t)
        {
            // Removing the topic from the queue is what keeps it from being posted twice.
            _topics.Remove(t);
            return Messages.Advice(game, Side, t.N);
        }

        /// <summary>
        /// The kinds 2 to 6 belong to the triggered tips. Every other tip value maps to 4, the kind
        /// of the missions tip.
        /// </summary>
        private static int KindOf(AdvisorTip tip) => tip switch
        {
            AdvisorTip.GoTo => 6,
            AdvisorTip.Manufacturing => 2,
            AdvisorTip.Fleet => 3,
            AdvisorTip.Planet => 5,
            _ => 4,
        };

        private bool Used(AdvisorTip tip) => tip switch
        {
            AdvisorTip.GoTo => GoToTipUsed,
            AdvisorTip.Manufacturing => ManufacturingTipUsed,
            AdvisorTip.Fleet => FleetTipUsed,
            AdvisorTip.Planet => PlanetTipUsed,
            _ => MissionsTipUsed,
        };

        private void Use(AdvisorTip tip)
        {
            switch (tip)
            {
                case AdvisorTip.GoTo: GoToTipUsed = true; break;
                case AdvisorTip.Manufacturing: ManufacturingTipUsed = true; break;
                case AdvisorTip.Fleet: FleetTipUsed = true; break;
                case AdvisorTip.Planet: PlanetTipUsed = true; break;
                default: MissionsTipUsed = true; break;
            }
        }

        // The first time a tip's trigger fires, post the first topic of its kind.
        public List<GameMessage> TipTrigger(GameState game, AdvisorTip tip)
        {
            // Each tip fires at most once per game, and not at all while tips are off.
            if (!TipsOn || Used(tip)) return new List<GameMessage>();
            Use(tip);
            // The first call of a game also posts all kind 7 topics.
            var posted = BuildTopics(game);
            int kind = KindOf(tip);
            var post = _topics.FirstOrDefault(t => t.Kind == kind);
            // An N of 0 means no topic of the kind was left, so nothing more is posted.
            if (post.N > 0) posted.Add(PostTopic(game, post));
            // The timer restarts even if nothing of the tip's kind was posted.
            LastTip = Now();
            return posted;
        }

        // 300 ticks after the last tip, post the first topic of a kind with no
        // trigger or whose trigger has already fired.
        public List<GameMessage> TipTimer(GameState game)
        {
            int now = Now();
            // Example: after a tip at 1000, the timer does nothing before 1300.
            if (!TipsOn || now < LastTip + 300) return new List<GameMessage>();
            var posted = BuildTopics(game);
            // Kinds outside 2 to 6 are always eligible. A kind from 2 to 6 becomes eligible only
            // after its tip has fired, so kind 3 waits for the Fleet tip.
            var post = _topics.FirstOrDefault(t => t.Kind is < 2 or > 6 || System.Enum.GetValues<AdvisorTip>().Any(x => KindOf(x) == t.Kind && Used(x)));
            if (post.N > 0) posted.Add(PostTopic(game, post));
            LastTip = now;
            return posted;
        }

        // The advisor's saved state.
        public sealed class State
        {
            public int[] Due { get; set; } = [];
            public bool HelperDone { get; set; }
            public bool ManageGarrisonsOn { get; set; }
            public bool ManageProductionOn { get; set; }
            public bool ManageGarrisonsOff { get; set; }
            public bool ManageProductionOff { get; set; }
            public bool Translate { get; set; }
            public bool SkipBriefing { get; set; }
            public bool MessageWindowOpen { get; set; }
            public bool TipsOff { get; set; }
            public bool ToggledOften { get; set; }
            public bool MenuOpened { get; set; }
            public bool Shown { get; set; }
            public bool Hidden { get; set; }
            public bool Watching { get; set; }
            public bool Idle { get; set; }
            public bool Gate { get; set; }
            public int SecondaryIdle { get; set; }
            /// <summary>
            /// The queued command as a two-element array, or null when none is queued.
            /// </summary>
            public int[]? Post { get; set; }
            public int ToggleCounter { get; set; }
            public int MenuClicks { get; set; }
            public int MusicCounter { get; set; }
            public int Mood { get; set; }
            public int LastTip { get; set; }
            /// <summary>
            /// Topic numbers still unheard, restored later by BuildTopics.
            /// </summary>
            public List<int> Topics { get; set; } = new();
            public bool TopicsBuilt { get; set; }
            public bool GoToTipUsed { get; set; }
            public bool ManufacturingTipUsed { get; set; }
            public bool FleetTipUsed { get; set; }
            public bool PlanetTipUsed { get; set; }
            public bool MissionsTipUsed { get; set; }
            public Dictionary<int, int> Records { get; set; } = new();
            public int HelperKind { get; set; }
            public int Issued { get; set; }
            public int? Current { get; set; }
            /// <summary>
            /// The urgent and round-robin cursors, or null while both are still at their starting
            /// -1.
            /// </summary>
            public int[]? Cursors { get; set; }
            /// <summary>
            /// Null when every planner is at its default state.
            /// </summary>
            public Dictionary<int, PlannerState>? Planners { get; set; }
        }

        public sealed class PlannerState
        {
            public bool Done { get; set; }
            public int Priority { get; set; }
            public int Machine { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Ref keys of the planner's target and producer, 0 for none.
            /// </summary>
            public uint Target { get; set; }
            public uint Producer { get; set; }
            public uint Product { get; set; }
        }

        // A saved planner state references the player's objects by their stable Id,
        // not by object graph.
        private static uint SavedKey(object? o) => o switch
        {
            AdvisorSystem a => a.System.Ref,
            GameObject g => g.Ref,
            _ => 0
        };

        /// <summary>
        /// Star systems are searched before their managers. A key of 0, or one matching neither,
        /// loads as null.
        /// </summary>
        private static object? LoadedKey(GameState game, uint key) => key == 0 ? null :
            game.Systems.FirstOrDefault(s => s.Ref == key) as object
            ?? game.Systems.SelectMany(s => s.Managers).FirstOrDefault(m => m?.Ref == key);

        /// <summary>
        /// Copies every field into a fresh State. Object references are turned into Ref keys, and
        /// empty parts are written as null.
        /// </summary>
        public State Save() => new()
        {
            HelperDone = HelperDone, ManageGarrisonsOn = ManageGarrisonsOn, ManageProductionOn = ManageProductionOn,
            ManageGarrisonsOff = ManageGarrisonsOff, ManageProductionOff = ManageProductionOff, Translate = Translate,
            SkipBriefing = SkipBriefing, MessageWindowOpen = MessageWindowOpen, TipsOff = TipsOff, ToggledOften = ToggledOften,
            MenuOpened = MenuOpened, Shown = Shown, Hidden = Hidden, Watching = Watching, Idle = Idle, Gate = Gate,
            SecondaryIdle = SecondaryIdle, Post = PostCommand is ({ } a, { } b) ? new[] { a, b } : null,
            Due = _due.ToArray(), ToggleCounter = ToggleCounter, MenuClicks = MenuClicks, MusicCounter = MusicCounter,
            Mood = Mood, LastTip = LastTip,
            Topics = _savedTopics != null ? _savedTopics.ToList() : _topics.Select(t => t.N).ToList(),
            TopicsBuilt = TopicsBuilt, GoToTipUsed = GoToTipUsed, ManufacturingTipUsed = ManufacturingTipUsed,
            FleetTipUsed = FleetTipUsed, PlanetTipUsed = PlanetTipUsed, MissionsTipUsed = MissionsTipUsed,
            Records = new Dictionary<int, int>(Records), HelperKind = HelperKind,
            Issued = Issued, Current = Current,
            Cursors = _urgent >= 0 || _roundRobin >= 0 ? new[] { _urgent, _roundRobin } : null,
            // A planner's whole live state is default between days; only an
            // in-progress day's posture has anything to keep.
            Planners = Planners.Values.All(p => p != null && !p.Done && p.Priority == 0 && p.Machine == 0 && p.Count == 0
                                               && p.Product == 0 && SavedKey(p.Target) == 0 && SavedKey(p.Producer) == 0)
                ? null : Planners.ToDictionary(e => e.Key, e => new PlannerState
                {
                    Done = e.Value.Done, Priority = e.Value.Priority, Machine = e.Value.Machine, Count = e.Value.Count,
                    Target = SavedKey(e.Value.Target), Producer = SavedKey(e.Value.Producer), Product = e.Value.Product
                }),
        };

        // The saved topics are kept until BuildTopics rebuilds the queue from them.
        public static Advisor Load(GameState game, Owner side, State s, System.Func<int> now)
        {
            // Passes briefing null so no briefing is scheduled. The tips value only matters until
            // the initializer sets TipsOff.
            var adv = new Advisor(side, now, null, true)
            {
                HelperDone = s.HelperDone, ManageGarrisonsOn = s.ManageGarrisonsOn, ManageProductionOn = s.ManageProductionOn,
                ManageGarrisonsOff = s.ManageGarrisonsOff, ManageProductionOff = s.ManageProductionOff, Translate = s.Translate,
                SkipBriefing = s.SkipBriefing, MessageWindowOpen = s.MessageWindowOpen, TipsOff = s.TipsOff, ToggledOften = s.ToggledOften,
                MenuOpened = s.MenuOpened, Shown = s.Shown, Hidden = s.Hidden, Watching = s.Watching, Idle = s.Idle, Gate = s.Gate,
                SecondaryIdle = s.SecondaryIdle, PostCommand = s.Post is [var p1, var p2] ? (p1, p2) : null,
                ToggleCounter = s.ToggleCounter, MenuClicks = s.MenuClicks, MusicCounter = s.MusicCounter, Mood = s.Mood, LastTip = s.LastTip, TopicsBuilt = s.TopicsBuilt,
                GoToTipUsed = s.GoToTipUsed, ManufacturingTipUsed = s.ManufacturingTipUsed, FleetTipUsed = s.FleetTipUsed,
                PlanetTipUsed = s.PlanetTipUsed, MissionsTipUsed = s.MissionsTipUsed, HelperKind = s.HelperKind,
                _savedTopics = s.Topics,
            };
            // A longer saved array is cut to Slots. A shorter one leaves the remaining slots at
            // zero.
            System.Array.Copy(s.Due, adv._due, System.Math.Min(s.Due.Length, adv._due.Length));
            // Saved records overwrite the defaults. Records missing from the save keep Disabled.
            foreach (var (k, v) in s.Records) adv.Records[k] = v;
            adv.Issued = s.Issued; adv.Current = s.Current;
            // Without saved cursors both stay at -1, as in a new game.
            if (s.Cursors is [var urgent, var rr]) { adv._urgent = urgent; adv._roundRobin = rr; }
            foreach (var (id, ps) in s.Planners ?? new Dictionary<int, PlannerState>())
                if (adv.Planners.TryGetValue(id, out var p))
                {
                    p.Done = ps.Done;
                    p.Priority = ps.Priority;
                    p.Machine = ps.Machine;
                    p.Count = ps.Count;
                    // Saved keys are turned back into live objects. A key that no longer resolves
                    // leaves the reference null.
                    p.Target = LoadedKey(game, ps.Target);
                    p.Producer = LoadedKey(game, ps.Producer);
                    p.Product = ps.Product;
                }
            return adv;
        }

        // <summary>A character-table voice string's variant, given a count of
        // variants and a random source.</summary>
        public static int Voice(IReadOnlyList<ushort> list, System.Func<int, int> rand)
        {
            // The list holds the variant count first and the variants after it, so [3, a, b, c]
            // with a draw of 1 gives b. An empty list or a count of 0 gives 0.
            int count = list.Count > 0 ? list[0] : 0;
            if (count <= 0) return 0;
            // With a single variant no random number is drawn.
            int variant = count == 1 ? 0 : rand(count);
            // Past the list there's none; otherwise the entry after the count.
            return variant >= count || variant + 1 >= list.Count ? 0 : list[1 + variant];
        }

        private static readonly int[] Tracks = { 300, 301, 302, 303, 304, 305, 306, 310, 311, 312 };

        public int MusicTrack()
        {
            // Between mood picks, one of the first three tracks at random.
            int track;
            // A mood pick sets the counter to 3, so three random picks follow before the next mood
            // pick.
            if (MusicCounter > 0)
            {
                MusicCounter--;
                // A draw from 0 to 5 gives index 1 to 3, which is track 301 to 303.
                track = Rand(6) / 2 + 1;
            }
            else
            {
                MusicCounter = 3;
                // Mood bits 0x01 to 0x40 map to indexes 4 to 9 (tracks 304 to 312). The neutral
                // 0x08 and any other value get a random index from 1 to 3.
                track = Mood switch { 0x01 => 4, 0x02 => 5, 0x04 => 6, 0x10 => 7, 0x20 => 8, 0x40 => 9, _ => Rand(3) + 1 };
            }
            // Clamps the index at 9 so a larger value still selects a real track.
            return Tracks[System.Math.Min(track, Tracks.Length - 1)];
        }
        private bool OwnUsable(Fleet f) => f.Owner == Side && f.Usable;

        /// <summary>
        /// Squared distance, with no square root, is enough for ranking. For example, dx 3 and dy 4
        /// give 25.
        /// </summary>
        internal static int DistanceSquared(int dx, int dy) => dx * dx + dy * dy;
    }
}

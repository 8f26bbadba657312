
namespace OpenSWR.Sim.Ai;

/// <summary>Strategy planner: the strategic decision maker. It sets the dominance mode, picks the theaters
/// that the fleet operations steer toward, requests missions and characters, keeps the garrison tasks matched
/// to the number of unblockaded key systems, and marks hub systems. The numbered sub-steps are spread over
/// successive phases; when all are done an alliance planner moves on to relocating its headquarters.</summary>
public sealed class StrategyPlanner : Planner
{
    // the theaters it is running: sector, theater kind, theater argument and entry
    private readonly List<(AiSector Sector, int Kind, int Argument, int Entry)> _theaters = [];
    private bool _theatersShort;
    private StarSystem _hq, _site;
    private bool _add, _drop;

    /// <summary>The dominance mode last chosen, from 1 to 7; 4 while a turn asks for help.</summary>
    public int Mode { get; private set; }

    private int _step = 1;
    private int _relocateDay = 200;

    public StrategyPlanner() : base(13) { }

    public override Command? Step(GameState game, ComputerController controller)
    {
        if (Status != 1) { Phase = 0; State = 0; Done = true; return null; }
        WorldModel m = controller.Model;
        // Any phase other than the two handled here restarts the planner at phase 1019, state 0,
        // so the mode is chosen again before any sub-step runs.
        if (Phase is not (1019 or 1020))
        {
            Phase = 1019; State = 0;
            return null;
        }
        if (Phase == 1020)
        {
            // Only the alliance moves its headquarters. Any other side finishes here.
            if (controller.Side == Owner.Alliance) return Headquarters(game, m, controller.Side);
            Phase = 0; State = 0; Done = true;
            return null;
        }
        switch (State)
        {
            case 0: State = 1; return null;
            case 1: ChooseMode(m); State = 2; return null;
        }
        SubStep(game, m, controller.Side, _step);
        // The post-increment compares the step that just ran. After step 6 the cycle restarts at 1
        // and the planner hands over to phase 1020.
        if (_step++ == 6) { _step = 1; Phase = 1020; State = 0; }
        return null;
    }

    // ---- choosing the mode ----

    /// <summary>Sets the dominance mode from the firepower ratio, the troops to spare, the treasury and the
    /// turn's requests. The current mode is kept while its own conditions still hold; a new mode resets the
    /// sub-steps and asks for new theaters.</summary>
    private void ChooseMode(WorldModel m)
    {
        // With no enemy firepower the ratio is the raw own firepower, so any own fleet at all
        // counts as at least 1.5 once it reaches that much; zero against zero gives 0 and reads as
        // outgunned.
        double ratio = m.OtherFirepower <= 0 ? m.FleetFirepower : (double)m.FleetFirepower / m.OtherFirepower;
        // Troops to spare: fleet troops beyond the garrison target plus loose troops. For example,
        // 40 fleet troops, a target of 30 and 5 loose troops leave 15.
        int reserve = m.FleetTroops - m.GarrisonTarget + m.Troops;
        int MinToTake = m.MinEnemyTroopsToTake;
        int takeable = m.SectorsNotHeld;
        int requesting = m.TurnRequests.Count(x => x);
        // Short of resources when energy is below one per own system plus one, or raw material
        // below half that. With 10 systems that means energy under 11 or material under 6.
        bool short_ = m.FreeEnergy < m.OwnSystems + 1 || m.FreeRawMaterial < m.OwnSystems / 2 + 1;
        // Enough resources means energy of at least half the systems plus one and material of at
        // least a quarter plus one. With 10 systems that is 6 and 3. A side can be short and still
        // be ok.
        bool ok = m.FreeEnergy >= m.OwnSystems / 2 + 1 && m.FreeRawMaterial >= m.OwnSystems / 4 + 1;
        // Each arm re-tests only the current mode's own conditions. A nonzero result keeps the
        // mode unchanged and skips the reset below. Mode 1 has no arm, so it is always chosen
        // again from scratch.
        int mode = Mode switch
        {
            2 => short_ && (ratio < 1.5 || reserve <= MinToTake) && requesting == 0 && takeable > 0 ? 2 : 0,
            3 => ratio < 1.5 && requesting == 0 && reserve > 0 && ok ? 3 : 0,
            4 => requesting > 0 ? 4 : 0,
            5 => ratio >= 1.5 && requesting == 0 && reserve <= MinToTake && ok ? 5 : 0,
            6 => ratio >= 1.5 && requesting == 0 && reserve > 0 ? 6 : 0,
            7 => short_ && (ratio < 1.5 || reserve <= MinToTake) && requesting == 0 && takeable > 0 && reserve > 0 ? 7 : 0,
            _ => 0
        };
        // The mode still holds, so the flags, theaters and sub-step position are left as they
        // were.
        if (mode != 0) return;
        m.Dominant = m.Outgunned = false;
        bool full = !ok;
        int n;
        if (ratio < 1.5 || requesting != 0)
        {
            m.Outgunned = true;
            // A turn that asks for help always wins with mode 4. Otherwise being without enough
            // resources and having sectors to take gives 2 or 7, and the troops to spare decide
            // between each pair.
            n = requesting != 0 ? 4 : full && takeable > 0 ? (reserve <= MinToTake ? 2 : 7) : (reserve <= MinToTake ? 1 : 3);
        }
        else if (reserve > MinToTake) n = 6;
        else if (short_ && takeable > 0) n = 2;
        else { m.Dominant = true; n = 5; }
        // Choosing the same mode again does not reset anything, so the running theaters survive.
        if (n == Mode) return;
        Mode = n;
        _theatersShort = false;
        // Step 0 is a no-op sub-step, so after a mode change one pass is spent before theaters are
        // picked on step 1.
        _step = 0;
        _add = false;
        _drop = false;
        m.TheatersDue = true;
        // Clearing TheaterSet makes TheaterCheck wait until every operation has taken up the new
        // marks.
        foreach (FleetOp f in m.FleetOps.Values) f.TheaterSet = false;
    }

    // ---- the numbered sub-steps ----

    private void SubStep(GameState game, WorldModel m, Owner side, int step)
    {
        switch (step)
        {
            case 0: break;
            case 1:
                if (!m.TheatersDue) return;
                _theatersShort = false;
                m.TheatersDue = false;
                Theaters(m, side);
                break;
            case 2: TheaterCheck(m); break;
            case 3: MissionRequests(m, side); break;
            case 4: CharacterRequests(m, side); break;
            case 5:
                // One garrison task is added or released per pass, so the count converges on the
                // number of unblockaded key systems over several cycles.
                if (m.Tasks.Count < m.UnblockadedKeySystems) m.Tasks.Add(new GarrisonTask(m.NextTaskKey++));
                else if (m.Tasks.Count > m.UnblockadedKeySystems)
                {
                    GarrisonTask g = m.Tasks[0];
                    g.Release(m);
                    // A released task that still has a target stays in the list and is tried again
                    // on a later pass.
                    if (g.Target == null) m.Tasks.Remove(g);
                }
                break;
            default: Mark(m, side); break;
        }
    }

    // ---- choosing the theaters (sub-step 1) ----

    // Picks the theaters for the mode, one more or one fewer than before if TheaterCheck asked for it, then
    // fills the rest with own and enemy sectors; the marks on the sectors tell the fleet operations where to go.
    private void Theaters(WorldModel m, Owner side)
    {
        int n = _theaters.Count;
        // The theater count grows or shrinks by at most one per pick. With no theaters yet the
        // target is 0, so nothing is ever picked until one exists.
        int target = n + (_add ? 1 : _drop ? -1 : 0);
        _add = false;
        _drop = false;
        // A drop from one theater to zero returns here and keeps the old marks in place.
        if (target <= 0) return;

        List<(AiSector, int, int, int)> list = [];
        AiSector? anchor = n > 0 ? _theaters[0].Sector : null;

        bool Add(int kind, int arg, bool one, Func<AiSector, bool> pass, Func<RankedList> main, bool distance)
        {
            // Once the list reaches the target, later calls add nothing and report false, so the
            // fallback chains below stop.
            if (list.Count >= target) return false;
            ListStack pick = new();
            pick.Push(main());
            if (n > 0)
            {
                pick.Push(m.SectorDefaultList(pass, 2));
                pick.Push(m.SectorDefaultList(pass, 2));
                if (distance && anchor != null) pick.Push(m.SectorDistanceFrom(anchor, pass, 2));
            }
            bool added = false;
            while (list.Count < target && pick.Pick() is AiSector s)
            {
                // A sector already in the list is skipped, so no sector is marked twice.
                if (list.Any(t => ReferenceEquals(t.Item1, s))) continue;
                // Entry is the 1-based position in the pick order.
                list.Add((s, kind, arg, list.Count + 1));
                added = true;
                // With one set, a call adds at most a single sector. The closing calls with one
                // cleared fill every remaining slot.
                if (one) break;
            }
            return added;
        }

        bool Vals(int kind, Func<AiSector, bool> pass, Func<AiSector, int> value, int dir, bool distance = true) =>
            Add(kind, 0, true, pass, () => m.SectorList(pass, value, dir), distance);

        static bool HostileGenCores(AiSector x) => x.Enemy && x.EnemyFewGenCores;
        static bool EnemyOpen(AiSector x) => x.EnemyFleet;
        static bool AllHeldValue(AiSector x) => x.AllHeld;
        bool OpenEnemy(AiSector x) => x.Enemy && x.Own;
        bool EnemyTarget(AiSector x) => x.EnemyAssets && !OpenEnemy(x);

        switch (Mode)
        {
            case 2: // sectors not all held, most enemy systems first
                Vals(5, x => !AllHeldValue(x), x => x.EnemySystems, 2);
                break;
            case 7: // as mode 2, then hostile sectors by troops to take, else by firepower
                Vals(5, x => !AllHeldValue(x), x => x.EnemySystems, 2);
                // Sectors without an enemy fleet, ranked by troops to take, come first. Firepower
                // is used only if none qualifies.
                if (!Vals(6, x => HostileGenCores(x) && !EnemyOpen(x), x => x.EnemyTroopsToTake, 2, false))
                    Vals(6, x => HostileGenCores(x), x => x.EnemyFirepower, 2, false);
                break;
            case 3:
                if (!Vals(6, x => HostileGenCores(x) && !EnemyOpen(x), x => x.EnemyTroopsToTake, 2)
                    && !Vals(6, x => HostileGenCores(x), x => x.EnemyFirepower, 2))
                    Vals(5, x => !AllHeldValue(x), x => x.OwnSystems, 1);
                break;
            case 4: // the first family asking for help: a held sector where another side has the kind of
                    // facility it needs and a system we do not own has one
                for (int family = 0; family < 8; family++)
                {
                    if (!m.TurnRequests[family]) continue;
                    (int kind, Func<AiSector, int> Count, Func<AiSystem, int> Own) entry =
                        family is <= 1 or 7
                            ? (3, x => x.OtherConstructionYards, r => r.ConstructionYards)
                            : family is 3 or 4 or 6
                                ? (1, x => x.OtherShipyards, r => r.Shipyards)
                                : (2, x => x.OtherTrainingFacilities, r => r.TrainingFacilities);
                    ListStack pick = new();
                    pick.Push(m.SectorList(x => x.AllHeld, x => x.EnemyTroopsToTake, 2));
                    if (anchor != null) pick.Push(m.SectorDistanceFrom(anchor, x => x.AllHeld, 2));
                    if (n > 0) { pick.Push(m.SectorDefaultList(x => x.AllHeld, 2)); pick.Push(m.SectorDefaultList(x => x.AllHeld, 2)); }
                    bool added = false;
                    while (!added && pick.Pick() is AiSector s)
                    {
                        // A sector counts only if another side has the wanted kind of facility
                        // there and some unowned system in it holds one.
                        if (entry.Count(s) <= 0) continue;
                        ListStack pick2 = new();
                        pick2.Push(m.SystemList(s, r => r.OwnedOrPopulated && !r.Own && !r.ManyGenCores,
                            entry.Own, 2));
                        pick2.Push(m.SystemList(s, r => r.OwnedOrPopulated && !r.Own && !r.ManyGenCores,
                            r => r.UnrestTroops, 2));
                        while (pick2.Pick() is AiSystem a)
                            if (entry.Own(a) >= 1) { added = true; break; }
                        // Kind 4 carries the facility kind as its argument.
                        if (added) list.Add((s, 4, entry.kind, list.Count + 1));
                    }
                    // Only the first requesting family that finds a sector is served in a pass.
                    if (added) break;
                }
                break;
            case 5:
                if (!Vals(2, x => EnemyOpen(x), x => x.EnemyFirepower, 1))
                    Add(2, 0, true, x => x.Enemy && !x.NoUnvisited,
                        () => m.SectorStalenessList(x => x.Enemy && !x.NoUnvisited, 1), true);
                break;
            case 6:
                // For the empire with a headquarters, an enemy headquarters sector is tried first.
                // The chain falls through while each attempt adds nothing.
                if ((side != Owner.Empire || !m.Headquarters
                        || !Add(6, 0, true, x => x.Enemy && x.EnemyFewGenCores && x.Headquarters,
                            () => m.SectorList(x => x.Enemy && x.EnemyFewGenCores && x.Headquarters,
                                         x => x.VictoryCharacters, 1), false))
                    && !Vals(6, x => HostileGenCores(x), x => x.VictoryCharacters, 1)
                    && !Add(6, 0, true, HostileGenCores,
                        () => m.SectorList(x => x.Enemy && x.EnemyFewGenCores,
                                     x => x.EnemyProducerMaintenance, 1), true)
                    && !Vals(1, x => x.EnemyAssets && x.EnemyNoBatteries, x => x.EnemySystems, 1))
                    Vals(5, x => !AllHeldValue(x), x => x.OwnSystems, 1);
                break;
        }

        // every mode: own key sectors, then held neutral ones, then held ones, then enemy assets
        Add(3, 0, false, x => x.KeySystem && x.Own,
            () => m.SectorList(x => x.KeySystem && x.Own, x => x.ProducerMaintenance, 1), false);
        Add(3, 0, false, x => x.AllHeld && x.Own && x.Neutral && !x.Enemy,
            () => m.SectorList(x => x.AllHeld && x.Own && x.Neutral && !x.Enemy, x => x.ProducerMaintenance, 1), false);
        Add(3, 0, false, x => x.AllHeld && x.Own,
            () => m.SectorList(x => x.AllHeld && x.Own, x => x.ProducerMaintenance, 1), false);
        Add(1, 0, false, EnemyTarget, () => m.SectorList(
                EnemyTarget, x => x.EnemySystems, 1), false);

        // a list that could not be filled keeps TheaterCheck from asking for one more theater
        if (list.Count < target) _theatersShort = true;

        // An empty pick leaves the previous theaters and marks untouched rather than clearing
        // them.
        if (list.Count == 0) return;
        // Old marks are cleared and made dirty before the new ones are set, so a sector kept in
        // the new list ends up marked.
        foreach ((AiSector Sector, int, int, int) old in _theaters) { old.Sector.TheaterMark = old.Sector.NoUnvisited = false; old.Sector.TheaterKind = old.Sector.TheaterArgument = old.Sector.Entry = 0; m.DirtySector(old.Sector); }
        _theaters.Clear();
        foreach ((AiSector Sector, int, int, int) t in list)
        {
            t.Sector.TheaterMark = true;
            t.Sector.NoUnvisited = false;
            t.Sector.TheaterKind = t.Item2;
            t.Sector.TheaterArgument = t.Item3;
            t.Sector.Entry = t.Item4;
            m.DirtySector(t.Sector);
            _theaters.Add(t);
        }
    }

    // ---- after the operations have acted on the marks (sub-step 2) ----

    private void TheaterCheck(WorldModel m)
    {
        List<FleetOp> ops = [];
        bool all = true;
        foreach ((AiSector Sector, int, int, int) t in _theaters)
        {
            FleetOp? op = m.FleetOps.GetValueOrDefault(t.Sector.FleetOpKey);
            if (op == null) { all = false; continue; }
            FleetOps.PushEntry(m, op, t.Sector.Entry);
            ops.Add(op);
            // The check goes on only once every theater has an operation that has taken up its
            // mark and has a character waiting.
            if (!op.TheaterSet || !op.CharacterWaiting) all = false;
        }
        if (!all) return;

        bool short_ = false;
        int empty = 0;
        FleetOp? last = null;
        foreach (FleetOp f in ops)
        {
            if (!f.StrongEnough) short_ = true;
            if (f.Empty) empty++;
            if (!f.Goal) m.TheatersDue = true;
            f.TheaterSet = false;
            last = f;
        }
        if (empty > 0)
        {
            // A theater is dropped only when more than one operation is empty and the last one is
            // among them.
            if (last != null && last.Empty && empty > 1) { m.TheatersDue = true; _drop = true; }
        }
        else if (!short_ && !_theatersShort) { m.TheatersDue = true; _add = true; }
    }

    // ---- requesting missions and characters (sub-steps 3 and 4) ----

    /// <summary>Requests the first mission kind in the list that is short of what is wanted, and marks for
    /// retirement the lowest-score mission of the first kind that has too many.</summary>
    private static void MissionRequests(WorldModel m, Owner side)
    {
        // The table is ordered by priority. The first row that wants more becomes the request, and
        // the first row with too many becomes the retirement, each at most once per pass.
        int OpCount(int i) => m.SystemOps(i);
        (uint, int, bool, bool)[] dirs =
        [
            (85u, 0, OpCount(0) < 2 && m.MinorCharactersToCome > 0, OpCount(0) > 2 || (m.MinorCharactersToCome == 0 && OpCount(0) > 0)),
            (83u, 1, !m.ShipLineDone && OpCount(1) < m.ShipDesigners, OpCount(1) > m.ShipDesigners || (m.ShipLineDone && OpCount(1) > 0)),
            (83u, 2, !m.TroopLineDone && OpCount(2) < m.TroopTrainers, OpCount(2) > m.TroopTrainers || (m.TroopLineDone && OpCount(2) > 0)),
            (83u, 3, !m.FacilityLineDone && OpCount(3) < m.FacilityDesigners, OpCount(3) > m.FacilityDesigners || (m.FacilityLineDone && OpCount(3) > 0)),
            (81u, 0, OpCount(11) < m.DiplomacyTargets, OpCount(11) > m.DiplomacyTargets),
            (87u, 0, m.OwnLowSupport && OpCount(4) < m.UprisingNoFleet + 1, OpCount(4) > m.UprisingNoFleet + 1 || (!m.OwnLowSupport && OpCount(4) > 0)),
            (86u, 0, OpCount(12) < m.EnemySupported, OpCount(12) > m.EnemySupported),
            (106u, 0, side == Owner.Alliance && OpCount(5) < 1 && m.OwnDeathStar, side == Owner.Alliance && (OpCount(5) > 1 || (!m.OwnDeathStar && OpCount(5) > 0))),
            (98u, 0, OpCount(6) < 1, OpCount(6) > 1),
            (97u, 0, m.OwnCaptured && OpCount(8) < 1, OpCount(8) > 1 || (!m.OwnCaptured && OpCount(8) > 0)),
            (84u, 5, OpCount(9) < m.FleetOperationCount, m.FleetOperationCount < OpCount(9)),
            (82u, 6, OpCount(10) < m.EnemySectors - m.FleetOperationCount, m.EnemySectors - m.FleetOperationCount < OpCount(10))
        ];
        bool wanted = false, retire = false;
        foreach ((uint family, int sub, bool want, bool more) in dirs)
        {
            if (!wanted && want)
            {
                m.MissionRequestKind = (int)family;
                m.MissionRequestSubtype = sub;
                wanted = true;
            }
            if (!retire && more)
            {
                retire = true;
                MissionOp? low = null;
                // The score starts above any expected value, so any non-retired match replaces it.
                // With no match the retire key is 0.
                int score = 2000000;
                foreach (MissionOp o in m.Ops.Values)
                    if (o.Class.Family == family && o.Class.Subtype == sub && !o.Retired
                        && MissionOps.Score(o) < score) { low = o; score = MissionOps.Score(o); }
                m.MissionRetireKey = low?.Key ?? 0;
            }
        }
    }

    /// <summary>Requests a type 1 character while there are fewer of them than low support hubs; for the
    /// empire, a type 6 character while no minor character is coming and it holds Coruscant. A surplus
    /// character with no valid target is marked for retirement.</summary>
    private static void CharacterRequests(WorldModel m, Owner side)
    {
        // Type 1 takes precedence over type 6. The retire test mirrors the request test with the
        // surplus side.
        m.CharacterRequestType = m.Type1CharacterOps < m.LowSupportHubs ? 1
            : side == Owner.Empire && m.MinorCharactersToCome == 0 && m.OwnCoruscant && m.Type6CharacterOps == 0 ? 6 : 0;
        int retire = m.Type1CharacterOps > m.LowSupportHubs ? 1
            : side == Owner.Empire && (m.MinorCharactersToCome > 0 || !m.OwnCoruscant) && m.Type6CharacterOps == 1 ? 6 : 0;
        m.CharacterRetireKey = retire != 0
            ? m.CharacterOps.Values.FirstOrDefault(o => o.Type == retire && !o.TargetValid)?.Key ?? 0 : 0;
    }

    // ---- hub marking (sub-step 6) ----

    // Hubs: one fixed system while it is own and, for the alliance, its headquarters system while it is own.
    private void Mark(WorldModel m, Owner side)
    {
        AiSystem? planet = m.Systems.Values.FirstOrDefault(r => r.System.Id == 265u);
        if (planet != null)
        {
            if (planet.Own) planet.Hub = true;
            else planet.Hub = false;
        }

        if (side != Owner.Alliance) return;

        // Once a headquarters hub is known, it is re-checked only while it is still recorded, and
        // it is dropped as soon as it is lost or no longer a headquarters.
        if (_hq != null)
        {
            AiSystem? r = m.Record(_hq);
            if (r == null) return;
            if (r.Own && r.Headquarters) { r.Hub = true; return; }
            r.Hub = false;
            _hq = null;
        }

        ListStack pick = new();
        pick.Push(m.SectorList(x => x.Headquarters, x => x.OwnSystems, 1));
        if (pick.Pick() is not AiSector s) return;

        pick = new();
        pick.Push(m.SystemList(s, r => r.Headquarters, r => r.Support, 1));
        if (pick.Pick() is not AiSystem a) return;
        // A chosen system that is not own is unmarked and is not remembered.
        if (a.Own) { _hq = a.System; a.Hub = true; }
        else a.Hub = false;
    }

    // ---- moving the headquarters (the handover phase) ----

    /// <summary>Moves the alliance headquarters: decides on a new site, asks to scrap a facility there when it
    /// has no free energy, then orders the move. Another move waits 300 days unless an enemy fleet is in the
    /// headquarters' sector.</summary>
    private Command? Headquarters(GameState game, WorldModel m, Owner side)
    {
        switch (State)
        {
            case 3:
                // With no new site this handover ends without a command.
                if (!Decide(game, m)) { Phase = 0; State = 0; Done = true; return null; }
                State = 4;
                return null;
            case 4:
                State = 5;
                Command? scrap = HeadquartersScrap(m, side);
                // A scrap order raises the priority and ends this pass, and the move comes in
                // state 5.
                if (scrap != null) { Priority++; Done = true; }
                return scrap;
            case 5:
                Phase = 0; State = 0; Done = true;
                GameObject? hq = Hq(game);
                if (hq == null || _site == null) return null;
                // The next voluntary move cannot come for 300 days.
                _relocateDay = game.Day + 300;
                return new Command(CommandType.Move, side)
                { Targets = [(hq, 0)], ArgRef = _site };
            default:
                State = 3;
                return null;
        }
    }

    private static GameObject? Hq(GameState game) =>
        game.Created.FirstOrDefault(o => o.Ref == 536870917u);

    /// <summary>Chooses the headquarters' new site; false if none qualifies right now.</summary>
    private bool Decide(GameState game, WorldModel m)
    {
        GameObject? hq = Hq(game);
        // The headquarters must be alive or seen, and not en route, before a move is weighed.
        if (hq == null || (!m.Live(hq)
            && game.Views.GetValueOrDefault((hq, m.Side)) == null)
            || m.See(hq).Enroute)
            return false;

        ListStack pick = new();
        pick.Push(m.SectorList(x => x.Headquarters, x => x.OwnSystems, 1));
        if (pick.Pick() is not AiSector s) return false;

        pick = new();
        pick.Push(m.SystemList(s, r => r.Headquarters && !r.Blockade, r => r.Support, 1));
        if (pick.Pick() is not AiSystem _)
            return false;

        _site = null;
        // The site is cleared before the day test, so a stale site is never used.
        if (!s.EnemyFleet && game.Day < _relocateDay) return false;

        pick = new();
        // Own sectors with no enemy fleet are preferred. Failing that, any own sector is used.
        pick.Push(m.SectorList(x => x.Own && !x.EnemyFleet, x => x.EnemySystems, 2));
        if (pick.Pick() is not AiSector t)
        {
            pick = new();
            pick.Push(m.SectorList(x => x.Own, x => x.EnemySystems, 2));
            t = pick.Pick() as AiSector;
        }
        if (t == null) return false;

        pick = new();
        // A random own system without an enemy fleet is chosen, and one with free energy is
        // preferred.
        pick.Push(m.SystemRandomList(t, r => r.HasFreeEnergy && r.Own && !r.EnemyFleet, 1));
        AiSystem? site = pick.Pick() as AiSystem;
        if (site == null)
        {
            pick = new();
            pick.Push(m.SystemRandomList(t, r => r.Own && !r.EnemyFleet, 1));
            site = pick.Pick() as AiSystem;
        }
        _site = site?.System;
        return site != null;
    }

    private Command? HeadquartersScrap(WorldModel m, Owner side)
    {
        AiSystem? s = m.Record(_site);
        // Scrapping is asked for only when the site has exactly no free energy.
        if (s == null || s.FreeEnergy != 0) return null;
        List<GameObject> all = [.. m.Contents(s.System).Where(x =>
            Family.IsFacility(x.Type) && m.Usable(x) && m.See(x).Owner == m.Side)];
        int first = all.Count(x => Family.Of(x.Type) == 44u);
        int second = all.Count(x => Family.Of(x.Type) == 45u);
        List<uint> kinds = [];
        // The two families come first, the more numerous one first. When they are equal, both are
        // listed. The other facility kinds follow in a fixed order.
        if (first < second || first == 0) kinds.Add(45u);
        if (second <= first || second == 0) kinds.Add(44u);
        kinds.AddRange([34u, 35u, 37u, 36u, 41u, 40u, 42u]);
        foreach (uint family in kinds)
        {
            GameObject? g = all.FirstOrDefault(x => Family.Of(x.Type) == family);
            if (g != null) return new Command(CommandType.Scrap, side) { Targets = [(g, 0)] };
        }
        return null;
    }
}

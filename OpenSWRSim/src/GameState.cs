using OpenSWR.Data;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// The whole simulation's mutable state. Passed explicitly to every simulation operation; there
/// are no globals.
/// </summary>
public sealed class GameState
{
    public GameState(GameSettings settings, GameDefinitions definitions)
    {
        Settings = settings;
        Definitions = definitions;
        Params = new Params(definitions, settings.Column);
        // The run's random stream comes only from the settings' seed, so the same seed and the
        // same calls give the same rolls.
        Random = new GameRandom(settings.Seed);
        Sectors = [];
        Systems = [];
        Characters = [];
        Fleets = [];
        Facilities = [];
        Created = [];
        Missions = [];
        Staging = new GameObject(0xF2000003u, Owner.Neutral, 3);
        MissionManager = new GameObject(0xF8000006u, Owner.Neutral, 6);
        WaveCounts = [];
        Sides = new Dictionary<Owner, SideState>
        {
            [Owner.Alliance] = new(0xF300000Fu),
            [Owner.Empire] = new(0xF3000010u),
        };
        Clock = new Clock();
        Timers = [];
        Controllers = [];
        Messages = [];
        Log = [];
        FilterMode = 0x80; // default filtering mode
        Windows = [];
        DistanceLists = [];
        Abodes = [];
        Views = [];
        StoryFlags = new StoryFlags();
        // Identifiers start at 1154 and only count up; NextId, SkipIds and IdCounter all share
        // this one counter.
        _nextId = 1154;
    }

    public GameSettings Settings { get; }

    public GameDefinitions Definitions { get; }

    /// <summary>
    /// The tweakable values resolved for this run from the settings' column.
    /// </summary>
    public Params Params { get; }

    public GameRandom Random { get; }

    public List<Sector> Sectors { get; }

    public List<StarSystem> Systems { get; }

    public List<Character> Characters { get; }

    public List<Fleet> Fleets { get; }

    public StarSystem? HeadquartersSystem { get; set; }

    public List<Facility> Facilities { get; }

    public List<GameObject> Created { get; }

    public List<Mission> Missions { get; }

    /// <summary>The staging area.</summary>
    public GameObject Staging { get; }

    /// <summary>The mission manager object.</summary>
    public GameObject MissionManager { get; }

    /// <summary>Whether the emperor character is usable, not captured and contained by an
    /// Imperial-held system of type 0x90000109.</summary>
    public bool EmperorAtCoruscant
    {
        get
        {
            Character? emperor = Characters.FirstOrDefault(c => c.Type == Refs.Palpatine);
            return emperor is { Usable: true, Captured: false, Container: StarSystem { Type: Refs.Coruscant, Owner: Owner.Empire } };
        }
    }

    /// <summary>
    /// The recent-wave counter; WaveCounts holds the count per side.
    /// </summary>
    public int WaveTick { get; set; }

    public Dictionary<Owner, int> WaveCounts { get; }

    public Dictionary<Owner, SideState> Sides { get; }

    public Clock Clock { get; }

    public Dictionary<(int Day, uint Key), TimerSlot> Timers { get; }

    public int Day => Clock.Day;

    // ---- Battles -----------------------------------------------------------------------------

    /// <summary>
    /// Whether a battle is waiting to be set up.
    /// </summary>
    public bool BattleRequired { get; set; }

    /// <summary>The system a battle is being resolved in, if any.</summary>
    public StarSystem? HostedBattle { get; internal set; }

    /// <summary>
    /// The host's battle resolution. Null means the model alone decides.
    /// </summary>
    public Func<StarSystem, BattleResult>? BattleResults { get; set; }

    // ---- The tactical session ----------------------------------------------------------------

    /// <summary>
    /// The arena while space combat is running.
    /// </summary>
    public TacticalBattle? Tactical { get; internal set; }

    /// <summary>The units the tactical battle walks.</summary>
    internal List<GameObject>? TacticalUnits { get; set; }

    /// <summary>Until this is set, no story events or view messages are recorded.</summary>
    public bool Ready { get; set; }

    /// <summary>
    /// Every recorded value change that landed while this is non-null.
    /// </summary>
    public List<Fact>? FactTrace { get; set; }

    /// <summary>
    /// Optional hook the host installs, applied to a game object.
    /// </summary>
    public Action<GameObject>? LockFloor { get; set; }

    /// <summary>
    /// One record per battle; the UI formats its report from these values.
    /// </summary>
    public List<BattleReport>? BattleTrace { get; set; }

    /// <summary>
    /// Structured records of each completed mission strike, independent of the UI letter wording.
    /// </summary>
    public List<StrikeReport>? StrikeTrace { get; set; }

    /// <summary>Structured data behind the informant and gathering letters.</summary>
    public List<InformantReport>? InformantTrace { get; set; }

    /// <summary>Structured data behind the resource-gathering letter.</summary>
    public List<ResourceReport>? ResourceTrace { get; set; }

    /// <summary>
    /// Story events as records, read by the letter-formatting layer.
    /// </summary>
    public List<StoryEvent>? StoryTrace { get; set; }

    /// <summary>The key every event of the current post shares — StoryTrace's GroupId.</summary>
    internal int StoryGroup { get; set; }

    private int _storyGroups;

    internal int NextStoryGroup() => ++_storyGroups;

    /// <summary>
    /// Records a story event. <c>live</c> is the set of sides that see it; it defaults to the sides
    /// that currently see the key, so callers pass the set taken before an ownership change.
    /// </summary>
    internal void StoryPost(int kind, GameObject key, long old, long now,
        GameObject? other = null, SideSet? live = null)
    {
        if (StoryTrace is null || !Ready) return;
        // A null live set is resolved here, after the change, so a caller posting an ownership
        // change must pass the set taken beforehand.
        StoryTrace.Add(new StoryEvent(Day, kind, key, (live ?? Combat.LiveSides(key)), old, now, other, StoryGroup));
    }

    internal List<(GameObject Loser, SideSet Winners, bool Mission)>? StrikeDestroys { get; set; }

    internal void Record(int kind, uint obj, long old, long now) => FactTrace?.Add(new Fact(Day, kind, obj, old, now));

    // ---- Updates ------------------------------------------------------------------------------

    /// <summary>
    /// The model's observers, keyed by side in side order.
    /// </summary>
    public SortedDictionary<Owner, Ai.Controller> Controllers { get; }

    // ---- The per-view update messages ----------------------------------------------------------

    internal List<(Owner Side, int Type, GameObject Object, GameObject? A, GameObject? B)> Messages { get; }

    /// <summary>Queues the message for every observing side that sees the object.</summary>
    internal void ViewMessage(int type, GameObject o, GameObject? a = null, GameObject? b = null)
    {
        // Nothing is queued before Ready or when no side observes, so setup changes never reach a
        // view.
        if (Controllers.Count == 0 || !Ready) return;
        foreach (Owner side in Controllers.Keys)
            if (Knowledge.IsLive(o, side)) Messages.Add((side, type, o, a, b));
    }

    /// <summary>
    /// Compares the object with the side's remembered view and queues a message for every value
    /// that differs.
    /// </summary>
    internal void ViewRefreshed(GameObject o, Owner side)
    {
        if (!Controllers.ContainsKey(side) || !Ready) return;
        Views.TryGetValue((o, side), out View? view);
        // With no remembered view, a contained object is compared against Staging, so the first
        // refresh reports a move out of staging.
        GameObject? parent = view?.Parent ?? (o.Container is null ? null : Staging);
        Post(o.Container != parent, 768, o.Container, parent);
        Post(o.Owner != (view?.Owner ?? Owner.Neutral), 256);
        Post(o.Usable != (view?.Usable ?? false), 257);
        Post(o.Created != (view?.Created ?? false), 258);
        Post(o.Completed != (view?.Completed ?? false), 259);
        // A destruction is posted only while the object still has a container, which becomes the
        // message's first argument.
        Post(o.Destroyed != (view?.Destroyed ?? false) && o.Container is not null, 770, o.Container);
        Post(o.Enroute != (view?.Enroute ?? false), 260);
        Post(o.Damaged != (view?.Damaged ?? false), 262);
        if (o is StarSystem s)
        {
            Post(s.Support != (view?.Support ?? 0), 320);
            Post(s.Populated != (view?.Populated ?? false), 329);
            Post(s.Explored != (view?.Explored ?? false), 330);
            Post(s.Uprising != (view?.Uprising ?? false), 331);
            // The system itself goes along only while it has never been controlled; when that
            // clears, the argument is null.
            Post(s.NeverBeenControlled != (view?.NeverBeenControlled ?? false), 332, s.NeverBeenControlled ? s : null);
            Post(s.Battle != (view?.Battle ?? false), 333);
            Post(s.Blockade != (view?.Blockade ?? false), 334);
        }
        if (o is ManufacturingManager manager) Post(manager.Orders.Count != (view?.QueueCount ?? 0), 352);
        if (o is Mission m)
        {
            Post(m.TaskStatus != (view?.TaskStatus ?? 0), 496);
            Post(m.CompletionStatus != (view?.CompletionStatus ?? 0), 497);
        }
        return;

        void Post(bool differs, int type, GameObject? a = null, GameObject? b = null)
        {
            if (differs) Messages.Add((side, type, o, a, b));
        }
    }

    // ---- Log ----------------------------------------------------------------------------------

    public List<GameMessage> Log { get; }

    // ---- Filtering ----------------------------------------------------------------------------

    public int FilterMode { get; set; }

    // ---- The save-file sections this model writes but does not act on ------------------------

    public List<SavedWindow> Windows { get; }

    /// <summary>Each system's distance list.</summary>
    public Dictionary<StarSystem, IReadOnlyList<StarSystem>> DistanceLists { get; }

    /// <summary>The non-system abode objects, created on first use.</summary>
    public Dictionary<uint, GameObject> Abodes { get; }

    /// <summary>
    /// Abodes are built lazily and cached: 0x98000440 belongs to the Alliance, 0x98000441 and
    /// 0x98000442 are neutral, and every other reference belongs to the Empire.
    /// </summary>
    public GameObject Abode(uint sdRef)
        => Abodes.TryGetValue(sdRef, out GameObject? a) ? a
             : Abodes[sdRef] = new GameObject(sdRef,
                 sdRef == 0x98000440u ? Owner.Alliance
                     : sdRef is 0x98000441u or 0x98000442u ? Owner.Neutral
                     : Owner.Empire,
                 SdRef.IndexOf(sdRef));

    /// <summary>Each side's remembered view of each object.</summary>
    public Dictionary<(GameObject Object, Owner Side), View> Views { get; }

    /// <summary>The victory set — see <see cref="VictoryStatus"/>.</summary>
    public VictoryStatus VictoryState { get; set; }

    public bool GameOver => VictoryState.GameOver;

    public Owner Winner => VictoryState.AllianceWins ? Owner.Alliance
        : VictoryState.EmpireWins ? Owner.Empire : Owner.Neutral;

    public StoryFlags StoryFlags { get; set; }

    private uint _nextId;

    public uint NextId() => _nextId++;

    /// <summary>
    /// Assigning this moves the shared counter, so later NextId calls carry on from the new value.
    /// </summary>
    internal uint IdCounter { get => _nextId; set => _nextId = value; }

    /// <summary>Burns identifiers that have no object here, so every later object keeps its
    /// number.</summary>
    public void SkipIds(int count) => _nextId += (uint)count;

    public T Register<T>(T o) where T : GameObject
    {
        // Every registered object lands in Created; facilities and fleets also join their own
        // lists so the typed queries see them.
        Created.Add(o);
        if (o is Facility f) Facilities.Add(f);
        if (o is Fleet fl) Fleets.Add(fl);
        return o;
    }

    /// <summary>
    /// First throws when no system has this type, so callers must pass a reference that exists.
    /// </summary>
    public StarSystem System(uint sdRef) => Systems.First(s => s.Type == sdRef);

    public IEnumerable<StarSystem> SystemsOf(Owner side) => Systems.Where(s => s.Owner == side);

    public IEnumerable<Fleet> FleetsOf(Owner side) => Fleets.Where(f => f.Owner == side);

    /// <summary>
    /// The record's maintenance cost for families 0x10 to 0x3F, otherwise 0 — the manufacturing
    /// menu's upkeep readout.
    /// </summary>
    public int MaintenanceCost(uint sdRef)
    {
        SdRecord? record = Definitions.Resolve(sdRef);
        // Families 0x10 to 0x3F qualify; 0x40 and above, or a record without the field, give 0.
        return record is not null && record.Has(SdField.MaintenanceCost) && Family.Of(sdRef) is >= 0x10 and < 0x40
            ? record.Get(SdField.MaintenanceCost)
            : 0;
    }

    /// <summary>
    /// The record's refined material cost — the column beside upkeep, same family gate.
    /// </summary>
    public int RefinedMaterialCost(uint sdRef)
    {
        SdRecord? record = Definitions.Resolve(sdRef);
        // The gate tests the maintenance field, not the refined field, so both costs read 0 for
        // the same records.
        return record is not null && record.Has(SdField.MaintenanceCost) && Family.Of(sdRef) is >= 0x10 and < 0x40
            ? record.Get(SdField.RefinedMaterialCost)
            : 0;
    }
}

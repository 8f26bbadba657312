/*
 * Builds one side's message feed for the shared game log. The constructor attaches to the game's
 * five event traces, creating any that are missing and remembering which ones it created. It then
 * takes a snapshot of what the side can see. Each Update expires old log entries, reads the new
 * trace entries, compares the side's current views with the snapshot, and gathers the resulting
 * messages in a pending list. It then retakes the snapshot, numbers the pending messages after the
 * log's highest id and appends them together. Static helpers work on the log outside a pass:
 * expiry, unread categories, listing, migrating old saves, direct posting and finding objects by
 * reference.
 */
using OpenSWR.Data.Dat;
using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Sim;

/// <summary>
/// One side's message feed. Each pass compares what the side saw on
/// the previous day with what it sees now, reads the event traces,
/// and writes one message for each difference.
/// </summary>
public sealed class Messages
{
    /// <summary>
    /// How long a message is kept before the feed forgets it.
    /// </summary>
    public const int Expiry = 300;

    /// <summary>
    /// The game whose log, traces, views and objects every pass reads; messages are written only to
    /// its Log.
    /// </summary>
    readonly GameState _game;
    readonly Owner _side;
    /// <summary>
    /// Turns a definition record's common header into display text. Name and Text both go through
    /// it, so every piece of object text in a message comes from this callback.
    /// </summary>
    readonly System.Func<SdCommon, string> _name;
    /// <summary>
    /// Maps an entry of a voice table to the value stored in a message's Voice. It is optional:
    /// when it is null, Tag and Say set no voice at all.
    /// </summary>
    readonly System.Func<int, int> _voice;

    /// <summary>
    /// Each flag is true when the constructor found that trace null and created it. The feed that
    /// created a trace clears it after reading and resets its cursor to 0. Any other feed only
    /// advances its cursor.
    /// </summary>
    readonly bool _ownsTrace;
    readonly bool _ownsStrikes;
    readonly bool _ownsInformants;
    readonly bool _ownsResources;
    readonly bool _ownsStory;

    /// <summary>
    /// Read cursors: the index of the next unread entry in each trace, set at construction to the
    /// trace's length at that moment.
    /// </summary>
    int _fact;
    int _strike;
    int _informant;
    int _resource;
    int _story;
    /// <summary>
    /// Flags from the last snapshot. Differences and StoryAndForce compare them with the current
    /// game to find false-to-true transitions.
    /// </summary>
    bool _emperor;
    bool _recruitment;
    VictoryStatus _victory;

    /// <summary>
    /// Type codes of the major characters, compared directly with GameObject.Type by the code,
    /// column and voice switches below.
    /// </summary>
    const uint Mothma = 805306944u;
    const uint Leia = 822084161u;
    const uint Luke = 838861378u;
    const uint Han = 855638595u;
    const uint Emperor = 872415872u;
    const uint Vader = 889193089u;

    /// <summary>
    /// Field index passed to SdFields.Get to read a research record's level, which Differences
    /// compares with the side's research order.
    /// </summary>
    const SdField ResearchLevel = (SdField)40;

    /// <summary>
    /// Snapshot state. Snapshot replaces each dictionary and array as a whole, and Differences,
    /// NearUprising, Smuggling and EnemyMissions read them as "what the side saw at the end of the
    /// previous pass".
    /// </summary>
    Dictionary<StarSystem, Seen> _systems = new();
    int[] _research = [];
    bool[] _exhausted = [];
    Dictionary<Character, (Owner, bool, int)> _characters = new();
    Dictionary<ManufacturingManager, (int, Owner, int)> _queues = new();
    Dictionary<Mission, int> _missionViews = new();
    Dictionary<StarSystem, int> _surplus = new();
    /// <summary>
    /// Holds null for a system this side has never seen live; otherwise it holds the last percent
    /// seen while live, carried forward through passes where the system is not live.
    /// </summary>
    Dictionary<StarSystem, int?> _smuggling = new();
    Dictionary<GameObject, bool> _damaged = new();
    /// <summary>
    /// Messages built during the current pass. They get no id and stay out of the log until the end
    /// of Update.
    /// </summary>
    readonly List<GameMessage> _added = new();

    /// <summary>
    /// Maps the scene numbers that Event stores as a message's Subject (111, 114, 115, 116) to
    /// movie file names.
    /// </summary>
    public static readonly IReadOnlyDictionary<uint, string> EventMovies =
        new Dictionary<uint, string>
        {
            [111u] = "MDATA.101",
            [116u] = "MDATA.103",
            [115u] = "MDATA.102",
            [114u] = "MDATA.104",
        };

    /// <summary>
    /// True only for captured characters. Strikes uses it to move prisoners out of the ordinary
    /// content and fleet lists into lists 4 and 5.
    /// </summary>
    internal static bool any(GameObject o) => o is Character c && c.Captured;

    /// <summary>
    /// Indexed by research slot 0 to 2, the same index as _exhausted and ResearchExhausted.
    /// </summary>
    static readonly int[] ExhaustedBody = [29209, 29211, 29210];

    /// <summary>
    /// Every voice table has seven columns in the order Column returns: Mothma, Leia, Luke before
    /// Dagobah, Luke after Dagobah, Han, Emperor, Vader.
    /// </summary>
    static readonly int[] ArriveVoices = [240, 220, 200, 210, 230, 260, 250];
    static readonly int[] EscapedVoices = [246, 226, 206, 216, 236, 266, 256];
    static readonly int[] FailedVoices = [243, 223, 203, 213, 233, 263, 253];
    static readonly int[] SuccessVoices = [242, 222, 202, 212, 232, 262, 252];
    static readonly int[] HealedVoices = [247, 227, 207, 217, 237, 267, 257];

    /// <summary>
    /// Setting each cursor to the trace's current count means entries already in a trace are never
    /// reported by this feed. The closing Snapshot makes the first Update compare against the state
    /// at construction.
    /// </summary>
    public Messages(GameState game, Owner side, System.Func<SdCommon, string> name,
        System.Func<int, int> voice = null)
    {
        _game = game; _side = side; _name = name; _voice = voice;
        _ownsTrace = game.FactTrace == null;
        game.FactTrace ??= [];
        _fact = game.FactTrace.Count;
        _ownsStrikes = game.StrikeTrace == null;
        game.StrikeTrace ??= [];
        _strike = game.StrikeTrace.Count;
        _ownsInformants = game.InformantTrace == null;
        game.InformantTrace ??= [];
        _informant = game.InformantTrace.Count;
        _ownsResources = game.ResourceTrace == null;
        game.ResourceTrace ??= [];
        _resource = game.ResourceTrace.Count;
        _ownsStory = game.StoryTrace == null;
        game.StoryTrace ??= [];
        _story = game.StoryTrace.Count;
        Snapshot();
    }

    /// <summary>
    /// Alliance is opposed by Empire; any other side, Empire included, gets Alliance as its enemy.
    /// </summary>
    Owner Enemy => _side == Owner.Alliance ? Owner.Empire : Owner.Alliance;

    /// <summary>
    /// Called at construction and at the end of each Update, after all comparisons, so the next
    /// pass compares against the state at the end of this one.
    /// </summary>
    void Snapshot()
    {
        // A side view of every system, used for changes of ownership, destruction, uprising and
        // blockade.
        _systems = _game.Systems.ToDictionary(s => s, s => Knowledge.See(_game, s, _side));
        var side = _game.Sides[_side];
        _research = side.ResearchOrder.ToArray();
        _exhausted = side.ResearchExhausted.ToArray();
        _recruitment = side.RecruitmentDone;
        _victory = _game.VictoryState;
        // Only placed characters are recorded. A character placed after this snapshot is skipped
        // by the character loop in Differences until the next snapshot includes it.
        _characters = _game.Characters.Where(c => c.Placed)
                           .ToDictionary(c => c, c => (c.Owner, c.Captured, c.Injury));
        // For each manufacturing manager this records its queue count as this side sees it, its
        // system's owner and its real order count. All three feed the "queue ran out" test in
        // Differences.
        _queues = _game.Systems.SelectMany(s => s.Managers).OfType<ManufacturingManager>()
                       .ToDictionary(m => m, m => (Knowledge.QueueCount(_game, m, _side),
                                                   m.System.Owner, m.Orders.Count));
        // Views are keyed by (object, side); only this side's views of missions are kept, as
        // completion status, for EnemyMissions to detect changes.
        _missionViews = _game.Views.Where(e => e.Key.Item2 == _side && e.Key.Item1 is Mission)
                                   .ToDictionary(e => (Mission)e.Key.Item1, e => e.Value.CompletionStatus);
        // Only systems live for this side get an entry, and NearUprising posts nothing for a
        // system without one.
        _surplus = _game.Systems.Where(s => Knowledge.IsLive(s, _side))
                        .ToDictionary(s => s, s => s.GarrisonSurplus);
        // The whole dictionary is built before it is assigned, so the lambda still reads the
        // previous _smuggling. A live system takes its current percent. A system that is not live
        // keeps its old value, or null if it never had one. Example: live at 5, then not live:
        // stays 5.
        _smuggling = _game.Systems.ToDictionary(s => s,
            s => Knowledge.IsLive(s, _side) ? (int?)s.SmugglingPercent : _smuggling.GetValueOrDefault(s));
        // Whether each repairable object is damaged as this side sees it. Repaired fires only on a
        // change from true here to false now.
        _damaged = _game.Created.Where(Repairable)
                        .ToDictionary(o => o, o => ViewDamaged(o));
        _emperor = _game.EmperorAtCoruscant;
    }

    /// <summary>
    /// True when the side sees the object live or holds a stored view of it.
    /// </summary>
    bool HasView(GameObject o) => Knowledge.IsLive(o, _side) || _game.Views.ContainsKey((o, _side));

    /// <summary>
    /// Uses the real flag for a live object and the stored view's flag otherwise. It is false when
    /// there is no view at all.
    /// </summary>
    bool ViewDamaged(GameObject o) => Knowledge.IsLive(o, _side) ? o.Damaged
        : _game.Views.TryGetValue((o, _side), out var v) && v.Damaged;

    /// <summary>
    /// Only objects that are not destroyed and whose family lies in 20 to 31 are tracked for
    /// repair.
    /// </summary>
    static bool Repairable(GameObject o) => !o.Destroyed && Family.Of(o.Type) is >= 20 and < 32;

    // ---- expiry -------------------------------------------------
    public static void Expire(GameState game) =>
        game.Log.RemoveAll(m => m.Day + Expiry < game.Day);

    /// <summary>
    /// Which categories carry an unread message.
    /// </summary>
    public static System.Collections.Generic.HashSet<int> LitCategories(GameState game)
    {
        // The result holds each category once, however many unread messages share it.
        var set = new System.Collections.Generic.HashSet<int>();
        // Only messages still flagged New count as unread.
        foreach (var c in game.Log.Where(m => m.New).Select(m => m.Category)) set.Add(c);
        return set;
    }

    /// <summary>
    /// Clears the new flag on every message of a category; 0 means
    /// every category.
    /// </summary>
    public static void ClearNew(GameState game, int tab)
    {
        // A tab of 0 matches every message, so ClearNew(game, 0) marks the whole log read.
        foreach (var m in game.Log.Where(m => tab == 0 || m.Category == tab)) m.New = false;
    }

    /// <summary>
    /// Every message a tab lists, newest first.
    /// </summary>
    public static List<GameMessage> List(GameState game, int tab) =>
        [.. game.Log.Where(m => m.Listed(tab)).OrderByDescending(m => m.Id)];

    /// <summary>
    /// Stamp a game saved before messages had identities, folding the
    /// old tab categories into their folders.
    /// </summary>
    public static void Migrate(GameState game)
    {
        // Numbering continues after the highest id in the log, counting messages that already have
        // one. Example: ids 0, 5, 0 give the two zeros 6 and 7, in log order. A log of only zeros
        // starts at 1.
        int next = game.Log.Count == 0 ? 1 : game.Log.Max(m => m.Id) + 1;
        foreach (var m in game.Log.Where(m => m.Id == 0))
        {
            m.Id = next++;
            // Old tab categories 121 to 130 are folded into folder categories by
            // MessageCategory.OfTab, and only for messages being given an id here.
            if (m.Category is >= 121 and <= 130) m.Category = MessageCategory.OfTab(m.Category);
            // A kind of 0 becomes 3, the kind most builders in this class use.
            if (m.Kind == 0) m.Kind = 3;
        }
        // Entries in category 512 with type 0 get the type and kind that Advice now posts (42 and
        // 8). The test does not depend on the entry's id.
        foreach (var m in game.Log.Where(m => m.Category == 512 && m.Type == 0))
        {
            m.Type = 42;
            m.Kind = 8;
        }
        // Runs over the whole log, not only the messages given an id above.
        foreach (var m in game.Log.Where(m => m.Type == 15)) m.Kind = 3;
    }

    /// <summary>
    /// Add one message, giving it its identity. Returns it.
    /// </summary>
    public static GameMessage Post(GameState game, GameMessage m)
    {
        // The id is one above the log's current maximum, found by a full scan. A message posted
        // here between passes therefore sits before the ids the next Update assigns.
        m.Id = game.Log.Count == 0 ? 1 : game.Log.Max(x => x.Id) + 1;
        game.Log.Add(m);
        return m;
    }

    /// <summary>
    /// Posts the advisor's <paramref name="n"/>th piece of advice for a side.
    /// </summary>
    public static GameMessage Advice(GameState game, Owner side, int n)
    {
        // Each side has its own base row, and each piece of advice takes three rows: the title is
        // at rows + 1 and the body at rows + 2.
        bool alliance = side == Owner.Alliance;
        // Example: Alliance, n = 2 gives rows 24582, so the title is 24583 and the body 24584.
        int rows = (alliance ? 24576 : 26624) + 3 * n;
        return Post(game, new()
        {
            Day = game.Day, Type = 42,
            Category = 512, Kind = 8,
            Title = new(rows + 1, []),
            Body = [new(rows + 2, [])],
            Picture = alliance ? 1071 : 1072,
            Sound = alliance ? 1121 : 1122,
            AdvisorCode = 42,
            New = true,
        });
    }

    /// <summary>
    /// Resolve an identity to the object that now answers to it.
    /// Null for an identity of 0 or one nothing answers to.
    /// </summary>
    public static GameObject Find(GameState game, uint key) =>
        key == 0 ? null : game.Systems.Cast<GameObject>()
            .Concat(game.Characters).Concat(game.Created).Concat(game.Missions)
            .FirstOrDefault(o => o.Ref == key);

    // ---- builders -------------------------------------------------

    GameMessage Add(int day, int type, int category, int kind, MessageText title,
        IEnumerable<MessageText> body, GameObject subject = null, int picture = 0, int sound = 0)
    {
        // Every built message starts unread. Its subject is stored as the object's Ref, or 0 when
        // there is no subject, and the body sequence is copied into a list.
        var m = new GameMessage
        {
            Day = day, Type = type, Category = category, Kind = kind,
            Title = title, Body = body.ToList(), Subject = subject?.Ref ?? 0,
            Picture = picture, Sound = sound, New = true,
        };
        // Adding to the pending list and not to the log is what lets Update give a whole pass
        // consecutive ids.
        _added.Add(m);
        return m;
    }

    /// <summary>
    /// Shorthand that pairs a text id with its arguments.
    /// </summary>
    static MessageText T(int template, params MessageArg[] args) => new(template, args);

    /// <summary>
    /// The picture of an object's record, or 0 when it has none.
    /// </summary>
    public static int Picture(GameState game, GameObject o) =>
        o != null && game.Definitions.Resolve(o.Type) is { } r && r.Common.StringModule != 240
            ? r.Common.StringNumber + 4096
            : 0;

    /// <summary>
    /// The instance form of Picture, bound to this feed's game.
    /// </summary>
    int Pic(GameObject o) => Picture(_game, o);

    /// <summary>
    /// Sets the overlay and returns the same message, so it can wrap a Tag(Add(...)) chain.
    /// </summary>
    static GameMessage Over(GameMessage m, int overlay) { m.Overlay = overlay; return m; }

    /// <summary>
    /// Advisor code for a major character. Every other object, null included, gets 21, because a
    /// null Type falls to the discard arm.
    /// </summary>
    static int Code(GameObject o) => o?.Type switch
    {
        Mothma => 23,
        Leia => 24,
        Luke => 22,
        Han => 25,
        Emperor => 26,
        Vader => 27,
        _ => 21,
    };
    /// <summary>
    /// Advisor code for a captured major character, with 21 for anyone else; c must not be null.
    /// </summary>
    static int CapturedCode(GameObject c) => c.Type switch
    {
        Luke => 30, Mothma => 31, Leia => 32,
        Han => 33, Emperor => 34, Vader => 35,
        _ => 21,
    };
    /// <summary>
    /// Advisor code for an escaped character. Leia and Han reuse their ordinary codes, and anyone
    /// who is not a major character gets 36.
    /// </summary>
    static int EscapedCode(GameObject c) => c.Type switch
    {
        Mothma => 38, Luke => 37,
        Emperor => 39, Vader => 40,
        Leia => 24, Han => 25, _ => 36,
    };
    /// <summary>
    /// The column of a voice table that belongs to the speaker, or -1.
    /// </summary>
    static int Column(GameObject o) => o?.Type switch
    {
        Mothma => 0,
        Leia => 1,
        Luke when o is Character k => k.DagobahCompleted ? 3 : 2,
        Han => 4,
        Emperor => 5,
        Vader => 6,
        _ => -1,
    };

    /// <summary>Sets a message's advisor code and, when a voice table
    /// is given, the voice of whoever the message is about.</summary>
    GameMessage Tag(GameMessage m, int code, GameObject who = null, int[] voices = null)
    {
        // The advisor code is always set; the voice is optional.
        m.AdvisorCode = code;
        // A voice needs both a table and the voice callback. When Column returns -1 for a speaker
        // who is not a major character, Voice is left unset.
        if (voices is not null && _voice is not null)
        {
            int col = Column(who);
            if (col >= 0) m.Voice = _voice(voices[col]);
        }
        return m;
    }

    /// <summary>
    /// Which acknowledgement a major character gives an order aimed at
    /// exactly one object, or 0.
    /// </summary>
    public static int Acknowledgement(Command c)
    {
        // Only orders with exactly one target can get an acknowledgement.
        if (c.Targets.Count != 1) return 0;
        var o = c.Targets[0].Item1;
        // Order types 513 and 576 are the ones that make a major character (family 48 to 55)
        // acknowledge being moved.
        bool commandable = c.Type is 513 or 576;
        if (commandable && Family.Of(o.Type) is >= 48 and < 56)
            return o.Type switch
            {
                Mothma => 241,
                Leia => 221,
                Luke => 201,
                Han => 231,
                Emperor => 261,
                Vader => 251,
                _ => 0,
            };
        // For a type 592 order on a mission, the mission's leader gives the acknowledgement. A
        // mission without a leader gives 0.
        if (c.Type == 592 && o is Mission m && m.Leader is { } leader)
            return leader.Type switch
            {
                Mothma => 245,
                Leia => 225,
                Luke => 205,
                Han => 235,
                Emperor => 265,
                Vader => 251 + 4,
                _ => 0,
            };
        return 0;
    }

    /// <summary>
    /// Whether an order sends Luke, before his Dagobah training, to
    /// the one system at table position 249.
    /// </summary>
    public static bool DagobahFirst(Command c)
    {
        // Only the same order types as in Acknowledgement qualify, and only when they have a
        // single target.
        if (c.Type is not (513 or 576)) return false;
        if (c.Targets.Count != 1) return false;
        var o = c.Targets[0].Item1;
        if (o is Character { Type: Luke, DagobahCompleted: false })
        {
            // ArgRef is the order's destination. It counts only when it is a family 144 to 151
            // record whose table index is 249.
            var a = c.ArgRef;
            if (a is not null && Family.Of(a.Type) is >= 144 and < 152)
                return SdRef.IndexOf(a.Type) == 249;
        }
        return false;
    }

    // ---- the difference walk ------------------------------------

    /// <summary>
    /// Read the traces, compare against the snapshot, emit, and take
    /// a new snapshot. Returns the messages this pass added.
    /// </summary>
    public System.Collections.Generic.List<GameMessage> Update()
    {
        // The pending list is emptied first, so the list returned describes only this pass.
        _added.Clear();
        // Expiry runs before anything is added, so this pass's messages cannot be removed straight
        // away.
        Expire(_game);

        // The structured fact trace is read first; Facts posts deployments, arrivals, losses and
        // mission reports from it.
        Facts();

        // Differences compares against the old snapshot and must run before Snapshot below, or it
        // would find no changes.
        Differences();
        Strikes();
        Informants();
        Resources();
        StoryAndForce();

        // The new snapshot is taken after every reader has used the old one.
        Snapshot();

        // Identities continue the log's sweep, and the whole pass's
        // additions land at once.
        int next = _game.Log.Count == 0 ? 1 : _game.Log.Max(m => m.Id) + 1;
        // Example: with a highest log id of 40 and three pending messages, they get 41, 42 and 43,
        // in the order they were built.
        foreach (var m in _added) m.Id = next++;
        _game.Log.AddRange(_added);
        // Returns a copy, so clearing _added on the next pass leaves the caller's list intact.
        return [.. _added];
    }

    // ---- the structured events -----------------------------------

    void Facts()
    {
        // The trace object is fetched once; if this feed owns it, it is cleared after the loop.
        var trace = _game.FactTrace;
        // Maps each Ref to its object. When refs repeat, the first in the order created objects,
        // characters, systems, missions wins.
        var objects = _game.Created.Concat(_game.Characters)
            .Concat(_game.Systems).Concat(_game.Missions).GroupBy(o => o.Ref)
            .ToDictionary(g => g.Key, g => g.First());

        // Deployments, arrivals and losses are collected as (day, object) pairs and grouped into
        // combined messages after the loop. Mission reports and endings are posted at once.
        var deployed = new System.Collections.Generic.List<(int, GameObject)>();
        var arrived = new System.Collections.Generic.List<(int, GameObject)>();
        var lost = new System.Collections.Generic.List<(int, GameObject)>();

        // Reads from the cursor to the end, so entries appended since the last pass are handled
        // exactly once by this feed.
        while (_fact < trace.Count)
        {
            var f = trace[_fact];
            // An entry whose object cannot be found is consumed without a message.
            if (objects.TryGetValue(f.Object, out var o))
            {
                switch (f.Kind)
                {
                    // Deployment: an entry with New = 1 for one of this side's non-character units
                    // in families 16 to 47.
                    case 776:
                        if (f.New == 1 && o.Owner == _side && o is not Character
                            && Family.Of(o.Type) is >= 16 and < 48)
                            deployed.Add((f.Day, o));
                        break;
                    // Arrival: an entry with New = 0 for a living unit of this side. Agents whose
                    // mission kind lies outside 64 to 79 are left out.
                    case 774:
                        if (f.New == 0 && o.Owner == _side && !o.Destroyed
                            && !(o is Agent { Mission: { } role } && (role.Kind is < 64 or >= 80)))
                            arrived.Add((f.Day, o));
                        break;
                    // Loss: a destroyed unit in families 16 to 63, either this side's own or a
                    // Death Star destroyed for reason 6.
                    case 768:
                        if (f.New == 0 && o.Destroyed
                            && (o.Owner == _side || o.DestroyedReason == 6 && DeathStar.IsDeathStar(o.Type))
                            && Family.Of(o.Type) is >= 16 and < 64)
                            lost.Add((f.Day, o));
                        break;
                    // Mission report: New carries the status. Kind 106 with status 3 is not
                    // reported, and neither are kinds 64 to 79.
                    case 96:
                        if (f.New != 0 && o is Mission report && report.Owner == _side && !report.Destroyed
                            && (report.Kind is < 64 or >= 80) && (report.Kind != 106 || f.New != 3))
                            MissionReport(f.Day, report, (int)f.New);
                        break;
                    // Mission end: only missions whose TaskStatus is 0 are reported here.
                    case 100:
                        if (f.New != 0 && o is Mission ended && ended.Owner == _side
                            && (ended.Kind is < 64 or >= 80) && ended.TaskStatus == 0)
                            MissionEnded(f.Day, ended, (int)f.New);
                        break;
                }
            }
            // The cursor advances for every entry, whether or not it made a message.
            _fact++;
        }
        // Only the trace's creator clears it, rewinding its cursor to match.
        if (_ownsTrace) { trace.Clear(); _fact = 0; }

        // The grouped messages are posted after the trace has been fully read, so all units of one
        // day end up in one group.
        Deployed(deployed);
        Arrived(arrived);
        Lost(lost);
    }

    string Name(GameObject o) => o switch
    {
        null => "?",
        StarSystem s => _name(s.Definition.Common),
        Character c => _name(c.Definition.Common),
        Fleet f => $"{(_game.Definitions.Resolve(Refs.Fleet) is { } r ? _name(r.Common) : "Fleet")} {f.Id:X}",
        Mission m => _name(m.Record.Common),
        _ => _game.Definitions.Resolve(o.Type) is { } d ? _name(d.Common) : $"{o.Type:X8}",
    };

    /// <summary>
    /// Where the unit is.
    /// </summary>
    GameObject Where(GameObject o) => Missions.Location(o);

    /// <summary>
    /// Deployment messages all have type 14, category 8, kind 3 and advisor code 3; only the texts,
    /// subject, picture and sound change.
    /// </summary>
    void Deployed(List<(int, GameObject)> units)
    {
        // Units are grouped by day and by builder key, or by their location when they have no
        // builder key. Each group yields one message.
        foreach (var group in units.GroupBy(u => (u.Item1, u.Item2.BuilderKey ?? Where(u.Item2))))
        {
            // The first unit of a group supplies the family, picture and location for the whole
            // group.
            var list = group.Select(u => u.Item2).ToList();
            var first = list[0];
            var at = Where(first);
            uint family = Family.Of(first.Type);
            int picture = Pic(first);
            int day = group.Key.Item1;
            // Several units give one list message about the location, with one line per unit. A
            // single unit gets a family-specific message about itself instead.
            if (list.Count > 1)
                Tag(Add(day, 14, 8, 3, T(28808, Name(first), Name(at)),
                    [T(28809, "", Name(at)), .. list.Select(u => T(28799, Name(u)))],
                    at, picture), 3);
            else if (family is >= 28 and < 32)
                Tag(Add(day, 14, 8, 3, T(28810, Name(first), Name(at)),
                    [T(28811, Name(first), Name(at))],
                    first, picture, _side == Owner.Alliance ? 1111 : 1112), 3);
            else if (family is >= 24 and < 28)
                Tag(Add(day, 14, 8, 3, T(28814, Name(first), Name(at)),
                    [T(28815, Name(first), Name(at))], first, picture), 3);
            else if (family is >= 20 and < 24)
                Tag(Add(day, 14, 8, 3, T(28806, Name(first), Name(at)),
                    [T(28807, Name(first), Name(at))], first, picture), 3);
            else
                Tag(Add(day, 14, 8, 3, T(28812, Name(first), Name(at)),
                    [T(28813, Name(first), Name(at))], first, picture), 3);
        }
    }

    /// <summary>
    /// Arrival messages use the side's offset to pick the Alliance or Empire picture: 1018 + 0 or
    /// 1018 + 1, and likewise for 1020.
    /// </summary>
    void Arrived(List<(int, GameObject)> units)
    {
        // Grouping is by day and current location. A null location still forms a group, and Name
        // shows it as "?".
        foreach (var group in units.GroupBy(u => (u.Item1, Where(u.Item2))))
        {
            var (day, at) = group.Key;
            var items = group.Select(u => u.Item2);
            // Arrivals at a non-system, or at a system with a battle pending, post no fleet, ship,
            // special or other-unit messages. Agent messages below are posted either way.
            bool valid = at is StarSystem system && !system.BattlePending;
            int offset = _side == Owner.Alliance ? 0 : 1;

            // Each arriving fleet gets its own message.
            if (valid)
                foreach (var fleet in items.OfType<Fleet>())
                    Tag(Add(day, 13, 128, 3, T(28792, Name(fleet), Name(at)),
                        [T(28793, Name(fleet), Name(at))], fleet, 1018 + offset, 1114), 5);

            // Ships in families 20 to 27 share one list message headed by the first ship.
            var ships = items.Where(u => valid && Family.Of(u.Type) is >= 20 and < 28).ToList();
            if (ships.Count > 0)
                Tag(Add(day, 13, 128, 3, T(28790, Name(ships[0]), Name(at)),
                    [T(28791, Name(ships[0]), Name(at)), .. ships.Select(u => T(28798, Name(u)))],
                    at, 1018 + offset, 1114), 5);

            // Only the Alliance is told about units in families 32 and 33.
            if (valid && _side == Owner.Alliance)
                foreach (var o in items.Where(u => Family.Of(u.Type) is >= 32 and < 34))
                    Tag(Add(day, 13, 64, 3, T(28796, Name(o), Name(at)),
                        [T(28797, Name(o), Name(at))], o, 1022, 1117), 6);

            // A lone agent gets a personal message with its arrival voice. Several agents share
            // one list message, with the first agent's code and no voice. In both cases the lead
            // agent's picture is the overlay.
            var agents = items.OfType<Agent>().ToList();
            int picture = _side == Owner.Alliance ? 1042 : 1043;
            int sound = _side == Owner.Alliance ? 1148 : 1149;
            var lead = agents.FirstOrDefault();
            int overlay = lead != null ? Pic(lead) : 0;
            if (agents.Count == 1)
                Over(Tag(Add(day, 20, 16, 3, T(28865, Name(agents[0]), Name(at)),
                    [T(28869, Name(agents[0]), Name(at))], agents[0], picture, sound),
                    Code(agents[0]), agents[0], ArriveVoices), overlay);
            else if (agents.Count > 1)
                Over(Tag(Add(day, 20, 16, 3, T(28864, "", Name(at)),
                    [T(28867, "", Name(at)), .. agents.Select(a => T(28866, Name(a)))],
                    at, picture, sound), Code(agents[0])), overlay);

            // Anything left over is every unit that is not a fleet, not an agent and outside the
            // family ranges handled above. Its category comes from its first member.
            var rest = items.Where(u => valid && u is not (Fleet or Agent)
                && Family.Of(u.Type) is not ((>= 20 and < 28) or (>= 32 and < 34) or (>= 48 and < 64))).ToList();
            // A facility shows its own picture; every other leftover unit shows the side's generic
            // picture.
            if (rest.Count > 0)
                Tag(Add(day, 13, UnitCategory(rest[0]), 3, T(28794, Name(rest[0]), Name(at)),
                    [T(28795, Name(rest[0]), Name(at)), .. rest.Select(u => T(28798, Name(u)))],
                    at, Family.IsFacility(rest[0].Type) ? Pic(rest[0]) : 1020 + offset,
                    _side == Owner.Alliance ? 1115 : 1116), 6);
        }
    }

    /// <summary>
    /// Example: family 30 gives 64 when the unit sits directly in a star system and 128 otherwise.
    /// Families 34 to 39 give 64, 40 to 47 give 8, and all others give 128.
    /// </summary>
    static int UnitCategory(GameObject u) => Family.Of(u.Type) switch
    {
        >= 34 and < 40 => 64,
        >= 40 and < 48 => 8,
        (>= 16 and < 20) or (>= 28 and < 32) => u.Container is StarSystem ? 64 : 128,
        _ => 128,
    };

    /// <summary>
    /// Losses are grouped by day, place and reason, and each reason has its own message form.
    /// Reasons not listed post nothing.
    /// </summary>
    void Lost(List<(int, GameObject)> units)
    {
        // Where may return null for a destroyed unit, so the container is used as the place
        // instead.
        foreach (var group in units.GroupBy(u => (u.Item1, Where(u.Item2) ?? u.Item2.Container, u.Item2.DestroyedReason)))
        {
            var list = group.Select(u => u.Item2).ToList();
            var (day, at, reason) = group.Key;
            switch (reason)
            {
                // Reason 21 gives one list of all the lost units at the place.
                case 21:
                    Tag(Add(day, 12, 8, 3, T(28800),
                        [T(28801, "", "", Name(at)), .. list.Select(u => T(28802, Name(u)))],
                        at, 1013, 1110), 12);
                    break;
                case 6:
                    // When the group holds a Death Star, an Event with scene 114 is posted for
                    // each Death Star. No ordinary loss message follows, even for other units in
                    // the group.
                    if (list.Any(u => DeathStar.IsDeathStar(u.Type)))
                    {
                        foreach (var star in list.Where(u => DeathStar.IsDeathStar(u.Type)))
                            Event(day, 35, 16, 114, T(29117), T(29118, Name(at)));
                        break;
                    }
                    // The group can also hold units of the other side only through the Death Star
                    // test, so this message needs at least one of this side's own units.
                    if (list.Any(u => u.Owner == _side))
                        Add(day, 34, 256, 3, T(28803, "", "", Name(at)),
                            [T(28804, "", "", Name(at)), .. list.Select(u => T(28805, Name(u)))],
                            at, 1013, 1110);
                    break;
                // Reason 7 gives each unit its own kind 8 message without an advisor code.
                case 7:
                    foreach (var unit in list)
                        Add(day, 43, 16, 8, T(29192, Name(unit)),
                            [T(29193, Name(unit), "", Name(at))], at, 1070, 1140);
                    break;
                case 13:
                    Tag(Add(day, 19, 256, 3, T(28840),
                        [T(28841, "", Name(at)), .. list.Select(u => T(28842, Name(u)))],
                        at, _side == Owner.Alliance ? 1031 : 1030, _side == Owner.Alliance ? 1120 : 1119), 16);
                    break;
                // Reason 4 posts only when every unit in the group is a facility, one message per
                // facility.
                case 4:
                    if (list.All(u => Family.IsFacility(u.Type)))
                        foreach (var unit in list)
                            Tag(Add(day, 16, 8, 3, T(28848), [T(28849, Name(unit), Name(at))], at), 3);
                    break;
            }
        }
    }

    /// <summary>
    /// Event messages have kind 6 and carry a scene number as their Subject, which EventMovies maps
    /// to a movie. They start neither New nor Read.
    /// </summary>
    void Event(int day, int type, int category, uint scene, MessageText title, MessageText body)
    {
        // Add stores 0 as the subject because none is given; the scene number replaces it on the
        // next line.
        var m = Add(day, type, category, 6, title, [body]);
        m.Subject = scene;
        m.New = false;
        m.Read = false;
    }

    /// <summary>
    /// The report is about this side's own people when the chosen reporter is a character.
    /// </summary>
    bool Mine(Mission m) => Reporter(m) is Character;

    /// <summary>
    /// The reporter is the leader, then the first team member, then the reported leader, then the
    /// reported member. The result is null when the mission has none of these.
    /// </summary>
    Agent Reporter(Mission m) => m.Leader ?? m.Team.FirstOrDefault() ?? m.ReportLeader ?? m.ReportMember;

    void MissionReport(int day, Mission m, int status)
    {
        // Status 3 counts as success; every other nonzero status is a failure.
        bool success = status == 3;
        bool mine = Mine(m);
        string reporter = Name(Reporter(m));
        // The place is the mission's target system, or else the objective's system. It may be
        // null, which Name shows as "?".
        var system = m.TargetLocation as StarSystem ?? m.Objective?.System;
        string place = Name(system);
        string objective = Name(m.Objective);
        MessageText title;
        var body = new List<MessageText>();
        // Each handled kind picks a title and first body line for "our reporter" or "someone". Any
        // kind not listed posts nothing.
        switch (m.Kind)
        {
            case 81:
                title = mine ? T(28880, reporter) : T(28884);
                body.Add(mine ? T(success ? 28881 : 28882, "", place) : T(success ? 28885 : 28886, place));
                // A populated target adds a line about support. Example: support 70 gives 28889,
                // support 30 gives 28888, and anything from 40 to 60 gives 28890.
                if (m.Objective is StarSystem planet && planet.Populated)
                    body.Add(T(planet.Support > 60 ? 28889 : planet.Support < 40 ? 28888 : 28890));
                break;
            case 82:
                title = mine ? T(28936, reporter) : T(28939);
                body.Add(mine ? T(success ? 28937 : 28938, "", place) : T(success ? 28940 : 28941, place));
                break;
            case 83:
                title = mine ? T(28960, reporter) : T(28964, "", Name(m));
                // The outcome offsets the body id. Failure gives 2, success with levels gained
                // gives 1, and plain success gives 0. Example: success with levels gained gives
                // 28962.
                int outcome = !success ? 2 : m.LevelsGained > 0 ? 1 : 0;
                body.Add(mine ? T(28961 + outcome, "", place, Name(m)) : T(28965 + outcome, place, Name(m)));
                break;
            case 84:
                title = T(28904);
                body.Add(T(success ? 28905 : 28906, place));
                break;
            case 85:
                title = mine ? T(28952, reporter) : T(28955, reporter, "", Name(m.Recruited));
                body.Add(T(success ? 28953 : 28954, reporter, place, Name(m.Recruited)));
                break;
            case 86:
                title = mine ? T(28928, reporter) : T(28931);
                body.Add(mine ? T(success ? 28929 : 28930, "", place) : T(success ? 28932 : 28933, place));
                break;
            case 87:
                title = mine ? T(28944, reporter) : T(28947);
                body.Add(mine ? T(success ? 28945 : 28946, "", place) : T(success ? 28948 : 28949, place));
                break;
            case 88:
                title = mine ? T(29120, reporter) : T(29123);
                body.Add(mine ? T(success ? 29121 : 29122, "", place) : T(success ? 29124 : 29125, place));
                break;
            case 97:
                title = mine ? T(28976, reporter) : T(28979);
                body.Add(mine ? T(success ? 28977 : 28978, "", place, objective)
                              : T(success ? 28980 : 28981, place, objective));
                break;
            case 98:
            {
                title = mine ? T(28912, reporter) : T(28915);
                // When the objective has been destroyed, the destroyed text is used whatever the
                // status.
                bool destroyed = m.Objective is { Destroyed: true };
                body.Add(mine ? T(destroyed ? 28918 : success ? 28913 : 28914, "", place, objective)
                              : T(destroyed ? 28919 : success ? 28916 : 28917, place, objective));
                break;
            }
            case 99:
            {
                title = mine ? T(28920, reporter) : T(28923);
                bool destroyed = m.Objective is { Destroyed: true };
                body.Add(mine ? T(destroyed ? 28921 : 28922, "", place, objective)
                              : T(destroyed ? 28924 : success ? 28926 : 28925, place, objective));
                break;
            }
            // Kinds 105 and 106 share one form; a second line tells whether the objective is now
            // destroyed.
            case 105:
            case 106:
                title = mine ? T(28896, reporter) : T(28897);
                body.Add(mine ? T(28899, "", place, objective) : T(28898, place, objective));
                body.Add(T(m.Objective is { Destroyed: true } ? 28900 : 28901));
                break;
            default:
                return;
        }

        // Kinds 81, 83, 86 and 87 get a follow-up line and kind 5 when the mission is not in phase
        // 11 and has no completion status.
        bool followUp = (m.Kind is 81 or 83 or 86 or 87) && m.Phase != 11 && m.CompletionStatus == 0;
        if (followUp) body.Add(T(28891));
        bool alliance = _side == Owner.Alliance;
        // The picture and sound depend on the mission kind, and for kind 87 also on the status;
        // every other case uses the side's generic pair.
        var (picture, sound) = (m.Kind, status) switch
        {
            (87, 2) => (1010, 1108),
            (87, 3) => (alliance ? 1011 : 1012, 1109),
            (81, _) => (1044, 1150),
            (82, _) => (1045, 1152),
            (83, _) => (1017, 1151),
            _ => (alliance ? 1042 : 1043, alliance ? 1148 : 1149),
        };
        var who = Reporter(m);
        // The reporter's own picture is used only when this side can see the reporter: as the main
        // picture for a non-character, as the overlay for a character.
        bool seen = who != null && HasView(who);
        if (seen && who is not Character) picture = Pic(who);
        // The voice table follows success or failure, and Tag picks the column from the reporter.
        var message = Tag(Add(day, 22, 16, followUp ? 5 : 3, title, body,
                m.TargetLocation as StarSystem ?? m.Objective, picture, sound),
            Code(who), who, success ? SuccessVoices : FailedVoices);
        // A follow-up message carries the mission's reference.
        if (followUp) message.Mission = m.Ref;
        if (seen && who is Character) message.Overlay = Pic(who);
    }

    void MissionEnded(int day, Mission m, int status)
    {
        // Falls back to the reported leader. A mission with no leader, or whose target is not a
        // star system, posts nothing.
        var leader = m.Leader ?? m.ReportLeader;
        if (leader == null || m.TargetLocation is not StarSystem system) return;
        // Characters in families below 56 use the character texts; other leaders use the generic
        // ones.
        bool character = leader is Character && Family.Of(leader.Type) < 56;
        bool alliance = _side == Owner.Alliance;
        string who = Name(leader);
        string what = Name(m);
        string place = Name(system);
        int picture = alliance ? 1042 : 1043;
        int sound = alliance ? 1148 : 1149;
        // A special force shows its own picture unless the status branch below replaces it.
        if (Family.IsSpecialForce(leader.Type)) picture = Pic(leader);
        MessageText title, text;
        // Statuses 3 to 5 share one form. Statuses 6, 7, 9 and 10 share another, except for kind
        // 83. Status 8 names the side that now holds the target. Status 12 applies only to kind
        // 83, and all others post nothing.
        switch (status)
        {
            case 3:
            case 4:
            case 5:
                title = T(character ? 29000 : 29002, who, what);
                text = T(character ? 29001 : 29003, who, what, place);
                sound = 1152;
                // The side picture replaces the leader's picture except for a special force on a
                // kind 84 mission.
                if (!Family.IsSpecialForce(leader.Type) || m.Kind != 84) picture = alliance ? 1046 : 1047;
                break;
            case 6:
            case 7:
            case 9:
            case 10:
                if (m.Kind == 83) return;
                title = T(character ? 28984 : 28986, who, what);
                text = T(character ? 28985 : 28987, who, what, place);
                break;
            case 8:
                // The owner comes from this side's view of the system, which may differ from the
                // real owner.
                var owner = Knowledge.See(_game, system, _side).Owner;
                title = T(character ? 28992 : 28994, who, what);
                // A neutral owner gets a text with no side argument; otherwise the holding side is
                // named.
                text = owner == Owner.Neutral
                    ? T(character ? 28996 : 28997, who, what, place)
                    : T(character ? 28993 : 28995, who, what, place,
                        MessageArg.Of(owner == Owner.Alliance ? Owner.Alliance : Owner.Empire));
                break;
            case 12:
                if (m.Kind != 83) return;
                title = T(character ? 28984 : 28986, who, what);
                text = T(character ? 28988 : 28989, who, what, place);
                break;
            default:
                return;
        }
        // Major characters get their own codes. Other characters get 0 in families below 56 and 21
        // above. Non-characters get 20.
        int code = leader.Type switch
        {
            Mothma => 23,
            Leia => 24,
            Luke => 22,
            Han => 25,
            Emperor => 26,
            Vader => 27,
            _ => leader is Character ? (character ? 0 : 21) : 20,
        };
        // The second body line says where the team is now.
        var message = Tag(Add(day, 23, 16, 3, title, [text, Where(m)], system, picture, sound),
            code, leader, FailedVoices);
        // A character leader also shows its picture as an overlay.
        if (leader is Character) message.Overlay = Pic(leader);
    }

    /// <summary>
    /// The line naming where a mission's team now is: the first place
    /// a visible, free member is seen in, else the reported place.
    /// </summary>
    MessageText Where(Mission m)
    {
        // Members are tried in Key order, so the result does not depend on dictionary order.
        foreach (var member in m.Members.OrderBy(x => x.Key))
        {
            var seen = Knowledge.See(_game, member, _side);
            // Members this side cannot see, or sees as destroyed or captured, are skipped.
            if (!HasView(member) || seen.Destroyed || seen.Captured) continue;
            // Walks up the parents this side sees until a star system or fleet is found; a member
            // with neither above it is passed over.
            for (var p = Knowledge.ViewParent(_game, member, _side); p != null; p = Knowledge.ViewParent(_game, p, _side))
                if (p is StarSystem or Fleet) return T(28902, Name(p));
        }
        // With no usable member, the reported place is named if there is one, otherwise a no-place
        // line.
        return m.ReportPlace != null ? T(28902, Name(m.ReportPlace)) : T(28903);
    }

    /// <summary>
    /// Posts one message for each enemy mission whose completion status, as this side sees it,
    /// changed to a nonzero value since the last snapshot.
    /// </summary>
    void EnemyMissions(int day)
    {
        foreach (var ((o, side), view) in _game.Views)
        {
            // Only this side's views of enemy-owned missions outside kinds 64 to 79 are
            // considered.
            if (side != _side || o is not Mission mission || view.Owner != Enemy
                || mission.Kind is >= 64 and < 80) continue;
            // A mission missing from the old snapshot compares against 0, so its first nonzero
            // status is reported.
            if (view.CompletionStatus == 0 || view.TaskStatus != 0
                || view.CompletionStatus == _missionViews.GetValueOrDefault(mission)) continue;
            bool alliance = _side == Owner.Alliance;
            var target = mission.TargetLocation;
            var message = Add(day, 23, 16, 3, T(28990, Name(mission)),
                [T(28991, Name(mission), target is StarSystem ? Name(target) : "")],
                null, alliance ? 1073 : 1074, alliance ? 1148 : 1149);
            // The subject is set after Add from the target's Ref, or 0 when there is no target.
            message.Subject = target?.Ref ?? 0;
        }
    }

    /// <summary>
    /// Posts one battle message for each strike report whose outcome this side witnessed.
    /// </summary>
    void Strikes()
    {
        var trace = _game.StrikeTrace;
        while (_strike < trace.Count)
        {
            var report = trace[_strike];
            // Reports this side did not see at the end are consumed without a message.
            if (report.EndLive[_side])
            {
                var system = report.System;
                var seen = Knowledge.See(_game, system, _side);
                // Only an assault, or a raid on a system this side does not see as destroyed,
                // posts.
                if (report.Assault || !seen.Destroyed)
                {
                    // The defender is known only if this side saw the system at the start; the
                    // attacker only if it saw at least one attacking fleet. Otherwise each is left
                    // at its default.
                    Owner defender = report.StartLive[_side] ? report.Defender : default;
                    Owner attacker = report.Fleets.Any(f => f.Live[_side]) ? report.Attacker : default;
                    // Six lists are stored on the message: 0 contents, 1 fleet ships and
                    // passengers, 2 destroyed, 3 marked destroyed, 4 prisoners held by the
                    // defender's side, 5 other prisoners.
                    List<GameObject>[] lists = [[], [], [], [], [], []];
                    foreach (var o in report.Contents)
                        lists[report.Assault && any(o) ? (o.Owner == defender ? 4 : 5) : 0].Add(o);
                    foreach (var fleet in report.Fleets.Where(f => f.Live[_side]))
                    {
                        lists[1].AddRange(fleet.Ships);
                        // A captured passenger in a visible fleet always goes to list 4.
                        foreach (var o in fleet.Aboard) lists[any(o) ? 4 : 1].Add(o);
                    }
                    // Only destroyed objects that this side saw are listed. A star system always
                    // goes to list 2, even when marked.
                    foreach (var (o, _, marked) in report.Destroyed.Where(x => x.Item2[_side]))
                        lists[marked && o is not StarSystem ? 3 : 2].Add(o);

                    // Any attacker other than the Alliance, the unseen default included, is named
                    // as the Empire.
                    MessageArg attackerArg = MessageArg.Of(attacker == Owner.Alliance ? Owner.Alliance : Owner.Empire);
                    // The defender is named only when it is the Alliance or the Empire, which
                    // selects the text form with a defender argument.
                    MessageArg? defenderArg = defender is Owner.Alliance or Owner.Empire ? MessageArg.Of(defender) : null;
                    string name = Name(system);
                    MessageText title, body;
                    int picture;
                    if (report.Assault)
                    {
                        // The assault counts as taken when this side now sees the attacker owning
                        // the system.
                        bool taken = seen.Owner == attacker;
                        title = T(28816, name);
                        body = defenderArg is { } held
                            ? T(taken ? 28817 : 28818, attackerArg, held, name)
                            : T(taken ? 28819 : 28820, attackerArg, name);
                        // The assault picture depends on the attacking side.
                        picture = attacker == Owner.Alliance ? 11160 : 11161;
                    }
                    else
                    {
                        title = T(28824, name);
                        body = defenderArg is { } held
                            ? T(28825, attackerArg, held, name)
                            : T(28826, attackerArg, name);
                        // Raid picture: 11163 if anything unmarked was destroyed, else 11164 if
                        // only marked objects were, else 11162.
                        picture = lists[2].Count > 0 ? 11163 : lists[3].Count > 0 ? 11164 : 11162;
                    }
                    // The attacker's own report gets kind 7. Any other side gets kind 3 and an
                    // advisor code: 47 after an assault, 46 after a raid.
                    bool attacking = attacker == _side;
                    var message = Add(report.Day, 15, 256, attacking ? 7 : 3, title, [body], system, picture);
                    message.Assault = report.Assault;
                    message.Defender = defender;
                    message.Attacker = attacker;
                    message.Strike = lists;
                    if (!attacking) message.AdvisorCode = report.Assault ? 47 : 46;
                }
            }
            _strike++;
        }
        if (_ownsStrikes) { trace.Clear(); _strike = 0; }
    }

    /// <summary>
    /// Compares the side's current view of systems, research, characters and queues with the last
    /// snapshot, posting one message per change.
    /// </summary>
    void Differences()
    {
        int day = _game.Day;
        // Enemy mission results come first, comparing against _missionViews before Snapshot
        // replaces it.
        EnemyMissions(day);

        // Systems without a snapshot entry are skipped.
        foreach (var s in _game.Systems)
        {
            if (!_systems.TryGetValue(s, out var before)) continue;
            var now = Knowledge.See(_game, s, _side);
            // A newly destroyed system posts an Event with scene 111. The body names the former
            // owner when it was the Alliance or the Empire.
            if (now.Destroyed && !before.Destroyed)
                Event(day, 21, 1024, 111, T(28872, "", Name(s)),
                    before.Owner is Owner.Alliance or Owner.Empire
                        ? T(28873, MessageArg.Of(before.Owner), "", Name(s))
                        : T(28874, "", Name(s)));
            // An owner change is reported for gains by this side (code 1), gains by the enemy
            // (code 2), or a loss to neither side. A newly destroyed system is not reported here.
            if (now.Owner != before.Owner && !now.Destroyed)
            {
                if (now.Owner == _side)
                    Tag(Add(day, 4, 1, 3, T(28728, Name(s)),
                        [T(28731, Name(s), MessageArg.Of(_side))], s, 1005, 1104), 1);
                else if (now.Owner == Enemy)
                    Tag(Add(day, 4, 1, 3, T(28729, Name(s)),
                        [T(28732, Name(s), MessageArg.Of(Enemy))], s, 1005, 1104), 2);
                else if (before.Owner is Owner.Alliance or Owner.Empire)
                    Add(day, 4, 1, 3, T(28730, Name(s)),
                        [T(28733, Name(s), MessageArg.Of(before.Owner))], s, 1005, 1105);
            }
            // An uprising starting or ending is reported only for systems held by the Alliance or
            // the Empire.
            if (now.Uprising != before.Uprising && (now.Owner is Owner.Alliance or Owner.Empire) && !now.Destroyed)
            {
                // The code is 1 when the change helps this side and 2 otherwise. Example: an
                // uprising in this side's own system gives true != true, so code 2. One in an
                // enemy system gives false != true, so code 1.
                int code = (now.Owner == _side) != now.Uprising ? 1 : 2;
                if (now.Uprising)
                    Tag(Add(day, 3, 1, 3, T(28720, Name(s)),
                        [T(28723, MessageArg.Of(now.Owner), Name(s))], s, 1010, 1108), code);
                else
                    Tag(Add(day, 3, 1, 3, T(28721, Name(s)),
                        [T(28722, "", Name(s))], s, now.Owner == Owner.Alliance ? 1011 : 1012, 1109), code);
            }
            // These two checks run for every system with a snapshot entry, each against its own
            // snapshot dictionary.
            NearUprising(day, s, now);
            Smuggling(day, s, now);
            // A new blockade is reported when this side owns the system. Otherwise it is reported
            // only when this side has an existing fleet there, and then the message is about that
            // fleet.
            if (now.Blockade && !before.Blockade)
            {
                if (now.Owner == _side)
                    Tag(Add(day, 7, 256, 3, T(28834, Name(s)),
                        [T(28835, MessageArg.Of(Enemy), Name(s))], s, 1028, 1118), 14);
                else if (s.Contents.OfType<Fleet>().FirstOrDefault(f => f.Owner == _side && f.Existing) is { } fleet)
                    Tag(Add(day, 7, 256, 3, T(28832, Name(s)),
                        [T(28833, "", Name(s), Name(fleet))], fleet, 1027, 1118), 13);
            }
        }

        // Objects that were not damaged at the last snapshot, or are new since it, read false and
        // are skipped.
        foreach (var o in _game.Created.Where(Repairable))
            if (_damaged.GetValueOrDefault(o) && !ViewDamaged(o)) Repaired(day, o);

        var victory = _game.VictoryState;
        // The Coruscant Event needs the flag to have turned on and this side to see Coruscant as
        // owned by the Alliance.
        if (victory.CoruscantAlliance && !_victory.CoruscantAlliance
            && _game.Systems.FirstOrDefault(x => x.Type == Refs.Coruscant) is { } coruscant
            && Knowledge.See(_game, coruscant, _side).Owner == Owner.Alliance)
            Event(day, 30, 1, 116, T(29040), T(29041));
        if (victory.HqGone && !_victory.HqGone)
            Event(day, 31, 1024, 115, T(29064), T(29065));

        var side = _game.Sides[_side];
        // For each of up to three research slots whose level rose, every candidate record with a
        // level above the old value and at most the new one gets a message. Example: 2 to 4
        // reports levels 3 and 4.
        for (int k = 0; k < 3 && k < _research.Length; k++)
            if (side.ResearchOrder[k] > _research[k])
                foreach (var record in Research.Candidates(_game, _side, Research.FacilityFamily(k))
                    .Where(r => SdFields.Get(r, ResearchLevel) > _research[k]
                             && SdFields.Get(r, ResearchLevel) <= side.ResearchOrder[k]))
                    Tag(Add(day, 5, 8, 4, T(28744, _name(record.Common)),
                        [T(28745, _name(record.Common))], null, 1017, 1113), 4)
                        .Encyclopedia = record.Common.Ref;
        // Exhaustion is reported once, on the change from false to true.
        for (int i = 0; i < 3 && i < _exhausted.Length; i++)
            if (side.ResearchExhausted[i] && !_exhausted[i])
                Add(day, 44, 8, 8, T(29208), [T(ExhaustedBody[i])], null, 1017, 1113);
        if (side.RecruitmentDone && !_recruitment)
            Add(day, 45, 16, 8, T(29200), [T(29201)]);

        // The character loop reads the (owner, captured, injury) triple from the last snapshot.
        foreach (var character in _game.Characters.Where(x => x.Placed))
        {
            if (!_characters.TryGetValue(character, out var was)) continue;
            var (wasOwner, wasCaptured, wasInjury) = was;
            var at = Where(character);
            // Death is reported for characters this side owned at the last snapshot, unless the
            // reason is 7. Either way nothing more is checked for a dead character.
            if (character.Destroyed && wasOwner == _side)
            {
                if (character.DestroyedReason != 7)
                    Over(Tag(Add(day, 26, 16, 8, T(29028, Name(character)),
                        [T(29028, Name(character))], null, 1050, 1140), Code(character)), Pic(character));
                continue;
            }
            // A capture change gives one of three messages: our character captured, a character
            // now held by us, or our character freed in state 1.
            if (character.Captured != wasCaptured)
            {
                // The picture follows the character's own defining side, not its current owner.
                int picture = Finders.DefinitionSide(character) == Owner.Alliance ? 1048 : 1049;
                if (character.Captured && wasOwner == _side)
                    Tag(Add(day, 25, 16, 3, T(29016, Name(character)),
                        [T(29017, Name(character), Name(at), MessageArg.Of(character.Owner))],
                        character, picture, 1100), CapturedCode(character));
                else if (character.Captured && character.Owner == _side)
                    Tag(Add(day, 25, 16, 3, T(29018, Name(character)),
                        [T(29019, Name(character), Name(at))], character, picture, 1100), CapturedCode(character));
                else if (!character.Captured && character.State == 1 && character.Owner == _side)
                    Tag(Add(day, 25, 16, 3, T(29022, Name(character)),
                        [T(29023, Name(character), Name(at))], character, 1029, 1129),
                        EscapedCode(character), character, EscapedVoices);
            }
            // Injury changes are reported only for this side's free characters: one message when
            // injured, another with the healed voice on recovery.
            if (character.Owner == _side && !character.Captured)
            {
                if (character.Injury > 0 && wasInjury == 0)
                    Over(Tag(Add(day, 26, 16, 3, T(29024, Name(character)),
                        [T(29025, Name(character))], character, 1050, 1140), Code(character)), Pic(character));
                else if (character.Injury == 0 && wasInjury > 0)
                    Over(Tag(Add(day, 26, 16, 3, T(29026, Name(character)),
                        [T(29027, Name(character))], character, 1051, 1140),
                        Code(character), character, HealedVoices), Pic(character));
            }
        }

        // Iterates the snapshot, so managers created since the last snapshot are not checked this
        // pass.
        foreach (var (manager, (count, owner, orders)) in _queues)
        {
            // A queue qualifies when it had a visible count before, or had orders while its system
            // changed hands since. The manager must be this side's, not destroyed, and now show a
            // count of 0.
            if (!((count != 0 || owner != manager.System.Owner && orders != 0)
                  && manager.Owner == _side && !manager.Destroyed)
                || Knowledge.QueueCount(_game, manager, _side) != 0) continue;
            // Each manufacturing kind names the facility family that must be present and its pair
            // of texts.
            var (family, title, body) = manager.Kind switch
            {
                ManufacturingKind.Construction => (42u, 29176, 29177),
                ManufacturingKind.Training => (41u, 29178, 29179),
                _ => (40u, 29180, 29181),
            };
            // The lowest-Key usable facility of that family supplies the picture. Without one,
            // nothing is posted.
            var facility = manager.System.Contents
                .Where(x => x.Usable && Family.Of(x.Type) == family)
                .OrderBy(x => x.Key)
                .FirstOrDefault();
            if (facility == null) continue;
            Tag(Add(day, 33, 8, 3, T(title, Name(manager.System)),
                [T(body, Name(manager.System))], manager.System, Pic(facility), 1101), 3);
        }
    }

    /// <summary>
    /// Warns when a garrison surplus this side saw has dropped to zero in its own garrisoned system
    /// with no uprising yet.
    /// </summary>
    void NearUprising(int day, StarSystem s, Seen now)
    {
        // Needs a snapshot surplus that was nonzero, a system still live for this side and a
        // surplus of 0 now.
        if (!(_surplus.TryGetValue(s, out var before) && Knowledge.IsLive(s, _side) && before != 0)
            || s.GarrisonSurplus != 0) return;
        if (!(now.Owner == _side && s.Garrisoned) || now.Uprising) return;
        bool alliance = _side == Owner.Alliance;
        Tag(Add(day, 11, 1, 3, T(28784, Name(s)), [T(28785, Name(s))], s,
            alliance ? 1008 : 1009, alliance ? 1106 : 1107), 2);
    }

    /// <summary>
    /// Reports smuggling starting (from 0) or stopping (to 0) in a system this side sees live.
    /// </summary>
    void Smuggling(int day, StarSystem s, Seen now)
    {
        // A system never seen live has null here and is skipped.
        if (_smuggling.GetValueOrDefault(s) is not { } before || !Knowledge.IsLive(s, _side)) return;
        int after = s.SmugglingPercent;
        // Changes between two nonzero values are ignored; only moves to or from 0 count.
        if (before == after || before != 0 && after != 0) return;
        // Continues only for an Alliance-held system whose old value was not negative, or an
        // Empire-held one whose old value was not positive.
        if ((now.Owner != Owner.Alliance || before < 0) && (now.Owner != Owner.Empire || before > 0)) return;
        bool started = before == 0;
        // The title is 28768 for this side's system, else 28770, plus 1 when smuggling stopped.
        // The body is the title id plus 4. Example: stopped in an enemy system gives 28771 and
        // 28775.
        int title = (now.Owner == _side ? 28768 : 28770) + (started ? 0 : 1);
        // A sound plays only when smuggling starts.
        Add(day, 9, 1, 3, T(title, Name(s)), [T(title + 4, Name(s))], s, 1004, started ? 1103 : 0);
    }

    /// <summary>
    /// Reports a repair when this side can see the object and does not see it as enemy-owned.
    /// </summary>
    void Repaired(int day, GameObject o)
    {
        if (!HasView(o) || Knowledge.See(_game, o, _side).Owner == Enemy) return;
        // Objects of family 28 or higher are carried inside something, and their message names the
        // parent.
        bool carried = Family.Of(o.Type) >= 28;
        var at = Knowledge.ViewParent(_game, o, _side);
        int category = 128;
        if (carried && at != null)
        {
            // A carried object inside a ship (families 20 to 27) is reported at the ship's own
            // parent under category 128. Inside anything else it is reported at its parent under
            // category 64.
            if (Family.Of(at.Type) is >= 20 and < 28) at = Knowledge.ViewParent(_game, at, _side);
            else category = 64;
        }
        // No message is posted when the place is unknown or not visible to this side.
        if (at == null || !HasView(at)) return;
        if (carried)
            Tag(Add(day, 6, category, 3, T(28736, Name(o), Name(at)),
                [T(28738, Name(o), Name(at))], o, Pic(o), _side == Owner.Alliance ? 1111 : 1112), 9);
        else
            Tag(Add(day, 6, category, 3, T(28737, Name(o), Name(at)),
                [T(28739, Name(o), Name(at))], o, Pic(o), 1118), 8);
    }

    /// <summary>
    /// An informant report becomes a message when this side's recorded view of the system's owner
    /// exists and is not this side.
    /// </summary>
    void Informants()
    {
        var trace = _game.InformantTrace;
        while (_informant < trace.Count)
        {
            var report = trace[_informant];
            var view = _side == Owner.Alliance ? report.AllianceView : report.EmpireView;
            // Each side has its own view field, and a null view posts nothing.
            if (view is { } seenOwner && seenOwner != _side)
                Tag(Add(report.Day, 24, 1, 3, T(29008, Name(report.System)),
                    [T(29009, Name(report.System))], report.System, 1000, 1100), 28);
            _informant++;
        }
        if (_ownsInformants) { trace.Clear(); _informant = 0; }
    }

    /// <summary>
    /// Resource reports count only when this side both sees and owns the system.
    /// </summary>
    void Resources()
    {
        var trace = _game.ResourceTrace;
        while (_resource < trace.Count)
        {
            var report = trace[_resource];
            if (report.Live[_side] && report.Owner == _side)
            {
                bool energy = report.EnergyNew != report.EnergyOld;
                bool raw = report.RawNew != report.RawOld;
                // It is a gain when energy or raw output rose. Example: energy 3 to 5 with raw
                // unchanged gives a gain with body 29081; a raw change while gaining gives 29082.
                bool gained = energy && report.EnergyNew > report.EnergyOld || raw && report.RawNew > report.RawOld;
                var destroyed = report.Destroyed.Where(d => d.Item2[_side]).Select(d => d.Item1).ToList();
                string name = Name(report.System);
                // Ordinary changes always post. After a disaster, the text depends on whether
                // destroyed units were seen and whether output changed, and nothing is posted when
                // neither happened.
                if (!report.Disaster)
                    Tag(Add(report.Day, 32, 4, 3, T(gained ? 29076 : 29078, name),
                        [T(gained ? (raw ? 29082 : 29081) : (raw ? 29080 : 29079), name)],
                        report.System, 1002, 1101), 28);
                else
                {
                    int text = destroyed.Count > 0 ? (energy || raw ? 29075 : 29074) : (energy || raw ? 29073 : 0);
                    if (text != 0)
                        Tag(Add(report.Day, 32, 4, 3, T(29072, name),
                            [T(text, name), .. destroyed.Select(u => T(29083, Name(u)))],
                            report.System, 1003, 1102), 28);
                }
            }
            _resource++;
        }
        if (_ownsResources) { trace.Clear(); _resource = 0; }
    }

    // ---- story events ----------------------------------------------

    static bool Exists(GameObject o) => o != null && !o.Deleted;

    /// <summary>
    /// Only characters in families 48 to 59 count as story characters.
    /// </summary>
    static bool IsCharacter(GameObject o) => o is Character && Family.Of(o.Type) is >= 48 and < 60;

    /// <summary>
    /// The first character with the given type code, or null.
    /// </summary>
    Character Major(uint type) => _game.Characters.FirstOrDefault(c => c.Type == type);

    /// <summary>
    /// Captured as this side sees the object, which may differ from its real state.
    /// </summary>
    bool Captured(GameObject o) => Knowledge.See(_game, o, _side).Captured;

    /// <summary>
    /// A null character counts as not trained.
    /// </summary>
    static bool Jedi(Character c) => c != null && c.DagobahCompleted;

    /// <summary>
    /// Uses the real mission when the side sees the character live, otherwise the mission recorded
    /// in its view, or null.
    /// </summary>
    Mission Role(Character c, Owner side) =>
        Knowledge.IsLive(c, side) ? c.Mission
        : _game.Views.TryGetValue((c, side), out var view) ? view.RoleMission : null;

    /// <summary>
    /// Major characters in families 48 to 55 get their codes, and other characters there get 0.
    /// Anything else, null included, gets 21.
    /// </summary>
    static int CharacterCode(GameObject o) =>
        o != null && Family.Of(o.Type) is >= 48 and < 56
            ? o.Type switch
            {
                Mothma => 23,
                Leia => 24,
                Luke => 22,
                Han => 25,
                Emperor => 26,
                Vader => 27,
                _ => 0,
            }
            : 21;

    /// <summary>
    /// Example: a force of 85 falls under 100 and gives 34641; 120 and above gives 34643.
    /// </summary>
    public static int RankTitle(int force) =>
        force < 10 ? 34644 : force < 20 ? 34633 : force < 80 ? 34640
        : force < 100 ? 34641 : force < 120 ? 34642 : 34643;

    /// <summary>
    /// Wraps a bare string id in a synthetic record header so the same name callback can render it;
    /// used for rank titles.
    /// </summary>
    string Text(int stringId) => _name(new SdCommon(0, 0, 0, 0, 0, (ushort)stringId, 2));

    /// <summary>
    /// Note the parameter order differs from Add: kind comes before category. Story messages pass
    /// kind 3 or 8 and category 16, 8 or 0.
    /// </summary>
    GameMessage Say(int day, int type, int kind, int category, MessageText title, IEnumerable<MessageText> body,
        GameObject subject, int picture, int sound, int code, int voice, int overlay = 0)
    {
        var m = Tag(Add(day, type, category, kind, title, body, subject, picture, sound), code);
        m.Overlay = overlay;
        // Unlike Tag, the voice is passed directly, and 0 means no voice.
        if (voice != 0 && _voice != null) m.Voice = _voice(voice);
        return m;
    }

    int SidePicture => _side == Owner.Alliance ? 1042 : 1043;

    int SideSound => _side == Owner.Alliance ? 1148 : 1149;

    /// <summary>
    /// Handles story events this side saw, then the Emperor's return to Coruscant.
    /// </summary>
    void StoryAndForce()
    {
        var trace = _game.StoryTrace;
        // Only events after the cursor and seen live by this side are handled; the others are
        // skipped for good.
        var events = trace.Skip(_story).Where(x => x.Live[_side]).ToList();
        // Groups already handled this pass, so each group of encounter events gives one message.
        var groups = new HashSet<int>();
        foreach (var e in events)
        {
            switch (e.Kind)
            {
                case 530:
                    if (e.New == 0 && e.Key is Character { Type: Han } han) Bounty(e.Day, han);
                    break;
                case 866:
                    Discovered(e.Day, e.Key, e.Other);
                    break;
                case 481:
                    ForceGrowth(e);
                    break;
                case 544:
                    Encounter(e.Day, [e]);
                    break;
                case 529:
                case 864:
                    // Group 0 means a single event. Otherwise the first event of a group gathers
                    // every event of that group of kinds 529 and 864 handled in this pass.
                    if (e.Group == 0) Encounter(e.Day, [e]);
                    else if (groups.Add(e.Group))
                        Encounter(e.Day, events.Where(x => x.Group == e.Group && x.Kind is 529 or 864).ToList());
                    break;
                case 545:
                    if (e.New != 0) Dagobah(e.Day);
                    break;
                case 528:
                    if (e.New != 0) DagobahLeft(e.Day);
                    break;
                case 865:
                    Traitor(e.Day, e.Key, e.Other);
                    break;
                case 512:
                    if (e.New != 0) Rescue(e.Day, e.Key, e.Other);
                    break;
                case 561:
                    if (e.New != 0) Pickup(e.Day);
                    break;
            }
        }
        // The owner clears the trace; any other feed moves its cursor past every entry read.
        if (_ownsStory) { trace.Clear(); _story = 0; }
        else _story = trace.Count;

        // Posted only for the Empire, and only when the flag was false at the last snapshot and is
        // true now.
        if (_side == Owner.Empire && !_emperor && _game.EmperorAtCoruscant)
            Say(_game.Day, 38, 3, 16, T(29128), [T(29129)], Major(Emperor), 1068, 1147, 26, 304);
    }

    /// <summary>
    /// The bounty message depends on whether this side sees Han captured and on which side is
    /// reading.
    /// </summary>
    void Bounty(int day, Character han)
    {
        // Han seen as captured gives the same message with no subject, whichever side reads it.
        if (Captured(han))
            Say(day, 27, 3, 16, T(29036), [T(29037)], null, 1053, 1142, 33, 287);
        else if (_side == Owner.Alliance)
            Say(day, 27, 3, 16, T(29032), [T(29033)], han, 1052, 1141, 25, 288);
        else
            for (var p = Knowledge.ViewParent(_game, han, _side); p != null; p = Knowledge.ViewParent(_game, p, _side))
                if (p is StarSystem system)
                {
                    // The Empire is told the first star system above Han in its view; without one,
                    // no message is posted.
                    Say(day, 27, 3, 16, T(29034), [T(29035, Name(system))], han, 1054, 1143, 45, 0);
                    return;
                }
    }

    /// <summary>
    /// A character discovered by one of this side's characters.
    /// </summary>
    void Discovered(int day, GameObject finder, GameObject found)
    {
        // Both must exist and be story characters.
        if (!(Exists(finder) && Exists(found) && IsCharacter(finder) && IsCharacter(found))) return;
        var teacher = (Character)finder;
        var pupil = (Character)found;
        // The finder's defining side must be this side.
        if (Finders.DefinitionSide(teacher) != _side) return;
        // Leia found by anyone of this side gets her own message, and the teacher is ignored.
        if (pupil.Type == Leia)
        {
            Say(day, 28, 3, 16, T(29144), [T(29145)], pupil, SidePicture, SideSound, 24, 292, Pic(pupil));
            return;
        }
        // A teacher counts as a trainer only if its record is flagged as one and its force meets
        // the general parameter read here.
        bool trainer = teacher.Definition.IsJediTrainer != 0 && teacher.Force >= _game.Params.General(2581);
        int voice = teacher.Type switch
        {
            Leia => 292,
            Luke => 309,
            Vader => 310,
            _ => 0,
        };
        Say(day, 28, 3, 16, T(29048, Name(pupil), Name(teacher)),
            [T(trainer ? 29049 : 29050, Name(pupil))],
            pupil, SidePicture, SideSound, CharacterCode(teacher), voice, Pic(teacher));
    }

    void ForceGrowth(StoryEvent e)
    {
        // Only changes from one nonzero value to another are reported, and never for characters
        // defined on the enemy side.
        if (!(e.Key is Character c && Exists(c) && IsCharacter(c) && e.Old != 0 && e.New != 0)
            || Finders.DefinitionSide(c) == Enemy) return;
        int voice = c.Type switch
        {
            Leia => 308,
            Luke => Jedi(c) ? 307 : 306,
            _ => 0,
        };
        // The body renders the rank title for the character's current force.
        Say(e.Day, 29, 3, 16, T(29056, Name(c)), [T(29057, Text(RankTitle(c.Force)))],
            c, SidePicture, SideSound, CharacterCode(c), voice, Pic(c));
    }

    /// <summary>
    /// Works out what kind of meeting a single event or group describes, then posts through one of
    /// four builders.
    /// </summary>
    void Encounter(int day, List<StoryEvent> group)
    {
        bool invalid = false, heritage = false, vision = false;
        Character alliance = null, empire = null;
        GameObject subject = null;
        foreach (var e in group)
            switch (e.Kind)
            {
                case 864:
                    // A kind 864 event whose key is missing, is not a story character or has no
                    // defining side spoils the whole group, and nothing is posted.
                    if (!Exists(e.Key) || !IsCharacter(e.Key) || Finders.DefinitionSide((Character)e.Key) == default)
                    {
                        invalid = true;
                        break;
                    }
                    if (Finders.DefinitionSide((Character)e.Key) == Owner.Alliance)
                    {
                        alliance = (Character)e.Key;
                        if (_side == Owner.Alliance) subject = alliance;
                    }
                    else
                    {
                        empire = (Character)e.Key;
                        if (_side == Owner.Empire) subject = empire;
                    }
                    break;
                case 529:
                    heritage = true;
                    break;
                case 544:
                    vision = true;
                    break;
            }
        // The vision check comes first, so a group containing a 544 event always takes the vision
        // form.
        if (invalid) return;
        // The vision message is about Luke and posts nothing if he does not exist. Its text and
        // voice depend on his training and capture.
        if (vision)
        {
            var luke = Major(Luke);
            if (luke == null || !Exists(luke)) return;
            bool jedi = Jedi(luke);
            Say(day, 36, 3, 16, T(29152), [T(Captured(luke) ? 29154 : 29153)], luke,
                jedi ? 1064 : 1063, jedi ? 1139 : 1138, CharacterCode(luke), jedi ? 303 : 284);
        }
        else if ((alliance?.Type is Leia or Luke) && (empire?.Type is Emperor or Vader))
        {
            // The 529 event picks the heritage message; without it the pair gets a confrontation
            // message.
            if (heritage) Heritage(day, alliance, empire, subject);
            else Confrontation(day, alliance, empire, subject);
        }
        else Detection(day, alliance, empire, subject);
    }

    /// <summary>
    /// Heritage posts nothing unless the pair is exactly Luke and Vader and both exist.
    /// </summary>
    void Heritage(int day, Character luke, Character vader, GameObject subject)
    {
        if (!(luke.Type == Luke && vader.Type == Vader && Exists(luke)) || !Exists(vader)) return;
        var body = new List<MessageText> { T(29089) };
        bool vaderCaptured = Captured(vader);
        // When Luke is captured, the text tells whether the Empire holds him on the same role
        // mission as Vader, aimed at the Emperor's location as the Empire sees it.
        if (Captured(luke))
        {
            var emperor = Major(Emperor);
            var role = Role(luke, Owner.Empire);
            bool atEmperor = role != null && ReferenceEquals(role, Role(vader, Owner.Empire))
                && emperor != null && Exists(emperor) && Exists(role) && Knowledge.IsLive(role, Owner.Empire)
                && role.TargetKey is { } target
                && ReferenceEquals(target, Knowledge.ViewParent(_game, emperor, Owner.Empire));
            body.Add(T(atEmperor ? 29090 : 29091));
        }
        else if (luke.Injury != 0) body.Add(T(29092));
        else if (!vaderCaptured) body.Add(T(29093));
        // Vader's line is added after Luke's, so the body can carry up to three lines.
        if (vaderCaptured) body.Add(T(29094));
        else if (vader.Injury != 0) body.Add(T(29095));
        // The subject is this side's character from the group, or null when none was given.
        // CharacterCode then falls back to 21.
        Say(day, 36, 3, 16, T(29088), body, subject, 1058, 1133, CharacterCode(subject), 286);
    }

    void Confrontation(int day, Character hero, Character foe, GameObject subject)
    {
        // Each side's captured or injured state adds a line, and captured wins over injured.
        if (!Exists(hero) || !Exists(foe)) return;
        var body = new List<MessageText> { T(29097, Name(hero), Name(foe)) };
        if (Captured(hero)) body.Add(T(29098, Name(hero)));
        else if (hero.Injury != 0) body.Add(T(29099, Name(hero)));
        if (Captured(foe)) body.Add(T(29100, Name(foe)));
        else if (foe.Injury != 0) body.Add(T(29101, Name(foe)));
        // If neither line was added, a neutral line keeps the body at two lines.
        if (body.Count == 1) body.Add(T(29102));
        bool vader = foe.Type == Vader;
        // The picture, sound and voice follow the hero (Leia, trained Luke, or untrained Luke) and
        // whether the foe is Vader.
        var (picture, sound, voice) = hero.Type == Leia
            ? (vader ? (1055, 1130, 311) : (1056, 1131, 312))
            : Jedi(hero)
                ? (vader ? (1060, 1135, 282) : (1062, 1137, 283))
                : (vader ? (1059, 1134, 280) : (1061, 1136, 281));
        Say(day, 36, 3, 16, T(29096, Name(hero), Name(foe)), body, subject, picture, sound,
            CharacterCode(subject), voice);
    }

    void Detection(int day, Character alliance, Character empire, GameObject subject)
    {
        // Sorts the pair so own is this side's character and other is the enemy's.
        var (own, other) = _side == Owner.Alliance ? (alliance, empire) : (empire, alliance);
        // Both must be present and exist, otherwise nothing is posted.
        if (!(own != null && other != null && Exists(own)) || !Exists(other)) return;
        int voice = own.Type switch
        {
            Luke => Jedi(own) ? 218 : 208,
            Leia => 228,
            _ => 0,
        };
        Say(day, 36, 3, 16, T(29104, Name(own), Name(other)), [T(29105, Name(own), Name(other))],
            subject, SidePicture, SideSound, CharacterCode(subject), voice, Pic(own));
    }

    void Dagobah(int day)
    {
        // Alliance only, and only while Luke's role mission, as the Alliance sees it, has kind
        // 113.
        if (_side != Owner.Alliance || Major(Luke) is not { } luke
            || Role(luke, Owner.Alliance) is not { Kind: 113 }) return;
        Say(day, 37, 8, 16, T(29112), [T(29113)], null, 1057, 1132, 22, 285);
    }

    void DagobahLeft(int day)
    {
        // Alliance only, and Luke must exist; his picture becomes the overlay.
        if (_side != Owner.Alliance || Major(Luke) is not { } luke || !Exists(luke)) return;
        Say(day, 37, 8, 16, T(29114), [T(29115)], null, 1042, 1148, 22, 0, Pic(luke));
    }

    void Traitor(int day, GameObject d, GameObject t)
    {
        // Both must be existing story characters, and the defector must not be defined on the
        // enemy side.
        if (!(IsCharacter(d) && IsCharacter(t) && Exists(d) && Exists(t))
            || Finders.DefinitionSide((Character)d) == Enemy) return;
        var c = (Character)d;
        int voice = c.Type switch
        {
            Leia => 295,
            Luke => Jedi(c) ? 294 : 293,
            Emperor => 297,
            Vader => 296,
            _ => 0,
        };
        Say(day, 39, 3, 16, T(29160, Name(c), Name(t)), [T(29161, Name(c), Name(t), MessageArg.Of(Enemy))],
            c, SidePicture, SideSound, CharacterCode(c), voice, Pic(c));
    }

    void Rescue(int day, GameObject who, GameObject mission)
    {
        // Alliance only: the rescued story character must be the leader of the kind 100 mission
        // named in the event.
        if (_side != Owner.Alliance || who is not Character rescued || !IsCharacter(rescued)
            || mission is not Mission { Kind: 100 } m || !ReferenceEquals(m.Leader, rescued)) return;
        int voice = rescued.Type switch
        {
            Leia => 229,
            Luke => Jedi(rescued) ? 219 : 209,
            _ => 0,
        };
        Say(day, 40, 8, 0, T(29162, Name(rescued)), [T(29163, Name(rescued))],
            rescued, 1042, 1148, CharacterCode(rescued), voice, Pic(rescued));
    }

    void Pickup(int day)
    {
        // No side check: both sides get it. A missing Luke counts as untrained, and Vader, who may
        // be null, is the subject.
        bool jedi = Jedi(Major(Luke));
        Say(day, 41, 3, 16, T(29184), [T(29185)], Major(Vader),
            jedi ? 1067 : 1066, jedi ? 1146 : 1145, 27, jedi ? 313 : 291);
    }
}

using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// Common base for every simulated object. The per-class field sets follow
/// the original's attribute groups A–S (GameObject plus the components that
/// composed each class).
/// </summary>
public class GameObject
{
    private readonly List<GameObject> _contents = [];

    public uint Type { get; }            // class id (SdRef.MakeClass)
    public uint Id { get; }              // class pool index

    public GameObject(uint type, Owner owner, uint id) => (Type, Owner, Id) = (type, owner, id);

    // group A: identity / status flags
    public virtual Owner Owner { get; set; }
    public bool AutoscrapRequested { get; set; }
    public bool Usable { get; set; }
    public bool Created { get; set; }
    public bool Completed { get; set; }
    public bool Destroyed { get; set; }
    public bool Enroute { get; set; }
    public bool EnrouteActive { get; set; }
    public bool Existing { get; set; }
    public bool Damaged { get; set; }
    public bool HyperdriveActive { get; set; }
    public bool Autorouting { get; set; }
    public bool Locked { get; set; }
    public bool ReadyForDelete { get; set; }
    /// <summary>
    /// Whether construction has finished in the classic sense: set by setup
    /// for units placed at start, and set by a manufacturing order's done
    /// gate when a built unit is materialised.
    /// </summary>
    public bool Constructed { get; set; }
    /// <summary>
    /// Clears Usable, Created, Completed, Destroyed, Enroute, EnrouteActive,
    /// Existing, Damaged, HyperdriveActive, Autorouting, Locked,
    /// ReadyForDelete, Constructed — but keeps Owner and the destruction
    /// reason.
    /// </summary>
    public void ClearFlags()
    {
        // Owner and DestroyedReason are left untouched here, so callers that reset an object keep
        // who owns it and why it died.
        Usable = false;
        Created = false;
        Completed = false;
        Destroyed = false;
        Enroute = false;
        EnrouteActive = false;
        Existing = false;
        Damaged = false;
        HyperdriveActive = false;
        Autorouting = false;
        Locked = false;
        ReadyForDelete = false;
        Constructed = false;
    }
    /// <summary>
    /// Sets the flags the host applies to each required unit before
    /// SetupGame runs, so the object is placed in the game world rather
    /// than artificially built in it.
    /// </summary>
    public void SetSetupFlags()
    {
        // Clearing first guarantees that flags such as Destroyed, Enroute or Locked from earlier
        // use never survive into the placed state.
        ClearFlags();
        Created = true;
        Completed = true;
        Constructed = true;
        Existing = true;
        Usable = true;
    }
    public int DestroyedReason { get; set; }

    // group B: observation
    public SideSet Observed { get; set; }            // view mask
    /// <summary>
    /// Sides that physically carry this unit (its side's fleet membership),
    /// independent of Owner. Null means Owner is the only side.
    /// </summary>
    public SideSet? LiveSides { get; set; }
    /// <summary>
    /// This is a count, kept apart from the Locked flag.
    /// </summary>
    public int LockCount { get; set; }

    // group C: manufacturing / construction
    public ManufacturingManager? BuilderKey { get; set; }

    // group D: travel
    public GameObject? Destination { get; set; }     // destination key (fleet, sector, system)
    public int Eta { get; set; }
    /// <summary>
    /// The route ran through an enemy-blockaded sector on arrival: the star
    /// system escorts of the leading fleet are destroyed (the convoy died
    /// forcing the blockade).
    /// </summary>
    public bool DestroyedRunningBlockade { get; set; }

    // group E: troop transport
    public int WithdrawPercent { get; set; }
    /// <summary>
    /// A cloaking device decoy combat unit faces this unit's detector when
    /// detectors fire: the detector is disarmed for the round.
    /// </summary>
    public bool DetectorIsDecoyed { get; set; }

    // group D addendum: combat damage
    /// <summary>
    /// Accumulated hull-damage points against this unit this battle, in
    /// victim-hull-ship units (capital/cruiser = 3, destroyer = 4,
    /// assault/corvette = 5; the fighter family uses its own scale of 1 per
    /// ship). Scaled by <see cref="SquadSizeDamage"/>/100 into a fraction
    /// of Hull 1 via DamagePercentTable. Reset at the battle's post-
    /// processing.
    /// </summary>
    public int HullDamage { get; set; }
    /// <summary>
    /// Per-kind squad-member-damage accumulators, in the family's own unit
    /// scale (battalions, or fighters for the fighter family). Deaths apply
    /// at post-processing: squad size is damaged first, then hull damage
    /// strikes occupied ships down to the squad's remaining head count.
    /// </summary>
    public int SquadSizeDamage { get; set; }
    public bool RepairActive { get; set; }
    public bool FastRepair { get; set; }

    // group F: critical hits — the six-way bag over the object's own kind's
    // keys (engines, navigation, hyperdrive for ships; sensors, weapons,
    // shields for fighters and seat-less fighter squadrons)
    public CriticalHitCounts CriticalHits { get; set; }
    /// <summary>
    /// Both accessors take the kind index straight through to CriticalHitCounts; the setter
    /// replaces the whole bag with a new copy rather than changing it in place.
    /// </summary>
    public int Critical(int k) => CriticalHits[k];
    public void SetCritical(int k, int value) => CriticalHits = CriticalHits.With(k, value);

    // group G: hyperspace
    public int IonAccumulator { get; set; }
    public int LaserAccumulator { get; set; }
    public int ShieldsAbsorbed { get; set; }

    // group H: beginner text
    public bool AckedReal { get; set; }
    public SideSet AckedViews { get; set; }

    // -------- containment ---------------------------------------------------

    /// <summary>True once the object has been detached from every container.</summary>
    public bool Deleted { get; internal set; }

    public GameObject? Container { get; private set; }

    public IReadOnlyList<GameObject> Contents => _contents;

    /// <summary>
    /// The family sits in the high 32 bits and the pool index in the low 32, so sorting by key
    /// groups objects by family first and by index within a family.
    /// </summary>
    public ulong Key => (ulong)Family.Of(Type) << 32 | Id;

    public T Add<T>(T item) where T : GameObject
    {
        // Detaching from the old container first keeps an object in at most one contents list;
        // re-adding to the same container moves it to its sorted place rather than duplicating it.
        item.Container?._contents.Remove(item);
        item.Container = this;
        // insert in ascending key order (holders keep their lists sorted)
        int index = _contents.FindLastIndex(o => o.Key <= item.Key) + 1;
        _contents.Insert(index, item);
        return item;
    }

    public void Remove()
    {
        // Removing an object with no container does nothing, so calling this twice is harmless.
        Container?._contents.Remove(this);
        Container = null;
    }

    /// <summary>The star system this object is in or is (for systems).</summary>
    public virtual StarSystem? System => this is StarSystem ? (StarSystem?)this : Container?.System;

    public uint Ref => SdRef.Make(Family.Of(Type), Id);

    /// <summary>
    /// Type prints as eight hex digits and Id as hex without padding.
    /// </summary>
    public override string ToString() => $"{Type:X8}#{Id:X} ({Owner})";
}

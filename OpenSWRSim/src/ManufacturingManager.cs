namespace OpenSWR.Sim;

/// <summary>
/// Building marker pseudo-object: created with no truth value, true once a
/// manufacturing order carries it to completion; destruction comes only
/// from project management with the completed points intact (a captured one
/// keeps the order so the new owner finishes the build).
/// </summary>
public sealed class ManufacturingManager : GameObject
{
    // kinds in the original's serialization slot order (0 shipyard, 1 mine,
    // 2 refinery, 3 citadel, 4 forest moon, 5 police facility, 6 formal
    // military base, 7 naval base); which record table a kind draws from is
    // the record layout's per-kind flag, not a property of the value.
    public override StarSystem? System { get; }
    public ManufacturingKind Kind { get; }
    /// <summary>Managers are pseudo-objects of family 0xF4, one type per kind.</summary>
    public ManufacturingManager(StarSystem system, ManufacturingKind kind, uint id)
        : base(OpenSWR.Data.Dat.SdRef.Make(0xF4, (uint)kind), Owner.None, id) => (System, Kind, TargetKey) = (system, kind, system);
    /// <summary>
    /// Display side: no side once destroyed; otherwise the side of the
    /// star system it is in.
    /// </summary>
    public override Owner Owner
    {
        // When not destroyed this dereferences System, so a manager with no system would throw
        // here; the setter ignores every value.
        get => Destroyed ? Owner.Neutral : System!.Owner;
        set { }
    }
    /// <summary>
    /// Orders run in insertion order, so the position in the list decides which order is handled
    /// next.
    /// </summary>
    public List<GameObject> Orders { get; } = new();   // carried out in insertion order
    /// <summary>
    /// Compared against the ETA for the order's progress: set at request
    /// creation to the total cost (facilities use ETA rather than raw cost
    /// — a one-week wait between points), grows only while the order is the
    /// head of the queue, never beyond a projected unit's accumulated live
    /// cost plus one point.
    /// </summary>
    public int CompletedPoints { get; set; }
    public int Overflow { get; set; }
    public GameObject? TargetKey { get; set; }                    // unit being built (non-Alliance, non-unaligned)
    /// <summary>
    /// There is one slot per side, sized by SideList.Stride like the per-side arrays on StarSystem.
    /// </summary>
    public GameObject?[] ViewTargetKey { get; } = new GameObject?[SideList.Stride];
    /// <summary>Submitted to a facility: skips the utilisation computation.</summary>
    public bool Reserved { get; set; }
}

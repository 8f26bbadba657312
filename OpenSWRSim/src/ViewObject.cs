/*
 * Snapshot of one game object as a deck card, with owner, status flags, mission and a family-range
 * test.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim;

/// One deck card (JPI.DOC:443-451).
public readonly record struct ViewObject(
    GameObject Object,
    Owner Owner,
    bool Existing,
    bool Usable,
    bool Enroute,
    bool Destroyed,
    bool Completed,
    bool Damaged,
    Mission Mission
)
{
    public uint Family => Sim.Family.Of(Object.Type);

    /// <summary>
    /// Half-open: In(10, 20) includes family 10, excludes 20.
    /// </summary>
    public bool In(uint lo, uint hi) => Family >= lo && Family < hi;
}

/*
 * Holds an immutable snapshot of owner, location, status flags, support and builder; equality
 * compares every field.
 */
namespace OpenSWR.Sim;

/// <summary>
/// Blockade and Battle default to false when callers omit them.
/// </summary>
public readonly record struct Seen(
    Owner Owner,
    bool Destroyed,
    bool Enroute,
    GameObject Location,
    bool Uprising,
    bool Populated,
    bool Captured,
    int Support,
    bool Completed,
    ManufacturingManager? BuilderKey,
    bool Explored,
    bool EnrouteActive,
    bool Blockade = false,
    bool Battle = false
);

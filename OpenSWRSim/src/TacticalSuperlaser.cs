using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>One fired Tactical combatant superlaser.</summary>
public readonly record struct TacticalSuperlaser(int Turn, TacticalUnit To);

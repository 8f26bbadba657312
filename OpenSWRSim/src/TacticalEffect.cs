namespace OpenSWR.Sim;

/// <summary>One shot's rendering effect: the unit, its weapon and the effect kind.</summary>
public readonly record struct TacticalEffect(TacticalUnit Unit, int Weapon, int Kind);

namespace OpenSWR.Sim;

/// <summary>Outcome for fighters: how many are left and the carrier holding them, if any.</summary>
public readonly record struct FighterResult(int Left, GameObject? Carrier);

/// <summary>Outcome for a ship: its hull and the state of its speed, shield, hyperdrive, tractor beam
/// and weapons.</summary>
public readonly record struct ShipResult(int Hull, int Speed, int Shield, int Hyperdrive, int Tractor, int Weapon);

/// <summary>Outcome for a Death Star: its hull and whether it is still alive.</summary>
public readonly record struct DeathStarResult(int Hull, bool Alive);

/// <summary>
/// A resolved fleet battle in one system: the day, the system, the winner, the sides drawn into the
/// fight, the unit losses on the two main sides, and optionally the units involved.
/// </summary>
public sealed record BattleReport(int Day, StarSystem System, Owner Won, Owner[] Sides,
    int AllianceLost, int EmpireLost, IReadOnlyList<GameObject>? Units = null);

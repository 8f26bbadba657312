/*
 * Holds one battle's outcome, with fighter, ship and Death Star results each keyed by GameObject.
 */
using OpenSWR.Data;
using System.Collections.Generic;

namespace OpenSWR.Sim;

public sealed record BattleResult(
    bool Auto,
    int[] S,
    IReadOnlyDictionary<GameObject, FighterResult> Fighters,
    IReadOnlyDictionary<GameObject, ShipResult> Ships,
    IReadOnlyDictionary<GameObject, DeathStarResult> DeathStars
);

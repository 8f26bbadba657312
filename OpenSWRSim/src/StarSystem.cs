using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// Runtime star system: per-system scalars, control state, battle scratch
/// and the per-side manufacturing managers.
/// </summary>
public sealed class StarSystem : GameObject
{
    public SystemRecord Definition { get; }
    public Sector Sector { get; }
    /// <summary>Type and id come from the definition's reference, so <see cref="GameObject.Ref"/> is that reference.</summary>
    public StarSystem(SystemRecord definition, Sector sector)
        : base(definition.Common.Ref, Owner.None, SdRef.IndexOf(definition.Common.Ref)) => (Definition, Sector) = (definition, sector);
    public bool IsCore => Sector.IsCore;
    /// <summary>
    /// Index within <c>StarsystemsDAT.systems</c> (the pool order). Setup
    /// passes refer to systems by it rather than by the facility-display
    /// ordinal.
    /// </summary>
    public int InitIndex { get; init; }   // pool index, needed for setup

    // per-system scalars
    public bool Disloyal { get; set; }
    public bool Populated { get; set; }
    public int Support { get; set; }            // species support, 0-100
    public int Energy { get; set; }             // regeneration column
    public int RawMaterials { get; set; }
    public int UsedEnergy { get; set; }
    public int UsedRaw { get; set; }
    public int ProductionModifier { get; set; } // in percent
    public int SmugglingPercent { get; set; }
    public bool Garrisoned { get; set; }
    public SystemControl Control { get; set; }
    public bool NeverBeenControlled { get; set; }
    /// <summary>
    /// The last system to flip sides, awaiting its standalone base
    /// assessment (only one pending system per sector).
    /// </summary>
    public bool Uprising { get; set; }
    public bool Suppressing { get; set; }
    /// <summary>
    /// Strategic annotations, not consulted by the battle machine: the
    /// facility's nearby state consulted by the victory assessment and the
    /// intelligence-facility support transfer. The design never writes the
    /// system-level fast-repair latch for the death star.
    /// </summary>
    public bool DeathStarNearby { get; set; }
    /// <summary>Battle annotation; never written by the simulation.</summary>
    public bool CombatUnitFastRepair { get; set; }
    // incident accumulators (received by every string method in turn)
    public int InciteTotal { get; set; }
    public int SubdueTotal { get; set; }
    // incident-derived support change, applied once by the post battle setup
    public int IncidentSupportDelta { get; set; }
    /// <summary>
    /// Garrison planned soldier count: the character holder's requirement
    /// rating before support factoring, the character filler's computed
    /// requirement before any adjustments — never the living count.
    /// </summary>
    public int GarrisonRequirement { get; set; }
    /// <summary>
    /// Defensive excess beyond the requirement, created in the objective
    /// evaluator's third branch and consumed by that step's redistribution;
    /// cleared at the end of it.
    /// </summary>
    public int GarrisonSurplus { get; set; }

    // battle scratch (live only while a combat action is in flight)
    public bool BattlePending { get; set; }
    public bool BattleToHost { get; set; }
    public bool Blockade { get; set; }
    public bool Battle { get; set; }
    public bool Explored { get; set; }
    /// <summary>
    /// A value of 0 here means no side has been chosen.
    /// </summary>
    public Owner BattleReady { get; set; }      // side agreed to battle seat outward (0 = caller decides)
    public Owner BattleWon { get; set; }        // ownership absorbed by the winner (0 = victim)
    public Owner ControlBattleWon { get; set; } // source of a successful control change
    public Owner BattleWithdrew { get; set; }
    public Owner Blockader { get; set; }
    // system-level per-side losses, filled by the distribution from the
    // system's ADAT and played out through the display
    public int[] BattleLoss { get; } = new int[SideList.Stride];
    public int[] AssaultLoss { get; } = new int[SideList.Stride];
    public int[] BombardLoss { get; } = new int[SideList.Stride];
    /// <summary>
    /// The slots start null; each is indexed by side.
    /// </summary>
    public ManufacturingManager[] Managers { get; } = new ManufacturingManager[SideList.Stride];

    /// <summary>Drawn-parameter accessor: side 1 reads Support, other sides 100 − Support.</summary>
    public int SupportFor(Owner side) => side == Owner.Alliance ? Support : 100 - Support;
}

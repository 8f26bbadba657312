namespace OpenSWR.Sim.Ai;

/// <summary>
/// One campaign sector in the AI model: the per-sector flags and sums the sector rules read.
/// </summary>
public sealed class AiSector
{
    /// <summary>Creates an empty model sector for one campaign sector, starting dirty.</summary>
    public AiSector(Sector sector)
    {
        // The sector is stored before the list is made. Systems are added later by the model, so a
        // freshly built sector has an empty list.
        Sector = sector;
        // The list starts empty, not null, so a sector with no systems can be walked safely and
        // adds nothing to any sum.
        Systems = [];
        // A new sector starts dirty, so the first refresh counts its zone, hub, theater and sums.
        Dirty = true;
    }

    /// <summary>The campaign sector.</summary>
    public Sector Sector { get; }

    /// <summary>The model star systems in this sector, in the order the model built them.</summary>
    public List<AiSystem> Systems { get; }

    /// <summary>True after a role or base change; the zone, hub, theater, and sums then recount.</summary>
    public bool Dirty { get; set; }

    /// <summary>Raw client output: value-typed numeric state read directly by the key evaluators.</summary>
    public int Key { get; set; }

    /// <summary>True when at least one owned legal system has passed the contact and supply checks.</summary>
    public bool OwnUnblockaded { get; set; }

    /// <summary>True when this sector is under uprising.</summary>
    public bool OwnUprising { get; set; }

    /// <summary>True when this sector is eligible for a new shipyard role.</summary>
    public bool ShipyardSlot { get; set; }

    /// <summary>True when this sector is eligible for a new training role.</summary>
    public bool TrainingSlot { get; set; }

    /// <summary>True when this sector is eligible for a new construction role.</summary>
    public bool ConstructionSlot { get; set; }

    /// <summary>True when this owned sector has a watched star system with a mine site.</summary>
    public bool MineSite { get; set; }

    /// <summary>True when this owned sector has a watched star system with a refinery site.</summary>
    public bool RefinerySite { get; set; }

    /// <summary>True when an unblockaded owned sector has free energy.</summary>
    public bool HasFreeEnergy { get; set; }

    /// <summary>True when an unblockaded owned sector has free raw material.</summary>
    public bool HasFreeRawMaterial { get; set; }

    /// <summary>True when an owned sector has an idle construction yard.</summary>
    public bool IdleConstructionRole { get; set; }

    /// <summary>True when an owned sector has an idle construction facility.</summary>
    public bool IdleConstruction { get; set; }

    /// <summary>True when a sector that holds defence has a short defence system.</summary>
    public bool RoleDefenceShort { get; set; }

    /// <summary>True when this owned sector has any short defence system.</summary>
    public bool DefenceShort { get; set; }

    /// <summary>True when this owned sector has a defence system above target.</summary>
    public bool DefenceSurplus { get; set; }

    /// <summary>True when this owned sector has any non-key populated system defended.</summary>
    public bool DefendedNonKey { get; set; }

    /// <summary>True when this owned sector has a system below its full garrison target.</summary>
    public bool GarrisonShort { get; set; }

    /// <summary>True when this owned sector has a garrison above its full target.</summary>
    public bool GarrisonSurplus { get; set; }

    /// <summary>True when this owned sector has an attack garrison above its target.</summary>
    public bool AttackGarrisonSurplus { get; set; }

    /// <summary>True when this owned sector has a defence garrison above its target.</summary>
    public bool DefenseGarrisonSurplus { get; set; }

    /// <summary>True when this owned sector has low unrest support.</summary>
    public bool GarrisonTroopsShort { get; set; }

    /// <summary>True when this sector has a theater garrison short and fleet ops are still permitted.</summary>
    public bool RoleGarrisonShort { get; set; }

    /// <summary>True when this owned sector has a system below its full fighter target.</summary>
    public bool FighterShort { get; set; }

    /// <summary>True when this owned sector has spare assault, defence, or interceptor fighters.</summary>
    public bool HasUsableFighterSurplus { get; set; }

    /// <summary>True when this sector has a theater fighter short and fleet ops are still permitted.</summary>
    public bool RoleFighterShort { get; set; }

    /// <summary>True when this sector has an owned legal fighter base.</summary>
    public bool OwnFighters { get; set; }

    /// <summary>True when this patrolling sector has a short assault, defence, or interceptor-ready system.</summary>
    public bool UsableFighterShort { get; set; }

    /// <summary>True when this sector has a legal shipyard or training role system.</summary>
    public bool HasRoleSystem { get; set; }

    /// <summary>True when this sector contains a key system.</summary>
    public bool KeySystem { get; set; }

    /// <summary>True when this sector contains an enemy key-system trigger.</summary>
    public bool EnemyKeySystem { get; set; }

    /// <summary>True when this sector has owned shipyard production room.</summary>
    public bool HasShipProduction { get; set; }

    /// <summary>True when this training sector has production room.</summary>
    public bool HasTrainingProduction { get; set; }

    /// <summary>True when this construction sector has production room.</summary>
    public bool HasConstructionProduction { get; set; }

    /// <summary>True when this owned sector has a system with character capacity.</summary>
    public bool HasCharacterSite { get; set; }

    /// <summary>True when this sector is in uprising and has no owned fleet for response.</summary>
    public bool HasUprisingNoFleet { get; set; }

    /// <summary>True when this sector or a captured-trust neighbor contains a legal diplomacy target.</summary>
    public bool HasDiplomacyTarget { get; set; }

    /// <summary>True when this sector has a system that is not owned.</summary>
    public bool HasNotOwn { get; set; }

    /// <summary>True when this sector has an enemy character, not seen by this player.</summary>
    public bool HasEnemyCharacter { get; set; }

    /// <summary>True when this sector has an enemy major character, not seen by this player.</summary>
    public bool HasEnemyMajor { get; set; }

    /// <summary>True when this sector is enemy-side adjacent and has an unowned same-sector route.</summary>
    public bool HasEnemySupported { get; set; }

    /// <summary>True when this sector is adjacent to another sector owned by a side the AI is at war with.</summary>
    public bool HasClaimed { get; set; }

    /// <summary>True when this sector has an enemy mine operation, not seen by this player.</summary>
    public bool HasEnemyMines { get; set; }

    /// <summary>True when this sector has an enemy refinery operation, not seen by this player.</summary>
    public bool HasEnemyProducers { get; set; }

    /// <summary>True when this sector has an enemy fleet, not seen by this player.</summary>
    public bool EnemyFleetSeen { get; set; }

    /// <summary>True when this sector has an AI character captured by an enemy, not seen by this player.</summary>
    public bool HasOwnCaptured { get; set; }

    /// <summary>True when this sector has an enemy death star, not seen by this player.</summary>
    public bool HasEnemyDeathStar { get; set; }

    /// <summary>True when this neutral-or-enemy sector is one of the legal diplomacy targets.</summary>
    public bool OpenDiplomacyTarget { get; set; }

    /// <summary>True when this owned sector has poor support.</summary>
    public bool OwnLowSupport { get; set; }

    /// <summary>True when this sector has an Unexplored marker with the catchment flag set and reconnaissance is permitted.</summary>
    public bool ReconMark { get; set; }

    /// <summary>True when this sector has an Unexplored marker without the catchment flag and espionage is permitted.</summary>
    public bool EspionageMark { get; set; }

    /// <summary>True when every listed system in this sector is explored.</summary>
    public bool AllExplored { get; set; }

    /// <summary>True when every listed system in this sector is populated.</summary>
    public bool AllPopulated { get; set; }

    /// <summary>True when this sector has no owner and every listed system has population.</summary>
    public bool AllHeld { get; set; }

    /// <summary>True when this sector is the AI's own space.</summary>
    public bool Own { get; set; }

    /// <summary>True when this sector is enemy-held, not neutral.</summary>
    public bool Enemy { get; set; }

    /// <summary>True when this sector is neutral.</summary>
    public bool Neutral { get; set; }

    /// <summary>True when any system in this sector is a rim system.</summary>
    public bool Rim { get; set; }

    /// <summary>True when this neutral sector has any populated system.</summary>
    public bool NeutralPopulated { get; set; }

    /// <summary>True when this sector holds a system the AI has won or can win for victory.</summary>
    public bool HasVictoryCharacters { get; set; }

    /// <summary>True when this sector has an owned inhabited system without batteries.</summary>
    public bool EnemyNoBatteries { get; set; }

    /// <summary>True when this sector holds the AI's owned Coruscant.</summary>
    public bool OwnCoruscant { get; set; }

    /// <summary>True when this sector has fewer than two enemy generator-core strength total.</summary>
    public bool EnemyFewGenCores { get; set; }

    /// <summary>True when the sector's owned attack-garrison surplus strengthens it past that one alone.</summary>
    public bool AttackTroopSurplus { get; set; }

    /// <summary>True when the sector's owned defence-garrison surplus strengthens it past that one alone.</summary>
    public bool DefenseTroopSurplus { get; set; }

    /// <summary>True when this sector has neither an owned legal system nor the owned Yavin start.</summary>
    public bool OpenTheater { get; set; }

    /// <summary>True when this sector has any shipyard-role system.</summary>
    public bool ShipyardRole { get; set; }

    /// <summary>True when this sector has any known enemy fleets.</summary>
    public bool EnemyFleet { get; set; }

    /// <summary>True when this sector has any known enemy assets.</summary>
    public bool EnemyAssets { get; set; }

    /// <summary>True while no AI character with command kind 3 has been seen aboard an owned fleet.</summary>
    public bool EnemyNoCommandKind3 { get; set; }

    /// <summary>True when this sector is the AI's main defending base.</summary>
    public bool Base { get; set; }

    /// <summary>True when this sector is one of the AI's two distant assault-front bases.</summary>
    public bool AssaultBase { get; set; }

    /// <summary>True when this sector is one of the AI's two distant defence-front bases.</summary>
    public bool DefenseBase { get; set; }

    /// <summary>True when this sector has any theater command flag.</summary>
    public bool Theater { get; set; }

    /// <summary>True when this sector has a theater-mark order queued.</summary>
    public bool TheaterMark { get; set; }

    /// <summary>True when this sector has a hub system.</summary>
    public bool Hub { get; set; }

    /// <summary>True when this sector has no unvisited unexplored system.</summary>
    public bool NoUnvisited { get; set; }

    /// <summary>True when exploration should stop because Coruscant is known.</summary>
    public bool Coruscant { get; set; }

    /// <summary>True when this sector contains the defending headquarters AI.</summary>
    public bool Headquarters { get; set; }

    /// <summary>Clears the sector flags before a new update.</summary>
    internal void ClearForUpdate()
    {
        // This reset leaves ReconMark, EspionageMark, TheaterMark, NoUnvisited, Dirty and Key as
        // they were, so those values carry across an update.
        OwnUnblockaded = false;
        OwnUprising = false;
        ShipyardSlot = false;
        TrainingSlot = false;
        ConstructionSlot = false;
        MineSite = false;
        RefinerySite = false;
        HasFreeEnergy = false;
        HasFreeRawMaterial = false;
        IdleConstructionRole = false;
        IdleConstruction = false;
        RoleDefenceShort = false;
        DefenceShort = false;
        DefenceSurplus = false;
        DefendedNonKey = false;
        GarrisonShort = false;
        GarrisonSurplus = false;
        AttackGarrisonSurplus = false;
        DefenseGarrisonSurplus = false;
        GarrisonTroopsShort = false;
        RoleGarrisonShort = false;
        FighterShort = false;
        HasUsableFighterSurplus = false;
        RoleFighterShort = false;
        OwnFighters = false;
        UsableFighterShort = false;
        HasRoleSystem = false;
        KeySystem = false;
        EnemyKeySystem = false;
        HasShipProduction = false;
        HasTrainingProduction = false;
        HasConstructionProduction = false;
        HasCharacterSite = false;
        HasUprisingNoFleet = false;
        HasDiplomacyTarget = false;
        HasNotOwn = false;
        HasEnemyCharacter = false;
        HasEnemyMajor = false;
        HasEnemySupported = false;
        HasClaimed = false;
        HasEnemyMines = false;
        HasEnemyProducers = false;
        EnemyFleetSeen = false;
        HasOwnCaptured = false;
        HasEnemyDeathStar = false;
        OpenDiplomacyTarget = false;
        OwnLowSupport = false;
        // The all-systems flags start false here, so a pass that never sets them leaves them
        // false.
        AllExplored = false;
        AllPopulated = false;
        AllHeld = false;
        // Own, Enemy and Neutral are all cleared together. Whichever one the update finds must be
        // set again after this call.
        Own = false;
        Enemy = false;
        Neutral = false;
        Rim = false;
        NeutralPopulated = false;
        HasVictoryCharacters = false;
        EnemyNoBatteries = false;
        OwnCoruscant = false;
        EnemyFewGenCores = false;
        AttackTroopSurplus = false;
        DefenseTroopSurplus = false;
        OpenTheater = false;
        ShipyardRole = false;
        EnemyFleet = false;
        EnemyAssets = false;
        EnemyNoCommandKind3 = false;
        // The sector base marks are cleared every update. This differs from AiSystem, whose base
        // marks survive its ClearForUpdate.
        Base = false;
        AssaultBase = false;
        DefenseBase = false;
        Theater = false;
        Hub = false;
        Coruscant = false;
        Headquarters = false;
    }

    /// <summary>The chunk theater command kind the zone computed for this sector.</summary>
    public int TheaterKind { get; set; }

    /// <summary>The chunk theater command argument the zone computed for this sector.</summary>
    public int TheaterArgument { get; set; }

    /// <summary>The coalition fleet operation keyed on this sector, or 0 when no such operation is live.</summary>
    public int FleetOpKey { get; set; }

    /// <summary>The control value of a one-sided evaluation (theater command match).</summary>
    public int Entry { get; set; }

    /// <summary>Explored systems in this sector.</summary>
    public int Explored { get; set; }

    /// <summary>Populated systems in this sector.</summary>
    public int Populated { get; set; }

    /// <summary>Held systems in this sector.</summary>
    public int Held { get; set; }

    /// <summary>Owned systems in this sector.</summary>
    public int OwnSystems { get; set; }

    /// <summary>Enemy systems in this sector.</summary>
    public int EnemySystems { get; set; }

    /// <summary>Neutral systems in this sector.</summary>
    public int NeutralSystems { get; set; }

    /// <summary>Destroyed systems in this sector.</summary>
    public int Destroyed { get; set; }

    /// <summary>Support available in this sector.</summary>
    public int Support { get; set; }

    /// <summary>Energy available in this sector.</summary>
    public int Energy { get; set; }

    /// <summary>Free energy in this sector.</summary>
    public int FreeEnergy { get; set; }

    /// <summary>Free raw material in this sector.</summary>
    public int FreeRawMaterial { get; set; }

    /// <summary>True defence capacity needed in this sector.</summary>
    public int GarrisonTarget { get; set; }

    /// <summary>Enemy troops to take in this sector.</summary>
    public int EnemyTroopsToTake { get; set; }

    /// <summary>Mines in this sector.</summary>
    public int Mines { get; set; }

    /// <summary>Refineries in this sector.</summary>
    public int Refineries { get; set; }

    /// <summary>Theater shipyards in this sector.</summary>
    public int RoleShipyards { get; set; }

    /// <summary>Active theater shipyards in this sector.</summary>
    public int Shipyards { get; set; }

    /// <summary>Theater training teams in this sector.</summary>
    public int RoleTrainingFacilities { get; set; }

    /// <summary>Active training teams in this sector.</summary>
    public int TrainingFacilities { get; set; }

    /// <summary>Theater construction yards in this sector.</summary>
    public int RoleConstructionYards { get; set; }

    /// <summary>Active construction yards in this sector.</summary>
    public int ConstructionYards { get; set; }

    /// <summary>Generator cores in this sector.</summary>
    public int GenCores { get; set; }

    /// <summary>Death star shields in this sector.</summary>
    public int DeathStarShields { get; set; }

    /// <summary>Batteries in this sector.</summary>
    public int Batteries { get; set; }

    /// <summary>Usable fighters in this sector.</summary>
    public int Fighters { get; set; }

    /// <summary>Usable fighter firepower in this sector.</summary>
    public int FighterFirepower { get; set; }

    /// <summary>Theater systems whose defence falls short, in this sector.</summary>
    public int DefenceShortSystems { get; set; }

    /// <summary>Theater systems whose defence exceeds the target, in this sector.</summary>
    public int DefenceSurplusSystems { get; set; }

    /// <summary>Troops still needed to meet the target, in this sector.</summary>
    public int TroopShortfall { get; set; }

    /// <summary>Troops above the target, in this sector.</summary>
    public int TroopSurplus { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int Troops { get; set; }

    /// <summary>Theater systems whose fighters fall short, in this sector.</summary>
    public int FighterShortSystems { get; set; }

    /// <summary>Usable fighters above the target, in this sector.</summary>
    public int UsableFighterSurplus { get; set; }

    /// <summary>Support upkeep of garrisoned troops, in this sector.</summary>
    public int TroopMaintenance { get; set; }

    /// <summary>Upkeep of defence-role defences, in this sector.</summary>
    public int DefenceMaintenance { get; set; }

    /// <summary>Upkeep of defence-role fighters, in this sector.</summary>
    public int FighterMaintenance { get; set; }

    /// <summary>Upkeep of defence-role producers, in this sector.</summary>
    public int ProducerMaintenance { get; set; }

    /// <summary>Enemy energy in use in this sector.</summary>
    public int EnemyUsedEnergy { get; set; }

    /// <summary>Enemy mines in this sector.</summary>
    public int EnemyMines { get; set; }

    /// <summary>Enemy refineries in this sector.</summary>
    public int EnemyRefineries { get; set; }

    /// <summary>Owned shipyards outside the defence roles, in this sector.</summary>
    public int OtherShipyards { get; set; }

    /// <summary>Owned training facilities outside the theater role, in this sector.</summary>
    public int OtherTrainingFacilities { get; set; }

    /// <summary>Owned construction yards outside the construction role, in this sector.</summary>
    public int OtherConstructionYards { get; set; }

    /// <summary>Enemy generator cores in this sector.</summary>
    public int EnemyGenCores { get; set; }

    /// <summary>Enemy death star shields in this sector.</summary>
    public int EnemyDeathStarShields { get; set; }

    /// <summary>Upkeep of defence-role enemy producers, in this sector.</summary>
    public int EnemyProducerMaintenance { get; set; }

    /// <summary>Largest enemy troop need among the sector's systems.</summary>
    public int MaxEnemyTroopsToTake { get; set; }

    /// <summary>Largest enemy fighter count among the sector's systems.</summary>
    public int MaxEnemyFighters { get; set; }

    /// <summary>Largest enemy antifighter firepower among the sector's systems.</summary>
    public int MaxEnemyFighterAntiFighterFirepower { get; set; }

    /// <summary>Largest enemy unit count among the sector's systems.</summary>
    public int MaxEnemyUnits { get; set; }

    /// <summary>Weakest unguarded enemy generator core strength.</summary>
    public int MinUnguardedGenCoreStrength { get; set; }

    /// <summary>Owned explored systems in this sector.</summary>
    public int OwnExploredSystems { get; set; }

    /// <summary>Shipyard production value in this sector.</summary>
    public int ShipProduction { get; set; }

    /// <summary>Training production value in this sector.</summary>
    public int TrainingProduction { get; set; }

    /// <summary>Construction production value in this sector.</summary>
    public int ConstructionProduction { get; set; }

    /// <summary>Owned systems with character capacity in this sector.</summary>
    public int CharacterSites { get; set; }

    /// <summary>Systems in this sector in uprising.</summary>
    public int UprisingNoFleet { get; set; }

    /// <summary>Legal neutral or enemy diplomacy targets in this sector.</summary>
    public int DiplomacyTargets { get; set; }

    /// <summary>Not-owned systems in this sector.</summary>
    public int NotOwn { get; set; }

    /// <summary>Enemy characters in this sector.</summary>
    public int EnemyCharacters { get; set; }

    /// <summary>Enemy major characters in this sector.</summary>
    public int EnemyMajors { get; set; }

    /// <summary>Enemy-side systems supported in this sector.</summary>
    public int EnemySupported { get; set; }

    /// <summary>Systems in this sector claimed through the war.</summary>
    public int Claimed { get; set; }

    /// <summary>Owned characters captured by enemies in this sector.</summary>
    public int OwnCaptured { get; set; }

    /// <summary>Enemy death stars in this sector.</summary>
    public int EnemyDeathStars { get; set; }

    /// <summary>Owned key-system hubs with poor support in this sector.</summary>
    public int LowSupportHubs { get; set; }

    /// <summary>Theater power balance for this sector.</summary>
    public int TheaterBalance { get; set; }

    /// <summary>Known enemy firepower in this sector.</summary>
    public int EnemyFirepower { get; set; }

    /// <summary>Known enemy antifighter firepower in this sector.</summary>
    public int EnemyAntiFighterFirepower { get; set; }

    /// <summary>Known enemy fleet fighters in this sector.</summary>
    public int EnemyFleetFighters { get; set; }

    /// <summary>Victory-point characters in this sector.</summary>
    public int VictoryCharacters { get; set; }

    /// <summary>Owned unblockaded key systems in this sector.</summary>
    public int UnblockadedKeySystems { get; set; }

    /// <summary>Resets the sums the zone pass accumulates.</summary>
    internal void ClearSums()
    {
        // This reset does not cover TheaterKind, TheaterArgument, FleetOpKey or Entry, so those
        // keep their last computed values across a new sum pass.
        Explored = 0;
        Populated = 0;
        Held = 0;
        OwnSystems = 0;
        EnemySystems = 0;
        NeutralSystems = 0;
        Destroyed = 0;
        Support = 0;
        Energy = 0;
        FreeEnergy = 0;
        FreeRawMaterial = 0;
        GarrisonTarget = 0;
        EnemyTroopsToTake = 0;
        Mines = 0;
        Refineries = 0;
        RoleShipyards = 0;
        // Each role count and its active count are reset as a pair, because the pass accumulates
        // them side by side.
        Shipyards = 0;
        RoleTrainingFacilities = 0;
        TrainingFacilities = 0;
        RoleConstructionYards = 0;
        ConstructionYards = 0;
        GenCores = 0;
        DeathStarShields = 0;
        Batteries = 0;
        Fighters = 0;
        FighterFirepower = 0;
        DefenceShortSystems = 0;
        DefenceSurplusSystems = 0;
        TroopShortfall = 0;
        TroopSurplus = 0;
        Troops = 0;
        FighterShortSystems = 0;
        UsableFighterSurplus = 0;
        TroopMaintenance = 0;
        DefenceMaintenance = 0;
        FighterMaintenance = 0;
        ProducerMaintenance = 0;
        EnemyUsedEnergy = 0;
        EnemyMines = 0;
        EnemyRefineries = 0;
        OtherShipyards = 0;
        OtherTrainingFacilities = 0;
        OtherConstructionYards = 0;
        EnemyGenCores = 0;
        EnemyDeathStarShields = 0;
        EnemyProducerMaintenance = 0;
        // The Max fields restart at zero, so a sector with no enemy presence reports zero for each
        // largest value.
        MaxEnemyTroopsToTake = 0;
        MaxEnemyFighters = 0;
        MaxEnemyFighterAntiFighterFirepower = 0;
        MaxEnemyUnits = 0;
        // This minimum also restarts at zero rather than at a high value.
        MinUnguardedGenCoreStrength = 0;
        OwnExploredSystems = 0;
        ShipProduction = 0;
        TrainingProduction = 0;
        ConstructionProduction = 0;
        CharacterSites = 0;
        UprisingNoFleet = 0;
        DiplomacyTargets = 0;
        NotOwn = 0;
        EnemyCharacters = 0;
        EnemyMajors = 0;
        EnemySupported = 0;
        Claimed = 0;
        OwnCaptured = 0;
        EnemyDeathStars = 0;
        LowSupportHubs = 0;
        // TheaterBalance is zeroed with the other sums, so the balance is rebuilt from scratch on
        // each pass rather than adjusted.
        TheaterBalance = 0;
        EnemyFirepower = 0;
        EnemyAntiFighterFirepower = 0;
        EnemyFleetFighters = 0;
        VictoryCharacters = 0;
        // After this call every listed sum is zero. A sector whose systems add nothing reports
        // zero throughout.
        UnblockadedKeySystems = 0;
    }
}

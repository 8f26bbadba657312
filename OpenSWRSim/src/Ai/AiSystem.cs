namespace OpenSWR.Sim.Ai;

/// <summary>
/// One campaign star system in the AI model. Keeps classification and counters as bool and int
/// properties. SetRole and the base-mark methods dirty the system so the next refresh recounts it.
/// </summary>
public sealed class AiSystem
{
    /// <summary>
    /// The model is held so that role and base changes can be reported through DirtySystem instead
    /// of setting Dirty here.
    /// </summary>
    private readonly WorldModel model;

    /// <summary>
    /// Creates the model entry for one star system. Campaign star systems start dirty, so the first
    /// refresh recounts every counter.
    /// </summary>
    public AiSystem(StarSystem system, WorldModel model)
    {
        // The model reference is stored first because every role and base method reports through
        // it.
        this.model = model;
        System = system;
        // A new entry starts dirty, so the first refresh counts it even though no role or base
        // change has happened yet.
        Dirty = true;
    }

    /// <summary>The campaign star system.</summary>
    public StarSystem System { get; }

    /// <summary>The model sector, assigned when the model builds its sector list.</summary>
    public AiSector? Sector { get; set; }

    /// <summary>True after something other than a refresh changed a role flag or a base mark.</summary>
    public bool Dirty { get; set; }

    /// <summary>
    /// Assigns a role flag and dirties the system. Setting a flag to its current value does nothing.
    /// </summary>
    public void SetRole(SystemRole role, bool on)
    {
        // Returning early when the flag already holds the asked value means a repeated call never
        // dirties the system. Only a real change causes a recount.
        if (HasRoleOf(role) == on)
            return;

        // This mapping must stay in step with HasRoleOf. If the two disagree, the early return
        // above compares one flag and the switch writes another.
        switch (role)
        {
            case SystemRole.Shipyard: ShipyardRole = on; break;
            case SystemRole.Training: TrainingRole = on; break;
            case SystemRole.Construction: ConstructionRole = on; break;
            case SystemRole.Mine: MineRole = on; break;
            // Any role value not named above, including values outside the enum, lands on
            // DefenceRole, just as HasRoleOf reads it.
            default: DefenceRole = on; break;
        }

        // The system is dirtied only after the flag is written, so the recount sees the new role.
        model.DirtySystem(this);
    }

    /// <summary>True when the named role flag is on.</summary>
    public bool HasRoleOf(SystemRole role) => role switch
    {
        SystemRole.Shipyard => ShipyardRole,
        SystemRole.Training => TrainingRole,
        SystemRole.Construction => ConstructionRole,
        SystemRole.Mine => MineRole,
        _ => DefenceRole,
    };

    /// <summary>Clears both front base marks.</summary>
    public void ClearBaseMarks()
    {
        // Base is left alone here. Only the two front marks are tested and cleared, so a system
        // with just Base set returns without a recount.
        if (!AssaultBase && !DefenseBase)
            return;

        // Both front marks are cleared together, and a single dirty call covers the pair.
        AssaultBase = false;
        DefenseBase = false;
        model.DirtySystem(this);
    }

    /// <summary>Marks or clears the generic base mark.</summary>
    public void MarkBase(bool on)
    {
        // Setting Base to its current value leaves the system clean.
        if (Base == on)
            return;

        // This touches only Base. AssaultBase and DefenseBase keep their values.
        Base = on;
        model.DirtySystem(this);
    }

    /// <summary>Clears every base mark.</summary>
    public void ClearBases()
    {
        // The system is dirtied only when at least one of the three marks was set. Clearing an
        // already clear system does not force a recount.
        if (!AssaultBase && !DefenseBase && !Base)
            return;

        // This clears everything ClearBaseMarks clears and MarkBase(false) clears, with one dirty
        // call instead of two.
        AssaultBase = false;
        DefenseBase = false;
        Base = false;
        model.DirtySystem(this);
    }

    /// <summary>
    /// Gives the system the construction role in place of the mine and defence roles, and dirties it
    /// so the counts are redone on the next update.
    /// </summary>
    public void TakeConstructionRole()
    {
        // Unlike SetRole, this has no early return. It always dirties, even when the system
        // already held only the construction role.
        ConstructionRole = true;
        // The flags are written directly rather than through SetRole, so the three changes cost
        // one dirty call. ShipyardRole and TrainingRole are untouched.
        MineRole = false;
        DefenceRole = false;
        model.DirtySystem(this);
    }

    /// <summary>
    /// Clears the fleet-progress marks, so old marks cannot block this system from further claims.
    /// </summary>
    public void ClearClaimMarks()
    {
        // None of these four marks leads to a dirty call. Clearing claims never forces a recount.
        AttackMark = false;
        AssaultMark = false;
        BombardMark = false;
        MoveMark = false;
    }

    /// <summary>
    /// Raw client output: value-typed numeric state read directly by the key evaluators. The
    /// refresh pipeline owns these fields.
    /// </summary>
    public int Key { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int Side { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int Owner { get; set; }

    /// <summary>
    /// True when this star system is in uprising: its owner is not in control and the player of the
    /// system is the system owner under procedural government.
    /// </summary>
    public bool Uprising { get; set; }

    /// <summary>True when this star system is blockaded: its owner is not in control under tactical government.</summary>
    public bool Blockade { get; set; }

    /// <summary>True when an owned star system has free supply of energy.</summary>
    public bool HasFreeEnergy { get; set; }

    /// <summary>True when an owned star system has free supply of raw material.</summary>
    public bool HasFreeRawMaterial { get; set; }

    /// <summary>True when this watched star system keeps a mine site.</summary>
    public bool MineSite { get; set; }

    /// <summary>True when this watched star system keeps a refinery site.</summary>
    public bool RefinerySite { get; set; }

    /// <summary>True when an owned legal system has an idle shipyard or its shipyard role.</summary>
    public bool IdleShipyard { get; set; }

    /// <summary>True when an owned legal system has an idle training facility or its training role.</summary>
    public bool IdleTraining { get; set; }

    /// <summary>True when an owned legal system has an idle construction yard or its construction role.</summary>
    public bool IdleConstruction { get; set; }

    /// <summary>True when an owned legal system has a producer set to mine or refine.</summary>
    public bool UsableProducer { get; set; }

    /// <summary>True when this inhabited system needs more garrison to meet its full requirement.</summary>
    public bool GarrisonShort { get; set; }

    /// <summary>True when this inhabited system needs more defence.</summary>
    public bool DefenceShort { get; set; }

    /// <summary>True when this inhabited system has too few generator cores for its hub role.</summary>
    public bool GenCoreShort { get; set; }

    /// <summary>True when an owned inhabited system has assault and defence troops above its full garrison target.</summary>
    public bool GarrisonSurplus { get; set; }

    /// <summary>True when an unrest troop need in this system is not covered by troops already en route.</summary>
    public bool GarrisonTroopsShort { get; set; }

    /// <summary>True when this owned inhabited system is short of assault, defence, or interceptor fighters.</summary>
    public bool FighterShort { get; set; }

    /// <summary>True when this owned inhabited system has assault, defence, or interceptor fighters.</summary>
    public bool OwnFighters { get; set; }

    /// <summary>True when an owned legal patrolling system has assault, defence, or interceptor fighters.</summary>
    public bool UsableFighterShort { get; set; }

    /// <summary>True when this watched star system is the watched shipyard target.</summary>
    public bool ShipyardRole { get; set; }

    /// <summary>True when this star system holds the supervised training-production target role.</summary>
    public bool TrainingRole { get; set; }

    /// <summary>True when this star system holds the construction role the AI supervises.</summary>
    public bool ConstructionRole { get; set; }

    /// <summary>True when this star system holds the mine role the AI supervises.</summary>
    public bool MineRole { get; set; }

    /// <summary>True when this star system holds the defence role the AI supervises.</summary>
    public bool DefenceRole { get; set; }

    /// <summary>True when this watched star system is calm and bears no AI unit role.</summary>
    public bool CalmWithoutRole { get; set; }

    /// <summary>True when this star system still needs attack-garrison troops for the assault role.</summary>
    public bool AttackGarrison { get; set; }

    /// <summary>True when this star system still needs defence-garrison troops for the defence role.</summary>
    public bool DefenseGarrison { get; set; }

    /// <summary>True when complete defence would need more than one death-star shield.</summary>
    public bool DeathStarShieldWanted { get; set; }

    /// <summary>True when this system defines one of the AI's known win routes.</summary>
    public bool KeySystem { get; set; }

    /// <summary>True when this owned legal system sits in an explored star system in range of exploration.</summary>
    public bool OwnExplored { get; set; }

    /// <summary>True when this owned system has spare character capacity for another character.</summary>
    public bool CharacterSite { get; set; }

    /// <summary>True when this system's shipyard production would be worth a new ship order.</summary>
    public bool ShipProduction { get; set; }

    /// <summary>True when this training system has room for another unit in production.</summary>
    public bool TrainingProduction { get; set; }

    /// <summary>True when a watched construction system has room for another unit in production.</summary>
    public bool ConstructionProduction { get; set; }

    /// <summary>True when a system in uprising has no fleet and no available construction crew.</summary>
    public bool UprisingNoFleet { get; set; }

    /// <summary>True when this legal diplomacy target sits inside a mixed alliance star system.</summary>
    public bool DiplomacyTarget { get; set; }

    /// <summary>True when this star system is not owned by the AI: neutral or held by another side.</summary>
    public bool NotOwn { get; set; }

    /// <summary>True when a non-neutral side is close to this star system and keeps an unowned same-sector route.</summary>
    public bool EnemySupported { get; set; }

    /// <summary>True when a system owned by a side the AI is at war with is close to this star system.</summary>
    public bool Claimed { get; set; }

    /// <summary>True when an enemy character is stationed here.</summary>
    public bool EnemyCharacter { get; set; }

    /// <summary>True when an enemy character is aboard a fleet in this system.</summary>
    public bool EnemyCharacterAboard { get; set; }

    /// <summary>True when an enemy major character is stationed here.</summary>
    public bool EnemyMajor { get; set; }

    /// <summary>True when an enemy major character is aboard a fleet in this system.</summary>
    public bool EnemyMajorAboard { get; set; }

    /// <summary>True when an AI character captured by the enemy is stationed here.</summary>
    public bool OwnCaptured { get; set; }

    /// <summary>True when an AI character captured by the enemy is aboard a fleet in this system.</summary>
    public bool OwnCapturedAboard { get; set; }

    /// <summary>True when an enemy mine operation is present here.</summary>
    public bool EnemyMines { get; set; }

    /// <summary>True when an enemy refinery operation is present here.</summary>
    public bool EnemyProducers { get; set; }

    /// <summary>True when an enemy generator core is present here.</summary>
    public bool EnemyGenCores { get; set; }

    /// <summary>True when an enemy death star shield is present here.</summary>
    public bool EnemyDeathStarShield { get; set; }

    /// <summary>True when an enemy battery is present here.</summary>
    public bool EnemyBatteries { get; set; }

    /// <summary>True when enemy troops are present here.</summary>
    public bool EnemyTroops { get; set; }

    /// <summary>True when enemy fighters are present here.</summary>
    public bool EnemyFighters { get; set; }

    /// <summary>True when an enemy fleet has ever been seen here.</summary>
    public bool EnemyFleetSeen { get; set; }

    /// <summary>True when an enemy death star has ever been seen here.</summary>
    public bool EnemyDeathStarSeen { get; set; }

    /// <summary>True when an enemy headquarters has ever been seen here.</summary>
    public bool HeadquartersSeen { get; set; }

    /// <summary>True when an enemy-owned stack of the system's capital species is between two and four.</summary>
    public bool EnemyCaptured { get; set; }

    /// <summary>True when the AI knows this star system.</summary>
    public bool Explored { get; set; }

    /// <summary>True when this owned star system has very low support.</summary>
    public bool LowSupport { get; set; }

    /// <summary>True when this star system is an owned legal diplomacy mark.</summary>
    public bool DiplomacyMark { get; set; }

    /// <summary>True when the AI owns this star system.</summary>
    public bool Own { get; set; }

    /// <summary>True when this star system is neutral.</summary>
    public bool Neutral { get; set; }

    /// <summary>True when an enemy side owns this star system.</summary>
    public bool Enemy { get; set; }

    /// <summary>True when this star system has population.</summary>
    public bool Populated { get; set; }

    /// <summary>True when this star system is destroyed.</summary>
    public bool Destroyed { get; set; }

    /// <summary>True when this star system is owned or populated.</summary>
    public bool OwnedOrPopulated { get; set; }

    /// <summary>True when this star system is a frontier system.</summary>
    public bool Rim { get; set; }

    /// <summary>True when this legal defended healthy star system should carry a death-star shield.</summary>
    public bool UsableDeathStarShield { get; set; }

    /// <summary>True when this star system has enough generator cores to be worth watching.</summary>
    public bool ManyGenCores { get; set; }

    /// <summary>True when an enemy fleet that beats the local defence is present here.</summary>
    public bool EnemyFleet { get; set; }

    /// <summary>True when an enemy death star making progress is present here.</summary>
    public bool EnemyDeathStar { get; set; }

    /// <summary>True when an owned inhabited star system has no batteries.</summary>
    public bool NoBatteries { get; set; }

    /// <summary>True when an enemy character with command kind 3 is aboard a fleet here.</summary>
    public bool EnemyCommander { get; set; }

    /// <summary>True when an owned character with command kind 3 is aboard a fleet here.</summary>
    public bool CommandKind3 { get; set; }

    /// <summary>True when this inhabited system needs attack troops beyond its attack-garrison target.</summary>
    public bool AttackTroops { get; set; }

    /// <summary>True when this owned inhabited system needs troops beyond its defence garrison target.</summary>
    public bool DefenseTroops { get; set; }

    /// <summary>True when this system is one of the AI's two reinforcement targets for the assault front.</summary>
    public bool AssaultBase { get; set; }

    /// <summary>True when this owned system is one of the AI's two reinforcement targets for the defence front.</summary>
    public bool DefenseBase { get; set; }

    /// <summary>True when this system is the AI's main defending base for this update.</summary>
    public bool Base { get; set; }

    /// <summary>True when the current usable-fighter sequencer target needs attack or defence troops.</summary>
    public bool GarrisonTaskTarget { get; set; }

    /// <summary>True when attack or assault orders already target this system.</summary>
    public bool AttackMark { get; set; }

    /// <summary>True when assault orders already target this system.</summary>
    public bool AssaultMark { get; set; }

    /// <summary>True when bombard or assault orders already target this system.</summary>
    public bool BombardMark { get; set; }

    /// <summary>True when scheduled movement already targets this system.</summary>
    public bool MoveMark { get; set; }

    /// <summary>True when this star system is Yavin.</summary>
    public bool Yavin { get; set; }

    /// <summary>True when this star system is a hub.</summary>
    public bool Hub { get; set; }

    /// <summary>True when a diplomacy character on a claim route sits at the hub.</summary>
    public bool CharacterClaim { get; set; }

    /// <summary>True when this star system is Coruscant.</summary>
    public bool Coruscant { get; set; }

    /// <summary>True when this star system is the installed headquarters.</summary>
    public bool Headquarters { get; set; }

    /// <summary>True when the system is in uprising or under blockade.</summary>
    public bool Unrest => Uprising || Blockade;

    /// <summary>True when the system holds the construction, mine, or defence role.</summary>
    public bool AnyConstructionRole => ConstructionRole || MineRole || DefenceRole;

    /// <summary>True when the system belongs to any AI unit role.</summary>
    public bool HasRole => ShipyardRole || TrainingRole || AnyConstructionRole;

    /// <summary>Clears the classification flags before counting.</summary>
    internal void ClearForUpdate()
    {
        // This reset covers only the per-refresh classification. Role flags, the three base marks,
        // the four claim marks and Hub are not touched, so they carry across a refresh. Only their
        // own setters change them.
        Uprising = false;
        Blockade = false;
        HasFreeEnergy = false;
        HasFreeRawMaterial = false;
        MineSite = false;
        RefinerySite = false;
        IdleShipyard = false;
        IdleTraining = false;
        IdleConstruction = false;
        UsableProducer = false;
        GarrisonShort = false;
        DefenceShort = false;
        GenCoreShort = false;
        GarrisonSurplus = false;
        GarrisonTroopsShort = false;
        FighterShort = false;
        OwnFighters = false;
        UsableFighterShort = false;
        CalmWithoutRole = false;
        AttackGarrison = false;
        DefenseGarrison = false;
        DeathStarShieldWanted = false;
        KeySystem = false;
        OwnExplored = false;
        CharacterSite = false;
        ShipProduction = false;
        TrainingProduction = false;
        ConstructionProduction = false;
        UprisingNoFleet = false;
        DiplomacyTarget = false;
        NotOwn = false;
        EnemySupported = false;
        Claimed = false;
        EnemyCharacter = false;
        EnemyCharacterAboard = false;
        EnemyMajor = false;
        EnemyMajorAboard = false;
        OwnCaptured = false;
        OwnCapturedAboard = false;
        EnemyMines = false;
        EnemyProducers = false;
        EnemyGenCores = false;
        EnemyDeathStarShield = false;
        EnemyBatteries = false;
        EnemyTroops = false;
        EnemyFighters = false;
        EnemyFleetSeen = false;
        EnemyDeathStarSeen = false;
        HeadquartersSeen = false;
        EnemyCaptured = false;
        Explored = false;
        LowSupport = false;
        Own = false;
        Neutral = false;
        Enemy = false;
        Populated = false;
        Destroyed = false;
        OwnedOrPopulated = false;
        Rim = false;
        UsableDeathStarShield = false;
        ManyGenCores = false;
        EnemyFleet = false;
        EnemyDeathStar = false;
        NoBatteries = false;
        EnemyCommander = false;
        CommandKind3 = false;
        AttackTroops = false;
        DefenseTroops = false;
        // Yavin, Coruscant and Headquarters are cleared like the rest, so the refresh must set
        // them again every time, or they read false.
        Yavin = false;
        Coruscant = false;
        Headquarters = false;
    }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int BlockadeDay { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int Support { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int Energy { get; set; }

    /// <summary>Installed mines here.</summary>
    public int Mines { get; set; }

    /// <summary>Installed refineries here.</summary>
    public int Refineries { get; set; }

    /// <summary>Shipyards here.</summary>
    public int Shipyards { get; set; }

    /// <summary>Training facilities here.</summary>
    public int TrainingFacilities { get; set; }

    /// <summary>Construction yards here.</summary>
    public int ConstructionYards { get; set; }

    /// <summary>Generator cores here.</summary>
    public int GenCores { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int GenCoreStrength { get; set; }

    /// <summary>True strength of the installed generator cores.</summary>
    public int GenCoreTarget { get; set; }

    /// <summary>Owned death star shields here.</summary>
    public int DeathStarShields { get; set; }

    /// <summary>Installed useful batteries here.</summary>
    public int Batteries { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int BatteryStrength { get; set; }

    /// <summary>True strength of the installed batteries.</summary>
    public int BatteryTarget { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int FreeRawMaterial { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int FreeEnergy { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int Troops { get; set; }

    /// <summary>Owned garrisoning troops here.</summary>
    public int GarrisonTroops { get; set; }

    /// <summary>Owned usable or non-garrisoning troops here.</summary>
    public int UsableTroops { get; set; }

    /// <summary>Garrison troops in excess of the system's full requirement.</summary>
    public int TroopSurplus { get; set; }

    /// <summary>Residual unrest need after support troops already set out to this system.</summary>
    public int UnrestTroops { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int TroopShortfall { get; set; }

    /// <summary>Raw client output: numeric state read or assigned directly by the key evaluators and sequencers.</summary>
    public int GarrisonTarget { get; set; }

    /// <summary>Owned attack, defence, and interceptor fighters here.</summary>
    public int Fighters { get; set; }

    /// <summary>Strong owned attack, defence, and interceptor fighters here.</summary>
    public int StrongFighters { get; set; }

    /// <summary>Usable or patrolling assault, defence, and interceptor fighters here.</summary>
    public int UsableFighters { get; set; }

    /// <summary>Total fighter firepower here.</summary>
    public int FighterFirepower { get; set; }

    /// <summary>Total antifighter-tagged fighter firepower here.</summary>
    public int FighterAntiFighterFirepower { get; set; }

    /// <summary>Total fighter shield points here.</summary>
    public int FighterShields { get; set; }

    /// <summary>Owned and enemy-owned combat units and character groups here.</summary>
    public int EnemyUnits { get; set; }

    /// <summary>Troops used by the AI's owned populated systems.</summary>
    public int TroopMaintenance { get; set; }

    /// <summary>Enabled defence units used by the AI's owned populated systems.</summary>
    public int DefenceMaintenance { get; set; }

    /// <summary>Enabled fighters used by the AI's owned populated systems.</summary>
    public int FighterMaintenance { get; set; }

    /// <summary>Enabled producers used by the AI's owned populated systems.</summary>
    public int ProducerMaintenance { get; set; }

    /// <summary>Enabled shipyards used by the AI's owned populated systems.</summary>
    public int ShipyardMaintenance { get; set; }

    /// <summary>Enabled training facilities used by the AI's owned populated systems.</summary>
    public int TrainingMaintenance { get; set; }

    /// <summary>Enabled construction yards used by the AI's owned populated systems.</summary>
    public int ConstructionMaintenance { get; set; }

    /// <summary>Defence balance of this star system.</summary>
    public int DefenceBalance { get; set; }

    /// <summary>Fighter balance of this star system.</summary>
    public int FighterBalance { get; set; }

    /// <summary>Enemy firepower here.</summary>
    public int EnemyFirepower { get; set; }

    /// <summary>Enemy antifighter-tagged firepower here.</summary>
    public int EnemyAntiFighterFirepower { get; set; }

    /// <summary>Enemy shield recharge here.</summary>
    public int EnemyShieldRecharge { get; set; }

    /// <summary>Enemy fleet fighters here.</summary>
    public int EnemyFleetFighters { get; set; }

    /// <summary>Owned characters larger than lieutenant here.</summary>
    public int OwnMajors { get; set; }

    /// <summary>Owned lieutenant or ensign characters here.</summary>
    public int OwnMinors { get; set; }

    /// <summary>Enemy characters of this system's capital species captured here.</summary>
    public int Captured { get; set; }

    /// <summary>Enemy characters larger than lieutenant here.</summary>
    public int EnemyMajors { get; set; }

    /// <summary>Enemy lieutenant or ensign characters here.</summary>
    public int EnemyMinors { get; set; }

    /// <summary>Owned characters large enough to win the object here when it was last won.</summary>
    public int VictoryCharacters { get; set; }

    /// <summary>Free storage shared traffic can use here.</summary>
    public int FreeSlots { get; set; }

    /// <summary>Troops needed to take this star system.</summary>
    public int TroopsToTake { get; set; }

    /// <summary>Usable or patrolling fighters minus attack, defence, interceptor, and unrest needs here.</summary>
    public int UsableFighterBalance { get; set; }

    /// <summary>Clears the numeric output fields before counting.</summary>
    internal void ClearCounters()
    {
        // Key, Side, Owner and BlockadeDay are not reset here, so their values survive a counter
        // reset.
        Support = 0;
        Energy = 0;
        Mines = 0;
        Refineries = 0;
        Shipyards = 0;
        TrainingFacilities = 0;
        ConstructionYards = 0;
        GenCores = 0;
        // Each raw strength is cleared with its matching count and target, so a recount never
        // mixes a new count with an old strength.
        GenCoreStrength = 0;
        GenCoreTarget = 0;
        DeathStarShields = 0;
        Batteries = 0;
        BatteryStrength = 0;
        BatteryTarget = 0;
        FreeRawMaterial = 0;
        FreeEnergy = 0;
        Troops = 0;
        GarrisonTroops = 0;
        UsableTroops = 0;
        TroopSurplus = 0;
        UnrestTroops = 0;
        TroopShortfall = 0;
        GarrisonTarget = 0;
        Fighters = 0;
        StrongFighters = 0;
        UsableFighters = 0;
        FighterFirepower = 0;
        FighterAntiFighterFirepower = 0;
        FighterShields = 0;
        EnemyUnits = 0;
        // The maintenance counters restart at zero, so anything that adds to them during a refresh
        // must follow this reset, or the totals double.
        TroopMaintenance = 0;
        DefenceMaintenance = 0;
        FighterMaintenance = 0;
        ProducerMaintenance = 0;
        ShipyardMaintenance = 0;
        TrainingMaintenance = 0;
        ConstructionMaintenance = 0;
        DefenceBalance = 0;
        FighterBalance = 0;
        EnemyFirepower = 0;
        EnemyAntiFighterFirepower = 0;
        EnemyShieldRecharge = 0;
        EnemyFleetFighters = 0;
        OwnMajors = 0;
        OwnMinors = 0;
        Captured = 0;
        EnemyMajors = 0;
        EnemyMinors = 0;
        VictoryCharacters = 0;
        FreeSlots = 0;
        TroopsToTake = 0;
        // After this call every listed counter is zero. A system the refresh skips therefore reads
        // as having none of anything rather than keeping stale figures.
        UsableFighterBalance = 0;
    }
}

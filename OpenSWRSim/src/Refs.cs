namespace OpenSWR.Sim
{
    /// <summary>
    /// Per-sector advisor statistics. Members are numbered by position, so reordering them shifts
    /// every value after the change.
    /// </summary>
    public enum AdvisorSectorValue
    {
        Explored,
        Populated,
        OwnSystems,
        EnemySystems,
        NeutralSystems,
        Destroyed,
        Mines,
        Refineries,
        Shipyards,
        TrainingFacilities,
        ConstructionYards,
        GenCores,
        DeathStarShields,
        Batteries,
        Fighters,
        FreeRaw,
        FreeEnergy,
        TroopMaintenance,
        DefenceMaintenance,
        ProducerMaintenance,
        FighterMaintenance,
        TotalMaintenance,
        Support,
        NeutralSupport,
        EnemySupport,
        UprisingShortfall,
    }

    public enum ManufacturingKind
    {
        Ship,
        Construction,
        Training,
    }
    /// <summary>
    /// A mission's completion code: 0 while it runs; 2 when ended by order (command 592).
    /// </summary>
    public enum CompletionStatus
    {
        NotCompleted = 0,
        Abort = 2,
    }
    /// <summary>
    /// Character.CommandKind: 0 is plain military duty with no command post; 1 to 3 are the posts
    /// set by commands 609 to 611.
    /// </summary>
    public static class CharacterCommandKind
    {
        public const int Military = 0;
    }
    /// <summary>
    /// Numbering starts at 1, so default(FacilityState), which is 0, matches no named state.
    /// </summary>
    public enum FacilityState
    {
        Waiting = 1,
        Processing = 2,
        Done = 3,
        Idle = 4,
    }
    /// <summary>
    /// The side that an object or a system belongs to. Values are explicit. None is 0, so a default-initialised owner reads as None.
    /// </summary>
    public enum Owner
    {
        None = 0,
        Alliance = 1,
        Empire = 2,
        Neutral = 3,
    }
    /// <summary>
    /// Per-side arrays hold one slot each for the Alliance, the Empire and the third party.
    /// </summary>
    public static class SideList
    {
        public const int Stride = 3;
    }
    public static class Refs
    {
        /// <summary>
        /// Fixed identifiers for key worlds, the fleet and the mine. Each is a full 32-bit value,
        /// which is why they are uint.
        /// </summary>
        public const uint Coruscant = 0x90000109, Yavin = 0x92000121, Fleet = 0x08000004, Mine = 0x2C000001;
        public const uint AllianceArmy = 0x10000002, EmpireArmy = 0x10000008;
        /// <summary>
        /// Identifiers for story characters. They sit beside the world ids so story checks can
        /// match on exact values.
        /// </summary>
        public const uint Vader = 0x35000281, Luke = 0x32000242, Han = 0x33000243, Leia = 0x31000241, Chewbacca = 0x38000343, Palpatine = 0x34000280;
    }
    /// <summary>
    /// Empire-wide advisor statistics. Like AdvisorSectorValue, these are numbered by position, so
    /// new members belong at the end.
    /// </summary>
    public enum AdvisorValue
    {
        Support,
        Energy,
        RawMaterial,
        Mines,
        Refineries,
        Shipyards,
        TrainingFacilities,
        ConstructionYards,
        GenCores,
        DeathStarShields,
        Batteries,
        FreeRaw,
        FreeEnergy,
        Troops,
        Fighters,
        TroopMaintenance,
        DefenceMaintenance,
        ProducerMaintenance,
        FighterMaintenance,
        TroopNeed,
        TroopSurplus,
        TotalMaintenance,
    }
    public enum AdvisorTip
    {
        GoTo,
        Manufacturing,
        Fleet,
        Planet,
        Missions,
    }
    /// <summary>
    /// Story progress flags, numbered by position. LukeDagobahRequired comes before LukeDagobah and
    /// the final-battle flags come last.
    /// </summary>
    public enum StoryFlag
    {
        LukeDagobahRequired,
        LukeDagobah,
        LukePalace,
        HanCapturedAtPalace,
        LeiaPalace,
        ChewbaccaPalace,
        DarthPickup,
        DarthToLukeFinalBattle,
        DarthToEmperorFinalBattle,
        FinalBattleReady,
        FinalBattle,
        BountyHuntersActive,
    }
}

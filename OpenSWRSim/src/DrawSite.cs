/*
 * Gathers the key string for each draw site into one place as a public constant, so callers can
 * name a site instead of repeating its literal. Every value is a hex-style string, and a few names
 * share the same value. Because the members are const, C# copies each value into any referencing
 * assembly at build time, so editing a value here reaches those assemblies only after they are
 * rebuilt.
 */
namespace OpenSWR.Sim
{
    /// <summary>
    /// Static and made only of constants, the class holds no state and needs no setup or call
    /// order.
    /// </summary>
    public static class DrawSite
    {
        /// <summary>
        /// Any match against these values is a plain string match, so the 0x prefix and the
        /// lowercase digits are part of each key.
        /// </summary>
        public const string Timer = "0x586130";
        public const string Allocation = "0x519d00";
        public const string CorePopulated = "0x5596f0";
        public const string CoreSupport = "0x559700";
        public const string CoreEnergy = "0x559670";
        public const string CoreRaw = "0x5596a0";
        public const string RimPopulated = "0x559a10";
        public const string RimSupport = "0x559a20";
        public const string RimEnergy = "0x559970";
        public const string RimRaw = "0x5599c0";
        public const string CoreFacility = "0x559850";
        public const string RimFacility = "0x559a60";
        public const string Cycle = "0x55e2b0";
        public const string AllianceFleet = "0x55d500";
        public const string AllianceUnits = "0x55d730";
        public const string EmpireUnits = "0x55d780";
        public const string UnitSystem = "0x51b1f0";
        public const string Location = "0x562710";
        public const string Minor = "0x55fc80";
        public const string Skills = "0x535e40";
        public const string Jedi = "0x4f11f0";
        public const string ForceRank = "0x4eee60";
        public const string Smuggling = "0x5166a0";
        public const string Autoscrap = "0x530350";
        public const string Incident = "0x559f90";
        public const string SystemEventA = "0x556b50";
        public const string SystemEventB = "0x556be0";
        public const string BountyHunters = "0x546fa0";
        public const string Withdraw = "0x504990";
        public const string Loyalty = "0x55e4d0";
        public const string Recruitment = "0x56b9a0";
        public const string Diplomacy = "0x5740a0";
        public const string Espionage = "0x573540";
        public const string Incite = "0x571a60";
        public const string Subdue = "0x569c20";
        public const string Rescue = "0x56ae50";
        public const string Abduction = "0x576eb0";
        public const string Assassination = "0x576620";
        public const string Sabotage = "0x56a300";
        public const string DeathStarSabotage = "0x574630";
        public const string Research = "0x56cdb0";
        public const string ResearchPoints = "0x55c9f0";
        public const string SupportDelta = "0x55cac0";
        public const string EspionageReveal = "0x55c940";
        public const string Injury = "0x53e990";
        public const string ShipLossInjury = "0x53ea00";
        public const string RevealPick = "0x573170";
        public const string Wound = "0x53eae0";
        public const string Death = "0x53eb30";
        public const string Informant = "0x559db0";
        public const string UprisingRoll = "0x559ce0";
        public const string IncidentPick = "0x559b80";
        public const string CharacterPick = "0x50d150";
        public const string SubdueDelta = "0x55cb10";
        public const string EncounterCheck = "0x53e340";
        /// <summary>
        /// DecoyPick and UnitPick hold the same string, so anything keyed by the value treats them
        /// as one site.
        /// </summary>
        public const string DecoyPick = "0x5885f0";
        public const string UnitPick = "0x5885f0";
        /// <summary>
        /// Escape holds the same string as EncounterCheck above.
        /// </summary>
        public const string Escape = "0x53e340";
        public const string ForceDetect = "0x53e2f0";
        public const string ForcePick = "0x53e290";
        public const string Resources = "0x559ee0";
        public const string Losses = "0x559e10";
        public const string EnergyOverflow = "0x50ad80";
        public const string Disaster = "0x511930";
        /// <summary>
        /// AssaultFire holds the same string as ForceDetect above.
        /// </summary>
        public const string AssaultFire = "0x53e2f0";
        public const string AssaultPick = "0x58c3c0";
        public const string DuelPick = "0x58c500";
        public const string Duel = "0x55eb00";
        public const string Collateral = "0x55eb80";
        public const string CollateralPick = "0x55ebc0";
        public const string BombardFire = "0x58dc10";
        public const string BombardShot = "0x58df60";
        public const string BombardFacility = "0x58d080";
        public const string BombardHit = "0x55e970";
        public const string CriticalHit = "0x53e1b0";
        public const string CriticalKind = "0x5585e0";
        public const string JediTraining = "0x5712b0";
        public const string JediGain = "0x55ca20";
        public const string DuelWound = "0x53ea70";
        public const string HeritageWound = "0x55e810";
        public const string Palace = "0x56e650";
        public const string FinalBattle = "0x55c650";
        public const string RepairCheck = "0x558680";
        public const string RepairPick = "0x501c50";
        public const string PlanetMinor = "0x55e9e0";
        /// <summary>
        /// A new const that reuses an existing string cannot be told apart from that site by its
        /// value.
        /// </summary>
        public const string Traitor = "0x55e550";
    }
}

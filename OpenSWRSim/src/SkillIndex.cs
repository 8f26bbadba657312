/*
 * Fixes each skill's slot index, from zero to seven, as constants.
 */
namespace OpenSWR.Sim
{
    public static class SkillIndex
    {
        public const int Diplomacy = 0, Espionage = 1, ShipDesign = 2, TroopTraining = 3, FacilityDesign = 4, Combat = 5, Leadership = 6, Loyalty = 7;
    }
}

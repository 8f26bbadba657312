/*
 * Names the model constants for gen cores, batteries, garrison and fighter margin, each with
 * Coruscant, role or key variants.
 */
using System.Collections.Immutable;
using OpenSWR.Data;

namespace OpenSWR.Sim.Ai
{
    public enum ModelConstant
    {
        CoruscantBatteries,
        CoruscantGenCores,
        RoleGenCores,
        RoleBatteries,
        GenCores,
        Batteries,
        Garrison,
        RoleGarrison,
        KeyGarrison,
        FighterMargin,
        RoleFighterMargin,
        KeyFighterMargin,
    }
}

namespace OpenSWR.Sim.Ai;


public sealed partial class OpenSWRController
{
    /// <summary>
    /// Production priorities for one phase.
    /// </summary>
    internal sealed record ProductionPlan(
        string Phase,
        double Troops,
        double CapitalShips,
        double Fighters,
        double SpecialForces,
        double Defence);

    /// <summary>
    /// One refused order with its validation result and the conditions recorded as reasons.
    /// </summary>
    public sealed record RefusedEstimate(
        int Day,
        ManufacturingManager Manager,
        uint Product,
        int Count,
        OrderResult Validation,
        bool EstimateNull,
        bool MaintenanceOver,
        int AiFree,
        int RealFree,
        bool SameSystem,
        Owner TargetOwner,
        bool QueueNonEmpty
    );
}

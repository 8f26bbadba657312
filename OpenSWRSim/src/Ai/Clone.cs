namespace OpenSWR.Sim.Ai;

using OpenSWR.Data;

/// <summary>
/// One factory production rule as a data row. The selection and scoring
/// functions are built once, and each row keeps them.
/// </summary>
public sealed record Clone(
    SystemRole Role,
    ManufacturingKind Kind,
    Func<AiSystem,int> Count,
    ProductFilter Producer,
    int TurnSlot,
    Func<AiSector,bool> SectorBit,
    Func<AiSector,int>? SectorValue,
    Func<AiSystem,bool>? SystemExclude,
    Func<AiSystem,int>? SystemValue,
    Func<AiSystem,int>? SecondValue,
    int Percent,
    int G,
    Func<AiSystem,int> Field,
    bool TurnByDistance = true,
    bool BothSectorLists = false);

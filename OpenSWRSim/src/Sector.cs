using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// Runtime sector holder: identity only. SMR move execution and travel
/// time are not played.
/// </summary>
public sealed class Sector
{
    public Sector(SectorRecord definition) => Definition = definition;

    public SectorRecord Definition { get; }
    public uint Ref => Definition.Common.Ref;
    /// <summary>
    /// A sector counts as core only when its group equals 1.
    /// </summary>
    public bool IsCore => Definition.Group == 1;
}

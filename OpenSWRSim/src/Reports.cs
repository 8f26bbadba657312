using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>
/// Informant report for a system on a given day. <see cref="AllianceView"/>
/// and <see cref="EmpireView"/> hold the view each named side has of the
/// system, if any.
/// </summary>
public sealed record InformantReport(
    int Day,
    StarSystem System,
    Owner? AllianceView,
    Owner? EmpireView);

/// <summary>
/// Resource retrieval or disaster in a system. When <see cref="Disaster"/> is
/// true, <see cref="Destroyed"/> lists the objects the event removed, each
/// with its owning sides. <see cref="Live"/> holds the live flag after the
/// result.
/// </summary>
public sealed record ResourceReport(
    int Day,
    StarSystem System,
    bool Disaster,
    Owner Owner,
    SideSet Live,
    int EnergyOld,
    int EnergyNew,
    int RawOld,
    int RawNew,
    List<(GameObject Object, SideSet Owner)> Destroyed);

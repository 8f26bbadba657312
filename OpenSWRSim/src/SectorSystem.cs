namespace OpenSWR.Sim;

/// <summary>
/// Contains map display information about a star system object.
/// </summary>
/// <param name="System">The star system information linked to this object.</param>
/// <param name="Picture">The star picture index.</param>
public sealed record SectorSystem(
  StarSystem System, int Picture,
  int X, int Y, Owner Owner,
  bool Destroyed, bool Explored,
  bool Populated, bool Uprising, bool Headquarters,
  int Energy, int UsedEnergy, int Raw, int UsedRaw, int Support,
  SectorIcon[] Icons);

namespace OpenSWR.Sim;

/// <summary>
/// Object representing a system icon.
/// </summary>
/// <param name="Mode">Icon shape index.</param>
/// <param name="Count">How many icons to show</param>
/// <param name="Colour">Icon colour</param>
public readonly record struct SectorIcon(int Mode, int Count, Owner Colour)
{
  /// <summary>
  /// If the icon is visible. It's only visible if its count is positive and it has a side's colour.
  /// </summary>
  public bool Shown => Count > 0 && Colour is Owner.Alliance or Owner.Neutral or Owner.Empire;
}

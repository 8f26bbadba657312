namespace OpenSWR.Sim;

/// <summary>
/// Presence object. Used to describe the state of star systems.
/// </summary>
public readonly record struct Presence(
  bool Fighters = false,
  bool Troops = false,
  bool Characters = false,
  bool Immobile = false)
{
  /// <summary>
  /// Blank presence flags.
  /// </summary>
  public static readonly Presence None;

  /// <summary>
  /// Create a new state object from a combination of two instances.
  /// </summary>
  /// <param name="other">The object to combine with this one.</param>
  /// <returns>A new state instance.</returns>
  public Presence Or(Presence other)
  {
    // Each flag is a logical OR, so the result is symmetric and combining with None returns an
    // equal value.
    return new Presence(Fighters || other.Fighters, Troops || other.Troops, Characters || other.Characters, Immobile || other.Immobile);
  }

  /// <summary>
  /// Check if a given presence object is fully included in this object.
  /// </summary>
  /// <param name="part">The object to check.</param>
  /// <returns>True if all the flags in <paramref name="part"/> are set, otherwise false.</returns>
  public bool Includes(Presence part)
  {
    // Adding part's flags leaves this unchanged only when every flag set in part is already set
    // here. Record equality compares all four flags, so None is included in every value.
    return Or(part) == this;
  }
}

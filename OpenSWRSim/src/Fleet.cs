namespace OpenSWR.Sim;

/// <summary>
/// A fleet (or ground force). Holders exist for all sixty sides; only the
/// active side's fleets — plus the NonAligned pirate placeholders — carry
/// intent flags.
/// </summary>
public sealed class Fleet : GameObject
{
    /// <summary>
    /// The owner goes to the base constructor; the intent flags all start false.
    /// </summary>
    public Fleet(uint type, Owner owner, uint id) : base(type, owner, id) { }

    // fleet intent flags
    public bool Real { get; set; }
    public bool Reserve { get; set; }
    public bool NewFleet { get; set; }
    public bool Battle { get; set; }
    public bool Blockade { get; set; }
    public bool Bombard { get; set; }
    public bool Assault { get; set; }
}

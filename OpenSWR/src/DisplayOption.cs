/// <summary>The display detail options, entries 0-4.</summary>
public enum DisplayOption
{
    /// <summary>
    /// The order fixes each option's number, 0 through 4.
    /// </summary>
    HighDetailModels,
    Pyrotechnics,
    Planet,
    Holocube,
    Starfield,
}

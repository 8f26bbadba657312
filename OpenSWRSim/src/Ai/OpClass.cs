namespace OpenSWR.Sim.Ai;

/// <summary>
/// Operation class: the family and subtype of one agent op plus its
/// fields. Classes not listed fall back to the family's named class,
/// else to none.
/// </summary>
public sealed record OpClass(uint Family, int Subtype, int Index, uint MissionType, int TeamSize, int MaxFailures,
    bool Object = false)
{
    /// <summary>
    /// The table is searched first and the family fallback is used only on a miss. For example,
    /// (82, 6) matches its table row with team size 1, while (82, 0) falls back to Espionage with
    /// team size 2. Family 98 falls back only for subtype 4, and any other unlisted pair returns
    /// null.
    /// </summary>
    public static OpClass Of(uint family, int subtype) =>
        All.FirstOrDefault(c => c.Family == family && c.Subtype == subtype)
        ?? family switch
        {
            82u => Espionage,
            84u => Recon,
            99u => Assassination,
            105u => Sabotage,
            98u when subtype == 4 => Abduction,
            _ => null!,
        };

    // The named occurrence per family.
    public static readonly OpClass Espionage = new(82u, 0, 1, 0x52000013, 2, 10, true);
    /// <summary>
    /// A failure limit of 1000 is far above the limits of 5 and 10 used elsewhere.
    /// </summary>
    public static readonly OpClass Recon = new(84u, 0, 2, 0x54000015, 1, 1000, true);
    /// <summary>
    /// This shares mission type 0x62000017 with the (98, 0) table row but has a failure limit of 5
    /// instead of 10.
    /// </summary>
    public static readonly OpClass Abduction = new(98u, 4, 0, 0x62000017, 2, 5, true);
    public static readonly OpClass Assassination = new(99u, 4, 0, 0x63000081, 2, 5, true);
    public static readonly OpClass Sabotage = new(105u, 0, 3, 0x69000012, 2, 10, true);

    /// <summary>
    /// The named classes are not in this array, so lookups for them go through the fallback. In
    /// every mission code the top byte equals the family, for example 0x6A000041 gives 0x6A = 106.
    /// </summary>
    public static readonly OpClass[] All =
    [
        new(85u, 0, 0, 0x55000016, 1, 1000),
        new(83u, 1, 1, 0x53000020, 1, 1000),
        new(83u, 2, 2, 0x53000022, 1, 1000),
        new(83u, 3, 3, 0x53000021, 1, 1000),
        new(87u, 0, 4, 0x57000080, 1, 5),
        new(106u, 0, 5, 0x6A000041, 2, 10),
        new(98u, 0, 6, 0x62000017, 2, 10),
        new(97u, 0, 8, 0x61000011, 2, 10),
        new(84u, 5, 9, 0x54000015, 1, 1000),
        new(82u, 6, 10, 0x52000013, 1, 1000),
        new(81u, 0, 11, 0x51000010, 1, 5),
        new(86u, 0, 12, 0x56000040, 1, 10),
    ];
}

/*
 * Immutable value record of four integer phase codes, with three preset combinations exposed as
 * static fields.
 */
using OpenSWR.Data;

namespace OpenSWR.Sim;

public readonly record struct EncounterCodes(
    int Phase2,
    int Phase3,
    int Phase7,
    int Phase9
)
{
    /// <summary>
    /// Every phase code is zero here.
    /// </summary>
    public static readonly EncounterCodes None = new(0, 0, 0, 0);
    public static readonly EncounterCodes Standard = new(2, 1, 1, 4);
    public static readonly EncounterCodes Adrift = new(3, 0, 1, 4);
}

/*
 * Decodes fixed-size mission records from a `.dat` byte span and exposes their raw words as typed
 * rules. `Read` hands each 112-byte record to `SdFile.Read`, which supplies the shared `SdCommon`
 * prefix. The 22 words after it are taken in order from byte offsets 24 through 108. The
 * properties then interpret those stored words on each access, as flags, counts or masks.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace OpenSWR.Data.Dat;

[SuppressMessage(
    "Usage",
    "CA2231:Call base equals",
    Justification = "Virtual methods being final is not considered by .NET"
)]
[SuppressMessage(
    "ReSharper",
    "NotAccessedPositionalProperty.Global",
    Justification = "Used as backing storage for accessors"
)]
public sealed record MissionRecord(
    SdCommon Common,
    uint Alliance,
    uint Empire,
    uint SpecialForceMask,
    uint Unk24,
    uint Unk28,
    uint Unk2C,
    uint Unk30,
    uint Unk34,
    uint Unk38,
    uint Unk3C,
    uint Unk40,
    uint Unk44,
    uint Unk48,
    uint Unk4C,
    uint Unk50,
    uint Unk54,
    uint Unk58,
    uint Unk5C,
    uint Unk60,
    uint Unk64,
    uint Unk68,
    uint Unk6C
)
{
    /// <summary>
    /// True only when every bit set in `missionMask` is also set in `SpecialForceMask`. For
    /// example, 0b0110 against 0b0111 leaves 0 and passes, while 0b1000 fails. A zero mask always
    /// passes.
    /// </summary>
    public bool AllowsSpecialForce(uint missionMask) =>
        (missionMask & ~SpecialForceMask) == 0;

    /// <summary>
    /// Only bit 16 of `Unk24` is tested; its other bits are ignored here.
    /// </summary>
    public bool AllowsCharacters => (Unk24 & 0x10000u) != 0;
    /// <summary>
    /// This is a plain cast, so stored values above `int.MaxValue` come out negative.
    /// </summary>
    public int DurationBase => (int)Unk28;
    public int DurationVariance => (int)Unk2C;
    /// <summary>
    /// This and the other boolean words below treat any nonzero value as true.
    /// </summary>
    public bool Repeats => Unk30 != 0;
    public bool Unlisted => Unk34 != 0;
    public bool HasEncounters => Unk38 != 0;
    public bool ResignOnInjury => Unk3C != 0;
    public int CleanUpRule => (int)Unk40;
    public bool RefusesDestroyedTarget => Unk44 != 0;
    public bool NeedsExploredTarget => Unk48 != 0;
    public bool NeedsPopulatedTarget => Unk4C != 0;
    public bool RefusesDestroyedObjective => Unk50 != 0;
    public bool AllowsOwnObjective => Unk54 != 0;
    public bool AllowsNeutralObjective => Unk58 != 0;
    public bool AllowsEnemyObjective => Unk5C != 0;
    public bool AllowsUprisingSystem => Unk60 != 0;
    public bool AllowsCalmSystem => Unk64 != 0;
    public bool AllowsCapturedCharacter => Unk68 != 0;
    public bool AllowsFreeCharacter => Unk6C != 0;

    /// <summary>
    /// Offsets step by 4 from 24 to 108 within each 112-byte record. `Item2` keeps only the list
    /// from the tuple that `SdFile.Read` returns.
    /// </summary>
    public static List<MissionRecord> Read(ReadOnlySpan<byte> file) =>
        SdFile.Read<MissionRecord>(file, 112, static (c, r) => new MissionRecord(
            c,
            SdFile.At(r, 24),
            SdFile.At(r, 28),
            SdFile.At(r, 32),
            SdFile.At(r, 36),
            SdFile.At(r, 40),
            SdFile.At(r, 44),
            SdFile.At(r, 48),
            SdFile.At(r, 52),
            SdFile.At(r, 56),
            SdFile.At(r, 60),
            SdFile.At(r, 64),
            SdFile.At(r, 68),
            SdFile.At(r, 72),
            SdFile.At(r, 76),
            SdFile.At(r, 80),
            SdFile.At(r, 84),
            SdFile.At(r, 88),
            SdFile.At(r, 92),
            SdFile.At(r, 96),
            SdFile.At(r, 100),
            SdFile.At(r, 104),
            SdFile.At(r, 108)
        )).Item2;
}

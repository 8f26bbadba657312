/*
 * Parses two tables of fixed-size records into immutable records. Per-record decoding is handed to
 * SdFile.Read, with a lambda that reads uint fields at fixed offsets. Troop records always use a
 * 68-byte size, while facility records work out their size from the file and accept two layouts.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenSWR.Data.Dat;

public sealed record TroopRecord(
    SdCommon Common,
    uint Alliance,
    uint Empire,
    uint RefinedMaterialCost,
    uint MaintenanceCost,
    uint ResearchOrder,
    uint ResearchDifficulty,
    uint Unk30,
    uint Detection,
    uint BombardmentDefense,
    uint AttackStrength,
    uint DefenseStrength)
{
    public static List<TroopRecord> Read(ReadOnlySpan<byte> file)
        => SdFile.Read(file, 68, (c, r) => new TroopRecord(c, SdFile.At(r, 24), SdFile.At(r, 28), SdFile.At(r, 32), SdFile.At(r, 36), SdFile.At(r, 40), SdFile.At(r, 44), SdFile.At(r, 48), SdFile.At(r, 52), SdFile.At(r, 56), SdFile.At(r, 60), SdFile.At(r, 64))).Records;
}

public sealed record FacilityRecord(
    SdCommon Common,
    uint Alliance,
    uint Empire,
    uint RefinedMaterialCost,
    uint MaintenanceCost,
    uint ResearchOrder,
    uint ResearchDifficulty,
    uint BombardmentDefense,
    uint? ProcessingRate)
{
    public static List<FacilityRecord> Read(ReadOnlySpan<byte> file)
    {
        // A zero count at offset 4 returns an empty list before the division below could divide by
        // zero.
        if (SdFile.U32(file, 4) == 0)
        {
            return new List<FacilityRecord>();
        }

        // Record size is the bytes after a 16-byte header divided by the count. For example, a
        // length of 576 with a count of 10 gives 560 / 10 = 56.
        int record = (file.Length - 16) / (int)SdFile.U32(file, 4);
        if (record != 52 && record != 56)
        {
            throw new InvalidDataException($"Unexpected facility record size {record}.");
        }

        // ProcessingRate stays null for 52-byte records, since only the 56-byte layout has a field
        // at offset 52.
        return SdFile.Read(file, record, (c, r) => new FacilityRecord(c, SdFile.At(r, 24), SdFile.At(r, 28), SdFile.At(r, 32), SdFile.At(r, 36), SdFile.At(r, 40), SdFile.At(r, 44), SdFile.At(r, 48), r.Length > 52 - SdFile.CommonSize ? SdFile.At(r, 52) : null)).Records;
    }
}

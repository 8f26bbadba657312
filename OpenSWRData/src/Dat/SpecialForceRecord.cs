/*
 * Builds special force records from a byte span the same way, given 116, and lets two records be
 * compared by their mission bitmasks.
 */
namespace OpenSWR.Data.Dat;
public sealed record SpecialForceRecord(SdCommon Common, uint Alliance, uint Empire,
    uint RefinedMaterialCost, uint MaintenanceCost, uint ResearchOrder, uint ResearchDifficulty,
    Skills Skills, uint MissionMask) {
    /// <summary>
    /// True when any bit is set in both masks, e.g. 0b0110 and 0b0011 share 0b0010; a zero mask
    /// never shares, even with itself.
    /// </summary>
    public bool SharesMissions(SpecialForceRecord other)
        => (MissionMask & other.MissionMask) != 0;

    public static List<SpecialForceRecord> Read(ReadOnlySpan<byte> file)
        => SdFile.Read(file, 116, (hdr, rec) => new SpecialForceRecord(
                    hdr,
                    SdFile.At(rec, 24), SdFile.At(rec, 28),
                    SdFile.At(rec, 32), SdFile.At(rec, 36), SdFile.At(rec, 40), SdFile.At(rec, 44),
                    Skills.At(rec),
                    SdFile.At(rec, 112))).Item2;
}

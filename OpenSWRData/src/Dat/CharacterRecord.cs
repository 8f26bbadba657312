/*
 * Turns a byte span into character records: SdFile.Read is given 148 and a builder that pairs each
 * parsed header with values read at fixed offsets from the record bytes.
 */
namespace OpenSWR.Data.Dat;
public sealed record CharacterRecord(SdCommon Common, uint Alliance, uint Empire, uint Unk20,
    uint Unk24, uint Unk28, uint Unk2C, Skills Skills, uint JediProbability,
    uint IsKnownJedi, Skill JediLevel, uint CanBeAdmiral, uint CanBeCommander,
    uint CanBeGeneral, uint IsUnableToBetray, uint IsJediTrainer) {

    /// <summary>
    /// The order of offsets matters because each value fills the record's parameters by position;
    /// only the second item of the tuple that Read returns, the list, is kept.
    /// </summary>
    public static List<CharacterRecord> Read(ReadOnlySpan<byte> file)
        => SdFile.Read(file, 148,
            (hdr, rec) => new CharacterRecord(
                hdr,
                SdFile.At(rec, 24), SdFile.At(rec, 28), SdFile.At(rec, 32),
                SdFile.At(rec, 36), SdFile.At(rec, 40), SdFile.At(rec, 44),
                Skills.At(rec),
                SdFile.At(rec, 112), SdFile.At(rec, 116),
                Skill.At(rec, 120),
                SdFile.At(rec, 128), SdFile.At(rec, 132), SdFile.At(rec, 136),
                SdFile.At(rec, 140), SdFile.At(rec, 144))).Item2;
}

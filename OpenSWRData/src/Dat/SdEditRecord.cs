using System.Buffers.Binary;
using ProducerFamily = (uint Min, uint Max);

namespace OpenSWR.Data.Dat;

/// <summary>
/// A mutable <c>.dat</c> record: every <c>u32</c> from <c>Index</c> to end-of-record, under the
/// named <see cref="SdField"/> keys.
///
/// <para>The backing array is the whole record, in read order.</para>
/// </summary>
public sealed class SdEditRecord
{
    /// <summary>
    /// The array is kept, not copied, so the caller must not share it with another record.
    /// </summary>
    internal SdEditRecord(uint[] words) => Words = words;

    internal uint[] Words { get; }

    /// <summary>A mutable copy, so editing a clone never disturbs the original snapshot.</summary>
    public SdEditRecord Clone() => new((uint[])Words.Clone());

    public uint Index { get => Words[0]; set => Words[0] = value; }
    public uint Unk04 { get => Words[1]; set => Words[1] = value; }

    /// <summary>
    /// The producer family range, as <c>(Min, Max)</c>.
    /// </summary>
    /// <code>
    /// record.Producer = (3, 5);
    /// </code>
    public ProducerFamily Producer
    {
        get => (Words[2], Words[3]);
        set => (Words[2], Words[3]) = value;
    }

    public uint Family { get => Words[4]; set => Words[4] = value; }

    public ushort StringId
    {
        get => (ushort)Words[5];
        // Clearing the low half before or-ing keeps StringModule in the high 16 bits intact.
        set => Words[5] = (Words[5] & 0xFFFF0000u) | value;
    }

    public ushort StringModule
    {
        get => (ushort)(Words[5] >> 16);
        // Masking keeps StringId in the low 16 bits while the high half is replaced.
        set => Words[5] = (Words[5] & 0x0000FFFFu) | ((uint)value << 16);
    }

    /// <summary>
    /// The cross-file identity of this record.
    /// </summary>
    public uint Ref => SdRef.Make(Family, Index);
    /// <summary>Read a field by its <see cref="SdField"/> key.</summary>
    public uint Get(SdField field) => Words[(int)field / 4];

    /// <inheritdoc cref="Get" />
    public void Set(SdField field, uint value) => Words[(int)field / 4] = value;

    /// <inheritdoc cref="Get" />
    public ushort GetU16(SdField field) =>
        (int)field % 4 == 0 ? (ushort)Words[(int)field / 4] : (ushort)(Words[(int)field / 4] >> 16);

    /// <inheritdoc cref="Get" />
    public void SetU16(SdField field, ushort value)
    {
        // A key is a byte offset: offset 0x16 selects word 5 and, being not a multiple of four,
        // its high half.
        int w = (int)field / 4;
        Words[w] = (int)field % 4 == 0
            ? (Words[w] & 0xFFFF0000u) | value
            : (Words[w] & 0x0000FFFFu) | ((uint)value << 16);
    }
}

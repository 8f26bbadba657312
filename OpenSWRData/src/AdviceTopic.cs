using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace OpenSWR.Data;

/// <summary>
/// One advice topic: its 1-based position, kind nibble and key.
/// </summary>
public readonly record struct AdviceTopic(int N, int Kind, int Key)
{
    /// <summary>
    /// The topic count is RCData 24576 (26624 when not alliance); topic N is the record at
    /// base + 3*N.
    /// </summary>
    public static List<AdviceTopic> Read(PeResources textstra, bool alliance)
    {
        var baseId = (ushort)(alliance ? 24576 : 26624);
        var result = new List<AdviceTopic>();
        var count = textstra.Find(ResId.RcData, (ResId)baseId);
        if (count is null || count.Data.Length < 2) return result;
        var n = BinaryPrimitives.ReadUInt16LittleEndian(count.Data.Span);
        for (var i = 1; i <= n; i++)
        {
            // With the 26624 base and a count above 12970, the id would pass 65535, so those
            // topics are skipped instead of wrapping to a low id.
            var rec = baseId + 3 * i <= ushort.MaxValue
                ? textstra.Find(ResId.RcData, (ResId)(ushort)(baseId + 3 * i))
                : null;
            // Missing or short records are skipped, so N keeps the position from the count and can
            // have gaps.
            if (rec is { Data.Length: >= 4 })
                result.Add(new AdviceTopic(i, rec.Data.Span[0] & 15,
                    BinaryPrimitives.ReadUInt16LittleEndian(rec.Data.Span[2..])));
        }
        return result;
    }
}

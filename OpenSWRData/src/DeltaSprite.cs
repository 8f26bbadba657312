using System.Buffers.Binary;

namespace OpenSWR.Data;

/// <summary>
/// A per-pixel sprite frame. Each run holds a delta per pixel, applied with
/// byte wrap onto the frame behind it. Stored RLE as additions and skips relative to
/// the frame already decoded.
/// </summary>
public sealed record DeltaSprite(int Width, int Height, byte Unk08, ushort[] Unk09,
    List<SpriteRun> Runs)
{
    /// <summary>
    /// Layout: width and height as little-endian ushorts at 0 and 2, payload size as an int at 4, a
    /// byte at 8, four ushorts at 9, then one int row offset per row from 17.
    /// </summary>
    public static DeltaSprite Decode(ReadOnlySpan<byte> data)
    {
        int w = BinaryPrimitives.ReadUInt16LittleEndian(data);
        int h = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]);
        int size = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);

        const int headerSize = 17;
        int payload = headerSize + h * 4;
        // The header, the row table and the payload must account for every byte. A 3-row sprite
        // with a 40-byte payload must be exactly 17 + 12 + 40 = 69 bytes long.
        if (payload + size != data.Length)
        {
            throw new InvalidDataException($"Sprite data size {size} does not match {data.Length} bytes.");
        }

        var unk09 = new ushort[4];
        for (int i = 0; i < 4; i++)
        {
            unk09[i] = BinaryPrimitives.ReadUInt16LittleEndian(data[(9 + i * 2)..]);
        }

        var runs = new List<SpriteRun>();

        for (int row = 0; row < h; row++)
        {
            // Row offsets count from the start of the payload, not from the start of the data.
            int p = payload + BinaryPrimitives.ReadInt32LittleEndian(data[(headerSize + row * 4)..]);

            int x = 0;
            while (true)
            {
                // Each step is a skip count followed by an add count. A skip that reaches the
                // width ends the row without an add count.
                x += data[p++];
                if (x >= w)
                {
                    break;
                }

                int addLen = data[p++];
                // Runs are copied out, so the sprite keeps none of the input span.
                runs.Add(new SpriteRun(x, row, data.Slice(p, addLen).ToArray()));
                x += addLen;
                p += addLen;
                if (x >= w)
                {
                    break;
                }

            }

            // A run that overshoots the width is refused here, so ApplyTo never writes past a
            // row's end.
            if (x != w)
            {
                throw new InvalidDataException($"Row {row} covers {x} of {w} pixels.");
            }
        }

        return new DeltaSprite(w, h, data[8], unk09, runs);
    }

    /// <summary>
    /// Applies this frame's deltas to a frame's worth of pixels, in place.
    /// </summary>
    public void ApplyTo(Span<byte> frame)
    {
        foreach (var run in Runs)
        {
            // The frame is row-major with a stride of Width, so it must hold at least Width *
            // Height bytes.
            var target = frame.Slice(run.Y * Width + run.X, run.Values.Length);
            for (int i = 0; i < target.Length; i++)
            {
                // Byte addition wraps, so 250 + 10 gives 4 and a delta can also act as a
                // subtraction.
                target[i] += run.Values[i];
            }
        }
    }
}

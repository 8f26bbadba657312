// Stand-in for the game folder: writes the blank placeholder media of an invented game folder
// (one-colour bitmaps, palettes and cursors, silent sounds, tiny movies, a box ship model). No data
// of the original game.
using System.Buffers.Binary;
using System.Text;

namespace OpenSWR.Stubs.GameFolder;

/// <summary>Bitmaps, cursors, WAVE sounds and Smacker movies in the layouts OpenSWR.Data and 002 read.</summary>
public static class MediaWriter
{
    /// <summary>An 8-bit bottom-up DIB of one colour: a 40-byte header, a one-entry palette (BGR) and
    /// every pixel index 0.</summary>
    internal static byte[] Dib(int width, int height, (byte R, byte G, byte B) colour)
    {
        int stride = (width + 3) & ~3;
        var b = new byte[44 + stride * height];
        Header(b, width, height, 8, 1);
        (b[40], b[41], b[42]) = (colour.B, colour.G, colour.R);
        return b;
    }

    /// <summary>A side's frame: <paramref name="colour"/> around a key-blue (0, 0, 255) hole where the map shows.</summary>
    internal static byte[] Frame(int width, int height, (byte R, byte G, byte B) colour, (int X, int Y, int W, int H) hole)
    {
        int stride = (width + 3) & ~3;
        var b = new byte[48 + stride * height];
        Header(b, width, height, 8, 2);
        (b[40], b[41], b[42], b[44], b[45], b[46]) = (colour.B, colour.G, colour.R, 255, 0, 0);
        // Rows run bottom-up.
        for (int y = hole.Y; y < hole.Y + hole.H; y++) b.AsSpan(48 + (height - 1 - y) * stride + hole.X, hole.W).Fill(1);
        return b;
    }

    /// <summary>A run-length image (width, height, then count/value byte pairs, count 0 meaning 256) of one
    /// palette index.</summary>
    internal static byte[] Rle(int width, int height, byte index)
    {
        var b = new List<byte>([.. BitConverter.GetBytes(width), .. BitConverter.GetBytes(height)]);
        for (int left = width * height; left > 0; left -= 256) b.AddRange([(byte)Math.Min(left, 256), index]);
        return [.. b];
    }

    /// <summary>An advisor delta frame (resource type 302) that changes nothing: the 17-byte header (width,
    /// height, the row data's size), a row table, and per row one skip over the whole width.</summary>
    internal static byte[] Delta(int width, int height)
    {
        var b = new byte[17 + height * 5];
        BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), (ushort)height);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), height);
        for (int row = 0; row < height; row++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(17 + row * 4), row);
            b[17 + height * 4 + row] = (byte)width;
        }
        return b;
    }

    /// <summary>A 768-byte RGB palette: a grey ramp.</summary>
    internal static byte[] Palette() => [.. Enumerable.Range(0, 768).Select(i => (byte)(i / 3))];

    /// <summary>A ship model: an .X text mesh, a box 1 wide, 0.5 high and 3 long in one grey material,
    /// packed as "tzip": the header, the unpacked size, then one block (unpacked and packed size, "CK",
    /// deflate data).</summary>
    public static byte[] XMesh()
    {
        var text = Encoding.ASCII.GetBytes("xof 0303txt 0032\nMesh ship {\n 8;\n"
            + string.Join(",\n", Enumerable.Range(0, 8).Select(i => FormattableString.Invariant($" {(i & 1) - 0.5:0.0};{((i >> 1) & 1) * 0.5 - 0.25:0.00};{(i >> 2) * 3 - 1.5:0.0};")))
            + ";\n 6;\n 4;0,2,3,1;, 4;4,5,7,6;, 4;0,1,5,4;, 4;2,6,7,3;, 4;0,4,6,2;, 4;1,3,7,5;;\n"
            + " MeshMaterialList {\n  1;\n  6;\n  0,0,0,0,0,0;;\n  Material {\n   0.5;0.5;0.5;1.0;;\n   10.0;\n   0.0;0.0;0.0;;\n   0.0;0.0;0.0;;\n  }\n }\n}\n");
        var packed = new MemoryStream();
        using (var deflate = new System.IO.Compression.DeflateStream(packed, System.IO.Compression.CompressionLevel.Optimal, true))
            deflate.Write(text, 16, text.Length - 16);
        var b = new List<byte>([.. "xof 0303tzip0032"u8, .. BitConverter.GetBytes(text.Length),
            .. BitConverter.GetBytes((ushort)(text.Length - 16)), .. BitConverter.GetBytes((ushort)(packed.Length + 2)), .. "CK"u8]);
        b.AddRange(packed.ToArray());
        return [.. b];
    }

    /// <summary>A BITMAPINFOHEADER: size 40, width, height, one plane, bits per pixel, colours used.</summary>
    private static void Header(Span<byte> b, int width, int height, int bpp, int colours)
    {
        BinaryPrimitives.WriteInt32LittleEndian(b, 40);
        BinaryPrimitives.WriteInt32LittleEndian(b[4..], width);
        BinaryPrimitives.WriteInt32LittleEndian(b[8..], height);
        BinaryPrimitives.WriteUInt16LittleEndian(b[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(b[14..], (ushort)bpp);
        BinaryPrimitives.WriteInt32LittleEndian(b[32..], colours);
    }

    /// <summary>An RT_GROUP_CURSOR (one entry, naming the image <paramref name="image"/>) and its RT_CURSOR:
    /// a 32x32 1-bit white square with a clear border, hotspot (hotX, hotY).</summary>
    internal static (byte[] Group, byte[] Image) Cursor(ushort image, int hotX, int hotY)
    {
        var img = new byte[4 + 40 + 8 + 128 + 128];
        var s = img.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)hotX);
        BinaryPrimitives.WriteUInt16LittleEndian(s[2..], (ushort)hotY);
        Header(s[4..], 32, 64, 1, 2);
        s.Slice(48, 4).Fill(0xFF);                       // colour 1: white
        for (int row = 0; row < 32; row++)
        {
            bool inside = row is >= 8 and < 24;
            // XOR mask: colour 1 inside the square; AND mask: clear (opaque) inside, set elsewhere.
            BinaryPrimitives.WriteUInt32BigEndian(s[(52 + row * 4)..], inside ? 0x00FFFF00u : 0);
            BinaryPrimitives.WriteUInt32BigEndian(s[(180 + row * 4)..], inside ? 0xFF0000FFu : 0xFFFFFFFFu);
        }
        var group = new byte[6 + 14];
        var g = group.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(g[2..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(g[4..], 1);
        (g[6], g[8]) = (32, 64);
        BinaryPrimitives.WriteUInt16LittleEndian(g[10..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(g[12..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(g[14..], img.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(g[18..], image);
        return (group, img);
    }

    /// <summary>A RIFF WAVE of <paramref name="samples"/> samples of 8-bit mono silence at 11025 Hz.</summary>
    internal static byte[] Wave(int samples = 1102)
    {
        var b = new byte[44 + samples];
        var s = b.AsSpan();
        Encoding.ASCII.GetBytes("RIFF").CopyTo(s);
        BinaryPrimitives.WriteInt32LittleEndian(s[4..], b.Length - 8);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(s[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(s[20..], 1);          // PCM
        BinaryPrimitives.WriteUInt16LittleEndian(s[22..], 1);          // mono
        BinaryPrimitives.WriteInt32LittleEndian(s[24..], 11025);
        BinaryPrimitives.WriteInt32LittleEndian(s[28..], 11025);
        BinaryPrimitives.WriteUInt16LittleEndian(s[32..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(s[34..], 8);
        Encoding.ASCII.GetBytes("data").CopyTo(s[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(s[40..], samples);
        s[44..].Fill(128);
        return b;
    }

    /// <summary>A silent Smacker 2 movie: <paramref name="frames"/> frames of width x height (multiples of 4)
    /// at 100 ms, no audio. All four trees are absent, so every block decodes as pattern 0 in colour 0;
    /// each frame carries only a palette chunk setting colour 0.</summary>
    internal static byte[] Smacker(int width, int height, int frames, (byte R, byte G, byte B) colour)
    {
        const int head = 0x68;
        // Per frame: the palette chunk, its length byte counting 4-byte units, then one literal entry (6-bit).
        byte[] chunk = [1, (byte)(colour.R >> 2), (byte)(colour.G >> 2), (byte)(colour.B >> 2)];
        var b = new byte[head + frames * 5 + 1 + frames * chunk.Length];
        var s = b.AsSpan();
        Encoding.ASCII.GetBytes("SMK2").CopyTo(s);
        BinaryPrimitives.WriteInt32LittleEndian(s[4..], width);
        BinaryPrimitives.WriteInt32LittleEndian(s[8..], height);
        BinaryPrimitives.WriteInt32LittleEndian(s[12..], frames);
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], 100);
        BinaryPrimitives.WriteInt32LittleEndian(s[52..], 1);           // tree block: one byte, four 0 bits
        for (int i = 0; i < frames; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(s[(head + i * 4)..], chunk.Length);
            b[head + frames * 4 + i] = 1;                              // palette, no audio
            chunk.CopyTo(s[(head + frames * 5 + 1 + i * chunk.Length)..]);
        }
        return b;
    }
}

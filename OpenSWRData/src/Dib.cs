using System.Buffers.Binary;

namespace OpenSWR.Data;

/// .bmp is exactly a 14-byte file header prepended to a DIB; there is no
/// transformation, only an insertion.
public static class Dib
{
    public static byte[] ToBmp(ReadOnlySpan<byte> dib)
    {
        var headerSize = U32(dib, 0);
        var bpp = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        var compression = U32(dib, 16);

        // biClrUsed at offset 32 is the authoritative colour count when
        // non-zero; otherwise 2^bpp up to 8bpp.
        var clrUsed = headerSize >= 36 ? U32(dib, 32) : 0;
        // A 24-bit DIB with no biClrUsed has no palette; an 8-bit one has 256 entries, 1024 bytes.
        var paletteEntries = clrUsed != 0 ? (int)clrUsed : bpp <= 8 ? 1 << bpp : 0;

        // BI_BITFIELDS with a plain 40-byte header puts three colour masks after it.
        var masks = compression == 3 && headerSize == 40 ? 12 : 0;
        // For a 40-byte 8-bit header: 14 + 40 + 1024 = 1078.
        var dataOffset = 14 + headerSize + paletteEntries * 4 + masks;

        var bmp = new byte[14 + dib.Length];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        // bfSize covers the whole file; the reserved bytes at 6 to 9 stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(2), (uint)bmp.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(10), (uint)dataOffset);
        dib.CopyTo(bmp.AsSpan(14));
        return bmp;
    }

    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
}

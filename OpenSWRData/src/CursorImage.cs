namespace OpenSWR.Data;

/// <summary>
/// Color cursor image decoded from an RT_CURSOR resource (uncompressed DIB data, 1 or 8 bpp).
///
/// Cursor resource DATA format
/// USHORT 		HotX
/// USHORT 		HotY
/// Header
/// Color table
/// XOR mask
/// AND mask
///
/// Header
/// UINT32		Size				0x28
/// INT32		Wid			e.g	32
/// INT32		Hei			e.g	64 (XOR + AND mask, twice the image height)
/// USHORT		Planes			1
/// USHORT		Bit pp			1 8
/// UINT32		Compression		0
/// UINT32		Size			0
/// INT32		XPels/m
/// INT32		YPels/m
/// UINT32		Cl used			0 == 1<<bpp
/// UINT32		Cl important
///
/// -- After Header --
/// $  $  $        Color table, BGR quads ( dwords )
/// -- After color table --
/// $  $  $  $     XOR Mask Scanline(s)
/// $  $  $  $     AND mask scanline(s)
/// (XOR and AND masks, rows are 4byte aligned, stored bottom-up)
/// </summary>
public sealed record CursorImage(
	ushort Id,
	int Width,
	int Height,
	int Bpp,
	int HotX,
	int HotY,
	byte[] Rgba
);

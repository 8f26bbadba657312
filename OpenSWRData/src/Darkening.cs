using System;

namespace OpenSWR.Data;

/// <summary>
/// Palette graphics are darkened: every output channel c becomes
/// c / 6 + 50 (integer division), giving <see cref="Levels"/> values per channel.
/// </summary>
public static class Darkening
{
	/// <summary>
	/// Channel maps 0..255 onto 50..92: 0 gives 50, 255 gives 92, 43 values.
	/// </summary>
	public const int Levels = 43;

	/// <summary>Darkened value of one channel.</summary>
	public static int Channel(int c) => c / 6 + 50;

	/// <summary>Index of the nearest color in a palette of RGB triplets. Plain sum of squares.</summary>
	public static int Nearest(ReadOnlySpan<byte> palette, int used, int r, int g, int b)
	{
		int best = 0, bestDist = int.MaxValue;
		for (int i = 0; i < used; i++)
		{
			int dr = palette[i * 3] - r, dg = palette[i * 3 + 1] - g, db = palette[i * 3 + 2] - b;
			int d = dr * dr + dg * dg + db * db;
			// Strict less-than keeps the lowest index on ties; an exact match stops the scan.
			if (d < bestDist) { best = i; bestDist = d; if (d == 0) break; }
		}
		return best;
	}

	/// <summary>
	/// 256-byte LUT for a palette image: darkened entries map to their nearest
	/// palette color, entries that darken to themselves keep their own index. <paramref name="used"/> is
	/// the palette size.
	/// </summary>
	public static byte[] Table(ReadOnlySpan<byte> palette, int used = 256)
	{
		var table = new byte[256];
		// Entries at and above used stay 0 and map to palette index 0.
		for (int i = 0; i < used; i++)
		{
			int r = Channel(palette[i * 3]), g = Channel(palette[i * 3 + 1]), b = Channel(palette[i * 3 + 2]);
			// Only 59 and 60 darken to themselves, so only colours with every channel 59 or 60
			// keep their own index.
			table[i] = r == palette[i * 3] && g == palette[i * 3 + 1] && b == palette[i * 3 + 2]
				? (byte)i // darkened to its own color
				: (byte)Nearest(palette, used, r, g, b);
		}
		return table;
	}

	/// <summary>
	/// 43^3 table of RGB triplets mapping each darkened color (index ((b * 43 + g) * 43 + r), channels
	/// offset by 50) to the nearest palette color.
	/// </summary>
	public static byte[] Lut(ReadOnlySpan<byte> palette, int used = 256)
	{
		var lut = new byte[Levels * Levels * Levels * 3];
		for (int b = 0; b < Levels; b++)
			for (int g = 0; g < Levels; g++)
				for (int r = 0; r < Levels; r++)
				{
					int i = Nearest(palette, used, r + 50, g + 50, b + 50);
					int o = ((b * Levels + g) * Levels + r) * 3;
					lut[o] = palette[i * 3];
					lut[o + 1] = palette[i * 3 + 1];
					lut[o + 2] = palette[i * 3 + 2];
				}
		return lut;
	}
}

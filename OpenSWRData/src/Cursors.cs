/*
 * Locates a cursor group resource in a PE module, picks the entry with the largest byte size, and
 * decodes that image resource into a top-down RGBA buffer along with its hotspot. Load runs the
 * three steps in order: Entries parses the group data, Find fetches the chosen image by id, and
 * Decode reads the hotspot, DIB header, color table, XOR mask and AND mask in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Buffers.Binary;

namespace OpenSWR.Data;

public static class Cursors
{
	// RT_GROUP_CURSOR and RT_CURSOR resource types

	public static readonly ResId GroupType = new ResId(12);
	public static readonly ResId ImageType = new ResId(1);

	/// <summary>(id, sizeBytes) pairs from a RT_CURSOR group resource.</summary>
	public static List<(ushort id, int size)> Entries(ReadOnlySpan<byte> group)
	{
		// Group layout: the type word at offset 2 must be 2 and the count sits at offset 4,
		// followed by 14-byte entries from offset 6, each holding its size at entry offset 8 and
		// its id at offset 12.
		if (BinaryPrimitives.ReadUInt16LittleEndian(group.Slice(2)) != 2)
			throw new InvalidDataException("Not a cursor group.");
		int count = BinaryPrimitives.ReadUInt16LittleEndian(group[4..]);
		var list = new List<(ushort, int)>();
		for (int i = 0; i < count; i++)
		{
			var e = group.Slice(6 + 14 * i, 14);
			list.Add((BinaryPrimitives.ReadUInt16LittleEndian(e[12..]), (int)BinaryPrimitives.ReadUInt32LittleEndian(e[8..])));
		}
		return list;
	}

	/// <summary>Load the largest cursor of a RT_CURSOR group in a module.</summary>
	public static CursorImage? Load(PeResources module, ushort group)
	{
		var res = module.Find(GroupType, (ResId)group);

		if (res is null) return null;
		else
		{
			var entries = Entries(res.Data.Span);
			if (entries.Count == 0) return null;
			else
			{
				// When sizes are equal, MaxBy keeps the first such entry.
				var best = entries.MaxBy(e => e.size);
				var img = module.Find(ImageType, (ResId)best.id);
				return img is null ? null : Decode(best.id, img.Data.Span);
			}
		}
	}

	public static CursorImage Decode(ushort id, ReadOnlySpan<byte> data)
	{
		int hotX = BinaryPrimitives.ReadUInt16LittleEndian(data);
		int hotY = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]);
		var dib = data[4..];
		int width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
		// The stored height spans both masks, so 64 becomes 32 rows.
		int height = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]) / 2;
		int bpp = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
		if (bpp is not (1 or 8)) throw new InvalidDataException($"Cursor {id}: {bpp} bpp not supported.");
		int cl = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);
		int ncolors = cl != 0 ? cl : 1 << bpp;
		var clut = dib.Slice(40, 4 * ncolors);
		// Rows pad to 4 bytes, so width 32 gives 4 bytes at 1 bpp and 32 bytes at 8 bpp; the AND
		// mask is always 1 bpp.
		int xscan = (width * bpp + 31) / 32 * 4;
		int ascan = (width + 31) / 32 * 4;
		var xor = dib.Slice(40 + 4 * ncolors, xscan * height);
		var and = dib.Slice(40 + 4 * ncolors + xscan * height, ascan * height);

		var rgba = new byte[width * height * 4];
		for (int y = 0; y < height; y++)
		{
			int s = height - 1 - y; // bottom-up
			for (int x = 0; x < width; x++)
			{
				// In 1 bpp data the high bit is the leftmost pixel, so pixel x reads bit 7 - x % 8
				// of byte x / 8.
				int index = bpp == 8 ? xor[s * xscan + x] : (xor[s * xscan + x / 8] >> (7 - x % 8)) & 1;
				bool transparent = ((and[s * ascan + x / 8] >> (7 - x % 8)) & 1) != 0;
				byte b = clut[index * 4], g = clut[index * 4 + 1], r = clut[index * 4 + 2];
				int d = (y * width + x) * 4;
				// A cleared AND bit gives the opaque palette color; a set bit over black leaves
				// all four bytes zero, which is fully transparent.
				if (!transparent)
					(rgba[d], rgba[d + 1], rgba[d + 2], rgba[d + 3]) = (r, g, b, 255);
				else if (r != 0 || g != 0 || b != 0)
					rgba[d + 3] = 255; // non-black pixel over AND hole: shown as opaque black
			}
		}
		return new CursorImage(id, width, height, bpp, hotX, hotY, rgba);
	}
}

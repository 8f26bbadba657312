// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// images with real pixel storage, read from BMP and PNG files.
using System.Buffers.Binary;
using System.IO.Compression;

namespace Godot;

public class Image : Resource
{
	public enum Format { L8 = 0, La8 = 1, Rgb8 = 4, Rgba8 = 5 }
	public enum Interpolation { Nearest = 0, Bilinear = 1 }

	int _width, _height;
	Format _format = Format.Rgba8;
	byte[] _data = [];

	static int Bytes(Format f) => f switch { Format.L8 => 1, Format.La8 => 2, Format.Rgb8 => 3, _ => 4 };

	public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
		CreateFromData(width, height, useMipmaps, format, new byte[width * height * Bytes(format)]);
	public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
	{
		var i = new Image();
		i.SetData(width, height, useMipmaps, format, data);
		return i;
	}
	public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
	{
		// useMipmaps is ignored and the length is checked for the base level alone, unlike Godot,
		// which with mipmaps on expects the bytes of the whole mipmap chain; a wrong length throws
		// ArgumentException here, where Godot prints an error instead of throwing.
		if (data.Length != width * height * Bytes(format))
			throw new ArgumentException($"Expected {width * height * Bytes(format)} bytes for {width}x{height} {format}, got {data.Length}");
		(_width, _height, _format, _data) = (width, height, format, (byte[])data.Clone());
	}
	internal Image Copy() => CreateFromData(_width, _height, false, _format, _data);

	public int GetWidth() => _width;
	public int GetHeight() => _height;
	public Vector2I GetSize() => new(_width, _height);
	public bool IsEmpty() => _width == 0 || _height == 0;
	/// <summary>
	/// Returns Ok without making any mipmap levels, unlike Godot, which builds them into the
	/// image's data.
	/// </summary>
	public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;

	public Color GetPixelv(Vector2I point) => GetPixel(point.X, point.Y);
	public Color GetPixel(int x, int y)
	{
		int n = Bytes(_format), at = (y * _width + x) * n;
		float C(int i) => _data[at + i] / 255f;
		return _format switch
		{
			Format.L8 => new Color(C(0), C(0), C(0)),
			Format.La8 => new Color(C(0), C(0), C(0), C(1)),
			Format.Rgb8 => new Color(C(0), C(1), C(2)),
			_ => new Color(C(0), C(1), C(2), C(3)),
		};
	}
	public void SetPixel(int x, int y, Color color)
	{
		int n = Bytes(_format), at = (y * _width + x) * n;
		byte B(float v) => (byte)Math.Clamp(MathF.Round(v * 255f), 0, 255);
		switch (_format)
		{
			case Format.L8: _data[at] = B((color.R + color.G + color.B) / 3); break;
			case Format.La8: _data[at] = B((color.R + color.G + color.B) / 3); _data[at + 1] = B(color.A); break;
			default:
				_data[at] = B(color.R); _data[at + 1] = B(color.G); _data[at + 2] = B(color.B);
				if (n == 4) _data[at + 3] = B(color.A);
				break;
		}
	}

	public void Convert(Format format)
	{
		if (format == _format) return;
		var to = CreateEmpty(_width, _height, false, format);
		for (int y = 0; y < _height; y++) for (int x = 0; x < _width; x++) to.SetPixel(x, y, GetPixel(x, y));
		(_format, _data) = (format, to._data);
	}

	/// <summary>Resamples to the new size, taking each pixel from the nearest source pixel.</summary>
	public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
	{
		// The interpolation argument is ignored, so the default Bilinear also samples the nearest
		// pixel here, unlike Godot, which filters by the mode given.
		var to = CreateEmpty(width, height, false, _format);
		for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
			to.SetPixel(x, y, GetPixel(x * _width / width, y * _height / height));
		(_width, _height, _data) = (width, height, to._data);
	}

	/// <summary>Reads a BMP or PNG file (res://, user:// or a plain path); null when it cannot.</summary>
	public static Image LoadFromFile(string path)
	{
		var i = new Image();
		try
		{
			byte[] b = File.ReadAllBytes(ProjectSettings.GlobalizePath(path));
			// The format is picked from the PNG signature alone, and anything else is parsed as
			// BMP, unlike Godot, which chooses a loader by the file's extension and also reads
			// JPEG, WebP, TGA and SVG.
			return (b.Length > 8 && b[0] == 0x89 && b[1] == 'P' ? i.LoadPngFromBuffer(b) : i.LoadBmpFromBuffer(b)) == Error.Ok ? i : null;
		}
		catch (IOException) { return null; }
	}

	/// <summary>An uncompressed BMP of 1, 4, 8, 24 or 32 bits a pixel, bottom-up or top-down.</summary>
	public Error LoadBmpFromBuffer(byte[] buffer)
	{
		var s = buffer.AsSpan();
		if (s.Length < 54 || s[0] != 'B' || s[1] != 'M') return Error.FileCorrupt;
		int offset = BinaryPrimitives.ReadInt32LittleEndian(s[10..]), header = BinaryPrimitives.ReadInt32LittleEndian(s[14..]);
		int width = BinaryPrimitives.ReadInt32LittleEndian(s[18..]), height = BinaryPrimitives.ReadInt32LittleEndian(s[22..]);
		int bits = BinaryPrimitives.ReadUInt16LittleEndian(s[28..]), compression = BinaryPrimitives.ReadInt32LittleEndian(s[30..]);
		int colours = BinaryPrimitives.ReadInt32LittleEndian(s[46..]);
		if ((compression != 0 && !(compression == 3 && bits == 32)) || bits is not (1 or 4 or 8 or 24 or 32)) return Error.FileUnrecognized;
		bool topDown = height < 0;
		height = Math.Abs(height);
		int palette = 14 + header, stride = (width * bits + 31) / 32 * 4;
		if (colours == 0 && bits <= 8) colours = 1 << bits;
		if (offset + stride * height > s.Length) return Error.FileCorrupt;
		bool alpha = bits == 32;
		var data = new byte[width * height * (alpha ? 4 : 3)];
		for (int y = 0; y < height; y++)
		{
			int row = offset + (topDown ? y : height - 1 - y) * stride;
			for (int x = 0; x < width; x++)
			{
				int o = (y * width + x) * (alpha ? 4 : 3), p = row + x * bits / 8;
				if (bits <= 8)
				{
					int index = (s[p] >> (8 - bits - x * bits % 8)) & ((1 << bits) - 1);
					p = palette + 4 * Math.Min(index, colours - 1);
				}
				data[o] = s[p + 2]; data[o + 1] = s[p + 1]; data[o + 2] = s[p];
				if (alpha) data[o + 3] = s[p + 3];
			}
		}
		SetData(width, height, false, alpha ? Format.Rgba8 : Format.Rgb8, data);
		return Error.Ok;
	}

	/// <summary>A non-interlaced PNG of 8 bits a channel: grey, grey and alpha, RGB, RGBA or palette.</summary>
	public Error LoadPngFromBuffer(byte[] buffer)
	{
		int width = 0, height = 0, depth = 0, type = 0, at = 8;
		byte[] palette = [], alphas = [];
		var idat = new MemoryStream();
		while (at + 8 <= buffer.Length)
		{
			int length = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(at));
			string kind = System.Text.Encoding.ASCII.GetString(buffer, at + 4, 4);
			var body = buffer.AsSpan(at + 8, length);
			if (kind == "IHDR")
			{
				(width, height, depth, type) = (BinaryPrimitives.ReadInt32BigEndian(body), BinaryPrimitives.ReadInt32BigEndian(body[4..]), body[8], body[9]);
				if (depth != 8 || body[12] != 0) return Error.FileUnrecognized;
			}
			else if (kind == "PLTE") palette = body.ToArray();
			else if (kind == "tRNS") alphas = body.ToArray();
			else if (kind == "IDAT") idat.Write(body);
			at += 12 + length;
		}
		int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
		if (width == 0 || channels == 0) return Error.FileCorrupt;
		idat.Position = 0;
		var raw = new MemoryStream();
		using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
		byte[] r = raw.ToArray();
		int stride = width * channels;
		var pixels = new byte[stride * height];
		for (int y = 0; y < height; y++)
		{
			int filter = r[y * (stride + 1)];
			for (int x = 0; x < stride; x++)
			{
				int o = y * stride + x;
				int a = x >= channels ? pixels[o - channels] : 0, b = y > 0 ? pixels[o - stride] : 0, c = x >= channels && y > 0 ? pixels[o - stride - channels] : 0;
				int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
				int predict = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
				pixels[o] = (byte)(r[y * (stride + 1) + 1 + x] + predict);
			}
		}
		if (type == 3)
		{
			var rgba = new byte[width * height * 4];
			for (int i = 0; i < width * height; i++)
			{
				int e = pixels[i];
				rgba[4 * i] = palette[3 * e]; rgba[4 * i + 1] = palette[3 * e + 1]; rgba[4 * i + 2] = palette[3 * e + 2];
				rgba[4 * i + 3] = e < alphas.Length ? alphas[e] : (byte)255;
			}
			SetData(width, height, false, Format.Rgba8, rgba);
		}
		else SetData(width, height, false, type switch { 0 => Format.L8, 4 => Format.La8, 2 => Format.Rgb8, _ => Format.Rgba8 }, pixels);
		return Error.Ok;
	}
}

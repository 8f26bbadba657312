// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// textures, fonts, styles, shaders, materials and scenes. Image textures keep a copy of their pixels,
// fonts measure text in fixed proportions, a scene is its root node; the rest keep their values.
namespace Godot;

public class Texture : Resource { }

public class Texture2D : Texture
{
	public virtual int GetWidth() => 0;
	public virtual int GetHeight() => 0;
	public Vector2 GetSize() => new(GetWidth(), GetHeight());
}

/// <summary>A texture made from an image: it keeps a copy of the image's pixels.</summary>
public class ImageTexture : Texture2D
{
	Image _image = new();
	public static ImageTexture CreateFromImage(Image image)
	{
		var t = new ImageTexture();
		t.Update(image);
		return t;
	}
	public void Update(Image image) => _image = image.Copy();
	public override int GetWidth() => _image.GetWidth();
	public override int GetHeight() => _image.GetHeight();
}

/// <summary>Metrics of a plain font: each character is 0.6 of the size wide, the ascent 0.8 and
/// the descent 0.25 of it.</summary>
public class Font : Resource
{
	public float GetAscent(int fontSize = 16) => MathF.Ceiling(fontSize * 0.8f);
	public float GetDescent(int fontSize = 16) => MathF.Ceiling(fontSize * 0.25f);
	public float GetHeight(int fontSize = 16) => GetAscent(fontSize) + GetDescent(fontSize);
	public Vector2 GetCharSize(long @char, int fontSize) => new(@char is '\n' or '\r' ? 0 : MathF.Round(fontSize * 0.6f), GetHeight(fontSize));
	public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16) =>
		new(text.Sum(c => GetCharSize(c, fontSize).X), GetHeight(fontSize));
}

public class SystemFont : Font
{
	public string[] FontNames { get; set; } = [];
	public int FontWeight { get; set; } = 400;
	public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
	public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
	public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
}

public class FontVariation : Font
{
	public Font BaseFont { get; set; }
	public float VariationEmbolden { get; set; }
}

public static class ThemeDB
{
	public static Font FallbackFont { get; set; } = new SystemFont();
}

public class TextServer : RefCounted
{
	public enum AutowrapMode { Off = 0, Word = 2, WordSmart = 3 }
	public enum FontAntialiasing { Gray = 1 }
	public enum Hinting { Light = 1, Normal = 2 }
	public enum SubpixelPositioning { Disabled = 0, Auto = 1 }
}

public class LabelSettings : Resource
{
	public Color FontColor { get; set; } = Colors.White;
	public int FontSize { get; set; } = 16;
}

public class StyleBox : Resource
{
	public float ContentMarginLeft { get; set; } = -1;
}

public class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
}

public class Shader : Resource
{
	public string Code { get; set; } = "";
}

public class Material : Resource { }

public class ShaderMaterial : Material
{
	readonly Dictionary<StringName, Variant> _parameters = new();
	public Shader Shader { get; set; }
	public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
}

/// <summary>A scene: no scene file is written, so it is its root alone, a node of the class it
/// is instantiated as, which builds its own children.</summary>
public class PackedScene : Resource
{
	public T Instantiate<T>() where T : class => (T)Activator.CreateInstance(typeof(T));
}

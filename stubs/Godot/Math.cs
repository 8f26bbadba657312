// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// the math structs with real arithmetic.
namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
	public float X, Y;
	public Vector2(float x, float y) { X = x; Y = y; }
	public static Vector2 Zero => new(0, 0);
	public static Vector2 One => new(1, 1);
	public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
	public readonly float DistanceTo(Vector2 to) => (to - this).Length();
	public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
	public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
	public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));
	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
	public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
	public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
	public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
	public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
	public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
	public readonly bool Equals(Vector2 o) => this == o;
	public override readonly bool Equals(object obj) => obj is Vector2 o && this == o;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y);
	public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
	public int X, Y;
	public Vector2I(int x, int y) { X = x; Y = y; }
	public static Vector2I One => new(1, 1);
	public static Vector2I Up => new(0, -1);
	public static Vector2I Down => new(0, 1);
	public static Vector2I Left => new(-1, 0);
	public static Vector2I Right => new(1, 0);
	public readonly Vector2I Min(Vector2I with) => new(Math.Min(X, with.X), Math.Min(Y, with.Y));
	public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
	public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
	public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
	public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);
	public readonly bool Equals(Vector2I o) => this == o;
	public override readonly bool Equals(object obj) => obj is Vector2I o && this == o;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y);
	public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
	public float X, Y, Z;
	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	public static Vector3 Zero => new(0, 0, 0);
	public static Vector3 Up => new(0, 1, 0);
	public static Vector3 Right => new(1, 0, 0);
	public static Vector3 Forward => new(0, 0, -1);
	public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
	public readonly float Length() => MathF.Sqrt(LengthSquared());
	public readonly float DistanceTo(Vector3 to) => (to - this).Length();
	public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
	public readonly Vector3 Cross(Vector3 w) => new(Y * w.Z - Z * w.Y, Z * w.X - X * w.Z, X * w.Y - Y * w.X);
	public readonly Vector3 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
	public readonly Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
	public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
	public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
	public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
	public readonly bool Equals(Vector3 o) => this == o;
	public override readonly bool Equals(object obj) => obj is Vector3 o && this == o;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
	public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

public struct Rect2 : IEquatable<Rect2>
{
	public Vector2 Position, Size;
	public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
	public Rect2(float x, float y, Vector2 size) : this(new Vector2(x, y), size) { }
	public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
	public readonly Vector2 End => Position + Size;
	public readonly Vector2 GetCenter() => Position + Size / 2;
	public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by, by) * 2);
	public readonly bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
	public readonly Rect2 Abs() => new(new Vector2(Math.Min(Position.X, End.X), Math.Min(Position.Y, End.Y)), new Vector2(Math.Abs(Size.X), Math.Abs(Size.Y)));
	public readonly Rect2 Merge(Rect2 b)
	{
		var p = new Vector2(Math.Min(Position.X, b.Position.X), Math.Min(Position.Y, b.Position.Y));
		return new Rect2(p, new Vector2(Math.Max(End.X, b.End.X), Math.Max(End.Y, b.End.Y)) - p);
	}
	public static bool operator ==(Rect2 a, Rect2 b) => a.Position == b.Position && a.Size == b.Size;
	public static bool operator !=(Rect2 a, Rect2 b) => !(a == b);
	public readonly bool Equals(Rect2 o) => this == o;
	public override readonly bool Equals(object obj) => obj is Rect2 o && this == o;
	public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
	public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
	public Vector2I Position, Size;
	public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
	public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }
	public static bool operator ==(Rect2I a, Rect2I b) => a.Position == b.Position && a.Size == b.Size;
	public static bool operator !=(Rect2I a, Rect2I b) => !(a == b);
	public readonly bool Equals(Rect2I o) => this == o;
	public override readonly bool Equals(object obj) => obj is Rect2I o && this == o;
	public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Aabb
{
	public Vector3 Position, Size;
	public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
	public readonly Vector3 End => Position + Size;
	public readonly Aabb Merge(Aabb with)
	{
		var p = new Vector3(Math.Min(Position.X, with.Position.X), Math.Min(Position.Y, with.Position.Y), Math.Min(Position.Z, with.Position.Z));
		var e = new Vector3(Math.Max(End.X, with.End.X), Math.Max(End.Y, with.End.Y), Math.Max(End.Z, with.End.Z));
		return new Aabb(p, e - p);
	}
}

public struct Color : IEquatable<Color>
{
	public float R, G, B, A;
	public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
	public readonly int R8 => (int)MathF.Round(R * 255f);
	public readonly int G8 => (int)MathF.Round(G * 255f);
	public readonly int B8 => (int)MathF.Round(B * 255f);
	public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);
	public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
	/// <summary>"RGB", "RGBA", "RRGGBB" or "RRGGBBAA", with or without '#'.</summary>
	public static Color FromHtml(ReadOnlySpan<char> rgba)
	{
		string s = rgba.ToString().TrimStart('#');
		if (s.Length is 3 or 4) s = string.Concat(s.Select(c => $"{c}{c}"));
		if (s.Length is not (6 or 8)) throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code: {rgba}");
		byte At(int i) => Convert.ToByte(s.Substring(i, 2), 16);
		return Color8(At(0), At(2), At(4), s.Length == 8 ? At(6) : (byte)255);
	}
	public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
	public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
	public static bool operator !=(Color a, Color b) => !(a == b);
	public readonly bool Equals(Color o) => this == o;
	public override readonly bool Equals(object obj) => obj is Color o && this == o;
	public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
	public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
	public static Color Black => new(0, 0, 0);
	public static Color White => new(1, 1, 1);
	public static Color Transparent => new(1, 1, 1, 0);
	public static Color Red => new(1, 0, 0);
	public static Color Yellow => new(1, 1, 0);
	public static Color Orange => new(1, 0.64705884f, 0);
	public static Color Gold => new(1, 0.84313726f, 0);
}

/// <summary>A 2D affine transform: the columns X and Y and the Origin.</summary>
public struct Transform2D
{
	public Vector2 X, Y, Origin;
	public Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }
	public Transform2D(float rotation, Vector2 origin)
		: this(new Vector2(MathF.Cos(rotation), MathF.Sin(rotation)), new Vector2(-MathF.Sin(rotation), MathF.Cos(rotation)), origin) { }
	public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);
	public readonly Vector2 Scale => new(X.Length(), MathF.Sign(X.X * Y.Y - X.Y * Y.X) * Y.Length());
	public readonly Transform2D AffineInverse()
	{
		// A zero determinant gives an all-zero basis here, and the origin then also comes out
		// zero, unlike Godot's C# Transform2D, which throws InvalidOperationException.
		float det = X.X * Y.Y - X.Y * Y.X, i = det == 0 ? 0 : 1 / det;
		var t = new Transform2D(new Vector2(Y.Y * i, -X.Y * i), new Vector2(-Y.X * i, X.X * i), Vector2.Zero);
		t.Origin = -(t.X * Origin.X + t.Y * Origin.Y);
		return t;
	}
	public static Transform2D operator *(Transform2D a, Transform2D b) =>
		new(a.X * b.X.X + a.Y * b.X.Y, a.X * b.Y.X + a.Y * b.Y.Y, a * b.Origin);
	public static Vector2 operator *(Transform2D t, Vector2 v) => t.X * v.X + t.Y * v.Y + t.Origin;
	public static Rect2 operator *(Transform2D t, Rect2 r)
	{
		Vector2 a = t * r.Position, b = t * new Vector2(r.End.X, r.Position.Y), c = t * new Vector2(r.Position.X, r.End.Y), d = t * r.End;
		var min = new Vector2(Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)));
		var max = new Vector2(Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)));
		return new Rect2(min, max - min);
	}
}

public struct Quaternion
{
	public float X, Y, Z, W;
	public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
	/// <summary>The shortest rotation that turns arcFrom into arcTo (both normalized).</summary>
	public Quaternion(Vector3 arcFrom, Vector3 arcTo)
	{
		float d = arcFrom.Dot(arcTo);
		if (d < -0.999999f)
		{
			// Half a turn about any axis at right angles to arcFrom.
			Vector3 axis = Math.Abs(arcFrom.X) < 0.9f ? arcFrom.Cross(Vector3.Right) : arcFrom.Cross(Vector3.Up);
			axis = axis.Normalized();
			(X, Y, Z, W) = (axis.X, axis.Y, axis.Z, 0);
			return;
		}
		Vector3 c = arcFrom.Cross(arcTo);
		float s = MathF.Sqrt((1 + d) * 2), rs = 1 / s;
		(X, Y, Z, W) = (c.X * rs, c.Y * rs, c.Z * rs, s * 0.5f);
	}
}

/// <summary>A 3x3 matrix held as its columns X, Y, Z.</summary>
public struct Basis
{
	public Vector3 X, Y, Z;
	public Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }
	public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));
	public Basis(Quaternion q)
	{
		// This assumes a unit quaternion, unlike Godot, which scales the terms by two over the
		// quaternion's squared length, so a quaternion of any other length still gives a rotation
		// there but a matrix that is not a rotation here.
		float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z, xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z;
		float wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;
		X = new Vector3(1 - 2 * (yy + zz), 2 * (xy + wz), 2 * (xz - wy));
		Y = new Vector3(2 * (xy - wz), 1 - 2 * (xx + zz), 2 * (yz + wx));
		Z = new Vector3(2 * (xz + wy), 2 * (yz - wx), 1 - 2 * (xx + yy));
	}
	/// <summary>A basis that scales along its own axes.</summary>
	public static Basis FromScale(Vector3 s) => new(new Vector3(s.X, 0, 0), new Vector3(0, s.Y, 0), new Vector3(0, 0, s.Z));
	public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
	public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
	public readonly Basis Inverse()
	{
		// The rows of the inverse are the cross products of the columns, over the determinant.
		Vector3 r0 = Y.Cross(Z), r1 = Z.Cross(X), r2 = X.Cross(Y);
		// A zero determinant gives an all-zero matrix here, unlike Godot's C# Basis, which throws
		// InvalidOperationException; Transform3D.AffineInverse inherits this, so its origin then
		// also comes out zero.
		float det = X.Dot(r0), i = det == 0 ? 0 : 1 / det;
		return new Basis(new Vector3(r0.X, r1.X, r2.X) * i, new Vector3(r0.Y, r1.Y, r2.Y) * i, new Vector3(r0.Z, r1.Z, r2.Z) * i);
	}
}

public struct Transform3D
{
	public Basis Basis;
	public Vector3 Origin;
	public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
	public readonly Transform3D AffineInverse()
	{
		Basis i = Basis.Inverse();
		return new Transform3D(i, -(i * Origin));
	}
	public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
	public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
}

public static class Mathf
{
	public const float Pi = MathF.PI;
	public static float Ceil(float s) => MathF.Ceiling(s);
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
	public static float Max(float a, float b) => a > b ? a : b;
	public static int Max(int a, int b) => a > b ? a : b;
	public static float Min(float a, float b) => a < b ? a : b;
	public static int Min(int a, int b) => a < b ? a : b;
	public static float RadToDeg(float rad) => rad * (180f / Pi);
}

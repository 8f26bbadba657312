// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// Variant, StringName, NodePath, Callable, Error, HorizontalAlignment and the attributes.
namespace Godot;

/// <summary>Holds any value; null is Godot's nil.</summary>
public readonly struct Variant
{
	internal readonly object Obj;
	Variant(object o) { Obj = o; }
	public static implicit operator Variant(bool v) => new(v);
	public static implicit operator Variant(int v) => new((long)v);
	public static implicit operator Variant(long v) => new(v);
	public static implicit operator Variant(double v) => new(v);
	public static implicit operator Variant(string v) => new(v);
	public static implicit operator Variant(Vector2 v) => new(v);
	public static implicit operator Variant(Vector2I v) => new(v);
	public static implicit operator Variant(Color v) => new(v);
	public static implicit operator Variant(Vector3[] v) => new(v);
	public static implicit operator Variant(GodotObject v) => new(v);
	public static explicit operator bool(Variant v) => v.Obj switch { bool b => b, null => false, var o => Convert.ToDouble(o) != 0 };
	public static explicit operator int(Variant v) => v.Obj switch { null => 0, bool b => b ? 1 : 0, var o => Convert.ToInt32(o) };
	public static explicit operator string(Variant v) => v.Obj switch { null => "", bool b => b ? "true" : "false", var o => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) };
	public static explicit operator Vector2I(Variant v) => v.Obj is Vector2I i ? i : v.Obj is Vector2 f ? (Vector2I)f : default;
	public override string ToString() => (string)this;
}

public sealed class StringName : IEquatable<StringName>
{
	readonly string _s;
	public StringName(string name) { _s = name ?? ""; }
	public static implicit operator StringName(string s) => new(s);
	public static implicit operator string(StringName n) => n?._s;
	public static bool operator ==(StringName a, StringName b) => a?._s == b?._s;
	public static bool operator !=(StringName a, StringName b) => !(a == b);
	public bool Equals(StringName o) => o?._s == _s;
	public override bool Equals(object obj) => obj is StringName n && n._s == _s;
	public override int GetHashCode() => _s.GetHashCode();
	public override string ToString() => _s;
}

/// <summary>A path of node names separated by '/', relative, or absolute from "/root".</summary>
public sealed class NodePath
{
	readonly string _path;
	public NodePath(string path) { _path = path ?? ""; }
	public static implicit operator NodePath(string s) => new(s);
	public static implicit operator string(NodePath p) => p?._path;
	public override string ToString() => _path;
}

/// <summary>A C# delegate wrapped as a callable.</summary>
public readonly struct Callable
{
	readonly Delegate _d;
	Callable(Delegate d) { _d = d; }
	public static Callable From(Action action) => new(action);
	public void CallDeferred(params Variant[] args)
	{
		Delegate d = _d;
		SceneTree.Defer(() => d.DynamicInvoke(args.Length == 0 ? null : args.Select(a => a.Obj).ToArray()));
	}
}

public enum Error
{
	/// <summary>
	/// Only a few of Godot's Error values exist in this stub; the ones defined keep Godot's
	/// numbers.
	/// </summary>
	Ok = 0, FileNotFound = 7, FileNoPermission = 10, FileCantWrite = 13, FileUnrecognized = 15, FileCorrupt = 16, ParseError = 43,
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

/// <summary>
/// Only Left and Center are defined here, while Godot's HorizontalAlignment also has Right and
/// Fill; these two keep Godot's numbers.
/// </summary>
public enum HorizontalAlignment { Left = 0, Center = 1 }

// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// Variant, StringName, NodePath, Callable, the collections, Error and the attributes.
using System.Collections;

namespace Godot;

/// <summary>Holds any value; null is Godot's nil.</summary>
public readonly struct Variant
{
	internal readonly object Obj;
	Variant(object o) { Obj = o; }
	internal static Variant From(object o) => new(o);
	public static implicit operator Variant(bool v) => new(v);
	public static implicit operator Variant(int v) => new((long)v);
	public static implicit operator Variant(long v) => new(v);
	public static implicit operator Variant(float v) => new((double)v);
	public static implicit operator Variant(double v) => new(v);
	public static implicit operator Variant(string v) => new(v);
	public static implicit operator Variant(StringName v) => new(v?.ToString());
	public static implicit operator Variant(Vector2 v) => new(v);
	public static implicit operator Variant(Vector2I v) => new(v);
	public static implicit operator Variant(Color v) => new(v);
	public static implicit operator Variant(Vector3[] v) => new(v);
	public static implicit operator Variant(GodotObject v) => new(v);
	public static explicit operator bool(Variant v) => v.Obj switch { bool b => b, null => false, var o => Convert.ToDouble(o) != 0 };
	public static explicit operator int(Variant v) => v.Obj switch { null => 0, bool b => b ? 1 : 0, var o => Convert.ToInt32(o) };
	public static explicit operator long(Variant v) => v.Obj switch { null => 0, bool b => b ? 1 : 0, var o => Convert.ToInt64(o) };
	public static explicit operator float(Variant v) => v.Obj switch { null => 0, bool b => b ? 1 : 0, var o => Convert.ToSingle(o) };
	public static explicit operator string(Variant v) => v.Obj switch { null => "", bool b => b ? "true" : "false", var o => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) };
	public static explicit operator Vector2I(Variant v) => v.Obj is Vector2I i ? i : v.Obj is Vector2 f ? (Vector2I)f : default;
	public static explicit operator Vector2(Variant v) => v.Obj is Vector2 f ? f : v.Obj is Vector2I i ? i : default;
	public static explicit operator Color(Variant v) => v.Obj is Color c ? c : default;
	public override string ToString() => (string)this;
}

public sealed class StringName : IEquatable<StringName>
{
	readonly string _s;
	public StringName() : this("") { }
	public StringName(string name) { _s = name ?? ""; }
	public bool IsEmpty => _s.Length == 0;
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
	public bool IsAbsolute() => _path.StartsWith('/');
	public bool IsEmpty => _path.Length == 0;
	public override string ToString() => _path;
}

/// <summary>A C# delegate wrapped as a callable.</summary>
public readonly struct Callable
{
	readonly Delegate _d;
	Callable(Delegate d) { _d = d; }
	public static Callable From(Action action) => new(action);
	public static Callable From<T>(Action<T> action) => new(action);
	public static Callable From<TResult>(Func<TResult> func) => new(func);
	public void CallDeferred(params Variant[] args)
	{
		Delegate d = _d;
		SceneTree.Defer(() => d.DynamicInvoke(args.Length == 0 ? null : args.Select(a => a.Obj).ToArray()));
	}
	public Variant Call(params Variant[] args) => Variant.From(_d.DynamicInvoke(args.Length == 0 ? null : args.Select(a => a.Obj).ToArray()));
}

public enum Error
{
	Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5, OutOfMemory = 6,
	FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10, FileAlreadyInUse = 11, FileCantOpen = 12,
	FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15, FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18,
	CantOpen = 19, CantCreate = 20, ParseError = 43,
}

public enum PropertyHint { None = 0 }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
	public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Fill = 3 }
public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

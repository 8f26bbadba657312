// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// the object base classes, GD, Engine, OS, Time, ProjectSettings and the file classes.
using System.Reflection;

namespace Godot;

public class GodotObject
{
	public const long NotificationPredelete = 1;
	static ulong _nextId = 1;
	readonly ulong _id = _nextId++;
	Dictionary<StringName, Variant> _meta;
	internal bool Freed;

	public ulong GetInstanceId() => _id;
	public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;
	public virtual void _Notification(int what) { }

	/// <summary>Frees at once; a node leaves its parent first.</summary>
	public void Free()
	{
		if (Freed) return;
		_Notification((int)NotificationPredelete);
		Predelete();
		Freed = true;
	}
	internal virtual void Predelete() { }

	public Variant GetMeta(StringName name, Variant @default = default) => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
	public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;

	/// <summary>Calls the named method at the end of the frame; the name is matched to a C# method
	/// ignoring case and underscores, so that "grab_focus" finds GrabFocus.</summary>
	public void CallDeferred(StringName method, params Variant[] args)
	{
		string want = ((string)method).Replace("_", "");
		MethodInfo m = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
			.FirstOrDefault(x => string.Equals(x.Name, want, StringComparison.OrdinalIgnoreCase) && x.GetParameters().Length == args.Length)
			?? throw new MissingMethodException(GetType().Name, method);
		SceneTree.Defer(() => { if (IsInstanceValid(this)) m.Invoke(this, args.Select(a => a.Obj).ToArray()); });
	}
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted { }

public static class GD
{
	public static void Print(string what) => Console.WriteLine(what);
	public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
	public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
	/// <summary>A random whole number from <paramref name="from"/> to <paramref name="to"/>, both included.</summary>
	public static int RandRange(int from, int to) => Random.Shared.Next(Math.Min(from, to), Math.Max(from, to) + 1);
	/// <summary>Loads a scene (.tscn), the one kind of resource OpenSWR loads by path.</summary>
	public static T Load<T>(string path) where T : class => new PackedScene() as T;
}

public static class Engine
{
	public static MainLoop GetMainLoop() => SceneTree.Current;
}

public static class OS
{
	/// <summary>The arguments after "--" on the command line; the host sets them.</summary>
	public static string[] CmdlineUserArgs { get; set; } = [];
	public static string[] GetCmdlineUserArgs() => CmdlineUserArgs;
}

public static class Time
{
	static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
	public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
	public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / System.Diagnostics.Stopwatch.Frequency);
}

public static class ProjectSettings
{
	/// <summary>user:// is the folder named by OPENSWR_USER_DIR, else $XDG_DATA_HOME/openswr or
	/// ~/.local/share/openswr; res:// is the OpenSWR folder, named by OPENSWR_RES_DIR or found
	/// upwards from the program's folder. Other paths are returned as they are.</summary>
	public static string GlobalizePath(string path)
	{
		if (path.StartsWith("user://")) return Path.Combine(UserDir(), path[7..]);
		if (path.StartsWith("res://")) return Path.Combine(ResDir(), path[6..]);
		return path;
	}

	static string UserDir()
	{
		string dir = System.Environment.GetEnvironmentVariable("OPENSWR_USER_DIR");
		if (string.IsNullOrEmpty(dir))
		{
			string data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			if (string.IsNullOrEmpty(data))
				data = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
			dir = Path.Combine(data, "openswr");
		}
		Directory.CreateDirectory(dir);
		return dir;
	}

	static string ResDir()
	{
		string dir = System.Environment.GetEnvironmentVariable("OPENSWR_RES_DIR");
		if (!string.IsNullOrEmpty(dir)) return dir;
		for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
			if (Directory.Exists(Path.Combine(d.FullName, "OpenSWR")))
				return Path.Combine(d.FullName, "OpenSWR");
		return AppContext.BaseDirectory;
	}
}

public class FileAccess : RefCounted
{
	public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
	public static string GetFileAsString(string path)
	{
		string file = ProjectSettings.GlobalizePath(path);
		return File.Exists(file) ? File.ReadAllText(file) : "";
	}
}

/// <summary>Sections of keys and values kept as text: "[section]" lines, then "key=value" lines,
/// with values written as Godot writes them (quoted strings, true/false, numbers, Vector2i(x, y)).</summary>
public class ConfigFile : RefCounted
{
	readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

	public bool HasSection(string section) => _sections.ContainsKey(section);
	public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var s) && s.ContainsKey(key);
	public Variant GetValue(string section, string key, Variant @default = default) =>
		_sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : @default;
	public void SetValue(string section, string key, Variant value)
	{
		if (value.Obj == null) { EraseSectionKey(section, key); return; }
		if (!_sections.TryGetValue(section, out var s)) _sections[section] = s = new();
		s[key] = value;
	}
	public void EraseSectionKey(string section, string key)
	{
		if (_sections.TryGetValue(section, out var s) && s.Remove(key) && s.Count == 0) _sections.Remove(section);
	}

	public Error Load(string path)
	{
		string file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) return Error.FileNotFound;
		_sections.Clear();
		string section = "";
		foreach (string raw in File.ReadAllLines(file))
		{
			string line = raw.Trim();
			if (line.Length == 0 || line[0] == ';') continue;
			if (line[0] == '[' && line[^1] == ']') { section = line[1..^1]; continue; }
			int eq = line.IndexOf('=');
			if (eq <= 0) return Error.ParseError;
			SetValue(section, line[..eq].Trim(), Parse(line[(eq + 1)..].Trim()));
		}
		return Error.Ok;
	}

	public Error Save(string path)
	{
		string file = ProjectSettings.GlobalizePath(path);
		var text = new System.Text.StringBuilder();
		foreach (var (name, keys) in _sections)
		{
			text.Append('[').Append(name).Append("]\n\n");
			foreach (var (key, value) in keys) text.Append(key).Append('=').Append(Write(value.Obj)).Append('\n');
			text.Append('\n');
		}
		try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))); File.WriteAllText(file, text.ToString()); }
		catch (IOException) { return Error.FileCantWrite; }
		catch (UnauthorizedAccessException) { return Error.FileNoPermission; }
		return Error.Ok;
	}

	static string Write(object o) => o switch
	{
		bool b => b ? "true" : "false",
		string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
		double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + (d == Math.Floor(d) ? ".0" : ""),
		Vector2I v => $"Vector2i({v.X}, {v.Y})",
		Vector2 v => FormattableString.Invariant($"Vector2({v.X}, {v.Y})"),
		Color c => FormattableString.Invariant($"Color({c.R}, {c.G}, {c.B}, {c.A})"),
		_ => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture),
	};

	static Variant Parse(string v)
	{
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		if (v.StartsWith('"') && v.EndsWith('"') && v.Length >= 2)
			return System.Text.RegularExpressions.Regex.Unescape(v[1..^1]);
		if (v == "true" || v == "false") return v == "true";
		if (long.TryParse(v, System.Globalization.NumberStyles.Integer, inv, out long l)) return l;
		if (double.TryParse(v, System.Globalization.NumberStyles.Float, inv, out double d)) return d;
		int open = v.IndexOf('(');
		if (open > 0 && v.EndsWith(')'))
		{
			float[] n = v[(open + 1)..^1].Split(',').Select(x => float.Parse(x.Trim(), inv)).ToArray();
			switch (v[..open])
			{
				case "Vector2i" when n.Length == 2: return new Vector2I((int)n[0], (int)n[1]);
				case "Vector2" when n.Length == 2: return new Vector2(n[0], n[1]);
				case "Color" when n.Length == 4: return new Color(n[0], n[1], n[2], n[3]);
			}
		}
		return v;
	}
}

// The start: a host doing the engine's part for OpenSWR on the stand-in of Godot (stubs/Godot).
// It makes the scene tree and its root window, adds the scene (FrontEnd, or GalaxyOverview or
// AdvisorTest by name) on the game folder given, hands the arguments after "--" to
// OS.GetCmdlineUserArgs, runs frames until the tree quits or the frames run out, and prints the
// node tree.
//   dotnet run --project example -- [GAME_DIR] [--scene NAME] [--frames N] [-- USER_ARGS...]
using Godot;

namespace OpenSWR.Example;

public static class Host
{
	public static int Main(string[] args)
	{
		int cut = Array.IndexOf(args, "--");
		string[] own = cut < 0 ? args : args[..cut];
		string dir = "", scene = "FrontEnd", frames = System.Environment.GetEnvironmentVariable("OPENSWR_FRAMES") ?? "600";
		for (int i = 0; i < own.Length; i++)
			if (own[i] == "--scene") scene = own[++i];
			else if (own[i] == "--frames") frames = own[++i];
			else dir = own[i];
		var tree = Start(scene, dir, cut < 0 ? [] : args[(cut + 1)..]);
		int ran = Run(tree, int.Parse(frames));
		Console.WriteLine($"-- after {ran} frames{(tree.QuitRequested ? ", quit" : "")}:");
		Console.Write(Dump(tree.Root));
		return tree.ExitCode;
	}

	/// <summary>A scene tree with the named scene under the root, on <paramref name="gameDir"/>; the
	/// user arguments are what OS.GetCmdlineUserArgs hands out.</summary>
	public static SceneTree Start(string scene, string gameDir, params string[] userArgs)
	{
		OS.CmdlineUserArgs = userArgs;
		var tree = new SceneTree();
		var packed = GD.Load<PackedScene>($"res://{scene}.tscn");
		Node node;
		switch (scene)
		{
			case "FrontEnd": var front = packed.Instantiate<FrontEnd>(); front.GameDir = gameDir; node = front; break;
			case "GalaxyOverview": var galaxy = packed.Instantiate<GalaxyOverview>(); galaxy.GameDir = gameDir; node = galaxy; break;
			case "AdvisorTest": var advisor = packed.Instantiate<AdvisorTest>(); advisor.GameDir = gameDir; node = advisor; break;
			default: throw new ArgumentException("No scene " + scene + " (FrontEnd, GalaxyOverview, AdvisorTest)");
		}
		tree.Root.AddChild(node);
		return tree;
	}

	/// <summary>Runs up to <paramref name="frames"/> frames of 1/60 s, stopping after the frame
	/// that quits; returns the frames run.</summary>
	public static int Run(SceneTree tree, int frames)
	{
		for (int n = 1; n <= frames; n++)
			if (!tree.Iterate()) return n;
		return frames;
	}

	/// <summary>The node tree, a line a node: type, name, a Label's, Button's or LineEdit's text, hidden ones marked.</summary>
	public static string Dump(Node node, int depth = 0)
	{
		string text = node switch { Label l => l.Text, Button b => b.Text, LineEdit e => e.Text, _ => null };
		bool hidden = node is CanvasItem { Visible: false } or Window { Visible: false };
		var line = new System.Text.StringBuilder().Append(' ', 2 * depth).Append(node.GetType().Name).Append(' ').Append(node.Name);
		if (!string.IsNullOrEmpty(text)) line.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
		if (hidden) line.Append(" (hidden)");
		line.Append('\n');
		foreach (Node child in node.GetChildren()) line.Append(Dump(child, depth + 1));
		return line.ToString();
	}
}

// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// the node tree, the scene tree and its frame, timers.
namespace Godot;

public class Node : GodotObject
{
	readonly List<Node> _children = new();
	Node _parent;
	SceneTree _tree;
	bool _ready, _queued;
	StringName _name;

	public enum InternalMode { Disabled = 0 }

	public event Action TreeExiting;

	public StringName Name
	{
		get => _name ??= GetType().Name;
		set => _name = value;
	}
	public Node Owner { get; set; }

	public virtual void _EnterTree() { }
	public virtual void _ExitTree() { }
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _Input(InputEvent @event) { }
	public virtual void _UnhandledInput(InputEvent @event) { }
	public virtual void _UnhandledKeyInput(InputEvent @event) { }

	/// <summary>What the engine does itself each frame, before _Process.</summary>
	internal virtual void NativeProcess(double delta) { }
	/// <summary>What the engine does itself with an input no node took, after _UnhandledInput.</summary>
	internal virtual void NativeUnhandledInput(InputEvent e) { }

	public SceneTree GetTree() => _tree;
	public bool IsInsideTree() => _tree != null;
	public Node GetParent() => _parent;
	public T GetParent<T>() where T : class => _parent as T;
	public Viewport GetViewport()
	{
		for (Node n = this; n != null; n = n._parent) if (n is Viewport v) return v;
		return null;
	}
	public Window GetWindow()
	{
		for (Node n = this; n != null; n = n._parent) if (n is Window w) return w;
		return null;
	}

	public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
	{
		if (node._parent != null) throw new InvalidOperationException($"{node.Name} already has a parent");
		// Names are unique among siblings, as in Godot.
		string name = node.Name;
		for (int i = 2; _children.Any(c => c.Name == node.Name); i++) node.Name = name + i;
		node._parent = this;
		_children.Add(node);
		if (_tree != null) node.Enter(_tree);
	}

	public void RemoveChild(Node node)
	{
		if (node._parent != this) throw new InvalidOperationException($"{node.Name} is not a child of {Name}");
		if (_tree != null) node.Exit();
		_children.Remove(node);
		node._parent = null;
	}

	public void MoveChild(Node childNode, int toIndex)
	{
		_children.Remove(childNode);
		_children.Insert(toIndex < 0 ? _children.Count + 1 + toIndex : Math.Min(toIndex, _children.Count), childNode);
		(childNode as CanvasItem)?.QueueRedraw();
	}

	public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
	public int GetChildCount(bool includeInternal = false) => _children.Count;
	public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
	public T GetChild<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx) as T;
	public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

	/// <summary>The nodes under this whose names match the pattern ('*' and '?') and, when
	/// <paramref name="type"/> is given, whose class is that type or derives from it.</summary>
	public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
	{
		var found = new Collections.Array<Node>();
		var regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
		void Walk(Node n)
		{
			foreach (Node c in n._children)
			{
				bool typed = type == "" || IsType(c.GetType(), type);
				if (regex.IsMatch(c.Name) && typed && (!owned || c.Owner != null)) found.Add(c);
				if (recursive) Walk(c);
			}
		}
		Walk(this);
		return found;
	}
	static bool IsType(Type t, string name)
	{
		for (; t != null; t = t.BaseType) if (t.Name == name) return true;
		return false;
	}

	/// <summary>The node at the path; as in the engine, a missing one is reported and null returned.</summary>
	public Node GetNode(NodePath path)
	{
		Node n = GetNodeOrNull(path);
		if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
		return n;
	}
	public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
	public Node GetNodeOrNull(NodePath path)
	{
		string p = path;
		Node n = this;
		if (p.StartsWith('/'))
		{
			while (n._parent != null) n = n._parent;
			p = p[1..];
			int slash = p.IndexOf('/');
			string first = slash < 0 ? p : p[..slash];
			if (first != n.Name) return null;
			p = slash < 0 ? "" : p[(slash + 1)..];
		}
		foreach (string part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			n = part switch { "." => n, ".." => n._parent, _ => n._children.FirstOrDefault(c => c.Name == part) };
			if (n == null) return null;
		}
		return n;
	}

	/// <summary>Copies the node and its children, with the public settable properties each has;
	/// the copies of nodes this node owns are owned by the copy.</summary>
	public Node Duplicate(int flags = 15)
	{
		var copy = (Node)Activator.CreateInstance(GetType());
		foreach (var p in GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != nameof(Owner)))
			p.SetValue(copy, p.GetValue(this));
		foreach (Node c in _children) copy.AddChild(c.Duplicate(flags));
		void Reown(Node from, Node to)
		{
			for (int i = 0; i < from._children.Count; i++)
			{
				if (from._children[i].Owner == this) to._children[i].Owner = copy;
				Reown(from._children[i], to._children[i]);
			}
		}
		Reown(this, copy);
		return copy;
	}

	/// <summary>Frees the node at the end of the frame.</summary>
	public void QueueFree()
	{
		if (_queued || Freed) return;
		_queued = true;
		SceneTree.QueueDelete(this);
	}

	internal override void Predelete()
	{
		_parent?.RemoveChild(this);
		foreach (Node c in _children.ToArray()) c.Free();
	}

	// Entering: _EnterTree parent first, then _Ready children first (once).
	internal void Enter(SceneTree tree)
	{
		EnterTree(tree);
		ReadyUp();
	}
	void EnterTree(SceneTree tree)
	{
		_tree = tree;
		_EnterTree();
		EnteredTree();
		tree.Added(this);
		foreach (Node c in _children.ToArray()) if (c._parent == this && c._tree == null) c.EnterTree(tree);
	}
	void ReadyUp()
	{
		foreach (Node c in _children.ToArray()) if (c._parent == this && c._tree != null) c.ReadyUp();
		if (_ready || _tree == null) return;
		_ready = true;
		_Ready();
	}
	internal virtual void EnteredTree() { }
	internal virtual void ExitingTree() { }

	// Leaving: children first, in reverse order.
	void Exit()
	{
		for (int i = _children.Count - 1; i >= 0; i--) if (i < _children.Count) _children[i].Exit();
		ExitingTree();
		_ExitTree();
		TreeExiting?.Invoke();
		_tree = null;
	}

	/// <summary>This node and everything under it, parents before children.</summary>
	internal IEnumerable<Node> Subtree()
	{
		yield return this;
		foreach (Node c in _children.ToArray())
			if (c._parent == this) foreach (Node d in c.Subtree()) yield return d;
	}
}

public class MainLoop : GodotObject { }

/// <summary>The scene tree: the root window and the frame. The host makes one and calls
/// <see cref="Iterate"/> once a frame and <see cref="Viewport.PushInput"/> for input.</summary>
public class SceneTree : MainLoop
{
	internal static SceneTree Current;
	readonly Queue<Action> _deferred = new();
	readonly List<Node> _deleting = new();
	readonly List<SceneTreeTimer> _timers = new();

	public delegate void NodeAddedEventHandler(Node node);
	public event NodeAddedEventHandler NodeAdded;

	public Window Root { get; }
	/// <summary>Set by Quit: the host stops after the frame.</summary>
	public bool QuitRequested { get; private set; }
	public int ExitCode { get; private set; }

	public SceneTree()
	{
		Current = this;
		Root = new Window { Name = "root" };
		Root.Enter(this);
	}

	public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

	public SceneTreeTimer CreateTimer(double timeSec)
	{
		var t = new SceneTreeTimer { TimeLeft = timeSec };
		_timers.Add(t);
		return t;
	}

	internal void Added(Node node) => NodeAdded?.Invoke(node);
	internal static void Defer(Action a) => (Current ?? throw new InvalidOperationException("No SceneTree")).Enqueue(a);
	void Enqueue(Action a) => _deferred.Enqueue(a);
	internal static void QueueDelete(Node n)
	{
		if (Current == null) n.Free(); else Current._deleting.Add(n);
	}

	/// <summary>Runs one frame: the timers, each node's process in tree order, the
	/// deferred calls, the redraws and the frees. Returns false once Quit was called.</summary>
	public bool Iterate(double delta = 1.0 / 60)
	{
		foreach (var t in _timers.ToArray())
		{
			t.TimeLeft -= delta;
			if (t.TimeLeft > 0) continue;
			_timers.Remove(t);
			t.Fire();
		}
		foreach (Node n in Root.Subtree())
		{
			if (!n.IsInsideTree() || n.Freed) continue;
			n.NativeProcess(delta);
			n._Process(delta);
		}
		FlushDeferred();
		foreach (Node n in Root.Subtree())
			if (n is CanvasItem c && c.IsInsideTree()) c.RedrawIfQueued();
		FlushDeferred();
		while (_deleting.Count > 0)
		{
			var gone = _deleting.ToArray();
			_deleting.Clear();
			foreach (Node n in gone) n.Free();
		}
		return !QuitRequested;
	}

	void FlushDeferred()
	{
		while (_deferred.TryDequeue(out Action a)) a();
	}
}

public class SceneTreeTimer : RefCounted
{
	public double TimeLeft { get; set; }
	public event Action Timeout;
	internal void Fire() => Timeout?.Invoke();
}

public class Timer : Node
{
	public double WaitTime { get; set; } = 1;
	public bool Autostart { get; set; }
	public double TimeLeft { get; private set; }
	public event Action Timeout;

	public void Start(double timeSec = -1)
	{
		if (timeSec > 0) WaitTime = timeSec;
		TimeLeft = WaitTime;
	}
	public void Stop() => TimeLeft = 0;
	internal override void EnteredTree()
	{
		if (Autostart && TimeLeft <= 0) Start();
	}
	internal override void NativeProcess(double delta)
	{
		if (TimeLeft <= 0) return;
		TimeLeft -= delta;
		if (TimeLeft > 0) return;
		TimeLeft = WaitTime;
		Timeout?.Invoke();
	}
}

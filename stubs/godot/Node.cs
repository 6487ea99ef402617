// Stand-in for the Godot engine: Node, the scene tree's element (children, names, paths, the
// enter/ready/exit calls and freeing).
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;
#nullable disable

public partial class Node : GodotObject
{
	public enum InternalMode : long { Disabled = 0 }

	private static long serial;
	private static readonly Dictionary<(Type, string), bool> overrides = new();
	private string name = "";
	private Node parent;
	private readonly List<Node> children = new();
	private readonly Dictionary<string, Node> byName = new();
	internal bool InTree, ReadyDone, QueuedFree;

	public StringName Name
	{
		get => name;
		set
		{
			string wanted = string.Concat(value.ToString().Select(c => ".:@/\"%".Contains(c) ? '_' : c));
			if (parent == null) { name = wanted; return; }
			parent.byName.Remove(name);
			name = wanted;
			parent.Unique(this, true);
		}
	}

	/// <summary>True when <paramref name="type"/> overrides the engine's virtual <paramref name="method"/>.</summary>
	internal static bool Overrides(Type type, string method)
	{
		if (overrides.TryGetValue((type, method), out bool yes)) return yes;
		var m = type.GetMethod(method, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
		return overrides[(type, method)] = m != null && m.DeclaringType?.Namespace != "Godot";
	}

	private void Unique(Node child, bool readable)
	{
		string n = child.name;
		if (n.Length > 0 && !byName.ContainsKey(n)) { byName[n] = child; return; }
		if (!readable) n = n.Length == 0 ? "@" + EngineClass(child.GetType()) + "@" + ++serial : "@" + n + "@" + ++serial;
		else
		{
			if (n.Length == 0) n = EngineClass(child.GetType());
			string stem = n.TrimEnd("0123456789".ToCharArray());
			int k = stem.Length < n.Length ? int.Parse(n[stem.Length..]) : 1;
			while (byName.ContainsKey(n)) n = stem + ++k;
		}
		child.name = n;
		byName[n] = child;
	}

	internal static string EngineClass(Type t)
	{
		while (t.Namespace != "Godot") t = t.BaseType;
		return t.Name;
	}

	internal static bool IsClass(Type t, string cls)
	{
		for (; t != null; t = t.BaseType) if (t.Name == cls) return true;
		return false;
	}

	public SceneTree GetTree() => InTree ? SceneTree.Current : null;

	public Viewport GetViewport()
	{
		for (Node n = this; n != null; n = n.parent) if (n is Viewport v) return v;
		return null;
	}

	public Window GetWindow()
	{
		for (Node n = this; n != null; n = n.parent) if (n is Window w) return w;
		return null;
	}

	public Node GetParent() => parent;
	/// <summary>
	/// An index out of range throws here, where Godot logs an error and returns null;
	/// includeInternal is ignored.
	/// </summary>
	public Node GetChild(int idx, bool includeInternal = false) => children[idx < 0 ? idx + children.Count : idx];
	public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx);
	public int GetChildCount(bool includeInternal = false) => children.Count;
	public Array<Node> GetChildren(bool includeInternal = false) => new(children);
	public int GetIndex(bool includeInternal = false) => parent?.children.IndexOf(this) ?? -1;
	internal List<Node> Kids => children;

	public T GetNode<T>(NodePath path) where T : class => (T)(object)Find(path.ToString());
	public T GetNodeOrNull<T>(NodePath path) where T : class => Find(path.ToString()) as T;

	private Node Find(string path)
	{
		Node at = this;
		if (path.StartsWith('/'))
		{
			if (!InTree) return null;
			at = null;
			path = path[1..];
		}
		foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			if (at == null) at = part == SceneTree.Current.Root.name ? SceneTree.Current.Root : null;
			else if (part == "..") at = at.parent;
			else if (part != ".") at = at.byName.GetValueOrDefault(part);
			if (at == null) return null;
		}
		return at;
	}

	public Node FindChild(string pattern, bool recursive = true, bool owned = true)
	{
		// Nodes made in code have no owner, so an owned search finds none.
		if (owned) return null;
		foreach (Node c in children) if (Match(c.name, pattern)) return c;
		if (recursive) foreach (Node c in children) if (c.FindChild(pattern, true, false) is { } hit) return hit;
		return null;
	}

	public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
	{
		var found = new Array<Node>();
		if (owned) return found;
		foreach (Node c in children)
		{
			if (Match(c.name, pattern) && (type.Length == 0 || IsClass(c.GetType(), type))) found.Add(c);
			if (recursive) foreach (Node d in c.FindChildren(pattern, type, true, false)) found.Add(d);
		}
		return found;
	}

	private static bool Match(string s, string pattern)
		=> System.Text.RegularExpressions.Regex.IsMatch(s, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

	public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
	{
		// Godot logs this error and returns without adding the node; this stub throws.
		if (node.parent != null) throw new InvalidOperationException($"Can't add child '{node.name}' to '{name}', already has a parent.");
		node.parent = this;
		children.Add(node);
		Unique(node, forceReadableName);
		ChildAdded(node);
		if (InTree) node.Enter();
	}

	internal virtual void ChildAdded(Node node) { }

	public void RemoveChild(Node node)
	{
		// A node that is not a child is ignored silently; Godot logs an error.
		if (node.parent != this) return;
		if (InTree) node.PropagateExit();
		children.Remove(node);
		byName.Remove(node.name);
		node.parent = null;
	}

	public void MoveChild(Node childNode, int toIndex)
	{
		if (toIndex < 0) toIndex += children.Count;
		children.Remove(childNode);
		children.Insert(Math.Clamp(toIndex, 0, children.Count), childNode);
	}

	public void Reparent(Node newParent, bool keepGlobalTransform = true)
	{
		var keep = keepGlobalTransform && this is Control c ? c.GlobalPosition : (Vector2?)null;
		parent?.RemoveChild(this);
		newParent.AddChild(this);
		if (keep is { } at) ((Control)this).GlobalPosition = at;
	}

	public void QueueFree()
	{
		if (QueuedFree || Freed) return;
		QueuedFree = true;
		SceneTree.DeleteQueue.Add(this);
	}

	protected override void Dispose(bool disposing)
	{
		if (Freed) return;
		parent?.RemoveChild(this);
		foreach (Node c in children.ToArray()) c.Free();
		base.Dispose(disposing);
	}

	public Tween CreateTween()
	{
		var tween = new Tween { Bound = this };
		SceneTree.Current?.Tweens.Add(tween);
		return tween;
	}

	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _Input(InputEvent @event) { }
	public virtual void _ExitTree() { }

	internal void Enter() { PropagateEnter(); PropagateReady(); }

	private void PropagateEnter()
	{
		InTree = true;
		Entered();
		foreach (Node c in children.ToArray()) if (c.parent == this) c.PropagateEnter();
	}

	private void PropagateReady()
	{
		foreach (Node c in children.ToArray()) if (c.parent == this && c.InTree) c.PropagateReady();
		if (ReadyDone || !InTree) return;
		ReadyDone = true;
		SceneTree.Guard(_Ready);
		ReadyHook();
	}

	private void PropagateExit()
	{
		for (int i = children.Count - 1; i >= 0; i--) if (i < children.Count) children[i].PropagateExit();
		SceneTree.Guard(_ExitTree);
		Exiting();
		InTree = false;
	}

	/// <summary>The engine's own work on entering the tree, before any child enters.</summary>
	internal virtual void Entered() { }
	internal virtual void ReadyHook() { }
	internal virtual void Exiting() { }
}

// Stand-in for the Godot engine: GodotObject, the root of every engine object, and RefCounted.
using System;
using System.Collections.Generic;

namespace Godot;
#nullable disable

public partial class GodotObject : IDisposable
{
	private Dictionary<string, Variant> meta;
	internal bool Freed, SignalsBlocked;

	public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

	public virtual void _Notification(int what) { }

	public Variant GetMeta(StringName name, Variant @default = default)
		=> meta != null && meta.TryGetValue(name.ToString(), out var v) ? v : @default;
	public bool HasMeta(StringName name) => meta?.ContainsKey(name.ToString()) == true;
	public void SetMeta(StringName name, Variant value) => (meta ??= new())[name.ToString()] = value;

	public void SetBlockSignals(bool enable) => SignalsBlocked = enable;

	/// <summary>Raises the C# event behind a built-in signal name, as Godot's emit does.</summary>
	public Error EmitSignal(StringName signal, params Variant[] args) { Raise(signal.ToString()); return Error.Ok; }

	internal virtual void Raise(string signal) { }

	/// <summary>Raises one of this object's events unless its signals are blocked.</summary>
	internal void Emit(Action raise) { if (!SignalsBlocked) SceneTree.Guard(raise); }

	public void Free() { Dispose(); }

	public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

	protected virtual void Dispose(bool disposing) { Freed = true; }
}

// Stand-in for the Godot engine: reference-counted objects (here plain garbage-collected ones).
public partial class RefCounted : GodotObject
{
}

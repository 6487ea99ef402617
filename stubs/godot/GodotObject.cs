// Stand-in for the Godot engine: GodotObject, the root of every engine object. Owned by the
// node-tree part of the stand-in (fill in members as the callers need them).
namespace Godot;

public partial class GodotObject
{
}

// Stand-in for the Godot engine: reference-counted objects (here plain garbage-collected ones).
public partial class RefCounted : GodotObject
{
}

// Stand-in for the Godot engine: Variant (holds the plain C# value; ints as long, floats as double,
// as Godot does), StringName, NodePath and Rid.
using System;
using System.Globalization;

namespace Godot;

public readonly struct Variant
{
	internal readonly object? Obj;

	private Variant(object? obj) { Obj = obj; }

	internal static Variant From(object? o) => new(o switch { int i => (long)i, float f => (double)f, _ => o });

	public static implicit operator Variant(bool from) => new(from);
	public static implicit operator Variant(int from) => new((long)from);
	public static implicit operator Variant(long from) => new(from);
	public static implicit operator Variant(float from) => new((double)from);
	public static implicit operator Variant(string from) => new(from);
	public static implicit operator Variant(Color from) => new(from);
	public static implicit operator Variant(Vector2 from) => new(from);
	public static implicit operator Variant(Vector3 from) => new(from);

	public static explicit operator bool(Variant from) => from.AsBool();
	public static explicit operator int(Variant from) => from.AsInt32();
	public static explicit operator long(Variant from) => from.Long();
	public static explicit operator float(Variant from) => (float)from.Double();

	public bool AsBool() => Obj switch { null => false, bool b => b, long l => l != 0, double d => d != 0, string s => s.Length > 0, _ => true };
	public int AsInt32() => (int)Long();

	public string AsString() => Obj switch
	{
		null => "<null>",
		bool b => b ? "true" : "false",
		double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
		IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
		_ => Obj.ToString() ?? "",
	};

	private long Long() => Obj switch
	{
		bool b => b ? 1 : 0, long l => l, double d => (long)d,
		string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : (long)Double(),
		_ => 0,
	};

	private double Double() => Obj switch
	{
		bool b => b ? 1 : 0, long l => l, double d => d,
		string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0,
		_ => 0,
	};
}

/// <summary>
/// Equals and == compare references in this stub, so two StringNames made from one string are
/// unequal; Godot's StringName compares them by name.
/// </summary>
public sealed class StringName
{
	private readonly string name;

	private StringName(string name) { this.name = name; }

	public static implicit operator StringName(string from) => new(from);

	public override string ToString() => name;
}

public sealed class NodePath
{
	private readonly string path;

	private NodePath(string path) { this.path = path; }

	public static implicit operator NodePath(string from) => new(from);

	public override string ToString() => path;
}

/// <summary>
/// This stub holds no id, unlike Godot's Rid, which has Id and IsValid.
/// </summary>
public readonly struct Rid
{
}

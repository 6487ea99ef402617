// Stand-in for the Godot engine: 2D/3D vectors.
using System;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
	public float X, Y;

	public Vector2(float x, float y) { X = x; Y = y; }

	public static Vector2 Zero => new(0, 0);
	public static Vector2 One => new(1, 1);
	public static Vector2 Up => new(0, -1);

	public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
	public readonly float Angle() => MathF.Atan2(Y, X);
	public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
	public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
	public readonly float LengthSquared() => X * X + Y * Y;
	public readonly float DistanceTo(Vector2 to) => (to - this).Length();
	public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
	public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;

	public readonly Vector2 Normalized()
	{
		float l = LengthSquared();
		return l == 0 ? this : this / MathF.Sqrt(l);
	}

	public readonly Vector2 Rotated(float angle)
	{
		float s = MathF.Sin(angle), c = MathF.Cos(angle);
		return new(X * c - Y * s, X * s + Y * c);
	}

	public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
	public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
	public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
	public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
	public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
	public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
	public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
	public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

	public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
	public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
	public override readonly int GetHashCode() => HashCode.Combine(X, Y);
	public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
	public int X, Y;

	public Vector2I(int x, int y) { X = x; Y = y; }

	public static Vector2I Zero => new(0, 0);

	public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);
	public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
	public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
	public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
	public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);

	public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
	public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
	public override readonly int GetHashCode() => HashCode.Combine(X, Y);
	public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3
{
	/// <summary>
	/// The coordinates are discarded and this stub has no X, Y or Z; Godot's Vector3 stores all
	/// three.
	/// </summary>
	public Vector3(float x, float y, float z) { }
}

// Stand-in for the Godot engine: rectangles and the 2D transform.
using System;

namespace Godot;

public struct Rect2
{
	public Vector2 Position { get; set; }
	public Vector2 Size { get; set; }
	public readonly Vector2 End => Position + Size;

	public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
	public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }

	public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by * 2, by * 2));

	public readonly bool HasPoint(Vector2 point)
		=> point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;

	/// <summary>
	/// includeBorders is ignored, so rectangles that only touch never intersect here, unlike Godot
	/// when it is true.
	/// </summary>
	public readonly bool Intersects(Rect2 b, bool includeBorders = false)
		=> Position.X < b.End.X && End.X > b.Position.X && Position.Y < b.End.Y && End.Y > b.Position.Y;
}

public struct Rect2I
{
	public Vector2I Position { get; set; }
	public Vector2I Size { get; set; }

	public Rect2I(int x, int y, int width, int height) { Position = new(x, y); Size = new(width, height); }
}

public struct Transform2D
{
	public Vector2 X, Y, Origin;

	public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

	public static Transform2D Identity => new(new(1, 0), new(0, 1), Vector2.Zero);

	public readonly Vector2 Scale => new(X.Length(), MathF.Sign(X.X * Y.Y - X.Y * Y.X) * Y.Length());

	public static Vector2 operator *(Transform2D transform, Vector2 vector)
		=> transform.X * vector.X + transform.Y * vector.Y + transform.Origin;
}

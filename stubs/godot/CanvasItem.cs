// Stand-in for the Godot engine: CanvasItem and the 2D nodes. Drawing is the renderer's: only
// transforms, visibility and the text drawn by the last _Draw are kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;
#nullable disable

internal static class Xf
{
	public static Transform2D Make(Vector2 pos, float rot, Vector2 scale)
		=> new(new Vector2(MathF.Cos(rot), MathF.Sin(rot)) * scale.X, new Vector2(-MathF.Sin(rot), MathF.Cos(rot)) * scale.Y, pos);

	public static Transform2D Mul(Transform2D a, Transform2D b)
		=> new(a.X * b.X.X + a.Y * b.X.Y, a.X * b.Y.X + a.Y * b.Y.Y, a * b.Origin);

	public static Transform2D Inv(Transform2D a)
	{
		float det = a.X.X * a.Y.Y - a.X.Y * a.Y.X;
		var x = new Vector2(a.Y.Y, -a.X.Y) / det;
		var y = new Vector2(-a.Y.X, a.X.X) / det;
		return new(x, y, -(x * a.Origin.X + y * a.Origin.Y));
	}

	public static float Rot(Transform2D a) => MathF.Atan2(a.X.Y, a.X.X);
}

public partial class CanvasItem : Node
{
	public enum TextureFilterEnum : long { Nearest = 1, Linear = 2, LinearWithMipmaps = 4 }
	public enum TextureRepeatEnum : long { Enabled = 2 }

	private static readonly HashSet<CanvasItem> dirty = new();
	private bool visible = true;
	/// <summary>Text drawn by the last _Draw (name plates), for the host's screen dump.</summary>
	internal List<string> Drawn;

	public event Action VisibilityChanged;

	public bool Visible
	{
		get => visible;
		set
		{
			if (visible == value) return;
			visible = value;
			if (InTree) Propagate(this);
		}
	}

	public Color Modulate { get; set; } = Colors.White;
	public Material Material { get; set; }
	public TextureFilterEnum TextureFilter { get; set; }
	public TextureRepeatEnum TextureRepeat { get; set; }
	public bool YSortEnabled { get; set; }
	public bool ZAsRelative { get; set; }
	public int ZIndex { get; set; }

	private static void Propagate(CanvasItem item)
	{
		dirty.Add(item);
		item.VisibilityShifted();
		SceneTree.Guard(() => item.VisibilityChanged?.Invoke());
		foreach (Node c in item.Kids.ToArray()) if (c is CanvasItem { visible: true } ci) Propagate(ci);
	}

	internal virtual void VisibilityShifted() { }

	public void Hide() => Visible = false;

	public bool IsVisibleInTree()
	{
		if (!InTree) return false;
		Node n = this;
		for (; n is CanvasItem c; n = n.GetParent()) if (!c.visible) return false;
		return n is not Window w || w.Shown;
	}

	public void MoveToFront() => GetParent()?.MoveChild(this, -1);
	public void QueueRedraw() => dirty.Add(this);
	/// <summary>
	/// Returns an empty Rid, unlike Godot, which gives the rendering-server resource that backs
	/// this item.
	/// </summary>
	public Rid GetCanvasItem() => default;

	internal override void Entered() => dirty.Add(this);

	internal static void RedrawAll()
	{
		var batch = dirty.ToArray();
		dirty.Clear();
		foreach (var c in batch)
			if (!c.Freed && Overrides(c.GetType(), "_Draw") && c.IsVisibleInTree()) { c.Drawn?.Clear(); SceneTree.Guard(c._Draw); }
	}

	public virtual void _Draw() { }

	internal virtual Transform2D LocalXf => Transform2D.Identity;

	internal Transform2D ParentXf() => GetParent() is CanvasItem p ? p.GlobalXf() : Transform2D.Identity;
	internal Transform2D GlobalXf() => Xf.Mul(ParentXf(), LocalXf);

	/// <summary>The canvas transform of the layer this item draws on (the camera's, outside layers).</summary>
	internal Transform2D CanvasXf()
	{
		for (Node n = GetParent(); n != null; n = n.GetParent())
		{
			if (n is CanvasLayer l) return l.FollowViewportEnabled ? l.GetViewport().CanvasXf() : Transform2D.Identity;
			if (n is Viewport v) return v.CanvasXf();
		}
		return Transform2D.Identity;
	}

	public Transform2D GetGlobalTransformWithCanvas() => Xf.Mul(CanvasXf(), GlobalXf());
	public Vector2 GetGlobalMousePosition() => Xf.Inv(CanvasXf()) * (GetViewport()?.GetMousePosition() ?? default);

	/// <summary>
	/// Every drawing call from here through DrawTextureRect has an empty body and draws nothing,
	/// unlike Godot, which adds the shape to the item's canvas when called during _Draw.
	/// </summary>
	public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
	public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
	public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
	public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1, float dash = 2, bool aligned = true, bool antialiased = false) { }
	public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
	public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) { }
	public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
	public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
	public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }

	/// <summary>
	/// DrawString and DrawStringOutline only append the text to Drawn and ignore font, position,
	/// size and colour, unlike Godot, which renders the text on the canvas.
	/// </summary>
	public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
		Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
		TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal, float oversampling = 0)
		=> (Drawn ??= new()).Add(text);

	public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
		int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
		TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal, float oversampling = 0)
		=> (Drawn ??= new()).Add(text);
}

public partial class Node2D : CanvasItem
{
	public Vector2 Position { get; set; }
	public float Rotation { get; set; }
	public Vector2 Scale { get; set; } = Vector2.One;

	internal override Transform2D LocalXf => Xf.Make(Position, Rotation, Scale);

	public Vector2 GlobalPosition { get => GlobalXf().Origin; set => Position = Xf.Inv(ParentXf()) * value; }
	public float GlobalRotation { get => Xf.Rot(GlobalXf()); set => Rotation = value - Xf.Rot(ParentXf()); }

	public Vector2 GlobalScale
	{
		get => GlobalXf().Scale;
		set { var p = ParentXf().Scale; Scale = new(value.X / p.X, value.Y / p.Y); }
	}

	public Vector2 ToGlobal(Vector2 localPoint) => GlobalXf() * localPoint;
	public Vector2 ToLocal(Vector2 globalPoint) => Xf.Inv(GlobalXf()) * globalPoint;
}

public partial class CanvasLayer : Node
{
	public int Layer { get; set; } = 1;
	public bool FollowViewportEnabled { get; set; }
}

public partial class CanvasModulate : Node2D
{
	public Color Color { get; set; }
}

public partial class Camera2D : Node2D
{
	public Vector2 Zoom { get; set; } = Vector2.One;
	public bool PositionSmoothingEnabled { get; set; }

	public void MakeCurrent() { if (GetViewport() is { } v) v.Camera = this; }
	public void ResetSmoothing() { }

	internal override void Entered()
	{
		base.Entered();
		if (GetViewport() is { Camera: null } v) v.Camera = this;
	}

	internal override void Exiting() { if (GetViewport() is { } v && v.Camera == this) v.Camera = null; }
}

public partial class Sprite2D : Node2D
{
	public Texture2D Texture { get; set; }
	public bool Centered { get; set; } = true;
	public Vector2 Offset { get; set; }
	public bool FlipH { get; set; }
	public bool FlipV { get; set; }
	public bool RegionEnabled { get; set; }
	public Rect2 RegionRect { get; set; }

	public Rect2 GetRect()
	{
		if (Texture == null) return new(0, 0, 1, 1);
		Vector2 size = RegionEnabled ? RegionRect.Size : Texture.GetSize();
		return new(Centered ? Offset - size / 2 : Offset, size);
	}
}

public partial class Line2D : Node2D
{
	public enum LineCapMode : long { None = 0, Round = 2 }
	public enum LineJointMode : long { Sharp = 0, Round = 2 }

	public Vector2[] Points { get; set; } = System.Array.Empty<Vector2>();
	public float Width { get; set; }
	public Curve WidthCurve { get; set; }
	public Color DefaultColor { get; set; }
	public LineCapMode BeginCapMode { get; set; }
	public LineCapMode EndCapMode { get; set; }
	public LineJointMode JointMode { get; set; }
	public bool Antialiased { get; set; }

	public void AddPoint(Vector2 position, int index = -1)
	{
		var list = Points.ToList();
		list.Insert(index < 0 ? list.Count : index, position);
		Points = list.ToArray();
	}

	public void ClearPoints() => Points = System.Array.Empty<Vector2>();
}

public partial class Polygon2D : Node2D
{
	public Color Color { get; set; }
	public Vector2[] Polygon { get; set; }
}

public partial class Light2D : Node2D
{
	public enum BlendModeEnum : long { Add = 0 }

	public Color Color { get; set; }
	public float Energy { get; set; }
	public BlendModeEnum BlendMode { get; set; }
	public bool ShadowEnabled { get; set; }
	public int RangeZMin { get; set; }
	public int RangeZMax { get; set; }
}

public partial class PointLight2D : Light2D
{
	public Texture2D Texture { get; set; }
	public float TextureScale { get; set; }
}

public partial class GpuParticles2D : Node2D
{
	public int Amount { get; set; }
	public bool Emitting { get; set; }
	public float Explosiveness { get; set; }
	public double Lifetime { get; set; }
	public bool LocalCoords { get; set; }
	public bool OneShot { get; set; }
	public Material ProcessMaterial { get; set; }
	public Texture2D Texture { get; set; }
	public Rect2 VisibilityRect { get; set; }
}

public partial class TileMapLayer : Node2D
{
	public TileSet TileSet { get; set; }

	/// <summary>
	/// Clear and SetCell keep no cells, unlike Godot, which stores or erases each cell's source id,
	/// atlas coordinates and alternative tile.
	/// </summary>
	public void Clear() { }
	public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0) { }

	private Vector2 Tile => TileSet == null ? new(16, 16) : new(TileSet.TileSize.X, TileSet.TileSize.Y);
	private bool Diamond => TileSet?.TileShape == TileSet.TileShapeEnum.Isometric;

	/// <summary>The cell's centre; isometric diamond-down cells step half a tile right/left and down per x/y.</summary>
	public Vector2 MapToLocal(Vector2I mapPosition)
	{
		Vector2 t = Tile;
		return Diamond
			? new(((mapPosition.X - mapPosition.Y) * 0.5f + 0.5f) * t.X, ((mapPosition.X + mapPosition.Y) * 0.5f + 0.5f) * t.Y)
			: new((mapPosition.X + 0.5f) * t.X, (mapPosition.Y + 0.5f) * t.Y);
	}

	public Vector2I LocalToMap(Vector2 localPosition)
	{
		Vector2 t = Tile;
		float u = localPosition.X / t.X - 0.5f, v = localPosition.Y / t.Y - 0.5f;
		return Diamond
			? new((int)MathF.Floor(u + v + 0.5f), (int)MathF.Floor(v - u + 0.5f))
			: new((int)MathF.Floor(localPosition.X / t.X), (int)MathF.Floor(localPosition.Y / t.Y));
	}
}

public partial class AudioStreamPlayer : Node
{
	public AudioStream Stream { get; set; }

	/// <summary>
	/// Play ignores the stream and start position and makes no sound, unlike Godot, which starts
	/// playback.
	/// </summary>
	public void Play(float fromPosition = 0) { }
}

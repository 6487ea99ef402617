// Stand-in for the Godot engine: resources. Drawing, shading and sound output are the renderer's and
// the device's, so these keep the values they are given.
using System;
using System.Collections.Generic;

namespace Godot;
#nullable disable

public partial class Resource : RefCounted
{
	public Resource Duplicate(bool subresources = false) => Copy();

	private protected virtual Resource Copy() => (Resource)MemberwiseClone();
}

public partial class Texture2D : Resource
{
	public virtual int GetWidth() => 0;
	public virtual int GetHeight() => 0;
	public Vector2 GetSize() => new(GetWidth(), GetHeight());
	public virtual Image GetImage() => null;
}

public partial class ImageTexture : Texture2D
{
	private Image image;

	public static ImageTexture CreateFromImage(Image image)
	{
		var texture = new ImageTexture();
		texture.Update(image);
		return texture;
	}

	public void Update(Image image) => this.image = (Image)image.Duplicate();
	public override int GetWidth() => image?.GetWidth() ?? 0;
	public override int GetHeight() => image?.GetHeight() ?? 0;
	public override Image GetImage() => (Image)image?.Duplicate();
}

public partial class Gradient : Resource
{
	internal readonly List<(float Offset, Color Color)> Points = new() { (0, Colors.Black), (1, Colors.White) };

	public void AddPoint(float offset, Color color) => Points.Add((offset, color));
	public void SetColor(int point, Color color) => Points[point] = (Points[point].Offset, color);
	public void SetOffset(int point, float offset) => Points[point] = (offset, Points[point].Color);
}

public partial class GradientTexture1D : Texture2D
{
	public Gradient Gradient { get; set; }
	public bool UseHdr { get; set; }
	public int Width { get; set; } = 256;
	public override int GetWidth() => Width;
	public override int GetHeight() => 1;
}

public partial class Curve : Resource
{
	public enum TangentMode { Free = 0 }

	internal readonly List<Vector2> Points = new();

	/// <summary>Adds a point, kept in order of X; returns its index.</summary>
	public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0,
		TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
	{
		int i = Points.FindIndex(p => p.X > position.X);
		if (i < 0) i = Points.Count;
		Points.Insert(i, position);
		return i;
	}
}

/// <summary>Metrics of a plain font: a fixed advance per character, by size.</summary>
public partial class Font : Resource
{
	internal Font() { }

	public float GetAscent(int fontSize = 16) => MathF.Round(fontSize * 0.9f);
	public float GetDescent(int fontSize = 16) => MathF.Round(fontSize * 0.25f);

	public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
		int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
		TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
		=> new(MathF.Ceiling(text.Length * fontSize * 0.55f), GetAscent(fontSize) + GetDescent(fontSize));
}

public partial class FontVariation : Font
{
	public float VariationEmbolden { get; set; }
}

public partial class Theme : Resource
{
	internal readonly Dictionary<(StringName Type, StringName Name), StyleBox> Styleboxes = new();
	internal readonly Dictionary<(StringName Type, StringName Name), Color> ThemeColors = new();

	public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Styleboxes[(themeType, name)] = texture;
	public void SetColor(StringName name, StringName themeType, Color color) => ThemeColors[(themeType, name)] = color;
}

public partial class StyleBox : Resource
{
	public float ContentMarginLeft { get; set; } = -1;
	public float ContentMarginTop { get; set; } = -1;
	public float ContentMarginRight { get; set; } = -1;
	public float ContentMarginBottom { get; set; } = -1;

	public void SetContentMargin(Side margin, float offset) => _ = margin switch
	{
		Side.Left => ContentMarginLeft = offset, Side.Top => ContentMarginTop = offset,
		Side.Right => ContentMarginRight = offset, _ => ContentMarginBottom = offset,
	};

	public void SetContentMarginAll(float offset) => ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;

	public void Draw(Rid canvasItem, Rect2 rect) { }
}

public partial class StyleBoxEmpty : StyleBox
{
}

public partial class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
	public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
	public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
	public Vector2 ShadowOffset { get; set; }
	public int ShadowSize { get; set; }
	public int BorderWidthLeft { get; set; }
	public int BorderWidthTop { get; set; }
	public int BorderWidthRight { get; set; }
	public int BorderWidthBottom { get; set; }
	public int CornerRadiusTopLeft { get; set; }
	public int CornerRadiusTopRight { get; set; }
	public int CornerRadiusBottomRight { get; set; }
	public int CornerRadiusBottomLeft { get; set; }

	public void SetBorderWidth(Side margin, int width) => _ = margin switch
	{
		Side.Left => BorderWidthLeft = width, Side.Top => BorderWidthTop = width,
		Side.Right => BorderWidthRight = width, _ => BorderWidthBottom = width,
	};

	public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
	public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
}

public partial class Shader : Resource
{
	public string Code { get; set; } = "";
}

public partial class Material : Resource
{
}

public partial class ShaderMaterial : Material
{
	internal readonly Dictionary<StringName, Variant> Parameters = new();

	public Shader Shader { get; set; }
	public void SetShaderParameter(StringName param, Variant value) => Parameters[param] = value;
}

public partial class CanvasItemMaterial : Material
{
	public enum BlendModeEnum { Add = 1 }

	public BlendModeEnum BlendMode { get; set; }
}

public partial class ParticleProcessMaterial : Material
{
	public enum EmissionShapeEnum { Sphere = 1 }

	public EmissionShapeEnum EmissionShape { get; set; }
	public float EmissionSphereRadius { get; set; } = 1;
	public Vector3 Direction { get; set; } = new(1, 0, 0);
	public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
	public float Spread { get; set; } = 45;
	public float InitialVelocityMin { get; set; }
	public float InitialVelocityMax { get; set; }
	public float AngleMin { get; set; }
	public float AngleMax { get; set; }
	public float ScaleMin { get; set; } = 1;
	public float ScaleMax { get; set; } = 1;
	public Color Color { get; set; } = Colors.White;
	public Texture2D ColorInitialRamp { get; set; }
	public bool ParticleFlagAlignY { get; set; }
}

public partial class AudioStream : Resource
{
}

public partial class AudioStreamWav : AudioStream
{
	public enum FormatEnum { Format16Bits = 1 }

	public FormatEnum Format { get; set; }
	public bool Stereo { get; set; }
	public byte[] Data { get; set; } = Array.Empty<byte>();
	public int MixRate { get; set; } = 44100;
}

public partial class TileSet : Resource
{
	public enum TileLayoutEnum { DiamondDown = 5 }
	public enum TileShapeEnum { Isometric = 1 }

	internal readonly Dictionary<int, TileSetSource> Sources = new();
	private int nextId;

	public TileLayoutEnum TileLayout { get; set; }
	public TileShapeEnum TileShape { get; set; }
	public Vector2I TileSize { get; set; } = new(16, 16);

	public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
	{
		int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : nextId;
		nextId = Math.Max(nextId, id + 1);
		Sources[id] = source;
		return id;
	}
}

public partial class TileSetSource : Resource
{
	internal TileSetSource() { }
}

public partial class TileSetAtlasSource : TileSetSource
{
	internal readonly Dictionary<Vector2I, Vector2I> Tiles = new();

	public Texture2D Texture { get; set; }
	public Vector2I TextureRegionSize { get; set; } = new(16, 16);
	public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) => Tiles[atlasCoords] = size ?? new(1, 1);
}

public partial class ButtonGroup : Resource
{
	public bool AllowUnpress { get; set; }
}

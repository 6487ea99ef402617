// Stand-in for the Godot engine: resources. Drawing, shading and sound output are the renderer's and
// the device's, so these keep the values they are given.
using System;

namespace Godot;
#nullable disable

public partial class Resource : RefCounted
{
	/// <summary>
	/// subresources is ignored: the copy is always member by member (Image also copies its pixels),
	/// where Godot with true also duplicates nested resources.
	/// </summary>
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
	/// <summary>
	/// Gradient stores no points, colours or offsets here, unlike Godot's.
	/// </summary>
	public void AddPoint(float offset, Color color) { }
	public void SetColor(int point, Color color) { }
	public void SetOffset(int point, float offset) { }
}

public partial class GradientTexture1D : Texture2D
{
	public Gradient Gradient { get; set; }
	public bool UseHdr { get; set; }
	public int Width { get; set; }
}

public partial class Curve : Resource
{
	public enum TangentMode { Free = 0 }

	/// <summary>
	/// No point is stored and the index is always 0, where Godot returns the new point's index.
	/// </summary>
	public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0,
		TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free) => 0;
}

/// <summary>Metrics of a plain font: a fixed advance per character, by size.</summary>
public partial class Font : Resource
{
	internal Font() { }

	public float GetAscent(int fontSize = 16) => MathF.Round(fontSize * 0.9f);
	public float GetDescent(int fontSize = 16) => MathF.Round(fontSize * 0.25f);

	/// <summary>
	/// Only text and fontSize count: ten characters at size 16 give ceil(88) = 88 wide by 14 + 4 =
	/// 18 high, whereas Godot measures the real glyphs.
	/// </summary>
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
	public void SetStylebox(StringName name, StringName themeType, StyleBox texture) { }
	public void SetColor(StringName name, StringName themeType, Color color) { }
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
	public Color BgColor { get; set; }
	public Color BorderColor { get; set; }
	public Color ShadowColor { get; set; }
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
	public string Code { get; set; }
}

public partial class Material : Resource
{
}

public partial class ShaderMaterial : Material
{
	public Shader Shader { get; set; }
	/// <summary>
	/// The value is dropped, unlike Godot, which keeps it on the material.
	/// </summary>
	public void SetShaderParameter(StringName param, Variant value) { }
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
	public float EmissionSphereRadius { get; set; }
	public Vector3 Direction { get; set; }
	public Vector3 Gravity { get; set; }
	public float Spread { get; set; }
	public float InitialVelocityMin { get; set; }
	public float InitialVelocityMax { get; set; }
	public float AngleMin { get; set; }
	public float AngleMax { get; set; }
	public float ScaleMin { get; set; }
	public float ScaleMax { get; set; }
	public Color Color { get; set; }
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
	public byte[] Data { get; set; }
	public int MixRate { get; set; }
}

public partial class TileSet : Resource
{
	public enum TileLayoutEnum { DiamondDown = 5 }
	public enum TileShapeEnum { Isometric = 1 }

	public TileLayoutEnum TileLayout { get; set; }
	public TileShapeEnum TileShape { get; set; }
	public Vector2I TileSize { get; set; } = new(16, 16);

	/// <summary>
	/// Keeps no source and returns the override or 0, where Godot assigns the next free id.
	/// </summary>
	public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1) => Math.Max(0, atlasSourceIdOverride);
}

public partial class TileSetSource : Resource
{
	internal TileSetSource() { }
}

public partial class TileSetAtlasSource : TileSetSource
{
	public Texture2D Texture { get; set; }
	public Vector2I TextureRegionSize { get; set; }
	public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) { }
}

public partial class ButtonGroup : Resource
{
	public bool AllowUnpress { get; set; }
}

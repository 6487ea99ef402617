// Stand-in for the Godot engine: Image, RGBA8 pixels in memory; files are decoded with StbImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;

namespace Godot;
#nullable disable

public partial class Image : Resource
{
	public enum Format { Rgba8 = 5 }
	public enum Interpolation { Bilinear = 1, Lanczos = 4 }

	private int width, height;
	private byte[] data = System.Array.Empty<byte>();

	public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
		=> CreateFromData(width, height, useMipmaps, format, new byte[width * height * 4]);

	public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
	{
		var image = new Image();
		image.SetData(width, height, useMipmaps, format, data);
		return image;
	}

	public static Image LoadFromFile(string path)
	{
		var image = new Image();
		return image.Load(path) == Error.Ok ? image : null;
	}

	public Error Load(string path)
	{
		var file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) return Error.FileNotFound;
		try
		{
			var decoded = ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlueAlpha);
			SetData(decoded.Width, decoded.Height, false, Format.Rgba8, decoded.Data);
			return Error.Ok;
		}
		catch (Exception)
		{
			return Error.Failed;
		}
	}

	public int GetWidth() => width;
	public int GetHeight() => height;
	/// <summary>
	/// Every image stays RGBA8: Convert ignores its format, and Decompress and GenerateMipmaps
	/// change nothing and return Ok, whereas Godot converts the pixels and builds mipmaps.
	/// </summary>
	public Format GetFormat() => Format.Rgba8;
	public bool IsCompressed() => false;
	public Error Decompress() => Error.Ok;
	public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;
	public void Convert(Format format) { }
	public byte[] GetData() => (byte[])data.Clone();

	/// <summary>
	/// useMipmaps and format are ignored, and the length of data is not checked against width *
	/// height * 4, which Godot rejects when they differ.
	/// </summary>
	public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
	{
		this.width = width;
		this.height = height;
		this.data = (byte[])data.Clone();
	}

	public Color GetPixel(int x, int y)
	{
		if ((uint)x >= (uint)width || (uint)y >= (uint)height) return new(0, 0, 0);
		int i = (y * width + x) * 4;
		return new(data[i] / 255f, data[i + 1] / 255f, data[i + 2] / 255f, data[i + 3] / 255f);
	}

	public void SetPixel(int x, int y, Color color)
	{
		if ((uint)x < (uint)width && (uint)y < (uint)height) Put((y * width + x) * 4, color);
	}

	public void Fill(Color color)
	{
		for (int i = 0; i < data.Length; i += 4) Put(i, color);
	}

	private void Put(int i, Color c)
	{
		data[i] = (byte)Math.Clamp(c.R * 255f, 0, 255);
		data[i + 1] = (byte)Math.Clamp(c.G * 255f, 0, 255);
		data[i + 2] = (byte)Math.Clamp(c.B * 255f, 0, 255);
		data[i + 3] = (byte)Math.Clamp(c.A * 255f, 0, 255);
	}

	/// <summary>Gives each nearly transparent pixel the colour of the closest opaque one within 4 pixels, keeping its alpha.</summary>
	public void FixAlphaEdges()
	{
		var old = (byte[])data.Clone();
		for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++)
		{
			int i = (y * width + x) * 4, best = int.MaxValue;
			if (old[i + 3] >= 20) continue;
			for (int dy = -4; dy <= 4; dy++)
			for (int dx = -4; dx <= 4; dx++)
			{
				int sx = x + dx, sy = y + dy, j = (sy * width + sx) * 4;
				if ((uint)sx >= (uint)width || (uint)sy >= (uint)height || old[j + 3] < 20 || dx * dx + dy * dy >= best) continue;
				best = dx * dx + dy * dy;
				Buffer.BlockCopy(old, j, data, i, 3);
			}
		}
	}

	/// <summary>A copy of the region; parts outside the image stay transparent.</summary>
	public Image GetRegion(Rect2I region)
	{
		int w = region.Size.X, h = region.Size.Y;
		var result = CreateEmpty(w, h, false, Format.Rgba8);
		for (int y = 0; y < h; y++)
		for (int x = 0; x < w; x++)
		{
			int sx = region.Position.X + x, sy = region.Position.Y + y;
			if ((uint)sx < (uint)width && (uint)sy < (uint)height)
				Buffer.BlockCopy(data, (sy * width + sx) * 4, result.data, (y * w + x) * 4, 4);
		}
		return result;
	}

	/// <summary>Area average when shrinking, bilinear when enlarging (for every interpolation).</summary>
	public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
	{
		var wx = Weights(this.width, width);
		var wy = Weights(this.height, height);
		var result = new byte[width * height * 4];
		for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++)
		for (int c = 0; c < 4; c++)
		{
			float sum = 0;
			foreach (var (sy, fy) in wy[y])
				foreach (var (sx, fx) in wx[x]) sum += fx * fy * data[(sy * this.width + sx) * 4 + c];
			result[(y * width + x) * 4 + c] = (byte)Math.Clamp(MathF.Round(sum), 0, 255);
		}
		this.width = width;
		this.height = height;
		data = result;
	}

	/// <summary>For each target pixel along one axis, the source pixels it takes and their weights.</summary>
	private static (int, float)[][] Weights(int from, int to)
	{
		var all = new (int, float)[to][];
		float scale = (float)from / to;
		for (int i = 0; i < to; i++)
		{
			if (scale > 1)
			{
				float a = i * scale, b = a + scale;
				var span = new List<(int, float)>();
				for (int s = (int)a; s < b && s < from; s++) span.Add((s, (Math.Min(b, s + 1) - Math.Max(a, s)) / scale));
				all[i] = span.ToArray();
			}
			else
			{
				float c = Math.Max(0, (i + 0.5f) * scale - 0.5f);
				int s = Math.Min((int)c, from - 1);
				all[i] = new[] { (s, 1 - (c - s)), (Math.Min(s + 1, from - 1), c - s) };
			}
		}
		return all;
	}

	private protected override Resource Copy()
	{
		var copy = (Image)base.Copy();
		copy.data = (byte[])data.Clone();
		return copy;
	}
}

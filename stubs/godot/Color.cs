// Stand-in for the Godot engine: colours.
using System;
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
	public float R, G, B, A;

	public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
	public Color(Color c, float a = 1) : this(c.R, c.G, c.B, a) { }

	/// <summary>An HTML colour: <c>#rgb</c>, <c>#rgba</c>, <c>#rrggbb</c> or <c>#rrggbbaa</c> (the # is optional).</summary>
	public Color(string code)
	{
		var h = code.TrimStart('#');
		if (h.Length is 3 or 4) h = string.Concat(System.Linq.Enumerable.Select(h, c => $"{c}{c}"));
		if (h.Length is not (6 or 8)) throw new ArgumentOutOfRangeException(nameof(code), code, "Invalid color code");
		float P(int i) => int.Parse(h.AsSpan(i, 2), NumberStyles.HexNumber) / 255f;
		R = P(0); G = P(2); B = P(4); A = h.Length == 8 ? P(6) : 1;
	}

	public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

	public readonly Color Lerp(Color to, float weight)
		=> new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

	public static bool operator ==(Color left, Color right) => left.Equals(right);
	public static bool operator !=(Color left, Color right) => !left.Equals(right);

	public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
	public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
	public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
	public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
	public static Color Black => new(0, 0, 0);
	public static Color White => new(1, 1, 1);
}

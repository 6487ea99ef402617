// Stand-in for the Godot engine: Mathf.
using System;

namespace Godot;

public static class Mathf
{
	public const float Pi = MathF.PI;
	public const float Tau = MathF.Tau;

	public static float Abs(float s) => MathF.Abs(s);
	public static int Abs(int s) => Math.Abs(s);
	public static float Sin(float s) => MathF.Sin(s);
	public static float Cos(float s) => MathF.Cos(s);
	public static float Sqrt(float s) => MathF.Sqrt(s);
	public static float Exp(float s) => MathF.Exp(s);
	public static float Pow(float x, float y) => MathF.Pow(x, y);
	public static float Floor(float s) => MathF.Floor(s);
	public static float Round(float s) => MathF.Round(s);
	public static int FloorToInt(float s) => (int)MathF.Floor(s);
	public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
	public static int RoundToInt(float s) => (int)MathF.Round(s);
	public static float Max(float a, float b) => a > b ? a : b;
	public static int Max(int a, int b) => a > b ? a : b;
	public static float Min(float a, float b) => a < b ? a : b;
	public static int Min(int a, int b) => a < b ? a : b;
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
	public static float DegToRad(float deg) => deg * (Pi / 180f);
	public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
	public static float MoveToward(float from, float to, float delta) => MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;

	public static float SmoothStep(float from, float to, float weight)
	{
		if (IsEqualApprox(from, to)) return from;
		float x = Clamp((weight - from) / (to - from), 0, 1);
		return x * x * (3 - 2 * x);
	}

	public static bool IsEqualApprox(float a, float b)
	{
		if (a == b) return true;
		return MathF.Abs(a - b) < MathF.Max(1e-6f, 1e-6f * MathF.Abs(a));
	}
}

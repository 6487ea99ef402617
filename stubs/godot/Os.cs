// Stand-in for the Godot engine: Time, Engine, Performance, DisplayServer and OS. Time runs with the
// frames the host steps (60 a second), so runs repeat exactly; the screen is a fixed 1920x1080.
using System;

namespace Godot;
#nullable disable

public static class Time
{
	internal static ulong Frames;

	/// <summary>Milliseconds since start: a second of start-up, then 1000/60 a frame.</summary>
	public static ulong GetTicksMsec() => 1000 + Frames * 1000 / 60;
}

public static class Engine
{
	public static MainLoop GetMainLoop() => SceneTree.Current;
	public static double GetFramesPerSecond() => 60;
}

public static class Performance
{
	public enum Monitor : long { TimeProcess = 1, RenderTotalDrawCallsInFrame = 13 }

	internal static double ProcessTime;

	public static double GetMonitor(Monitor monitor) => monitor == Monitor.TimeProcess ? ProcessTime : 0;
}

public static class DisplayServer
{
	public enum WindowMode : long { Windowed = 0, Fullscreen = 3 }

	private static Vector2I Screen => new(1920, 1080);
	private static Window Root => SceneTree.Current?.Root;

	public static Vector2I ScreenGetSize(int screen = -1) => Screen;
	public static int WindowGetCurrentScreen(int windowId = 0) => 0;

	public static void WindowSetMode(WindowMode mode, int windowId = 0)
	{
		if (mode == WindowMode.Fullscreen && Root != null) { Root.Position = Vector2I.Zero; Root.Size = Screen; }
	}

	public static void WindowSetPosition(Vector2I position, int windowId = 0) { if (Root != null) Root.Position = position; }
	public static void WindowSetSize(Vector2I size, int windowId = 0) { if (Root != null) Root.Size = size; }
}

public static class OS
{
	/// <summary>This is the exported game, never the editor (the only tag the game asks about).</summary>
	public static bool HasFeature(string tagName) => false;

	public static int CreateInstance(string[] arguments) => -1;
	public static string GetExecutablePath() => Environment.ProcessPath ?? "";
	public static string GetUniqueId() => Environment.MachineName;

	public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
}

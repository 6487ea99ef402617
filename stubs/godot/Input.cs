// Stand-in for the Godot engine: input events and the Input singleton's key and mouse state. The
// events come from the host (stubs/host), which stands for the keyboard and mouse.
using System.Collections.Generic;

namespace Godot;
#nullable disable

// All letters, digits and F-keys are named: the game shows key names with ToString().
public enum Key : long
{
	None = 0, Space = 32, Escape = 4194305, Tab = 4194306, Enter = 4194309, KpEnter = 4194310, Left = 4194319, Up = 4194320,
	Right = 4194321, Down = 4194322, Shift = 4194325, Ctrl = 4194326, Alt = 4194328,
	Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
	A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
	F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343,
}

public enum MouseButton : long { Left = 1, Right = 2, WheelUp = 4, WheelDown = 5 }

public static class Input
{
	internal static readonly HashSet<Key> Keys = new();
	internal static readonly HashSet<MouseButton> Buttons = new();
	internal static Vector2 MousePosition;

	public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);
	public static bool IsMouseButtonPressed(MouseButton button) => Buttons.Contains(button);

	/// <summary>Takes in an event's effect on the held keys, buttons and the pointer, before it is delivered.</summary>
	internal static void Parse(InputEvent e)
	{
		switch (e)
		{
			case InputEventKey k when k.Pressed: Keys.Add(k.Keycode); break;
			case InputEventKey k: Keys.Remove(k.Keycode); break;
			case InputEventMouseButton b when b.Pressed: Buttons.Add(b.ButtonIndex); break;
			case InputEventMouseButton b: Buttons.Remove(b.ButtonIndex); break;
		}
		if (e is InputEventMouse m) MousePosition = m.Position;
	}

	internal static void Reset()
	{
		Keys.Clear();
		Buttons.Clear();
		MousePosition = Vector2.Zero;
	}
}

public partial class InputEvent : Resource
{
}

public partial class InputEventWithModifiers : InputEvent
{
	public bool AltPressed { get; set; }
	public bool CtrlPressed { get; set; }
	public bool ShiftPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
	public Key Keycode { get; set; }
	public bool Pressed { get; set; }
	public bool Echo { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
	public Vector2 Position { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
	public MouseButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }
	public bool DoubleClick { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse
{
	public Vector2 Relative { get; set; }
}

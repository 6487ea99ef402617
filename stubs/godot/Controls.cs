// Stand-in for the Godot engine: the standard controls (text, buttons, fields, lists, ranges,
// pictures). They keep their state and raise their signals; drawing is the renderer's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;
#nullable disable

public partial class Label : Control
{
	private string text = "";

	public Label() { MouseFilter = MouseFilterEnum.Ignore; SizeFlagsVertical = SizeFlags.ShrinkCenter; }

	/// <summary>As in Godot, null is stored as an empty string.</summary>
	public string Text { get => text; set => text = value ?? ""; }
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public VerticalAlignment VerticalAlignment { get; set; }
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
	public bool ClipText { get; set; }

	internal override Vector2 Intrinsic() => new(AutowrapMode != default || ClipText || TextOverrunBehavior != default ? 0 : TextWidth(Text),
		(AutowrapMode != default ? Lines(Text) : Text.Split('\n').Length) * LineHeight);
}

public partial class BaseButton : Control
{
	public class SignalName
	{
		public static readonly StringName Pressed = "pressed";
	}

	public delegate void ToggledEventHandler(bool toggledOn);

	private static readonly ConditionalWeakTable<ButtonGroup, List<BaseButton>> groups = new();
	private bool pressed, pressing;
	private ButtonGroup group;

	public BaseButton() { FocusMode = FocusAll; }

	public event Action Pressed;
	public event ToggledEventHandler Toggled;

	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }

	public bool ButtonPressed
	{
		get => pressed;
		set
		{
			if (!ToggleMode || pressed == value) return;
			pressed = value;
			if (value) UnpressGroup();
			Emit(() => Toggled?.Invoke(value));
		}
	}

	public ButtonGroup ButtonGroup
	{
		get => group;
		set
		{
			if (group != null) groups.GetOrCreateValue(group).Remove(this);
			group = value;
			if (value != null) groups.GetOrCreateValue(value).Add(this);
		}
	}

	public void SetPressedNoSignal(bool pressed) { if (ToggleMode) this.pressed = pressed; }

	private void UnpressGroup()
	{
		if (group == null) return;
		if (ToggleMode && !group.AllowUnpress) pressed = true;
		foreach (var b in groups.GetOrCreateValue(group).ToArray()) if (b != this) b.ButtonPressed = false;
	}

	/// <summary>A click (or ui_accept): toggles if it is a toggle, then raises Toggled and Pressed as Godot does.</summary>
	internal void Click()
	{
		if (Disabled) return;
		if (ToggleMode)
		{
			pressed = !pressed;
			UnpressGroup();
			bool now = pressed;
			Emit(() => Toggled?.Invoke(now));
		}
		Emit(() => Pressed?.Invoke());
	}

	internal override void Raise(string signal)
	{
		if (signal == "pressed") Emit(() => Pressed?.Invoke());
	}

	internal override void OwnGui(InputEvent e)
	{
		if (Disabled) return;
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
		{
			if (mb.Pressed) pressing = true;
			else if (pressing) { pressing = false; Click(); }
			AcceptEvent();
		}
		else if (e is InputEventKey { Pressed: true, Keycode: Key.Enter or Key.KpEnter or Key.Space })
		{
			Click();
			AcceptEvent();
		}
	}
}

public partial class Button : BaseButton
{
	private string text = "";

	public string Text { get => text; set => text = value ?? ""; }
	public Texture2D Icon { get; set; }
	public HorizontalAlignment Alignment { get; set; }
	public bool ClipText { get; set; }
	public bool ExpandIcon { get; set; }
	public bool Flat { get; set; }

	internal virtual string Shown => Text;

	internal override Vector2 Intrinsic()
	{
		float w = ClipText ? 0 : TextWidth(Shown), h = LineHeight;
		if (Icon != null && !ExpandIcon) { w += Icon.GetWidth() + (w > 0 ? 4 : 0); h = Math.Max(h, Icon.GetHeight()); }
		return new(w + 16 + (this is CheckBox or CheckButton ? 24 : 0), h + 8);
	}
}

public partial class CheckBox : Button
{
	public CheckBox() { ToggleMode = true; }
}

public partial class CheckButton : Button
{
	public CheckButton() { ToggleMode = true; }
}

public partial class OptionButton : Button
{
	public delegate void ItemSelectedEventHandler(long index);

	internal readonly List<(string Text, int Id)> Items = new();
	private int selected = -1;

	public event ItemSelectedEventHandler ItemSelected;

	public bool FitToLongestItem { get; set; } = true;
	public int Selected { get => selected; set => Select(value); }

	public int ItemCount => Items.Count;

	public void AddItem(string label, int id = -1)
	{
		Items.Add((label, id < 0 ? Items.Count : id));
		if (Items.Count == 1) Select(0);
	}

	public void Clear() { Items.Clear(); Select(-1); }
	public int GetItemId(int idx) => Items[idx].Id;
	public string GetItemText(int idx) => Items[idx].Text;
	/// <summary>
	/// This is empty in this stub, so the icon is dropped; Godot shows it beside the item's text.
	/// </summary>
	public void SetItemIcon(int idx, Texture2D texture) { }

	public void Select(int idx)
	{
		selected = idx >= 0 && idx < Items.Count ? idx : -1;
		Text = selected < 0 ? "" : Items[selected].Text;
	}

	/// <summary>The user picks an entry from the drop-down.</summary>
	internal void Pick(int idx)
	{
		if (idx == Selected) return;
		Select(idx);
		Emit(() => ItemSelected?.Invoke(idx));
	}

	internal override string Shown => FitToLongestItem && Items.Count > 0 ? Items.MaxBy(i => i.Text.Length).Text + "   " : Text + "   ";
}

public partial class LineEdit : Control
{
	public delegate void TextChangedEventHandler(string newText);
	public delegate void TextSubmittedEventHandler(string newText);

	private string text = "", placeholder = "";

	public LineEdit() { FocusMode = FocusAll; }

	public event TextChangedEventHandler TextChanged;
	public event TextSubmittedEventHandler TextSubmitted;

	public string Text { get => text; set { text = value ?? ""; CaretColumn = Math.Min(CaretColumn, text.Length); } }
	public string PlaceholderText { get => placeholder; set => placeholder = value ?? ""; }
	public bool Secret { get; set; }
	public int CaretColumn { get; set; }

	/// <summary>
	/// This does nothing in this stub, whereas Godot selects the whole text.
	/// </summary>
	public void SelectAll() { }

	/// <summary>The user types: the text changes and TextChanged is raised.</summary>
	internal void Type(string newText)
	{
		text = newText;
		CaretColumn = text.Length;
		Emit(() => TextChanged?.Invoke(newText));
	}

	internal override void OwnGui(InputEvent e)
	{
		if (e is InputEventMouseButton) AcceptEvent();
		if (e is not InputEventKey { Pressed: true } k) return;
		// This stub handles only Enter, space, digits and letters, with letters lower-cased unless
		// Shift is held. Godot's LineEdit also handles other printable characters, Backspace,
		// Delete and the caret keys.
		if (k.Keycode is Key.Enter or Key.KpEnter) { string t = text; Emit(() => TextSubmitted?.Invoke(t)); }
		else if (k.Keycode is Key.Space || k.Keycode >= (Key)'0' && k.Keycode <= (Key)'9' || k.Keycode >= Key.A && k.Keycode <= (Key)'Z')
		{
			char c = (char)k.Keycode;
			Type(text.Insert(Math.Min(CaretColumn, text.Length), (k.ShiftPressed ? c : char.ToLowerInvariant(c)).ToString()));
		}
		else return;
		AcceptEvent();
	}

	internal override Vector2 Intrinsic() => new(MathF.Ceiling(4 * CharWidth) + 16, LineHeight + 8);
}

public partial class ItemList : Control
{
	public delegate void ItemSelectedEventHandler(long index);

	internal readonly List<string> Items = new();
	private readonly SortedSet<int> selected = new();

	public ItemList() { FocusMode = FocusAll; }

	public event ItemSelectedEventHandler ItemSelected;

	public Vector2I FixedIconSize { get; set; }

	/// <summary>
	/// icon and selectable are ignored here. Godot stores both, and there an item added with
	/// selectable false cannot be selected.
	/// </summary>
	public int AddItem(string text, Texture2D icon = null, bool selectable = true)
	{
		Items.Add(text);
		return Items.Count - 1;
	}

	public void Clear() { Items.Clear(); selected.Clear(); }
	public int[] GetSelectedItems() => selected.ToArray();

	public void Select(int idx, bool single = true)
	{
		if (single) selected.Clear();
		selected.Add(idx);
	}

	internal bool IsSelected(int idx) => selected.Contains(idx);

	/// <summary>The user clicks an entry.</summary>
	internal void Pick(int idx)
	{
		Select(idx);
		Emit(() => ItemSelected?.Invoke(idx));
	}
}

public partial class RichTextLabel : Control
{
	private readonly StringBuilder text = new();

	public bool BbcodeEnabled { get; set; }
	public bool FitContent { get; set; }
	public bool ScrollFollowing { get; set; }

	public void AppendText(string bbcode) => text.Append(bbcode);
	public void Clear() => text.Clear();

	/// <summary>The text as shown, without BBCode tags.</summary>
	internal string Plain => BbcodeEnabled ? Regex.Replace(text.ToString(), @"\[/?[a-z_]+[^\]]*\]", "") : text.ToString();

	internal override Vector2 Intrinsic() => FitContent ? new(0, Lines(Plain) * LineHeight) : Vector2.Zero;
}

public partial class Range : Control
{
	public delegate void ValueChangedEventHandler(double value);

	private double min, max = 100, value;

	public event ValueChangedEventHandler ValueChanged;

	public double Step { get; set; } = 0.01;
	public bool Rounded { get; set; }
	public double MinValue { get => min; set { min = value; max = Math.Max(max, min); Value = this.value; } }
	public double MaxValue { get => max; set { max = value; min = Math.Min(min, max); Value = this.value; } }

	public double Value
	{
		get => value;
		set
		{
			double v = Step > 0 ? Math.Round((value - min) / Step) * Step + min : value;
			if (Rounded) v = Math.Round(v);
			v = Math.Clamp(v, min, max);
			if (v == this.value) return;
			this.value = v;
			Emit(() => ValueChanged?.Invoke(v));
		}
	}
}

public partial class HSlider : Range
{
	public HSlider() { FocusMode = FocusAll; }

	internal override Vector2 Intrinsic() => new(0, 16);
}

public partial class SpinBox : Range
{
	public SpinBox() { Step = 1; }

	internal override Vector2 Intrinsic() => new(MathF.Ceiling(4 * CharWidth) + 32, LineHeight + 8);
}

public partial class ProgressBar : Range
{
	public bool ShowPercentage { get; set; } = true;

	internal override Vector2 Intrinsic() => new(0, ShowPercentage ? LineHeight : 0);
}

public partial class TextureRect : Control
{
	public enum ExpandModeEnum : long { IgnoreSize = 1 }
	public enum StretchModeEnum : long { Scale = 0, KeepAspectCentered = 5, KeepAspectCovered = 6 }

	public TextureRect() { MouseFilter = Pass; }

	public Texture2D Texture { get; set; }
	public ExpandModeEnum ExpandMode { get; set; }
	public StretchModeEnum StretchMode { get; set; }

	internal override Vector2 Intrinsic() => Texture != null && ExpandMode == default ? Texture.GetSize() : Vector2.Zero;
}

public partial class ColorRect : Control
{
	public Color Color { get; set; } = Colors.White;
}

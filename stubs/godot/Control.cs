// Stand-in for the Godot engine: Control (anchors, offsets, minimum sizes, focus, theme overrides and
// the GUI input calls). Sizes of text come from a plain font metric, not a real text shaper.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;
#nullable disable

public partial class Control : CanvasItem
{
	public enum CursorShape : long { PointingHand = 2 }
	public enum FocusModeEnum : long { None = 0 }
	public enum LayoutPreset : long { TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterTop = 5, Center = 8, BottomWide = 12, FullRect = 15 }
	public enum LayoutPresetMode : long { Minsize = 0 }
	public enum MouseFilterEnum : long { Stop = 0, Ignore = 2 }
	[Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = Fill | Expand, ShrinkCenter = 4, ShrinkEnd = 8 }

	public const long NotificationMouseExit = 42;
	internal const FocusModeEnum FocusAll = (FocusModeEnum)2;
	internal const MouseFilterEnum Pass = (MouseFilterEnum)1;

	public delegate void GuiInputEventHandler(InputEvent @event);

	// Horizontal and vertical kind of each preset: Left/Top, Centre, Right/Bottom or Wide.
	private const string Presets = "LTRTLBRBLCCTRCCBCCLWWTRWWBCWWCWW";
	private static readonly HashSet<Control> resized = new();
	private static readonly Font plain = new();
	private static bool inPass;
	private static int pass;

	private readonly float[] anchor = new float[4], offset = new float[4];
	private Vector2 pos, size, minCache;
	private int minPass = -1;
	internal bool Managed;
	private Dictionary<string, object> theme;
	private string tooltip = "";

	public event GuiInputEventHandler GuiInput;
	public event Action FocusExited;
	public event Action MouseEntered;
	public event Action MouseExited;
	public event Action Resized;

	public Vector2 CustomMinimumSize { get; set; }
	public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
	public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
	public MouseFilterEnum MouseFilter { get; set; }
	public FocusModeEnum FocusMode { get; set; }
	public CursorShape MouseDefaultCursorShape { get; set; }
	public bool ClipContents { get; set; }
	public string TooltipText { get => tooltip; set => tooltip = value ?? ""; }
	public Theme Theme { get; set; }

	public Vector2 Position { get => pos; set => SetRect(value, size); }
	public Vector2 Size { get => size; set => SetRect(pos, value); }

	public Vector2 GlobalPosition
	{
		get => GlobalXf().Origin;
		set => Position = Xf.Inv(ParentXf()) * value;
	}

	public float OffsetLeft { get => offset[0]; set { offset[0] = value; Place(); } }
	public float OffsetTop { get => offset[1]; set { offset[1] = value; Place(); } }
	public float OffsetRight { get => offset[2]; set { offset[2] = value; Place(); } }
	public float OffsetBottom { get => offset[3]; set { offset[3] = value; Place(); } }

	internal override Transform2D LocalXf => new(new(1, 0), new(0, 1), pos);

	public Vector2 GetGlobalPosition() => GlobalPosition;
	public Rect2 GetGlobalRect() => new(GlobalPosition, size);
	public Vector2 GetScreenPosition() => GetGlobalTransformWithCanvas().Origin;
	internal bool HasPoint(Vector2 local) => local.X >= 0 && local.Y >= 0 && local.X < size.X && local.Y < size.Y;

	private Vector2 ParentSize() => !InTree ? Vector2.Zero : GetParent() switch
	{
		Control c => c.size,
		CanvasItem => Vector2.Zero,
		_ => GetViewport()?.VisibleSize ?? Vector2.Zero,
	};

	private void SetRect(Vector2 p, Vector2 s)
	{
		var ps = ParentSize();
		offset[0] = p.X - anchor[0] * ps.X;
		offset[1] = p.Y - anchor[1] * ps.Y;
		offset[2] = p.X + s.X - anchor[2] * ps.X;
		offset[3] = p.Y + s.Y - anchor[3] * ps.Y;
		if (!Managed) { Place(); return; }
		var min = MinSize();
		Resize(p, new(Math.Max(s.X, min.X), Math.Max(s.Y, min.Y)));
	}

	/// <summary>Puts the control where its anchors and offsets say, no smaller than its minimum size.</summary>
	private void Place()
	{
		if (Managed) return;
		var ps = ParentSize();
		float l = anchor[0] * ps.X + offset[0], t = anchor[1] * ps.Y + offset[1];
		var min = MinSize();
		Resize(new(l, t), new(Math.Max(anchor[2] * ps.X + offset[2] - l, min.X), Math.Max(anchor[3] * ps.Y + offset[3] - t, min.Y)));
	}

	internal void Resize(Vector2 p, Vector2 s)
	{
		pos = p;
		if (size == s) return;
		size = s;
		resized.Add(this);
		QueueRedraw();
	}

	/// <summary>
	/// keepOffsets is ignored. The current rect is always kept and the offsets are recomputed from
	/// the new anchors, which Godot does only when keepOffsets is false. With true, Godot keeps the
	/// offsets and the control moves.
	/// </summary>
	public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) { Anchors(preset); SetRect(pos, size); }

	/// <summary>
	/// resizeMode is ignored, and the control always takes its minimum size, as in Godot's Minsize
	/// mode. Godot's other modes, which keep the width, the height or the size, are not handled
	/// here.
	/// </summary>
	public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
	{
		Anchors(preset);
		Vector2 s = MinSize();
		(offset[0], offset[2]) = Offsets(Presets[(int)preset * 2], s.X, margin);
		(offset[1], offset[3]) = Offsets(Presets[(int)preset * 2 + 1], s.Y, margin);
		Place();
	}

	private void Anchors(LayoutPreset preset)
	{
		for (int axis = 0; axis < 2; axis++)
		{
			char k = Presets[(int)preset * 2 + axis];
			(anchor[axis], anchor[axis + 2]) = k switch { 'C' => (0.5f, 0.5f), 'R' or 'B' => (1f, 1f), 'W' => (0f, 1f), _ => (0f, 0f) };
		}
	}

	private static (float, float) Offsets(char kind, float s, float m) => kind switch
	{
		'C' => (-s / 2, s / 2),
		'R' or 'B' => (-s - m, -m),
		'W' => (m, -m),
		_ => (m, s + m),
	};

	public void ResetSize() => Size = Vector2.Zero;
	/// <summary>
	/// This is empty in this stub. Godot recomputes the minimum size at once and emits
	/// minimum_size_changed. Here MinSize is simply worked out again on the next LayoutAll pass.
	/// </summary>
	public void UpdateMinimumSize() { }

	public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
	public virtual GodotObject _MakeCustomTooltip(string forText) => null;
	public virtual void _GuiInput(InputEvent @event) { }

	/// <summary>The size the control needs for its own content (text, children, texture).</summary>
	internal virtual Vector2 Intrinsic() => Vector2.Zero;

	internal Vector2 MinSize()
	{
		if (inPass && minPass == pass) return minCache;
		Vector2 a = Intrinsic(), b = _GetMinimumSize(), c = CustomMinimumSize;
		minPass = pass;
		return minCache = new(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)));
	}

	public Vector2 GetCombinedMinimumSize() => MinSize();

	/// <summary>Lays out every control under <paramref name="root"/>, then raises Resized where sizes changed.</summary>
	internal static void LayoutAll(Node root)
	{
		inPass = true;
		pass++;
		Lay(root);
		inPass = false;
		var changed = resized.ToArray();
		resized.Clear();
		foreach (var c in changed) if (!c.Freed) c.Emit(() => c.Resized?.Invoke());
	}

	private static void Lay(Node n)
	{
		if (n is Control c)
		{
			c.Place();
			if (c is Container k) k.Sort();
		}
		else if (n is Window { Shown: true } w) w.Wrap();
		foreach (Node k in n.Kids) Lay(k);
	}

	internal override void Entered()
	{
		base.Entered();
		Place();
	}

	internal override void Exiting()
	{
		Managed = false;
		var vp = GetViewport();
		if (vp == null) return;
		if (vp.Focus == this) vp.Focus = null;
		if (vp.Hovered == this) vp.Hovered = null;
	}

	internal override void VisibilityShifted()
	{
		if (!IsVisibleInTree()) ReleaseFocus();
	}

	public void GrabFocus(bool hideFocus = false)
	{
		var vp = GetViewport();
		if (FocusMode == FocusModeEnum.None || vp == null || vp.Focus == this) return;
		var old = vp.Focus;
		vp.Focus = this;
		old?.Emit(() => old.FocusExited?.Invoke());
	}

	public void ReleaseFocus()
	{
		var vp = GetViewport();
		if (vp?.Focus != this) return;
		vp.Focus = null;
		Emit(() => FocusExited?.Invoke());
	}

	internal void Hover(bool on)
	{
		if (on) Emit(() => MouseEntered?.Invoke());
		else { Emit(() => MouseExited?.Invoke()); SceneTree.Guard(() => _Notification((int)NotificationMouseExit)); }
	}

	public void AcceptEvent() => Viewport.Handled = true;

	/// <summary>Godot's order for one control: the GuiInput signal, the script's _GuiInput, then the control's own handling.</summary>
	internal void GuiCall(InputEvent e)
	{
		Emit(() => GuiInput?.Invoke(e));
		if (Viewport.Handled || !InTree) return;
		if (Overrides(GetType(), "_GuiInput")) SceneTree.Guard(() => _GuiInput(e));
		if (Viewport.Handled || !InTree) return;
		OwnGui(e);
	}

	internal virtual void OwnGui(InputEvent e) { }

	public void AddThemeColorOverride(StringName name, Color color) => Override(name, color);
	public void AddThemeConstantOverride(StringName name, int constant) => Override(name, constant);
	public void AddThemeFontOverride(StringName name, Font font) => Override(name, font);
	public void AddThemeFontSizeOverride(StringName name, int fontSize) => Override("size:" + name, fontSize);
	public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Override(name, stylebox);

	private void Override(object name, object value) => (theme ??= new())[name.ToString()] = value;

	internal int Const(string name, int fallback) => theme?.GetValueOrDefault(name) is int v ? v : fallback;
	internal StyleBox Box(string name) => theme?.GetValueOrDefault(name) as StyleBox;
	internal int FontSize(string name = "font_size") => theme?.GetValueOrDefault("size:" + name) is int v ? v : 16;

	/// <summary>Plain text metrics: a fixed advance per character and ascent plus descent per line.</summary>
	internal float CharWidth => FontSize() * 0.55f;
	internal float LineHeight => plain.GetAscent(FontSize()) + plain.GetDescent(FontSize());
	internal float TextWidth(string text) => MathF.Ceiling((text ?? "").Split('\n').Max(l => l.Length) * CharWidth);
	internal int Lines(string t) => t.Split('\n').Sum(l => Size.X > 0 ? Math.Max(1, (int)MathF.Ceiling(l.Length * CharWidth / Size.X)) : 1);
}

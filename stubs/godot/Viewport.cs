// Stand-in for the Godot engine: viewports and windows (the root window, sub-viewports, popups),
// the camera's canvas transform and the routing of input to _Input and the GUI.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;
#nullable disable

public partial class Viewport : Node
{
	internal static bool Handled;
	internal Camera2D Camera;
	internal Control Focus, Hovered, Forced, MouseFocus;
	internal readonly List<InputEvent> Pending = new();

	public event Action SizeChanged;

	public bool HandleInputLocally { get; set; }
	public bool TransparentBg { get; set; }
	public bool UseHdr2D { get; set; }

	internal virtual Vector2 VisibleSize => Vector2.Zero;
	internal void RaiseSizeChanged() => Emit(() => SizeChanged?.Invoke());

	public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);
	public Transform2D GetCanvasTransform() => CanvasXf();

	internal virtual Transform2D CanvasXf()
	{
		// Only the camera's zoom and position are used here. Godot's Camera2D also applies its
		// offset, anchor mode, limits and smoothing.
		if (Camera is not { InTree: true } c) return Transform2D.Identity;
		Vector2 z = c.Zoom, at = c.GlobalPosition;
		return new(new(z.X, 0), new(0, z.Y), VisibleSize / 2 - at * z);
	}

	public Vector2 GetMousePosition() => Input.MousePosition;
	public Control GuiGetFocusOwner() => Focus;
	public Control GuiGetHoveredControl() => Hovered;
	public void SetInputAsHandled() => Handled = true;

	/// <summary>Delivers the input queued since the last frame.</summary>
	internal void FlushInput()
	{
		var batch = Pending.ToArray();
		Pending.Clear();
		foreach (var e in batch) Push(e);
	}

	private void Push(InputEvent e)
	{
		Input.Parse(e);
		Handled = false;
		if (e is InputEventMouse)
		{
			UpdateHover();
			// A press outside an open popup closes it and goes no further, as in Godot.
			if (e is InputEventMouseButton { Pressed: true } && Popup.Open.Where(p => Hovered == null || Hovered.GetWindow() != p).ToList() is { Count: > 0 } outside)
			{
				foreach (var p in outside) p.Close();
				return;
			}
		}
		var order = SceneTree.TreeOrder(this);
		for (int i = order.Count - 1; i >= 0 && !Handled; i--)
		{
			Node n = order[i];
			if (n.InTree && Node.Overrides(n.GetType(), "_Input")) SceneTree.Guard(() => n._Input(e));
		}
		// This stub stops after the GUI. Godot also passes events the GUI leaves unhandled to
		// _ShortcutInput, _UnhandledKeyInput and _UnhandledInput.
		if (!Handled) Gui(e);
	}

	private void Gui(InputEvent e)
	{
		Control target = null;
		if (e is InputEventMouseButton mb)
		{
			if (mb.Pressed)
			{
				target = MouseFocus = Hovered;
				if (target != null && mb.ButtonIndex == MouseButton.Left) target.GrabFocus();
			}
			else (target, MouseFocus) = (MouseFocus, null);
		}
		else if (e is InputEventMouseMotion) target = MouseFocus ?? Hovered;
		else if (e is InputEventKey) target = Focus;
		var mouse = e as InputEventMouse;
		Vector2 at = mouse?.Position ?? default;
		for (CanvasItem ci = target; ci != null && ci.InTree; ci = ci.GetParent() as CanvasItem)
		{
			if (ci is not Control c) continue;
			if (mouse == null || c.MouseFilter != Control.MouseFilterEnum.Ignore)
			{
				if (mouse != null) mouse.Position = Xf.Inv(c.GetGlobalTransformWithCanvas()) * at;
				c.GuiCall(e);
			}
			if (Handled) break;
			if (mouse != null && c.MouseFilter == Control.MouseFilterEnum.Stop) { Handled = true; break; }
		}
		if (mouse != null) mouse.Position = at;
	}

	/// <summary>Finds the control under the mouse (or the one the host points at) and raises MouseEntered/Exited.</summary>
	internal void UpdateHover()
	{
		var now = Forced is { } f && f.IsVisibleInTree() ? f : FindControl(Input.MousePosition);
		if (now == Hovered) return;
		var old = Hovered;
		Hovered = now;
		if (old is { Freed: false }) old.Hover(false);
		now?.Hover(true);
	}

	/// <summary>The topmost control that takes the mouse at <paramref name="p"/>, as Godot's GUI picks it.</summary>
	internal Control FindControl(Vector2 p)
	{
		var roots = new List<(int Layer, int Order, Control Root)>();
		void Collect(Node n, int layer)
		{
			foreach (Node k in n.Kids)
			{
				if (k is Control c) roots.Add((layer, roots.Count, c));
				else if (k is Popup pop) { if (pop.Shown) Collect(k, int.MaxValue); }
				else if (k is not Viewport) Collect(k, k is CanvasLayer l ? l.Layer : layer);
			}
		}
		Collect(this, 0);
		foreach (var (_, _, root) in roots.OrderBy(r => r.Layer).ThenBy(r => r.Order).Reverse())
		{
			if (!root.IsVisibleInTree()) continue;
			var xf = Xf.Mul(root.CanvasXf(), root.ParentXf());
			if (At(root, p, xf) is { } hit) return hit;
		}
		return null;
	}

	private static Control At(CanvasItem ci, Vector2 p, Transform2D parent)
	{
		if (!ci.Visible) return null;
		var m = Xf.Mul(parent, ci.LocalXf);
		var c = ci as Control;
		if (c == null || !c.ClipContents || c.HasPoint(Xf.Inv(m) * p))
			for (int i = ci.Kids.Count - 1; i >= 0; i--)
				if (ci.Kids[i] is CanvasItem k && At(k, p, m) is { } hit) return hit;
		return c != null && c.MouseFilter != Control.MouseFilterEnum.Ignore && c.HasPoint(Xf.Inv(m) * p) ? c : null;
	}
}

public partial class Window : Viewport
{
	public enum ContentScaleAspectEnum : long { Expand = 4 }
	public enum ContentScaleModeEnum : long { CanvasItems = 1 }

	internal bool Shown = true;
	private Vector2I size = new(1152, 648);

	public Vector2I Size
	{
		get => size;
		set { if (size == value) return; size = value; RaiseSizeChanged(); }
	}

	public Vector2I Position { get; set; }
	public int CurrentScreen { get; set; }
	public ContentScaleModeEnum ContentScaleMode { get; set; }
	public ContentScaleAspectEnum ContentScaleAspect { get; set; }
	public Vector2I ContentScaleSize { get; set; }

	internal override Vector2 VisibleSize
	{
		get
		{
			Vector2 win = new(size.X, size.Y), cs = new(ContentScaleSize.X, ContentScaleSize.Y);
			if (ContentScaleMode == default || cs.X <= 0 || cs.Y <= 0) return win;
			if (ContentScaleAspect != ContentScaleAspectEnum.Expand) return cs;
			return win / Math.Min(win.X / cs.X, win.Y / cs.Y);
		}
	}

	internal override Transform2D CanvasXf()
		=> GetParent() == null ? base.CanvasXf() : new(new(1, 0), new(0, 1), new(Position.X, Position.Y));

	public void Popup(Rect2I? rect = null)
	{
		if (rect is { } r) { Position = r.Position; Size = r.Size; }
		Shown = true;
		if (this is Godot.Popup p && !Godot.Popup.Open.Contains(p)) Godot.Popup.Open.Add(p);
		Wrap();
	}

	/// <summary>A popup grows to fit its content.</summary>
	internal void Wrap()
	{
		if (this is not Godot.Popup) return;
		var min = ContentMin();
		Size = new(Math.Max(size.X, (int)MathF.Ceiling(min.X)), Math.Max(size.Y, (int)MathF.Ceiling(min.Y)));
	}

	internal virtual Vector2 ContentMin() => Container.Max(Kids.OfType<Control>().Where(c => c.Visible).Select(c => c.MinSize()));
}

public partial class SubViewport : Viewport
{
	public enum UpdateMode : long { WhenParentVisible = 3, Always = 4 }

	public Vector2I Size { get; set; } = new(512, 512);
	public UpdateMode RenderTargetUpdateMode { get; set; }

	internal override Vector2 VisibleSize => new(Size.X, Size.Y);
}

public partial class Popup : Window
{
	internal static readonly List<Popup> Open = new();

	public event Action PopupHide;

	public Popup() { Shown = false; Size = new(100, 100); }

	internal void Close()
	{
		Open.Remove(this);
		if (!Shown) return;
		Shown = false;
		Emit(() => PopupHide?.Invoke());
	}

	internal override void Exiting() => Open.Remove(this);
}

public partial class PopupPanel : Popup
{
}

public partial class PopupMenu : Popup
{
	public delegate void IdPressedEventHandler(long id);

	internal readonly List<(string Text, long Id, bool Check)> Items = new();
	internal readonly HashSet<int> Checked = new();

	public event IdPressedEventHandler IdPressed;

	/// <summary>
	/// The accelerator is ignored in this stub; Godot binds it to the item.
	/// </summary>
	public void AddItem(string label, int id = -1, Key accel = Key.None) => Items.Add((label, id < 0 ? Items.Count : id, false));
	public void AddCheckItem(string label, int id = -1, Key accel = Key.None) => Items.Add((label, id < 0 ? Items.Count : id, true));

	public void SetItemChecked(int index, bool @checked)
	{
		if (@checked) Checked.Add(index);
		else Checked.Remove(index);
	}

	/// <summary>
	/// freeSubmenus is ignored here; Godot frees the submenu nodes when it is true.
	/// </summary>
	public void Clear(bool freeSubmenus = false) { Items.Clear(); Checked.Clear(); }

	/// <summary>The user picks an entry: IdPressed, then the menu hides.</summary>
	internal void Pick(int index)
	{
		long id = Items[index].Id;
		Emit(() => IdPressed?.Invoke(id));
		Close();
	}

	/// <summary>
	/// Width is estimated at 8.8 pixels per character of the longest label plus 40, and height at
	/// 26 per item plus 8, whereas Godot measures with the theme's font and styles.
	/// </summary>
	internal override Vector2 ContentMin()
		=> new(Items.Select(i => i.Text.Length).DefaultIfEmpty().Max() * 8.8f + 40, Items.Count * 26 + 8);
}

// Stand-in for the Godot engine: containers, which size and place their visible child controls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;
#nullable disable

public partial class Container : Control
{
	public Container() { MouseFilter = Pass; }

	/// <summary>
	/// This does nothing in this stub, whereas Godot queues a re-sort of the children for the next
	/// frame. Here children are placed only when Control.LayoutAll calls Sort on each container in
	/// the tree.
	/// </summary>
	public void QueueSort() { }

	internal List<Control> Shown => Kids.OfType<Control>().Where(c => c.Visible).ToList();

	internal virtual (float L, float T, float R, float B) Margins => default;

	internal override Vector2 Intrinsic() { var m = Margins; return Largest(m.L + m.R, m.T + m.B); }

	/// <summary>Each child fills the inside of the container less its margins.</summary>
	internal virtual void Sort() { var m = Margins; foreach (var c in Shown) Fit(c, new(m.L, m.T), new(Size.X - m.L - m.R, Size.Y - m.T - m.B)); }

	/// <summary>Gives a child the rect <paramref name="at"/>,<paramref name="room"/>, shrunk to its minimum on axes it doesn't fill.</summary>
	internal static void Fit(Control child, Vector2 at, Vector2 room)
	{
		Vector2 min = child.MinSize(), s = room;
		float Shift(SizeFlags f, float free) => (f & SizeFlags.ShrinkCenter) != 0 ? MathF.Floor(free / 2) : (f & SizeFlags.ShrinkEnd) != 0 ? free : 0;
		if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0) { s.X = min.X; at.X += Shift(child.SizeFlagsHorizontal, room.X - min.X); }
		if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0) { s.Y = min.Y; at.Y += Shift(child.SizeFlagsVertical, room.Y - min.Y); }
		child.Managed = true;
		child.Resize(at, new(Math.Max(s.X, min.X), Math.Max(s.Y, min.Y)));
	}

	internal Vector2 Largest(float w = 0, float h = 0) => Max(Shown.Select(c => c.MinSize())) + new Vector2(w, h);

	internal static Vector2 Max(IEnumerable<Vector2> v) => v.Aggregate(Vector2.Zero, (a, b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

	/// <summary>Splits <paramref name="room"/> among the expanding slots, none below its minimum.</summary>
	internal static float[] Share(float[] mins, bool[] expand, float room)
	{
		var sizes = (float[])mins.Clone();
		var open = Enumerable.Range(0, mins.Length).Where(i => expand[i]).ToList();
		while (open.Count > 0)
		{
			float each = (room - mins.Where((_, i) => !open.Contains(i)).Sum()) / open.Count;
			var small = open.Where(i => mins[i] > each).ToList();
			if (small.Count == 0) { foreach (int i in open) sizes[i] = each; break; }
			open.RemoveAll(small.Contains);
		}
		return sizes;
	}
}

public partial class BoxContainer : Container
{
	public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

	internal bool Vertical;

	public AlignmentMode Alignment { get; set; }

	private float Main(Vector2 v) => Vertical ? v.Y : v.X;
	private float Cross(Vector2 v) => Vertical ? v.X : v.Y;
	private Vector2 Vec(float main, float cross) => Vertical ? new(cross, main) : new(main, cross);

	internal override Vector2 Intrinsic()
	{
		var kids = Shown;
		if (kids.Count == 0) return Vector2.Zero;
		var mins = kids.Select(c => c.MinSize()).ToList();
		return Vec(mins.Sum(Main) + Const("separation", 4) * (kids.Count - 1), mins.Max(Cross));
	}

	internal override void Sort()
	{
		var kids = Shown;
		if (kids.Count == 0) return;
		int sep = Const("separation", 4);
		float room = Main(Size) - sep * (kids.Count - 1);
		var mins = kids.Select(c => Main(c.MinSize())).ToArray();
		var expand = kids.Select(c => ((Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToArray();
		var sizes = Share(mins, expand, room);
		float at = expand.Any(e => e) ? 0 : Alignment switch
		{
			AlignmentMode.Center => MathF.Floor((room - sizes.Sum()) / 2),
			AlignmentMode.End => room - sizes.Sum(),
			_ => 0,
		};
		for (int i = 0; i < kids.Count; i++)
		{
			Fit(kids[i], Vec(at, 0), Vec(sizes[i], Cross(Size)));
			at += sizes[i] + sep;
		}
	}
}

public partial class HBoxContainer : BoxContainer
{
}

public partial class VBoxContainer : BoxContainer
{
	public VBoxContainer() { Vertical = true; }
}

public partial class GridContainer : Container
{
	public int Columns { get; set; } = 1;

	private (float[] W, float[] H, bool[] ExpW, bool[] ExpH) Measure(List<Control> kids)
	{
		int cols = Math.Max(1, Math.Min(Columns, kids.Count)), rows = (kids.Count + cols - 1) / cols;
		var w = new float[cols]; var h = new float[rows]; var ew = new bool[cols]; var eh = new bool[rows];
		for (int i = 0; i < kids.Count; i++)
		{
			var m = kids[i].MinSize();
			w[i % cols] = Math.Max(w[i % cols], m.X);
			h[i / cols] = Math.Max(h[i / cols], m.Y);
			ew[i % cols] |= (kids[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0;
			eh[i / cols] |= (kids[i].SizeFlagsVertical & SizeFlags.Expand) != 0;
		}
		return (w, h, ew, eh);
	}

	internal override Vector2 Intrinsic()
	{
		var kids = Shown;
		if (kids.Count == 0) return Vector2.Zero;
		var (w, h, _, _) = Measure(kids);
		return new(w.Sum() + Const("h_separation", 4) * (w.Length - 1), h.Sum() + Const("v_separation", 4) * (h.Length - 1));
	}

	internal override void Sort()
	{
		var kids = Shown;
		if (kids.Count == 0) return;
		var (w, h, ew, eh) = Measure(kids);
		int hs = Const("h_separation", 4), vs = Const("v_separation", 4);
		w = Share(w, ew, Size.X - hs * (w.Length - 1));
		h = Share(h, eh, Size.Y - vs * (h.Length - 1));
		for (int i = 0; i < kids.Count; i++)
		{
			int c = i % w.Length, r = i / w.Length;
			Fit(kids[i], new(w.Take(c).Sum() + hs * c, h.Take(r).Sum() + vs * r), new(w[c], h[r]));
		}
	}
}

public partial class HFlowContainer : Container
{
	private float Flow(bool place)
	{
		int hs = Const("h_separation", 4), vs = Const("v_separation", 4);
		float x = 0, y = 0, line = 0;
		foreach (var c in Shown)
		{
			var m = c.MinSize();
			if (x > 0 && x + m.X > Size.X) { x = 0; y += line + vs; line = 0; }
			if (place) Fit(c, new(x, y), m);
			x += m.X + hs;
			line = Math.Max(line, m.Y);
		}
		return y + line;
	}

	internal override Vector2 Intrinsic() => new(Largest().X, Flow(false));
	internal override void Sort() => Flow(true);
}

public partial class CenterContainer : Container
{
	internal override Vector2 Intrinsic() => Largest();

	internal override void Sort()
	{
		foreach (var c in Shown)
		{
			var m = c.MinSize();
			Fit(c, new(MathF.Floor((Size.X - m.X) / 2), MathF.Floor((Size.Y - m.Y) / 2)), m);
		}
	}
}

public partial class MarginContainer : Container
{
	internal override (float L, float T, float R, float B) Margins => (Const("margin_left", 0), Const("margin_top", 0), Const("margin_right", 0), Const("margin_bottom", 0));
}

public partial class PanelContainer : Container
{
	public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; }

	internal override (float L, float T, float R, float B) Margins
	{
		get
		{
			var box = Box("panel");
			float Side(float margin, int border) => margin >= 0 ? margin : border;
			var flat = box as StyleBoxFlat;
			return box == null ? default : (Side(box.ContentMarginLeft, flat?.BorderWidthLeft ?? 0), Side(box.ContentMarginTop, flat?.BorderWidthTop ?? 0),
				Side(box.ContentMarginRight, flat?.BorderWidthRight ?? 0), Side(box.ContentMarginBottom, flat?.BorderWidthBottom ?? 0));
		}
	}
}

public partial class Panel : Control
{
}

public partial class VScrollBar : Range
{
}

public partial class ScrollContainer : Container
{
	public enum ScrollMode : long { Disabled = 0, Auto = 1 }

	/// <summary>
	/// Only a vertical bar exists here. Children always sit at x 0, so a horizontal scroll is never
	/// applied, unlike Godot, which also offsets children by its horizontal scroll value.
	/// </summary>
	private readonly VScrollBar bar = new() { Step = 1, MaxValue = 0 };

	public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
	public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
	public int ScrollVertical { get => (int)bar.Value; set => bar.Value = value; }

	public VScrollBar GetVScrollBar() => bar;

	internal override Vector2 Intrinsic()
	{
		var m = Largest();
		return new(HorizontalScrollMode == ScrollMode.Disabled ? m.X : 0, VerticalScrollMode == ScrollMode.Disabled ? m.Y : 0);
	}

	internal override void Sort()
	{
		foreach (var c in Shown)
		{
			Vector2 m = c.MinSize(), s = Size;
			if (HorizontalScrollMode != ScrollMode.Disabled && (c.SizeFlagsHorizontal & SizeFlags.Expand) == 0) s.X = m.X;
			if (VerticalScrollMode != ScrollMode.Disabled && (c.SizeFlagsVertical & SizeFlags.Expand) == 0) s.Y = m.Y;
			s = new(Math.Max(s.X, m.X), Math.Max(s.Y, m.Y));
			bar.MaxValue = Math.Max(0, s.Y - Size.Y);
			Fit(c, new(0, -ScrollVertical), s);
		}
	}
}

public partial class TabContainer : Container
{
	public delegate void TabChangedEventHandler(long tab);

	private int current = -1;

	public event TabChangedEventHandler TabChanged;

	public bool ClipTabs { get; set; }

	internal List<Control> Tabs => Kids.OfType<Control>().ToList();

	public int GetTabCount() => Tabs.Count;

	public int CurrentTab
	{
		get => current;
		set
		{
			var tabs = Tabs;
			if (value < 0 || value >= tabs.Count || value == current) return;
			current = value;
			for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == value;
			Emit(() => TabChanged?.Invoke(value));
		}
	}

	internal override void ChildAdded(Node node)
	{
		if (node is not Control c) return;
		if (current < 0) current = 0;
		else c.Visible = false;
	}

	/// <summary>
	/// The tab bar height here is a fixed line height plus 8, not a height taken from the theme's
	/// tab styles as in Godot.
	/// </summary>
	internal override (float L, float T, float R, float B) Margins => (0, LineHeight + 8, 0, 0);
}

public partial class SubViewportContainer : Container
{
	public bool Stretch { get; set; }

	internal override Vector2 Intrinsic()
		=> Stretch ? Vector2.Zero : Max(Kids.OfType<SubViewport>().Select(v => new Vector2(v.Size.X, v.Size.Y)));

	internal override void Sort()
	{
		if (Stretch) foreach (var v in Kids.OfType<SubViewport>()) v.Size = new((int)Size.X, (int)Size.Y);
	}
}

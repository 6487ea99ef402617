// The start here: does the engine's part for the game (root window, the autoloads of project.godot,
// frames) and stands for the user's screen, keyboard and mouse. Program.cs and the tests use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Godot;

namespace MirNext.Host;

/// <summary>
/// One running game. Engine state is global, so only one runs at a time; <see cref="Start"/> ends the
/// previous one.
/// </summary>
public sealed class Driver
{
	private static Driver? running;
	private readonly HashSet<Key> held = new();

	private Driver(SceneTree tree) { Tree = tree; }

	public SceneTree Tree { get; }
	public Window Root => Tree.Root;
	/// <summary>The start node (Main, the last autoload).</summary>
	public Node Main { get; private set; } = null!;
	public bool Quitting => Tree.QuitRequested;
	/// <summary>Exceptions the game's callbacks threw (Godot prints them and goes on).</summary>
	public IReadOnlyList<Exception> Errors => SceneTree.Errors;
	/// <summary>When set, each frame takes 1/60 s of real time (the interactive program).</summary>
	public bool RealTime { get; set; }

	/// <summary>Starts the game as Godot would: res:// is <paramref name="resRoot"/> (default: the folder
	/// holding project.godot, searched upward from the working folder), user:// is <paramref name="userRoot"/>
	/// (default: a new temporary folder).</summary>
	public static Driver Start(string? resRoot = null, string? userRoot = null)
	{
		running?.Stop();
		resRoot ??= FindRoot(Directory.GetCurrentDirectory());
		ProjectSettings.ResRoot = Path.GetFullPath(resRoot);
		ProjectSettings.UserRoot = userRoot ?? Directory.CreateTempSubdirectory("mirnext-user-").FullName;
		Directory.CreateDirectory(ProjectSettings.UserRoot);
		Input.Reset();
		Time.Frames = 0;
		SceneTree.DeleteQueue.Clear();
		SceneTree.Deferred.Clear();
		SceneTree.Errors.Clear();
		Popup.Open.Clear();
		var driver = running = new Driver(new SceneTree());
		foreach (var (name, type) in Autoloads(Path.Combine(resRoot, "project.godot")))
		{
			driver.Main = (Node)Activator.CreateInstance(type)!;
			driver.Main.Name = name;
			driver.Root.AddChild(driver.Main);
		}
		return driver;
	}

	/// <summary>The folder holding project.godot, searched upward from <paramref name="from"/>.</summary>
	public static string FindRoot(string from)
	{
		for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
			if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
		throw new InvalidOperationException("project.godot not found above " + from);
	}

	/// <summary>The [autoload] entries in order: node name and the class its script file names.</summary>
	private static IEnumerable<(string, Type)> Autoloads(string projectFile)
	{
		bool inside = false;
		foreach (string raw in File.ReadAllLines(projectFile))
		{
			string line = raw.Trim();
			if (line.StartsWith('[')) inside = line == "[autoload]";
			else if (inside && line.Contains('='))
			{
				string name = line[..line.IndexOf('=')], cls = Path.GetFileNameWithoutExtension(line[(line.IndexOf('=') + 1)..].Trim('"'));
				yield return (name, typeof(Driver).Assembly.GetTypes().First(t => t.Name == cls && t.IsSubclassOf(typeof(Node))));
			}
		}
	}

	/// <summary>Ends the game: every node leaves the tree and is freed.</summary>
	public void Stop()
	{
		foreach (Node n in Root.Kids.ToArray()) n.Free();
		if (running == this) running = null;
	}

	/// <summary>Runs <paramref name="n"/> frames (fewer if the game quits).</summary>
	public void Frames(int n)
	{
		for (int i = 0; i < n && !Quitting; i++)
		{
			var clock = RealTime ? System.Diagnostics.Stopwatch.StartNew() : null;
			Tree.Step();
			if (clock != null) Thread.Sleep(Math.Max(0, 16 - (int)clock.ElapsedMilliseconds));
		}
	}

	/// <summary>Runs frames until <paramref name="cond"/> holds, sleeping a little each frame so replies
	/// from the network arrive. False if it still fails after <paramref name="maxFrames"/>.</summary>
	public bool WaitUntil(Func<bool> cond, int maxFrames = 1500)
	{
		for (int i = 0; i < maxFrames && !Quitting; i++)
		{
			if (cond()) return Settle();
			Frames(1);
			Thread.Sleep(2);
		}
		return cond() && Settle();
	}

	// A few more frames, so replies already sent (the server's state is seen first) reach the game.
	private bool Settle()
	{
		for (int i = 0; i < 3; i++) { Thread.Sleep(5); Frames(1); }
		return true;
	}

	/// <summary>Runs one command line (see design.md "The start here"); returns what it prints.</summary>
	public string Command(string line)
	{
		var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (w.Length == 0) return "";
		string rest = line.Trim()[w[0].Length..].Trim();
		int Held() => Array.IndexOf(w, "hold") is int h and > 0 ? int.Parse(w[h + 1]) : 1;
		bool right = w.Length > 2 && w[^1] == "right";
		switch (w[0])
		{
			case "screen": return Screen();
			case "press": Press(right ? rest[..^5].TrimEnd() : rest, right); break;
			case "type": TypeWords(w[1..]); break;
			case "enter": Enter(); break;
			case "pick": Pick(rest); break;
			case "key": Key(w[1], w.Contains("ctrl"), w.Contains("shift"), w.Contains("alt")); break;
			case "hold": Hold(w[1]); break;
			case "release": Release(w[1]); break;
			case "click": Click(int.Parse(w[1]), int.Parse(w[2]), w.Contains("right"), w.Contains("double"), Held()); break;
			case "cell":
				var words = w[1..(Array.IndexOf(w, "hold") is int h and > 0 ? h : w.Length)].Where(s => s is not "right" and not "double").ToArray();
				ClickCell(string.Join(' ', words[..^1]), int.Parse(words[^1]), w.Contains("right"), w.Contains("double"), Held()); break;
			case "mapclick": ClickMap(int.Parse(w[1]), int.Parse(w[2]), w.Contains("right"), Held()); break;
			case "drag": Drag(string.Join(' ', w[1..^2]), float.Parse(w[^2]), float.Parse(w[^1])); break;
			case "mapdrag": ClickMap(int.Parse(w[1]), int.Parse(w[2]), drag: new(float.Parse(w[3]), float.Parse(w[4]))); break;
			case "mapwheel": WheelMap(int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3])); break;
			case "wait": Frames(int.Parse(w[1])); break;
			case "quit": Tree.Quit(); break;
			default: throw new ArgumentException("unknown command: " + w[0]);
		}
		return "";
	}

	/// <summary>Every visible node in tree order with its depth, as the screen shows them: shown, and not under
	/// an opaque full-screen rect drawn above it (a backdrop or curtain).</summary>
	private List<(Node Node, int Depth)> Visible()
	{
		var list = new List<(Node Node, int Depth, int Layer)>();
		Vector2 view = Root.GetVisibleRect().Size;
		var cover = (Layer: int.MinValue, Index: 0);
		void Walk(Node n, int depth, bool parentShown, int layer)
		{
			bool shown = n switch { CanvasItem c => parentShown && c.Visible, Window win => win.Shown, SubViewport => parentShown, _ => true };
			if (!shown) return;
			if (n is CanvasLayer l) layer = l.Layer;
			else if (n is Popup) layer = int.MaxValue;
			if (n is ColorRect { Material: null } r && r.Color.A >= 1 && r.Modulate.A >= 1 && r.GetGlobalTransformWithCanvas().Origin is var o
				&& o.X <= 0 && o.Y <= 0 && o.X + r.Size.X >= view.X && o.Y + r.Size.Y >= view.Y && (layer, list.Count).CompareTo(cover) > 0)
				cover = (layer, list.Count);
			list.Add((n, depth, layer));
			foreach (Node k in n.Kids) Walk(k, depth + 1, shown, layer);
		}
		Walk(Root, 0, true, 0);
		return list.Where((v, i) => (v.Layer, i).CompareTo(cover) >= 0).Select(v => (v.Node, v.Depth)).ToList();
	}

	/// <summary>Every visible text on screen, in tree order, indented by depth.</summary>
	public string Screen()
	{
		var sb = new StringBuilder();
		foreach (var (n, depth) in Visible())
			foreach (string text in Shows(n))
				foreach (string line in text.Split('\n'))
					sb.Append(' ', depth).AppendLine(line);
		return sb.ToString();
	}

	private static IEnumerable<string> Shows(Node n)
	{
		string Off(BaseButton b) => b.Disabled ? " (disabled)" : b.ToggleMode && b.ButtonPressed && b is not CheckBox and not CheckButton ? " (on)" : "";
		var own = n switch
		{
			CheckBox or CheckButton => new[] { $"[{(((Button)n).ButtonPressed ? "x" : " ")}] {((Button)n).Text}{Off((Button)n)}" },
			OptionButton o => new[] { $"[{o.Text} v]{Off(o)} ({string.Join(" / ", o.Items.Take(10).Select(i => i.Text))}{(o.Items.Count > 10 ? " / …" : "")})" },
			Button b when b.Text.Length > 0 || b.TooltipText.Length > 0 => new[] { $"[{(b.Text.Length > 0 ? b.Text : "(" + b.TooltipText + ")")}]{Off(b)}" },
			Label l when l.Text.Length > 0 => new[] { l.Text },
			LineEdit e => new[] { $"{{{e.PlaceholderText}|{(e.Secret ? new string('*', e.Text.Length) : e.Text)}}}" },
			RichTextLabel r when r.Plain.Length > 0 => new[] { r.Plain.TrimEnd('\n') },
			ItemList i => i.Items.Select((t, k) => (i.IsSelected(k) ? "* " : "- ") + t).ToArray(),
			PopupMenu m => m.Items.Select((t, k) => (t.Check ? m.Checked.Contains(k) ? "[x] " : "[ ] " : "- ") + t.Text).ToArray(),
			TabContainer t => new[] { "Tabs: " + string.Join(" | ", t.Tabs.Select((c, k) => k == t.CurrentTab ? $"<{c.Name}>" : c.Name.ToString())) },
			ProgressBar p when p.ShowPercentage => new[] { $"{(p.MaxValue > p.MinValue ? (p.Value - p.MinValue) * 100 / (p.MaxValue - p.MinValue) : 0):0}%" },
			SpinBox s => new[] { s.Value.ToString() },
			_ => Array.Empty<string>(),
		};
		return n is CanvasItem { Drawn: { } drawn } ? own.Concat(drawn.Distinct()) : own;
	}

	/// <summary>The texts that name a control for press/type: what it shows, its placeholder or tooltip.</summary>
	private static IEnumerable<string> Names(Node n) => (n switch
	{
		Button b => new[] { b.Text, b.TooltipText },
		Label l => new[] { l.Text, l.TooltipText },
		LineEdit e => new[] { e.PlaceholderText, e.Text },
		RichTextLabel r => new[] { r.Plain.Trim() },
		Control c => new[] { c.TooltipText },
		_ => Array.Empty<string>(),
	}).Concat(n is CanvasItem { Drawn: { } d } ? d : Enumerable.Empty<string>()).Where(s => s.Length > 0);

	/// <summary>The topmost visible <typeparamref name="T"/> named <paramref name="text"/>: exact first, then (unless
	/// <paramref name="exact"/>) one containing it.</summary>
	private T? Find<T>(string text, Func<T, IEnumerable<string>> names, bool exact = false) where T : class
	{
		var nodes = Visible().Select(v => v.Node).OfType<T>().Reverse().ToList();
		return nodes.FirstOrDefault(n => names(n).Any(s => s == text))
			?? (exact ? null : nodes.FirstOrDefault(n => names(n).Any(s => s.Contains(text, StringComparison.OrdinalIgnoreCase))));
	}

	private static IEnumerable<string> Titles(TabContainer t) => t.Tabs.Select(c => c.Name.ToString());

	private static IEnumerable<string> Shown(Control c) => c is LineEdit ? Array.Empty<string>() : Names(c);

	/// <summary>Presses what shows <paramref name="text"/>: a tab of that title not yet shown, else a button or checkbox
	/// (or one with that tooltip), else a text or picture; then one whose name holds the text: a button, a tab, a text.
	/// <paramref name="right"/> clicks with the right button.</summary>
	public void Press(string text, bool right = false)
	{
		var tabs = Find<TabContainer>(text, Titles);
		int tab = tabs == null ? -1 : Index(Titles(tabs).ToList(), text);
		bool freshTab = tab >= 0 && Titles(tabs!).ElementAt(tab) == text && tab != tabs!.CurrentTab;
		if (!freshTab && (Find<BaseButton>(text, Names, true) ?? Find<Control>(text, Shown, true) ?? (Control?)Find<BaseButton>(text, Names)) is { } c) { ClickOn(c, right); return; }
		if (tabs != null)
		{
			tabs.CurrentTab = tab;
			Frames(1);
			return;
		}
		ClickOn(Find<Control>(text, Shown) ?? throw new InvalidOperationException($"nothing visible shows '{text}'"), right);
	}

	/// <summary>Clicks a control that shows no text (a bag cell, a worn slot): with the right button, or twice (a double click).</summary>
	public void Press(Control c, bool right = false, bool twice = false) => ClickOn(c, right, twice);

	/// <summary>Rests the pointer on a control's centre, as for its tooltip card, or on a world node's origin (a drop's picture).</summary>
	public void Hover(CanvasItem n)
	{
		Root.Forced = n as Control;
		MoveMouse(n is Control c ? c.GetGlobalTransformWithCanvas() * (c.Size / 2) : n.GetGlobalTransformWithCanvas().Origin);
		Frames(1);
	}

	/// <summary>Types <paramref name="text"/> into the visible field whose placeholder or text is <paramref name="field"/>
	/// (a spin box's or slider's text is its value).</summary>
	public void Type(string field, string text)
	{
		var target = FindField(field) ?? throw new InvalidOperationException($"no visible field '{field}'");
		ClickOn(target);
		if (target is LineEdit edit) edit.Type(text);
		else ((Godot.Range)target).Value = double.Parse(text);
		Frames(1);
	}

	private Control? FindField(string field) => Visible().Select(v => v.Node).OfType<Control>().Reverse().FirstOrDefault(c =>
		c is LineEdit && Names(c).Any(s => s.Equals(field, StringComparison.OrdinalIgnoreCase)) || c is SpinBox or HSlider && ((Godot.Range)c).Value.ToString() == field);

	// "type Account name alice": the field is the longest run of leading words that names a visible field.
	private void TypeWords(string[] words)
	{
		for (int k = words.Length; k > 0; k--)
			if (FindField(string.Join(' ', words[..k])) != null) { Type(string.Join(' ', words[..k]), string.Join(' ', words[k..])); return; }
		throw new InvalidOperationException($"no visible field '{string.Join(' ', words)}'");
	}

	/// <summary>Submits the focused field (the Enter key).</summary>
	public void Enter() => Key("Enter");

	/// <summary>Picks the entry <paramref name="text"/> in a visible menu, option button or item list; with <paramref name="after"/>,
	/// in the first one after the visible text so named (the picker beside a label).</summary>
	public void Pick(string text, string? after = null)
	{
		var n = (after == null ? Find<Node>(text, Entries)
			: Visible().Select(v => v.Node).SkipWhile(v => !Names(v).Contains(after)).FirstOrDefault(v => Index(Entries(v), text) >= 0))
			?? throw new InvalidOperationException($"no visible entry '{text}'");
		int i = Index(Entries(n), text);
		if (n is PopupMenu pm) pm.Pick(i);
		else if (n is OptionButton ob) ob.Pick(i);
		else ((ItemList)n).Pick(i);
		Frames(1);
	}

	private static List<string> Entries(Node n) => n switch
	{
		PopupMenu m => m.Items.ConvertAll(t => t.Text),
		OptionButton o => o.Items.ConvertAll(t => t.Text),
		ItemList l => l.Items,
		_ => new(),
	};

	/// <summary>The index of <paramref name="t"/> in <paramref name="n"/>: exact first, then one containing it.</summary>
	private static int Index(List<string> n, string t) => n.IndexOf(t) is int i and >= 0 ? i : n.FindIndex(s => s.Contains(t, StringComparison.OrdinalIgnoreCase));

	/// <summary>Presses and releases a key (a Godot Key name; a digit means Key0-Key9) with modifiers held.</summary>
	public void Key(string name, bool ctrl = false, bool shift = false, bool alt = false)
	{
		var key = ParseKey(name);
		var mods = new[] { (ctrl, Godot.Key.Ctrl), (shift, Godot.Key.Shift), (alt, Godot.Key.Alt) }.Where(m => m.Item1).Select(m => m.Item2).ToList();
		foreach (var m in mods) SendKey(m, true);
		SendKey(key, true);
		Frames(1);
		SendKey(key, false);
		foreach (var m in Enumerable.Reverse(mods)) SendKey(m, false);
		Frames(1);
	}

	public void Hold(string name) { SendKey(ParseKey(name), true); Frames(1); }
	public void Release(string name) { SendKey(ParseKey(name), false); Frames(1); }

	private static Key ParseKey(string name)
	{
		if (name.Length == 1 && char.IsDigit(name[0])) name = "Key" + name;
		return !int.TryParse(name, out _) && Enum.TryParse(name, true, out Key k) ? k : throw new ArgumentException($"unknown key '{name}'");
	}

	private void SendKey(Key key, bool pressed)
	{
		if (pressed) held.Add(key);
		else held.Remove(key);
		Root.Pending.Add(Mods(new InputEventKey { Keycode = key, Pressed = pressed }));
	}

	private T Mods<T>(T e) where T : InputEventWithModifiers
	{
		e.CtrlPressed = held.Contains(Godot.Key.Ctrl);
		e.ShiftPressed = held.Contains(Godot.Key.Shift);
		e.AltPressed = held.Contains(Godot.Key.Alt);
		return e;
	}

	private void MoveMouse(Vector2 to) => Root.Pending.Add(Mods(new InputEventMouseMotion { Position = to, Relative = to - Input.MousePosition }));

	private void Button(Vector2 at, MouseButton button, bool pressed, bool twice = false)
		=> Root.Pending.Add(Mods(new InputEventMouseButton { Position = at, ButtonIndex = button, Pressed = pressed, DoubleClick = twice }));

	/// <summary>Drags the visible text or control so named (a window's title, a grip) by <paramref name="dx"/>, <paramref name="dy"/>.</summary>
	public void Drag(string text, float dx, float dy)
		=> ClickOn(Find<Control>(text, Names) ?? throw new InvalidOperationException($"nothing visible shows '{text}'"), drag: new(dx, dy));

	/// <summary>A click in the middle of <paramref name="c"/>, taken by it (or the control under it when it ignores the mouse);
	/// <paramref name="twice"/> makes it a double click; the button stays down <paramref name="hold"/> frames; with
	/// <paramref name="drag"/>, the pointer moves that far with the button held; <paramref name="point"/> is another place in it.</summary>
	private void ClickOn(Control c, bool right = false, bool twice = false, Vector2 drag = default, Vector2? point = null, int hold = 0)
	{
		Control target = c;
		while (target.MouseFilter == Control.MouseFilterEnum.Ignore && target.GetParent() is Control p) target = p;
		Root.Forced = target;
		Vector2 at = point ?? c.GetGlobalTransformWithCanvas() * (c.Size / 2);
		MoveMouse(at);
		var button = right ? MouseButton.Right : MouseButton.Left;
		for (int i = 0; i < (twice ? 2 : 1); i++)
		{
			Button(at, button, true, i == 1);
			Frames(hold);
			if (drag != default)
			{
				Frames(1);
				MoveMouse(at += drag);
				Frames(1);
			}
			Button(at, button, false);
		}
		Frames(1);
	}

	/// <summary>Clicks the world cell <paramref name="x"/>,<paramref name="y"/>: the pointer goes where the camera shows
	/// that cell, the button goes down for <paramref name="hold"/> frames and comes up.</summary>
	public void Click(int x, int y, bool right = false, bool twice = false, int hold = 1)
	{
		var map = SceneTree.TreeOrder(Main).OfType<MapView>().First();
		Vector2 corner = map.CellToWorld(x, y), at = default;
		// On a map drawn from a map file that is the cell's corner (the point above and left of it is another cell):
		// the pointer goes to its middle, where a body or a pile is drawn.
		if (map.WorldToCell(corner - Vector2.One) != new Vector2I(x, y)) corner = (corner + map.CellToWorld(x + 1, y + 1)) / 2;
		foreach (var nudge in new Vector2[] { new(0, 0), new(1, 1), new(4, 4), new(12, 8), new(24, 16) })
		{
			at = map.GetGlobalTransformWithCanvas() * (corner + nudge);
			if (map.WorldToCell(map.ToLocal(Xf.Inv(map.CanvasXf()) * at)) == new Vector2I(x, y)) break;
		}
		Root.Forced = null;
		MoveMouse(at);
		var button = right ? MouseButton.Right : MouseButton.Left;
		for (int i = 0; i < (twice ? 2 : 1); i++)
		{
			Button(at, button, true, i == 1);
			Frames(hold);
			Button(at, button, false);
			Frames(1);
		}
	}

	/// <summary>Clicks cell <paramref name="n"/> (from 0, row by row) of the grids of cells in the visible window titled
	/// <paramref name="title"/>, in the order they show (a bag cell, a storage cell, which show no text), as <see cref="Click"/> does.</summary>
	public void ClickCell(string title, int n, bool right = false, bool twice = false, int hold = 1)
	{
		var shown = Visible().Select(v => v.Node).ToList();
		var window = shown.OfType<UiWindow>().LastOrDefault(u => SceneTree.TreeOrder(u).OfType<Label>().FirstOrDefault()?.Text == title)
			?? throw new InvalidOperationException($"no visible window '{title}'");
		var inside = SceneTree.TreeOrder(window).ToHashSet();
		var cells = shown.OfType<Button>().Where(b => b.GetParent() is GridContainer && inside.Contains(b)).ToList();
		ClickOn(n < cells.Count ? cells[n] : throw new InvalidOperationException($"'{title}' shows {cells.Count} cells"), right, twice, hold: hold);
	}

	/// <summary>Clicks cell <paramref name="x"/>,<paramref name="y"/> on the chart of the open map window, once it has
	/// been laid out: the button stays down <paramref name="hold"/> frames, or the pointer moves <paramref name="drag"/> with it down.</summary>
	public void ClickMap(int x, int y, bool right = false, int hold = 0, Vector2 drag = default)
		=> ClickOn(Chart(x, y, out Vector2 at), right, drag: drag, point: at, hold: hold);

	/// <summary>Turns the wheel <paramref name="notches"/> times (up when positive, down when negative) with the pointer on
	/// cell <paramref name="x"/>,<paramref name="y"/> of the open map window's chart: a press and release each, as Godot sends.</summary>
	public void WheelMap(int x, int y, int notches)
	{
		Root.Forced = Chart(x, y, out Vector2 at);
		MoveMouse(at);
		var wheel = notches > 0 ? MouseButton.WheelUp : MouseButton.WheelDown;
		for (int i = 0; i < Math.Abs(notches); i++)
		{
			Button(at, wheel, true);
			Button(at, wheel, false);
			Frames(1);
		}
	}

	// The open map window's chart, laid out, and where cell x,y shows on it.
	private MapMarks Chart(int x, int y, out Vector2 at)
	{
		Frames(2);
		var marks = Visible().Select(v => v.Node).OfType<MapMarks>().First();
		marks.View(out float ox, out float oy, out float w, out float h);
		at = marks.GetGlobalTransformWithCanvas() * new Vector2(ox + (x + 0.5f) * w / marks.MapW, oy + (y + 0.5f) * h / marks.MapH);
		return marks;
	}
}

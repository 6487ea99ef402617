// Stand-in for the Godot engine: the scene tree and its frame (input, process, deferred calls,
// freeing, timers, tweens, layout, drawing), Timer, SceneTreeTimer, Tween and Callable.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;
#nullable disable

public partial class MainLoop : GodotObject
{
}

public partial class SceneTree : MainLoop
{
	/// <summary>
	/// Every frame advances by this fixed 1/60 s here, whereas Godot passes the measured frame
	/// time.
	/// </summary>
	internal const double Delta = 1.0 / 60;
	internal static SceneTree Current;
	internal static readonly List<Node> DeleteQueue = new();
	internal static readonly List<Action> Deferred = new();
	internal static readonly List<Exception> Errors = new();
	private readonly List<SceneTreeTimer> timers = new();
	internal readonly List<Tween> Tweens = new();
	internal bool QuitRequested;
	internal int ExitCode;

	public Window Root { get; } = new() { Name = "root" };

	internal SceneTree()
	{
		Current = this;
		Root.Enter();
	}

	/// <summary>
	/// The three flags are ignored in this stub. Godot honours them, so a timer with processAlways
	/// false stops while the tree is paused.
	/// </summary>
	public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
	{
		var timer = new SceneTreeTimer { Left = timeSec };
		timers.Add(timer);
		return timer;
	}

	public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; }

	/// <summary>Runs a script callback; an exception is printed and the game goes on, as in Godot.</summary>
	internal static void Guard(Action call)
	{
		try { call(); }
		catch (Exception e) { Errors.Add(e); Console.Error.WriteLine("ERROR: " + e); }
	}

	internal static List<Node> TreeOrder(Node from, List<Node> into = null)
	{
		into ??= new();
		into.Add(from);
		foreach (Node c in from.Kids) TreeOrder(c, into);
		return into;
	}

	/// <summary>One frame, in Godot's order.</summary>
	internal void Step()
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		Time.Frames++;
		Root.FlushInput();
		foreach (Node n in TreeOrder(Root))
		{
			if (!n.InTree) continue;
			if (n is Timer t) t.Step(Delta);
			// Only _Process is called here; Godot also calls _PhysicsProcess on each physics tick.
			if (Node.Overrides(n.GetType(), "_Process")) Guard(() => n._Process(Delta));
		}
		FlushDeferred();
		foreach (var t in timers.ToArray())
			if ((t.Left -= Delta) <= 0) { timers.Remove(t); Guard(() => t.Fire()); }
		foreach (var tw in Tweens.ToArray()) if (!tw.Step(Delta)) Tweens.Remove(tw);
		FlushDeferred();
		while (DeleteQueue.Count > 0)
		{
			var batch = DeleteQueue.ToArray();
			DeleteQueue.Clear();
			foreach (Node n in batch) n.Free();
		}
		Control.LayoutAll(Root);
		Root.UpdateHover();
		CanvasItem.RedrawAll();
		Performance.ProcessTime = clock.Elapsed.TotalSeconds;
	}

	private static void FlushDeferred()
	{
		for (int round = 0; round < 100 && Deferred.Count > 0; round++)
		{
			var batch = Deferred.ToArray();
			Deferred.Clear();
			foreach (var call in batch) Guard(call);
		}
	}
}

public partial class SceneTreeTimer : RefCounted
{
	internal double Left;

	public event Action Timeout;

	internal void Fire() => Timeout?.Invoke();
}

public partial class Timer : Node
{
	private double left;
	private bool running;

	public double WaitTime { get; set; } = 1;
	public bool Autostart { get; set; }

	public event Action Timeout;

	public void Start(double timeSec = -1)
	{
		if (timeSec > 0) WaitTime = timeSec;
		left = WaitTime;
		running = true;
	}

	public void Stop() => running = false;

	internal override void ReadyHook() { if (Autostart) Start(); }

	internal void Step(double delta)
	{
		if (!running || (left -= delta) > 0) return;
		left += WaitTime;
		Emit(() => Timeout?.Invoke());
	}
}

public readonly struct Callable
{
	private readonly Action action;

	private Callable(Action action) { this.action = action; }

	public static Callable From(Action action) => new(action);

	/// <summary>Runs at the end of the frame.</summary>
	public void CallDeferred(params Variant[] args) => SceneTree.Deferred.Add(action);

	internal void Call() => action?.Invoke();
}

public partial class Tween : RefCounted
{
	internal Node Bound;
	private readonly List<List<Tweener>> steps = new();
	private bool parallel, chained, killed;
	private int at;
	private double time;

	public Tween SetParallel(bool parallel = true) { this.parallel = parallel; return this; }
	public Tween Chain() { chained = true; return this; }
	public void Kill() => killed = true;

	public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
		=> Add(new PropertyTweener { Target = @object, Property = property.ToString(), Final = finalVal, Duration = duration });

	public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener { Callback = callback });

	private T Add<T>(T tweener) where T : Tweener
	{
		if (steps.Count == 0 || !parallel || chained) steps.Add(new());
		chained = false;
		steps[^1].Add(tweener);
		return tweener;
	}

	/// <summary>Advances the tween; false once it is over. Only final values are applied.</summary>
	internal bool Step(double delta)
	{
		if (killed || Bound is { Freed: true }) return false;
		if (Bound is { InTree: false }) return true;
		time += delta;
		for (; at < steps.Count; at++)
		{
			foreach (var tw in steps[at]) if (!tw.Done && time >= tw.Duration) { tw.Done = true; SceneTree.Guard(tw.Apply); }
			if (steps[at].Any(tw => !tw.Done)) return true;
			time -= steps[at].Max(tw => tw.Duration);
		}
		return false;
	}
}

public partial class Tweener : RefCounted
{
	internal double Duration;
	internal bool Done;

	internal virtual void Apply() { }
}

public partial class PropertyTweener : Tweener
{
	internal GodotObject Target;
	internal string Property;
	internal Variant Final;

	internal override void Apply()
	{
		if (!IsInstanceValid(Target)) return;
		// A sub-property path such as "position:x", which Godot tweens, matches no C# property
		// here, so the tweener does nothing.
		string pascal = string.Concat(Property.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
		Target.GetType().GetProperty(pascal)?.SetValue(Target, Final.Obj);
	}
}

public partial class CallbackTweener : Tweener
{
	internal Callable Callback;

	internal override void Apply() => Callback.Call();
}

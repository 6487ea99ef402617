/*
 * Turns cast results into on-screen spell effects on the map. Play and PlayImpact open a batch
 * whose timer frees plain glow, rope, particle and label nodes together. Frame-animated clips from
 * the magic libraries become LiveFx records instead, which _Process advances each frame and frees
 * when their life ends. Seat reparents every node under the map's sort node and derives its draw
 * depth from the row under its feet. Missiles re-aim each frame at the actor they chase, stop at
 * walls by walking the line over walkable cells, and spawn their impact clip on arrival. Bind must
 * run before any Play call.
 */
using Godot;
using MirNext.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MirNext;

public partial class VfxPlayer : Node2D
{
	/// <summary>
	/// Frame-animated effects advanced by _Process; each entry's sprite is freed when Advance
	/// reports it finished, not by a batch timer.
	/// </summary>
	private readonly List<LiveFx> live = new();
	/// <summary>
	/// Opened magic libraries keyed by library id, filled lazily by Library.
	/// </summary>
	private readonly Dictionary<int, MirLib> libs = new();
	private MapView map;
	private Shader coreShader;
	private Shader splitShader;
	private Texture2D soft;
	private CanvasItemMaterial additive;

	/// <summary>
	/// Cell steps for the eight directions, index 0 pointing up (negative y) and turning clockwise;
	/// callers mask directions with &amp; 7 so any int picks a valid entry.
	/// </summary>
	private static readonly (int, int)[] Deltas =
	{
		(0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1)
	};

	/// <summary>
	/// Must run before the entry points: until map is set they return early, and until world is set
	/// Seat leaves nodes unparented.
	/// </summary>
	public void Bind(MapView view)
	{
		map = view;
		world = view.Sort;
		soft = GD.Load<Texture2D>("res://assets/soft.png");
		coreShader = GD.Load<Shader>("res://Shaders/spell_core.gdshader");
		splitShader = GD.Load<Shader>("res://Shaders/spell_split.gdshader");
		// One shared additive material reused by sprites, ropes and particles that need no
		// per-node shader parameters.
		additive = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
	}

	/// <summary>
	/// Node every seated effect is parented to; set only by Bind.
	/// </summary>
	private Node2D world;

	// Seat a spell node between floor and actors by its foot row
	private void Seat(CanvasItem node, Vector2 feet, int lift)
	{
		if (world == null || node == null) return;
		// Nodes already under world are left where they are, so calling Seat every frame from
		// Advance only updates the depth.
		if (node.GetParent() != world)
		{
			node.GetParent()?.RemoveChild(node);
			world.AddChild(node);
		}
		// Lift 0 or below maps to layer 5, 1 or 2 to layer 13, and 3 or more to layer 15; the row
		// is the floor of feet.Y over the cell height.
		int layer = lift <= 0 ? 5 : lift >= 3 ? 15 : 13;
		node.ZIndex = MirMap.DepthAt(Mathf.FloorToInt(feet.Y / MirMap.CellH), layer);
	}

	// Register a transient effect node with the current batch so it is freed with it
	private void Hold(Node node)
	{
		// Outside a batch (batch is null) the node is not registered and nothing here schedules
		// its release.
		batch?.Add(node);
	}

	// Nodes from one effect share a clock so they all leave together
	private List<Node> batch;

	private void BeginBatch(float life)
	{
		// The list is captured in a local so the timer frees exactly this batch's nodes even after
		// batch is cleared or replaced by a later call.
		var nodes = batch = new List<Node>();
		// The life is floored at 0.2 s, so a 0.1 s request still waits 0.2 s before freeing.
		var timer = GetTree().CreateTimer(Math.Max(0.2f, life), true, false, false);
		timer.Timeout += () =>
		{
			// Nodes already freed elsewhere are skipped by the validity check.
			foreach (var node in nodes)
				if (GodotObject.IsInstanceValid(node)) node.QueueFree();
		};
	}

	// One cast, fully described before it starts; AimActor resolves the struck actor and
	// stacked overlays play on top of the shape
	public void Play(CastResult result, ActorView caster = null, Func<ulong, ActorView> find = null, Func<int, int, ActorView> atCell = null)
	{
		if (map == null) return;
		var art = SpellFx.Resolve(result);
		// Null Kernel or Vfx strings count as empty, so neither flag is set for them.
		bool melee = (result.Kernel ?? "").StartsWith("melee");
		bool customVfx = (result.Vfx ?? "").StartsWith("lib:");
		var aim = AimActor(result, find);
		// Fallback: the actor standing on the target cell when no damaging hit resolved one.
		if (aim == null && atCell != null) aim = atCell(result.TargetX, result.TargetY);
		if (result.SpellId is 38 or 42 or 46 or 49) aim = null; // these spells ignore the struck actor
		// Ground zones keep their batch 1.2 s, auras 0.8 s, everything else 0.5 s; only
		// timer-freed nodes use this, while LiveFx clips keep their own life.
		BeginBatch(result.Vfx == "ground_persist" ? 1.2f : result.Vfx == "aura" ? 0.8f : 0.5f);
		if (art != null) PlayArt(art, result, caster, aim);
		// Stacked overlays play in the same batch
		if (result.Overlays != null)
			foreach (int overlay in result.Overlays)
				if (SpellFx.TryGet(overlay, out var extra)) PlayArt(extra, result, caster, aim);
		// Computed even for art spells because Chain uses it.
		var color = ElementColor(result.Element);
		// Named spells bring their own body effect; the vfx verb/element are shape only
		if (art == null && !melee && !customVfx) switch (result.Vfx)
		{
			// An arrow uses a fixed tan colour; other projectiles take the element colour.
			case "arrow":
			case "projectile":
				Projectile(result.Vfx == "arrow" ? new Color(0.85f, 0.78f, 0.55f) : color, result.OriginX, result.OriginY, result.TargetX, result.TargetY);
				break;
			case "melee_arc":
				Arc(color, result.OriginX, result.OriginY, result.Direction);
				break;
			case "ground_burst":
				Burst(color, result.TargetX, result.TargetY, 1.35f, ground: true);
				break;
			case "ground_persist":
				Persist(color, result);
				break;
			case "stream":
				Stream(color, result.OriginX, result.OriginY, result.Direction);
				break;
			case "nova":
				Nova(color, result.OriginX, result.OriginY);
				break;
			case "aura":
				// Aura: a single glow at the origin cell, seated at floor level.
				var glow = Core(color, 0.9f);
				var origin = map.CellToWorld(result.OriginX, result.OriginY);
				glow.Position = origin;
				Seat(glow, origin, 0);
				Hold(glow);
				break;
		}
		// Chains still decorate art spells
		Chain(color, result);
		// Art spells already play their impact clip on each bomb cell in PlayArt, so the plain
		// rings draw only for casts without art.
		if (art == null) Bombs(color, result);
		Ignite(result);
		DamageNumbers(result);
		// Clearing the batch ends registration; nodes held after this point belong to no timer.
		batch = null;
	}

	private void PlayArt(SpellVisual art, CastResult result, ActorView caster, ActorView aim)
	{
		// Missiles and impacts aim at the struck actor's live position when there is one, else at
		// the target cell's world point.
		var from = map.CellToWorld(result.OriginX, result.OriginY);
		var to = aim != null && GodotObject.IsInstanceValid(aim) ? aim.Position : map.CellToWorld(result.TargetX, result.TargetY);
		var host = caster != null && GodotObject.IsInstanceValid(caster) ? caster : null;
		bool grounded = OnGround(result);
		// posted marks casts whose body leaves the caster (missile, stream or on-target impact);
		// for them the cast clip is never sent behind the caster.
		bool posted = (art.Missile != null || art.Stream != null) || (art.Impact != null && art.ImpactOnTarget);
		string kernel = result.Kernel ?? "";
		// Buffs, stances and auras stand on the caster and are not sent behind either.
		bool standing = kernel.StartsWith("buff") || kernel == "stance" || result.Vfx == "aura";
		// Ring spells bracket the caster; the others never sink behind it
		bool splitRing = result.SpellId is 42 or 49;
		bool keepInFront = result.SpellId is 38 or 46;
		// Cast clips follow the caster when one is given, so they move with it; without one they
		// stay at the origin cell.
		if (art.Cast != null && splitRing) SpawnRing(art.Cast, host?.Position ?? from, result.Direction, host);
		else if (art.Cast != null) SpawnClip(art.Cast, host?.Position ?? from, result.Direction, host,
			behind: !posted && grounded && !standing && !keepInFront, hold: 0f, delay: 0f);
		// Walls, volleys and thrown lines travel cell by cell; the art carries the count
		if (art.Stream != null && art.StreamCells > 0)
		{
			// Each stream cell gets its own delay of 0.5 s plus 0.05 s per step, so cell 3 appears
			// at 0.65 s and the line rolls outward.
			var (dx, dy) = Deltas[result.Direction & 7];
			for (int i = 1; i <= art.StreamCells; i++)
				SpawnClip(art.Stream, map.CellToWorld(result.OriginX + dx * i, result.OriginY + dy * i),
					0, null, 0.5f + i * 0.05f, behind: true, hold: 0f);
		}
		// A missile carries its own impact, spawned on arrival in Advance; a static impact is
		// skipped when the cast lists zone cells.
		if (art.Missile != null) SpawnMissile(art, result, from, to, aim);
		else if (art.Impact != null && result.Zone.Count == 0)
			SpawnClip(art.Impact, to, 0, art.ImpactOnTarget ? aim : null,
				delay: SpellFx.StrikeDelay(result), behind: !keepInFront && !art.ImpactOnTarget, hold: 0f);
		// Conjured zones repeat the art on every cell
		if (result.Vfx == "ground_persist")
		{
			// Zone cells reuse the impact clip, or the cast clip when there is none, and hold 6 s
			// so the base stays up past a short clip.
			var impact = art.Impact ?? art.Cast;
			if (impact != null)
				foreach (var cell in result.Zone)
					SpawnClip(impact, map.CellToWorld(cell.X, cell.Y), 0, null, 0.15f, behind: true, hold: 6f);
		}
		// Without an impact clip, bomb cells get nothing from the art.
		if (art.Impact == null) return;
		foreach (var cell in result.Bomb)
			SpawnClip(art.Impact, map.CellToWorld(cell.X, cell.Y), 0, null, SpellFx.StrikeDelay(result), behind: false, hold: 0f);
	}

	// Where single-target strikes land: the first entry that dealt damage, not the caster
	private static ActorView AimActor(CastResult result, Func<ulong, ActorView> find)
	{
		if (result == null || find == null) return null;
		foreach (var hit in result.Hits)
		{
			// Misses (amount 0 or less), entries with no target and hits on the caster are
			// skipped; the first remaining actor still alive in the scene wins.
			if (hit.Amount <= 0 || hit.TargetId == 0 || hit.TargetId == result.CasterId) continue;
			var actor = find(hit.TargetId);
			if (actor != null && GodotObject.IsInstanceValid(actor)) return actor;
		}
		return null;
	}

	// Ground placements read below mobs; airborne art posts over them
	private static bool OnGround(CastResult result) => result != null &&
		(result.Vfx is "ground_persist" or "ground_burst" or "aura" ||
		 result.Kernel is "ground_persist" or "ground_burst" or "stance" || (result.Kernel ?? "").StartsWith("buff"));

	/// <summary>
	/// Exposes the same strike delay PlayArt uses when timing impacts.
	/// </summary>
	public float StrikeDelay(CastResult result) => SpellFx.StrikeDelay(result);

	private void SpawnMissile(SpellVisual art, CastResult result, Vector2 from, Vector2 to, ActorView aim)
	{
		var clip = art.Missile;
		// A library that cannot be opened drops the missile entirely, including its impact.
		var lib = Library(clip.Lib);
		if (lib == null) return;
		// Timeline: hidden for the 0.5 s Delay, flying for travel seconds, then 0.05 s more; with
		// travel 0.4 the life is 0.95 s and the impact spawns once t/travel reaches 1 at age 0.9.
		float travel = SpellFx.Travel(result);
		var fx = new LiveFx
		{
			Sprite = new Sprite2D { Centered = false, Material = additive, Visible = false },
			Lib = lib, Start = clip.Start, Count = Math.Max(1, clip.Count), Skip = clip.Skip,
			Sixteen = true,
			Dir = Dir16(result.OriginX, result.OriginY, result.TargetX, result.TargetY),
			FrameSec = 0.03f,
			Delay = 0.5f, Travel = travel,
			Life = 0.5f + travel + 0.05f,
			Moving = true, From = from, To = to,
			FromX = result.OriginX, FromY = result.OriginY,
			AimX = result.TargetX, AimY = result.TargetY, Chase = aim,
			Impact = art.Impact, StopOnWall = true, Behind = false
		};
		// Seated at the origin with lift 2; Advance reseats it every frame as it moves.
		Seat(fx.Sprite, from, 2);
		live.Add(fx);
	}

	// Two halves of an orbit bracket the caster so the body shows between the arcs
	private void SpawnRing(MagicClip clip, Vector2 at, int direction, ActorView follow)
	{
		// Without the split shader the ring falls back to one whole clip drawn in front.
		if (splitShader == null)
		{
			SpawnClip(clip, at, direction, follow, 0f, behind: false, hold: 0f);
			return;
		}
		// Back half (front = 0) sits behind the caster and front half (front = 1) over it; both
		// share timing so they stay in step.
		SpawnClip(clip, at, direction, follow, 0f, behind: true, hold: 0f, split: 1);
		SpawnClip(clip, at, direction, follow, 0f, behind: false, hold: 0f, split: 2);
	}

	private void SpawnClip(MagicClip clip, Vector2 at, int direction, ActorView follow,
		float delay, bool behind, float hold = 0f, int split = 0)
	{
		if (clip == null) return;
		var lib = Library(clip.Lib);
		// A clip with no frames, or whose library cannot be opened, spawns nothing.
		if (lib == null || clip.Count < 1) return;
		int start = clip.Start;
		// Clips with a DirStep lay out one block per direction; for example, direction 3 with
		// DirStep 10 starts 30 frames later.
		if (clip.DirStep != 0) start += (direction & 7) * clip.DirStep;
		// clipSeconds is LengthMs in seconds, floored at 0.05; life takes hold instead when hold
		// is longer, and Steady then keeps the last drawn frame up until life ends.
		float clipSeconds = Math.Max(0.05f, clip.LengthMs / 1000f);
		float life = hold > clipSeconds ? hold : clipSeconds;
		Material mat = additive;
		if (split != 0 && splitShader != null)
		{
			var sm = new ShaderMaterial { Shader = splitShader }; // front half posts over the caster
			sm.SetShaderParameter("front", split == 2 ? 1 : 0);
			mat = sm;
		}
		// Delayed clips start hidden; Advance shows them once their delay has passed.
		var sprite = new Sprite2D { Centered = false, Material = mat, Visible = delay <= 0f };
		Seat(sprite, at, behind ? 0 : 2);
		// Frames split the clip length evenly, floored at 0.04 s: 1500 ms over 10 frames gives
		// 0.15 s a frame; Life counts from spawn, so it includes the delay.
		live.Add(new LiveFx
		{
			Sprite = sprite, Lib = lib, Start = start, Count = clip.Count,
			FrameSec = Math.Max(0.04f, clipSeconds / clip.Count),
			Delay = delay, Life = delay + life, Follow = follow, From = at, Behind = behind,
			Steady = hold > clipSeconds, Split = split
		});
	}

	public override void _Process(double delta)
	{
		float d = (float)delta;
		// Walking backward lets RemoveAt drop finished entries without skipping the next one.
		for (int i = live.Count - 1; i >= 0; i--)
		{
			if (Advance(live[i], d)) continue;
			// The sprite may already be invalid; only live sprites are queued for freeing.
			if (GodotObject.IsInstanceValid(live[i].Sprite)) live[i].Sprite.QueueFree();
			live.RemoveAt(i);
		}
	}

	private bool Advance(LiveFx fx, float delta)
	{
		// A sprite freed elsewhere ends the effect.
		if (!GodotObject.IsInstanceValid(fx.Sprite)) return false;
		fx.Age += delta;
		float t = fx.Age - fx.Delay;
		if (fx.Age >= fx.Life)
		{
			// A missile whose arrival check never ran still spawns its impact here, re-aimed by
			// Track first; this covers one whose frames were all blank, so Advance returned before
			// moving it.
			if (fx.Moving && fx.Impact != null && !fx.ImpactPlayed)
			{
				fx.ImpactPlayed = true;
				Track(fx);
				// A wall-blocked flight drops the impact at the wall cell, behind actors and
				// without following the target.
				SpawnClip(fx.Impact, fx.To, 0, fx.Blocked ? null : fx.Chase, 0f, behind: fx.Blocked, hold: 0f);
			}
			return false;
		}
		// Before the delay elapses the sprite stays hidden but the effect stays alive.
		if (t < 0f)
		{
			fx.Sprite.Visible = false;
			return true;
		}
		// Frames loop by modulo, so a clip shorter than its life repeats; single-frame clips
		// always show frame 0.
		int frame = fx.Count <= 1 ? 0 : Mathf.FloorToInt(t / fx.FrameSec) % fx.Count;
		// Sixteen-way clips store one block of Count frames plus Skip spare slots per heading:
		// Start 100, Count 6, Skip 4, Dir 3 and frame 2 read 100 + 3 × 10 + 2 = 132.
		int index = fx.Sixteen ? fx.Start + fx.Dir * (fx.Count + fx.Skip) + frame : fx.Start + frame;
		var info = fx.Lib.Frame(index);
		// Frames 4 pixels or smaller on either side count as blank.
		bool hasArt = info != null && info.Texture != null && info.Texture.GetWidth() > 4 && info.Texture.GetHeight() > 4;
		// Still on screen past its last decoded frame: keep the held base up for the remaining hold
		if (!hasArt && (!fx.Steady || fx.Sprite.Texture == null))
		{
			fx.Sprite.Visible = false;
			return true;
		}
		// Position priority: a live followed actor, then the missile flight, then the fixed spawn
		// point.
		Vector2 at = fx.From;
		if (fx.Follow != null && GodotObject.IsInstanceValid(fx.Follow))
		{
			at = fx.Follow.Position;
		}
		else if (fx.Moving)
		{
			Track(fx);
			// Flight progress is t over Travel (Travel floored at 0.05), clamped to 0..1; Track
			// runs first so To follows the chased actor or the wall stop.
			at = fx.From.Lerp(fx.To, Mathf.Clamp(t / Math.Max(0.05f, fx.Travel), 0f, 1f));
			if (t / Math.Max(0.05f, fx.Travel) >= 1f && fx.Impact != null && !fx.ImpactPlayed)
			{
				fx.ImpactPlayed = true;
				SpawnClip(fx.Impact, fx.To, 0, fx.Blocked ? null : fx.Chase, 0f, behind: fx.Blocked, hold: 0f);
			}
		}
		// Attached effects ride the caster's node with their own scroll baked into the offset
		bool attach = fx.Split == 0 && fx.Follow != null && !fx.Behind && GodotObject.IsInstanceValid(fx.Follow);
		// The frame's stored X/Y is its draw offset; a blank steady frame keeps the previous
		// offset.
		Vector2 offset = hasArt ? new Vector2(info.X, info.Y) : fx.Sprite.Offset;
		if (attach)
		{
			// Attached sprites are moved under the followed node and drawn at ZIndex 5 relative to
			// it, so they ride it without being repositioned in world space.
			if (fx.Sprite.GetParent() != fx.Follow)
			{
				fx.Sprite.GetParent()?.RemoveChild(fx.Sprite);
				fx.Follow.AddChild(fx.Sprite);
			}
			fx.Sprite.ZIndex = 5;
			fx.Sprite.ZAsRelative = true;
			fx.Sprite.Position = offset;
			fx.Sprite.Offset = Vector2.Zero;
		}
		else
		{
			// Detached sprites are reseated every frame so depth tracks the current row; Seat also
			// moves a sprite back under world if it had been attached.
			Seat(fx.Sprite, at, fx.Behind ? 0 : 2);
			fx.Sprite.Position = at;
			fx.Sprite.Offset = offset;
		}
		if (hasArt) fx.Sprite.Texture = info.Texture;
		fx.Sprite.Centered = false;
		fx.Sprite.Visible = true;
		return true;
	}

	private MirLib Library(int id)
	{
		if (libs.TryGetValue(id, out var lib)) return lib;
		// Ids 2 to 8 open their numbered file; any other id opens the base library.
		string name = id switch
		{
			2 => "Magic2.mir",
			3 => "Magic3.mir",
			4 => "Magic4.mir",
			5 => "Magic5.mir",
			6 => "Magic6.mir",
			7 => "Magic7.mir",
			8 => "Magic8.mir",
			_ => "Magic.mir"
		};
		lib = MirLib.Open(name);
		// The result is stored even when it is null, so a failing id is not opened again.
		libs[id] = lib;
		return lib;
	}

	private void Track(LiveFx fx)
	{
		// Targets the chased actor's current cell while it lives, otherwise the original aim cell.
		int toX = fx.AimX, toY = fx.AimY;
		if (fx.Chase != null && GodotObject.IsInstanceValid(fx.Chase) && !fx.Chase.Dead)
		{
			toX = fx.Chase.CellX;
			toY = fx.Chase.CellY;
		}
		var end = fx.StopOnWall ? FlightEnd(fx.FromX, fx.FromY, toX, toY) : new Vector2I(toX, toY);
		// Blocked is true whenever the wall walk ended short of the intended cell.
		fx.Blocked = end.X != toX || end.Y != toY;
		fx.To = map.CellToWorld(end.X, end.Y);
		// Face the cell actually reached
		fx.Dir = Dir16(fx.FromX, fx.FromY, end.X, end.Y);
	}

	// Line walk cell by cell; stops where a wall or a cut corner blocks the flight
	private Vector2I FlightEnd(int x, int y, int tx, int ty)
	{
		// A flight onto its own cell, or with no map, ends where it starts.
		if (map == null || (x == tx && y == ty)) return new Vector2I(x, y);
		int ax = Math.Abs(tx - x), ay = Math.Abs(ty - y);
		int sx = Math.Sign(tx - x), sy = Math.Sign(ty - y);
		// Bresenham walk in which err balances the x and y steps: from (0,0) to (3,1) it visits
		// (1,0), (2,1) and (3,1), with the middle step diagonal.
		int err = ax - ay;
		int cx = x, cy = y;
		// At most 48 steps; a longer flight ends at the cell reached after 48.
		for (int i = 0; i < 48 && (cx != tx || cy != ty); i++)
		{
			int px = cx, py = cy;
			int e2 = 2 * err;
			if (e2 > -ay) { err -= ay; cx += sx; }
			if (e2 < ax) { err += ax; cy += sy; }
			// On a diagonal step both orthogonal neighbours must be walkable, so a flight cannot
			// slip between two corners; the blocked neighbour becomes the end, and the x-side one
			// is checked first.
			if (cx != px && cy != py && (!map.Walkable(cx, py) || !map.Walkable(px, cy)))
				return !map.Walkable(cx, py) ? new Vector2I(cx, py) : new Vector2I(px, cy);
			// An unwalkable cell on the line is itself returned, so the flight ends on the wall
			// cell rather than before it.
			if (!map.Walkable(cx, cy))
				return cx == tx && cy == ty ? new Vector2I(cx, cy) : new Vector2I(cx, cy);
		}
		return new Vector2I(cx, cy);
	}

	// Sixteen-way heading toward the cell: 0 up, counting clockwise
	private static int Dir16(int sx, int sy, int tx, int ty)
	{
		// atan2(dx, -dy) measures degrees clockwise from screen up, and adding 11.25 centres each
		// 22.5° sector on its heading: a target to the right gives 101.25, sector 4, while
		// up-right (1, -1) gives 56.25, sector 2.
		double angle = Math.Atan2(tx - sx, -(ty - sy)) * 180.0 / Math.PI;
		if (angle < 0) angle += 360.0;
		angle += 11.25;
		if (angle >= 360.0) angle -= 360.0;
		return (int)(angle / 22.5) % 16;
	}

	private void Drop(Node2D node, Vector2 feet, int lift)
	{
		// Places a node, layers it and registers it with the current batch in one step.
		node.Position = feet;
		Seat(node, feet, lift);
		Hold(node);
	}

	// One projectile glides from its cell to the target cell
	private void Projectile(Color color, int x, int y, int tx, int ty)
	{
		var s = Core(color, 0.5f);
		var start = map.CellToWorld(x, y);
		var dest = map.CellToWorld(tx, ty);
		Drop(s, start, 2);
		// After the 0.26 s glide the node is reseated so its depth matches the destination row
		// rather than the start row.
		var tween = CreateTween();
		tween.TweenProperty(s, "position", dest, 0.26f);
		tween.TweenCallback(Callable.From(() => Seat(s, dest, 2)));
	}

	private void Arc(Color color, int x, int y, int dir)
	{
		// A main glow on the facing cell and smaller ones on the cells either side; (dir+1) % 8
		// and (dir+7) % 8 are the next directions clockwise and counter-clockwise.
		Place(color, 0.55f, x, y, dir, 2);
		Place(color, 0.4f, x, y, (dir + 1) % 8, 2);
		Place(color, 0.4f, x, y, (dir + 7) % 8, 2);
	}

	private void Place(Color color, float scale, int x, int y, int dir, int lift)
	{
		var (dx, dy) = Deltas[dir & 7];
		var s = Core(color, scale);
		Drop(s, map.CellToWorld(x + dx, y + dy), lift);
	}

	private void Burst(Color color, int x, int y, float scale, bool ground)
	{
		var s = Core(color, 0.3f);
		Drop(s, map.CellToWorld(x, y), ground ? 0 : 2);
		var tween = CreateTween();
		// Grows from 0.3 to the given scale over 0.22 s.
		tween.TweenProperty(s, "scale", new Vector2(scale, scale), 0.22f);
	}

	// A conjured zone dresses each protocol cell so footprint and look always match
	private void Persist(Color color, CastResult result)
	{
		// With no zone cells it falls back to a smaller burst on the target cell.
		if (result.Zone.Count == 0)
		{
			Burst(color, result.TargetX, result.TargetY, 0.8f, ground: true);
			return;
		}
		foreach (var cell in result.Zone)
		{
			var dot = Core(color, 0.55f);
			Drop(dot, map.CellToWorld(cell.X, cell.Y), 0);
		}
	}

	// Walls and lines run five tiles ahead of the caster
	private void Stream(Color color, int x, int y, int dir)
	{
		// Always five cells starting one step ahead; walls are not checked.
		for (int i = 1; i <= 5; i++)
		{
			var (dx, dy) = Deltas[dir & 7];
			var s = Core(color, 0.38f);
			Drop(s, map.CellToWorld(x + dx * i, y + dy * i), 0);
		}
	}

	private void Nova(Color color, int x, int y)
	{
		var s = Core(color, 0.7f);
		Drop(s, map.CellToWorld(x, y), 2);
		// A centre glow plus one small glow on each of the eight neighbouring cells.
		for (int d = 0; d < 8; d++) Place(color, 0.32f, x, y, d, 2);
	}

	// Net and bind hang a small magic marker over each snared victim
	public void PlayEntrapment(CastResult result, Func<ulong, ActorView> find)
	{
		// Runs outside any batch: these clips are LiveFx entries freed by _Process.
		if (map == null || result == null || find == null) return;
		var net = new MagicClip { Lib = 2, Start = 1010, Count = 10, LengthMs = 1500 };
		var bind = new MagicClip { Lib = 2, Start = 1020, Count = 8, LengthMs = 1200 };
		foreach (var hit in result.Hits)
		{
			// Every hit except those on the caster or with no target gets both markers, whatever
			// its damage, and both follow the victim.
			if (hit.TargetId == 0 || hit.TargetId == result.CasterId) continue;
			var actor = find(hit.TargetId);
			if (actor == null || !GodotObject.IsInstanceValid(actor)) continue;
			var at = actor.Position;
			SpawnClip(net, at, 0, actor, 0f, behind: false, hold: 0f);
			SpawnClip(bind, at, 0, actor, 0f, behind: false, hold: 0f);
		}
	}

	private void Chain(Color color, CastResult result)
	{
		if (result.Chain.Count == 0) return;
		// Spells 5 and 7 draw no rope or link dots even when links are listed.
		if (result.SpellId is 5 or 7) return;
		var rope = new Line2D { Width = 3f, DefaultColor = color, JointMode = Line2D.LineJointMode.Round,
			BeginCapMode = Line2D.LineCapMode.Round, EndCapMode = Line2D.LineCapMode.Round, Material = additive };
		var origin = map.CellToWorld(result.OriginX, result.OriginY);
		var deepest = origin;
		// The rope runs from the origin to the target and then through each link in order.
		rope.AddPoint(origin);
		rope.AddPoint(map.CellToWorld(result.TargetX, result.TargetY));
		foreach (var link in result.Chain)
		{
			var p = map.CellToWorld(link.X, link.Y);
			// Depth follows the lowest point on screen (largest y) among the origin and the links.
			if (p.Y > deepest.Y) deepest = p;
			rope.AddPoint(p);
			var dot = Core(color, 0.35f);
			Drop(dot, p, 2);
		}
		// The rope is layered by its lowest point on screen
		Seat(rope, deepest, 2);
		Hold(rope);
	}

	private void Bombs(Color color, CastResult result)
	{
		// Each bomb cell gets a ring growing from scale 0.25 to 1.5 over 0.28 s.
		foreach (var cell in result.Bomb)
		{
			var ring = Core(color, 0.25f);
			Drop(ring, map.CellToWorld(cell.X, cell.Y), 2);
			var tween = CreateTween();
			tween.TweenProperty(ring, "scale", new Vector2(1.5f, 1.5f), 0.28f);
		}
	}

	// Burning hits throw a one-shot burst of embers over the victim's cell
	private void Ignite(CastResult result)
	{
		// Embers are always fire-coloured, whatever the cast's element.
		var color = ElementColor("fire");
		foreach (var hit in result.Hits)
		{
			if (!hit.Ignite) continue;
			var at = map.CellToWorld(hit.X, hit.Y);
			// Fourteen particles in one burst (explosiveness 1), drifting upward under negative
			// gravity for 0.45 s; they are freed with the batch, not when emission ends.
			var fire = new GpuParticles2D
			{
				Texture = soft, Amount = 14, Lifetime = 0.45, OneShot = true, Explosiveness = 1f,
				Position = at, Material = additive, Modulate = color,
				ProcessMaterial = new ParticleProcessMaterial
				{
					EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = 4f,
					Spread = 180f, InitialVelocityMin = 8f, InitialVelocityMax = 26f,
					Gravity = new Vector3(0, -30, 0), ScaleMin = 0.15f, ScaleMax = 0.35f, Color = color
				}
			};
			fire.Emitting = true;
			Seat(fire, at, 2);
			Hold(fire);
		}
	}

	private void DamageNumbers(CastResult result)
	{
		foreach (var hit in result.Hits)
		{
			// Entries with neither damage nor a target are skipped; a zero amount with a target
			// reads as Miss.
			if (hit.Amount == 0 && hit.TargetId == 0) continue;
			bool miss = hit.Amount == 0;
			var at = map.CellToWorld(hit.X, hit.Y);
			var label = new Label
			{
				Text = miss ? "Miss" : hit.Amount.ToString(),
				Position = at + new Vector2(-10, -36)
			};
			label.AddThemeFontOverride("font", UiSkin.RegularFont());
			// Grey for misses, orange for burning hits, white otherwise.
			label.AddThemeColorOverride("font_color", miss ? new Color(0.75f, 0.78f, 0.84f) : hit.Ignite ? new Color(1f, 0.6f, 0.2f) : Colors.White);
			label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
			label.AddThemeConstantOverride("outline_size", 1);
			label.AddThemeFontSizeOverride("font_size", 14);
			// Lift 3 seats labels in the top layer band (15).
			Seat(label, at, 3);
			Hold(label);
			var tween = CreateTween();
			// Rises 16 pixels over 0.35 s.
			tween.TweenProperty(label, "position", label.Position + new Vector2(0, -16), 0.35f);
		}
	}

	private Sprite2D Core(Color color, float scale)
	{
		var sprite = new Sprite2D { Texture = soft, Scale = new Vector2(scale, scale) };
		// With the core shader the glow pulses; without it the plain additive tint is used
		if (coreShader != null)
		{
			var mat = new ShaderMaterial { Shader = coreShader };
			// The shader takes the colour as RGB only; alpha is dropped.
			mat.SetShaderParameter("core_color", new Vector3(color.R, color.G, color.B));
			mat.SetShaderParameter("pulse", 1.0f);
			sprite.Material = mat;
		}
		else
		{
			sprite.Material = additive;
			sprite.Modulate = color;
		}
		return sprite;
	}

	/// <summary>
	/// Unknown or null elements get a warm white; several channels exceed 1.
	/// </summary>
	public static Color ElementColor(string element) => element switch
	{
		"fire" => new Color(1.4f, 0.45f, 0.15f),
		"ice" => new Color(0.45f, 0.85f, 1.5f),
		"lightning" => new Color(0.7f, 0.75f, 1.6f),
		"wind" => new Color(0.6f, 1.2f, 0.7f),
		"holy" => new Color(1.4f, 1.3f, 0.7f),
		"poison" => new Color(0.4f, 1.1f, 0.35f),
		"dark" => new Color(0.7f, 0.35f, 1.1f),
		"arcane" => new Color(0.8f, 0.45f, 1.4f),
		_ => new Color(1.1f, 1.05f, 0.9f)
	};

	public void PlayLevel(ActorView who, bool self)
	{
		if (map == null || who == null || !GodotObject.IsInstanceValid(who)) return;
		// Own level-up spins a longer, faster clip than another player's
		var clip = !self
			? new MagicClip { Lib = 2, Start = 1180, Count = 16, LengthMs = 2500 }
			: new MagicClip { Lib = 2, Start = 1200, Count = 20, LengthMs = 2000 };
		// The clip for your own level-up runs 2000 ms over 20 frames, 0.1 s a frame, while another
		// player's runs 2500 ms over 16, about 0.156 s a frame; both follow the actor.
		SpawnClip(clip, who.Position, 0, who, 0f, false, 0f, 0);
		GameAudio.Play(10156);
	}

	// One-shot glow on the ground at the given spot
	public void PlayMist(Vector2 at)
	{
		if (map == null) return;
		// Stays at the given point and is not attached to any actor.
		SpawnClip(new MagicClip { Lib = 2, Start = 691, Count = 10, LengthMs = 1000 }, at, 0, null, 0f, false, 0f, 0);
	}

	// A volley of impacts without a cast: chains, explosions, embers and numbers only
	public void PlayImpact(CastResult result)
	{
		if (map == null || result == null) return;
		// No art is resolved here, so bomb rings always draw.
		BeginBatch(0.7f);
		var color = ElementColor(result.Element);
		Chain(color, result);
		Bombs(color, result);
		Ignite(result);
		DamageNumbers(result);
		batch = null;
	}
}

/// One effect on screen: its frames, timing and flight.
public sealed class LiveFx
{
	public Sprite2D Sprite;
	public MirLib Lib;
	// Sixteen: Dir picks a heading of Count frames plus Skip unused slots
	public int Start, Count, Skip, Dir, Split;
	/// <summary>
	/// Steady keeps the last real frame shown while a clip is held past its length; Behind seats at
	/// floor depth and prevents attaching.
	/// </summary>
	public bool Sixteen, Behind, Steady;
	/// <summary>
	/// Age runs from spawn; frames start once Age passes Delay, and the effect ends when Age
	/// reaches Life.
	/// </summary>
	public float FrameSec, Delay, Life, Age;
	/// <summary>
	/// Follow pins the sprite to an actor; otherwise From is the fixed spawn point.
	/// </summary>
	public Node2D? Follow;
	public Vector2 From;
	// a missile: flies From→To over Travel s, tracking Chase or the aim cell, then plays Impact
	public bool Moving, StopOnWall, Blocked, ImpactPlayed;
	public float Travel;
	/// <summary>
	/// Cell coordinates used by Track: the flight start and the original aim cell, which is the
	/// fallback when Chase is gone.
	/// </summary>
	public int FromX, FromY, AimX, AimY;
	public Vector2 To;
	public ActorView? Chase;
	public MagicClip? Impact;
}

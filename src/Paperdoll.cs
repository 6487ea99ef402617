/*
 * Draws a character as stacked Sprite2D layers whose textures come from .mir frame libraries,
 * picking for each layer the frame at offset + group start + direction × step + frame. Callers set
 * a look (SetLook, SetArmour, SetWeapon), which ApplyLook turns into armour, hair and weapon
 * libraries plus female index offsets. Callers then pick a pose: a held pose, a move advanced by
 * BeginMove/TickMove, or a timed action advanced by BeginAction/TickAction. Every pose ends in
 * Show, which records the group so a later look change redraws the same pose. An archer's bow
 * swaps libraries and move groups through HoldBow, and each weapon sprite carries a glow shader
 * and spark node refreshed every process tick.
 */
using Godot;
using System;

namespace MirNext;

/// The player as a layered paper-doll: body, armour, hair and weapon sprites
/// drawn from the .mir libraries, one frame per layer for the current pose.
public partial class Paperdoll : Node2D
{
	/// <summary>
	/// Set by the first LoadArmour call; later calls return early whatever their id, so the shared
	/// body and hair libraries stay those of the first load.
	/// </summary>
	static bool loaded;
	static MirLib bodyLib, hairLib;
	static int standingStart = 0;
	/// <summary>
	/// Frame-group layout shared by all instances: each direction owns step consecutive frames
	/// after the group start, so direction 2 of the walk group begins at 32 + 2 * 6 = 44.
	/// </summary>
	static int standingStep = 4, walkingStart = 32, walkingStep = 6, walkingCount = 6, runningStart = 80, runningStep = 6, runningCount = 6;
	/// <summary>
	/// Both are true exactly when the shared body library opened; ShowMoveFrame falls back to a
	/// standing frame when walking is unavailable.
	/// </summary>
	static bool hasWalk, hasRun;
	// Glow: an enchanted weapon is drawn through an additive shader tinted by its
	// element; `tip_uv` marks the blade end so the glow and sparks start there.
	Sprite2D body, armour, hair, weapon, offWeapon;
	ShaderMaterial glowMat, offGlow;
	BladeSparks sparks, offSparks;
	/// The second hand's frames, so a dual wield shows two blades.
	MirLib offHand;
	/// The dressed hair library, and the town pair a drawn bow swaps out and back.
	MirLib wornHair;
	MirLib townBody, townHair;
	MirLib bowStill, bowShot;
	/// The archer's own armour/hair pair used while the bow is drawn.
	MirLib archerBody, archerHair;
	/// <summary>
	/// True only when ApplyLook opened still bow art for an archer; HoldBow does nothing while it
	/// is false.
	/// </summary>
	bool bowReady;
	/// <summary>
	/// When true a move plays all its frames from offset 0; when false it skips offset 0 and plays
	/// the remaining count - 1.
	/// </summary>
	bool fullMoveCycle;
	bool female;
	/// <summary>
	/// Added to armour/hair and weapon indices so female art can sit later in the same library;
	/// zero for male looks.
	/// </summary>
	int armourOffset, weaponOffset;
	/// <summary>
	/// Set once SetLook has run, so _Ready applies a look that arrived before the sprites existed.
	/// </summary>
	bool lookReady;
	float glowAmount;
	MirLib dressed, weaponLib;
	/// <summary>
	/// The group last passed to Show, kept so ApplyLook can redraw the current pose after a look
	/// change.
	/// </summary>
	int drawStart;
	int drawStep = 4, drawFrame = 1;
	int direction = 4;
	bool running, moving, acting;
	float animTime;
	int actionStart;
	float actionTime, actionSeconds = 0.6f;
	bool reverseAction;
	/// <summary>
	/// Move groups in use; BeginMove and HoldBow switch them between the town walk/run groups and
	/// the drawn-bow groups.
	/// </summary>
	int walkFrom = 32, runFrom = 80;
	int moveStep = 6;
	int moveCount = 6;
	string lookClass = "";
	string glowElement = "";
	float cycleSeconds = 0.5f;
	int actionStep = 6;
	int actionCount = 6;
	string pendingArmour = "00";
	string pendingWeapon;
	/// <summary>
	/// Signature of the last recorded look, compared by SetLook to skip rebuilding when nothing
	/// changed.
	/// </summary>
	string lookSig = "";

	public static void EnsureLoaded()
	{
		LoadArmour("00");
	}

	public static void LoadArmour(string id)
	{
		if (loaded) return;
		standingStart = 0;
		loaded = true;
		bodyLib = MirLib.Open("CArmour/" + id + ".mir");
		hairLib = MirLib.Open("CHair/00.mir");
		hasWalk = bodyLib != null;
		hasRun = bodyLib != null;
	}

	public override void _Ready()
	{
		EnsureLoaded();
		// Z-indices 0 to 4 stack body, armour, hair, weapon and off-hand weapon; DrawWeapon later
		// moves weapons to -1 or 4 by facing.
		body = Layer("Body", 0);
		armour = Layer("Armour", 1);
		hair = Layer("Hair", 2);
		weapon = Layer("Weapon", 3);
		offWeapon = Layer("OffWeapon", 4);
		body.Visible = false;
		weapon.Visible = false;
		offWeapon.Visible = false;
		// Each weapon sprite gets its own material, so the two tip_uv values stay independent.
		AttachGlow(weapon, out glowMat, out sparks);
		AttachGlow(offWeapon, out offGlow, out offSparks);
		if (lookReady) ApplyLook(); else SetDirection(4);
	}

	public override void _Process(double delta)
	{
		TickGlow();
	}

	public int Direction => direction;

	/// The centre of the resting pose's opaque area for the current direction;
	/// false when that frame is missing or too small.
	public bool RestCenter(out Vector2 center)
	{
		MirLib lib = dressed ?? bodyLib;
		// Frame 1 of this direction's standing group, the frame SetDirection shows; a male facing
		// 2 reads 0 + 0 + 2 * 4 + 1 = 9.
		int index = armourOffset + standingStart + direction * standingStep + 1;
		MirFrame f = lib?.Frame(index);
		if (f == null || f.OpaqueW < 2 || f.OpaqueH < 2)
		{
			center = Vector2.Zero;
			return false;
		}
		// Frame offset plus the opaque box's midpoint, rounded to whole pixels: X 10, OpaqueX 4,
		// OpaqueW 20 gives 24.
		center = new Vector2(Mathf.Round(f.X + f.OpaqueX + f.OpaqueW * 0.5f), Mathf.Round(f.Y + f.OpaqueY + f.OpaqueH * 0.5f));
		return true;
	}

	/// Sets the element the weapon glows with; an empty element turns the glow off.
	public void SetGlow(string element)
	{
		glowElement = element ?? "";
		glowAmount = glowElement.Length == 0 ? 0f : 1f;
		TickGlow();
	}

	public void SetDirection(int dir)
	{
		direction = dir;
		running = false;
		moving = false;
		acting = false;
		reverseAction = false;
		// Returns a drawn bow to the town pair before the standing frame is shown.
		HoldBow(false);
		Show(standingStart, standingStep, 1);
	}

	/// Records the wearer's look and rebuilds only when it changed.
	public void SetLook(string classId, bool isFemale, string armourId, string weaponId)
	{
		lookClass = classId ?? "";
		female = isFemale;
		pendingArmour = string.IsNullOrEmpty(armourId) ? "00" : armourId;
		pendingWeapon = string.IsNullOrEmpty(weaponId) ? null : weaponId;
		lookReady = true;
		string sig = lookClass + "|" + female + "|" + pendingArmour + "|" + pendingWeapon;
		// Before _Ready (armour still null) the signature is stored and nothing is drawn; _Ready
		// then applies it through lookReady.
		if (armour != null && sig == lookSig) return;
		lookSig = sig;
		if (armour == null) return;
		ApplyLook();
	}

	public void SetArmour(string id) => SetLook(lookClass, female, id, pendingWeapon);

	public void SetWeapon(string id) => SetLook(lookClass, female, pendingArmour, id);

	void ApplyLook()
	{
		int weaponId = -1;
		// A missing or non-numeric weapon id leaves -1, meaning no weapon.
		if (!string.IsNullOrEmpty(pendingWeapon) && int.TryParse(pendingWeapon, out int parsedId)) weaponId = parsedId;
		bool assassin = lookClass == "assassin";
		// Id ranges choose the art: 0–99 a common weapon, 100–199 an assassin pair, 200 and up an
		// archer bow; an id in a range the class does not own reaches the last branch and draws no
		// weapon.
		bool dualWield = weaponId is >= 100 and < 200;
		// Assassins wear their own armour and hair only bare-handed or dual-wielding; with any
		// other weapon they use the common libraries.
		bool useAssassinArmour = assassin && (weaponId < 0 || dualWield);
		bowReady = false;
		MirLib armourLib = MirLib.Open((useAssassinArmour ? "AArmour" : "CArmour") + "/" + pendingArmour + ".mir");
		// Falls back to the default assassin armour, then to the common armour of the same id.
		if (armourLib == null && useAssassinArmour) armourLib = MirLib.Open("AArmour/00.mir") ?? MirLib.Open("CArmour/" + pendingArmour + ".mir");
		dressed = armourLib ?? bodyLib;
		wornHair = MirLib.Open(useAssassinArmour ? "AHair/00.mir" : "CHair/00.mir") ?? hairLib;
		if (assassin && dualWield)
		{
			// The pair number is the id minus 100 in two digits: 103 opens "AWeapon/03 R.mir" for
			// the main hand and "03 L.mir" for the off hand.
			string pairId = (weaponId - 100).ToString("00");
			weaponLib = MirLib.Open("AWeapon/" + pairId + " R.mir");
			offHand = MirLib.Open("AWeapon/" + pairId + " L.mir");
		}
		else if (weaponId >= 200 && lookClass == "archer")
		{
			string bowId = (weaponId - 200).ToString("00");
			bowStill = MirLib.Open("ARWeapon/" + bowId + ".mir");
			bowShot = MirLib.Open("ARWeapon/" + bowId + " S.mir");
			archerBody = MirLib.Open("ARArmour/" + pendingArmour + ".mir") ?? MirLib.Open("ARArmour/00.mir");
			archerHair = MirLib.Open("ARHair/00.mir");
			// Without still bow art the archer is drawn like any other wielder and HoldBow stays
			// inert.
			bowReady = bowStill != null;
			weaponLib = bowStill;
			offHand = null;
		}
		else if (weaponId >= 0 && weaponId < 100)
		{
			weaponLib = MirLib.Open("CWeapon/" + weaponId.ToString("00") + ".mir");
			offHand = null;
			bowReady = false;
		}
		else
		{
			weaponLib = null;
			offHand = null;
			bowReady = false;
		}
		// Kept so HoldBow can return from the archer pair.
		townBody = dressed;
		townHair = wornHair;
		// Female frames start later: 808 for armour and 416 for weapons in common art, 512 for
		// both in assassin art.
		armourOffset = female ? (useAssassinArmour ? 512 : 808) : 0;
		weaponOffset = female ? (useAssassinArmour ? 512 : 416) : 0;
		if (bowReady) HoldBow(false);
		// Redraws the last pose with the new libraries.
		Show(drawStart, drawStep, drawFrame);
	}

	/// Swaps between the drawn-bow pair (shooting art) and the town pair.
	void HoldBow(bool drawn)
	{
		if (!bowReady) return;
		if (drawn)
		{
			dressed = archerBody ?? townBody;
			wornHair = archerHair ?? townHair;
			weaponLib = bowShot ?? bowStill;
			// In the archer libraries female frames start 352 later for both layers, and the
			// drawn-bow move uses walk group 0 and run group 48, playing all six frames.
			armourOffset = female ? 352 : 0;
			weaponOffset = female ? 352 : 0;
			walkFrom = 0;
			runFrom = 48;
			moveStep = runningStep;
			moveCount = runningCount;
			fullMoveCycle = true;
		}
		else
		{
			dressed = townBody ?? dressed;
			wornHair = townHair;
			weaponLib = bowStill;
			armourOffset = female ? 808 : 0;
			weaponOffset = female ? 416 : 0;
			walkFrom = walkingStart;
			runFrom = runningStart;
			moveStep = walkingStep;
			moveCount = walkingCount;
			fullMoveCycle = false;
		}
	}

	public void HoldStrike(int dir)
	{
		direction = dir;
		running = false;
		moving = false;
		acting = false;
		reverseAction = false;
		Show(136, 6, 1);
	}

	public void ShowDead(int dir)
	{
		direction = dir;
		running = false;
		moving = false;
		acting = false;
		reverseAction = false;
		Show(384, 4, 3);
	}

	public void ShowStance(int dir)
	{
		direction = dir;
		running = false;
		moving = false;
		acting = false;
		reverseAction = false;
		// One frame per direction, so step 1 and frame 0 give index 128 + direction.
		Show(128, 1, 0);
	}

	/// A shove played backwards through the walk group over `seconds`.
	public void BeginShove(int dir, float seconds)
	{
		direction = dir;
		running = false;
		moving = false;
		acting = true;
		reverseAction = true;
		actionStart = walkingStart;
		actionStep = walkingStep;
		// Plays walkingCount - 1 frames, at least one; ShowAction then walks offsets down from
		// count to 1.
		actionCount = walkingCount > 1 ? walkingCount - 1 : 1;
		actionTime = 0;
		actionSeconds = seconds < 0.2f ? 0.2f : seconds;
		ShowAction();
	}

	/// A one-shot action: start at `start`, count frames per direction, step one
	/// direction apart, over `seconds`.
	public void BeginAction(int dir, int start, int count, int step, float seconds)
	{
		direction = dir;
		running = false;
		moving = false;
		acting = true;
		reverseAction = false;
		actionStart = start;
		actionCount = count < 1 ? 1 : count;
		actionStep = step < 1 ? 1 : step;
		actionTime = 0;
		actionSeconds = seconds < 0.1f ? 0.1f : seconds;
		ShowAction();
	}

	public bool TickAction(float delta)
	{
		// Returns true while the action still plays; the caller must call this each frame, since
		// _Process only ticks the glow.
		if (!acting) return false;
		actionTime += delta;
		// When time runs out the last frame stays on screen and acting clears, which also stops
		// the glow pulse.
		if (actionTime >= actionSeconds)
		{
			acting = false;
			reverseAction = false;
			return false;
		}
		ShowAction();
		return true;
	}

	public void BeginBowShot(int dir)
	{
		direction = dir;
		// Switches to the drawn-bow art first so the shot group indexes the archer libraries; it
		// stays drawn until SetDirection or ApplyLook calls HoldBow(false).
		HoldBow(true);
		BeginAction(dir, 96, 8, 8, 0.8f);
	}

	public void BeginMove(int dir, bool run, float seconds = 0.5f)
	{
		direction = dir;
		running = run && hasRun;
		moving = true;
		acting = false;
		reverseAction = false;
		animTime = 0;
		// Floor the cycle so a frame always registers for a render tick.
		cycleSeconds = seconds < 0.05f ? 0.05f : seconds;
		// A bow wielder moves in the drawn-bow groups; everyone else resets to the town walk/run
		// groups.
		if (bowReady) HoldBow(true);
		else
		{
			walkFrom = walkingStart;
			runFrom = runningStart;
			moveStep = walkingStep;
			moveCount = walkingCount;
			fullMoveCycle = false;
		}
		ShowMoveFrame();
	}

	public void TickMove(float delta)
	{
		if (!moving) return;
		animTime += delta;
		ShowMoveFrame();
	}

	void ShowMoveFrame()
	{
		int count = moveCount;
		int from = running ? runFrom : walkFrom;
		int step = moveStep;
		if (!running && !hasWalk)
		{
			Show(standingStart, standingStep, 0);
			return;
		}
		// Walking with defaults over 0.5 s: forward 5, 0.1 s each, so animTime 0.23 gives n 2 and
		// frame 3; past the cycle n holds at the last frame.
		int forward = fullMoveCycle ? count : Math.Max(1, count - 1);
		float per = cycleSeconds / forward;
		int n = per <= 0 ? 0 : (int)(animTime / per);
		if (n > forward - 1) n = forward - 1;
		int turn = fullMoveCycle ? 0 : 1;
		Show(from, step, forward <= 1 ? 0 : turn + n);
	}

	void ShowAction()
	{
		int offset;
		if (reverseAction)
		{
			// Offsets run count down to 1: count 5 over 0.5 s at actionTime 0.25 gives step0 2 and
			// offset 3.
			int count = actionCount < 1 ? 1 : actionCount;
			float per0 = actionSeconds / count;
			if (per0 < 0.04f) per0 = 0.04f;
			int step0 = Math.Min(count - 1, (int)(actionTime / per0));
			offset = count - step0;
		}
		else if ((actionStart == 136 || actionStart == 296 || actionStart == 360)
			&& actionCount > 1)
		{
			offset = 1 + Math.Min(actionCount - 2, (int)(actionTime / 0.1f));
		}
		else if (actionCount <= 1)
		{
			offset = 0;
		}
		else
		{
			// Spreads frames evenly with at least 0.04 s each; the bow shot's 8 frames over 0.8 s
			// give 0.1 s each.
			float per0 = actionSeconds / actionCount;
			if (per0 < 0.04f) per0 = 0.04f;
			offset = Math.Min(actionCount - 1, (int)(actionTime / per0));
		}
		Show(actionStart, actionStep, offset);
	}

	/// `frame` is the offset from a group's start state.
	void Show(int start, int step, int frame)
	{
		// Before _Ready there are no sprites and the pose is not recorded.
		if (armour == null) return;
		drawStart = start;
		drawStep = step;
		drawFrame = frame;
		int armourBase = armourOffset + start + direction * step;
		int weaponBase = weaponOffset + start + direction * step;
		int blockStride = step < 1 ? 1 : step;
		MirLib bodyLib = dressed ?? Paperdoll.bodyLib;
		for (int i = 0; i < blockStride; i++)
		{
			// Tries the requested frame, then the following ones wrapping within the direction's
			// block, until armour has one; hair and weapons reuse that offset. Step 6, frame 5
			// tries 5, 0, 1, 2, 3, 4.
			int idx = armourBase + (frame + i) % blockStride;
			if (!ShowLayer(armour, bodyLib, idx)) continue;
			ShowLayer(hair, wornHair ?? hairLib, idx);
			int weaponIndex = weaponBase + (frame + i) % blockStride;
			// Facings 0, 5, 6 and 7 draw the main weapon under the body (z -1) and the off-hand
			// weapon over it; other facings swap them.
			bool weaponBehind = direction is 0 or (>= 5 and <= 7);
			DrawWeapon(weapon, weaponLib, glowMat, sparks, weaponIndex, weaponBehind);
			DrawWeapon(offWeapon, offHand, offGlow, offSparks, weaponIndex, !weaponBehind);
			return;
		}
		// No armour frame anywhere in the block, so every layer is hidden.
		hair.Visible = false;
		weapon.Visible = false;
		if (offWeapon != null) offWeapon.Visible = false;
		armour.Visible = false;
	}

	void DrawWeapon(Sprite2D sprite, MirLib lib, ShaderMaterial mat, BladeSparks spark, int index, bool behind)
	{
		if (sprite == null) return;
		if (lib == null || !ShowLayer(sprite, lib, index)) { sprite.Visible = false; return; }
		sprite.ZIndex = behind ? -1 : 4;
		var frame = lib.Frame(index);
		if (frame == null) return;
		var (tip, outward) = BladeSparks.End(frame, Facing());
		if (spark != null) { spark.Position = tip; spark.SetOutward(outward); }
		if (mat != null && frame.Width > 0 && frame.Height > 0)
			mat.SetShaderParameter("tip_uv", new Vector2((tip.X + 0.5f) / frame.Width, (tip.Y + 0.5f) / frame.Height));
	}

	void AttachGlow(Sprite2D sprite, out ShaderMaterial mat, out BladeSparks spark)
	{
		mat = null; spark = null;
		var shader = GD.Load<Shader>("res://Shaders/weapon_glow.gdshader");
		// Without the shader both outputs stay null and later glow and spark calls on them are
		// skipped.
		if (shader == null || sprite == null) return;
		mat = new ShaderMaterial { Shader = shader };
		sprite.Material = mat;
		spark = BladeSparks.Make(false);
		sprite.AddChild(spark);
	}

	const float pulseRate = 8f, pulseDepth = 0.35f;

	/// The glow pulses while a strike is playing.
	void TickGlow()
	{
		float amount = glowAmount;
		float pulse = 1f;
		// Pulse swings from 1 to 1.35 with a sine period near 0.79 s, only while a glowing weapon
		// plays the groups at 136 or 296.
		if (amount > 0f && acting && (actionStart == 136 || actionStart == 296))
			pulse = 1f + pulseDepth * (0.5f + 0.5f * Mathf.Sin(actionTime * pulseRate));
		// Fire colour fills in when no element is set; amount is then 0, so it never shows.
		Color c = VfxPlayer.ElementColor(glowElement.Length == 0 ? "fire" : glowElement);
		PaintGlow(glowMat, c, pulse, amount);
		PaintGlow(offGlow, c, pulse, amount);
		bool lit = amount > 0f;
		sparks?.Apply(glowElement, lit && weapon != null && weapon.Visible && weaponLib != null);
		offSparks?.Apply(glowElement, lit && offWeapon != null && offWeapon.Visible && offHand != null);
	}

	static void PaintGlow(ShaderMaterial mat, Color color, float pulse, float amount)
	{
		if (mat == null) return;
		// Alpha is dropped; the shader receives RGB only.
		mat.SetShaderParameter("element_color", new Vector3(color.R, color.G, color.B));
		mat.SetShaderParameter("amount", amount);
		mat.SetShaderParameter("pulse", pulse);
	}

	Vector2 Facing()
	{
		switch (direction)
		{
			// Direction 0 is up and indices turn clockwise to 7, up-left; 7 and any out-of-range
			// value take the default.
			case 4: return new Vector2(0, 1);
			case 0: return new Vector2(0, -1);
			case 1: return new Vector2(1, -1);
			case 3: return new Vector2(1, 1);
			case 6: return new Vector2(-1, 0);
			case 5: return new Vector2(-1, 1);
			case 2: return new Vector2(1, 0);
			default: return new Vector2(-1, -1);
		}
	}

	/// Records a frame's opaque extent on the sprite as metadata.
	public static void MarkBody(Sprite2D sprite, MirFrame frame)
	{
		sprite.SetMeta("opaque_x", frame.OpaqueX);
		sprite.SetMeta("opaque_y", frame.OpaqueY);
		sprite.SetMeta("opaque_w", frame.OpaqueW);
		sprite.SetMeta("opaque_h", frame.OpaqueH);
	}

	/// Shows a library frame as a layer at its native position, hidden when the
	/// frame is absent.
	static bool ShowLayer(Sprite2D sprite, MirLib lib, int index)
	{
		MirFrame f = lib?.Presentation(index);
		if (sprite == null || f == null)
		{
			if (sprite != null) sprite.Visible = false;
			return false;
		}
		sprite.Texture = f.Texture;
		sprite.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
		// Uncentred sprites placed at each frame's X,Y offset line every layer up on the node's
		// origin.
		sprite.Centered = false;
		sprite.RegionEnabled = false;
		sprite.Position = new Vector2(f.X, f.Y);
		sprite.Visible = true;
		MarkBody(sprite, f);
		return true;
	}

	Sprite2D Layer(string name, int z)
	{
		var s = new Sprite2D { Name = name, ZIndex = z, Centered = false };
		AddChild(s);
		return s;
	}
}

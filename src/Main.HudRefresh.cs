using System;
using System.Collections.Generic;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Main : Node2D {
	/// Marker rank on the map: NPCs first, party members above other players, mobs by kind.
	private static int MapRank(ActorView actor) {
		if (actor.Kind == "npc") return 7;
		if (actor.Kind == "player") return PartyRoster.Contains(actor.Id) ? 6 : 4;
		if (actor.Kind != "mob") return 0;
		switch (actor.Sprite) {
			case "hen":
			case "deer":
				return 5;
			case "dummy":
				return 0;
			case "scarecrow":
				return 1;
			case "warden":
				return 3;
			case "omawarrior":
			case "alphawolf":
				return 2;
			case "omalord":
				return 3;
			default:
				return 1;
		}
	}

	/// Chart pins near the hero get a beacon in the world; own and foreign pins are keyed apart.
	private void SyncBeacons() {
		MapViewOptions.Load();
		// With beams off, every beacon is freed and the cache emptied, so turning them on later
		// rebuilds from scratch.
		if (!MapViewOptions.Beams) {
			foreach (var beacon in beacons.Values) {
				if (GodotObject.IsInstanceValid(beacon)) beacon.QueueFree();
			}
			beacons.Clear();
			return;
		}
		var wanted = new HashSet<string>();
		foreach (var pin in hud.MarksHere()) {
			// Only pins within 36 cells by Chebyshev distance get a beacon; farther ones are
			// dropped below like removed pins.
			if (Cheb(selfX, selfY, pin.X, pin.Y) > 36) continue;
			// The prefixes keep an own pin and a foreign pin with the same Id from sharing one
			// beacon; foreign keys also carry the owner.
			string key = pin.Foreign
				? "f" + pin.Owner + ":" + pin.Id
				: "m" + pin.Id;
			wanted.Add(key);
			// A cached beacon that was freed elsewhere is rebuilt under the same key.
			if (!beacons.TryGetValue(key, out var beacon) || !GodotObject.IsInstanceValid(beacon)) {
				beacon = new MapBeacon();
				map.Sort.AddChild(beacon);
				beacons[key] = beacon;
			}
			beacon.Position = map.CellToWorld(pin.X, pin.Y);
			beacon.Apply(pin);
		}
		// Beacons whose pin is no longer wanted are freed.
		var gone = new List<string>();
		foreach (var pair in beacons) {
			if (wanted.Contains(pair.Key)) continue;
			if (GodotObject.IsInstanceValid(pair.Value)) pair.Value.QueueFree();
			gone.Add(pair.Key);
		}
		foreach (var key in gone) beacons.Remove(key);
	}

	private void RefreshVitals() {
		string place = map.PlaceName;
		// Linked entrances are looked up only above ground.
		ChartMark mouth = map.InCave ? null : LinkBook.At(mapId, selfX, selfY);
		// Only one suffix is shown; safe ground wins over a linked mouth, then a cave mouth, then
		// an exit.
		if (map.Safe(selfX, selfY))
			place += "  safe";
		else if (mouth != null)
			place = place + "  " + mouth.Name + "  E";
		else if (map.CaveMouth(selfX, selfY))
			place += "  cave mouth  E";
		else if (map.AtExit(selfX, selfY))
			place += "  exit  E";
		hud.SetPools(hp, maxHp, mp, maxMp);
		hud.SetVitals(charName);
		hud.SetGold(gold);
		hud.SetProgress(level, xp, xpNext);
		hud.RefreshStats(items, classId, data, maxHp, maxMp);
		// The minimap takes a local frame around the hero; the open map takes the whole chart.
		if (MapViewOptions.Minimap || hud.MapOpen) {
			// Without the minimap these defaults are passed through, with a world and cell size of
			// 1 and no local texture.
			int ox = 0, oy = 0, world = 1, cell = 1;
			Texture2D local = null;
			if (MapViewOptions.Minimap) {
				map.LocalFrame(selfX, selfY, out ox, out oy, out world, out cell);
				local = map.LocalChart(selfX, selfY);
			}
			hud.SetRadar(mapId, place, map.InCave, selfX, selfY,
				map.Width, map.Height, hud.MapOpen ? map.Chart() : null, local, MapBlips(),
				ox, oy, world, cell);
		}
		SyncBeacons();
		hud.SetAuras(Self()?.Ailment ?? "");
		hud.SetBuffs(hud.Overburdened ? "Overburdened" : "");
		var self = Self();
		// If no unit view can be built from the actor, one is filled from the hero's own fields.
		UnitView unit = UnitOf(self, charName, level, true)
			?? new UnitView { Name = charName, ClassId = classId, Level = level, Hp = hp, MaxHp = maxHp, Mp = mp, MaxMp = maxMp, Portrait = true };
		var target = PlateTarget();
		hud.ShowUnits(unit, target == null ? null : UnitOf(target, target.ShownName, 0, false));
		// The hero counts as dead on zero hit points even if the actor is missing or not marked
		// dead.
		hud.SetDead(hp <= 0 || (self?.Dead ?? false));
		// Each new note is logged once.
		if (!string.IsNullOrEmpty(lastNote) && lastNote != voicedNote) {
			voicedNote = lastNote;
			hud.Log(lastNote);
		}
	}

	private List<SpellRow> ClassSpells() {
		var rows = new List<SpellRow>();
		foreach (var row in data.Spells) {
			if (data != null && !data.ClassOpen(row.ClassId)) continue;
			// Admins see every class's spells.
			if (admin || row.ClassId == classId) rows.Add(row);
		}
		// Admins see spells grouped by class in ordinal order; everyone sees them by Id within
		// that.
		rows.Sort((a, b) => {
			if (admin) {
				int byClass = string.Compare(a.ClassId, b.ClassId, StringComparison.Ordinal);
				if (byClass != 0) return byClass;
			}
			return a.Id.CompareTo(b.Id);
		});
		return rows;
	}

	private List<SpellRow> Castable() {
		var rows = KnownSpells();
		// Passive spells are learned but never cast, so they leave the castable list.
		rows.RemoveAll(spell => spell.Kernel == "passive");
		return rows;
	}

	/// Spells the hero has learned; admins keep every listed spell.
	private List<SpellRow> KnownSpells() {
		var rows = ClassSpells();
		if (!admin) rows.RemoveAll(spell => !skills.ContainsKey(spell.Id));
		return rows;
	}

	/// Some cooldowns shorten with the skill's trained level.
	private int SpellCooldown(SpellRow spell) {
		// A negative cooldown counts as none; a missing spell also yields zero.
		if (spell == null || spell.CooldownMs < 0) return 0;
		int level = 1;
		if (skills.TryGetValue(spell.Id, out var learned) && learned.Level > 0) level = learned.Level;
		int rank = level - 1;
		// Rank is clamped to 0..3, so levels above 4 shorten nothing further.
		if (rank < 0) rank = 0;
		if (rank > 3) rank = 3;
		// Trained level 1 gives rank 0 and each level above cuts 4000 ms: level 1 is 14000, level
		// 4 is 2000, the floor.
		if (spell.Id == 15) return int.Max(2000, 14000 - 4000 * rank);
		// Each rank cuts 120000 ms from 600000, so level 4 gives 240000; the 60000 floor is never
		// reached while rank stops at 3.
		if (spell.Id == 16 || spell.Id == 17) return int.Max(60000, 600000 - 120000 * rank);
		return spell.CooldownMs;
	}

	/// Tiles a plain attack reaches: a ready bow uses the shot's range (8 if unset); otherwise
	/// one tile, or two with Shift held and skill 3 toggled on.
	private int AttackReach() {
		if (BowReady()) {
			var shot = data?.Spell(31);
			return shot != null && shot.Range > 0 ? shot.Range : 8;
		}
		return Input.IsKeyPressed(Key.Shift) && skills.TryGetValue(3, out var longReach) && longReach.Toggled ? 2 : 1;
	}

	/// An archer with a strung longbow (shape >= 200) and at least one arrow equipped.
	private bool BowReady() {
		if (classId != "archer") return false;
		bool hasLongbow = false, hasArrows = false;
		foreach (var it in items) {
			if (it.Equipped == "weapon" && it.Shape >= 200) hasLongbow = true;
			if (it.Equipped == "arrow" && it.Count > 0) hasArrows = true;
		}
		return hasLongbow && hasArrows;
	}

	/// True if some living actor already occupies that cell.
	private bool Occupied(int x, int y) {
		foreach (var a in actors.Values) {
			// Freed actors, the hero, dropped items and dead actors never block a cell.
			if (!GodotObject.IsInstanceValid(a) || a.Id == selfId || a.Kind == "item" || a.Dead) continue;
			if (a.CellX == x && a.CellY == y) return true;
		}
		return false;
	}

	/// Snap the self actor to its logical cell with no lag.
	private void SnapSelf() {
		var self = Self();
		if (self == null) return;
		self.SnapTo(selfX, selfY, map.CellToWorld(selfX, selfY), selfDir);
	}

	/// Jump the camera to the hero's feet with no easing.
	private void PlantView() {
		if (camera == null || map == null) return;
		var self = Self();
		camera.Position = self != null ? self.Position : map.CellToWorld(selfX, selfY);
		// Smoothing is reset so the camera lands at once instead of gliding from its old spot.
		camera.ResetSmoothing();
		map.Focus(selfX, selfY, camera.Position.Y);
	}

	private ActorView Self() {
		return actors.TryGetValue(selfId, out var a) && GodotObject.IsInstanceValid(a) ? a : null;
	}

	private void ClearActors() {
		foreach (var a in actors.Values) {
			if (GodotObject.IsInstanceValid(a)) a.QueueFree();
		}
		actors.Clear();
	}

	private void ClearCamps() {
		foreach (var c in camps.Values) {
			if (GodotObject.IsInstanceValid(c)) c.QueueFree();
		}
		camps.Clear();
	}

	/// World bloom: one full-screen glow shader on its own canvas layer.
	private void BuildGlow() {
		Shader bloom = GD.Load<Shader>("res://Shaders/bloom.gdshader");
		if (bloom == null) return;
		// Layer 1 draws the glow above the default canvas layer.
		var glowLayer = new CanvasLayer { Layer = 1 };
		var screen = new ColorRect {
			Color = Colors.White,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Material = new ShaderMaterial { Shader = bloom },
		};
		screen.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		glowLayer.AddChild(screen);
		AddChild(glowLayer);
	}

	/// <summary>
	/// Every tier other than 1 and 2, including 0 and negatives, shows as III.
	/// </summary>
	private static string Tier(int tier) => tier switch { 1 => "I", 2 => "II", _ => "III" };
}

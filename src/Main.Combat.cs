using Godot;
using System;
using System.Collections.Generic;
using MirNext.Protocol;

namespace MirNext
{
	public partial class Main : Node2D
	{
		/// <summary>Rebuilds the worn look from the equipped items: armour shape and picture,
		/// weapon shape and picture (class-specific when the item base has one), and the torch.
		/// Female characters use the armour's female picture when it has one.</summary>

		private void SyncGear()
		{
			// Reset every worn slot first, so a slot whose item was taken off falls back to bare:
			// no armour shape "00", no weapon, no torch.
			dressOn = false; weaponId = null; armourId = "00"; weaponImage = 0; armourImage = 0; heldTorch = "";
			foreach (Item worn in items)
			{
				if (worn.Equipped == "armour")
				{
					dressOn = true;
					ItemBaseRow armourBase = data?.BaseOf("", worn.Name);
					// The female picture is used only when the base row exists and gives a
					// positive image; otherwise the item's own image stands.
					armourImage = female && armourBase != null && armourBase.ImageFemale > 0 ? armourBase.ImageFemale : worn.Image;
					armourId = worn.Shape.ToString("00");
				}
				if (worn.Equipped == "weapon")
				{
					int shape = worn.Shape, image = worn.Image;
					ItemBaseRow weaponBase = data?.BaseOf("", worn.Name);
					// A class entry overrides shape and image one by one, and only with positive
					// values, so a zero keeps the item's own value.
					if (weaponBase?.Classes != null && weaponBase.Classes.TryGetValue(classId, out ClassLook classLook))
					{
						if (classLook.Shape > 0) shape = classLook.Shape;
						if (classLook.Image > 0) image = classLook.Image;
					}
					weaponId = shape.ToString("00");
					weaponImage = image;
				}
				if (worn.Equipped == "torch")
				{
					// A torch with no name still shows, under the name "Torch".
					heldTorch = string.IsNullOrEmpty(worn.Name) ? "Torch" : worn.Name;
				}
			}
			// The signature covers every input of the worn look; the actor and HUD are rebuilt
			// only when one of them changed, since the method runs on each bag update.
			string sig = armourId + "|" + armourImage + "|" + weaponId + "|" + weaponImage + "|" + heldTorch + "|" + dressOn + "|" + classId + "|" + (female ? "f" : "m");
			if (sig == gearSig) return;
			gearSig = sig;
			ApplyGear();
		}

		/// <summary>Pushes the worn gear to the player's own actor and to the HUD.</summary>

		private void ApplyGear()
		{
			ActorView self = Self(); self?.SetEquip(classId, female, armourId, weaponId);
			string glow = WeaponGlow();
			self?.SetWeaponGlow(glow);
			hud.SetEquip(dressOn, weaponId, weaponImage, armourImage, female, classId == "assassin");
			hud.SetGlow(glow);
			hud.ShowWorn(items, data);
		}

		/// <summary>The worn weapon's element-glow name, or "".</summary>

		private string WeaponGlow()
		{
			foreach (Item worn in items)
				if (worn.Equipped == "weapon")
					return ItemText.ElementOf(worn) ?? "";
			return "";
		}

		private void RemoveActor(ulong id)
		{
			// The player's own actor is never removed here, whatever the server sends.
			if (id == selfId) return;
			if (actors.TryGetValue(id, out ActorView actor))
			{
				// Drop the entry before freeing the node, so no later lookup returns a node that
				// is queued for freeing.
				actors.Remove(id);
				if (GodotObject.IsInstanceValid(actor))
				{
					if (actor.MistOnDeath && vfx != null) vfx.PlayMist(actor.Position);
					actor.QueueFree();
				}
			}
		}

		/// <summary>Server refusals. A failed pickup clears the gather flag at once, so the
		/// next attempt is not held back.</summary>

		private void ApplyReject(Reject reject)
		{
			if (reject.Action == "pickup")
			{
				gatherBusy = false;
				// These two pickup refusals are silent: no note is shown for them.
				if (reject.Reason == "nothing nearby" || reject.Reason == "gone") return;
			}
			// An "already ready" cast refusal is ignored entirely and leaves all state alone.
			if (reject.Action == "cast" && reject.Reason == "already ready") return;
			if (reject.Action == "cast" && reject.SpellId == 6)
			{ twinCharged = false; Self()?.ShowCharge(false); }
			lastNote = reject.Reason;
			if (reject.Action == "warp") hud.NoteWarp(reject.Reason);
			if (reject.Action == "mode") hud.RevertModes();
			if (reject.Action == "resurrect")
			{
				waitingRespawn = false; revealRespawn = false;
				hud.LiftRespawn();
				hud.SetDead(true);
			}
			// A refused step puts the player back on the cell the server reports and unblocks the
			// next move request.
			if (reject.Action == "move") { movePending = false; selfX = reject.X; selfY = reject.Y; SnapSelf(); }
		}

		/// <summary>Spell and attack results: caster pose, effects, sounds, cooldowns and the
		/// delayed flinch of every struck victim.</summary>

		private void ApplyCast(CastResult result)
		{
			// A level-up effect needs no caster; a missing actor is passed on as null.
			if (result.Vfx == "level")
			{
				actors.TryGetValue(result.CasterId, out ActorView levelled);
				vfx?.PlayLevel(levelled, result.CasterId == selfId);
				return;
			}
			// A resolved deferred cast only lands its impact; no caster pose, cooldown or log line
			// from the cast path runs, as ApplyImpact logs it.
			if (result.Vfx == "resolve")
			{
				// The server resolved a deferred cast.
				if (result.SpellId == 7)
				{
					SlideVictims(result);
					vfx.PlayEntrapment(result, ActorById);
				}
				ApplyImpact(result);
				return;
			}
			NoteCombat(result);
			actors.TryGetValue(result.CasterId, out ActorView caster);
			if (result.Kernel == "ready")
			{
				if (result.CasterId == selfId)
				{
					hp = result.CasterHp; mp = result.CasterMp;
					int wait = SpellCooldown(data.Spell(result.SpellId));
					if (wait > 0)
					{
						nextCastAt = Time.GetTicksMsec() + (ulong)wait;
						hud.SetCooldown(result.SpellId, nextCastAt);
					}
				}
				if (result.SpellId == 6)
				{
					// Once set, the own charge flag stays on when another caster readies the same
					// spell.
					twinCharged = result.CasterId == selfId || twinCharged;
					caster?.ShowCharge(true);
				}
			}
			else
			{
				bool meleeAttack = (result.Kernel ?? "").StartsWith("melee");
				bool libPose = (result.Vfx ?? "").StartsWith("lib:");
				if (caster != null)
				{
					if (libPose)
					{
						int poseSlot = 9;
						// "lib:N" picks pose slot N; a missing, unparsable or non-positive N falls
						// back to slot 9. For example "lib:12" gives slot 12, "lib:" gives 9.
						if (result.Vfx.Length > 4 && int.TryParse(result.Vfx.Substring(4), out int parsed) && parsed > 0) poseSlot = parsed;
						caster.PlayLibAttack(result.Direction, poseSlot);
					}
					else if (result.SpellId == 5)
					{
						if (result.Vfx == "dashfail")
							caster.PlayDashFail();
						else if (result.Chain.Count > 0)
							PlayDash(caster, result);
					}
					else if (meleeAttack)
					{
						caster.PlayAttack(MeleeDirection(caster, result));
					}
					else if (result.Vfx == "arrow")
					{
						caster.ReleaseReady();
						caster.Face(result.Direction);
						caster.PlayShot(result.Direction);
					}
					else if (result.Kernel != "passive" && result.Kernel != "")
					{
						caster.ReleaseReady();
						caster.Face(result.Direction);
						caster.PlayCast(SpellFx.PoseSeconds(result.SpellId));
					}
					else
					{
						caster.ReleaseReady();
						caster.Face(result.Direction);
					}
				}
				if (result.Overlays != null)
				{
					foreach (int id in result.Overlays)
					{
						if (id == 8)
						{
							GameAudio.PlaySpellStage(8, 1);
						}
						else if (id == 6)
						{
							// Twin-Drake Blast launched: charge off.
							caster?.ShowCharge(false);
							if (result.CasterId == selfId) twinCharged = false;
							GameAudio.PlaySpell(6);
						}
					}
				}
				// Pulled victims start sliding before the effect plays, so the effect sees them on
				// the way to their new cells.
				if (result.SpellId == 5 || result.SpellId == 7) SlideVictims(result);
				vfx.Play(result, caster, ActorById, ActorAt);
				// Teleport (36) plays its launch sound later, once the strike delay has passed.
				bool deferTeleportSound = result.SpellId == 36;
				// Spell 0 has no cast sound.
				if (result.SpellId != 0 && !deferTeleportSound) GameAudio.PlaySpell(result.SpellId);
				if (result.SpellId == 5 && result.Vfx == "dashfail") GameAudio.Struck();
				else if (meleeAttack) GameAudio.Swing();
				if (result.Kernel == "stance" && result.CasterId == selfId)
				{
					if (skills.TryGetValue(26, out SkillState defence)) defence.Toggled = result.Buff == "defensive";
					if (skills.TryGetValue(27, out SkillState rage)) rage.Toggled = result.Buff == "aggressive";
					hud.NoteSkills(skills);
				}
				if (result.CasterId == selfId)
				{
					hp = result.CasterHp;
					mp = result.CasterMp;
					SpellRow spent = data.Spell(result.SpellId);
					int wait = SpellCooldown(spent);
					if (wait > 0) hud.SetCooldown(spent.Id, Time.GetTicksMsec() + (ulong)wait);
					if (!string.IsNullOrEmpty(result.Buff)) lastNote = result.Buff;
					if (!string.IsNullOrEmpty(result.Kernel) && result.Kernel != "passive")
					{
						// The cast is not yours again before the pose ends.
						float cast = meleeAttack ? 0.6f : result.Vfx == "arrow" ? 0.8f : SpellFx.PoseSeconds(result.SpellId);
						if (result.SpellId == 5 && result.Vfx == "dashfail") cast = 0.45f;
						else if (result.SpellId == 5) cast = Mathf.Max(0.14f, result.Chain.Count * 0.14f);
						castHold = true; castGrace = false;
						// A longer hold already running is kept, except for Lunge, which always
						// sets its own length.
						if (result.SpellId == 5 || castHoldLeft < cast) castHoldLeft = cast;
					}
				}
				float strikeDelay = vfx.StrikeDelay(result);
				// Lunge victims flinch when the dash reaches them: 0.14 s per chain cell, or 0.2 s
				// with no chain.
				if (result.SpellId == 5) strikeDelay = result.Chain.Count > 0 ? result.Chain.Count * 0.14f : 0.2f;
				bool deferredStruck = false;
				foreach (HitEvent hit in result.Hits)
				{
					// The player's own life is taken from every hit, even a zero or self hit,
					// before the skip below.
					if (hit.TargetId == selfId)
					{
						hp = hit.HpAfter;
						if (hit.Killed || hp <= 0)
						{
							swingLockId = 0;
							standDropAt = 0;
							Self()?.ReleaseReady();
						}
					}
					// Misses, negative amounts and self hits get no flinch and no impact sound.
					if (hit.Amount <= 0 || hit.TargetId == result.CasterId) continue;
					deferredStruck = true;
					{ ulong targetId = hit.TargetId;
					  if (actors.TryGetValue(targetId, out ActorView struckActor) && GodotObject.IsInstanceValid(struckActor))
					  { struckActor.SetHp(hit.HpAfter); }
					  // The flinch waits out the missile flight.
					  GetTree().CreateTimer(strikeDelay, true).Timeout += () =>
					  {
						  // The victim may have been removed during the delay, so it is looked up
						  // again when the timer fires.
						  if (actors.TryGetValue(targetId, out ActorView late) && GodotObject.IsInstanceValid(late)) StrikeOrKill(late);
					  };
					}
				}
				if (deferTeleportSound)
				{
					GetTree().CreateTimer(strikeDelay, true).Timeout += () => GameAudio.PlaySpell(36);
				}
				// The impact sounds, played once the strike delay has passed.
				if (deferredStruck)
				{
					// Stage 2 is the impact sound of spells with a missile, stage 1 of the rest.
					int stage = SpellFx.Resolve(result)?.Missile != null ? 2 : 1;
					int spellId = result.SpellId;
					GetTree().CreateTimer(strikeDelay, true).Timeout += () =>
					{
						// Teleport's sound already plays from its own timer, so only the struck
						// sound is added here.
						if (spellId != 36) GameAudio.PlaySpellStage(spellId, stage);
						GameAudio.Struck();
					};
				}
			}
		}

		/// <summary>Lunge: the caster dashes along the chain of cells from its origin.</summary>

		private void PlayDash(ActorView caster, CastResult result)
		{
			// The origin cell goes first, so the dash starts from where the caster stood.
			var cells = new List<Vector2I> { new Vector2I(result.OriginX, result.OriginY) };
			var points = new List<Vector2> { map.CellToWorld(result.OriginX, result.OriginY) };
			foreach (Cell cell in result.Chain)
			{
				cells.Add(new Vector2I(cell.X, cell.Y));
				points.Add(map.CellToWorld(cell.X, cell.Y));
			}
			caster.BeginDash(cells, points);
		}

		/// <summary>Entrapment (7) and Lunge (5) pull the victim to a new cell; the view
		/// slides every victim still in view to its cell.</summary>

		private void SlideVictims(CastResult result)
		{
			foreach (HitEvent hit in result.Hits)
			{
				// Target 0 and the caster are never slid.
				if (hit.TargetId == 0 || hit.TargetId == result.CasterId) continue;
				if (!actors.TryGetValue(hit.TargetId, out ActorView victim) || !GodotObject.IsInstanceValid(victim)) continue;
				Vector2 dest = map.CellToWorld(hit.X, hit.Y);
				float gap = victim.Position.DistanceTo(dest);
				// A victim already within 6 pixels of its cell is left in place.
				if (gap < 6f) continue;
				bool isDash = result.SpellId == 5;
				// Pulls last 0.14 s per chain cell, at least 0.14 s; other moves scale with the
				// distance, 320 pixels a second, clamped to 0.1..0.55 s. A 96-pixel gap takes 0.3
				// s.
				float span = isDash || result.SpellId == 7 ? Mathf.Max(0.14f, result.Chain.Count * 0.14f) : Mathf.Clamp(gap / 320f, 0.1f, 0.55f);
				victim.BeginSlide(hit.X, hit.Y, dest, span, !isDash);
			}
		}

		/// <summary>A resolved deferred cast: the victims are struck at once.</summary>

		private void ApplyImpact(CastResult result)
		{
			if (result.CasterId == selfId)
			{
				hp = result.CasterHp;
				mp = result.CasterMp;
				if (!string.IsNullOrEmpty(result.Buff)) lastNote = result.Buff;
			}
			NoteCombat(result);
			bool struckAny = false;
			foreach (HitEvent hit in result.Hits)
			{
				if (hit.TargetId == selfId)
				{
					hp = hit.HpAfter;
					if (hit.Killed || hp <= 0)
					{
						swingLockId = 0;
						standDropAt = 0;
						Self()?.ReleaseReady();
					}
				}
				if (hit.Amount <= 0 || hit.TargetId == result.CasterId) continue;
				struckAny = true;
				if (actors.TryGetValue(hit.TargetId, out ActorView target))
				{
					if (GodotObject.IsInstanceValid(target))
					{
						target.SetHp(hit.HpAfter);
						StrikeOrKill(target);
					}
				}
			}
			// The impact effect plays even when nothing was struck; only the sounds depend on a
			// hit.
			vfx.PlayImpact(result);
			if (!struckAny) return;
			int stage = SpellFx.Resolve(result)?.Missile != null ? 2 : 1;
			if (result.SpellId == 6) GameAudio.PlaySpell(6);
			else if (result.SpellId != 36) GameAudio.PlaySpellStage(result.SpellId, stage);
			GameAudio.Struck();
		}

		/// <summary>A victim with no life left dies, any other flinches.</summary>

		private static void StrikeOrKill(ActorView target)
		{
			if (target.Hp <= 0) target.MarkDead();
			else target.PlayStruck();
		}

		/// <summary>Combat log lines for a blow you strike, or one that strikes you.</summary>

		private void NoteCombat(CastResult result)
		{
			if (result?.Hits == null || result.Hits.Count == 0) return;
			bool myCast = result.CasterId == selfId;
			foreach (HitEvent hit in result.Hits)
			{
				// Negative amounts, target 0 and self hits never reach the log; a zero amount logs
				// as a miss.
				if (hit.TargetId == 0 || hit.TargetId == result.CasterId || hit.Amount < 0) continue;
				bool myHit = hit.TargetId == selfId;
				// Only blows involving the player are logged.
				if (!myCast && !myHit) continue;
				string line;
				if (myCast) line = hit.Amount == 0 ? "Miss." : $"Hit {NameOf(hit.TargetId)} for {hit.Amount}.";
				else line = hit.Amount == 0 ? NameOf(result.CasterId) + " misses." : $"{NameOf(result.CasterId)} hits you for {hit.Amount}.";
				hud.LogCombat(line);
			}
		}

		private string NameOf(ulong id)
		{
			if (id == selfId) return charName;
			return actors.TryGetValue(id, out ActorView actor) && GodotObject.IsInstanceValid(actor) && !string.IsNullOrWhiteSpace(actor.ShownName)
				? actor.ShownName : "something";
		}

		private void ApplyAction(ActionResult result)
		{
			gatherBusy = false;
			// A refused action changes nothing but the note.
			if (!result.Ok) { lastNote = result.Reason; return; }
			gold = result.Gold;
			if (result.Skill != null) skills[result.Skill.SpellId] = result.Skill;
			items.Clear(); items.AddRange(result.Items);
			if (!string.IsNullOrEmpty(result.Reason)) lastNote = result.Reason;
			else if (result.Skill != null) lastNote = "Socket updated.";
			// The pending hold is read and cleared before the bag is rebuilt, so it applies only
			// to this result.
			ulong holding = pendingHold; pendingHold = 0;
			SyncGear();
			if (result.Skill != null)
			{
				// Stored again after SyncGear, so the socket refresh sees the server's skill.
				skills[result.Skill.SpellId] = result.Skill;
				RefreshSockets();
			}
			hud.SetBag(items, data);
			if (result.Skill != null) RebuildBar();
			if (holding != 0)
			{
				// Keep holding an item that is still in the bag and not worn.
				Item carried = FindItem(holding);
				if (carried != null && string.IsNullOrEmpty(carried.Equipped)) BeginHold(carried);
			}
			else if (heldId != 0)
			{
				// A hold may not outlive its item.
				Item carried = FindItem(heldId);
				if (carried == null || !string.IsNullOrEmpty(carried.Equipped)) ClearHold();
			}
			// The belt is replaced only when all six slots arrive.
			if (result.Belt.Count == 6) hud.SetBelt(result.Belt);
			talk?.NoteBag(items);
		}

		private void ApplyCamp(CampEvent ev)
		{
			if (ev.Camp == null) return;
			if (ev.Despawn)
			{
				if (camps.TryGetValue(ev.Camp.Id, out Node2D node))
				{
					camps.Remove(ev.Camp.Id);
					if (GodotObject.IsInstanceValid(node)) node.QueueFree();
				}
			}
			else SpawnCamp(ev.Camp);
		}

		private void SpawnCamp(CampState camp)
		{
			// A camp already shown is not spawned twice.
			if (camps.ContainsKey(camp.Id)) return;
			var node = new Node2D { Position = map.CellToWorld(camp.X, camp.Y) };
			var stones = new Polygon2D { Color = new Color(0.45f, 0.26f, 0.14f), Polygon = new[] { new Vector2(-16, 10), new Vector2(0, -20), new Vector2(16, 10) } };
			var wood = new Polygon2D { Color = new Color(0.32f, 0.2f, 0.12f), Polygon = new[] { new Vector2(10, 12), new Vector2(26, -12), new Vector2(40, 12) } };
			node.AddChild(stones);
			node.AddChild(wood);
			var flame = new Sprite2D
			{
				Texture = soft,
				Position = new Vector2(8, 4),
				Scale = new Vector2(0.28f, 0.28f),
			};
			if (campShader != null)
			{
				var material = new ShaderMaterial { Shader = campShader };
				material.SetShaderParameter("core_color", new Vector3(1.4f, 0.45f, 0.15f));
				material.SetShaderParameter("pulse", 1.0f);
				flame.Material = material;
			}
			node.AddChild(flame);
			var title = new WorldName { Position = new Vector2(12, -6) };
			title.Show("camp", Colors.White, true, false, false);
			node.AddChild(title);
			map.Sort.AddChild(node);
			camps[camp.Id] = node;
		}

		/// <summary>Movement from the keys and the right mouse button: a short press turns
		/// toward the cursor, a longer hold walks along the aimed bearing.</summary>

		private void TryMove()
		{
			ActorView live = Self();
			// No movement or turning while dead, out of life or flinching.
			if (hp <= 0 || live != null && (live.Dead || live.IsFlinching)) return;
			bool rightNow = Input.IsMouseButtonPressed(MouseButton.Right);
			if (!rightNow) { steerMove = false; steerAimed = false; }
			else if (!rightDown && !HoveringUi() && !Input.IsKeyPressed(Key.Ctrl))
			{
				// Turn toward the pointer on press.
				rightDownAt = Time.GetTicksMsec();
				steerMove = true;
				FaceClick();
			}
			rightDown = rightNow;
			// A right button held 250 ms or more walks; a shorter press only turns.
			bool holdWalks = steerMove && Time.GetTicksMsec() - rightDownAt >= 250;
			if (steerMove && rightNow) AimSteer();
			if (steerMove && rightNow && !holdWalks)
			{
				// Hold the aim picture for the whole click.
				ActorView self = Self();
				if (self != null && !self.IsWalking && !movePending) self.Turn(selfDir);
			}
			// The caster cannot walk during its casting window.
			if (castHold) return;
			// While a held spell is ready and off cooldown, the keys do not walk, unless the cast
			// grace allows it.
			if (HeldSpellIndex() >= 0 && Time.GetTicksMsec() >= nextCastAt && !castGrace) return;
			if (movePending || live?.IsWalking == true) return;
			int dx = 0, dy = 0;
			// No walking while typing.
			if (!Typing())
			{
				if (Input.IsKeyPressed(Key.A)) dx -= 1;
				if (Input.IsKeyPressed(Key.D)) dx += 1;
				if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up)) dy -= 1;
				if (Input.IsKeyPressed(Key.Down)) dy += 1;
			}
			bool paced = false;
			if (dx != 0 || dy != 0)
			{
				// Remember the key direction for a later mouse hold.
				stepX = Math.Sign(dx); stepY = Math.Sign(dy);
			}
			else if (holdWalks)
			{
				// A mouse hold walks along the aimed bearing, or the facing when nothing was
				// aimed.
				if (steerAimed) { dx = stepX; dy = stepY; }
				else { dx = Deltas[selfDir & 7].Item1; dy = Deltas[selfDir & 7].Item2; }
				paced = true;
			}
			else return;
			if (dx == 0 && dy == 0) return;
			castGrace = false;
			pacedMove = paced;
			PaceStep(dx, dy, paced);
		}

		/// <summary>The cursor picks the facing on a click. Aim-only - no step.</summary>

		private void FaceClick()
		{
			if (!TryAimDirection(out int dir)) return;
			selfDir = dir;
			// A standing hero turns at once.
			ActorView self = Self();
			if (self?.IsWalking == false && !movePending) self.Turn(dir);
		}

		private Vector2 MouseAim()
		{
			// The cursor measured from the player; without an actor, from the screen centre.
			ActorView self = Self();
			return self != null ? GetGlobalMousePosition() - self.GlobalPosition
				: GetViewport().GetMousePosition() - GetViewport().GetVisibleRect().Size * 0.5f;
		}

		/// <summary>One step: a run of two cells when allowed and free, else a walk, else a
		/// slide around the obstacle on a paced move.</summary>

		private void PaceStep(int dx, int dy, bool paced, bool forceWalk = false)
		{
			bool overweight = hud != null && hud.Overburdened;
			// Alt always walks.
			bool running = !forceWalk && !overweight && !Input.IsKeyPressed(Key.Alt)
				// A paced move runs only from its third step on.
				&& (!paced || gaitWalks >= 2)
				// No running onto a drop.
				&& !HasDropAt(selfX + dx, selfY + dy);
			int beforeX = selfX, beforeY = selfY;
			// Overweight slows the pace to 0.45x.
			float pace = (overweight ? 0.45f : 1f) * MoveFactor();
			if (running && CanRun(dx, dy)) Travel(selfX + dx * 2, selfY + dy * 2, true, pace);
			else if (Free(selfX + dx, selfY + dy)) Travel(selfX + dx, selfY + dy, false, pace);
			else if (paced) Slide(dx, dy, pace);
			// Only steps that actually moved count toward the run start, and the count stops at 2.
			if (paced && gaitWalks < 2 && (selfX != beforeX || selfY != beforeY)) gaitWalks++;
		}

		private void AimSteer()
		{
			if (!TryAimDirection(out int dir)) return;
			stepX = Deltas[dir].Item1;
			stepY = Deltas[dir].Item2;
			selfDir = dir;
			steerAimed = true;
		}

		/// <summary>The direction from the player to the cursor: the cell direction when the
		/// cursor is within three cells, else the facing of the screen bearing.</summary>

		private bool TryAimDirection(out int dir)
		{
			dir = selfDir;
			ActorView self = Self();
			if (self == null) return false;
			Vector2 mouse = map.ToLocal(GetGlobalMousePosition());
			Vector2 me = map.ToLocal(self.AimPoint());
			// Cell units of 48 by 32 pixels, so the bearing is measured in cells, not pixels.
			var cellOffset = new Vector2((mouse.X - me.X) / MirMap.CellW, (mouse.Y - me.Y) / MirMap.CellH);
			// Within 0.12 of a cell of the player the aim is too uncertain, so the facing is kept.
			if (cellOffset.LengthSquared() < 0.12f * 0.12f) return false; // too close to aim
			Vector2I cursor = map.WorldToCell(mouse);
			Vector2I standing = map.WorldToCell(me);
			int dx = cursor.X - standing.X, dy = cursor.Y - standing.Y;
			int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
			// Beyond three cells, or on the player's own cell, the screen bearing is used, as a
			// cell delta there is too coarse.
			if (distance == 0 || distance > 3)
			{
				dir = ActorView.FacingOf(cellOffset);
				return true;
			}
			dir = DirectionOf(Math.Sign(dx), Math.Sign(dy));
			return true;
		}

		/// <summary>The move-speed factor: the gear's move speed plus the swift or light
		/// buff, clamped to 0..100 percent extra.</summary>

		private float MoveFactor()
		{
			int pct = ItemText.Total(items, classId, data, "moveSpeed");
			string ailment = Self()?.Ailment ?? "";
			// Swift and light do not stack: swift (+30) wins over light (+15).
			if (ailment.Contains("swift:")) pct += 30;
			else if (ailment.Contains("light:")) pct += 15;
			if (pct < 0) pct = 0;
			if (pct > 100) pct = 100;
			// The factor ranges 1.0..2.0; for example +40 percent gives 1.4.
			return (100f + pct) / 100f;
		}

		/// <summary>Steering around a body: tries the neighbouring directions, nearest first,
		/// and takes the free one that points most toward the aim.</summary>

		private void Slide(int dx, int dy, float pace)
		{
			int direction = DirectionOf(dx, dy);
			Vector2 aim;
			if (HoveringUi() && !steerMove) aim = new Vector2(dx * MirMap.CellW, dy * MirMap.CellH);
			else aim = MouseAim();
			int best = -1;
			float score = 0f;
			// Try the two directions next to the aim first, then those two steps away, and stop at
			// the first ring with a free cell.
			for (int step = 1; step <= 2; step++)
			{
				int start = -1;
				while (start <= 1)
				{
					int d = (direction + start * step + 8) % 8;
					(int tx, int ty) = Deltas[d];
					if (!Free(selfX + tx, selfY + ty)) { start += 2; continue; }
					float alignment = new Vector2(tx * MirMap.CellW, ty * MirMap.CellH).Dot(aim);
					// Only directions with a positive dot product count, so the slide never moves
					// away from the aim.
					if (alignment > score)
					{
						score = alignment;
						best = d;
					}
					start += 2;
				}
				if (best >= 0) break;
			}
			if (best < 0) return;
			(int bx, int by) = Deltas[best];
			Travel(selfX + bx, selfY + by, false, pace);
		}


		private bool Free(int x, int y)
		{
			return map.Walkable(x, y) && !Occupied(x, y);
		}

		/// <summary>Steps to the free neighbour that brings the player nearest the target.</summary>

		private void Approach(int tx, int ty)
		{
			// Only a neighbour strictly nearer than the current cell counts; with none the player
			// stays put.
			int best = Cheb(selfX, selfY, tx, ty), bestX = 0, bestY = 0;
			bool found = false;
			for (int d = 0; d < Deltas.Length; d++)
			{
				int x = selfX + Deltas[d].Item1, y = selfY + Deltas[d].Item2;
				if (!map.Walkable(x, y) || Occupied(x, y)) continue;
				int distance = Cheb(x, y, tx, ty);
				if (distance >= best) continue;
				best = distance;
				bestX = Deltas[d].Item1;
				bestY = Deltas[d].Item2;
				found = true;
			}
			if (!found) return;
			pacedMove = true;
			PaceStep(bestX, bestY, false, forceWalk: !UiLook.ApproachRun);
		}

		private static int Cheb(int x, int y, int x2, int y2)
		{
			return Math.Max(Math.Abs(x - x2), Math.Abs(y - y2));
		}

		/// <summary>The direction of a melee swing: toward the struck victim, or whoever stands
		/// on the target cell.</summary>

		private int MeleeDirection(ActorView caster, CastResult result)
		{
			// Spell 11 swings in the direction the server gives.
			if (result.SpellId == 11) return result.Direction;
			ActorView target = null;
			if (result.Hits.Count > 0) actors.TryGetValue(result.Hits[0].TargetId, out target);
			if (target == null)
				foreach (ActorView other in actors.Values)
					if (GodotObject.IsInstanceValid(other) && other != caster && !other.Dead
						&& other.CellX == result.TargetX && other.CellY == result.TargetY)
					{ target = other; break; }
			if (target != null && (target.CellX != caster.CellX || target.CellY != caster.CellY))
				return DirectionOf(Math.Sign(target.CellX - caster.CellX), Math.Sign(target.CellY - caster.CellY));
			// Still no one: strike toward the target cell.
			return StrikeDirection(result);
		}

		private static int StrikeDirection(CastResult result)
		{
			int sx = Math.Sign(result.TargetX - result.OriginX), sy = Math.Sign(result.TargetY - result.OriginY);
			return sx == 0 && sy == 0 ? result.Direction : DirectionOf(sx, sy);
		}

		/// <summary>Eight-way facing for a raw tile delta, by its angle.</summary>

		private static int DirFrom(int dx, int dy)
		{
			if (dx == 0 && dy == 0) return 0;
			double angle = Math.Atan2(dx, -dy) * 180.0 / Math.PI;
			if (angle < 0) angle += 360;
			// 0 is up, and facings go clockwise in 45-degree sectors centred on each direction.
			// For example (1,-1) is at 45 degrees and gives 1.
			return (int)(angle + 22.5) / 45 % 8;
		}


		/// <summary>Eight-way delta back to a facing.</summary>

		private static int DirectionOf(int dx, int dy)
		{
			for (int d = 0; d < Deltas.Length; d++)
				if (Deltas[d].Item1 == dx && Deltas[d].Item2 == dy) return d;
			// A delta not in the table, such as (0,0), falls back to facing 4.
			return (int)Direction.Down;
		}

		private bool CanRun(int dx, int dy)
		{
			int x1 = selfX + dx, y1 = selfY + dy;
			int x2 = selfX + dx * 2, y2 = selfY + dy * 2;
			// A run needs both the middle and the end cell walkable and free.
			return map.Walkable(x1, y1) && map.Walkable(x2, y2) && !Occupied(x1, y1) && !Occupied(x2, y2);
		}

		/// <summary>Reveals the actor under the cursor (the nearest one whose body is hit), or
		/// else points at the nearest drop under it. Nothing is revealed while the cursor is
		/// over the panel. Actors in a swing or cast stay revealed.</summary>

		private void RevealHiddenActors()
		{
			bool rowDepth = map.UsesRowDepth;
			Vector2 cursor = map.ToLocal(GetGlobalMousePosition());
			bool overPanel = HoveringUi();
			ActorView hovered = null;
			float best = float.MaxValue;
			foreach (ActorView actor in actors.Values)
			{
				if (!GodotObject.IsInstanceValid(actor)) continue;
				actor.RowOcclusion = rowDepth;
				actor.Revealed = false;
				actor.IsSelf = actor.Id == selfId;
				actor.Pointed = false;
				// Dead actors and drops are never hovered, and nothing is hovered over the panel.
				if ((overPanel || actor.Dead || actor.Kind == "item") || !actor.HitBody(cursor)) continue;
				float distance = actor.Position.DistanceSquaredTo(cursor);
				if (distance >= best) continue;
				best = distance;
				hovered = actor;
			}
			if (hovered != null)
			{
				hovered.Revealed = true;
				hovered.Pointed = true;
			}
			// A drop has no body hit box, so it is pointed at the cursor instead.
			if (!overPanel)
			{
				ActorView onDrop = null;
				float nearestDrop = float.MaxValue;
				foreach (ActorView actor in actors.Values)
				{
					if (!GodotObject.IsInstanceValid(actor) || actor.Kind != "item" || !actor.HitDrop(cursor)) continue;
					float distance = actor.Position.DistanceSquaredTo(cursor);
					if (distance >= nearestDrop) continue;
					nearestDrop = distance;
					onDrop = actor;
				}
				// A hovered actor takes precedence over a drop under the same cursor.
				if (onDrop != null && hovered == null) onDrop.Pointed = true;
			}
			if (Living(swingLockId, out ActorView swinging)) swinging.Revealed = true;
			if (Living(castLockId, out ActorView casting)) casting.Revealed = true;
		}

		/// <summary>Cycles the inspected entry of the ground stack under the cursor.</summary>

		private bool CycleGround(int dir)
		{
			if (groundStack.Count < 2) return false;
			// Adding the count keeps the index non-negative when stepping back from 0.
			groundIndex = (groundIndex + dir + groundStack.Count) % groundStack.Count;
			SyncGroundInspect();
			return true;
		}
	}
}

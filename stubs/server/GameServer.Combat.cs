// Stands in for the game server (a separate program, not in this repository): casting, kills and levels, monsters striking back, dying, attack mode, the spell bar, spell sockets.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	/// <summary>Kernels that strike the mob on the target cell; they are refused on safe ground.</summary>
	private static readonly string[] Striking = { "melee", "melee_dash", "bolt", "shot" };

	/// <summary>Spell 0 is the plain swing (class attack, reach 1, or 2 with Shift and skill 3 on). A "ready"
	/// spell adds its power to the next swing. Toggles and stances flip and come back in Progress. A summon raises
	/// world.json's pet beside the caster.</summary>
	private void OnCast(Session session, Cast cast)
	{
		if (session.Character is not { } me) return;
		var row = spells.FirstOrDefault(s => s.Id == cast.SpellId);
		var skill = me.Skills.FirstOrDefault(s => s.SpellId == cast.SpellId);
		string kernel = row == null ? "melee" : row.Mode == "ready" ? "ready" : row.Kernel;
		int reach = row?.Range > 0 ? row.Range : cast.Shift && me.Skills.Any(s => s.SpellId == 3 && s.Toggled) ? 2 : 1;
		string? reason = me.Hp <= 0 ? "You are dead."
			: cast.SpellId != 0 && (row == null || skill == null) ? "Unknown spell."
			: Striking.Contains(kernel) && Safe(me) ? "Walk out of town before offensive spells."
			: kernel is not ("toggle" or "stance" or "buff_self" or "summon") && Math.Max(Math.Abs(cast.TargetX - me.X), Math.Abs(cast.TargetY - me.Y)) > reach ? "Out of range."
			: kernel == "ready" && me.Readied == cast.SpellId ? "already ready"
			: me.Mp < (row?.Mana ?? 0) ? "Not enough mana."
			: null;
		if (reason != null)
		{
			session.Send(new Reject { Action = "cast", Reason = reason, SpellId = cast.SpellId }, MsgType.Reject);
			return;
		}
		me.Mp -= row?.Mana ?? 0;
		Face(me, cast.TargetX, cast.TargetY);
		var result = new CastResult
		{
			CasterId = me.Id, SpellId = cast.SpellId, Kernel = kernel, Vfx = row?.Vfx ?? "", Element = row?.Element ?? "",
			OriginX = me.X, OriginY = me.Y, TargetX = cast.TargetX, TargetY = cast.TargetY, Direction = me.Direction,
		};
		int power = row == null ? classes.GetValueOrDefault(me.ClassId)?.AttackPower ?? 1 : row.Power + row.PowerPerLevel * (skill!.Level - 1);
		if (row == null && spells.FirstOrDefault(s => s.Id == me.Readied) is { } readied)
		{
			power += readied.Power;
			result.Overlays.Add(readied.Id);
			me.Readied = 0;
		}
		if (kernel == "ready") me.Readied = row!.Id;
		var mob = Striking.Contains(kernel) ? Actors.FirstOrDefault(a => a.Kind == "mob" && a.MapId == me.MapId && a.X == cast.TargetX && a.Y == cast.TargetY) : null;
		if (mob != null)
		{
			mob.Hp = Math.Max(0, mob.Hp - power);
			mob.Foe = me.Id;
			result.Hits.Add(new HitEvent { TargetId = mob.Id, Amount = power, HpAfter = mob.Hp, Killed = mob.Hp == 0, X = mob.X, Y = mob.Y });
		}
		var ally = kernel == "heal" ? Playing().Select(s => s.Character!).FirstOrDefault(c => c.MapId == me.MapId && c.X == cast.TargetX && c.Y == cast.TargetY && c.Hp > 0) : null;
		if (ally != null) ally.Hp = Math.Min(ally.MaxHp, ally.Hp + power);
		if (kernel == "teleport" && Walkable(me, cast.TargetX, cast.TargetY) && !Occupied(me.MapId, cast.TargetX, cast.TargetY))
		{
			me.X = cast.TargetX;
			me.Y = cast.TargetY;
			ally = me;
		}
		if (kernel is "toggle" or "stance") skill!.Toggled = !skill.Toggled;
		result.CasterHp = me.Hp;
		result.CasterMp = me.Mp;
		ToMap(me.MapId, result, MsgType.CastResult);
		if (ally != null) ToMap(me.MapId, ally.State(), MsgType.Entity);
		// The group's frames show the healed hp.
		if (kernel == "heal" && ally?.Party != null) SendParty(ally);
		if (kernel == "summon")
		{
			var pet = new Actor { Id = ++lastId, Kind = "summon", Name = world.Pet.Name, Sprite = world.Pet.Sprite, MapId = me.MapId, Hp = world.Pet.Hp, MaxHp = world.Pet.Hp, Owner = me.Id };
			(pet.X, pet.Y) = Beside(me);
			Actors.Add(pet);
			ToMap(me.MapId, pet.State(), MsgType.Entity);
			SendParty(me);
		}
		if (kernel is "toggle" or "stance")
		{
			var progress = Progress(me);
			progress.Skills.AddRange(me.Skills);
			session.Send(progress, MsgType.Progress);
		}
		if (mob == null) return;
		ToMap(me.MapId, mob.State(), MsgType.Entity);
		if (mob.Hp == 0) Kill(session, mob);
	}

	/// <summary>The killer gets the mob's max hp as xp and the levels it reaches; the body goes after 2 s
	/// and the mob stands again after 30 s.</summary>
	private void Kill(Session session, Actor mob)
	{
		Actors.Remove(mob);
		mob.Foe = 0;
		mob.Due = Environment.TickCount64 + 30000;
		Gain(session, mob.MaxHp);
		Later(2000, () => ToMap(mob.MapId, new Despawn { Id = mob.Id }, MsgType.Despawn));
		Later(30000, () =>
		{
			mob.Hp = mob.MaxHp;
			Actors.Add(mob);
			ToMap(mob.MapId, mob.State(), MsgType.Entity);
		});
	}

	/// <summary>A monster with a blow strikes at its pace: the player who hit it last, or (an aggressive one) any
	/// player, beside it and off safe ground; an aggressive one doesn't see a staff member's Hidden mode. The player's
	/// class defence (data/classes.json) takes from the blow; a blow it takes whole is a miss. Hp 0 is death, which
	/// Superman mode keeps off at 1.</summary>
	private void Strike()
	{
		long now = Environment.TickCount64;
		foreach (var mob in Actors.Where(a => a.Kind == "mob" && a.Attack > 0 && a.NextBlow <= now).ToList())
		{
			var foe = Playing().Select(s => s.Character!).Where(c => c.MapId == mob.MapId && c.Hp > 0 && !Safe(c)
					&& Math.Max(Math.Abs(c.X - mob.X), Math.Abs(c.Y - mob.Y)) == 1 && (mob.Aggressive && !c.Hidden || c.Id == mob.Foe))
				.OrderBy(c => c.Id != mob.Foe).FirstOrDefault();
			if (foe == null) continue;
			mob.NextBlow = now + mob.Pace;
			int amount = Math.Max(0, mob.Attack - (classes.GetValueOrDefault(foe.ClassId)?.Defence ?? 0));
			foe.Hp = Math.Max(foe.Superman ? 1 : 0, foe.Hp - amount);
			var blow = new CastResult
			{
				CasterId = mob.Id, Kernel = "melee", OriginX = mob.X, OriginY = mob.Y, TargetX = foe.X, TargetY = foe.Y,
				Direction = Facing(mob.X, mob.Y, foe.X, foe.Y), CasterHp = mob.Hp,
			};
			blow.Hits.Add(new HitEvent { TargetId = foe.Id, Amount = amount, HpAfter = foe.Hp, Killed = foe.Hp == 0, X = foe.X, Y = foe.Y });
			ToMap(mob.MapId, blow, MsgType.CastResult);
			if (foe.Party != null) SendParty(foe);
		}
	}

	private int ToNext(Character me) => me.Level < exp.Count ? (int)exp[me.Level] : 0;

	private Progress Progress(Character me) => new() { Level = me.Level, Xp = me.Xp, XpToNext = ToNext(me) };

	/// <summary>Adds xp and the levels it reaches; the map sees a level-up.</summary>
	private void Gain(Session session, int xp)
	{
		var me = session.Character!;
		int was = me.Level;
		me.Xp += xp;
		while (me.Level < exp.Count && me.Xp >= exp[me.Level]) me.Level++;
		session.Send(Progress(me), MsgType.Progress);
		if (me.Level > was) ToMap(me.MapId, new CastResult { CasterId = me.Id, Vfx = "level" }, MsgType.CastResult);
	}

	/// <summary>Runs <paramref name="act"/> under the gate after <paramref name="ms"/>.</summary>
	private void Later(int ms, Action act) => Task.Delay(ms).ContinueWith(_ => { lock (Gate) act(); });

	/// <summary>Province cells 'S' and 'P' are town; caves and maps with their own file have none.</summary>
	private bool Safe(Character c) => c.Cave == null && !charts.ContainsKey(c.MapId) && Cell(c.X, c.Y) is 'S' or 'P';

	/// <summary>The dead stand up whole at the start cell.</summary>
	private void OnResurrect(Session session)
	{
		if (session.Character is not { } me) return;
		if (me.Hp > 0)
		{
			Deny(session, "resurrect", "You are not dead.");
			return;
		}
		me.Hp = me.MaxHp;
		me.Mp = me.MaxMp;
		Place(session, world.Map, world.StartX, world.StartY);
	}

	private void OnAttackMode(Session session, AttackMode mode)
	{
		if (session.Character is not { } me) return;
		me.AttackMode = mode.Mode;
		session.Send(mode, MsgType.AttackMode);
	}

	private void OnSetBar(Session session, SetBar bar)
	{
		if (session.Character is not { } me) return;
		me.ActionBar.Clear();
		me.ActionBar.AddRange(bar.Spells);
	}

	/// <summary>A socket stone opens the spell's next socket, up to three.</summary>
	private void OnOpenSocket(Session session, OpenSocket open)
	{
		if (session.Character is not { } me) return;
		var skill = me.Skills.FirstOrDefault(s => s.SpellId == open.SpellId);
		var stone = Bagged(me, open.StoneId);
		string? reason = skill == null ? "Unknown spell." : stone?.Kind != "stone" ? "No socket stone." : skill.OpenedSockets >= 3 ? "Every socket is open." : null;
		if (reason != null) { Refuse(session, reason); return; }
		if (--stone!.Count < 1) me.Items.Remove(stone);
		skill!.OpenedSockets++;
		Result(session, skill);
	}

	/// <summary>A gem from the bag goes into an opened, empty socket.</summary>
	private void OnSocketGem(Session session, SocketGem socket)
	{
		if (session.Character is not { } me) return;
		var skill = me.Skills.FirstOrDefault(s => s.SpellId == socket.SpellId);
		var gem = Bagged(me, socket.GemId);
		string? reason = skill == null ? "Unknown spell." : gem?.Kind != "gem" ? "No such gem."
			: socket.SocketIndex >= skill.OpenedSockets || skill.Sockets.Any(g => g.Index == socket.SocketIndex) ? "That socket is not free." : null;
		if (reason != null) { Refuse(session, reason); return; }
		if (--gem!.Count < 1) me.Items.Remove(gem);
		skill!.Sockets.Add(new SocketedGem { Index = socket.SocketIndex, Shape = gem.Shape, Tier = gem.Tier });
		Result(session, skill);
	}
}

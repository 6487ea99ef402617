// Stands in for the game server (a separate program, not in this repository): the staff tools.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	private readonly LinksFile links;
	private readonly List<Named> monsters;

	/// <summary>Staff tools answer admin accounts only; others are refused.</summary>
	private bool Staff(Session session, string action)
	{
		if (session.Character == null) return false;
		if (session.Account!.Role == "admin") return true;
		Deny(session, action, "Staff only.");
		return false;
	}

	private void OnGmMode(Session session, GmMode mode)
	{
		if (!Staff(session, "mode")) return;
		(session.Character!.Superman, session.Character.Hidden) = (mode.Superman, mode.Hidden);
		session.Send(mode, MsgType.GmMode);
	}

	/// <summary>To a map of data/links.json, at the cell its first gate leads to, else the start.</summary>
	private void OnGmWarp(Session session, GmWarp warp)
	{
		if (!Staff(session, "warp")) return;
		if (!links.Maps.Any(m => m.Id == warp.MapId))
		{
			Deny(session, "warp", $"No map {warp.MapId}.");
			return;
		}
		var gate = links.Gates.FirstOrDefault(g => g.To == warp.MapId);
		Place(session, warp.MapId, gate?.Tx ?? world.StartX, gate?.Ty ?? world.StartY);
	}

	/// <summary>The actors world.json names bosses: up while alive, else the seconds until they stand again.</summary>
	private void OnBossBoard(Session session)
	{
		if (!Staff(session, "boss")) return;
		var board = new BossBoard();
		foreach (var a in world.Actors.Where(a => a.Boss))
			board.Rows.Add(new BossRow { MapId = a.MapId, Name = a.Name, X = a.X, Y = a.Y, Up = a.Hp > 0,
				Seconds = a.Hp > 0 ? 0 : (int)Math.Max(0, (a.Due - Environment.TickCount64 + 999) / 1000) });
		session.Send(board, MsgType.BossBoard);
	}

	/// <summary>Monsters of data/monsters.json, in front of the caller or on the cell given, looking and as
	/// strong as a placed one of the same name.</summary>
	private void OnGmSpawn(Session session, GmSpawn spawn)
	{
		if (!Staff(session, "spawn")) return;
		var me = session.Character!;
		if (monsters.FirstOrDefault(m => m.Id == spawn.MonsterId) is not { } row)
		{
			Deny(session, "spawn", $"No creature {spawn.MonsterId}.");
			return;
		}
		int facing = Array.IndexOf(Facings, me.Direction);
		int x = spawn.AtFeet ? me.X + facing % 3 - 1 : spawn.X, y = spawn.AtFeet ? me.Y + facing / 3 - 1 : spawn.Y;
		var like = world.Actors.FirstOrDefault(a => a.Name == row.Name);
		for (int i = 0; i < spawn.Count; i++)
		{
			var mob = new Actor { Id = ++lastId, Kind = "mob", Name = row.Name, Sprite = like?.Sprite ?? row.Id, MapId = me.MapId, X = x, Y = y, Hp = like?.MaxHp ?? 100,
				Attack = like?.Attack ?? 0, Pace = like?.Pace ?? 0, Aggressive = like?.Aggressive ?? false };
			mob.MaxHp = mob.Hp;
			Actors.Add(mob);
			ToMap(me.MapId, mob.State(), MsgType.Entity);
		}
	}

	/// <summary>Sets the caller's class, level and sex; the class's spells are learnt anew.</summary>
	private void OnStaffEdit(Session session, StaffEdit edit)
	{
		if (!Staff(session, "staff")) return;
		var me = session.Character!;
		(me.ClassId, me.Level, me.Gender) = (edit.ClassId, Math.Clamp(edit.Level, 1, 99), edit.Gender);
		me.Skills = ClassSkills(me.ClassId);
		var progress = Progress(me);
		progress.ClassId = me.ClassId;
		progress.Gender = me.Gender;
		progress.Skills.AddRange(me.Skills);
		session.Send(progress, MsgType.Progress);
		ToMap(me.MapId, me.State(), MsgType.Entity);
	}

	private sealed class Named { public string Id = "", Name = ""; }
	private sealed class LinkGate { public string To = ""; public int Tx, Ty; }
	private sealed class LinksFile { public List<Named> Maps = new(); public List<LinkGate> Gates = new(); }
	private sealed class MonsterFile { public List<Named> Monsters = new(); }
}

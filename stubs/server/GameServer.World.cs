// Stands in for the game server (a separate program, not in this repository): the map, walking, chat, leaving.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	/// <summary>Facing for a step's sign (dx, dy), indexed (dx+1) + 3(dy+1); 0 is up, clockwise.</summary>
	private static readonly int[] Facings = { 7, 0, 1, 6, -1, 2, 5, 4, 3 };

	/// <summary>Self and every actor on the map.</summary>
	private void SendSnapshot(Session session)
	{
		var me = session.Character!;
		var snapshot = new WorldSnapshot { MapId = me.MapId, Cave = me.Cave != null, X = me.X, Y = me.Y };
		snapshot.Entities.AddRange(Actors.Where(a => a.MapId == me.MapId).Select(a => a.State())
			.Concat(Playing().Select(s => s.Character!).Where(c => c.MapId == me.MapId).Select(c => c.State())));
		session.Send(snapshot, MsgType.Snapshot);
	}

	private void OnMove(Session session, Move move)
	{
		if (session.Character is not { } me) return;
		int dx = move.X - me.X, dy = move.Y - me.Y;
		// Staff may warp to any cell by clicking the map.
		string? reason = session.Account!.Role == "admin" ? null
			: Math.Max(Math.Abs(dx), Math.Abs(dy)) > 2 ? "Too far."
			: !Walkable(me, move.X, move.Y) ? "Blocked."
			: Occupied(me.MapId, move.X, move.Y) ? "Occupied."
			: null;
		if (reason != null)
		{
			session.Send(new Reject { Action = "move", Reason = reason, X = me.X, Y = me.Y }, MsgType.Reject);
			return;
		}
		Face(me, move.X, move.Y);
		me.X = move.X;
		me.Y = move.Y;
		ToMap(me.MapId, me.State(), MsgType.Entity);
		Follow(me, Math.Sign(dx), Math.Sign(dy));
	}

	/// <summary>The facing from x, y toward tx, ty; -1 on the same cell.</summary>
	private static int Facing(int x, int y, int tx, int ty) => Facings[Math.Sign(tx - x) + 1 + 3 * (Math.Sign(ty - y) + 1)];

	private static void Face(Character c, int x, int y)
	{
		if (Facing(c.X, c.Y, x, y) is int facing and >= 0) c.Direction = facing;
	}

	/// <summary>The province cell; outside it is '#'.</summary>
	private char Cell(int x, int y) => y >= 0 && y < province.Rows.Count && x >= 0 && x < province.Rows[y].Length ? province.Rows[y][x] : '#';

	/// <summary>An NPC, monster or player stands there (ground items don't block).</summary>
	private bool Occupied(string mapId, int x, int y) =>
		Actors.Any(a => a.MapId == mapId && a.X == x && a.Y == y && a.Kind != "item")
		|| Playing().Any(s => s.Character!.MapId == mapId && s.Character.X == x && s.Character.Y == y);

	/// <summary>Plain text is said to the map, "!text" shouted to everyone, "/name text" whispered, "!~text" told the guild.</summary>
	private void OnSay(Session session, Say say)
	{
		if (session.Character is not { } me) return;
		string text = say.Text;
		if (text.StartsWith("!~")) GuildSay(me, text[2..]);
		else if (text.StartsWith('!'))
		{
			var shout = new ChatLine { Text = $"{me.Name}: {text[1..]}", Kind = ChatKind.ChatShout };
			foreach (var s in Playing()) s.Send(shout, MsgType.Chat);
		}
		else if (text.StartsWith('/'))
		{
			int cut = text.IndexOf(' ');
			string name = cut < 0 ? text[1..] : text[1..cut];
			var to = Playing().FirstOrDefault(s => s.Character!.Name == name);
			if (to == null)
			{
				session.Send(new ChatLine { Text = $"{name} is not online.", Kind = ChatKind.ChatSystem }, MsgType.Chat);
				return;
			}
			var whisper = new ChatLine { Text = $"{me.Name}: {(cut < 0 ? "" : text[(cut + 1)..])}", Kind = ChatKind.ChatWhisper };
			to.Send(whisper, MsgType.Chat);
			if (to != session) session.Send(whisper, MsgType.Chat);
		}
		else ToMap(me.MapId, new ChatLine { Text = $"{me.Name}: {text}", Kind = ChatKind.ChatSay }, MsgType.Chat);
	}

	/// <summary>A closed connection takes its character out of the world.</summary>
	private void Leave(Session session)
	{
		if (session.Character is not { } me) return;
		session.Character = null;
		ToMap(me.MapId, new Despawn { Id = me.Id }, MsgType.Despawn);
	}
}

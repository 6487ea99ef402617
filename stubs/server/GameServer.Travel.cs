// Stands in for the game server (a separate program, not in this repository): caves, the teleport home, rankings, shared map marks.
using Google.Protobuf;
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	private const int CaveW = 24, CaveH = 18;
	/// <summary>Each map with a file under maps/ but the province's, by id.</summary>
	private readonly Dictionary<string, bool[,]> charts = new();

	/// <summary>On a cave mouth 'C' of the province grid (every map here): digs a cave by a random walk from its exit, where the player arrives.</summary>
	private void OnEnterCave(Session session)
	{
		if (session.Character is not { } me) return;
		if (me.Cave != null || Cell(me.X, me.Y) != 'C')
		{
			Deny(session, "cave", "Stand on a cave mouth to enter.");
			return;
		}
		var random = Random.Shared;
		var tiles = new byte[CaveW * CaveH];
		int x = CaveW / 2, y = CaveH / 2;
		for (int i = 0; i < tiles.Length; i++)
		{
			tiles[y * CaveW + x] = 1;
			x = Math.Clamp(x + random.Next(-1, 2), 1, CaveW - 2);
			y = Math.Clamp(y + random.Next(-1, 2), 1, CaveH - 2);
		}
		// Runs of (value, count), at most 255 a run.
		var rle = new List<byte>();
		for (int i = 0; i < tiles.Length; i++)
			if (rle.Count > 0 && rle[^2] == tiles[i] && rle[^1] < 255) rle[^1]++;
			else rle.AddRange(new[] { tiles[i], (byte)1 });
		var cave = new CaveMap { Width = CaveW, Height = CaveH, Rle = ByteString.CopyFrom(rle.ToArray()), ExitX = CaveW / 2, ExitY = CaveH / 2 };
		session.Send(cave, MsgType.CaveMap);
		me.Mouth = (me.MapId, me.X, me.Y);
		Place(session, "cave:" + me.Id, cave.ExitX, cave.ExitY, tiles);
	}

	/// <summary>From the cave's exit back to the mouth it was entered by.</summary>
	private void OnLeaveCave(Session session)
	{
		if (session.Character is not { Cave: not null } me) return;
		if (me.X != CaveW / 2 || me.Y != CaveH / 2)
		{
			Deny(session, "cave", "Stand on the exit to leave.");
			return;
		}
		Place(session, me.Mouth.Map, me.Mouth.X, me.Mouth.Y);
	}

	private void OnHome(Session session, HomeAct act)
	{
		if (session.Character is not { } me || act.Op != "go") return;
		var home = world.Home;
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), left = me.HomeReady - now;
		if (left > 0)
		{
			Deny(session, "home", $"{home.Name} is ready in {left / 60}m {left % 60}s.");
			return;
		}
		me.HomeReady = now + home.Cooldown;
		session.Send(new HomeState { Name = home.Name, ReadyUnix = me.HomeReady }, MsgType.Home);
		Place(session, world.Map, home.X, home.Y);
	}

	/// <summary>Moves a character to a cell of a map (a cave when its tiles are given): the map's players see it
	/// leave and arrive, and it gets the new place's snapshot.</summary>
	private void Place(Session session, string mapId, int x, int y, byte[]? cave = null)
	{
		var me = session.Character!;
		ToMap(me.MapId, new Despawn { Id = me.Id }, MsgType.Despawn, session);
		(me.MapId, me.X, me.Y, me.Cave) = (mapId, x, y, cave);
		SendSnapshot(session);
		ToMap(me.MapId, me.State(), MsgType.Entity, session);
	}

	/// <summary>In a cave any nonzero tile is open; on a map with its own file its open cells; elsewhere the province grid decides.</summary>
	private bool Walkable(Character me, int x, int y) => me.Cave != null ? x >= 0 && y >= 0 && x < CaveW && y < CaveH && me.Cave[y * CaveW + x] != 0
		: charts.TryGetValue(me.MapId, out var open) ? x >= 0 && y >= 0 && x < open.GetLength(0) && y < open.GetLength(1) && open[x, y]
		: Cell(x, y) != '#';

	/// <summary>The open cells of a maps/&lt;id&gt;.map in the classic format src/MirMap.cs reads: width and height (int16) at 4
	/// and 6, then 26-byte cells column by column, closed by bit 0x20000000 of the back image (int32 at 2) or 0x8000 of
	/// the front image (int16 at 12).</summary>
	private static bool[,] OpenCells(byte[] f)
	{
		var open = new bool[BitConverter.ToInt16(f, 4), BitConverter.ToInt16(f, 6)];
		for (int x = 0, p = 8; x < open.GetLength(0); x++)
			for (int y = 0; y < open.GetLength(1); y++, p += 26)
				open[x, y] = (BitConverter.ToInt32(f, p + 2) & 0x20000000) == 0 && (BitConverter.ToInt16(f, p + 12) & 0x8000) == 0;
		return open;
	}

	/// <summary>Every character, online or not.</summary>
	private void OnRank(Session session)
	{
		var board = new RankBoard();
		foreach (var c in Characters.Values)
			board.Rows.Add(new RankRow { Name = c.Name, ClassId = c.ClassId, Level = c.Level, Xp = c.Xp, CharacterId = c.Id, Online = Playing().Any(s => s.Character == c) });
		session.Send(board, MsgType.Rank);
	}

	/// <summary>A shared mark goes to the other players with its owner; the sender keeps its own.</summary>
	private void OnMapMark(Session session, MapMark mark)
	{
		if (session.Character is not { } me) return;
		mark.Owner = me.Id;
		foreach (var s in Playing()) if (s != session) s.Send(mark, MsgType.MapMark);
	}
}

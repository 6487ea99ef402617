// Stands in for the game server (a separate program, not in this repository): the state it keeps in memory.
using System.Net.Sockets;
using Google.Protobuf;
using MirNext.Protocol;

namespace MirNext.StubServer;

/// <summary>A sign-in name with its password, role and characters.</summary>
public sealed class Account
{
	public string Name = "", Password = "", Role = "player";
	public List<ulong> Characters = new();
}

/// <summary>A character of an account, in the world or not.</summary>
public sealed class Character
{
	public ulong Id;
	public string Name = "", ClassId = "", Gender = "", MapId = "";
	public int X, Y, Direction = 4, Hp, MaxHp, Mp, MaxMp, Gold, Level = 1, Xp;
	public List<SkillState> Skills = new();
	public List<Item> Items = new();
	public string[] Belt = { "", "", "", "", "", "" };
	public List<int> ActionBar = new();
	public string AttackMode = "peaceful";
	/// <summary>The "ready" spell that adds to the next swing.</summary>
	public int Readied;
	/// <summary>Befriended character names.</summary>
	public List<string> Friends = new();

	public EntityState State() => new()
	{
		Id = Id, Kind = "player", Name = Name, ClassId = ClassId, Gender = Gender, X = X, Y = Y,
		Direction = Direction, Hp = Hp, MaxHp = MaxHp, Mp = Mp, MaxMp = MaxMp,
	};
}

/// <summary>An NPC, monster or ground item the world file places.</summary>
public sealed class Actor
{
	public ulong Id;
	public string Kind = "", Name = "", Sprite = "", MapId = "";
	public int X, Y, Hp, MaxHp;

	public EntityState State() => new() { Id = Id, Kind = Kind, Name = Name, Sprite = Sprite, X = X, Y = Y, Hp = Hp, MaxHp = MaxHp, Dead = Hp <= 0 };
}

/// <summary>stubs/server/world.json: the one map, where players start, staff names and placed actors.</summary>
public sealed class WorldFile
{
	public string Map = "";
	public int StartX, StartY;
	/// <summary>Account names that get role "admin" when registered.</summary>
	public List<string> Staff = new();
	public List<Actor> Actors = new();
}

/// <summary>One connection: the account signed in on it and the character it plays.</summary>
public sealed class Session(TcpClient client)
{
	public readonly NetworkStream Stream = client.GetStream();
	public Account? Account;
	public Character? Character;

	/// <summary>Writes one frame; a dead socket is left to the reading thread to notice.</summary>
	public void Send(IMessage message, MsgType type)
	{
		try { Stream.Write(FrameCodec.EncodeFrame(message, type)); }
		catch (Exception e) when (e is IOException or ObjectDisposedException) { }
	}

	public void Close() => client.Close();
}

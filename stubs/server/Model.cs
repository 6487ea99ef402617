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
	/// <summary>Items sold to shops, newest first: the buy-back lots.</summary>
	public List<Item> Sold = new();
	/// <summary>Taken quests with their step counts, and the ids of quests turned in.</summary>
	public Dictionary<string, int[]> Quests = new();
	public List<string> QuestsDone = new();
	public Bank Bank = new();
	public Party? Party;
	/// <summary>Who invited this character to a group or a guild, until answered.</summary>
	public Character? PartyInviter, GuildInviter;
	public bool PartyInvites = true, GuildInvites = true;
	/// <summary>What the character's pets were told: all, assist, follow, guard or stay ("" is all).</summary>
	public string PetMode = "";
	/// <summary>The generated cave the character is in (0 is wall), and the mouth it came in by.</summary>
	public byte[]? Cave;
	public (string Map, int X, int Y) Mouth;
	/// <summary>When the teleport home may be used again (unix seconds).</summary>
	public long HomeReady;
	/// <summary>Staff modes, as last echoed.</summary>
	public bool Superman, Hidden;

	public EntityState State() => new()
	{
		Id = Id, Kind = "player", Name = Name, ClassId = ClassId, Gender = Gender, X = X, Y = Y,
		Direction = Direction, Hp = Hp, MaxHp = MaxHp, Mp = Mp, MaxMp = MaxMp,
		WeaponShape = Items.FirstOrDefault(i => i.Equipped == "weapon")?.Shape ?? 0,
		ArmourShape = Items.FirstOrDefault(i => i.Equipped == "armour")?.Shape ?? 0,
	};
}

/// <summary>An NPC, monster or ground item the world file places.</summary>
public sealed class Actor
{
	public ulong Id;
	public string Kind = "", Name = "", Sprite = "", MapId = "";
	public int X, Y, Hp, MaxHp;
	/// <summary>A ground item's bag item, or its gold.</summary>
	public Item? Loot;
	public int Gold;
	public bool Boss;
	/// <summary>A monster's blow, the ms between its blows and whether it strikes whoever stands beside it;
	/// who hit it last and when it may strike next (ms of Environment.TickCount64).</summary>
	public int Attack, Pace;
	public bool Aggressive;
	public ulong Foe;
	public long NextBlow;
	/// <summary>When a killed monster stands again (ms of Environment.TickCount64).</summary>
	public long Due;
	/// <summary>A summon's owner, a character id.</summary>
	public ulong Owner;
	/// <summary>An NPC's talk pages by answer id ("" is the first) and the goods it trades.</summary>
	public Dictionary<string, TalkPage> Pages = new();
	public List<Ware> Goods = new();

	/// <summary>A ground item carries its item's kind as class and its stats blob as ailment.</summary>
	public EntityState State() => new()
	{
		Id = Id, Kind = Kind, Name = Name, Sprite = Sprite, X = X, Y = Y, Hp = Hp, MaxHp = MaxHp, Dead = Kind == "mob" && Hp <= 0,
		ClassId = Loot?.Kind ?? "", Ailment = Loot?.Stats ?? "",
	};
}

/// <summary>A group: its leader and members by character id.</summary>
public sealed class Party
{
	public ulong Leader;
	public List<ulong> Members = new();
}

/// <summary>A guild: members with their rank ids, ranks (the first leads, the last is where newcomers start) and what it keeps.</summary>
public sealed class Guild
{
	public long Id, LastId, BuffUntil;
	public string Name = "", Buff = "";
	public int Gold, Tax;
	public Dictionary<ulong, long> Members = new();
	public List<GuildRank> Ranks = new();
	public List<GuildNotice> Notices = new();
	public List<GuildChatLine> Chat = new();
	public List<GuildLog> Logs = new();
	public List<StorageItem> Items = new();
	/// <summary>Other guild id to "ally", "war", "request" (asked by this guild) or "inbound" (asked of it).</summary>
	public Dictionary<long, string> Relations = new();
}

/// <summary>stubs/server/world.json: the one map, where players start, staff names, placed actors, the summoned pet and home.</summary>
public sealed class WorldFile
{
	public string Map = "";
	public int StartX, StartY;
	/// <summary>Account names that get role "admin" when registered.</summary>
	public List<string> Staff = new();
	/// <summary>What a new character starts with: gold and data/items ids (a repeated potion stacks).</summary>
	public int StartGold;
	public List<string> Kit = new();
	public List<Actor> Actors = new();
	/// <summary>The body a summon spell raises: its name, sprite and hp.</summary>
	public Actor Pet = new();
	/// <summary>Where the teleport home leads, on the map, and its cooldown in seconds.</summary>
	public HomePoint Home = new();
	public List<QuestRow> Quests = new();
}

public sealed class HomePoint
{
	public string Name = "";
	public int X, Y, Cooldown;
}

/// <summary>What an NPC says on one page, the answers offered and whether its shop shows.</summary>
public sealed class TalkPage
{
	public List<string> Lines = new();
	public List<NpcChoice> Choices = new();
	public bool Shop;
}

/// <summary>A good an NPC trades: a data/items id, its price, what the shop pays and the stock (-1 unlimited).</summary>
public sealed class Ware
{
	public string Item = "";
	public int Price, Sell, Stock;
}

/// <summary>A quest its giver (an NPC's name) offers; a step counts talking to the NPC it names.</summary>
public sealed class QuestRow
{
	public string Id = "", Title = "", Story = "", Giver = "";
	public List<QuestStepRow> Steps = new();
	public int RewardExp, RewardGold;
}

public sealed class QuestStepRow
{
	public string Label = "", Talk = "";
	public int Need;
}

/// <summary>A character's storage: gold, the slots of each tab, the items with their tab and slot, the NPC it was opened at.</summary>
public sealed class Bank
{
	public int Gold;
	public List<int> Slots = new() { 10 };
	public List<StorageItem> Items = new();
	public ulong NpcId;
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

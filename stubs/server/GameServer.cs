// Stands in for the game server (a separate program, not in this repository): listener, state and dispatch.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MirNext.Protocol;

namespace MirNext.StubServer;

/// <summary>
/// Answers the client's requests from in-memory state, one thread per connection. Every handler
/// runs under <see cref="Gate"/>; tests take the same lock to read the state.
/// </summary>
public sealed partial class GameServer
{
	private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, IncludeFields = true };

	public readonly object Gate = new();
	public readonly Dictionary<string, Account> Accounts = new();
	public readonly Dictionary<ulong, Character> Characters = new();
	public readonly List<Session> Sessions = new();
	public readonly List<Actor> Actors = new();

	private readonly WorldFile world;
	private readonly ProvinceFile province;
	private readonly Dictionary<string, ClassPower> classes;
	private readonly List<SpellRow> spells = new();
	private readonly List<long> exp;
	/// <summary>Characters and world actors share one id space; 0 is never used.</summary>
	private ulong lastId;
	private TcpListener? listener;
	/// <summary>Lets the monsters strike (GameServer.Combat.cs) ten times a second.</summary>
	private Timer? blows;

	/// <summary>root is the repo root (res://) holding data/.</summary>
	public GameServer(string root, string worldFile)
	{
		T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json)!;
		string data = Path.Combine(root, "data");
		province = Read<ProvinceFile>(Path.Combine(data, "province.json"));
		foreach (string file in Directory.GetFiles(Path.Combine(root, "maps"), "*.map"))
			if (Path.GetFileNameWithoutExtension(file) is var id && id != province.Id) charts[id] = OpenCells(File.ReadAllBytes(file));
		classes = Read<ClassFile>(Path.Combine(data, "classes.json")).Classes;
		exp = Read<ProgressTable>(Path.Combine(data, "progress.json")).Exp;
		foreach (string file in Directory.GetFiles(Path.Combine(data, "spells"), "*.json").Order(StringComparer.Ordinal))
			spells.AddRange(Read<SpellFile>(file).Spells);
		foreach (string file in Directory.GetFiles(Path.Combine(data, "items"), "*.json"))
			foreach (var row in Read<ItemFile>(file).Bases) bases[row.Id] = row;
		var potions = Read<PotionFile>(Path.Combine(data, "potions.json"));
		stackSize = potions.StackSize > 0 ? potions.StackSize : 20;
		foreach (var row in potions.Items) supplies[row.Name] = row;
		links = Read<LinksFile>(Path.Combine(data, "links.json"));
		monsters = Read<MonsterFile>(Path.Combine(data, "monsters.json")).Monsters;
		world = Read<WorldFile>(worldFile);
		foreach (var actor in world.Actors)
		{
			actor.Id = ++lastId;
			actor.MapId = world.Map;
			actor.MaxHp = actor.Hp;
			Actors.Add(actor);
		}
	}

	/// <summary>Listens on 127.0.0.1; port 0 takes any free port. Returns the port.</summary>
	public int Start(int port)
	{
		listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		blows = new Timer(_ => { lock (Gate) Strike(); }, null, 100, 100);
		new Thread(Accept) { IsBackground = true }.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	/// <summary>Stops listening and closes every connection.</summary>
	public void Stop()
	{
		listener?.Stop();
		blows?.Dispose();
		lock (Gate) foreach (var session in Sessions) session.Close();
	}

	private void Accept()
	{
		while (true)
		{
			Session session;
			try { session = new Session(listener!.AcceptTcpClient()); }
			catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
			lock (Gate) Sessions.Add(session);
			new Thread(() => Serve(session)) { IsBackground = true }.Start();
		}
	}

	private void Serve(Session session)
	{
		try
		{
			while (true)
			{
				var envelope = FrameCodec.ReadEnvelope(session.Stream);
				lock (Gate) Handle(session, envelope);
			}
		}
		catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException) { }
		lock (Gate)
		{
			Leave(session);
			Sessions.Remove(session);
		}
		session.Close();
	}

	/// <summary>One case per request type the stand-in answers; others are dropped.</summary>
	private void Handle(Session session, Envelope envelope)
	{
		var payload = envelope.Payload;
		switch (envelope.Type)
		{
			case MsgType.Auth: OnAuth(session, Auth.Parser.ParseFrom(payload)); break;
			case MsgType.CreateCharacter: OnCreateCharacter(session, CreateCharacter.Parser.ParseFrom(payload)); break;
			case MsgType.EnterWorld: OnEnterWorld(session, EnterWorld.Parser.ParseFrom(payload)); break;
			case MsgType.Move: OnMove(session, Move.Parser.ParseFrom(payload)); break;
			case MsgType.Say: OnSay(session, Say.Parser.ParseFrom(payload)); break;
			case MsgType.Look: OnLook(session, LookAct.Parser.ParseFrom(payload)); break;
			case MsgType.Friend: OnFriend(session, FriendAct.Parser.ParseFrom(payload)); break;
			case MsgType.Place: OnPlace(session, ItemAction.Parser.ParseFrom(payload)); break;
			case MsgType.Equip: OnEquip(session, ItemAction.Parser.ParseFrom(payload)); break;
			case MsgType.UseItem: OnUseItem(session, ItemAction.Parser.ParseFrom(payload)); break;
			case MsgType.DropItem: OnDropItem(session, ItemAction.Parser.ParseFrom(payload)); break;
			case MsgType.Pickup: OnPickup(session, ItemAction.Parser.ParseFrom(payload)); break;
			case MsgType.SetBelt: OnSetBelt(session, ItemAction.Parser.ParseFrom(payload)); break;
			case MsgType.GrantItem: OnGrantItem(session, GrantItem.Parser.ParseFrom(payload)); break;
			case MsgType.Talk: OnTalk(session, Talk.Parser.ParseFrom(payload)); break;
			case MsgType.Shop: OnShop(session, ShopOrder.Parser.ParseFrom(payload)); break;
			case MsgType.QuestAct: OnQuestAct(session, QuestAct.Parser.ParseFrom(payload)); break;
			case MsgType.Storage: OnStorage(session, StorageAct.Parser.ParseFrom(payload)); break;
			case MsgType.Party: OnParty(session, PartyAct.Parser.ParseFrom(payload)); break;
			case MsgType.Pet: OnPet(session, PetAct.Parser.ParseFrom(payload)); break;
			case MsgType.Guild: OnGuild(session, GuildAct.Parser.ParseFrom(payload)); break;
			case MsgType.EnterCave: OnEnterCave(session); break;
			case MsgType.LeaveCave: OnLeaveCave(session); break;
			case MsgType.Home: OnHome(session, HomeAct.Parser.ParseFrom(payload)); break;
			case MsgType.Rank: OnRank(session); break;
			case MsgType.MapMark: OnMapMark(session, MapMark.Parser.ParseFrom(payload)); break;
			case MsgType.GmMode: OnGmMode(session, GmMode.Parser.ParseFrom(payload)); break;
			case MsgType.GmWarp: OnGmWarp(session, GmWarp.Parser.ParseFrom(payload)); break;
			case MsgType.BossBoard: OnBossBoard(session); break;
			case MsgType.GmSpawn: OnGmSpawn(session, GmSpawn.Parser.ParseFrom(payload)); break;
			case MsgType.StaffEdit: OnStaffEdit(session, StaffEdit.Parser.ParseFrom(payload)); break;
			case MsgType.Cast: OnCast(session, Cast.Parser.ParseFrom(payload)); break;
			case MsgType.Resurrect: OnResurrect(session); break;
			case MsgType.AttackMode: OnAttackMode(session, AttackMode.Parser.ParseFrom(payload)); break;
			case MsgType.SetBar: OnSetBar(session, SetBar.Parser.ParseFrom(payload)); break;
			case MsgType.OpenSocket: OnOpenSocket(session, OpenSocket.Parser.ParseFrom(payload)); break;
			case MsgType.SocketGem: OnSocketGem(session, SocketGem.Parser.ParseFrom(payload)); break;
		}
	}

	/// <summary>The characters in the world, with their sessions.</summary>
	private IEnumerable<Session> Playing() => Sessions.Where(s => s.Character != null);

	/// <summary>Sends to every player on a map, leaving out one session when given.</summary>
	private void ToMap(string mapId, Google.Protobuf.IMessage message, MsgType type, Session? except = null)
	{
		foreach (var s in Playing())
			if (s != except && s.Character!.MapId == mapId) s.Send(message, type);
	}

	private sealed class ClassFile { public Dictionary<string, ClassPower> Classes = new(); }
	private sealed class SpellFile { public List<SpellRow> Spells = new(); }
}

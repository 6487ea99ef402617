extern alias server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Godot;
using Google.Protobuf;
using MirNext;
using MirNext.Host;
using MirNext.Protocol;
using Xunit;
using Character = server::MirNext.StubServer.Character;
using GameServer = server::MirNext.StubServer.GameServer;

// The game's engine state is global: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program as a new user finds it: a fresh install (a copy of the shipped res:// files), a fresh
/// user://, the update stand-in serving stubs/patch and the game server stand-in on a free port.
/// </summary>
public sealed class Game : IDisposable
{
	public static readonly string Repo = Driver.FindRoot(AppContext.BaseDirectory);
	public readonly string Root = Directory.CreateTempSubdirectory("mirnext-res-").FullName;
	public readonly string User = Directory.CreateTempSubdirectory("mirnext-user-").FullName;
	public readonly GameServer Server = new(Repo, Path.Combine(Repo, "stubs/server/world.json"));
	public readonly string Address;
	public Driver Driver = null!;
	/// <summary>The static fields of the options the game reads from user://, as a new program has them.</summary>
	private static readonly (FieldInfo, object?)[] Fresh = new[] { typeof(MirNext.ArtOptions), typeof(MirNext.UiLook), typeof(MirNext.Nameplates), typeof(MirNext.MapViewOptions) }
		.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).Where(f => !f.IsInitOnly)
		.Select(f => (f, f.GetValue(null))).ToArray();

	public Game()
	{
		foreach (string dir in new[] { "data", "Shaders", "assets", "art", "maps" }) Copy(Path.Combine(Repo, dir), Path.Combine(Root, dir));
		File.Copy(Path.Combine(Repo, "project.godot"), Path.Combine(Root, "project.godot"));
		UpdateSource.Start();
		Address = "127.0.0.1:" + Server.Start(0);
	}

	/// <summary>Starts the program and waits for the file check to unlock sign-in.</summary>
	public Driver Launch()
	{
		// The art the game opened stays open for the process; each start here is a new program.
		((System.Collections.IDictionary)typeof(MirNext.MirLib).GetField("open", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
		typeof(MirNext.Paperdoll).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
		typeof(MirNext.PatchNews).GetField("ready", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
		// So do the options it read from user://.
		foreach (var (field, value) in Fresh) field.SetValue(null, value);
		Driver = Driver.Start(Root, User);
		Assert.True(Driver.WaitUntil(() => !MirNext.Patcher.Running, 3000));
		Driver.Frames(2);
		return Driver;
	}

	/// <summary>The screen's lines without their indents.</summary>
	public string Screen() => string.Join("\n", Driver.Screen().Split('\n').Select(l => l.Trim()));

	public bool Shows(string text, int frames = 1500) => Driver.WaitUntil(() => Screen().Contains(text), frames);

	/// <summary>How many lines of the screen are <paramref name="t"/>.</summary>
	public int Lines(string t) => Screen().Split('\n').Count(l => l == t);

	/// <summary>Every node of the game, in tree order.</summary>
	public IEnumerable<Node> Nodes() => All(Driver.Main);

	private static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);

	/// <summary>Reads or changes the one character under the server's lock.</summary>
	public T Me<T>(Func<Character, T> f)
	{
		lock (Server.Gate) return f(Server.Characters.Values.Single());
	}

	public UiWindow Chat() => Nodes().OfType<UiWindow>().Single(w => w.LayoutId == "chat");

	/// <summary>A cell of the open bag.</summary>
	public Button BagCell(int slot) => Nodes().OfType<GridContainer>().First(g => g.Columns == 8 && g.IsVisibleInTree()).GetChild<Button>(slot);

	/// <summary>The topmost bag cell showing the named item (cells show no text).</summary>
	public Button BagCell(string item)
	{
		string id = Me(c => c.Items.First(i => i.Name == item).Id.ToString());
		return Nodes().OfType<Button>().Last(b => b.IsVisibleInTree() && b.GetMeta("id", "").AsString() == id);
	}

	/// <summary>Types the account and server into the login page and presses a button.</summary>
	public void Account(string button, string name, string password)
	{
		Driver.Type("account name", name);
		Driver.Type("password", password);
		Driver.Type(ServerField(), Address);
		Driver.Press(button);
	}

	/// <summary>The server field is named by what it holds: it is the login page's field with no placeholder.</summary>
	public string ServerField()
	{
		foreach (string line in Driver.Screen().Split('\n'))
			if (line.Trim() is var t && t.StartsWith("{|")) return t[2..^1];
		throw new InvalidOperationException("no server field");
	}

	/// <summary>Registers, creates one character and enters the world with it, where <paramref name="place"/> shows;
	/// <paramref name="before"/> runs just before.</summary>
	public void EnterWorld(string account, string character, string cls = "Wizard", Action? before = null, string place = "\nGreenfield\n")
	{
		Account("Create account", account, "pw");
		Assert.True(Shows("Choose a character"), Driver.Screen());
		Driver.Type("character name", character);
		Driver.Pick(cls);
		Driver.Press("Create character");
		Assert.True(Shows(cls + "   ·"), Driver.Screen());
		before?.Invoke();
		Driver.Press(character);
		Assert.True(Shows(place), Driver.Screen());
	}

	/// <summary>Starts the program again on the same user folder and enters the world as <paramref name="character"/>.</summary>
	public void Restart(string account, string character)
	{
		Launch();
		Account("Sign in", account, "pw");
		Assert.True(Shows("Choose a character"));
		Driver.Press(character);
		Assert.True(Shows("[Options]"));
	}

	/// <summary>A second player as a plain protocol client: signs up, creates a warrior, enters and steps to x, y.</summary>
	public TcpClient Join(string account, string name, int x, int y)
	{
		var client = new TcpClient("127.0.0.1", int.Parse(Address.Split(':')[1]));
		client.ReceiveTimeout = 5000;
		Send(client, new Auth { Name = account, Password = "pw", Register = true }, MsgType.Auth);
		Send(client, new CreateCharacter { Name = name, ClassId = "warrior", Gender = "male" }, MsgType.CreateCharacter);
		var ok = Next(client, MsgType.AuthOk, AuthOk.Parser, a => a.Characters.Count > 0);
		Send(client, new MirNext.Protocol.EnterWorld { CharacterId = ok.Characters[0].Id }, MsgType.EnterWorld);
		Send(client, new Move { X = x, Y = y }, MsgType.Move);
		Next(client, MsgType.Entity, EntityState.Parser);
		return client;
	}

	public static void Send(TcpClient c, IMessage m, MsgType t) => c.GetStream().Write(FrameCodec.EncodeFrame(m, t));

	/// <summary>The next message of type <paramref name="t"/> the client reads (that <paramref name="ok"/> accepts).</summary>
	public static T Next<T>(TcpClient c, MsgType t, MessageParser<T> p, Func<T, bool>? ok = null) where T : IMessage<T>
	{
		while (true)
			if (FrameCodec.ReadEnvelope(c.GetStream()) is var e && e.Type == t && p.ParseFrom(e.Payload) is var m && (ok == null || ok(m))) return m;
	}

	public void Dispose()
	{
		Driver?.Stop();
		Server.Stop();
		Directory.Delete(Root, true);
		Directory.Delete(User, true);
	}

	private static void Copy(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
		foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
	}
}

/// <summary>The update server stand-in (README): python's http.server on project.godot's address.</summary>
public static class UpdateSource
{
	private static Process? server;

	public static void Start()
	{
		if (server != null || Listening(7401)) return;
		server = Serve(Path.Combine(Game.Repo, "stubs/patch"), 7401);
		AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
	}

	/// <summary>Serves <paramref name="folder"/> as an update source on <paramref name="port"/>, once it listens.</summary>
	public static Process Serve(string folder, int port)
	{
		var process = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{folder}\"")
			{ RedirectStandardError = true, RedirectStandardOutput = true })!;
		process.BeginErrorReadLine();
		process.BeginOutputReadLine();
		for (int i = 0; i < 100 && !Listening(port); i++) System.Threading.Thread.Sleep(50);
		return process;
	}

	private static bool Listening(int port)
	{
		try { using var probe = new TcpClient("127.0.0.1", port); return true; }
		catch (SocketException) { return false; }
	}
}

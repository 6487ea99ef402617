extern alias server;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Godot;
using MirNext;
using MirNext.Protocol;
using Xunit;

/// <summary>Jobs 23-26, 41, 81-83: the character sheet, the spell book, the player menu, inspect and friends.</summary>
public class HudTests
{
	[Fact]
	public void CharacterSheetShowsTheAttributesAndTheCarryWeights()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ann", "Ann");
		game.Driver.Key("C");
		game.Driver.Press("Attributes");
		Assert.True(game.Shows("Spell Power"));
		string sheet = Flat(game.Driver.Screen());
		foreach (string row in new[] { "Avg item level 1", "Spell Power\n9", "Health\n100", "Mana\n50", "Fire\n0\n0%", "Bleed Chance\n0%" })
			Assert.Contains(row, sheet);
		// The carry meters' tips: the starting sword (5) and four potions (1 each) are in the bag, nothing is worn, the caps are a level 1 wizard's.
		foreach (var (caption, tip) in new[] { ("Bag", "9 / 100"), ("Wear", "0 / 30"), ("Hand", "0 / 30") })
			Assert.Equal(tip, All(game.Driver.Main).OfType<Label>().Single(l => l.Text == caption && l.IsVisibleInTree()).GetParent().GetChild<Control>(1).TooltipText);
		game.Driver.Press("Attributes");
		Assert.DoesNotContain("Spell Power", game.Driver.Screen());
	}

	[Fact]
	public void SpellBookShowsEachSpellWithItsElementAndDescription()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("bea", "Bea");
		game.Driver.Key("S");
		string book = Flat(game.Driver.Screen());
		Assert.Contains("[(Fire Bolt\nFire\nHurls a bolt of fire at the target.)]\n[FIRE BOLT]", book);
		Assert.Contains("[(Ward\nRaises a shield that soaks up damage.)]\n[WARD]", book);
	}

	[Fact]
	public void AnOpenSocketInTheBookShowsTheSkillPage()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("cal", "Cal", before: () => { lock (game.Server.Gate) game.Server.Characters.Values.Single().Skills[0].OpenedSockets = 1; });
		game.Driver.Key("S");
		game.Driver.Press("Open. Choose a gem on the Skill page.");
		Assert.Contains("Sockets\n[Fire Bolt v]", Flat(game.Driver.Screen()));
	}

	[Fact]
	public void PlayerMenuInspectsBefriendsAndTheFriendsListWhispers()
	{
		using var game = new Game();
		// The plain player body's 32 standing frames, so a click can hit it.
		game.WriteArt("CArmour/00.mir", 32);
		using var bo = Join(game, "bob", "Bo", 10, 8);
		game.Launch();
		game.EnterWorld("dan", "Dan");
		Assert.True(game.Driver.WaitUntil(() => Flat(game.Driver.Screen()).Contains("\nBo\n")));
		Menu(game);
		Assert.Contains("- Add friend\n- Inspect\n- Invite to group", Flat(game.Driver.Screen()));
		game.Driver.Pick("Inspect");
		Assert.True(game.Shows("Bo  Lv 1  Warrior"), game.Driver.Screen());
		Assert.Contains("Attack Power\n8", Flat(game.Driver.Screen()));
		Menu(game);
		game.Driver.Pick("Add friend");
		game.Driver.Key("F");
		Assert.True(game.Shows("Online"));
		lock (game.Server.Gate) Assert.Equal("Bo", game.Server.Characters.Values.Single(c => c.Name == "Dan").Friends.Single());
		game.Driver.Press("Whisper");
		Assert.Contains("{Say, ! shout, /name whisper|/Bo }", game.Driver.Screen());
		Menu(game);
		Assert.Contains("- Remove friend", game.Driver.Screen());
	}

	/// <summary>Ctrl+right-click on the other player (x 10, y 8).</summary>
	static void Menu(Game game)
	{
		game.Driver.Hold("Ctrl");
		game.Driver.Click(10, 8, right: true);
		game.Driver.Release("Ctrl");
	}

	/// <summary>The screen's lines without their indents.</summary>
	internal static string Flat(string screen) => string.Join("\n", screen.Split('\n').Select(l => l.Trim()));

	static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);

	/// <summary>A second player as a plain protocol client: signs up, creates a warrior, enters and steps to x, y.</summary>
	internal static TcpClient Join(Game game, string account, string name, int x, int y)
	{
		var client = new TcpClient("127.0.0.1", int.Parse(game.Address.Split(':')[1]));
		client.ReceiveTimeout = 5000;
		var stream = client.GetStream();
		void Send(Google.Protobuf.IMessage m, MsgType t) => stream.Write(FrameCodec.EncodeFrame(m, t));
		Send(new Auth { Name = account, Password = "pw", Register = true }, MsgType.Auth);
		Send(new CreateCharacter { Name = name, ClassId = "warrior", Gender = "male" }, MsgType.CreateCharacter);
		AuthOk ok;
		do ok = AuthOk.Parser.ParseFrom(Next(stream, MsgType.AuthOk).Payload); while (ok.Characters.Count == 0);
		Send(new EnterWorld { CharacterId = ok.Characters[0].Id }, MsgType.EnterWorld);
		Send(new Move { X = x, Y = y }, MsgType.Move);
		Next(stream, MsgType.Entity);
		return client;
	}

	internal static Envelope Next(Stream s, MsgType type)
	{
		Envelope e;
		do e = FrameCodec.ReadEnvelope(s); while (e.Type != type);
		return e;
	}

}

extern alias server;
using System.Linq;
using System.Net.Sockets;
using Godot;
using MirNext.Protocol;
using Xunit;

/// <summary>Jobs 64-77: the guild gate and window, founding, invitations, members and titles, tax, leaving,
/// chat, gold, storage, notices, the blessing and diplomacy.</summary>
public class GuildTests
{
	[Fact]
	public void FoundedFromTheGateAndRunByItsLeader()
	{
		using var game = new Game();
		using var bo = game.Join("bob", "Bo", 10, 8);
		using var cy = game.Join("cyd", "Cy", 9, 9);
		game.Launch();
		game.EnterWorld("ann", "Ann");
		Found(game, "Oak");
		game.Driver.Press("Roster");
		Invite(game, bo, "Bo");
		// Bo's tick stands when Cy's joining repaints the roster.
		game.Driver.Press(game.Nodes().OfType<Label>().Last(l => l.Text == "Bo  Lv 1  Member").GetParent().GetChild<CheckBox>(0));
		Invite(game, cy, "Cy");
		Assert.Contains("[x]\nBo  Lv 1  Member", game.Screen());
		game.Driver.Type("New title", "Officer");
		game.Driver.Press("Add");
		Assert.True(game.Shows("(Officer / Member)"), game.Driver.Screen());
		game.Driver.Type("Officer", "Captain");
		game.Driver.Press("Save");
		Assert.True(game.Shows("(Captain / Member)"), game.Driver.Screen());
		// The last cog is the entry title's: give it the Invite ability.
		game.Driver.Press("Abilities");
		game.Driver.Press("Invite");
		Assert.True(game.Driver.WaitUntil(() => { lock (game.Server.Gate) return game.Server.Guilds[0].Ranks[^1].Permissions == 1; }));
		// A click outside the open popup (here on the cog under it) only closes it: the roster repaints again.
		game.Driver.Press("Abilities");
		game.Driver.Type("Tax %", "10");
		game.Driver.Press("Set tax");
		Assert.True(game.Shows("Tax 10%"), game.Driver.Screen());
		// Cy's row is the last: a title for Cy, then Cy is removed.
		game.Driver.Pick("Captain");
		Assert.True(game.Shows("Cy  Lv 1  Captain"), game.Driver.Screen());
		game.Driver.Press("Remove");
		Assert.True(game.Driver.WaitUntil(() => !game.Driver.Screen().Contains("Cy  Lv 1")), game.Driver.Screen());
		game.Driver.Press("Lead");
		Assert.True(game.Shows("Oak  ·  Member  ·  0 gold"), game.Driver.Screen());
		Assert.Contains("Bo  Lv 1  Leader", game.Driver.Screen());
		game.Driver.Press("Leave guild");
		Assert.True(game.Shows("You are not in a guild."), game.Driver.Screen());
		lock (game.Server.Gate) Assert.Single(game.Server.Guilds.Single().Members);
	}

	[Fact]
	public void LeaderKeepsGoldItemsNoticesBlessingAndAllies()
	{
		using var game = new Game();
		using var bo = game.Join("bob", "Bo", 10, 8);
		Game.Send(bo, new GuildAct { Op = "create", Name = "Elm" }, MsgType.Guild);
		game.Launch();
		game.EnterWorld("ann", "Ann", before: () =>
		{
			lock (game.Server.Gate)
			{
				var ann = game.Server.Characters.Values.Single(c => c.Name == "Ann");
				ann.Gold = 300_000;
				ann.Items.Add(new server::MirNext.Protocol.Item { Id = 99, Kind = "ore", Name = "Copper Ore", Count = 37 });
			}
		});
		Found(game, "Oak");
		game.Driver.Press("Storage");
		game.Driver.Type("Amount", "250,000");
		game.Driver.Press("Deposit");
		Assert.True(game.Shows("Oak  ·  Leader  ·  250,000 gold"), game.Driver.Screen());
		game.Driver.Type("Amount", "50000");
		game.Driver.Press("Withdraw");
		Assert.True(game.Shows("Oak  ·  Leader  ·  200,000 gold"), game.Driver.Screen());
		// A right click on the bag's stack of 37 puts it in guild storage; one on its cell takes it back.
		game.Driver.Key("I");
		game.Driver.Press("37", right: true);
		Assert.True(game.Shows("Ann deposited Copper Ore"), game.Driver.Screen());
		game.Driver.Press("Copper Ore", right: true);
		Assert.True(game.Shows("Ann withdrew Copper Ore"), game.Driver.Screen());
		lock (game.Server.Gate)
		{
			var ann = game.Server.Characters.Values.Single(c => c.Name == "Ann");
			Assert.Equal((100_000, 37), (ann.Gold, ann.Items.Single(i => i.Name == "Copper Ore").Count));
		}
		game.Driver.Press("Blessings");
		game.Driver.Press("Buy");
		Assert.True(game.Shows("Active until"), game.Driver.Screen());
		Assert.Contains("Oak  ·  Leader  ·  0 gold", game.Driver.Screen());
		game.Driver.Press("Board");
		game.Driver.Type("Notice title", "Hunt");
		game.Driver.Type("Notice", "At dawn");
		game.Driver.Press("Post");
		Assert.True(game.Shows("Hunt  ·  Ann"), game.Driver.Screen());
		game.Driver.Press("Remove");
		Assert.True(game.Driver.WaitUntil(() => !game.Driver.Screen().Contains("Hunt  ·  Ann")), game.Driver.Screen());
		game.Driver.Press("Diplomacy");
		game.Driver.Type("Guild name", "Elm");
		game.Driver.Press("Ally");
		Assert.True(game.Shows("Elm  ·  alliance offered"), game.Driver.Screen());
		long oak;
		lock (game.Server.Gate) oak = game.Server.Guilds.Single(g => g.Name == "Oak").Id;
		Game.Send(bo, new GuildAct { Op = "ally_accept", GuildId = oak }, MsgType.Guild);
		Assert.True(game.Shows("[Break]"), game.Driver.Screen());
	}

	[Fact]
	public void InvitationAcceptedAtTheGateThenGuildChat()
	{
		using var game = new Game();
		using var bo = game.Join("bob", "Bo", 10, 8);
		Game.Send(bo, new GuildAct { Op = "create", Name = "Elm" }, MsgType.Guild);
		game.Launch();
		game.EnterWorld("ann", "Ann");
		Game.Send(bo, new GuildAct { Op = "invite", Name = "Ann" }, MsgType.Guild);
		Assert.True(game.Shows("Bo invites you."), game.Driver.Screen());
		game.Driver.Press("Accept");
		Assert.True(game.Shows("Elm  ·  Member  ·  0 gold"), game.Driver.Screen());
		game.Driver.Press("Chat");
		game.Driver.Type("Guild chat", "hello all");
		game.Driver.Enter();
		Assert.Equal("Ann: hello all", Game.Next(bo, MsgType.Chat, ChatLine.Parser, l => l.Kind == ChatKind.ChatGuild).Text);
		Assert.True(game.Shows("Ann: hello all"), game.Driver.Screen());
	}

	/// <summary>G without a guild shows the gate, and the server's "create" prompt asks for a name.</summary>
	static void Found(Game game, string name)
	{
		game.Driver.Key("G");
		Assert.True(game.Shows("Found guild"), game.Driver.Screen());
		Assert.Contains("You are not in a guild.", game.Driver.Screen());
		game.Driver.Type("2 to 14 letters", name);
		game.Driver.Press("Found guild");
		Assert.True(game.Shows($"{name}  ·  Leader  ·  0 gold"), game.Driver.Screen());
	}

	/// <summary>Invites a player by name from the roster; the player accepts.</summary>
	static void Invite(Game game, TcpClient client, string name)
	{
		game.Driver.Type("Invite a player", name);
		game.Driver.Press("Invite");
		Game.Next(client, MsgType.Guild, GuildState.Parser, g => g.InviteName != "");
		Game.Send(client, new GuildAct { Op = "accept" }, MsgType.Guild);
		Assert.True(game.Shows($"{name}  Lv 1  Member"), game.Driver.Screen());
	}
}

using System.Linq;
using System.Net.Sockets;
using MirNext;
using MirNext.Protocol;
using Xunit;

/// <summary>Jobs 56-61 and 78: inviting, answering, leading and leaving a group, the party frame's player menu,
/// blocking group and guild invites. No rule here gives a character pets, so jobs 62-63 have nothing to command.</summary>
public class PartyTests
{
	[Fact]
	public void LeaderInvitesRemovesHandsOnTheLeadAndLeaves()
	{
		using var game = new Game();
		using var bo = HudTests.Join(game, "bob", "Bo", 10, 8);
		game.Launch();
		game.EnterWorld("ann", "Ann");
		game.Driver.Key("P");
		Invite(game, bo);
		Assert.Contains("* Ann  Lv 1\nBo  Lv 1\n[Lead]\n[Remove]", HudTests.Flat(game.Driver.Screen()));
		// Bo's card in the party frame; a right click on it opens the player menu.
		game.Driver.Key("P");
		Assert.Contains("Party", game.Driver.Screen());
		game.Driver.Press("Bo  Lv 1", right: true);
		Assert.Contains("- Add friend\n- Inspect\n- Invite to group", HudTests.Flat(game.Driver.Screen()));
		game.Driver.Key("P");
		game.Driver.Press("Remove");
		Assert.True(game.Driver.WaitUntil(() => !game.Driver.Screen().Contains("Bo  Lv 1")), game.Driver.Screen());
		Invite(game, bo);
		game.Driver.Press("Lead");
		Assert.True(game.Shows("* Bo  Lv 1"), game.Driver.Screen());
		Assert.DoesNotContain("[Lead]", game.Driver.Screen());
		game.Driver.Press("Leave group");
		Assert.True(game.Driver.WaitUntil(() => !game.Driver.Screen().Contains("Bo  Lv 1")), game.Driver.Screen());
		lock (game.Server.Gate) Assert.All(game.Server.Characters.Values, c => Assert.Null(c.Party));
	}

	[Fact]
	public void InviteOpensTheGroupWindowToJoinTheInviter()
	{
		using var game = new Game();
		using var bo = HudTests.Join(game, "bob", "Bo", 10, 8);
		game.Launch();
		game.EnterWorld("ann", "Ann");
		Send(bo, new PartyAct { Op = "invite", Name = "Ann" }, MsgType.Party);
		Assert.True(game.Shows("Join Bo"), game.Driver.Screen());
		game.Driver.Press("Join Bo");
		Assert.True(game.Shows("* Bo  Lv 1"), game.Driver.Screen());
		// Only the leader gets the buttons.
		Assert.DoesNotContain("[Remove]", game.Driver.Screen());
		lock (game.Server.Gate) Assert.Equal(2, game.Server.Characters.Values.First(c => c.Name == "Ann").Party!.Members.Count);
	}

	[Fact]
	public void OptionsBlockGroupAndGuildInvites()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ann", "Ann");
		game.Driver.Press("Options");
		game.Driver.Press("Social");
		game.Driver.Press("Group invites");
		game.Driver.Press("Guild invites");
		Assert.True(game.Driver.WaitUntil(() => { lock (game.Server.Gate) return game.Server.Characters.Values.Single() is { PartyInvites: false, GuildInvites: false }; }));
		Assert.Contains("[ ] Guild invites\n[ ] Group invites", HudTests.Flat(game.Driver.Screen()));
	}

	/// <summary>Invites Bo by name from the open group window; Bo accepts.</summary>
	static void Invite(Game game, TcpClient bo)
	{
		game.Driver.Type("Invite by name", "Bo");
		game.Driver.Press("Invite");
		var stream = bo.GetStream();
		while (PartyState.Parser.ParseFrom(HudTests.Next(stream, MsgType.Party).Payload).InviteFrom == "") { }
		Send(bo, new PartyAct { Op = "accept" }, MsgType.Party);
		Assert.True(game.Shows("Bo  Lv 1"), game.Driver.Screen());
	}

	internal static void Send(TcpClient client, Google.Protobuf.IMessage message, MsgType type) => client.GetStream().Write(FrameCodec.EncodeFrame(message, type));
}

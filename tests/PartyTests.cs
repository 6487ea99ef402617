using System.Linq;
using System.Net.Sockets;
using Godot;
using MirNext.Protocol;
using Xunit;

/// <summary>Jobs 21, 56-61 and 78: inviting, answering, leading and leaving a group, the party frame's player menu and a heal from it,
/// blocking group and guild invites. No rule here gives a character pets, so jobs 62-63 have nothing to command.</summary>
public class PartyTests
{
	[Fact]
	public void LeaderInvitesRemovesHandsOnTheLeadAndLeaves()
	{
		using var game = new Game();
		using var bo = game.Join("bob", "Bo", 10, 8);
		game.Launch();
		game.EnterWorld("ann", "Ann");
		game.Driver.Key("P");
		Invite(game, bo);
		Assert.Contains("* Ann  Lv 1\nBo  Lv 1\n[Lead]\n[Remove]", game.Screen());
		// Bo's card in the party frame; a right click on it opens the player menu.
		game.Driver.Key("P");
		game.Driver.Press("Bo  Lv 1", right: true);
		Assert.Contains("- Add friend\n- Inspect\n- Invite to group", game.Screen());
		// A click outside the menu only closes it.
		game.Driver.Click(8, 8);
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
	public void InviteOpensTheGroupWindowToJoinTheInviterAndHoldingMendOverTheirRowHealsThem()
	{
		using var game = new Game();
		using var bo = game.Join("bob", "Bo", 10, 8);
		lock (game.Server.Gate) game.Server.Characters.Values.Single(c => c.Name == "Bo").Hp = 50;
		game.Launch();
		game.EnterWorld("ann", "Ann", "Taoist");
		Game.Send(bo, new PartyAct { Op = "invite", Name = "Ann" }, MsgType.Party);
		Assert.True(game.Shows("Join Bo"), game.Driver.Screen());
		game.Driver.Press("Join Bo");
		Assert.True(game.Shows("* Bo  Lv 1"), game.Driver.Screen());
		// Only the leader gets the buttons.
		Assert.DoesNotContain("[Remove]", game.Driver.Screen());
		lock (game.Server.Gate) Assert.Equal(2, game.Server.Characters.Values.First(c => c.Name == "Ann").Party!.Members.Count);
		Assert.True(game.Shows("50 / 100"), game.Driver.Screen());
		// The pointer rests on Bo's row (its card under the name) while F1, Mend, is held.
		Node row = game.Nodes().OfType<Label>().Single(l => l.Text == "Bo  Lv 1" && l.IsVisibleInTree());
		while (row is not PanelContainer { MouseFilter: Control.MouseFilterEnum.Stop }) row = row.GetParent();
		game.Driver.Hover((Control)row);
		game.Driver.Hold("F1");
		Assert.True(game.Shows("70 / 100"), game.Driver.Screen());
		game.Driver.Release("F1");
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
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c is { PartyInvites: false, GuildInvites: false })));
		Assert.Contains("[ ] Guild invites\n[ ] Group invites", game.Screen());
	}

	/// <summary>Invites Bo by name from the open group window; Bo accepts.</summary>
	static void Invite(Game game, TcpClient bo)
	{
		game.Driver.Type("Invite by name", "Bo");
		game.Driver.Press("Invite");
		Game.Next(bo, MsgType.Party, PartyState.Parser, p => p.InviteFrom != "");
		Game.Send(bo, new PartyAct { Op = "accept" }, MsgType.Party);
		Assert.True(game.Shows("Bo  Lv 1"), game.Driver.Screen());
	}
}

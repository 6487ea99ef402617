using System.Linq;
using System.Net.Sockets;
using Godot;
using MirNext.Protocol;
using Xunit;

/// <summary>Jobs 21, 56-63 and 78: inviting, answering, leading and leaving a group, the party frame's player menu and a heal from it,
/// blocking group and guild invites (kept for the next start), a summoned pet, the pet tray and the pet's menu.</summary>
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
		game.Driver.Command("press Bo  Lv 1 right");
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
		// The pointer rests on Bo's row while F1, Mend, is held.
		game.Driver.Hover(Row(game, "Bo  Lv 1"));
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
		// The next start shows the settings the server keeps.
		game.Restart("ann", "Ann");
		game.Driver.Press("Options");
		game.Driver.Press("Social");
		Assert.Contains("[ ] Guild invites\n[ ] Group invites", game.Screen());
	}

	[Fact]
	public void RaiseSkeletonGivesAPetTheTrayCommandsAndItsRowDismisses()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ann", "Ann", "Taoist");
		game.Driver.Press("Raise Skeleton");
		Assert.True(game.Shows("Summon all pets behind you"), game.Driver.Screen());
		Assert.Equal("all", Rimmed(game));
		int Apart() { lock (game.Server.Gate) { var p = game.Server.Actors.Single(a => a.Kind == "summon"); return game.Me(c => System.Math.Max(System.Math.Abs(c.X - p.X), System.Math.Abs(c.Y - p.Y))); } }
		void Walk(string key, System.Func<(int X, int Y), bool> done)
		{
			game.Driver.Hold(key);
			Assert.True(game.Driver.WaitUntil(() => done(game.Me(c => (c.X, c.Y)))));
			game.Driver.Release(key);
			game.Driver.Frames(30);
		}
		// Ann walks three cells east and the skeleton follows; told to stay, it stays while she walks north,
		// then is called to her side.
		Walk("D", at => at.X >= 11);
		Assert.Equal(1, Apart());
		game.Driver.Press("Stay still, without attacking");
		Assert.True(game.Driver.WaitUntil(() => Rimmed(game) == "stay"), game.Driver.Screen());
		Walk("W", at => at.Y <= 5);
		Assert.NotEqual(1, Apart());
		game.Driver.Press("Summon all pets behind you");
		Assert.True(game.Driver.WaitUntil(() => Apart() == 1));
		game.Driver.Press(Row(game, "Skeleton"), right: true);
		game.Driver.Pick("Dismiss");
		Assert.True(game.Driver.WaitUntil(() => game.Lines("Skeleton") == 0), game.Driver.Screen());
		Assert.DoesNotContain("Summon all pets behind you", game.Driver.Screen());
	}

	/// <summary>The party frame's row (its card) showing <paramref name="title"/>.</summary>
	static Control Row(Game game, string title)
	{
		Node row = game.Nodes().OfType<Label>().Last(l => l.Text == title && l.IsVisibleInTree());
		while (row is not PanelContainer { MouseFilter: Control.MouseFilterEnum.Stop }) row = row.GetParent();
		return (Control)row;
	}

	/// <summary>The mode of the pet tray's rimmed button.</summary>
	static string Rimmed(Game game) => game.Nodes().OfType<Button>()
		.Where(b => b.GetNodeOrNull<MirNext.DashedRim>("Rim") is { Visible: true }).Select(b => b.GetMeta("pet_mode", "").AsString()).Single(m => m != "");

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

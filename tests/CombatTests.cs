extern alias server;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;
using Character = server::MirNext.StubServer.Character;
using Item = server::MirNext.Protocol.Item;
using MsgType = server::MirNext.Protocol.MsgType;

/// <summary>Jobs 16-22, 24-26 and the level read-out after a kill (113, 115): dying, fighting, casting, the bar, sockets.</summary>
public class CombatTests
{
	[Fact]
	public void DeathShowsTheCardAndResurrectStandsThePlayerUp()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("eve", "Eve");
		// Something struck the player down.
		lock (game.Server.Gate)
		{
			var me = Me(game);
			me.Hp = 0;
			game.Server.Sessions.Single(s => s.Character == me).Send(me.State(), MsgType.Entity);
		}
		Assert.True(game.Shows("You have died"), game.Driver.Screen());
		game.Driver.Press("Resurrect");
		Assert.True(game.Driver.WaitUntil(() => !game.Driver.Screen().Contains("You have died")), game.Driver.Screen());
		Assert.Contains("100 / 100", game.Driver.Screen());
		lock (game.Server.Gate) Assert.Equal(100, Me(game).Hp);
	}

	[Fact]
	public void ClickingAHenWalksUpAndSwingsUntilItDiesAndTheXpLevelsUp()
	{
		using var game = new Game();
		// The hen's 32 standing frames, so a click can hit it.
		game.WriteArt("Monster/003.mir", 32);
		game.Launch();
		game.EnterWorld("ada", "Ada", "Warrior", () => { lock (game.Server.Gate) { Hen(game, 16, 10); Me(game).Xp = 90; } });
		Assert.True(game.Driver.WaitUntil(() => HudTests.Flat(game.Driver.Screen()).Contains("\nHen\n")));
		game.Driver.Click(16, 10);
		// Three swings of 8 fell the hen's 20 hp; its 20 xp passes level 2's 100.
		Assert.True(game.Driver.WaitUntil(() => game.Driver.Screen().Split("Hit Hen for 8.").Length == 4), game.Driver.Screen());
		Assert.True(game.Shows("Lv 2"), game.Driver.Screen());
		lock (game.Server.Gate) Assert.Equal((2, 110), (Me(game).Level, Me(game).Xp));
	}

	[Fact]
	public void F1BoltsTheHenUnderThePointerAndClickingTheWardSlotRaisesIt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("fay", "Fay", before: () => { lock (game.Server.Gate) Hen(game, 2, 4); });
		// Out of town first: offensive spells are refused there.
		game.Driver.Hold("A");
		Assert.True(game.Driver.WaitUntil(() => !game.Driver.Screen().Contains("safe")), game.Driver.Screen());
		game.Driver.Release("A");
		// The camera settles on the last cell before the pointer aims.
		Assert.True(game.Driver.WaitUntil(() => { lock (game.Server.Gate) return Me(game).X <= 2; }));
		game.Driver.Frames(60);
		game.Driver.Click(2, 4);
		game.Driver.Hold("F1");
		Assert.True(game.Shows("Hit Hen for 14."), game.Driver.Screen());
		game.Driver.Release("F1");
		// Fire Bolt's cooldown holds the next cast for a second.
		game.Driver.Frames(60);
		game.Driver.Press("Ward");
		// Mana 50 - 5 - 12, and the slot counts down Ward's 10 s.
		Assert.True(game.Shows("33 / 50"), game.Driver.Screen());
		Assert.Contains("F2)]\n10.0", HudTests.Flat(game.Driver.Screen()));
	}

	[Fact]
	public void ATogglesMeterInTheBookSwitchesItOn()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("gus", "Gus", "Warrior");
		game.Driver.Key("S");
		game.Driver.Press("TOGGLE: OFF");
		Assert.True(game.Shows("TOGGLE: ON"), game.Driver.Screen());
		lock (game.Server.Gate) Assert.True(Me(game).Skills.Single(s => s.SpellId == 3).Toggled);
	}

	[Fact]
	public void AttackModeCaptionFollowsTheServersEcho()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ida", "Ida");
		game.Driver.Press("Peaceful");
		game.Driver.Pick("All");
		Assert.True(game.Driver.WaitUntil(() => HudTests.Flat(game.Driver.Screen()).Contains("[All]\nFriendly")), game.Driver.Screen());
		lock (game.Server.Gate) Assert.Equal("all", Me(game).AttackMode);
	}

	[Fact]
	public void ASpellPlacedOnTheBarIsKeptByTheServer()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("jon", "Jon", "Warrior");
		game.Driver.Key("S");
		game.Driver.Press("SLASH");
		Assert.True(game.Shows("Click a bar slot to place Slash"));
		game.Driver.Press("Empty slot. Click a spell, then this slot to place it. Keys are changed in Options, Key bindings.");
		Assert.True(game.Driver.WaitUntil(() => { lock (game.Server.Gate) return Me(game).ActionBar.Take(9).SequenceEqual(new[] { 1, 3, 5, 6, 0, 0, 0, 0, 1 }); }));
	}

	[Fact]
	public void ASocketStoneOpensASocketAndAGemFillsIt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("hal", "Hal", before: () => { lock (game.Server.Gate) Me(game).Items.AddRange(new[] { new Item { Id = 100, Slot = 10, Kind = "stone", Name = "Socket Stone", Count = 1 }, new Item { Id = 101, Slot = 11, Kind = "gem", Name = "Round Gem", Shape = 1, Tier = 1, Count = 1 } }); });
		game.Driver.Key("S");
		game.Driver.Press("Locked. Click to open this socket with a socket stone.");
		Assert.True(game.Shows("Socket updated."), game.Driver.Screen());
		game.Driver.Press("Open. Choose a gem on the Skill page.");
		game.Driver.Press("Socket Round I");
		Assert.True(game.Shows("1. Round I"), game.Driver.Screen());
		lock (game.Server.Gate) Assert.DoesNotContain(Me(game).Items, i => i.Id >= 100);
	}

	[Fact]
	public void HoldingMendOverAMembersRowInThePartyFrameHealsThem()
	{
		using var game = new Game();
		using var bo = HudTests.Join(game, "bob", "Bo", 10, 8);
		lock (game.Server.Gate) game.Server.Characters.Values.Single(c => c.Name == "Bo").Hp = 50;
		game.Launch();
		game.EnterWorld("tao", "Tao", "Taoist");
		PartyTests.Send(bo, new MirNext.Protocol.PartyAct { Op = "invite", Name = "Tao" }, MirNext.Protocol.MsgType.Party);
		Assert.True(game.Shows("Join Bo"), game.Driver.Screen());
		game.Driver.Press("Join Bo");
		Assert.True(game.Shows("50 / 100"), game.Driver.Screen());
		// The pointer rests on Bo's row (its card under the name) while F1, Mend, is held.
		Node row = All(game.Driver.Main).OfType<Label>().Single(l => l.Text == "Bo  Lv 1" && l.IsVisibleInTree());
		while (row is not PanelContainer { MouseFilter: Control.MouseFilterEnum.Stop }) row = row.GetParent();
		game.Driver.Hover((Control)row);
		game.Driver.Hold("F1");
		Assert.True(game.Shows("70 / 100"), game.Driver.Screen());
		game.Driver.Release("F1");
	}

	static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);

	static Character Me(Game game) => game.Server.Characters.Values.Single();

	static void Hen(Game game, int x, int y)
	{
		var hen = game.Server.Actors.Single(a => a.Name == "Hen");
		hen.X = x;
		hen.Y = y;
	}
}

extern alias server;
using System.Linq;
using Xunit;
using Item = server::MirNext.Protocol.Item;

/// <summary>Jobs 16-20 (with the monsters' blows), 22, 24-26 and the level read-out after a kill (113, 115): dying, fighting, casting, the bar, sockets.</summary>
public class CombatTests
{
	[Fact]
	public void TheWolfBitesAPlayerBesideItToDeathAndResurrectStandsThemUpAtTheStart()
	{
		using var game = new Game();
		game.Launch();
		// Beside the Forest Wolf (36, 14), off the path: it strikes 35 a blow, a wizard's defence takes 1.
		game.EnterWorld("eve", "Eve", before: () => game.Me(c => (c.X, c.Y) = (35, 14)), place: "Greenfield");
		Assert.True(game.Shows("Forest Wolf hits you for 34."), game.Driver.Screen());
		Assert.True(game.Shows("You have died"), game.Driver.Screen());
		Assert.Contains("0 / 100", game.Driver.Screen());
		game.Driver.Press("Resurrect");
		Assert.True(game.Driver.WaitUntil(() => !game.Driver.Screen().Contains("You have died")), game.Driver.Screen());
		Assert.Contains("100 / 100", game.Driver.Screen());
		Assert.Equal((8, 8), game.Me(c => (c.X, c.Y)));
	}

	[Fact]
	public void ClickingAHenWalksUpAndSwingsUntilItDiesAndTheXpLevelsUp()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ada", "Ada", "Warrior", () => { lock (game.Server.Gate) Hen(game, 16, 10); game.Me(c => c.Xp = 90); });
		Assert.True(game.Shows("\nHen\n"));
		game.Driver.Click(16, 10);
		// Three swings of 8 fell the hen's 20 hp; its 20 xp passes level 2's 100.
		Assert.True(game.Driver.WaitUntil(() => game.Driver.Screen().Split("Hit Hen for 8.").Length == 4), game.Driver.Screen());
		// The hen strikes back, 3 a blow, all of which a warrior's defence of 4 takes.
		Assert.Contains("Hen misses.", game.Driver.Screen());
		Assert.True(game.Shows("Lv 2"), game.Driver.Screen());
	}

	[Fact]
	public void F1BoltsTheHenUnderThePointerAndClickingTheWardSlotRaisesIt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("fay", "Fay", before: () => { lock (game.Server.Gate) Hen(game, 2, 4); });
		// Out of town first: offensive spells are refused there.
		game.Driver.Hold("A");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.X) <= 2), game.Driver.Screen());
		game.Driver.Release("A");
		// The camera settles on the last cell before the pointer aims.
		game.Driver.Frames(60);
		// The pointer rests on the hen (a click would walk up and swing).
		game.Driver.Hover(game.Nodes().OfType<MirNext.ActorView>().First(a => a.ShownName == "Hen"));
		game.Driver.Hold("F1");
		Assert.True(game.Shows("Hit Hen for 14."), game.Driver.Screen());
		game.Driver.Release("F1");
		// Fire Bolt's cooldown holds the next cast for a second.
		game.Driver.Frames(60);
		game.Driver.Press("Ward");
		// Mana 50 - 5 - 12, and the slot counts down Ward's 10 s.
		Assert.True(game.Shows("33 / 50"), game.Driver.Screen());
		Assert.Contains("F2)]\n10.0", game.Screen());
		// The pointer left the hen for the bar: F1 now aims at the cell under it, not at the hen.
		game.Driver.Hold("F1");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Mp) < 33 || game.Screen().Contains("Out of range.")), game.Driver.Screen());
		game.Driver.Release("F1");
		game.Driver.Frames(30);
		Assert.Equal(1, game.Lines("Hit Hen for 14."));
	}

	[Fact]
	public void ClickingTheMendSlotHealsAsItsKeyDoes()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("tam", "Tam", "Taoist", () => game.Me(c => c.Hp = 50));
		Assert.True(game.Shows("50 / 100"), game.Driver.Screen());
		// The slot holds no key: with no body under the pointer, the heal still falls back to the caster.
		game.Driver.Press("Mend");
		Assert.True(game.Shows("70 / 100"), game.Driver.Screen());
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
		Assert.True(game.Me(c => c.Skills.Single(s => s.SpellId == 3).Toggled));
	}

	[Fact]
	public void AttackModeCaptionFollowsTheServersEcho()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ida", "Ida");
		game.Driver.Press("Peaceful");
		game.Driver.Pick("All");
		Assert.True(game.Shows("[All]\nFriendly"), game.Driver.Screen());
		Assert.Equal("all", game.Me(c => c.AttackMode));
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
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.ActionBar.Take(9).SequenceEqual(new[] { 1, 3, 5, 6, 0, 0, 0, 0, 1 }))));
	}

	[Fact]
	public void ASocketStoneOpensASocketAndAGemFillsIt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("hal", "Hal", before: () => game.Me(c => { c.Items.AddRange(new[] { new Item { Id = 100, Slot = 10, Kind = "stone", Name = "Socket Stone", Count = 1 }, new Item { Id = 101, Slot = 11, Kind = "gem", Name = "Round Gem", Shape = 1, Tier = 1, Count = 1 } }); return 0; }));
		game.Driver.Key("S");
		game.Driver.Press("Locked. Click to open this socket with a socket stone.");
		Assert.True(game.Shows("Socket updated."), game.Driver.Screen());
		game.Driver.Press("Open. Choose a gem on the Skill page.");
		game.Driver.Press("Socket Round I");
		Assert.True(game.Shows("1. Round I"), game.Driver.Screen());
		Assert.DoesNotContain(game.Me(c => c.Items.ToList()), i => i.Id >= 100);
	}

	static void Hen(Game game, int x, int y)
	{
		var hen = game.Server.Actors.Single(a => a.Name == "Hen");
		hen.X = x;
		hen.Y = y;
	}
}

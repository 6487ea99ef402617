extern alias server;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MirNext;
using Xunit;
using Character = server::MirNext.StubServer.Character;
using Item = server::MirNext.Protocol.Item;

/// <summary>Jobs 27-40 and 100: the bag, worn gear, potions, the belt, things on the ground, the item maker.
/// A new character carries a Wooden Sword (cell 0), 3 Health Potions (cell 1), a Mana Potion (cell 2) and 100 gold.</summary>
public class ItemTests
{
	[Fact]
	public void BagShowsGoldAndStacksAnItemMovesAndItsCardReadsOut()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ann", "Ann");
		game.Driver.Key("I");
		Assert.Contains("Inventory\n[(Lock position)]\n[(Close)]\n100\n3\n", Flat(game.Driver.Screen()));
		game.Driver.Press(Cell(game, 0));
		game.Driver.Press(Cell(game, 9));
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => c.Items.Single(i => i.Name == "Wooden Sword").Slot) == 9));
		game.Driver.Hover(Cell(game, 9));
		Assert.True(Sees(game, "Wooden Sword\nCommon Weapon"), game.Driver.Screen());
		Assert.Contains("Attack Power\n2–5", Flat(game.Driver.Screen()));
	}

	[Fact]
	public void RightClickWearsComparesAndTheCharacterSlotTakesItOff()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("bea", "Bea", before: () => Me(game, c => { c.Items.Add(new Item { Id = 50, Kind = "weapon", Name = "Short Bow", Slot = 5 }); return 0; }));
		game.Driver.Key("I");
		game.Driver.Press(Cell(game, 0), right: true);
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => c.Items.Single(i => i.Name == "Wooden Sword").Equipped) == "weapon"));
		game.Driver.Hold("Shift");
		game.Driver.Hover(Cell(game, 5));
		Assert.True(game.Shows("Compare to equipped"), game.Driver.Screen());
		game.Driver.Release("Shift");
		// Left on the worn slot takes it off onto the pointer; a bag cell then takes it.
		game.Driver.Key("C");
		game.Driver.Press(All(game.Driver.Main).OfType<Button>().Single(b => b.HasMeta("slot") && b.GetMeta("slot").AsString() == "weapon" && b.IsVisibleInTree()));
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => c.Items.Single(i => i.Name == "Wooden Sword").Equipped) == ""));
		game.Driver.Press(Cell(game, 20));
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => c.Items.Single(i => i.Name == "Wooden Sword").Slot) == 20));
	}

	[Fact]
	public void PotionsRestoreFromTheBagAndFromTheBelt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("cal", "Cal", before: () => Me(game, c => c.Hp = c.Mp = 10));
		game.Driver.Key("I");
		game.Driver.Press(Cell(game, 1), right: true);
		Assert.True(game.Shows("60 / 100"), game.Driver.Screen());
		game.Driver.Press(Cell(game, 2), twice: true);
		Assert.True(game.Shows("50 / 50"), game.Driver.Screen());
		// Hold the potions, put them on belt slot 1, then key 1 drinks one.
		game.Driver.Press(Cell(game, 1));
		game.Driver.Press("Key 1. Hold a potion");
		Assert.True(Sees(game, "Health Potion\n2 left"), game.Driver.Screen());
		game.Driver.Key("1");
		Assert.True(game.Shows("100 / 100"), game.Driver.Screen());
		Assert.True(Sees(game, "Health Potion\n1 left"), game.Driver.Screen());
	}

	[Fact]
	public void BeltSlotMovesAndShiftClickClearsIt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("dan", "Dan", before: () => Me(game, c => { c.Belt[0] = "Health Potion"; return 0; }));
		game.Driver.Press("Key 1 or right-click uses it");
		game.Driver.Press("Key 4. Hold a potion");
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => string.Join(",", c.Belt)) == ",,,Health Potion,,"));
		game.Driver.Hold("Shift");
		game.Driver.Press("Key 4 or right-click uses it");
		game.Driver.Release("Shift");
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => string.Join(",", c.Belt)) == ",,,,,"));
	}

	[Fact]
	public void HeldItemIsCancelledOrDroppedAndTabPicksItUp()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("eve", "Eve");
		game.Driver.Key("I");
		game.Driver.Press(Cell(game, 0));
		game.Driver.Click(9, 8, right: true);
		game.Driver.Click(8, 8);
		game.Driver.Frames(20);
		Assert.Equal(3, Me(game, c => c.Items.Count));
		game.Driver.Press(Cell(game, 0));
		game.Driver.Click(8, 8);
		Assert.True(Sees(game, "\nWooden Sword\n"), game.Driver.Screen());
		Assert.Equal(2, Me(game, c => c.Items.Count));
		game.Driver.Key("Tab");
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => c.Items.Count) == 3));
		Assert.True(game.Driver.WaitUntil(() => !Flat(game.Driver.Screen()).Contains("\nWooden Sword\n")));
	}

	[Fact]
	public void GoldDropsByTheAmountAsked()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("fay", "Fay");
		game.Driver.Key("I");
		game.Driver.Press("Click, then drop it on the ground");
		game.Driver.Click(9, 8);
		Assert.True(game.Shows("Drop how much?"));
		Assert.Contains("{Amount|100}", game.Driver.Screen());
		game.Driver.Type("Amount", "40");
		game.Driver.Press("Confirm");
		Assert.True(game.Shows("Gold (40)"), game.Driver.Screen());
		Assert.Equal(60, Me(game, c => c.Gold));
		game.Driver.Key("Tab");
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => c.Gold) == 100));
	}

	[Fact]
	public void CtrlOverAPileShowsEachCard()
	{
		using var game = new Game();
		// The drops' pictures (Items.mir frame image+1), so the pointer can rest on them.
		game.WriteArt("Items.mir", 32);
		game.Launch();
		game.EnterWorld("gus", "Gus");
		game.Driver.Key("I");
		foreach (int cell in new[] { 0, 1 })
		{
			game.Driver.Press(Cell(game, cell));
			game.Driver.Click(8, 8);
		}
		Assert.True(game.Shows("Health Potion (3)"));
		game.Driver.Hold("Ctrl");
		game.Driver.Point(All(game.Driver.Main).OfType<ActorView>().First(a => a.Kind == "item").GetChildren().OfType<Sprite2D>().First());
		Assert.True(game.Shows("1 of 2    left / right"), game.Driver.Screen());
		game.Driver.Key("Right");
		Assert.True(game.Shows("2 of 2    left / right"), game.Driver.Screen());
		game.Driver.Release("Ctrl");
	}

	[Fact]
	public void StaffMakeAnEnchantedItem()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("admin", "Hal");
		game.Driver.Press("Options");
		game.Driver.Press("Session");
		game.Driver.Press("Gamemaster");
		game.Driver.Press("Create");
		game.Driver.Press("Create item");
		game.Driver.Pick("Short Bow");
		game.Driver.Press("Enchant: None");
		game.Driver.Press("Create");
		Assert.True(game.Driver.WaitUntil(() => Me(game, c => c.Items.FirstOrDefault(i => i.Name == "Short Bow")?.Stats ?? "").Contains("\"element\":\"fire\"")));
	}

	/// <summary>Reads or changes the one character under the server's lock.</summary>
	static T Me<T>(Game game, System.Func<Character, T> f)
	{
		lock (game.Server.Gate) return f(game.Server.Characters.Values.Single());
	}

	/// <summary>A cell of the open bag.</summary>
	static Button Cell(Game game, int slot) => All(game.Driver.Main).OfType<GridContainer>().First(g => g.Columns == 8 && g.IsVisibleInTree()).GetChild<Button>(slot);

	static bool Sees(Game game, string text) => game.Driver.WaitUntil(() => Flat(game.Driver.Screen()).Contains(text));

	static string Flat(string screen) => string.Join("\n", screen.Split('\n').Select(l => l.Trim()));

	static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
}

/*
 * Exercises the bag, worn gear, potions, the belt, ground piles and gold through the Game harness.
 * Input goes through Driver as key presses, presses on nodes found by Game.BagCell, clicks on map
 * cells, or typed host commands. Results are read back from the server's character through Game.Me
 * under the server lock, or from the screen text. Extra items and lowered Hp or Mp are set up in
 * EnterWorld's before callback, after the character exists and before it enters the world. Server
 * replies arrive over later frames, so checks poll with WaitUntil.
 */
extern alias server;
using System.Linq;
using Godot;
using MirNext;
using Xunit;
using Item = server::MirNext.Protocol.Item;

/// <summary>Jobs 27-40: the bag, worn gear, potions, the belt, things on the ground.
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
		// The open bag lists its title and two buttons, then the gold of 100 and the stack count 3
		// of the Health Potions.
		Assert.Contains("Inventory\n[(Lock position)]\n[(Close)]\n100\n3\n", game.Screen());
		// The first press lifts the sword from cell 0 and the second puts it down in cell 9; the
		// server's Slot confirms the move.
		game.Driver.Press(game.BagCell(0));
		game.Driver.Press(game.BagCell(9));
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.Single(i => i.Name == "Wooden Sword").Slot) == 9));
		game.Driver.Hover(game.BagCell(9));
		Assert.True(game.Shows("Wooden Sword\nCommon Weapon"), game.Driver.Screen());
		// The damage range is written with an en dash.
		Assert.Contains("Attack Power\n2–5", game.Screen());
	}

	[Fact]
	public void RightClickWearsComparesAndTheCharacterSlotTakesItOff()
	{
		using var game = new Game();
		game.Launch();
		// The Short Bow goes in cell 5 so there is a second weapon to hover; the lambda returns 0
		// only because Me needs a result.
		game.EnterWorld("bea", "Bea", before: () => game.Me(c => { c.Items.Add(new Item { Id = 50, Kind = "weapon", Name = "Short Bow", Slot = 5 }); return 0; }));
		game.Driver.Key("I");
		// A right click wears the sword, and the server then marks it Equipped as "weapon".
		game.Driver.Press(game.BagCell(0), right: true);
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.Single(i => i.Name == "Wooden Sword").Equipped) == "weapon"));
		game.Driver.Hold("Shift");
		game.Driver.Hover(game.BagCell(5));
		Assert.True(game.Shows("Compare to equipped"), game.Driver.Screen());
		game.Driver.Release("Shift");
		// Left on the worn slot takes it off onto the pointer; a bag cell then takes it.
		game.Driver.Key("C");
		game.Driver.Press(game.Nodes().OfType<Button>().Single(b => b.HasMeta("slot") && b.GetMeta("slot").AsString() == "weapon" && b.IsVisibleInTree()));
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.Single(i => i.Name == "Wooden Sword").Equipped) == ""));
		// The reply puts it on the pointer.
		var held = typeof(MirNext.Main).GetField("heldId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
		// A nonzero heldId means the reply has put the sword on the pointer; pressing cell 20
		// before then would place nothing.
		Assert.True(game.Driver.WaitUntil(() => (ulong)held.GetValue(game.Driver.Main)! != 0));
		game.Driver.Press(game.BagCell(20));
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.Single(i => i.Name == "Wooden Sword").Slot) == 20));
	}

	[Fact]
	public void PotionsRestoreFromTheBagAndFromTheBelt()
	{
		using var game = new Game();
		game.Launch();
		// Both Hp and Mp are set to 10, so a restore shows up as a clear change in the meters.
		game.EnterWorld("cal", "Cal", before: () => game.Me(c => c.Hp = c.Mp = 10));
		game.Driver.Key("I");
		// A right click drinks a Health Potion, which takes health from 10 to 60 of 100.
		game.Driver.Press(game.BagCell(1), right: true);
		Assert.True(game.Shows("60 / 100"), game.Driver.Screen());
		game.Driver.Press(game.BagCell(2), twice: true);
		Assert.True(game.Shows("50 / 50"), game.Driver.Screen());
		// Hold the potions, put them on belt slot 1, then key 1 drinks one.
		game.Driver.Press(game.BagCell(1));
		game.Driver.Press("Key 1. Hold a potion");
		// One of the three potions has been drunk, so the belt slot shows 2 left.
		Assert.True(game.Shows("Health Potion\n2 left"), game.Driver.Screen());
		game.Driver.Key("1");
		// Health goes from 60 to a full 100 / 100, and the belt count drops to 1.
		Assert.True(game.Shows("100 / 100"), game.Driver.Screen());
		Assert.True(game.Shows("Health Potion\n1 left"), game.Driver.Screen());
	}

	[Fact]
	public void BeltSlotMovesAndShiftClickClearsIt()
	{
		using var game = new Game();
		game.Launch();
		// Belt[0] is key 1's slot; the six belt entries join with five commas.
		game.EnterWorld("dan", "Dan", before: () => game.Me(c => { c.Belt[0] = "Health Potion"; return 0; }));
		game.Driver.Press("Key 1 or right-click uses it");
		game.Driver.Press("Key 4. Hold a potion");
		// After the move the potion sits in index 3, which is key 4's slot.
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => string.Join(",", c.Belt)) == ",,,Health Potion,,"));
		game.Driver.Hold("Shift");
		game.Driver.Press("Key 4 or right-click uses it");
		game.Driver.Release("Shift");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => string.Join(",", c.Belt)) == ",,,,,"));
	}

	[Fact]
	public void HeldItemIsCancelledOrDroppedAndTabOrAHeldButtonPicksItUp()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("eve", "Eve");
		game.Driver.Key("I");
		game.Driver.Press(game.BagCell(0));
		game.Driver.Click(9, 8, right: true);
		game.Driver.Click(8, 8);
		// The right click dropped the held sword back, so the left click has nothing to drop; this
		// wait must time out after 30 frames with three items still in the bag.
		Assert.False(game.Driver.WaitUntil(() => game.Me(c => c.Items.Count) != 3, 30));
		game.Driver.Press(game.BagCell(0));
		game.Driver.Click(8, 8);
		Assert.True(game.Shows("\nWooden Sword\n"), game.Driver.Screen());
		// The sword now lies on the ground at the feet, leaving two bag items on the server.
		Assert.Equal(2, game.Me(c => c.Items.Count));
		// Tab picks up the pile at the feet, and the ground label then goes away.
		game.Driver.Key("Tab");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.Count) == 3));
		Assert.True(game.Driver.WaitUntil(() => !game.Screen().Contains("\nWooden Sword\n")));
		// The left button held 160 ms or more (here 12 frames, 200 ms) on the pile at your feet picks it up.
		game.Driver.Press(game.BagCell(0));
		game.Driver.Click(8, 8);
		Assert.True(game.Shows("\nWooden Sword\n"), game.Driver.Screen());
		game.Driver.Command("click 8 8 hold 12");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.Count) == 3));
	}

	[Fact]
	public void GoldDropsByTheAmountAsked()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("fay", "Fay");
		game.Driver.Key("I");
		// Pressing the gold entry and then clicking the ground opens the amount prompt, which
		// starts at all 100 gold.
		game.Driver.Press("Click, then drop it on the ground");
		game.Driver.Click(9, 8);
		Assert.True(game.Shows("Drop how much?"));
		Assert.Contains("{Amount|100}", game.Driver.Screen());
		game.Driver.Type("Amount", "40");
		game.Driver.Press("Confirm");
		Assert.True(game.Shows("Gold (40)"), game.Driver.Screen());
		// Dropping 40 of the 100 leaves 60; Tab then picks the pile up and brings the gold back to
		// 100.
		Assert.Equal(60, game.Me(c => c.Gold));
		game.Driver.Key("Tab");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Gold) == 100));
	}

	[Fact]
	public void TheHostsCellCommandWearsWithTheRightButtonAndDrinksWithADoubleClick()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("hal", "Hal", "Warrior", () => game.Me(c => c.Hp = 10));
		game.Driver.Command("key I");
		// The host command right-clicks cell 0 of the Inventory window, which wears the sword just
		// as a real right click does.
		game.Driver.Command("cell Inventory 0 right");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.Single(i => i.Name == "Wooden Sword").Equipped) == "weapon"));
		// A double click drinks from the potion stack in cell 1, taking health from 10 to 60 of
		// 100.
		game.Driver.Command("cell Inventory 1 double");
		Assert.True(game.Shows("60 / 100"), game.Driver.Screen());
	}

	[Fact]
	public void CtrlOverAPileShowsEachCard()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("gus", "Gus", "Warrior");
		// Typed as a host user types it: the sword and the potions dropped at the feet (8, 8), the pointer rested on them.
		foreach (string line in new[] { "key I", "cell Inventory 0", "click 9 8", "cell Inventory 1", "click 9 8", "click 8 8 right", "hold Ctrl" })
			game.Driver.Command(line);
		// With Ctrl held, the pile under the pointer shows one card at a time with its position
		// out of 2, and the Right key steps to the next card.
		Assert.True(game.Shows("1 of 2    left / right"), game.Driver.Screen());
		game.Driver.Key("Right");
		Assert.True(game.Shows("2 of 2    left / right"), game.Driver.Screen());
		game.Driver.Release("Ctrl");
	}
}

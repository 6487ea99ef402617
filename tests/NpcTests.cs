/*
 * Drives the client against the stub server to check the Merchant's shop, the Guard's talk and
 * quest, and bank storage. Each test gets a new character from Start, clicks an NPC's cell to open
 * its dialog, and presses buttons by caption. It then checks the rendered screen text and the
 * server-side character, which it reads through game.Me. Start's edit hook changes the server
 * character before the world is entered. BankCells reads the Hud's private storage buttons by
 * reflection, and Stored uses them to see which cells hold an item.
 */
extern alias server;
using System.Linq;
using System.Reflection;
using Godot;
using MirNext;
using Xunit;
using Character = server::MirNext.StubServer.Character;

/// <summary>Jobs 42-55: talking to NPCs, the shop, quests and personal storage.</summary>
public class NpcTests
{
	[Fact]
	public void MerchantSellsBuysAndBuysBack()
	{
		using var game = Start("ann", "Ann");
		// Cell 8, 6 is where the Merchant stands; clicking it opens his dialog, and the greeting
		// shows it opened.
		game.Driver.Click(8, 6);
		Assert.True(game.Shows("Potions for the road, blades for the brave."), game.Driver.Screen());
		// The last Buy and Sell are the sword's: the new character carries one and 100 gold.
		game.Driver.Press("Buy");
		// You have 2 counts the carried sword plus the one just bought for 60 of the 100 gold,
		// which leaves 40.
		Assert.True(game.Shows("Wooden Sword\n60 gold\nYou have 2\nIn stock: 1"), game.Driver.Screen());
		// A right click sells the whole stack of three potions.
		game.Driver.Press(game.BagCell("Health Potion"), right: true);
		// The potion card's Sell is disabled because the right click has already sold all three.
		Assert.True(game.Shows("Health Potion\n20 gold\n[Buy]\n[Sell] (disabled)"));
		game.Driver.Press("Sell");
		Assert.True(game.Shows("You have 1\nIn stock: 1"));
		// The expected 89 is written as the 40 left after the sword plus the two sale amounts; the
		// Sell just pressed took the swords from two to one.
		Assert.Equal(40 + 25 + 24, game.Me(c => c.Gold));
		game.Driver.Press("Buy back");
		Assert.True(game.Shows("Health Potion\n8 gold each\nSold: 3"));
		// The first Buy back press opened the buy-back list with three potions sold; this one buys
		// one back at 8 gold, so Sold drops to 2 and gold from 89 to 81.
		game.Driver.Press("Buy back");
		Assert.True(game.Shows("Health Potion\n8 gold each\nSold: 2"));
		Assert.Equal(81, game.Me(c => c.Gold));
		// Escape closes the dialog, so its greeting leaves the screen.
		game.Driver.Key("Escape");
		Assert.DoesNotContain("Potions for the road", game.Driver.Screen());
	}

	[Fact]
	public void GuardAnswersAndHisQuestIsTakenTrackedAndTurnedIn()
	{
		using var game = Start("bea", "Bea");
		game.Driver.Click(12, 10);
		Assert.True(game.Shows("The roads are quiet today."));
		game.Driver.Press("Any danger nearby?");
		Assert.True(game.Shows("Wolves roam the eastern woods. Keep to the path."));
		game.Driver.Press("Back");
		Assert.True(game.Shows("[!]"));
		game.Driver.Press("!");
		Assert.True(game.Shows("Speak with the Merchant   0 / 1"));
		game.Driver.Press("Accept");
		Assert.True(game.Shows("[–  Word to the Merchant]\nSpeak with the Merchant  0 / 1"), game.Driver.Screen());
		game.Driver.Click(8, 6);
		Assert.True(game.Shows("Speak with the Merchant  1 / 1\nReturn to the quest giver."));
		game.Driver.Press("–  Word to the Merchant");
		Assert.DoesNotContain("Return to the quest giver.", game.Driver.Screen());
		game.Driver.Click(12, 10);
		Assert.True(game.Shows("[?]"));
		game.Driver.Press("?");
		game.Driver.Press("Complete");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Gold == 150 && c.Xp == 30 && c.QuestsDone.Contains("greet"))));
		game.Driver.Key("Q");
		Assert.True(game.Shows("No active quests."));
	}

	[Fact]
	public void StorageTakesItemsIntoTabsAndGivesThemBack()
	{
		// The edit adds a second ten-slot tab before entering, so the tab button 2 used below
		// exists; the other storage test shows a new bank holds one ten-slot tab.
		using var game = Start("cal", "Cal", c => c.Bank.Slots.Add(10));
		game.Driver.Click(8, 6);
		Assert.True(game.Shows("[Storage]"));
		game.Driver.Press("Storage");
		Assert.True(game.Shows("Buy a tab"));
		game.Driver.Press(game.BagCell("Health Potion"), right: true);
		// Waits for both sides: the server records the stack in Tab 0, Slot 0, and the client's
		// first cell shows it; the screen's tab 1 is the server's Tab 0.
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Bank.Items.Any(s => s.Item.Name == "Health Potion" && s.Tab == 0 && s.Slot == 0)) && Stored(game, 0)));
		// Picked up from tab 1 and laid in the fifth cell of tab 2.
		game.Driver.Press(BankCells(game)[0]);
		game.Driver.Press("2");
		game.Driver.Press(BankCells(game)[4]);
		// The screen's tab 2, fifth cell is the server's Tab 1, Slot 4, both counted from zero.
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Bank.Items.Single() is { Tab: 1, Slot: 4 }) && Stored(game, 4)));
		game.Driver.Press(BankCells(game)[4], right: true);
		// A right click on a stored cell takes it back to the bag; Count 3 shows the whole stack
		// returned and the bank is empty.
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Bank.Items.Count == 0 && c.Items.Any(i => i.Name == "Health Potion" && i.Count == 3))));
	}

	[Fact]
	public void StorageKeepsGoldAndSellsSpace()
	{
		using var game = Start("dan", "Dan", c => c.Gold = 700);
		game.Driver.Click(8, 6);
		Assert.True(game.Shows("[Storage]"));
		game.Driver.Press("Storage");
		Assert.True(game.Shows("Buy a tab"));
		game.Driver.Press("Deposit gold");
		// The amount field is found by its shown text, 700, the character's gold, and set to 160,
		// so the bank holds 160 and gold drops to 540.
		game.Driver.Type("700", "160");
		game.Driver.Enter();
		Assert.True(game.Shows("160\n[Deposit gold]"));
		Assert.Equal(540, game.Me(c => c.Gold));
		game.Driver.Press("Withdraw");
		game.Driver.Type("160", "60");
		game.Driver.Enter();
		// Withdrawing 60 leaves 100 in the bank and brings gold to 600, which pays 100 for the
		// slots and 500 for the tab below.
		Assert.True(game.Shows("100\n[Deposit gold]"));
		Assert.Equal(600, game.Me(c => c.Gold));
		game.Driver.Press("Unlock 10 slots (100 gold)");
		Assert.True(game.Shows("10 more slots unlocked."));
		// The first tab's 10 cells plus the 10 unlocked make 20 visible cells.
		Assert.Equal(20, BankCells(game).Count(b => b.IsVisibleInTree()));
		game.Driver.Press("Buy a tab (500 gold)");
		Assert.True(game.Shows("A new tab is yours."));
		Assert.Equal(new[] { 20, 10 }, game.Me(c => c.Bank.Slots.ToArray()));
	}

	/// <summary>A new character in the world, with the Merchant and the Guard in it.</summary>
	static Game Start(string account, string name, System.Action<Character>? edit = null)
	{
		var game = new Game();
		game.Launch();
		// Me takes a function that returns a value, so the edit is wrapped to return 0; given as
		// before, it changes the server character before the world is entered.
		game.EnterWorld(account, name, before: () => game.Me(c => { edit?.Invoke(c); return 0; }));
		// The NPCs come in the snapshot, a little after the map shows.
		Assert.True(game.Shows("Guard"));
		return game;
	}

	/// <summary>The bank cell shows an item.</summary>
	static bool Stored(Game game, int cell) => BankCells(game)[cell].GetMeta("id", "").AsString() != "";

	/// <summary>
	/// Reads the private storageCells array of the one Hud in the tree by reflection; renaming that
	/// field or changing its type breaks every storage check.
	/// </summary>
	static Button[] BankCells(Game game) =>
		(Button[])typeof(Hud).GetField("storageCells", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(game.Nodes().OfType<Hud>().Single())!;
}

/*
 * Checks chat, window layout and the read-outs through the driver. Hint is a chat line that is not
 * a Say line, so whether it shows tells which filter or state the chat is in. The layout test
 * records places and sizes before Restart and compares them after. The read-out test sets vitals,
 * gold and experience on the server before entering.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using MirNext;
using Xunit;

/// <summary>Jobs 79, 80, 110, 111, 113, 116 and 117: talking in chat, chat filters, arranging and opening windows, the read-outs.</summary>
public class WindowTests
{
	/// <summary>
	/// A chat line that is not a Say line: it goes under the Say tab and on Collapse, and stays
	/// under All with Say hidden.
	/// </summary>
	const string Hint = "Walk out of town before offensive spells.";

	[Fact]
	public void ChatTabsAndTheAllMenuFilterLinesAndCollapseFoldsTheWindow()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("gil", "Gil");
		game.Driver.Key("Space");
		// The chat input is found by its placeholder text.
		game.Driver.Type("Say, ! shout, /name whisper", "hello there");
		game.Driver.Enter();
		Assert.True(game.Shows("Gil: hello there"));
		game.Driver.Press("Say");
		Assert.DoesNotContain(Hint, game.Driver.Screen());
		Assert.Contains("Gil: hello there", game.Driver.Screen());
		game.Driver.Press("All");
		// A right click on All opens its filter menu; unchecking Show Say makes All hide Say lines
		// but keep the hint.
		game.Driver.Press("All", right: true);
		game.Driver.Pick("Show Say");
		Assert.DoesNotContain("Gil: hello there", game.Driver.Screen());
		Assert.Contains(Hint, game.Driver.Screen());
		game.Driver.Press("Collapse");
		Assert.DoesNotContain(Hint, game.Driver.Screen());
		game.Driver.Press("Expand");
		Assert.Contains(Hint, game.Driver.Screen());
	}

	[Fact]
	public void WindowsMoveResizeLockAndCloseAndKeepTheirPlaceNextStart()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("hal", "Hal");
		UiWindow Bag() => game.Nodes().OfType<UiWindow>().Single(w => w.LayoutId == "inventory");
		game.Driver.Key("I");
		// The expected place is taken before the drag: 100 left and 50 down from the bag's
		// position.
		Vector2 at = Bag().Position + new Vector2(-100, 50), size = game.Chat().Size;
		game.Driver.Command("drag Inventory -100 50");
		Assert.Equal(at, Bag().Position);
		// The Inventory is the topmost window.
		game.Driver.Press("Lock position");
		game.Driver.Command("drag Inventory 100 0");
		// Once locked, a drag leaves the Inventory where it was.
		Assert.Equal(at, Bag().Position);
		// The grip is the chat window's: the Inventory has none.
		game.Driver.Command("drag Drag to resize 40 30");
		Assert.True(game.Chat().Size.X > size.X && game.Chat().Size.Y > size.Y);
		size = game.Chat().Size;
		// Escape closes the closable windows; chat stays.
		game.Driver.Key("C");
		game.Driver.Press("Options");
		game.Driver.Key("Escape");
		Assert.DoesNotContain("Attributes", game.Driver.Screen());
		Assert.DoesNotContain("Run to targets", game.Driver.Screen());
		Assert.Contains(Hint, game.Driver.Screen());
		game.Restart("hal", "Hal");
		game.Driver.Key("I");
		// After Restart the bag's place and the chat's size come back as saved.
		Assert.Equal(at, Bag().Position);
		Assert.Equal(size, game.Chat().Size);
		game.Driver.Press("Options");
		game.Driver.Press("Controls");
		// The Inventory is still locked from before the restart.
		Assert.Contains("[(Unlock position)]", game.Driver.Screen());
		game.Driver.Press("Lock all windows");
		// Lock all windows leaves no Lock position button and flips its own caption to Unlock.
		Assert.DoesNotContain("[(Lock position)]", game.Driver.Screen());
		Assert.Contains("[Unlock all windows]", game.Driver.Screen());
	}

	[Fact]
	public void KeysOpenEachWindowAndItsMenuButtonClosesIt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ivy", "Ivy");
		foreach (var (window, key) in new[] { ("Character", "C"), ("Inventory", "I"), ("Spells", "S"), ("Group", "P"), ("Guild", "G"), ("Friends", "F"), ("Quests", "Q") })
		{
			game.Driver.Key(key);
			// An open window shows its title followed by a button; pressing the menu button of the
			// same name closes it.
			Assert.True(game.Shows($"\n{window}\n[("), window);
			game.Driver.Press(window);
			Assert.DoesNotContain($"\n{window}\n[(", game.Screen());
		}
	}

	[Fact]
	public void ReadOutsShowTheServersVitalsGoldAndExperienceAndTheFrameRate()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("jo", "Jo", before: () => game.Me(jo => (jo.Hp, jo.Gold, jo.Xp) = (40, 1234, 30)));
		Assert.True(game.Shows("Forest Wolf") && game.Shows("FPS 60"));
		string screen = game.Screen();
		Assert.Contains("Jo\nLv 1\n40 / 100\n50 / 50", screen);
		// Gold 1234 is shown with a thousands separator.
		Assert.Contains("\n1,234\n40\n100\n50\n50\n", screen);
		// 30 of the 100 experience needed reads as 30%.
		Assert.Equal("Level 1\n30%    30 / 100", game.Nodes().OfType<LevelMedal>().Single().TooltipText);
		Assert.Matches(@"\nFPS 60\n\d+\.\d ms\n0 draws", screen);
		// The corner buttons with no handler change nothing on screen but the frame time.
		foreach (string button in new[] { "Mail", "Durability", "Achievements" }) game.Driver.Press(button);
		// With every ms reading removed, the screen before and after the presses must be the same.
		Assert.Equal(Regex.Replace(screen, @"\S+ ms", ""), Regex.Replace(game.Screen(), @"\S+ ms", ""));
	}
}

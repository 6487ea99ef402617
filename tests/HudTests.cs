/*
 * Drives the running game through Game and Driver in three scenarios: the character sheet's
 * attribute panel and carry meter tooltips, the spell book, and the player menu with inspect,
 * friends and whisper. Each test builds a fresh Game, launches it and enters the world. It then
 * asserts on the trimmed screen text, or on the server's character read under Server.Gate.
 */
using System.Linq;
using Godot;
using Xunit;

/// <summary>Jobs 23, 41, 81-83: the character sheet, the spell book, the player menu, inspect and friends.</summary>
public class HudTests
{
	[Fact]
	public void CharacterSheetShowsTheAttributesAndTheCarryWeights()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ann", "Ann");
		game.Driver.Key("C");
		game.Driver.Press("Attributes");
		Assert.True(game.Shows("Spell Power"));
		string sheet = game.Screen();
		// Joining a caption and its value with "\n" matches a label and its value shown on
		// consecutive screen lines, such as "Spell Power" directly above "9".
		foreach (string row in new[] { "Avg item level 1", "Spell Power\n9", "Health\n100", "Mana\n50", "Fire\n0\n0%", "Bleed Chance\n0%" })
			Assert.Contains(row, sheet);
		// The carry meters' tips: the starting sword (5) and four potions (1 each) are in the bag, nothing is worn, the caps are a level 1 wizard's.
		foreach (var (caption, tip) in new[] { ("Bag", "9 / 100"), ("Wear", "0 / 30"), ("Hand", "0 / 30") })
			Assert.Equal(tip, game.Nodes().OfType<Label>().Single(l => l.Text == caption && l.IsVisibleInTree()).GetParent().GetChild<Control>(1).TooltipText);
		// A second press on Attributes toggles the panel shut, so its rows leave the screen.
		game.Driver.Press("Attributes");
		Assert.DoesNotContain("Spell Power", game.Driver.Screen());
	}

	[Fact]
	public void SpellBookShowsEachSpellWithItsElementAndDescription()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("bea", "Bea");
		game.Driver.Key("S");
		string book = game.Screen();
		// A spell's block holds its name, its element line and its description, followed by the
		// button with its uppercased name; Ward has no element line.
		Assert.Contains("[(Fire Bolt\nFire\nHurls a bolt of fire at the target.)]\n[FIRE BOLT]", book);
		Assert.Contains("[(Ward\nRaises a shield that soaks up damage.)]\n[WARD]", book);
	}

	[Fact]
	public void PlayerMenuInspectsBefriendsAndTheFriendsListWhispers()
	{
		using var game = new Game();
		using var bo = game.Join("bob", "Bo", 10, 8);
		game.Launch();
		game.EnterWorld("dan", "Dan");
		// Waits for Bo's name to appear as a line of its own, so the other player is in view
		// before the menu is opened on his cell.
		Assert.True(game.Shows("\nBo\n"));
		Menu(game);
		Assert.Contains("- Add friend\n- Inspect\n- Invite to group", game.Screen());
		game.Driver.Pick("Inspect");
		Assert.True(game.Shows("Bo  Lv 1  Warrior"), game.Driver.Screen());
		Assert.Contains("Attack Power\n8", game.Screen());
		Menu(game);
		game.Driver.Pick("Add friend");
		game.Driver.Key("F");
		Assert.True(game.Shows("Online"));
		// The friend is stored on the server's character by name, so exactly one entry "Bo" is
		// expected.
		lock (game.Server.Gate) Assert.Equal("Bo", game.Server.Characters.Values.Single(c => c.Name == "Dan").Friends.Single());
		game.Driver.Press("Whisper");
		// Whisper fills the chat field with "/Bo " after its placeholder, which the screen shows
		// as {placeholder|text}.
		Assert.Contains("{Say, ! shout, /name whisper|/Bo }", game.Driver.Screen());
		Menu(game);
		// Once Bo is a friend, the same menu offers to remove him instead of adding him.
		Assert.Contains("- Remove friend", game.Driver.Screen());
	}

	/// <summary>Ctrl+right-click on the other player (x 10, y 8).</summary>
	static void Menu(Game game)
	{
		// Ctrl is released after the click so that later input in the test is not modified.
		game.Driver.Hold("Ctrl");
		game.Driver.Click(10, 8, right: true);
		game.Driver.Release("Ctrl");
	}
}

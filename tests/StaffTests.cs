/*
 * Exercises the Gamemaster window. Staff enters as the admin account with a chosen character and
 * class, then opens the window through Options, Session and Gamemaster. Each test presses that
 * window's tabs and checks the screen and the server's records. Server state is read or changed
 * under game.Server.Gate, as when the account is demoted to a player mid-session to see a request
 * refused.
 */
using System.Linq;
using Xunit;

/// <summary>Jobs 94-102: the Gamemaster window of a staff account ("admin" in world.json).</summary>
public class StaffTests
{
	/// <summary>Enters as the staff account and opens the Gamemaster window.</summary>
	static Game Staff(string character, string cls = "Wizard")
	{
		var game = new Game();
		game.Launch();
		game.EnterWorld("admin", character, cls);
		game.Driver.Press("Options");
		game.Driver.Press("Session");
		game.Driver.Press("Gamemaster");
		return game;
	}

	[Fact]
	public void ModesAreEchoedBossesListedAndADemotedAccountIsRefused()
	{
		using var game = Staff("Ada");
		game.Driver.Press("Superman");
		Assert.True(game.Shows("You cannot be killed."), game.Driver.Screen());
		Assert.True(game.Me(c => c.Superman));
		game.Driver.Press("Bosses");
		Assert.True(game.Shows("Greenfield\nForest Wolf\nup\n36, 14"), game.Driver.Screen());
		// The account is demoted on the server while the window stays open, so the next mode
		// request is answered with Staff only and the box stays unchecked.
		lock (game.Server.Gate) game.Server.Accounts["admin"].Role = "player";
		game.Driver.Press("Modes");
		game.Driver.Press("Invisible");
		Assert.True(game.Shows("Staff only."), game.Driver.Screen());
		Assert.Contains("[ ] Invisible", game.Driver.Screen());
	}

	[Fact]
	public void SupermanOutlivesTheWolfsBlowsAndTheBossesTabShowsItDown()
	{
		using var game = Staff("Cid", "Warrior");
		var d = game.Driver;
		d.Press("Superman");
		d.Press("Bosses");
		d.Key("B");
		d.Press("Teleport to");
		// 35, 14 is the cell beside the wolf, which the Bosses tab lists at 36, 14.
		d.ClickMap(35, 14);
		d.Key("B");
		// The wolf, aggressive, strikes 31 a blow through a warrior's defence; the 100 hp would be gone in four.
		Assert.True(d.WaitUntil(() => d.Screen().Split("Forest Wolf hits you for 31.").Length > 5, 3000), d.Screen());
		Assert.DoesNotContain("You have died", d.Screen());
		d.Click(36, 14);
		Assert.True(game.Shows("Greenfield\nForest Wolf\ndown\n", 3000), d.Screen());
		Assert.DoesNotContain("You have died", d.Screen());
		// The down row then carries a time of two digits, starting with 2 or 3, followed by s.
		Assert.Matches("\ndown\n[23]\\ds\n", game.Screen());
	}

	[Fact]
	public void StaffTeleportToAPointOnTheMapAndToAnotherMap()
	{
		using var game = Staff("Ben");
		var d = game.Driver;
		d.Key("B");
		d.Press("Teleport to");
		d.ClickMap(30, 20);
		Assert.True(game.Shows("30, 20"), d.Screen());
		d.Press("Teleport");
		// The destination is found by typing into the Find a map field before Teleport is pressed;
		// the arrival cell is 2, 2 in Greenfield Cave.
		d.Type("Find a map", "cave");
		d.Press("Teleport");
		Assert.True(game.Shows("Greenfield Cave\n2, 2"), d.Screen());
		Assert.Equal("greenfield-cave", game.Me(c => c.MapId));
		// The cave's rock north of its entrance (open ground on Greenfield) stops a step; east is open.
		d.Key("W");
		d.Key("D");
		// W is blocked, so only the D run of two cells moves the character, from 2, 2 to 4, 2.
		Assert.True(game.Shows("Greenfield Cave\n4, 2"), d.Screen());
	}

	[Fact]
	public void CreaturesSpawnInFrontAndWhereTheMapIsClicked()
	{
		using var game = Staff("Cy");
		var d = game.Driver;
		d.Press("Create");
		d.Pick("Hen");
		// The count field, reading 1, is set to 2; with the map's own hen that makes three Hen
		// lines, and the two from the map click make five.
		d.Type("1", "2");
		d.Press("In front of me");
		Assert.True(d.WaitUntil(() => game.Lines("Hen") == 3), d.Screen());
		d.Press("Choose on the map");
		d.ClickMap(20, 20);
		Assert.True(d.WaitUntil(() => game.Lines("Hen") == 5), d.Screen());
		// Skip(1) passes over the map's own hen; the two from In front of me stand at 8, 9 and the
		// two from the map click at 20, 20.
		lock (game.Server.Gate) Assert.Equal(new[] { (8, 9), (8, 9), (20, 20), (20, 20) }, game.Server.Actors.Where(a => a.Name == "Hen").Skip(1).Select(a => (a.X, a.Y)));
	}

	[Fact]
	public void TheLibraryBrowserListsAnArtFilesFramesAndDescribesOne()
	{
		using var game = Staff("Di");
		game.Driver.Press("Create");
		game.Driver.Press("Library browser");
		Assert.True(game.Shows("[Root v] (CArmour / Map / Monster / NPC / Root)\n[Items.mir v] (Items.mir / SkillGems.mir)\n5898 frames."), game.Driver.Screen());
		game.Driver.Press("31");
		Assert.Contains("index 31   24×24  offset 0,0", game.Driver.Screen());
	}

	[Fact]
	public void CharacterTabSetsClassSexAndLevel()
	{
		using var game = Staff("Eve");
		var d = game.Driver;
		d.Press("Character");
		d.Pick("Warrior");
		d.Pick("Female");
		d.Type("1", "7");
		d.Press("Apply");
		Assert.True(game.Shows("Lv 7"), d.Screen());
		// The server keeps class and gender as lowercase ids.
		Assert.Equal(("warrior", 7, "female"), game.Me(c => (c.ClassId, c.Level, c.Gender)));
	}

	[Fact]
	public void StaffMakeAnEnchantedItem()
	{
		using var game = Staff("Hal");
		game.Driver.Press("Create");
		game.Driver.Press("Create item");
		game.Driver.Pick("Short Bow");
		game.Driver.Press("Enchant: None");
		game.Driver.Press("Create");
		// Stats is a JSON string; the ?? "" lets the wait poll before the bow exists.
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.Items.FirstOrDefault(i => i.Name == "Short Bow")?.Stats ?? "").Contains("\"element\":\"fire\"")));
	}
}

/*
 * Checks travel from the client: the cave entered and left with E, the home teleport and its
 * cooldown, and the rankings window. Server characters are placed or added through EnterWorld's
 * before hook. The minimap check reads the Hud's private radarImage by reflection.
 */
extern alias server;
using System.Linq;
using System.Reflection;
using Godot;
using MirNext;
using Xunit;
using Character = server::MirNext.StubServer.Character;

/// <summary>Jobs 14, 15 and 84: the cave, the teleport home, the rankings.</summary>
public class TravelTests
{
	[Fact]
	public void EOnTheMouthEntersAGeneratedCaveAndOnItsExitLeavesIt()
	{
		using var game = new Game();
		game.Launch();
		// The character is moved to 34, 25 before entering, and place names the location text to
		// wait for.
		game.EnterWorld("cas", "Cas", before: () => game.Me(c => (c.X, c.Y) = (34, 25)),
			place: "Greenfield\n34, 25");
		game.Driver.Key("E");
		Assert.True(game.Shows("Cave  exit  E"), game.Driver.Screen());
		Assert.Contains("Generated cave. Stand on the exit and press E to leave.", game.Driver.Screen());
		// The minimap paints the cave's own floor under the player, not the ground of the map it was entered from.
		var radar = (TextureRect)typeof(Hud).GetField("radarImage", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(game.Nodes().OfType<Hud>().Single())!;
		// The minimap's centre pixel, under the player, must match the cave floor's colour; the
		// wait allows time for the minimap to be repainted after the map change.
		Assert.True(game.Driver.WaitUntil(() => radar.Texture.GetImage() is { } chart
			&& chart.GetPixel(chart.GetWidth() / 2, chart.GetHeight() / 2) == new Color(122 / 255f, 107 / 255f, 71 / 255f)));
		game.Driver.Key("E");
		Assert.True(game.Shows("Greenfield\n34, 25"), game.Driver.Screen());
	}

	[Fact]
	public void HomeButtonTeleportsToBorderVillageThenCoolsDown()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("hal", "Hal");
		game.Driver.Press("Teleport to Border Village");
		Assert.True(game.Shows("6, 10"), game.Driver.Screen());
		// After the teleport the button shows a countdown instead of its name.
		Assert.Contains("[(Border Village — ready in ", game.Driver.Screen());
		game.Driver.Press("Border Village — ready in");
		Assert.True(game.Shows("Border Village is ready in "), game.Driver.Screen());
		// Pressing during the cooldown only shows a message, so X stays 6.
		Assert.Equal(6, game.Me(c => c.X));
	}

	[Fact]
	public void RankingsListEveryCharacterByLevelAndTheClassTabsFilterThem()
	{
		using var game = new Game();
		game.Launch();
		// Bo, level 3, is added to the server, so he ranks first above Rae at level 1.
		game.EnterWorld("rae", "Rae", before: () => { lock (game.Server.Gate) game.Server.Characters[99] = new Character { Id = 99, Name = "Bo", ClassId = "warrior", Level = 3 }; });
		game.Driver.Press("Rankings");
		Assert.True(game.Shows("1\n●\nBo\nWarrior\n3\n2\n●\nRae\nWizard\n1"), game.Driver.Screen());
		game.Driver.Press("Wizard");
		Assert.Contains("1\n●\nRae\nWizard\n1", game.Screen());
		Assert.DoesNotContain("\nBo\n", game.Screen());
	}
}

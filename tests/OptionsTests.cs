/*
 * Checks the Options settings end to end. Each test changes a setting through the driver and
 * asserts its effect on the live client. It then starts the client again with Restart, or with a
 * second Launch on the login page, and asserts the setting came back from storage. Some tests put
 * data on the stub server under its Gate lock before Launch, so it is in place when the character
 * enters. Drawn picks the sprites the softening options govern: those whose parent's parent is
 * named Floor, and the textured icons of item actors.
 */
extern alias server;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using MirNext;
using Xunit;

/// <summary>Jobs 103-109 (and 114, a clicked monster's card): the Options window's settings, each kept in user:// for the next start.</summary>
public class OptionsTests
{
	[Fact]
	public void ResolutionPickedOnTheLoginPageSizesTheWindowNowAndNextStart()
	{
		using var game = new Game();
		game.Launch();
		game.Driver.Pick("1280×720");
		Assert.Equal(new Vector2I(1280, 720), game.Driver.Root.Size);
		// A second Launch on the same Game starts the client again, so the picked resolution has
		// to be read back from what was saved.
		game.Launch();
		Assert.Contains("[1280×720 v]", game.Driver.Screen());
		Assert.Equal(new Vector2I(1280, 720), game.Driver.Root.Size);
	}

	[Fact]
	public void SofteningOffDrawsGroundTilesAndItemsCrispNowAndNextStart()
	{
		using var game = new Game();
		// Map/00.mir under every cell, and a dagger (Items.mir frame 1) lying at 9, 9.
		lock (game.Server.Gate) game.Server.Actors.Add(new() { Id = 99, Kind = "item", Name = "Dagger", Sprite = "0", MapId = "greenfield", X = 9, Y = 9 });
		game.Launch();
		game.EnterWorld("al", "Alma");
		// Waits until the dagger's icon is drawn, so the checks below cover an item as well as
		// ground tiles.
		Assert.True(game.Driver.WaitUntil(() => Drawn(game).Any(s => s.GetParent() is ActorView)));
		// With softening on, the default, every drawn sprite filters linearly; turning both
		// options off switches them all to nearest.
		Assert.All(Drawn(game), t => Assert.Equal(CanvasItem.TextureFilterEnum.Linear, t.TextureFilter));
		game.Driver.Press("Options");
		game.Driver.Press("Soften map");
		game.Driver.Press("Soften ground items");
		Assert.All(Drawn(game), t => Assert.Equal(CanvasItem.TextureFilterEnum.Nearest, t.TextureFilter));
		game.Restart("al", "Alma");
		Assert.True(game.Driver.WaitUntil(() => Drawn(game).Any(s => s.GetParent() is ActorView)));
		Assert.All(Drawn(game), t => Assert.Equal(CanvasItem.TextureFilterEnum.Nearest, t.TextureFilter));
	}

	[Fact]
	public void PanelOpacitySliderSetsHowSolidChatIsNowAndNextStart()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("bo", "Bo");
		game.Driver.Press("Options");
		// The slider's field is found by its current text and set to 50, which reads as 50% and
		// gives the chat plate an alpha of 0.5.
		game.Driver.Type("78", "50");
		Assert.Contains("50%", game.Driver.Screen());
		Assert.Equal(0.5f, game.Chat().PlateAlpha);
		game.Restart("bo", "Bo");
		Assert.Equal(0.5f, game.Chat().PlateAlpha);
	}

	[Fact]
	public void RunToTargetsOffWalksUpToAClickedMonsterAndStaysOff()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("fay", "Fay");
		game.Driver.Press("Options");
		game.Driver.Press("Run to targets");
		game.Driver.Key("Escape");
		// Three runs east bring the hen (20, 12) out from under the bars.
		for (int x = 10; x <= 14; x += 2)
		{
			game.Driver.Key("D");
			Assert.True(game.Shows($"{x}, 8"));
			// The next key is pressed only once the server has the new X and 60 frames have
			// passed, so it is not lost mid-run.
			Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.X) == x));
			game.Driver.Frames(60);
		}
		game.Driver.Click(20, 12);
		// Job 114: the locked target's card.
		Assert.Contains("Target\n[(Lock position)]\n[(Close)]\nHen\n20 / 20", game.Screen());
		// One step toward it, not the run's two (16, 6).
		Assert.True(game.Shows("15, 7"), game.Driver.Screen());
		game.Restart("fay", "Fay");
		game.Driver.Press("Options");
		// The unchecked box after Restart shows the setting was kept.
		Assert.Contains("[ ] Run to targets", game.Driver.Screen());
	}

	[Fact]
	public void NamePlatesSetToNeverHideMonsterNamesNowAndNextStart()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("cy", "Cy");
		Assert.True(game.Shows("Hen"));
		game.Driver.Press("Options");
		game.Driver.Press("Names");
		// Picks Never in the list that follows the Monsters label; two frames let the name plates
		// update before the screen is read.
		game.Driver.Pick("Never", after: "Monsters");
		game.Driver.Frames(2);
		Assert.DoesNotContain("Hen", game.Driver.Screen());
		game.Restart("cy", "Cy");
		game.Driver.Press("Options");
		game.Driver.Press("Names");
		Assert.Contains("Monsters\n[Never v]", game.Screen());
	}

	[Fact]
	public void KeyBindingRefusesAGameKeyTakesAFreeOneFromAnotherWindowAndKeepsIt()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("di", "Di");
		game.Driver.Press("Options");
		game.Driver.Press("Controls");
		game.Driver.Press("Key bindings");
		game.Driver.Press("Character    C");
		Assert.Contains("[Press a key...]", game.Driver.Screen());
		game.Driver.Key("A");
		// A is refused as already used by the game, and the binding stays C.
		Assert.Contains("That key is already used. Pick another.", game.Driver.Screen());
		Assert.Contains("[Character    C]", game.Driver.Screen());
		game.Driver.Press("Character    C");
		game.Driver.Key("I");
		Assert.Contains("[Character    I]", game.Driver.Screen());
		Assert.Contains("[Inventory    —]", game.Driver.Screen());
		game.Restart("di", "Di");
		game.Driver.Key("I");
		Assert.Contains("Attributes", game.Driver.Screen());
	}

	[Fact]
	public void SpellBarThreeBringsBarTwoAndBarTwoOffTakesBothAway()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ed", "Ed");
		game.Driver.Press("Options");
		game.Driver.Press("Controls");
		game.Driver.Press("Spell bar 3");
		// Turning on bar 3 also turns on bar 2, and the Ctrl+F9 and Shift+F9 labels of both bars
		// appear.
		Assert.Contains("[x] Spell bar 2", game.Driver.Screen());
		Assert.Contains("Ctrl+F9", game.Driver.Screen());
		Assert.Contains("Shift+F9", game.Driver.Screen());
		game.Restart("ed", "Ed");
		Assert.Contains("Shift+F9", game.Driver.Screen());
		game.Driver.Press("Options");
		game.Driver.Press("Controls");
		game.Driver.Press("Spell bar 2");
		// Turning bar 2 off clears bar 3 as well and removes both bars' labels.
		Assert.Contains("[ ] Spell bar 3", game.Driver.Screen());
		Assert.DoesNotContain("Ctrl+F9", game.Driver.Screen());
		Assert.DoesNotContain("Shift+F9", game.Driver.Screen());
	}

	/// <summary>The ground tiles and the ground items' icons.</summary>
	static IEnumerable<Sprite2D> Drawn(Game game) => game.Nodes().OfType<Sprite2D>()
		.Where(s => s.GetParent()?.GetParent()?.Name.ToString() == "Floor" || s.GetParent() is ActorView { Kind: "item" } && s.Texture != null);
}

using Xunit;

/// <summary>Jobs 12 and 13: walking with the keyboard and with the right mouse button.</summary>
public class WorldTests
{
	[Fact]
	public void KeysRunTwoCellsOrWalkOneWithAltAndTheServerAgrees()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("joy", "Joy");
		game.Driver.Key("D");
		Assert.True(game.Shows("10, 8"), game.Driver.Screen());
		// The next key counts once the run has been walked.
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.X) == 10));
		game.Driver.Frames(60);
		game.Driver.Key("D", alt: true);
		Assert.True(game.Shows("11, 8"), game.Driver.Screen());
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.X) == 11));
	}

	[Fact]
	public void RightButtonHeldOverACellWalksTowardItAndAShortPressOnlyTurns()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("kit", "Kit");
		game.Driver.Command("click 10 8 right");
		game.Driver.Frames(30);
		Assert.Equal(8, game.Me(c => c.X));
		// Held 250 ms or more (15 frames), the player walks along the bearing until it is let go.
		game.Driver.Command("click 10 8 right hold 40");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.X) > 8), game.Driver.Screen());
		Assert.Equal(8, game.Me(c => c.Y));
	}
}

using Xunit;

/// <summary>Job 12: walking with the keyboard.</summary>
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
}

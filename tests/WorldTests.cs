using System.Linq;
using Xunit;

/// <summary>Jobs 12 and 79: walking with the keyboard, talking in chat.</summary>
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
		game.Driver.Frames(60);
		game.Driver.Key("D", alt: true);
		Assert.True(game.Shows("11, 8"), game.Driver.Screen());
		Assert.True(game.Driver.WaitUntil(() => { lock (game.Server.Gate) return game.Server.Characters.Values.Single().X == 11; }));
	}

	[Fact]
	public void ChatLineComesBackWithTheSpeakersName()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("kim", "Kim");
		game.Driver.Key("Space");
		game.Driver.Type("Say, ! shout, /name whisper", "hello there");
		game.Driver.Enter();
		Assert.True(game.Shows("Kim: hello there"), game.Driver.Screen());
	}
}

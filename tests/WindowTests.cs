using System.Collections.Generic;
using System.Linq;
using Godot;
using MirNext;
using Xunit;

/// <summary>Jobs 80, 110, 111, 113, 116 and 117: chat filters, arranging and opening windows, the read-outs.</summary>
public class WindowTests
{
	const string Hint = "Walk out of town before offensive spells.";

	[Fact]
	public void ChatTabsAndTheAllMenuFilterLinesAndCollapseFoldsTheWindow()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("gil", "Gil");
		game.Driver.Key("Space");
		game.Driver.Type("Say, ! shout, /name whisper", "hello there");
		game.Driver.Enter();
		Assert.True(game.Shows("Gil: hello there"));
		game.Driver.Press("Say");
		Assert.DoesNotContain(Hint, game.Driver.Screen());
		Assert.Contains("Gil: hello there", game.Driver.Screen());
		game.Driver.Press("All");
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
		var chat = Chat(game);
		Vector2 at = chat.Position + new Vector2(100, -50), size = chat.Size;
		game.Driver.Drag("Chat", 100, -50);
		Assert.Equal(at, chat.Position);
		game.Driver.Drag("Drag to resize", 40, 30);
		Assert.True(chat.Size.X > size.X && chat.Size.Y > size.Y);
		size = chat.Size;
		// The chat window is the topmost one.
		game.Driver.Press("Lock position");
		game.Driver.Drag("Chat", 100, 0);
		Assert.Equal(at, chat.Position);
		// Escape closes the closable windows; chat stays.
		game.Driver.Key("C");
		game.Driver.Press("Options");
		game.Driver.Key("Escape");
		Assert.DoesNotContain("Attributes", game.Driver.Screen());
		Assert.DoesNotContain("Run to targets", game.Driver.Screen());
		Assert.Contains(Hint, game.Driver.Screen());
		OptionsTests.Restart(game, "hal", "Hal");
		Assert.Equal(at, Chat(game).Position);
		Assert.Equal(size, Chat(game).Size);
		game.Driver.Press("Options");
		game.Driver.Press("Controls");
		Assert.Contains("[(Unlock position)]", game.Driver.Screen());
		game.Driver.Press("Lock all windows");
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
			Assert.True(game.Driver.WaitUntil(() => Flat(game.Driver.Screen()).Contains($"\n{window}\n[(")), window);
			game.Driver.Press(window);
			Assert.DoesNotContain($"\n{window}\n[(", Flat(game.Driver.Screen()));
		}
	}

	[Fact]
	public void ReadOutsShowTheServersVitalsGoldAndExperienceAndTheFrameRate()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("jo", "Jo", before: () =>
		{
			lock (game.Server.Gate) { var jo = game.Server.Characters.Values.Single(); (jo.Hp, jo.Gold, jo.Xp) = (40, 1234, 30); }
		});
		Assert.True(game.Shows("Forest Wolf") && game.Shows("FPS 60"));
		string screen = Flat(game.Driver.Screen());
		Assert.Contains("Jo\nLv 1\n40 / 100\n50 / 50", screen);
		Assert.Contains("\n1,234\n40\n100\n50\n50\n", screen);
		Assert.Equal("Level 1\n30%    30 / 100", All(game.Driver.Main).OfType<LevelMedal>().Single().TooltipText);
		Assert.Matches(@"\nFPS 60\n\d+\.\d ms\n0 draws", screen);
		// The corner buttons with no handler change nothing.
		foreach (string button in new[] { "Mail", "Durability", "Achievements" }) game.Driver.Press(button);
		Assert.Equal(screen.Split("FPS")[0], Flat(game.Driver.Screen()).Split("FPS")[0]);
	}

	static UiWindow Chat(Game game) => All(game.Driver.Main).OfType<UiWindow>().Single(w => w.LayoutId == "chat");

	static string Flat(string screen) => string.Join("\n", screen.Split('\n').Select(l => l.Trim()));

	static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
}

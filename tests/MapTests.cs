extern alias server;
using System.Linq;
using MirNext;
using MirNext.Protocol;
using Xunit;

/// <summary>Jobs 85-93: the world map, the minimap, zoom and pan, markers and their beams, shared markers.</summary>
public class MapTests
{
	[Fact]
	public void BOpensAndClosesTheMapAndMHidesTheMinimapNowAndNextStart()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("mia", "Mia");
		game.Driver.Key("B");
		Assert.Contains("[(Place marker)]", game.Driver.Screen());
		game.Driver.Key("B");
		Assert.DoesNotContain("Place marker", game.Driver.Screen());
		Assert.Contains("8, 8", game.Driver.Screen());
		game.Driver.Key("M");
		Assert.DoesNotContain("8, 8", game.Driver.Screen());
		// A marker saved afterwards keeps the hidden minimap in the same file for the next start.
		game.Driver.Key("B");
		game.Driver.Press("Place marker");
		game.Driver.ClickMap(12, 9);
		Assert.Contains("[Mark]", game.Driver.Screen());
		game.Restart("mia", "Mia");
		Assert.DoesNotContain("8, 8", game.Driver.Screen());
		// The map window opened first with the minimap hidden lists the saved marker as a row.
		game.Driver.Key("B");
		Assert.True(game.Shows("[Mark]"), game.Driver.Screen());
		game.Driver.Press("Delete marker");
		Assert.True(game.Driver.WaitUntil(() => !game.Screen().Contains("[Mark]")), game.Driver.Screen());
		game.Driver.Press("Options");
		Assert.Contains("[ ] Minimap", game.Driver.Screen());
	}

	[Fact]
	public void EntrancesOnTheMapShowThePlaceBeyondUntilClosed()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ned", "Ned");
		// Opened, closed, a walk east with the map shut, opened again: the map shows the player where they stand.
		game.Driver.Key("B");
		game.Driver.Key("B");
		game.Driver.Hold("D");
		Assert.True(game.Driver.WaitUntil(() => game.Me(c => c.X) > 8), game.Driver.Screen());
		game.Driver.Release("D");
		game.Driver.Frames(60);
		var (x, y) = game.Me(c => (c.X, c.Y));
		Assert.True(game.Shows($"{x}, {y}"), game.Driver.Screen());
		game.Driver.Key("B");
		var chart = game.Nodes().OfType<MapMarks>().Single();
		Assert.Equal(new Godot.Vector2(x / 40f, y / 30f), chart.Player);
		Assert.DoesNotContain("Cave", game.Driver.Screen());
		game.Driver.ClickMap(34, 25);
		Assert.True(game.Shows("Cave"), game.Driver.Screen());
		Assert.False(chart.ShowPlayer);
		// The cave's entrance leads back to Greenfield, where the player is.
		game.Driver.ClickMap(2, 2);
		Assert.True(game.Driver.WaitUntil(() => chart.ShowPlayer && !game.Driver.Screen().Contains("Cave")), game.Driver.Screen());
		game.Driver.ClickMap(34, 25);
		Assert.True(game.Shows("Cave"), game.Driver.Screen());
		game.Driver.Key("B");
		game.Driver.Key("B");
		Assert.DoesNotContain("Cave", game.Driver.Screen());
	}

	[Fact]
	public void TheMapZoomsAndPansAndAPlacedMarkerIsRenamedDrawnOnItUnlessFilteredAndBeamsInTheWorld()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("nia", "Nia");
		var d = game.Driver;
		d.Key("B");
		// Two wheel notches zoom in 1.18 times each; zoomed in, a left drag pans the chart with the pointer.
		var chart = game.Nodes().OfType<MirNext.MapMarks>().Single();
		d.Command("mapwheel 20 15 2");
		Assert.Equal(1.18f * 1.18f, chart.Zoom, 3);
		var pan = chart.Pan;
		d.Command("mapdrag 20 15 100 0");
		Assert.True(chart.Pan.X < pan.X && chart.Pan.Y == pan.Y, $"{pan} {chart.Pan}");
		d.Press("Place marker");
		d.ClickMap(12, 9);
		Assert.Contains("[Mark]", d.Screen());
		d.Type("Mark name", "Camp");
		// The row, the label on the map and the beam's head in the world.
		Assert.Contains("[Camp]", d.Screen());
		Assert.Equal(2, game.Lines("Camp"));
		d.Press("What the map shows");
		d.Press("Markers");
		Assert.Equal(1, game.Lines("Camp"));
		// A click outside the list (on its button) only closes it.
		d.Press("What the map shows");
		d.Press("Options");
		d.Press("Marker beams");
		Assert.Equal(0, game.Lines("Camp"));
	}

	[Fact]
	public void ASharedMarkerReachesTheOtherPlayersTheirsShowAsGroupAndRemovalFollows()
	{
		using var game = new Game();
		using var bo = game.Join("bob", "Bo", 10, 8);
		game.Launch();
		game.EnterWorld("pia", "Pia");
		var d = game.Driver;
		d.Key("B");
		d.Press("Place marker");
		d.ClickMap(12, 9);
		d.Pick("Party");
		var mark = Game.Next(bo, MsgType.MapMark, MapMark.Parser);
		lock (game.Server.Gate) Assert.Equal(game.Server.Characters.Values.Single(c => c.Name == "Pia").Id, mark.Owner);
		Assert.True(mark.Shared && mark is { X: 12, Y: 9, Label: "Mark", MapId: "greenfield" });
		d.Press("Remove");
		Assert.True(Game.Next(bo, MsgType.MapMark, MapMark.Parser).Remove);
		Assert.DoesNotContain("[Mark", d.Screen());
		Game.Send(bo, new MapMark { Id = 1, Shared = true, MapId = "greenfield", X = 20, Y = 20, Label = "Den" }, MsgType.MapMark);
		Assert.True(game.Shows("[Den  (group)]"), d.Screen());
	}
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

/// <summary>The program's start: data, the file check before sign-in, the patch notes, exit.</summary>
public class StartTests
{
	[Fact]
	public void StartShowsTheLoginScreenWithTheShippedDataAndExitEnds()
	{
		using var game = new Game();
		var driver = game.Launch();
		string screen = driver.Screen();
		Assert.Empty(driver.Errors);
		foreach (string text in new[] { "{account name|}", "{password|}", "[Sign in]", "[Create account]", "[Exit game]", "Game files are up to date." })
			Assert.Contains(text, screen);
		// GameData.Load throws in Main._Ready if a shipped file does not load; the login stays unwired.
		Assert.True(game.Shows("Greenfield opens"));
		driver.Press("Exit game");
		Assert.True(driver.Quitting);
	}

	[Fact]
	public void FileCheckBringsAChangedFileUpToDate()
	{
		using var game = new Game();
		string sounds = Path.Combine(game.Root, "assets/sound/SoundList.lst");
		Directory.CreateDirectory(Path.GetDirectoryName(sounds)!);
		File.WriteAllText(sounds, "; an old list\n");
		game.Launch();
		Assert.Contains("Updated 1 game files.", game.Driver.Screen());
		Assert.Equal(File.ReadAllText(Path.Combine(Game.Repo, "stubs/patch/assets/sound/SoundList.lst")), File.ReadAllText(sounds));
		Assert.DoesNotContain("(disabled)", game.Driver.Screen());
	}

	[Fact]
	public void AnUpdatedProgramThatCannotStartItselfAsksForARestartAndTheMessageStays()
	{
		using var game = new Game();
		// An update source whose list changes the game's own program.
		string folder = Directory.CreateTempSubdirectory("mirnext-patch-").FullName;
		File.WriteAllText(Path.Combine(folder, "MirNext.dll"), "new");
		File.WriteAllText(Path.Combine(folder, "files.txt"), $"MirNext.dll\t3\t{Convert.ToHexString(SHA256.HashData("new"u8))}\tprogram\n");
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		var source = UpdateSource.Serve(folder, port);
		try
		{
			string project = Path.Combine(game.Root, "project.godot");
			File.WriteAllText(project, File.ReadAllText(project).Replace("127.0.0.1:7401", "127.0.0.1:" + port));
			game.Launch().Frames(10);
			Assert.Contains("The game program was updated. Close Mir Next and start it again.", game.Driver.Screen());
		}
		finally
		{
			source.Kill();
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public void WithNoUpdateSourceSignInStaysLockedWithTheReason()
	{
		using var game = new Game();
		string project = Path.Combine(game.Root, "project.godot");
		File.WriteAllText(project, File.ReadAllText(project).Replace("127.0.0.1:7401", "127.0.0.1:9"));
		string screen = game.Launch().Screen();
		Assert.Contains("Could not get the list of game files.", screen);
		// The button reads "Updating…" once a frame has shown the check running; a check that fails
		// before the first frame leaves its caption as it was. Either way it stays locked.
		Assert.Matches(@"\[(Updating…|Sign in)\] \(disabled\)", screen);
	}
}

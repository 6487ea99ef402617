/*
 * Drives the client against the test server through account and character work: creating and
 * signing in, remembering the login, a failed connection, creating a character, entering the
 * world, and leaving it by log-out or by the server stopping. Each test builds its own Game,
 * launches it and disposes it through using. Checks read the screen through the driver; server
 * state is read only inside a lock on game.Server.Gate.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Jobs 3-11: sign in, accounts, characters, entering the world, leaving it.</summary>
public class AccountTests
{
	[Fact]
	public void CreateAccountThenSignInShowsTheRosterOrTheServersReason()
	{
		using var game = new Game();
		game.Launch();
		// Creating the account also signs it in, so the roster shows the name with its role.
		game.Account("Create account", "ann", "secret");
		Assert.True(game.Shows("ann (player)"));
		lock (game.Server.Gate) Assert.Equal("secret", game.Server.Accounts["ann"].Password);
		game.Driver.Press("Sign out");
		game.Account("Sign in", "ann", "wrong");
		Assert.True(game.Shows("Wrong password."));
		game.Account("Sign in", "ann", "secret");
		Assert.True(game.Shows("Choose a character"));
	}

	[Fact]
	public void RememberMeFillsTheFieldsNextTime()
	{
		using var game = new Game();
		game.Launch();
		game.Driver.Press("Remember me");
		game.Account("Create account", "cid", "pw3");
		Assert.True(game.Shows("cid (player)"));
		// The password is remembered, but never kept in clear text.
		Assert.DoesNotContain("pw3", File.ReadAllText(Path.Combine(game.User, "login.cfg")));
		// On the second launch the name comes back, the password only as ***, and the server
		// address as it was.
		string screen = game.Launch().Screen();
		Assert.Contains("{account name|cid}", screen);
		Assert.Contains("{password|***}", screen);
		Assert.Contains("{|" + game.Address + "}", screen);
	}

	[Fact]
	public void ServerFieldWithNothingListeningShowsTheConnectError()
	{
		using var game = new Game();
		game.Launch();
		// With the server stopped before sign-in, nothing answers at the address, so the connect
		// fails with a refusal.
		game.Server.Stop();
		game.Account("Sign in", "dee", "pw");
		Assert.True(game.Shows("refused"), game.Driver.Screen());
	}

	[Fact]
	public void CreateCharacterThenEnterTheWorld()
	{
		using var game = new Game();
		game.Launch();
		// A name already taken is refused on the roster page.
		game.EnterWorld("eve", "Evelyn", "Archer", before: () =>
		{
			game.Driver.Type("character name", "Evelyn");
			game.Driver.Press("Create character");
			Assert.True(game.Shows("That name is taken."));
		});
		Assert.Contains("8, 8", game.Driver.Screen());
		lock (game.Server.Gate) Assert.Equal("Evelyn", game.Server.Sessions.Single().Character!.Name);
	}

	[Fact]
	public void LogOutReturnsToTheLoginScreenAndLeavesTheWorld()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("gus", "Gus");
		game.Driver.Press("Options");
		game.Driver.Press("Session");
		game.Driver.Press("Log out");
		Assert.True(game.Shows("[Create account]"));
		// Log-out must also end the session on the server; this wait checks that apart from the
		// screen.
		Assert.True(game.Driver.WaitUntil(() => { lock (game.Server.Gate) return game.Server.Sessions.Count == 0; }));
	}

	[Fact]
	public void ADroppedConnectionReturnsToLoginWithTheReason()
	{
		using var game = new Game();
		game.Launch();
		game.EnterWorld("ida", "Ida");
		game.Server.Stop();
		Assert.True(game.Shows("Server closed the connection."), game.Driver.Screen());
		Assert.Contains("[Create account]", game.Driver.Screen());
	}
}

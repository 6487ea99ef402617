// Stands in for the game server (a separate program, not in this repository).
using MirNext.StubServer;

int port = 7400;
string? root = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
	if (args[i] == "--port") port = int.Parse(args[i + 1]);
	else if (args[i] == "--data") root = args[i + 1];
}
// The repo root is the first folder upward that holds project.godot.
if (root == null)
{
	root = Directory.GetCurrentDirectory();
	while (!File.Exists(Path.Combine(root, "project.godot")) && Path.GetDirectoryName(root) is { } up) root = up;
}
var server = new GameServer(root, Path.Combine(root, "stubs/server/world.json"));
Console.WriteLine($"Game server stand-in on 127.0.0.1:{server.Start(port)}");
Thread.Sleep(Timeout.Infinite);

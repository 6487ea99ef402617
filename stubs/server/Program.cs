// Stands in for the game server (a separate program, not in this repository).
using MirNext.StubServer;

int port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 7400;
// The repo root is the first folder upward that holds project.godot.
string root = Directory.GetCurrentDirectory();
while (!File.Exists(Path.Combine(root, "project.godot")) && Path.GetDirectoryName(root) is { } up) root = up;
var server = new GameServer(root, Path.Combine(root, "stubs/server/world.json"));
Console.WriteLine($"Game server stand-in on 127.0.0.1:{server.Start(port)}");
Thread.Sleep(Timeout.Infinite);

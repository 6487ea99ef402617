// The start here: runs the game at 60 frames a second; the user's commands come one a line on
// standard input (see Driver.Command) and the screen is printed as text. Options: --res DIR, --user DIR.
using System;
using System.Collections.Concurrent;
using System.Threading;
using MirNext.Host;

string? Option(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var driver = Driver.Start(Option("--res"), Option("--user"));
driver.RealTime = true;
var lines = new BlockingCollection<string>();
new Thread(() =>
{
	for (string? line; (line = Console.ReadLine()) != null;) lines.Add(line);
	lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (!driver.Quitting && !lines.IsCompleted)
{
	if (!lines.TryTake(out var line)) { driver.Frames(1); continue; }
	try { Console.Write(driver.Command(line)); }
	catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException or IndexOutOfRangeException) { Console.WriteLine(e.Message); }
	if (!driver.Quitting) driver.Frames(1);
}
driver.Stop();
return driver.Tree.ExitCode;

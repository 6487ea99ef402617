using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Godot;

namespace MirNext;

/// <summary>
/// Brings the install up to date before sign-in. The update source (project setting
/// mirnext/update_source) serves files.txt, one line per file: path, size, sha256 and, for the
/// program's own files, "program", tab-separated; each file sits under the same relative path.
/// </summary>
public static class Patcher
{
	/// <summary>What the progress bars show.</summary>
	public struct View
	{
		public string FileName;
		public long FileBytes, FileSize;
		public int Step, Steps;
		public bool Restart;
	}

	internal static readonly System.Net.Http.HttpClient Http = new();
	private static readonly object gate = new();
	private static View view;
	private static bool running, blocking;
	private static string status = "";

	public static bool Running { get { lock (gate) return running; } }
	/// <summary>Finished, but sign-in must stay locked; Status says why.</summary>
	public static bool Blocking { get { lock (gate) return blocking; } }
	public static string Status { get { lock (gate) return status; } }

	public static View Read() { lock (gate) return view; }

	/// <summary>The update server's address, ending in a slash.</summary>
	internal static string Source() =>
		ProjectSettings.GetSetting("mirnext/update_source", "http://127.0.0.1:7401/").AsString();

	public static void Begin(string installRoot)
	{
		var source = new Uri(Source());
		lock (gate) { running = true; blocking = false; view = new View(); }
		Task.Run(() => Work(source, installRoot));
	}

	private static async Task Work(Uri source, string root)
	{
		string done = "Game files are up to date.";
		string? failed = null, current = null;
		try
		{
			string[] lines = (await Http.GetStringAsync(new Uri(source, "files.txt"))).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			lock (gate) view.Steps = lines.Length;
			int fetched = 0;
			foreach (string line in lines)
			{
				string[] fields = line.Split('\t');
				current = fields[0];
				string path = Path.Combine(root, fields[0]);
				long size = long.Parse(fields[1]);
				if (!Same(path, size, fields[2]))
				{
					lock (gate) { view.FileName = fields[0]; view.FileBytes = 0; view.FileSize = size; }
					await Fetch(new Uri(source, fields[0]), path);
					fetched++;
					if (fields.Length > 3 && fields[3] == "program") lock (gate) view.Restart = true;
				}
				lock (gate) { view.Step++; view.FileSize = 0; }
			}
			if (fetched > 0) done = "Updated " + fetched + " game files.";
		}
		catch (Exception e)
		{
			failed = (current == null ? "Could not get the list of game files. " : "Could not update " + current + ". ") + e.Message;
		}
		lock (gate)
		{
			blocking = failed != null;
			status = failed ?? done;
			running = false;
		}
	}

	// A file is current when its size and SHA-256 match the list.
	private static bool Same(string path, long size, string sha256)
	{
		if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
		using var file = File.OpenRead(path);
		return Convert.ToHexString(SHA256.HashData(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
	}

	// Downloads beside the target first, so a broken download never replaces a good file.
	private static async Task Fetch(Uri url, string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		using (var reply = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
		{
			reply.EnsureSuccessStatusCode();
			using var from = await reply.Content.ReadAsStreamAsync();
			using var to = File.Create(path + ".part");
			var buffer = new byte[65536];
			for (int n; (n = await from.ReadAsync(buffer)) > 0;)
			{
				await to.WriteAsync(buffer.AsMemory(0, n));
				lock (gate) view.FileBytes += n;
			}
		}
		File.Move(path + ".part", path, true);
	}
}

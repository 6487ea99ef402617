using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace MirNext;

/// <summary>
/// The patch notes shown beside sign-in: notes.json on the update source, a list of
/// {"title", "body"} objects.
/// </summary>
public static class PatchNews
{
	private static volatile bool ready;
	private static IReadOnlyList<(string title, string body)> items = Array.Empty<(string, string)>();

	/// <summary>True once the fetch has ended, whether or not it found notes.</summary>
	public static bool Ready => ready;
	/// <summary>Empty until Ready, and when the notes could not be had.</summary>
	public static IReadOnlyList<(string title, string body)> Items => items;

	public static void Begin()
	{
		var source = new Uri(Patcher.Source());
		Task.Run(async () =>
		{
			try
			{
				var notes = JsonSerializer.Deserialize<List<Note>>(await Patcher.Http.GetStringAsync(new Uri(source, "notes.json")),
					new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
				var list = new List<(string title, string body)>();
				foreach (var note in notes ?? new()) list.Add((note.Title, note.Body));
				items = list;
			}
			// No notes is not an error: the login screen says so.
			catch { }
			ready = true;
		});
	}

	private class Note
	{
		public string Title { get; set; } = "";
		public string Body { get; set; } = "";
	}
}

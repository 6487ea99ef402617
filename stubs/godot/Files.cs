// Stand-in for the Godot engine: files, folders, config files, resource loading and randomness over
// res:// (ProjectSettings.ResRoot) and user:// (ProjectSettings.UserRoot), both set by the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Godot;
#nullable disable

public partial class FileAccess : RefCounted
{
	public enum ModeFlags { Read = 1 }

	private static Error openError;
	private string text;

	public static FileAccess Open(string path, ModeFlags flags)
	{
		var file = ProjectSettings.GlobalizePath(path);
		openError = File.Exists(file) ? Error.Ok : Error.FileNotFound;
		// The whole file is read here at open, so Close has nothing to release; Godot keeps the
		// file open and reads from it as asked.
		return openError == Error.Ok ? new FileAccess { text = File.ReadAllText(file) } : null;
	}

	public static Error GetOpenError() => openError;
	public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
	public string GetAsText(bool skipCr = false) => skipCr ? text.Replace("\r", "") : text;
	public void Close() { }
}

public partial class DirAccess : RefCounted
{
	private string folder;
	private string[] entries;
	private int next;
	private bool isDir;

	public static DirAccess Open(string path)
	{
		var folder = ProjectSettings.GlobalizePath(path);
		return Directory.Exists(folder) ? new DirAccess { folder = folder } : null;
	}

	/// <summary>Lists the folder's entries, hidden ones (starting with a dot) left out, as Godot does by default.</summary>
	public Error ListDirBegin()
	{
		entries = Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Where(n => !n.StartsWith('.')).ToArray();
		next = 0;
		return Error.Ok;
	}

	public string GetNext()
	{
		if (entries == null || next >= entries.Length) return "";
		var name = entries[next++];
		isDir = Directory.Exists(Path.Combine(folder, name));
		return name;
	}

	public bool CurrentIsDir() => isDir;
	public void ListDirEnd() => entries = null;
}

/// <summary>Godot's text format: <c>[section]</c> lines, then <c>key=value</c> with values as Godot writes them.</summary>
public partial class ConfigFile : RefCounted
{
	private readonly Dictionary<string, Dictionary<string, Variant>> sections = new();

	public void SetValue(string section, string key, Variant value)
	{
		if (!sections.TryGetValue(section, out var keys)) sections[section] = keys = new();
		keys[key] = value;
	}

	/// <summary>
	/// A missing key with no default gives null silently here, where Godot also prints an error.
	/// </summary>
	public Variant GetValue(string section, string key, Variant @default = default)
		=> sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : @default;

	public bool HasSectionKey(string section, string key) => sections.TryGetValue(section, out var keys) && keys.ContainsKey(key);

	public Error Save(string path)
	{
		// A failed write throws here instead of coming back as an Error code as in Godot.
		File.WriteAllText(ProjectSettings.GlobalizePath(path), Text());
		return Error.Ok;
	}

	/// <summary>The same text, AES-encrypted under a key made from <paramref name="pass"/> (a fresh IV first).</summary>
	public Error SaveEncryptedPass(string path, string pass)
	{
		using var aes = Cipher(pass);
		var body = aes.EncryptCbc(Encoding.UTF8.GetBytes(Text()), aes.IV);
		File.WriteAllBytes(ProjectSettings.GlobalizePath(path), [.. aes.IV, .. body]);
		return Error.Ok;
	}

	public Error LoadEncryptedPass(string path, string pass)
	{
		var file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) return Error.FileNotFound;
		var data = File.ReadAllBytes(file);
		if (data.Length < 32) return Error.FileCorrupt;
		using var aes = Cipher(pass);
		try { return Parse(Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], data[..16]))); }
		catch (CryptographicException) { return Error.FileCorrupt; }
	}

	private static Aes Cipher(string pass)
	{
		var aes = Aes.Create();
		aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(pass));
		return aes;
	}

	private string Text()
	{
		var text = new StringBuilder();
		foreach (var (section, keys) in sections)
		{
			text.Append(text.Length > 0 ? "\n[" : "[").Append(section).Append("]\n\n");
			foreach (var (key, value) in keys)
			{
				text.Append(key).Append('=').Append(value.Obj is string s
					? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : value.AsString()).Append('\n');
			}
		}
		return text.ToString();
	}

	public Error Load(string path)
	{
		var file = ProjectSettings.GlobalizePath(path);
		return File.Exists(file) ? Parse(File.ReadAllText(file)) : Error.FileNotFound;
	}

	private Error Parse(string t)
	{
		var section = "";
		for (int i = 0; i < t.Length;)
		{
			int eol = t.IndexOf('\n', i);
			if (eol < 0) eol = t.Length;
			var line = t[i..eol].Trim();
			if (line.Length == 0 || line[0] is ';' or '#') { i = eol + 1; continue; }
			if (line[0] == '[') { section = line.Trim('[', ']'); i = eol + 1; continue; }
			int eq = t.IndexOf('=', i);
			if (eq < 0 || eq > eol) return Error.ParseError;
			var key = t[i..eq].Trim();
			i = eq + 1;
			SetValue(section, key, ParseValue(t, ref i));
		}
		return Error.Ok;
	}

	/// <summary>A bool, int, float or (possibly multi-line) string; any other value is kept as its text.</summary>
	private static Variant ParseValue(string t, ref int i)
	{
		while (i < t.Length && t[i] is ' ' or '\t') i++;
		if (i < t.Length && t[i] == '"')
		{
			var s = new StringBuilder();
			for (i++; i < t.Length && t[i] != '"'; i++)
			{
				if (t[i] == '\\' && i + 1 < t.Length) s.Append(t[++i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', var c => c });
				else s.Append(t[i]);
			}
			i++;
			return s.ToString();
		}
		int start = i;
		i = t.IndexOf('\n', i) is int e and >= 0 ? e : t.Length;
		var raw = t[start..i].Trim();
		if (raw is "true" or "false") return raw == "true";
		if (long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)) return l;
		// Values Godot writes as constructors, such as Vector2(1, 2), stay plain strings here
		// instead of becoming those types.
		if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return Variant.From(d);
		return raw == "null" ? default : raw;
	}
}

public static partial class ProjectSettings
{
	internal static string ResRoot = "", UserRoot = "";

	public static string GlobalizePath(string path)
		=> path.StartsWith("res://") ? ResRoot.TrimEnd('/') + path[5..]
			: path.StartsWith("user://") ? UserRoot.TrimEnd('/') + path[6..] : path;

	/// <summary>A setting of res://project.godot, named <c>section/key</c>.</summary>
	public static Variant GetSetting(string name, Variant defaultValue = default)
	{
		// project.godot is read again on every call here, where Godot reads its project settings
		// once at start-up.
		var project = new ConfigFile();
		project.Load("res://project.godot");
		int slash = name.IndexOf('/');
		return slash < 0 ? project.GetValue("", name, defaultValue) : project.GetValue(name[..slash], name[(slash + 1)..], defaultValue);
	}
}

/// <summary>Loads .png files as ImageTexture and .gdshader files as Shader; anything else or a missing file gives null.</summary>
public static partial class ResourceLoader
{
	public enum CacheMode { Reuse = 1 }

	private static readonly Dictionary<string, Resource> cache = new();

	/// <summary>
	/// typeHint and cacheMode are ignored here: every load is served from the cache once a path has
	/// loaded.
	/// </summary>
	public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
		=> (T)(object)Get(path);

	public static bool Exists(string path, string typeHint = "") => Get(path) != null;

	internal static Resource Get(string path)
	{
		if (cache.TryGetValue(path, out var hit)) return hit;
		var file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) return null;
		Resource loaded = Path.GetExtension(file).ToLowerInvariant() switch
		{
			".gdshader" => new Shader { Code = File.ReadAllText(file) },
			".png" => Image.LoadFromFile(file) is { } image ? ImageTexture.CreateFromImage(image) : null,
			_ => null,
		};
		if (loaded != null) cache[path] = loaded;
		return loaded;
	}
}

public static partial class GD
{
	public static Resource Load(string path) => ResourceLoader.Get(path);
	public static T Load<T>(string path) where T : class => (T)(object)ResourceLoader.Get(path);
	public static float Randf() => Random.Shared.NextSingle();
	public static double RandRange(double from, double to) => from + Random.Shared.NextDouble() * (to - from);
	public static int RandRange(int from, int to) => Random.Shared.Next(Math.Min(from, to), Math.Max(from, to) + 1);
}

public partial class RandomNumberGenerator : RefCounted
{
	private Random random;

	public RandomNumberGenerator() { Seed = (ulong)Random.Shared.NextInt64(); }

	/// <summary>
	/// The seed is folded to 32 bits for System.Random, so a seed gives numbers other than Godot's
	/// generator would, and unlike Godot there is no getter.
	/// </summary>
	public ulong Seed { set => random = new Random((int)(value ^ (value >> 32))); }

	public float RandfRange(float from, float to) => from + random.NextSingle() * (to - from);
}

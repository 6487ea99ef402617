/*
 * Plays numbered sound effects through Godot player nodes. A static instance set on ready lets any
 * caller pass a sound index. Clip turns that index into a file name, either from SoundList.lst or
 * from a derived pattern, then loads the file once as 16-bit PCM and caches it. General sounds
 * rotate through a fixed pool of players, while footsteps share one dedicated player, so each step
 * replaces the last. Failed loads are remembered and skipped until Reload clears the name list,
 * the cache and the failure set and rereads the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace MirNext;

/// <summary>2D sound by the retail SoundList: 00X-Y
/// interface, 10X-Y actors, 2XXXX-Y spells and map footsteps.</summary>
public partial class GameAudio : Node
{
    /// <summary>
    /// Set in _Ready; until then, Reload and the static playback calls do nothing.
    /// </summary>
    private static GameAudio inst;
    private readonly Dictionary<int, string> files = new();
    private readonly Dictionary<int, AudioStreamWav> cache = new();
    private readonly List<AudioStreamPlayer> voices = new();
    /// <summary>
    /// Indexes whose file failed to load; Clip returns null for these without touching the disk
    /// again.
    /// </summary>
    private readonly HashSet<int> missing = new();
    private AudioStreamPlayer steps;
    /// <summary>
    /// Next pool slot; it wraps, so the 13th sound reuses the first player and restarts it with the
    /// new clip.
    /// </summary>
    private int nextVoice;
    private string root = "";

    public override void _Ready()
    {
        inst = this;
        for (int i = 0; i < 12; i++)
        {
            var player = new AudioStreamPlayer();
            AddChild(player);
            voices.Add(player);
        }
        steps = new AudioStreamPlayer();
        AddChild(steps);
        root = Path.Combine(ClientPaths.InstallRoot(), "assets", "sound");
        LoadList();
    }

    public static void Reload()
    {
        if (inst == null) return;
        inst.files.Clear();
        inst.missing.Clear();
        inst.cache.Clear();
        inst.LoadList();
    }

    public static void Play(int index) => inst?.PlayIndex(index);

    /// <summary>Hard ground uses 10005–10008, soft ground 10001–10004.</summary>
    public static void Footstep(bool running, bool hard, bool rightFoot)
    {
        // Within each range the order is walk left, walk right, run left, run right; for example,
        // hard ground, running, right foot gives 10008.
        int index = hard
            ? (running ? (rightFoot ? 10008 : 10007) : (rightFoot ? 10006 : 10005))
            : (running ? (rightFoot ? 10004 : 10003) : (rightFoot ? 10002 : 10001));
        inst?.PlayStep(index);
    }

    /// <summary>
    /// Same as stage 0 of PlaySpellStage; spell 3 plays index 20030.
    /// </summary>
    public static void PlaySpell(int spellId) => Play(20000 + spellId * 10);

    /// <summary>SoundList monster library/variant.</summary>
    public static void Monster(string sprite, int variant)
    {
        int library = MonsterArt.Library(sprite);
        if (library < 0) return;
        // For example, library 7 with variant 2 plays index 72, whose derived file name is
        // 007-2.wav unless the list names another file.
        Play(library * 10 + variant);
    }

    /// <summary>Magic stages: 0 cast/start, 1 launch/charge, 2 impact, 3 trail.</summary>
    public static void PlaySpellStage(int spellId, int stage)
        => Play(20000 + spellId * 10 + stage);

    /// <summary>0050–0057 swing RealSoundIndex.</summary>
    public static void Swing() => Play(10050 + Random.Shared.Next(8));

    /// <summary>0060–0063 getting hit RealSoundIndex.</summary>
    public static void Struck() => Play(10060 + Random.Shared.Next(4));

    private void LoadList()
    {
        string path = Path.Combine(root, "SoundList.lst");
        if (!File.Exists(path)) return;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            // Entries have the form index:name. Blank lines and ';' lines are skipped, and a later
            // duplicate index overwrites an earlier one.
            if (line.Length == 0 || line.StartsWith(";")) continue;
            int colon = line.IndexOf(':');
            // A line whose colon is missing or comes first is skipped.
            if (colon <= 0) continue;
            if (!int.TryParse(line[..colon].Trim(), out int index)) continue;
            string name = line[(colon + 1)..].Trim();
            if (name.Length > 0) files[index] = name;
        }
    }

    private void PlayIndex(int index)
    {
        var clip = Clip(index);
        if (clip == null) return;
        var player = voices[nextVoice];
        nextVoice = (nextVoice + 1) % voices.Count;
        player.Stream = clip;
        player.Play();
    }

    private void PlayStep(int index)
    {
        var clip = Clip(index);
        if (clip == null || steps == null) return;
        steps.Stream = clip;
        steps.Play();
    }

    private AudioStreamWav Clip(int index)
    {
        if (missing.Contains(index)) return null;
        // Without a list entry the name is derived: index 20032 gives M3-2.wav, 10005 gives
        // 1000-5.wav and 52 gives 005-2.wav; 20000 itself takes the second pattern.
        if (!files.TryGetValue(index, out string name))
            name = index > 20000
                ? $"M{(index - 20000) / 10}-{index % 10}.wav"
                : $"{index / 10:D3}-{index % 10}.wav";
        if (!cache.TryGetValue(index, out var clip))
        {
            clip = LoadWav(Path.Combine(root, name));
            if (clip == null)
            {
                // Recording the failure stops later calls from rereading or reparsing a missing or
                // unsupported file.
                missing.Add(index);
                return null;
            }
            cache[index] = clip;
        }
        return clip;
    }

    /// <summary>PCM16 WAV only. Original client sound is 11.025 kHz mono, but
    /// parsing the header keeps this safe if assets are recompressed.</summary>
    private static AudioStreamWav LoadWav(string path)
    {
        if (!File.Exists(path)) return null;
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < 44 || bytes[0] != 0x52 || bytes[1] != 0x49) return null; // RIFF

        // These defaults stay in effect if no fmt chunk is found before the data chunk.
        int channels = 1, rate = 44100, bits = 16;
        int dataPos = -1, dataSize = 0;
        // Chunks start after the 12-byte RIFF header.
        int pos = 12;
        while (pos + 8 <= bytes.Length)
        {
            string id  = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
            int    size = BitConverter.ToInt32(bytes, pos + 4);
            if (size < 0) break;
            int    body = pos + 8;
            if (id == "fmt " && size >= 16 && body + 16 <= bytes.Length)
            {
                channels = BitConverter.ToInt16(bytes, body + 2);
                rate     = BitConverter.ToInt32(bytes, body + 4);
                bits     = BitConverter.ToInt16(bytes, body + 14);
            }
            else if (id == "data")
            {
                dataPos = body;
                dataSize = size;
                break;
            }
            // Chunks are padded to an even length: a 9-byte chunk at position 12 moves pos to 12 +
            // 8 + 9 + 1 = 30.
            pos = body + size + (size & 1);
        }
        // Only 16-bit samples whose data chunk fits inside the file are accepted; those bytes are
        // copied out as the raw sample data.
        if (dataPos < 0 || bits != 16 || dataPos + dataSize > bytes.Length) return null;
        var pcm = new byte[dataSize];
        Buffer.BlockCopy(bytes, dataPos, pcm, 0, dataSize);
        return new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = rate,
            Stereo = channels > 1,
            Data = pcm,
        };
    }
}

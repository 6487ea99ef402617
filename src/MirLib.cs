using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;

namespace MirNext;

/// An art library: numbered frames and the action strips of what they draw. A library is a file
/// under <InstallRoot>/art/ named by its relative path (Items.mir, Monster/003.mir, Map/02.mir).
/// The file, little-endian:
///   "MNA1"; int32 action count, then per action int32 id, start, count, skip, interval (ms);
///   int32 frame count, then per frame int32 width, height, x, y (draw offset), blade ends
///   ax, ay, bx, by, flame x (-1: none), a note (BinaryWriter string: 7-bit length, UTF-8), then
///   width*height RGBA8 pixels, rows top down. A frame with no width or height is empty.
/// The opaque box and the tone are measured from the pixels.
public sealed class MirLib
{
    struct Entry { public int W, H, X, Y, AX, AY, BX, BY, FlameX, Pixels; public string Note; }

    static readonly Dictionary<string, MirLib> open = new();
    readonly string name;
    readonly byte[] data;
    readonly Entry[] entries;
    readonly Dictionary<int, MirActionStrip> actions;
    readonly MirFrame?[] plain, soft;

    MirLib(string name, byte[] data, Entry[] entries, Dictionary<int, MirActionStrip> actions)
    {
        this.name = name;
        this.data = data;
        this.entries = entries;
        this.actions = actions;
        plain = new MirFrame?[entries.Length];
        soft = new MirFrame?[entries.Length];
    }

    static string Root() => Path.Combine(ClientPaths.InstallRoot(), "art");

    /// The library at a relative path, opened once; null when there is none (tried again next call).
    public static MirLib? Open(string? path)
    {
        if (path == null) return null;
        if (open.TryGetValue(path, out var lib)) return lib;
        lib = Read(path);
        if (lib != null) open[path] = lib;
        return lib;
    }

    /// Every library there is, as relative paths with '/'.
    public static IEnumerable<string> Libraries()
    {
        string root = Root();
        if (!Directory.Exists(root)) return Array.Empty<string>();
        return Directory.EnumerateFiles(root, "*.mir", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
    }

    /// A map cell's layer library n is Map/NN.mir (two digits below 100); a negative n is none.
    public static string? MapLibrary(int libraryIndex) => libraryIndex < 0 ? null : $"Map/{libraryIndex:00}.mir";

    /// Frees the smoothed variants Shown made that the new options no longer show.
    public static void DropWorldFrames(bool smoothMap, bool smoothItems)
    {
        foreach (var lib in open.Values)
            if (!(lib.name.StartsWith("Map/") ? smoothMap : smoothItems))
                Array.Clear(lib.soft);
    }

    static MirLib? Read(string path)
    {
        string file = Path.Combine(Root(), path);
        if (!File.Exists(file)) return null;
        byte[] data = File.ReadAllBytes(file);
        var r = new BinaryReader(new MemoryStream(data));
        if (new string(r.ReadChars(4)) != "MNA1") return null;
        var actions = new Dictionary<int, MirActionStrip>();
        for (int n = r.ReadInt32(); n > 0; n--)
            actions[r.ReadInt32()] = new MirActionStrip { Start = r.ReadInt32(), Count = r.ReadInt32(), Skip = r.ReadInt32(), Interval = r.ReadInt32() };
        var entries = new Entry[r.ReadInt32()];
        for (int i = 0; i < entries.Length; i++)
        {
            var e = new Entry { W = r.ReadInt32(), H = r.ReadInt32(), X = r.ReadInt32(), Y = r.ReadInt32(),
                AX = r.ReadInt32(), AY = r.ReadInt32(), BX = r.ReadInt32(), BY = r.ReadInt32(),
                FlameX = r.ReadInt32(), Note = r.ReadString() };
            e.Pixels = (int)r.BaseStream.Position;
            if (e.W > 0 && e.H > 0) r.BaseStream.Position += 4L * e.W * e.H;
            entries[i] = e;
        }
        return new MirLib(path, data, entries, actions);
    }

    public int Count => entries.Length;

    bool Has(int i) => i >= 0 && i < entries.Length && entries[i].W > 0 && entries[i].H > 0;

    byte[] Pixels(int i) => data.AsSpan(entries[i].Pixels, 4 * entries[i].W * entries[i].H).ToArray();

    /// The frame as stored; null when out of range or empty.
    public MirFrame? Frame(int index) => Has(index) ? plain[index] ??= Make(entries[index], Pixels(index)) : null;

    /// The frame with its clear edge pixels tinted like the art beside them, so linear
    /// filtering fades edges toward the art rather than toward black.
    public MirFrame? Presentation(int index) =>
        Has(index) ? soft[index] ??= Make(entries[index], Bleed(entries[index], Pixels(index))) : null;

    /// The frame to show with smoothing on (the presentation frame) or off (the stored one).
    public MirFrame? Shown(int index, bool soften) => soften ? Presentation(index) : Frame(index);

    /// The strip the library names for an action, if any.
    public bool TryAction(int action, out MirActionStrip strip) => actions.TryGetValue(action, out strip);

    /// The note stored with a frame, "" when none.
    public string DescribeIndex(int index) => index >= 0 && index < entries.Length ? entries[index].Note : "";

    static MirFrame Make(Entry e, byte[] px)
    {
        int n = 0, left = e.W, top = e.H, right = -1, bottom = -1;
        float r = 0, g = 0, b = 0;
        for (int y = 0; y < e.H; y++)
        for (int x = 0; x < e.W; x++)
        {
            int p = (y * e.W + x) * 4;
            if (px[p + 3] == 0) continue;
            n++; r += px[p]; g += px[p + 1]; b += px[p + 2];
            left = Math.Min(left, x); right = Math.Max(right, x);
            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
        }
        if (n == 0) left = top = 0;
        return new MirFrame
        {
            Texture = ImageTexture.CreateFromImage(Image.CreateFromData(e.W, e.H, false, Image.Format.Rgba8, px)),
            X = e.X, Y = e.Y, Width = e.W, Height = e.H,
            OpaqueX = left, OpaqueY = top, OpaqueW = right - left + 1, OpaqueH = bottom - top + 1,
            EndAX = e.AX, EndAY = e.AY, EndBX = e.BX, EndBY = e.BY,
            FlameX = e.FlameX, HasFlame = e.FlameX >= 0,
            Tone = n == 0 ? new Color(0, 0, 0, 0) : new Color(r / n / 255f, g / n / 255f, b / n / 255f, n / (float)(e.W * e.H)),
        };
    }

    static byte[] Bleed(Entry e, byte[] px)
    {
        var image = Image.CreateFromData(e.W, e.H, false, Image.Format.Rgba8, px);
        image.FixAlphaEdges();
        return image.GetData();
    }
}

/// One picture of a library: its texture, where it draws from the origin and what its pixels hold.
public sealed class MirFrame
{
    public ImageTexture? Texture;
    public int X, Y, Width, Height;
    /// Bounding box of the opaque pixels, in frame pixels.
    public int OpaqueX, OpaqueY, OpaqueW, OpaqueH;
    /// The blade's two ends, in frame pixels.
    public int EndAX, EndAY, EndBX, EndBY;
    /// Where across the frame a brazier's or bowl's flame sits.
    public int FlameX;
    public bool HasFlame;
    /// Mean colour of the opaque pixels; alpha is the share of the frame they cover.
    public Color Tone;
}

/// One map cell as a .map file stores it: library and frame of the back, middle and front layers.
public struct MirCell
{
    public short BackIndex, MiddleIndex, MiddleImage, FrontIndex, FrontImage;
    public int BackImage;
    public byte FrontAnimationFrame, Light;
}

/// An action's frames as a library names them: per facing Count frames from Start, then Skip unused.
public struct MirActionStrip
{
    public int Start, Count, Skip, Interval;
}

/// A monster strip: facing d's frames start at Start + d * Stride.
public readonly struct MobStrip
{
    public readonly int Start, Count, Skip;
    public MobStrip(int start, int count, int skip) { Start = start; Count = count; Skip = skip; }
    public int Stride => Count + Skip;
}

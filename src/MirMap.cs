using System;
using System.IO;
using Godot;

namespace MirNext;

/// Reads legacy .map files in the classic and the 2010 format, derives walk and
/// safe-zone flags per cell and marks the starter town, cave exit and spawn.
public sealed class MirMap
{
    /// Tile cell size in world pixels.
    public const int CellW = 48;
    public const int CellH = 32;
    // Middle-layer order slots (depth = 16*row + slot).
    public const int DepthGround  = 5;
    public const int DepthItem    = 6;
    public const int DepthObject  = 7;
    public const int DepthActor   = 8;
    public const int DepthAir     = 13;
    public const int DepthNumber  = 15;
    public const int DepthFloor   = -3000;
    public const int DepthBand = 16;
    const int CellBytes = 26;
    const int ClearRadius = 6;
    const int TownRadius = 28;
    const int CaveMin = 18;
    const int CaveMax = 36;

    public int Width, Height;
    public MirCell[] Cells;
    public byte[] Flags;          // 0 blocked, 1 walkable, 2 safe zone, 3 cave exit, 5 spawn
    public int SpawnX, SpawnY;    // set by the town detector
    /// Depth origin: the row that depth bands are counted from.
    public static int DepthOrigin { get; private set; }
    public static void SetDepthOrigin(int row) => DepthOrigin = row;
    /// Middle-layer depth for tiles: strictly row-major, ordered by slot within a row.
    public static int DepthAt(int row, int slot)
    {
        // Example: origin 4, row 10, slot DepthActor (8) gives 6 * 16 + 8 = 104. Every row owns a
        // band of 16 slots.
        int d = row - DepthOrigin;
        // Clamp the row distance so far rows stay inside the band range.
        if (d < -240) d = -240; if (d > 240) d = 240;
        int v = d * DepthBand + slot;
        // Never let a cell slip outside the depth range at either end.
        if (v < -4096) return -4096; if (v > 4096) return 4096; return v;
    }
    /// Corpse depth: the row distance is clamped the same way as DepthAt and mapped
    /// into a low band just above the spell floors.
    public static int DepthCorpse(int row)
    {
        int d = row - DepthOrigin;
        if (d < -240) d = -240; if (d > 240) d = 240;
        // The clamped distance in -240..240 maps to -2984..-2504. That stays above DepthFloor
        // (-3000) and below any clamped tile depth of -4096..4096 except the far negative rows.
        return -2984 + (d + 240);
    }

    public static string MapPath() => PathFor("0");
    public static string PathFor(string id)
    {
        // An invalid id falls back to map "0". This keeps path separators and ".." out of the
        // combined path.
        if (!SafeId(id)) id = "0";
        return Path.GetFullPath(Path.Combine(InstallRoot(), "maps", id + ".map"));
    }
    public static bool SafeId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
        // Only ASCII letters, digits, '_' and '-' pass, and at most 64 characters.
        foreach (char c in id) if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '_' && c != '-') return false;
        return true;
    }
    static string InstallRoot()
    {
        return ClientPaths.InstallRoot();
    }

    public static MirMap Load(string path) => Load(path, true);

    /// Load a .map of either format. markTown marks the town, cave exit, safe discs
    /// and spawn; callers that only need the grid pass false.
    public static MirMap Load(string path, bool markTown)
    {
        // Both format checks read fixed header bytes, so the length tests guard those reads.
        // Anything unrecognised returns null before any town marking.
        byte[] f = System.IO.File.ReadAllBytes(path);
        MirMap m = null;
        if (f.Length >= 8 && f[2] == 'C' && f[3] == '#' && f[0] == 1 && f[1] == 0) m = LoadClassic(f);
        else if (f.Length >= 54 && f[0] == 0x10 && f[2] == 'a' && f[7] == '1' && f[14] == '1') m = Load2010(f);
        if (m == null) return null;
        if (markTown) m.MarkTown();
        return m;
    }

    static MirMap LoadClassic(byte[] f)
    {
        int w = System.BitConverter.ToInt16(f, 4), h = System.BitConverter.ToInt16(f, 6);
        // Each cell is 26 bytes after an 8-byte header. The size check comes before any cell read,
        // so a truncated file returns null instead of throwing.
        if (w <= 0 || h <= 0 || f.Length < 8 + w * h * CellBytes) return null;
        MirMap m = Blank(w, h);
        int p = 8;
        // Cells are stored column-major (x outer), but the arrays are indexed row-major, as y * w
        // + x.
        for (int x = 0; x < w; x++) for (int y = 0; y < h; y++)
        {
            int i = y * w + x;
            var c = new MirCell {
                BackIndex = System.BitConverter.ToInt16(f, p), BackImage = System.BitConverter.ToInt32(f, p + 2),
                MiddleIndex = System.BitConverter.ToInt16(f, p + 6), MiddleImage = System.BitConverter.ToInt16(f, p + 8),
                FrontIndex = System.BitConverter.ToInt16(f, p + 10), FrontImage = System.BitConverter.ToInt16(f, p + 12),
                FrontAnimationFrame = f[p + 16], Light = f[p + 25] };
            m.Cells[i] = c;
            // A set bit in either image word makes the cell blocked (flag 0). Otherwise it is
            // walkable (flag 1).
            bool blocked = (c.BackImage & 0x20000000) != 0 || (c.FrontImage & 0x8000) != 0;
            m.Flags[i] = blocked ? (byte)0 : (byte)1;
            p += CellBytes;
        }
        return m;
    }

    static MirMap Load2010(byte[] raw)
    {
        // Width and height are XOR-ed with the 16-bit value at offset 23. The same value is
        // applied to the middle and front image words of every cell.
        short xorKey = System.BitConverter.ToInt16(raw, 23);
        int w = System.BitConverter.ToInt16(raw, 21) ^ xorKey;
        int h = System.BitConverter.ToInt16(raw, 25) ^ xorKey;
        // The 4000 cap keeps w * h * 15 from overflowing int before the length check.
        if (w <= 0 || h <= 0 || w >= 4000 || h >= 4000 || raw.Length < 54 + w * h * 15) return null;
        MirMap m = Blank(w, h);
        int p = 54;                    // header is always 54 bytes
        for (int x = 0; x < w; x++) for (int y = 0; y < h; y++)
        {
            int backImage = System.BitConverter.ToInt32(raw, p) ^ -1439126984;
            short middleImage = (short)(System.BitConverter.ToInt16(raw, p + 4) ^ xorKey);
            short frontImage = (short)(System.BitConverter.ToInt16(raw, p + 6) ^ xorKey);
            // The front library index is stored minus 2. A stored 100 maps to 90, and results of
            // 255 or more become -1.
            int frontLibrary = raw[p + 12] + 2; if (frontLibrary == 102) frontLibrary = 90; if (frontLibrary >= 255) frontLibrary = -1;
            int i = y * w + x;
            m.Cells[i] = new MirCell {
                BackIndex = 0, BackImage = backImage,
                MiddleIndex = 1, MiddleImage = middleImage,
                FrontIndex = (short)frontLibrary, FrontImage = frontImage,
                FrontAnimationFrame = raw[p + 10], Light = raw[p + 13] };
            bool blocked = (backImage & 0x20000000) != 0 || (frontImage & 0x8000) != 0;
            m.Flags[i] = blocked ? (byte)0 : (byte)1;
            p += 15;
        }
        return m;
    }

    static MirMap Blank(int w, int h)
    {
        MirMap m = new MirMap();
        m.Width = w;
        m.Height = h;
        m.Cells = new MirCell[w * h];
        m.Flags = new byte[w * h];
        return m;
    }

    public int CaveX = -1, CaveY = -1;
    public MirMap() { }

    public bool Walkable(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
        return Flags[y * Width + x] != 0;
    }
    public bool Safe(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
        byte f = Flags[y * Width + x]; return f == 2 || f == 5;
    }
    public bool Cave(int x, int y) => x == CaveX && y == CaveY;

    // ---------------------------------------------------------------
    // Finds the town centre and the cave exit near it, then marks the fixed safe
    // discs and the spawn.
    void MarkTown()
    {
        // the town: a dense but not solid blob of walkable tiles nearest the map centre
        int[] sum = Integral();
        int best = int.MaxValue, tx = 0, ty = 0; bool found = false;
        // Centres step by 2 and stay TownRadius from every edge, so the outer square never needs
        // clamping. A map smaller than 57 cells on a side tests no centre at all.
        for (int cy = TownRadius; cy < Height - TownRadius; cy += 2)
        for (int cx = TownRadius; cx < Width - TownRadius; cx += 2)
        {
            if (Flags[cy * Width + cx] == 0) continue;
            int core = RectSum(sum, cx - ClearRadius, cy - ClearRadius, cx + ClearRadius, cy + ClearRadius);
            // The core is 13x13 = 169 cells. It must be at least 70 percent walkable: core * 100
            // >= 11830, so 119 or more cells.
            if (core * 100 < (2 * ClearRadius + 1) * (2 * ClearRadius + 1) * 70) continue;                 // dense core
            int big = RectSum(sum, cx - TownRadius, cy - TownRadius, cx + TownRadius, cy + TownRadius);
            // (2 * 28 + 1)^2 = 3249 cells. The outer fill must be 45 to 88 percent, which rejects
            // open fields and solid blocks.
            int bigArea = (2 * TownRadius + 1) * (2 * TownRadius + 1);
            int fill = big * 100 / bigArea;
            if (fill > 88 || fill < 45) continue; // neither solid nor sparse
            int d = Math.Abs(cx - Width / 2) + Math.Abs(cy - Height / 2);
            if (d < best) { best = d; tx = cx; ty = cy; found = true; }
        }
        if (!found)
        {   // no blob found: anchor on the first walkable tile
            // If no cell is walkable, tx and ty stay at 0.
            for (int i = 0; i < Flags.Length; i++) if (Flags[i] != 0) { tx = i % Width; ty = i / Width; break; }
        }

        // cave exit: the nearest plain walkable tile 18..36 tiles from the town
        best = int.MaxValue;
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
        {
            // Only plain walkable cells (flag 1) qualify; safe and spawn cells are skipped.
            if (Flags[y * Width + x] == 0 || Flags[y * Width + x] == 2 || Flags[y * Width + x] == 5) continue;
            int d = Cheb(x, y, tx, ty);
            if (d < CaveMin || d > CaveMax) continue;
            // Distance dominates, then row, then column. Ties therefore resolve to the topmost,
            // then leftmost cell, as long as the width is under 1000.
            int score = d * 100000 + y * 1000 + x;
            if (score < best) { best = score; CaveX = x; CaveY = y; }
        }
        if (CaveX >= 0) Flags[CaveY * Width + CaveX] = 3;

        // The disc centres and the spawn are fixed coordinates, not derived from the town found
        // above. Only walkable cells are changed.
        MarkDisc(338, 272, 12);
        MarkDisc(296, 622, 12);
        SpawnX = 338; SpawnY = 272;             // game spawn
        int spawnIndex = SpawnY * Width + SpawnX;
        // The spawn is marked only if it lies inside the flag array and is not blocked.
        if (spawnIndex >= 0 && spawnIndex < Flags.Length && Flags[spawnIndex] != 0) Flags[spawnIndex] = 5;
    }

    // ---------------------------------------------------------------
    void MarkDisc(int cx, int cy, int radius)
    {
        for (int y = cy - radius; y <= cy + radius; y++)
        for (int x = cx - radius; x <= cx + radius; x++)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) continue;
            // The radius is Chebyshev, so the "disc" is a square of side 2 * radius + 1 (25 for
            // radius 12).
            if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) > radius) continue;
            int i = y * Width + x;
            // Only flag 1 becomes safe, so blocked, cave exit and spawn cells keep their flags.
            if (Flags[i] == 1) Flags[i] = 2;
        }
    }

    int[] Integral()
    {
        // This is a summed-area table with a zero row and column at index 0. s[y, x] counts
        // walkable cells in the rectangle [0, x) by [0, y).
        int[] s = new int[(Width + 1) * (Height + 1)];
        int stride = Width + 1;
        for (int y = 1; y <= Height; y++)
        {
            int row = 0;
            for (int x = 1; x <= Width; x++)
            {
                if (Flags[(y - 1) * Width + (x - 1)] != 0) row++;
                s[y * stride + x] = s[(y - 1) * stride + x] + row;
            }
        }
        return s;
    }

    int RectSum(int[] sum, int x0, int y0, int x1, int y1)
    {
        int stride = Width + 1;
        if (x0 < 0) x0 = 0; if (y0 < 0) y0 = 0;
        // The bounds are inclusive and clamped to the map. Clamped ranges still count only the
        // cells inside.
        if (x1 > Width - 1) x1 = Width - 1; if (y1 > Height - 1) y1 = Height - 1;
        return sum[y0 * stride + x0] - sum[y0 * stride + x1 + 1] - sum[(y1 + 1) * stride + x0] + sum[(y1 + 1) * stride + x1 + 1];
    }

    static int Cheb(int x, int y, int x2, int y2)
    {
        int dx = Math.Abs(x - x2), dy = Math.Abs(y - y2);
        return dx > dy ? dx : dy;
    }
}
/// Body-effect frame indices for the monster libraries that carry them.
public static class MobFx
{
    struct Row { public int Library, Action, FromFrame, Base, DirStride, Shift; }
    static readonly Row[] Rows = {
        new Row { Library = 126, Action = 9, Base = 624, DirStride = 4, FromFrame = 3, Shift = -3 },
        new Row { Library = 126, Action = 10, Base = 656 },
        new Row { Library = 126, Action = 21, Base = 304, DirStride = 20 } };

    /// Library index for a body effect frame; false if the sprite has none.
    public static bool Index(string sprite, int action, int frame, int direction, out int index)
    {
        index = 0;
        if (!int.TryParse(sprite, out int lib)) return false;
        foreach (var r in Rows)
        {
            if (r.Library != lib || r.Action != action || frame < r.FromFrame) continue;
            // no dir stride means dir-invariant
            int facing = r.DirStride == 0 ? 0 : direction & 7;
            // Example: library 126, action 9, frame 5, direction 2 gives 624 + 5 + 2 * 4 - 3 =
            // 634.
            index = r.Base + frame + facing * r.DirStride + r.Shift;
            // A negative result counts as no effect.
            return index >= 0;
        }
        return false;
    }
}
public static class MonsterArt
{
    public static int Library(string sprite)
    {
        // A numeric sprite is taken as a library number directly. Names map through the table, and
        // unknown names give -1.
        if (int.TryParse(sprite, out int registered) && registered >= 0) return registered;
        return sprite switch
        {
        "guard" => 0,
        "hen" => 3,
        "deer" => 4,
        "dummy" or "scarecrow" => 5,
        "hookingcat" => 6,
        "rakingcat" => 7,
        "yob" => 8,
        "oma" or "bandit" => 9,
        "yeti" => 11,
        "spitter" or "spider" => 12,
        "omafight" => 17,
        "omawarrior" or "omalord" or "warden" => 18,
        "skeleton" => 22,
        "poacher" => 64,
        "crawler" => 72,
        "shinsu" => 79,
        "wolf" => 148,
        "alphawolf" => 104,
        "snakes" => 111,
        "deva" => 117,
        "mirror" => 127,
        "vampire" => 359,
        "toad" => 360,
        _ => -1,
        };
    }
    public static MirLib Open(string sprite)
    {
        int lib = Library(sprite);
        return lib < 0 ? null : MirLib.Open($"Monster/{lib:000}.mir");
    }
    /// NPC art is NPC/NN.mir (two digits below 100).
    public static MirLib OpenNpc(int index)
    {
        // Example: index 7 opens NPC/07.mir, and 120 opens NPC/120.mir.
        string name = index < 100 ? $"{index:00}" : index.ToString();
        return MirLib.Open("NPC/" + name + ".mir");
    }
}

public static class ItemArt
{
    static readonly int[] ShapeOrder = { 1, 2, 10, 11, 12, 13, 14, 16, 20, 21, 22, 23, 24, 25 };
    /// Skill gem by shape and tier (1..3): one frame per shape and tier in SkillGems.mir; null for unknown shapes.
    public static MirFrame Gem(int shape, int tier, bool soften = false)
    {
        int row = System.Array.IndexOf(ShapeOrder, shape);
        if (row < 0) return null;
        // Out-of-range tiers are clamped rather than rejected. Example: shape 10 (row 2), tier 2
        // gives frame 7.
        if (tier < 1) tier = 1; if (tier > 3) tier = 3;
        return MirLib.Open("SkillGems.mir")?.Shown(row * 3 + (tier - 1), soften);
    }
}

/*
 * Supplies icon textures for UI windows, stats and window chrome through a fallback chain. A
 * request is tried first as a board icon from HudArt by name, then as a cell of one of two 4 x 4
 * name atlases that are also fetched through HudArt, and last as a pixel glyph drawn at runtime.
 * Drawn glyphs are cached by name in a static dictionary shared by Bag and Mark. Atlas and board
 * lookups are not cached here, so they are re-queried on each call. The drawing helpers all write
 * through Dot or Fill, which drop out-of-range pixels, so a shape may run past the image edge
 * without error.
 */
using System.Collections.Generic;
using Godot;

namespace MirNext;

// Shared UI iconography for the HUD surface and the standalone desktop
// panels. Native art wins where it exists; otherwise a small glyph is drawn
// and cached by name.
internal static class UiIcons
{
    /// <summary>
    /// Cache of runtime-drawn textures keyed by glyph name ("bag" for Bag, the requested name for
    /// Mark). Entries are added once and never removed, so later calls for a name return the same
    /// texture instance.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> drawn = [];

    // Native stat-panel artwork keyed by stat id; a missing icon falls back
    // to the list mark.
    private static readonly Dictionary<string, string> statFiles = new()
    {
        ["attackPower"] = "stat-sword",          ["accuracy"] = "stat-accuracy",
        ["agility"] = "stat-agility",            ["spellPower"] = "stat-book",
        ["healingPower"] = "stat-holy-power",    ["attackSpeed"] = "stat-arrow",
        ["critChance"] = "stat-crit-chance",     ["critDamage"] = "stat-crit-damage",
        ["health"] = "stat-heart",               ["mana"] = "stat-mana",
        ["defence"] = "stat-shield",             ["magicDefence"] = "stat-magic-shield",
        ["hpRegain"] = "stat-hp-regain",         ["mpRegain"] = "stat-mp-regain",
        ["moveSpeed"] = "stat-boot",             ["goldFind"] = "stat-coin",
        ["potionPower"] = "stat-potion",
        ["fireDamage"] = "stat-flame",           ["fireResist"] = "stat-fire-resist",
        ["burnChance"] = "stat-burn",
        ["iceDamage"] = "stat-ice",              ["iceResist"] = "stat-ice-resist",
        ["freezeChance"] = "stat-freeze",
        ["lightningDamage"] = "stat-bolt",       ["lightningResist"] = "stat-lightning-resist",
        ["shockChance"] = "stat-shock",
        ["windDamage"] = "stat-wind",            ["windResist"] = "stat-wind-resist",
        ["holyDamage"] = "stat-holy",            ["holyResist"] = "stat-holy-resist",
        ["poisonDamage"] = "stat-poison",        ["poisonResist"] = "stat-poison-resist",
        ["poisonChance"] = "stat-poison-chance", ["bleedChance"] = "stat-bleed"
    };

    /// <summary>
    /// Stat atlas read by Cell in row-major order, index = row * 4 + col; for example Cell(3, 0) is
    /// "stat-shield" and Cell(1, 1) is "stat-coin".
    /// </summary>
    private static readonly string[] statNames =
    [
        "stat-sword", "stat-book", "stat-heart", "stat-shield",
        "stat-boot", "stat-coin", "stat-potion", "stat-flame",
        "stat-ice", "stat-bolt", "stat-wind", "stat-holy",
        "stat-poison", "stat-bleed", "stat-arrow", "stat-magic-shield"
    ];

    // Chrome atlas: window-chrome glyphs, 4 x 4 in the order
    // character, inventory, options, chat / locked, unlocked, close, resize /
    // door, key, plus, exit / list, spark, edit, trash.
    private static readonly string[] chromeNames =
    [
        "ui-character", "ui-inventory", "ui-options", "ui-chat",
        "ui-locked", "ui-unlocked", "ui-close", "ui-resize",
        "ui-door", "ui-key", "ui-plus", "ui-exit",
        "ui-list", "ui-spark", "ui-edit", "ui-trash"
    ];

    // Glyphs that use a board-supplied icon of the same name when one exists,
    // before any native cell or drawn fallback.
    private static readonly HashSet<string> painted =
    [
        "pet-summon", "pet-all", "pet-assist", "pet-follow", "pet-ground", "pet-stay",
        "house", "party", "friends", "whisper", "shout", "rank",
        "mail", "durability", "achievements", "quests"
    ];

    /// <summary>
    /// Opened lazily on the first Prguse call; while MirLib.Open returns null, each later call
    /// tries to open it again.
    /// </summary>
    private static MirLib prguse;

    // The window's glyph by panel id: native art where it exists, otherwise
    // a drawn glyph of the panel's function.
    public static Texture2D ForWindow(string id)
    {
        // Unknown ids return null rather than a drawn mark, so callers must handle a missing icon.
        // Ids with only a Mark fallback still reach a board icon first when the name is in the
        // painted set.
        return id switch
        {
            "character" => Chrome(0, 0) ?? Mark("character"),
            "inventory" => Chrome(1, 0) ?? Bag(),
            "storage" => Cell(1, 1) ?? Mark("coin"),
            "spells" => Cell(1, 0) ?? Mark("spells"),
            "options" or "menu" => Chrome(2, 0) ?? Mark("options"),
            "chat" => Chrome(3, 0) ?? Mark("chat"),
            "guild" => Mark("house"),
            "rank" or "rankings" => Mark("rank"),
            "group" or "groupframes" => Mark("party"),
            "friends" => Mark("friends"),
            "quests" => Mark("quests"),
            "auras" => Cell(3, 1) ?? Mark("flame"),
            "items" => Chrome(2, 2) ?? Mark("plus"),
            "keys" => Chrome(1, 2) ?? Mark("key"),
            "libs" => Cell(1, 0) ?? Mark("book"),
            _ => null
        };
    }

    public static Texture2D ForStat(string id)
    {
        // Both lookups must succeed: an id absent from statFiles, or a file HudArt has no icon
        // for, falls to Mark("list"), which itself tries Chrome(0, 3) before drawing three
        // horizontal bars.
        return statFiles.TryGetValue(id, out string file) && HudArt.Icon(file) is { } icon
            ? icon : Mark("list");
    }

    /// <summary>
    /// Cell(0, 0) is "stat-sword"; the Mark fallback queries the same cell again, so the drawn
    /// sword appears only when that art is missing.
    /// </summary>
    public static Texture2D AttackMark()
    {
        return Cell(0, 0) ?? Mark("sword");
    }

    /// <summary>
    /// Cell(3, 0) is "stat-shield"; if absent, Mark("shield") draws an outline box with a stem
    /// below it.
    /// </summary>
    public static Texture2D DefenceMark()
    {
        return Cell(3, 0) ?? Mark("shield");
    }

    /// <summary>
    /// Same mapping as ForWindow, including null for an unknown id.
    /// </summary>
    public static Texture2D Menu(string id)
    {
        return ForWindow(id);
    }

    public static Texture2D Prguse(int index)
    {
        prguse ??= MirLib.Open("Prguse.mir");
        // Null-conditional chain: a missing library or a missing frame at that index yields null
        // instead of throwing.
        return prguse?.Frame(index)?.Texture;
    }

    public static Texture2D Gold()
    {
        // Three-step chain: the coin cell, then frame 116 of Items.mir, then the drawn plus glyph;
        // Items.mir is opened inside the expression on every call that reaches it.
        return Cell(1, 1) ?? MirLib.Open("Items.mir")?.Frame(116)?.Texture ?? Mark("plus");
    }

    public static Texture2D Bag()
    {
        // The bag is the only drawn glyph at 24 x 24, so it is built with Fill, which clips to the
        // image's real size, rather than the 16-pixel Dot helpers.
        if (drawn.TryGetValue("bag", out var bag)) return bag;
        var image = Image.CreateEmpty(24, 24, false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0, 0));
        var leather = new Color(0.62f, 0.40f, 0.20f);
        var dark = new Color(0.32f, 0.20f, 0.10f);
        // Fill bounds are inclusive: the body covers x 4..19 and y 9..21, a 16 x 13 block, with
        // the flap and buckle painted over it in that order.
        Fill(image, 4, 9, 19, 21, leather);       // Body
        Fill(image, 7, 5, 16, 10, dark);          // Flap
        Fill(image, 10, 11, 13, 14, new Color(0.90f, 0.74f, 0.32f));    // Buckle
        var texture = ImageTexture.CreateFromImage(image);
        drawn["bag"] = texture;
        return texture;
    }

    /// <summary>
    /// Both atlases share the Grid lookup; for example Chrome(2, 1) reads index 1 * 4 + 2 = 6,
    /// which is "ui-close".
    /// </summary>
    public static Texture2D Cell(int col, int row) => Grid(statNames, col, row);
    public static Texture2D Chrome(int col, int row) => Grid(chromeNames, col, row);

    private static Texture2D Grid(string[] names, int col, int row)
    {
        // Out-of-range coordinates return null instead of throwing, so every `??` fallback chain
        // still reaches its drawn glyph.
        if (col < 0 || row < 0 || col >= 4 || row >= 4) return null;
        return HudArt.Icon(names[row * 4 + col]);
    }

    public static Texture2D Lock(bool locked)
    {
        // Native lock / open padlock from the window chrome atlas; the drawn
        // glyph only covers an unavailable source.
        return Chrome(locked ? 0 : 1, 1) ?? Mark(locked ? "locked" : "lock");
    }

    /// <summary>
    /// Chrome(2, 1) is "ui-close" and Chrome(3, 1) is "ui-resize"; the resize fallback is drawn
    /// under the name "size".
    /// </summary>
    public static Texture2D Close() => Chrome(2, 1) ?? Mark("close");
    public static Texture2D Resize() => Chrome(3, 1) ?? Mark("size");

    // Painted names prefer their own board icon; other names map to a native
    // chrome or stat cell, and anything still missing is drawn.
    public static Texture2D Mark(string name)
    {
        // Only names in the painted set are looked up as board icons; any other name goes straight
        // to the atlas switch.
        if (painted.Contains(name) && HudArt.Icon(name) is { } board) return board;
        // Maps glyph names to atlas cells; several aliases share a cell, such as "book", "library"
        // and "spells" all on Cell(1, 0). Names not listed here can only be drawn.
        var native = name switch
        {
            "chat" => Chrome(3, 0),
            "lock" => Chrome(1, 1),
            "locked" => Chrome(0, 1),
            "close" => Chrome(2, 1),
            "size" => Chrome(3, 1),
            "key" => Chrome(1, 2),
            "book" or "library" or "spells" => Cell(1, 0),
            "plus" or "items" => Chrome(2, 2),
            "door" => Chrome(0, 2),
            "exit" => Chrome(3, 2),
            "list" or "status" => Chrome(0, 3),
            "spark" or "state" => Chrome(1, 3),
            "character" => Chrome(0, 0),
            "inventory" => Chrome(1, 0),
            "options" => Chrome(2, 0),
            "edit" => Chrome(2, 3),
            "trash" => Chrome(3, 3),
            "sword" => Cell(0, 0),
            "shield" or "ward" => Cell(3, 0),
            "heart" => Cell(2, 0),
            "boot" => Cell(0, 1),
            "coin" => Cell(1, 1),
            "drop" => Cell(2, 1),
            "flame" => Cell(3, 1),
            "ice" => Cell(0, 2),
            "bolt" => Cell(1, 2),
            "wind" => Cell(2, 2),
            "holy" => Cell(3, 2),
            "poison" => Cell(0, 3),
            _ => null
        };
        // An atlas hit is returned directly and is not stored in drawn, so the cache holds only
        // glyphs built below.
        if (native != null) return native;
        if (drawn.TryGetValue(name, out var existing)) return existing;
        // Drawn glyphs are 16 x 16, matching the bound that Dot checks. The transparent fill
        // leaves every unpainted pixel see-through.
        var image = Image.CreateEmpty(16, 16, false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0, 0));
        var light = new Color(0.94f, 0.90f, 0.78f);
        var gold = new Color(0.90f, 0.74f, 0.36f);
        // A name with no case leaves the image fully transparent; that empty texture is still
        // cached and returned like any other.
        switch (name)
        {
            case "chat":
                Box(image, 2, 3, 13, 10, light);
                Dot(image, 5, 12, light); Dot(image, 4, 13, light);
                break;
            case "lock":
                // Body outline at x 4..11, y 7..13; Arc(8, 7) draws the shackle from x 4 to 8 over
                // y 2..6, so it sits directly on the body's top edge.
                Box(image, 4, 7, 11, 13, gold);
                Arc(image, 8, 7, gold);
                break;
            case "locked":
                Box(image, 4, 7, 11, 13, gold);
                Arc(image, 8, 7, gold);
                Dot(image, 8, 10, light); Dot(image, 8, 11, light);
                break;
            case "close":
                // Two diagonals of eight pixels each, (4,4) to (11,11) and (11,4) to (4,11),
                // crossing at the center.
                Slash(image, 4, 4, 11, 11, gold);
                Slash(image, 11, 4, 4, 11, gold);
                break;
            case "size":
                Box(image, 9, 9, 14, 14, gold);
                HLine(image, 3, 6, 3, light); VLine(image, 3, 3, 6, light);
                break;
            case "key":
                Ring(image, 5, 6, gold);
                HLine(image, 8, 13, 6, gold); VLine(image, 12, 6, 9, gold);
                break;
            case "book" or "library":
                Box(image, 3, 2, 12, 13, light);
                HLine(image, 5, 10, 5, gold); HLine(image, 5, 10, 8, gold); HLine(image, 5, 10, 11, gold);
                break;
            case "plus" or "items":
                HLine(image, 4, 11, 8, gold); VLine(image, 8, 4, 11, gold);
                break;
            // "warp", "collapse" and "expand" have no atlas entry, so they are always drawn when
            // requested.
            case "warp":
                Dot(image, 8, 2, gold); VLine(image, 8, 3, 8, gold);
                Slash(image, 5, 5, 8, 8, gold); Slash(image, 11, 5, 8, 8, gold);
                HLine(image, 3, 12, 13, light);
                break;
            case "door":
                Box(image, 4, 2, 12, 14, light);
                Dot(image, 10, 8, gold); Dot(image, 10, 9, gold);
                break;
            case "exit":
                Box(image, 3, 3, 12, 12, new Color(0.75f, 0.28f, 0.22f));
                Slash(image, 6, 6, 9, 9, light); Slash(image, 9, 6, 6, 9, light);
                break;
            case "list" or "status":
                HLine(image, 3, 12, 4, gold); HLine(image, 3, 12, 8, light); HLine(image, 3, 12, 12, light);
                break;
            case "spark" or "state":
                Dot(image, 8, 2, gold); HLine(image, 6, 10, 5, gold);
                HLine(image, 4, 12, 8, gold); HLine(image, 6, 10, 11, gold); Dot(image, 8, 13, gold);
                break;
            case "character":
                Ring(image, 8, 5, light); Box(image, 5, 9, 11, 14, light);
                break;
            case "inventory":
                Box(image, 3, 5, 12, 13, gold); HLine(image, 3, 12, 8, light);
                break;
            case "spells":
                Box(image, 4, 2, 11, 13, light);
                Dot(image, 8, 6, gold); Dot(image, 6, 9, gold); Dot(image, 10, 9, gold);
                break;
            case "options":
                Ring(image, 8, 8, gold);
                Dot(image, 8, 2, gold); Dot(image, 8, 13, gold); Dot(image, 2, 8, gold); Dot(image, 13, 8, gold);
                break;
            case "sword":
                Slash(image, 3, 12, 12, 3, gold); Slash(image, 4, 12, 12, 4, light);
                HLine(image, 3, 6, 13, light);
                break;
            case "shield":
                Box(image, 4, 2, 11, 10, gold); VLine(image, 8, 10, 14, gold);
                break;
            case "ward":
                Box(image, 4, 2, 11, 10, light); Dot(image, 8, 6, gold); VLine(image, 8, 10, 14, light);
                break;
            case "heart":
                Dot(image, 5, 4, new Color(0.85f, 0.25f, 0.22f)); Dot(image, 6, 3, new Color(0.85f, 0.25f, 0.22f));
                Dot(image, 9, 3, new Color(0.85f, 0.25f, 0.22f)); Dot(image, 10, 4, new Color(0.85f, 0.25f, 0.22f));
                Slash(image, 4, 6, 8, 12, new Color(0.85f, 0.25f, 0.22f));
                Slash(image, 11, 6, 8, 12, new Color(0.85f, 0.25f, 0.22f));
                break;
            case "boot":
                Box(image, 4, 6, 10, 13, gold); HLine(image, 4, 12, 9, light);
                break;
            case "coin":
                Ring(image, 8, 8, gold); VLine(image, 8, 5, 11, light);
                break;
            case "drop":
                Dot(image, 8, 3, new Color(0.35f, 0.55f, 0.90f));
                HLine(image, 6, 10, 6, new Color(0.35f, 0.55f, 0.90f));
                HLine(image, 5, 11, 9, new Color(0.35f, 0.55f, 0.90f));
                Dot(image, 8, 13, new Color(0.35f, 0.55f, 0.90f));
                break;
            case "flame":
                Dot(image, 8, 2, new Color(0.95f, 0.45f, 0.15f));
                HLine(image, 6, 10, 5, new Color(0.95f, 0.45f, 0.15f));
                HLine(image, 5, 11, 8, new Color(0.95f, 0.55f, 0.12f));
                HLine(image, 6, 10, 12, gold);
                break;
            case "ice":
                HLine(image, 4, 11, 8, new Color(0.70f, 0.88f, 1f));
                VLine(image, 8, 3, 13, new Color(0.70f, 0.88f, 1f));
                Slash(image, 4, 4, 12, 12, new Color(0.70f, 0.88f, 1f));
                Slash(image, 12, 4, 4, 12, new Color(0.70f, 0.88f, 1f));
                break;
            case "bolt":
                Slash(image, 9, 2, 5, 8, gold); Slash(image, 6, 8, 11, 14, gold);
                break;
            case "wind":
                HLine(image, 3, 12, 5, light); HLine(image, 4, 11, 8, gold); HLine(image, 3, 10, 11, light);
                break;
            case "holy":
                HLine(image, 4, 11, 8, gold); VLine(image, 8, 3, 13, gold); Ring(image, 8, 8, light);
                break;
            case "poison":
                Ring(image, 8, 7, new Color(0.35f, 0.75f, 0.30f));
                Dot(image, 8, 12, new Color(0.35f, 0.75f, 0.30f));
                break;
            case "party":
                Ring(image, 5, 5, light); Box(image, 3, 8, 8, 14, light);
                Ring(image, 11, 6, gold); Box(image, 9, 9, 14, 14, gold);
                break;
            // "collapse" and "expand" use the same two strokes with their y ends swapped, so one
            // is the other flipped vertically.
            case "collapse":
                Slash(image, 4, 6, 8, 11, gold); Slash(image, 12, 6, 8, 11, gold);
                break;
            case "expand":
                Slash(image, 4, 11, 8, 6, gold); Slash(image, 12, 11, 8, 6, gold);
                break;
            case "shout":
                Dot(image, 3, 8, gold); HLine(image, 5, 8, 5, gold);
                HLine(image, 5, 12, 8, gold); HLine(image, 5, 8, 11, gold);
                break;
            case "whisper":
                Box(image, 2, 4, 13, 11, new Color(0.72f, 0.45f, 0.85f));
                Dot(image, 5, 12, new Color(0.72f, 0.45f, 0.85f)); Dot(image, 4, 13, new Color(0.72f, 0.45f, 0.85f));
                break;
            case "house":
                Fill(image, 7, 1, 8, 1, gold); Fill(image, 5, 2, 10, 2, gold);
                Fill(image, 3, 3, 12, 4, gold); Fill(image, 4, 5, 11, 13, light);
                Fill(image, 7, 8, 8, 13, gold);
                break;
            case "edit":
                Slash(image, 3, 12, 12, 3, gold); Dot(image, 11, 3, light); Dot(image, 12, 4, light);
                break;
            case "trash":
                HLine(image, 4, 11, 4, gold); Box(image, 5, 6, 10, 13, light); VLine(image, 8, 7, 12, gold);
                break;
            case "pet-summon":
                VLine(image, 8, 1, 5, gold);
                Dot(image, 6, 4, gold); Dot(image, 7, 5, gold); Dot(image, 9, 5, gold); Dot(image, 10, 4, gold);
                Ring(image, 8, 11, light);
                break;
            case "pet-all":
                Slash(image, 3, 13, 6, 3, gold);
                Slash(image, 8, 14, 8, 2, light);
                Slash(image, 13, 13, 10, 3, gold);
                break;
            case "pet-assist":
                Ring(image, 4, 5, light); Box(image, 2, 8, 6, 14, light);
                Slash(image, 8, 13, 13, 3, gold);
                break;
            case "pet-follow":
                Ring(image, 5, 4, light); Box(image, 3, 7, 7, 12, light);
                Dot(image, 11, 8, gold); Dot(image, 10, 9, gold); Dot(image, 12, 9, gold);
                Box(image, 9, 11, 13, 14, gold);
                break;
            case "pet-ground":
                Box(image, 3, 9, 12, 14, gold);
                VLine(image, 8, 2, 9, light);
                HLine(image, 6, 10, 5, gold);
                break;
            case "pet-stay":
                Ring(image, 5, 6, light); Box(image, 3, 9, 7, 14, light);
                HLine(image, 10, 14, 6, gold); HLine(image, 10, 14, 8, gold); VLine(image, 10, 6, 8, gold);
                break;
        }
        // Reached for every non-native name, including those with no case, so each such name is
        // drawn at most once.
        var texture = ImageTexture.CreateFromImage(image);
        drawn[name] = texture;
        return texture;
    }

    private static void Dot(Image image, int x, int y, Color color)
    {
        // Casting to uint folds the negative check into one comparison: -1 becomes a very large
        // value and fails `< 16`. The bound is fixed at 16, so glyphs drawn through Dot are
        // clipped to the Mark image size.
        if ((uint)x < 16 && (uint)y < 16) image.SetPixel(x, y, color);
    }

    private static void Fill(Image image, int x0, int y0, int x1, int y1, Color color)
    {
        // Both bounds are inclusive and each pixel is checked against the image's own size, so the
        // same helper serves the 24 x 24 bag and the 16 x 16 glyphs.
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                if ((uint)x < image.GetWidth() && (uint)y < image.GetHeight()) image.SetPixel(x, y, color);
    }

    private static void HLine(Image image, int x0, int x1, int y, Color color)
    {
        // Inclusive on both ends: HLine(3, 12, y) sets ten pixels. Each pixel goes through Dot's
        // 16-pixel clip.
        for (var x = x0; x <= x1; x++) Dot(image, x, y, color);
    }

    private static void VLine(Image image, int x, int y0, int y1, Color color)
    {
        for (var y = y0; y <= y1; y++) Dot(image, x, y, color);
    }

    private static void Box(Image image, int x0, int y0, int x1, int y1, Color color)
    {
        // Draws only the outline, not a filled rectangle; corner pixels are written twice, which
        // is harmless.
        HLine(image, x0, x1, y0, color); HLine(image, x0, x1, y1, color);
        VLine(image, x0, y0, y1, color); VLine(image, x1, y0, y1, color);
    }

    private static void Slash(Image image, int x0, int y0, int x1, int y1, Color color)
    {
        // The longer axis sets the step count, so the line has no gaps. For example, Slash(9, 2,
        // 5, 8) has dx -4 and dy 6, giving 6 steps and 7 pixels with x rounded from 9 - 4t.
        var steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (var s = 0; s <= steps; s++)
        {
            // A zero-length segment would otherwise divide by zero; with steps 0, the loop runs
            // once and plots the single start point.
            var t = steps == 0 ? 0 : (float)s / steps;
            Dot(image, Mathf.RoundToInt(Mathf.Lerp(x0, x1, t)),
                Mathf.RoundToInt(Mathf.Lerp(y0, y1, t)), color);
        }
    }

    /// <summary>
    /// Sets 12 pixels on a radius-2 square around (cx, cy), leaving out the four corners and the
    /// center, so the shape spans cx-2..cx+2 and cy-2..cy+2.
    /// </summary>
    private static void Ring(Image image, int cx, int cy, Color color)
    {
        // A rounded circle rather than a hard-edged box, in point-art pixels.
        Dot(image, cx - 1, cy - 2, color); Dot(image, cx, cy - 2, color); Dot(image, cx + 1, cy - 2, color);
        Dot(image, cx - 2, cy - 1, color); Dot(image, cx + 2, cy - 1, color);
        Dot(image, cx - 2, cy, color); Dot(image, cx + 2, cy, color);
        Dot(image, cx - 2, cy + 1, color); Dot(image, cx + 2, cy + 1, color);
        Dot(image, cx - 1, cy + 2, color); Dot(image, cx, cy + 2, color); Dot(image, cx + 1, cy + 2, color);
    }

    private static void Arc(Image image, int right, int bottom, Color color)
    {
        // Draws three sides of a rectangle 5 pixels wide, open at the bottom: a top bar at
        // bottom-5 and two legs reaching down to bottom-1, one row above the given bottom.
        HLine(image, right - 4, right, bottom - 5, color);
        VLine(image, right - 4, bottom - 5, bottom - 1, color);
        VLine(image, right, bottom - 5, bottom - 1, color);
    }
}

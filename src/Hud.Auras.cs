/*
 * Supplies the HUD's small event-handler objects and the text and icon helpers for status effects.
 * Each nested Hud class holds a back-reference to the Hud plus what it needs (a slot, a character
 * id, the Options controls), so signals can reach parameterless or one-argument methods that
 * forward into Hud methods or raise its events. AuraLook reads a face string in up to three parts:
 * body-condition names before the first '#', comma-separated effect markers up to the second '#',
 * and a level-and-leans sheet after the last '#'. Parse turns the first two parts into AuraView
 * records, which Title, Detail, ColorOf and Icon render as names, descriptions, colours and
 * textures. Icon prefers cropped artwork from BuffIcon.mir and otherwise draws a 32x32 bordered
 * glyph, and it caches either kind per canonical name in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    // The Options window's handlers (BuildOptions).
    private sealed partial class OptionsHandlers
    {
        /// <summary>
        /// Must be assigned before any handler runs, because every method here dereferences it.
        /// </summary>
        internal Hud hud = null!;
        internal UiWindow? window;
        internal TabContainer? tabs;
        internal CheckButton? bar2, bar3;
        internal Button? lockAll;

        internal void ToggleLockAll()
        {
            // Becomes true when at least one window is unlocked. A mixed set is therefore locked
            // entirely, and only a fully locked set is unlocked. With no windows it stays false,
            // nothing changes, and the button reads 'Lock all windows'. The text and icon set
            // afterwards name the next action, not the current state.
            bool any = false;
            foreach (var w in hud.windows.Values)
                if (!w.Locked)
                    any = true;
            foreach (var w in hud.windows.Values)
            {
                w.SetLocked(any);
            }
            lockAll!.Text = any ? "Unlock all windows" : "Lock all windows";
            lockAll.Icon = UiIcons.Lock(any);
        }

        /// <summary>
        /// Bar 3 can't be on while bar 2 is off, so clearing bar 2 also clears bar 3. The count
        /// passed on is 1 when bar 2 is off, otherwise 3 or 2 depending on the third button.
        /// </summary>
        internal void OnBar2Toggled(bool on)
        {
            if (!on)
                bar3!.ButtonPressed = false;
            hud.SetBars(on ? (bar3!.ButtonPressed ? 3 : 2) : 1);
        }
        internal void OnBar3Toggled(bool on)
        {
            // Turning bar 3 on forces bar 2 on. Turning it off falls back to 2 or 1 according to
            // bar 2, so off with bar 2 pressed gives SetBars(2).
            if (on)
                bar2!.ButtonPressed = true;
            hud.SetBars(on ? 3 : (bar2!.ButtonPressed ? 2 : 1));
        }

        internal void OpenStaff()
        {
            // Selects the player's current class and level before toggling, so if this opens the
            // window it shows that entry.
            hud.SelectStaff(hud.staffClassId, hud.playerLevel);
            hud.Toggle("staff");
        }
        /// <summary>
        /// These only raise Hud events; with no subscriber the null-conditional call does nothing.
        /// </summary>
        internal void OnSignOut() => hud.SignOutPressed?.Invoke();
        internal void OnExit() => hud.ExitPressed?.Invoke();
        internal void OnGuildInvitesToggled(bool on) => hud.GuildInvitesPressed?.Invoke(on);
        internal void OnGroupInvitesToggled(bool on) => hud.GroupInvitesPressed?.Invoke(on);
        internal void OnOnlyOwnToggled(bool on)
        {
            // The party filters are stored in PartyViewOptions and the list is repainted to apply
            // them, while the bare option reapplies the party chrome instead.
            PartyViewOptions.SetOwn(on);
            hud.RepaintParty();
        }
        internal void OnOnlyPartyToggled(bool on)
        {
            PartyViewOptions.SetParty(on);
            hud.RepaintParty();
        }
        internal void OnBarePartyToggled(bool on)
        {
            PartyViewOptions.SetBare(on);
            hud.ApplyPartyChrome();
        }

        // Sizes the window to the current tab once that tab has laid out.
        internal void FitSettingsWindow()
        {
            // Nothing is fitted while the window is hidden or has no tabs; OnWindowShown calls
            // this again once it becomes visible.
            if (!window!.Visible || tabs!.GetTabCount() == 0)
                return;
            Callable.From(() =>
            {
                // The deferred call runs later, so the window may have been freed or hidden in the
                // meantime and is checked again.
                if (!GodotObject.IsInstanceValid(window) || !window!.Visible)
                    return;
                int i = tabs!.CurrentTab;
                // CurrentTab can be -1 when nothing is selected, and the index is also checked
                // against the child count before GetChild.
                if (i < 0 || i >= tabs.GetChildCount())
                    return;
                if (tabs.GetChild(i, false) is not Control page)
                    return;
                // The width has a floor of 520 and otherwise adds 64; the height has a floor of
                // 160 and otherwise adds 108. A page needing 600x300 gives 664x408, and one
                // needing 400x40 gives 520x160.
                var need = page.GetCombinedMinimumSize();
                float w = Mathf.Max(520f, need.X + 64f);
                float h = Mathf.Max(160f, need.Y + 108f);
                window!.CustomMinimumSize = new Vector2(w, h);
                // Size is set to the new minimum as well, so the window shrinks when a smaller tab
                // is chosen instead of only growing.
                window!.Size = window!.CustomMinimumSize;
            }).CallDeferred();
        }

        /// <summary>
        /// Switching tabs and showing the window both refit it to the visible page.
        /// </summary>
        internal void OnTabChanged(long tab) => FitSettingsWindow();
        internal void OnWindowShown() => FitSettingsWindow();
    }

    /// <summary>
    /// Carries the slot number so that each spell slot has its own parameterless Place callback.
    /// </summary>
    sealed class SpellSlotClick
    {
        public Hud hud = default!;
        public int slot;
        internal void Place() => hud.PlaceSpell(slot);
    }

    /// <summary>
    /// Bound to one line of a list. A left-button press raises LookPressed with this line's
    /// character id, then accepts the event on the line so it is not handled further.
    /// </summary>
    sealed class LookClick
    {
        public Hud hud = default!;
        public ulong characterId;
        public HBoxContainer line = default!;
        internal void OnInput(InputEvent @event)
        {
            // Only a press of the left button counts; releases and other buttons pass through
            // untouched.
            if (@event is InputEventMouseButton m
                && m.Pressed && m.ButtonIndex == MouseButton.Left)
            {
                hud.LookPressed?.Invoke(characterId);
                line.AcceptEvent();
            }
        }
    }
};

/// One effect acting on a body.
public readonly struct AuraView
{
    public string Name { get; init; }
    /// <summary>
    /// Parse only ever writes 'buff' or 'debuff' here.
    /// </summary>
    public string Kind { get; init; }
    /// <summary>
    /// Parse writes -1 for effects read from a bare name list, which carry no timing.
    /// </summary>
    public int Seconds { get; init; }
    public int Power { get; init; }
    public string Source { get; init; }
    public string Note { get; init; }
    public long UntilUnix { get; init; }
}

/// Reads the markers a body's face carries after its '#': its effects and its
/// sheet (level, leans and life).
public static class AuraLook
{
    /// <summary>
    /// ReadSheet returns default(Sheet) for an empty or unreadable face: level 0, no leans and a
    /// null Life.
    /// </summary>
    public readonly struct Sheet
    {
        public int Level { get; init; }
        public int Fire { get; init; }
        public int Ice { get; init; }
        public int Lightning { get; init; }
        public int Wind { get; init; }
        public int Holy { get; init; }
        public int Poison { get; init; }
        public int Physical { get; init; }
        public int Magic { get; init; }
        public bool HasLean { get; init; }
        /// <summary>
        /// Kept as the raw text after 'life=', unparsed.
        /// </summary>
        public string Life { get; init; }
    }

    // The order the body conditions print in.
    static readonly string[] BodyOrder = { "green_poison", "red_poison", "bleed", "slow", "frozen", "shock", "burn" };

    /// <summary>
    /// Matches the same seven names as BodyOrder; FaceNames, Summary and Harm all filter on it.
    /// </summary>
    public static bool OnBody(string name) => name is "green_poison" or "red_poison" or "bleed"
        or "slow" or "frozen" or "shock" or "burn";

    /// One name per effect.
    public static string Canon(string name) => name switch
    {
        "poison" => "green_poison",
        "freeze" => "frozen",
        "paralyze" => "paralysis",
        "tdstun" => "shock",
        _ => name ?? ""
    };

    /// <summary>
    /// Drops the sheet by cutting at the second '#'; with fewer than two '#' the text comes back
    /// unchanged. For 'burn#burn:debuff:5:3:spell#12|fire=4' the result is
    /// 'burn#burn:debuff:5:3:spell'. Null or empty input gives an empty string.
    /// </summary>
    public static string AurasOf(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return "";
        int h = raw.IndexOf('#');
        if (h < 0)
            return raw;
        int a = raw.IndexOf('#', h + 1);
        return a < 0 ? raw : raw.Substring(0, a);
    }

    public static Sheet ReadSheet(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return default;
        // The sheet is the block after the LAST '#'.
        int h = raw.LastIndexOf('#');
        // With no '#' the whole text is taken as the sheet.
        string markers = h < 0 ? raw : raw.Substring(h + 1);
        int bar = markers.IndexOf('|');
        string level = bar < 0 ? markers : markers.Substring(0, bar);
        // The level is everything before the first '|'.
        if (level.Length == 0 || !char.IsDigit(level[0]) || !int.TryParse(level, out int lv))
            return default;
        // The first-character digit test turns away signs, so '-3' or '+3' yields default rather
        // than a level. Any failure returns default, never a partial sheet.
        var s = new Sheet { Level = lv };
        // A bare level such as '12' stops here with no leans.
        if (bar < 0)
            return s;
        bool leans = false;
        // As a worked case, '12|fire=4,life=80%,x' gives Level 12, Fire 4, HasLean true and Life
        // '80%', while 'x' has no '=' and is skipped.
        foreach (string part in markers.Substring(bar + 1).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            // An eq of 0 means an empty key and -1 means no '=' at all; both are skipped.
            if (eq <= 0)
                continue;
            string key = part.Substring(0, eq);
            // life is read as text and does not count as a lean.
            if (key == "life")
            {
                s = s with { Life = part.Substring(eq + 1) };
                continue;
            }
            // Non-numeric values are dropped. Unknown keys with numbers leave the sheet unchanged,
            // so only the eight named keys set HasLean.
            if (!int.TryParse(part.Substring(eq + 1), out int v))
                continue;
            leans = true;
            s = key switch
            {
                "fire" => s with { Fire = v, HasLean = true },
                "ice" => s with { Ice = v, HasLean = true },
                "lightning" => s with { Lightning = v, HasLean = true },
                "wind" => s with { Wind = v, HasLean = true },
                "holy" => s with { Holy = v, HasLean = true },
                "poison" => s with { Poison = v, HasLean = true },
                "phys" => s with { Physical = v, HasLean = true },
                "magic" => s with { Magic = v, HasLean = true },
                _ => s,
            };
        }
        return leans ? s : s with { HasLean = false };
    }

    /// The body conditions a face carries, in print order, comma-joined.
    public static string Visuals(string raw)
    {
        // FaceNames already keeps only body conditions, canonical and unique. The loop then
        // reorders them by BodyOrder, so 'burn,poison,burn' becomes 'green_poison,burn'.
        var f = FaceNames(raw);
        if (f.Count == 0)
            return "";
        var parts = new List<string>();
        foreach (string n in BodyOrder)
            if (f.Contains(n))
                parts.Add(n);
        return string.Join(",", parts);
    }

    /// Any face, old or new, to its effects.
    public static List<AuraView> Parse(string raw)
    {
        var list = new List<AuraView>();
        // The sheet is cut off first so its block is never read as markers.
        raw = AurasOf(raw);
        if (string.IsNullOrWhiteSpace(raw))
            return list;
        int h = raw.IndexOf('#');
        string a = h < 0 ? "" : raw.Substring(h + 1);
        // A line without '#' but with ':' fields is itself the marker section.
        if (h < 0 && raw.Contains(':'))
            a = raw;
        // With no marker section, the names before any '#' become open-ended spell debuffs. Only
        // body conditions survive FaceNames, so 'burn,haste' yields just burn.
        if (a.Length == 0)
        {
            foreach (var n in FaceNames(h < 0 ? raw : raw.Substring(0, h)))
                list.Add(new AuraView { Name = n, Kind = "debuff", Seconds = -1, Source = "spell" });
            return list;
        }
        // Each marker has the form name:kind:seconds:power:source, with an optional sixth note
        // field. For example, 'red_poison:debuff:12:5:potion' gives a 12-second red poison of
        // power 5 from a potion.
        foreach (var part in a.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(':');
            // Markers with fewer than five fields or no name are skipped rather than failing the
            // whole line.
            if (f.Length < 5 || f[0].Length == 0)
                continue;
            // A failed TryParse leaves 0, so unreadable seconds or power read as 0.
            int.TryParse(f[2], out int sec);
            int.TryParse(f[3], out int power);
            list.Add(new AuraView
            {
                Name = Canon(f[0]), Kind = f[1] == "buff" ? "buff" : "debuff",
                Seconds = sec, Power = power, Source = f[4],
                Note = f.Length > 5 ? f[5] : "",
            });
        }
        return list;
    }

    /// The body conditions on a line, named, each once.
    public static string Summary(string raw)
    {
        // Keeps parse order, skips anything not on the body, and drops a repeat once its title is
        // already listed. The titles are joined with three spaces.
        var parts = new List<string>();
        foreach (var el in Parse(raw))
        {
            if (!OnBody(el.Name) || parts.Contains(Title(el.Name)))
                continue;
            parts.Add(Title(el.Name));
        }
        return string.Join("   ", parts);
    }

    /// <summary>
    /// Canon runs first so aliases such as 'poison' share a title. Names with no entry go to Pretty
    /// in their original spelling, so 'paralyze' shows as 'Paralyze', not 'Paralysis'.
    /// </summary>
    public static string Title(string name) => Canon(name) switch
    {
        "green_poison" => "Green Poison",
        "red_poison" => "Red Poison",
        "bleed" => "Bleeding",
        "slow" => "Slow",
        "frozen" => "Frozen",
        "shock" => "Shocked",
        "burn" => "Burning",
        "armour" => "Blessed Armour",
        "shield" => "Magic Shield",
        "experience" => "Experience",
        "overburdened" => "Overburdened",
        "red_moon" => "Red Moon",
        "aggressive" => "Aggressive",
        "defensive" => "Defensive",
        "soulshield" => "Soul Shield",
        "darkbody" => "Dark Body",
        "protection" => "Protection",
        "immortal" => "Immortal Skin",
        "haste" => "Haste",
        "focus" => "Focus",
        "rage" => "Rage",
        "fury" => "Fury",
        "stealth" => "Stealth",
        "meditation" => "Meditation",
        _ => Pretty(name)
    };

    /// The line written about an effect: its own note when it carries one,
    /// otherwise a stock description, then the damage each second and where
    /// it came from.
    public static string Detail(AuraView aura)
    {
        // A carried note replaces the stock text entirely, but the damage and source suffixes
        // below are still appended to it.
        string s = string.IsNullOrEmpty(aura.Note) ? Canon(aura.Name) switch
        {
            "green_poison" => "Damage over time.",
            "red_poison" => "Damage over time. Weakens defence.",
            "bleed" => "Damage over time.",
            "slow" => "Movement is chilled. Can spread on contact.",
            "frozen" => "Cannot move.",
            "shock" => "Jolted by lightning.",
            "burn" => "Fire damage for a few seconds. Spreads on contact, weaker each hop.",
            "armour" => aura.Power > 0 ? $"Defence +{aura.Power}." : "Defence increased.",
            "shield" => aura.Power > 0 ? $"Defence and magic defence +{aura.Power}." : "Defence and magic defence increased.",
            "experience" => aura.Power > 0 ? $"Experience +{aura.Power}%." : "Bonus experience.",
            "overburdened" => "Carrying too much to move freely.",
            "red_moon" => "More creatures roam the province. Rares and elites are more common, and respawns are faster. The open land is tinged red.",
            _ => aura.Kind == "buff" ? "Buff." : "Debuff."
        } : aura.Note;
        // Only the four damage-over-time conditions get a per-second figure, and only with
        // positive power. A spell bleed of power 4 with no note reads 'Damage over time. 4 each
        // second. Spell.'
        if (aura.Power > 0 && Canon(aura.Name) is "green_poison" or "red_poison" or "bleed" or "burn")
            s += $" {aura.Power} each second.";
        // Sources other than potion, world and spell add no suffix.
        string who = aura.Source switch
        {
            "potion" => "Potion",
            "world" => "World",
            "spell" => "Spell",
            _ => "",
        };
        if (who.Length > 0)
            s += $" {who}.";
        return s;
    }

    /// <summary>
    /// Negative values clamp to 0 and division truncates: 59 gives '59s', 125 gives '2m' and 7300
    /// gives '2h'.
    /// </summary>
    public static string Short(int seconds)
    {
        if (seconds < 0) seconds = 0;
        return seconds switch { < 60 => $"{seconds}s", < 3600 => $"{seconds / 60}m", _ => $"{seconds / 3600}h" };
    }

    public static string Clock(int seconds)
    {
        if (seconds < 0) seconds = 0;
        // Under an hour this prints m:ss, otherwise h:mm:ss; 75 gives '1:15' and 3725 gives
        // '1:02:05'.
        int m = seconds / 60, s = seconds % 60;
        if (m < 60)
            return $"{m}:{s:00}";
        int h = m / 60;
        m %= 60;
        return $"{h}:{m:00}:{s:00}";
    }

    // ------------------------------------------------------- the authored icons

    // Cached so an icon is built only once per name.
    static readonly Dictionary<string, Texture2D> icons = new();

    /// The colour a condition is worn as.
    public static Color ColorOf(string name) => Canon(name) switch
    {
        "green_poison" => new Color(0.28f, 1.05f, 0.22f),
        "red_poison" => new Color(1.15f, 0.24f, 0.16f),
        "bleed" => new Color(0.62f, 0.03f, 0.05f),
        "slow" => new Color(0.62f, 0.86f, 1.35f),
        "frozen" => new Color(0.22f, 0.38f, 1.2f),
        "shock" => new Color(1.25f, 1.12f, 0.28f),
        "burn" => new Color(1.35f, 0.38f, 0.06f),
        "armour" => new Color(0.72f, 0.78f, 0.88f),
        "shield" => new Color(0.45f, 0.55f, 1.25f),
        "experience" => new Color(0.95f, 0.78f, 0.28f),
        "overburdened" => new Color(0.72f, 0.55f, 0.28f),
        "red_moon" => new Color(0.86f, 0.18f, 0.16f),
        _ => new Color(0.85f, 0.78f, 0.62f)
    };

    /// Whether a condition is harmful: the body conditions and a few others.
    public static bool Harm(string name)
    {
        // Canonical names are compared, so 'poison' and 'tdstun' count as harmful. The result
        // chooses the red rather than the gold frame in drawn icons.
        name = Canon(name);
        return OnBody(name) || name is "overburdened" or "curse" or "stun" or "root";
    }

    public static Texture2D Icon(string name)
    {
        // Names are made canonical before caching, so aliases share one entry, and an empty or
        // null name falls back to the 'buff' key.
        name = Canon(name);
        if (name.Length == 0)
            name = "buff";
        // A cached texture that Godot has since freed is rebuilt instead of returned.
        if (icons.TryGetValue(name, out var cached) && GodotObject.IsInstanceValid(cached))
            return cached;
        // Artwork wins, so only names with no usable frame reach the drawn fallback.
        var art = BuffIcon(name);
        if (art != null)
        {
            icons[name] = art;
            return art;
        }

        // The fallback is a 32x32 cell whose outer two pixels on each side form the border. Plot
        // refuses to draw there, so glyphs stay within pixels 2 to 29.
        var img = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        bool harm = Harm(name);
        var border = harm ? new Color(0.62f, 0.18f, 0.14f) : new Color(0.72f, 0.56f, 0.24f);
        var ground = harm ? new Color(0.18f, 0.06f, 0.05f) : new Color(0.1f, 0.09f, 0.07f);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                bool on = x < 2 || y < 2 || x > 29 || y > 29;
                img.SetPixel(x, y, on ? border : ground);
            }
        // The glyph ink comes from ColorOf.
        DrawGlyph(img, name, ColorOf(name));
        var tex = ImageTexture.CreateFromImage(img);
        icons[name] = tex;
        return tex;
    }

    /// The condition's own artwork from BuffIcon.mir, cropped to its opaque
    /// part, or null when it has none.
    static Texture2D? BuffIcon(string name)
    {
        // Aliases share one frame, such as stun with shock or root with paralysis. Any name not
        // listed gets -1 and no artwork.
        int i = name switch
        {
            "green_poison" => 221,
            "red_poison" => 222,
            "bleed" => 231,
            "slow" => 225,
            "frozen" => 223,
            "shock" or "stun" => 224,
            "burn" => 229,
            "paralysis" or "root" => 233,
            "blind" or "blindness" => 226,
            "curse" => 45,
            "shield" => 30,
            "armour" => 14,
            "experience" => 260,
            "overburdened" => 235,
            "aggressive" or "rage" => 49,
            "defensive" or "protection" => 50,
            "soulshield" => 13,
            "darkbody" => 70,
            "immortal" => 80,
            "haste" => 60,
            "focus" => 96,
            "fury" => 76,
            "stealth" => 17,
            "meditation" => 199,
            _ => -1
        };
        if (i < 0)
            return null;
        // With no library or frame, or an opaque area under 2 pixels in either direction, there is
        // no artwork and Icon draws its own.
        var lib = MirLib.Open("BuffIcon.mir");
        var f = lib?.Frame(i);
        if (f?.Texture == null || f.OpaqueW < 2 || f.OpaqueH < 2)
            return null;
        var img = f.Texture.GetImage();
        // Without a readable image, the whole frame texture is returned uncropped.
        if (img == null)
            return f.Texture;
        // The clamps keep the crop inside the image. With a 64-pixel-wide image, OpaqueX 60 and
        // OpaqueW 10, x stays 60 and w is cut to 4.
        int x = Mathf.Clamp(f.OpaqueX, 0, img.GetWidth() - 1);
        int y = Mathf.Clamp(f.OpaqueY, 0, img.GetHeight() - 1);
        int w = Mathf.Clamp(f.OpaqueW, 1, img.GetWidth() - x);
        int h = Mathf.Clamp(f.OpaqueH, 1, img.GetHeight() - y);
        return ImageTexture.CreateFromImage(img.GetRegion(new Rect2I(x, y, w, h)));
    }

    /// A small glyph per condition, drawn inside the icon's bordered cell. The
    /// border already says harmful (red) against neutral (gold).
    static void DrawGlyph(Image img, string name, Color ink)
    {
        // Names with BuffIcon artwork reach here only when that frame can't be loaded; red_moon
        // has no frame and is always drawn.
        switch (name)
        {
            case "red_moon":
                // a crescent moon: a disc with a smaller disc bitten out of it
                Disc(img, 15, 16, 8, ink);
                // The bite is painted in the neutral ground colour, which blends in because
                // red_moon is not harmful.
                Disc(img, 19, 13, 7, new Color(0.1f, 0.09f, 0.07f));
                break;
            case "green_poison":
                Disc(img, 11, 18, 3, ink);
                Disc(img, 18, 13, 4, ink);
                Disc(img, 23, 20, 2, new Color(0.7f, 1f, 0.55f));
                break;
            case "red_poison":
                Disc(img, 11, 12, 3, ink);
                Disc(img, 17, 19, 3, ink);
                Disc(img, 23, 14, 2, new Color(1f, 0.45f, 0.3f));
                break;
            case "bleed":
                // a diagonal gash ending in a drop
                for (int d = 0; d < 16; d++)
                {
                    // Two adjacent plots per step give a two-pixel diagonal from (8,8) to (24,23).
                    Plot(img, 8 + d, 8 + d, ink);
                    Plot(img, 9 + d, 8 + d, ink);
                }
                Disc(img, 22, 22, 2, ink);
                break;
            case "slow":
                // a star of four crossing lines
                for (int k = -7; k <= 7; k++)
                {
                    // k runs from -7 to 7, so each of the four lines is 15 pixels long through the
                    // centre (16,16).
                    Plot(img, 16, 16 + k, ink);
                    Plot(img, 16 + k, 16, ink);
                    Plot(img, 16 + k, 16 + k, ink);
                    Plot(img, 16 + k, 16 - k, ink);
                }
                break;
            case "frozen":
                // a diamond outline with a bright centre
                for (int k = 0; k <= 8; k++)
                {
                    // The four edges meet at (16,8), (8,16), (24,16) and (16,24).
                    Plot(img, 16 - k, 8 + k, ink);
                    Plot(img, 16 + k, 8 + k, ink);
                    Plot(img, 16 - k, 24 - k, ink);
                    Plot(img, 16 + k, 24 - k, ink);
                }
                Plot(img, 16, 16, new Color(0.85f, 0.95f, 1f));
                break;
            case "shock":
                // a jagged bolt
                Stroke(img, ink, (18, 6), (13, 15), (18, 15), (12, 26));
                break;
            case "burn":
                // a flame: an orange base with a yellow tip
                Disc(img, 16, 19, 6, new Color(0.85f, 0.22f, 0.05f));
                Disc(img, 16, 15, 4, new Color(1f, 0.55f, 0.1f));
                Disc(img, 16, 12, 2, new Color(1f, 0.9f, 0.45f));
                break;
            case "shield":
                // a round shield: outlined disc with a hollow core
                Disc(img, 16, 16, 7, ink);
                // The core is painted in the neutral ground colour, which matches the shield cell
                // because shield is not harmful.
                Disc(img, 16, 16, 4, new Color(0.1f, 0.09f, 0.07f));
                break;
            case "experience":
                // a cross with a bright centre
                for (int r = -6; r <= 6; r++)
                {
                    Plot(img, 16, 16 + r, ink);
                    Plot(img, 16 + r, 16, ink);
                }
                Disc(img, 16, 16, 2, new Color(1f, 0.95f, 0.7f));
                break;
            case "armour":
                // a shield outline: tapered down to a point
                for (int y = 8; y <= 24; y++)
                {
                    // The half-width grows from 4 at row 8 to 8 at row 16, then narrows back to 4
                    // at row 24. Edge pixels take full ink and inner ones ink at alpha 0.45,
                    // written over the ground because SetPixel replaces rather than blends.
                    int span = y < 16 ? 4 + (y - 8) / 2 : 8 - (y - 16) / 2;
                    for (int x = 16 - span; x <= 16 + span; x++)
                        Plot(img, x, y, (y == 8 || x == 16 - span || x == 16 + span || y == 24) ? ink : new Color(ink.R, ink.G, ink.B, 0.45f));
                }
                break;
            default:
                // Any other name gets a plain disc of radius 5.
                Disc(img, 16, 16, 5, ink);
                break;
        }
    }

    static void Stroke(Image img, Color color, params (int x, int y)[] points)
    {
        for (int i = 1; i < points.Length; i++)
        {
            // Each segment takes as many steps as its longer axis, so consecutive plots move at
            // most one pixel per axis, and coincident points still plot once. Every point is
            // doubled to the right for a two-pixel line, and integer division truncates toward
            // zero; (18,6) to (13,15) takes 9 steps.
            int steps = Math.Max(Math.Abs(points[i].x - points[i - 1].x), Math.Abs(points[i].y - points[i - 1].y));
            if (steps < 1) steps = 1;
            for (int s = 0; s <= steps; s++)
            {
                int x = points[i - 1].x + (points[i].x - points[i - 1].x) * s / steps;
                int y = points[i - 1].y + (points[i].y - points[i - 1].y) * s / steps;
                Plot(img, x, y, color);
                Plot(img, x + 1, y, color);
            }
        }
    }

    static void Disc(Image img, int cx, int cy, int radius, Color color)
    {
        // Fills every pixel whose squared distance from the centre is at most radius squared;
        // pixels off the cell are dropped by Plot.
        int r2 = radius * radius;
        for (int y = cy - radius; y <= cy + radius; y++)
            for (int x = cx - radius; x <= cx + radius; x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r2)
                    Plot(img, x, y, color);
    }

    static void Plot(Image img, int x, int y, Color color)
    {
        // The same test keeps coordinates inside the 32x32 image, so shapes may run past its edge
        // without harm.
        if (x < 2 || y < 2 || x > 29 || y > 29)
            return; // keep the cell's own border clean
        img.SetPixel(x, y, color);
    }

    /// <summary>
    /// Reads only the part before the first '#', splits it on commas, then trims each name and
    /// makes it canonical. Body conditions are kept once each in first-seen order, so ' poison ,
    /// burn, green_poison' gives green_poison, burn.
    /// </summary>
    static List<string> FaceNames(string face)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(face))
            return list;
        int h = face.IndexOf('#');
        if (h >= 0)
            face = face.Substring(0, h);
        foreach (var raw in face.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string n = Canon(raw.Trim());
            if (!OnBody(n) || list.Contains(n))
                continue;
            list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// Uppercases the first letter, turns underscores into spaces and puts a space before an inner
    /// capital. 'darkBody' gives 'Dark Body', while 'ice_wall' gives 'Ice wall' because letters
    /// after an underscore keep their case.
    /// </summary>
    static string Pretty(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "";
        var chars = new System.Collections.Generic.List<char> { char.ToUpper(name[0]) };
        for (int i = 1; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_')
            {
                chars.Add(' ');
                continue;
            }
            if (char.IsUpper(c) && chars.Count > 0 && chars[chars.Count - 1] != ' ')
                chars.Add(' ');
            chars.Add(c);
        }
        return new string(chars.ToArray());
    }
}

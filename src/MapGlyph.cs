/*
 * Stateless drawing helpers that paint map symbols into whatever CanvasItem is passed in, so each
 * draw call must run inside that item's draw pass, as MapBeacon does from its _Draw. QuestKind
 * looks up a kind string that DrawBang turns into a badge. MarkColor and DrawMark give pins the
 * same palette and icon on every surface. Frame works out the centred area for a cell grid. The
 * private shape helpers (Star, Diamond, Skull, PaintSkull) are composed by the public glyph
 * methods.
 */
using System.Collections.Generic;
using Godot;

namespace MirNext;

/// <summary>
/// Map glyph geometry — shared by the minimap, the world map, and the map
/// beacon rays on the ground.
/// </summary>
static class MapGlyph
{
    /// <summary>
    /// quest kind of the NPC at this spot: "ready" (completable,
    /// shown as ?), "available", "daily"; empty when there is none.
    /// </summary>
    public static string QuestKind(Dictionary<string, string> quests, string map, string name, int x, int y)
    {
        // A null dictionary or an empty map or name yields "", which DrawBang treats as nothing to
        // draw.
        if (quests == null || string.IsNullOrEmpty(map) || string.IsNullOrEmpty(name)) return "";
        // The key is the four parts joined by bars, e.g. map "town", name "Guard" at 12,40 gives
        // "town|Guard|12|40", so the coordinates must match exactly.
        return quests.TryGetValue($"{map}|{name}|{x}|{y}", out string kind) ? kind : "";
    }

    /// <summary>quest marker over an entity</summary>
    public static void DrawBang(CanvasItem item, Vector2 at, string kind)
    {
        // An empty kind draws nothing, so QuestKind's result can be passed straight in.
        if (string.IsNullOrEmpty(kind)) return;
        // Only "ready" shows "?"; every other non-empty kind, including unrecognised ones, shows
        // "!".
        string bang = kind == "ready" ? "?" : "!";
        // "daily" is blue; any other kind is yellow.
        Color col = kind == "daily" ? new Color(0.45f, 0.82f, 1f) : new Color(1f, 0.86f, 0.12f);
        Font font = UiSkin.RegularFont();
        // Without a font the whole badge is skipped, circles included, because nothing has been
        // drawn yet.
        if (font == null) return;
        // The badge sits 8 pixels above the anchor point.
        Vector2 badge = at + new Vector2(0, -8);
        // Three layers, back to front: a black disc of radius 13, a dark fill of 11, then a
        // coloured ring at 10.2 whose 2.2 width keeps it inside the black edge.
        item.DrawCircle(badge, 13, new Color(0, 0, 0, 0.95f));
        item.DrawCircle(badge, 11, new Color(0.08f, 0.06f, 0.03f));
        item.DrawArc(badge, 10.2f, 0, Mathf.Tau, 20, col, 2.2f, true);
        // Half this width is subtracted below to centre the glyph horizontally at font size 18.
        float w = font.GetStringSize(bang, HorizontalAlignment.Left, -1, 18).X;
        float asc = font.GetAscent(18);
        // DrawString places text by its baseline, so the position is moved down by about a third
        // of the ascent to bring the glyph near the badge's centre.
        Vector2 pos = badge + new Vector2(-w * 0.5f, asc * 0.32f);
        Color outline = new(0, 0, 0, 1);
        // Four copies offset by one pixel form a black outline; the coloured glyph is drawn last
        // so it lands on top.
        item.DrawString(font, pos + new Vector2(-1, 0), bang, HorizontalAlignment.Left, -1, 18, outline);
        item.DrawString(font, pos + new Vector2(1, 0), bang, HorizontalAlignment.Left, -1, 18, outline);
        item.DrawString(font, pos + new Vector2(0, -1), bang, HorizontalAlignment.Left, -1, 18, outline);
        item.DrawString(font, pos + new Vector2(0, 1), bang, HorizontalAlignment.Left, -1, 18, outline);
        item.DrawString(font, pos, bang, HorizontalAlignment.Left, -1, 18, col);
    }

    /// <summary>location glyph drawn on the minimap; scaled up on the world map</summary>
    public static void DrawSite(CanvasItem item, Vector2 at, string kind, float scale)
    {
        // Base radius 3.4 times scale, e.g. 3.4 on the minimap at scale 1 and 6.8 at scale 2.
        float r = 3.4f * scale;
        // "npc" and any unlisted kind fall through to the default disc.
        switch (kind)
        {
            case "province":
                item.DrawCircle(at, r + 1.6f, new Color(0.25f, 0.16f, 0.02f));
                Diamond(item, at, r + 1.2f, new Color(0.95f, 0.78f, 0.28f));
                break;
            case "cave":
                item.DrawCircle(at, r + 1.8f, new Color(0.12f, 0.07f, 0.03f));
                item.DrawCircle(at, r, new Color(0.55f, 0.32f, 0.16f));
                break;
            case "door":
                // The door rectangle is 2r wide and 2.3r tall, offset by half of each so it is
                // centred on the point.
                item.DrawRect(new Rect2(at.X - r, at.Y - r * 1.15f, r * 2, r * 2.3f), new Color(0.72f, 0.78f, 0.88f));
                break;
            case "shop":
                item.DrawCircle(at, r + 1.2f, new Color(0.02f, 0.12f, 0.04f));
                item.DrawCircle(at, r, new Color(0.25f, 0.78f, 0.38f));
                break;
            case "storage":
                item.DrawCircle(at, r + 1.2f, new Color(0.04f, 0.08f, 0.16f));
                item.DrawCircle(at, r, new Color(0.35f, 0.55f, 0.95f));
                break;
            case "repair":
                item.DrawCircle(at, r + 1.2f, new Color(0.16f, 0.08f, 0.02f));
                item.DrawCircle(at, r, new Color(0.95f, 0.55f, 0.18f));
                break;
            case "travel":
                // Travel is a bare diamond with no dark backing.
                Diamond(item, at, r + 0.6f, new Color(0.35f, 0.85f, 0.9f));
                break;
            case "craft":
                item.DrawCircle(at, r + 1.2f, new Color(0.10f, 0.04f, 0.14f));
                item.DrawCircle(at, r, new Color(0.72f, 0.42f, 0.92f));
                break;
            case "sign":
                // A sign is a white plus sign made of two crossing lines.
                item.DrawLine(at + new Vector2(-r, 0), at + new Vector2(r, 0), Colors.White, 1.6f);
                item.DrawLine(at + new Vector2(0, -r), at + new Vector2(0, r), Colors.White, 1.6f);
                break;
            default: // npc
                item.DrawCircle(at, r + 1, new Color(0.12f, 0.10f, 0.08f));
                item.DrawCircle(at, r * 0.75f, new Color(0.92f, 0.88f, 0.75f));
                break;
        }
    }

    /// entity glyph by AppearanceOf rank — monster red / sub-boss skull /
    /// boss large skull / player amber / animal orange / party green / npc dark green
    public static void Draw(CanvasItem item, Vector2 at, int rank, float scale)
    {
        // Base radius 3.2 times scale.
        float r = 3.2f * scale;
        // Rank 1 and any rank not listed draw as the red monster dot.
        switch (rank)
        {
            case 2: // sub-boss — skull
                Skull(item, at, r + 0.4f);
                break;
            case 3: // boss — large skull
                // At scale 1 the boss skull has radius 8.0, against 3.6 for a sub-boss.
                Skull(item, at, r + 4.8f);
                break;
            case 4: // player — amber
                item.DrawCircle(at, r + 1.2f, new Color(0.16f, 0.07f, 0.02f));
                item.DrawCircle(at, r, new Color(0.62f, 0.28f, 0.06f));
                break;
            case 5: // animal — orange
                item.DrawCircle(at, r + 1.2f, new Color(0.20f, 0.08f, 0.02f));
                item.DrawCircle(at, r, new Color(0.95f, 0.52f, 0.12f));
                break;
            case 6: // party — green
                item.DrawCircle(at, r + 1.2f, new Color(0.04f, 0.14f, 0.05f));
                item.DrawCircle(at, r, new Color(0.22f, 0.82f, 0.28f));
                break;
            case 7: // NPC — dark green, kept distinct from party
                item.DrawCircle(at, r + 1.2f, new Color(0.02f, 0.10f, 0.04f));
                item.DrawCircle(at, r, new Color(0.10f, 0.40f, 0.18f));
                break;
            default: // monster — red
                item.DrawCircle(at, r + 1.2f, new Color(0.12f, 0.03f, 0.03f));
                item.DrawCircle(at, r, new Color(0.92f, 0.22f, 0.16f));
                break;
        }
    }

    /// <summary>
    /// Indexes 1 to 5 have their own colours; 0 and any other value give red. MapBeacon uses this
    /// for both its light and its column.
    /// </summary>
    public static Color MarkColor(int color) => color switch
    {
        1 => new Color(0.95f, 0.78f, 0.28f),  // gold
        2 => new Color(0.35f, 0.82f, 0.4f),   // green
        3 => new Color(0.3f, 0.62f, 0.95f),   // blue
        4 => new Color(0.72f, 0.42f, 0.92f),  // purple
        5 => new Color(0.95f, 0.95f, 0.92f),  // white
        _ => new Color(0.92f, 0.28f, 0.18f),  // red
    };

    /// Largest grid of square cells that fits the viewport. drawW/drawH is the
    /// cells×scale area, ox/oy centre it. Returns false when the viewport is
    /// too small to draw into.
    public static bool Frame(Vector2 size, int cellsX, int cellsY,
        out float ox, out float oy, out float drawW, out float drawH)
    {
        // The outputs are zeroed first so callers get defined values even when it returns false.
        ox = oy = drawW = drawH = 0;
        // Returns false for a viewport under 2 pixels on either axis or for a grid with no cells.
        if (size.X < 2 || size.Y < 2 || cellsX < 1 || cellsY < 1) return false;
        // One scale for both axes, taken from the tighter one: 800×600 with 100×50 cells gives
        // min(8, 12) = 8, so 800×400 is drawn with ox 0 and oy 100.
        float scale = Mathf.Min(size.X / cellsX, size.Y / cellsY);
        drawW = cellsX * scale;
        drawH = cellsY * scale;
        ox = (size.X - drawW) * 0.5f;
        oy = (size.Y - drawH) * 0.5f;
        return true;
    }

    public static void DrawMark(CanvasItem item, Vector2 at, int icon, int color, float scale, string label, Font font)
    {
        Color c = MarkColor(color);
        // MapBeacon passes 1.45, giving r ≈ 6.09.
        float r = 4.2f * scale;
        // A translucent halo (alpha 0.28) is drawn first so the icon sits over it.
        item.DrawCircle(at, r + 2.2f, new Color(c.R, c.G, c.B, 0.28f));
        // Icons: 1 star, 2 diamond, 3 plus, 4 ring, 5 right-pointing triangle; 0 and any other
        // value give a filled disc.
        switch (icon)
        {
            case 1: Star(item, at, r, c); break;
            case 2: Diamond(item, at, r, c); break;
            case 3:
                item.DrawLine(at + new Vector2(-r, 0), at + new Vector2(r, 0), c, 2f);
                item.DrawLine(at + new Vector2(0, -r), at + new Vector2(0, r), c, 2f);
                break;
            case 4: item.DrawArc(at, r, 0, Mathf.Tau, 16, c, 2f); break;
            case 5:
                // The tip is at +r on the right and the flat base is at −0.2r.
                item.DrawPolygon(new[] { at + new Vector2(-r * 0.2f, -r), at + new Vector2(r, 0), at + new Vector2(-r * 0.2f, r) },
                    new[] { c, c, c });
                break;
            default: item.DrawCircle(at, r, c); break;
        }
        // The label goes 3 pixels past the icon's radius and 4 up, in white at size 12; a null
        // font or an empty label skips it.
        if (font != null && !string.IsNullOrEmpty(label))
            item.DrawString(font, at + new Vector2(r + 3, -4), label, HorizontalAlignment.Left, -1, 12, Colors.White);
    }

    static void Star(CanvasItem item, Vector2 at, float r, Color color)
    {
        var pts = new Vector2[10];
        var cols = new Color[10];
        // Ten points 36° apart alternate between the outer radius and 0.45r. Starting at −90° puts
        // the first tip straight up, since y grows downward.
        for (int i = 0; i < 10; i++)
        {
            float a = Mathf.DegToRad(i * 36f - 90f);
            float rr = i % 2 == 0 ? r : r * 0.45f;
            pts[i] = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
            cols[i] = color;
        }
        item.DrawPolygon(pts, cols);
    }

    static void Skull(CanvasItem item, Vector2 at, float r)
    {
        // black outline, red skull proper with dark eyes.
        PaintSkull(item, at, r + 1.7f, new Color(0.02f, 0.01f, 0.01f), false);
        PaintSkull(item, at, r, new Color(0.82f, 0.07f, 0.06f), true);
    }

    static void PaintSkull(CanvasItem item, Vector2 at, float r, Color ink, bool eyes)
    {
        // The cranium is a circle raised by 0.12r with radius 0.82r; the jaw trapezoid below
        // narrows from 0.96r to 0.6r across.
        item.DrawCircle(at + new Vector2(0, -r * 0.12f), r * 0.82f, ink);
        // jaw
        item.DrawPolygon(new[]
        {
            at + new Vector2(-r * 0.48f, r * 0.22f),
            at + new Vector2(r * 0.48f, r * 0.22f),
            at + new Vector2(r * 0.30f, r * 0.98f),
            at + new Vector2(-r * 0.30f, r * 0.98f),
        }, new[] { ink, ink, ink, ink });
        // The outline pass stops here, before the eyes.
        if (!eyes) return;
        var eye = new Color(0.05f, 0.01f, 0.01f);
        // Eye radius has a floor of 1.15, so small skulls keep visible eyes: a sub-boss at r = 3.6
        // would get 0.72 but draws 1.15.
        float er = Mathf.Max(1.15f, r * 0.20f);
        item.DrawCircle(at + new Vector2(-r * 0.28f, -r * 0.18f), er, eye);
        item.DrawCircle(at + new Vector2(r * 0.28f, -r * 0.18f), er, eye);
    }

    static void Diamond(CanvasItem item, Vector2 at, float r, Color color)
    {
        // The four corners lie at distance r straight up, right, down and left of the centre.
        item.DrawPolygon(new[] { at + new Vector2(0, -r), at + new Vector2(r, 0), at + new Vector2(0, r), at + new Vector2(-r, 0) },
            new[] { color, color, color, color });
    }
}

/*
 * Draws a grid map scaled to fit the control, with zoom from 1 to 14 and a pan point in cells that
 * sits at the control's centre. View turns MapW, MapH, Zoom and Pan into an origin and drawn size,
 * and drawing, zooming, dragging and entrance hit tests all use it, so they share one
 * cell-to-pixel mapping. Mouse input updates hover, Zoom and Pan, and reports clicks through
 * Pressed. When zoomed in pan mode, a left press counts as a click only if it did not become a
 * drag. Gather folds link and NPC sites once and caches them until Sites is replaced; _Draw and
 * HitEntrance both pick the nearest dot within 18 pixels from that cache.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace MirNext;

// Zoomable map control: grid blips, pins, entrance links and NPC dots,
// with a hover label for the nearest link or NPC.
public partial class MapMarks : Control
{
    public List<MapPin> Pins { get; set; } = new();
    public List<MapBlip> Blips { get; set; }
    /// <summary>
    /// Gather caches its folded dots against this exact list instance, so assigning a new list
    /// refreshes them; edits made in place to the same list are not seen.
    /// </summary>
    public IReadOnlyList<ChartMark> Sites { get; set; }
    public Dictionary<string, string> Quests;
    /// <summary>
    /// Receives the position in control coordinates, with true for a right press and false for a
    /// left click.
    /// </summary>
    public Action<Vector2, bool> Pressed;
    public string MapId = "";
    public Texture2D Chart { get; set; }
    public int MapW { get; set; } = 1;
    public int MapH { get; set; } = 1;
    /// <summary>
    /// A fraction of the map rather than a cell, since _Draw multiplies it by the drawn width and
    /// height; (0.5, 0.5) is the centre.
    /// </summary>
    public Vector2 Player { get; set; }
    public bool ShowPlayer { get; set; } = true;
    public MapFilter Shown { get; set; } = new MapFilter();

    // Zoom and pan state.
    public float Zoom = 1f;
    /// <summary>
    /// The map point, in cells, placed at the control's centre; while HasPan is false, View resets
    /// it to the map centre on every call.
    /// </summary>
    public Vector2 Pan;
    public bool HasPan;
    /// <summary>
    /// With PanMode off, a left press is reported at once even when zoomed, and dragging never
    /// pans.
    /// </summary>
    public bool PanMode = true;
    /// <summary>
    /// Track one left press made while zoomed; pressAt is where it began, for the 5 pixel drag
    /// threshold.
    /// </summary>
    bool pressing, dragged;
    Vector2 pressAt;
    Vector2 hover;
    bool hoverOn;
    /// <summary>
    /// The Sites reference the gathered list was built from, compared by reference to decide
    /// whether Gather must rebuild.
    /// </summary>
    IReadOnlyList<ChartMark> gatheredFrom;
    List<LinkDot> gathered;

    // On-screen rect for the current zoom and pan (same math the drawing uses).
    public bool View(out float ox, out float oy, out float drawW, out float drawH)
    {
        // Outputs are zeroed first so callers get defined values when the control is too small.
        drawW = drawH = ox = oy = 0f;
        int cellsW = Math.Max(1, MapW), cellsH = Math.Max(1, MapH);
        if (Size.X < 2f || Size.Y < 2f) return false;
        // Example: a 400x200 control on a 100x50 map gives 4 pixels per cell; at Zoom 2 that is 8,
        // a drawn size of 800x400, and with Pan at (50,25) an origin of (-200,-100).
        float f = Mathf.Min(Size.X / cellsW, Size.Y / cellsH);
        // Zoom below 1 is treated as 1, so the map never draws smaller than the fit size.
        float z = Zoom < 1f ? 1f : Zoom;
        float pxCell = f * z;
        drawW = cellsW * pxCell; drawH = cellsH * pxCell;
        if (!HasPan) Pan = new Vector2(cellsW * 0.5f, cellsH * 0.5f);
        ox = Size.X * 0.5f - Pan.X * pxCell;
        oy = Size.Y * 0.5f - Pan.Y * pxCell;
        return true;
    }

    public override void _Notification(int what)
    {
        // MouseExited: clear the hover tooltip when the cursor leaves the map.
        if (what == NotificationMouseExit) { hoverOn = false; pressing = false; QueueRedraw(); }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion mm)
        {
            hover = mm.Position; hoverOn = true;
            // Left button held while zoomed: pan the map with the cursor.
            if (pressing && PanMode && Zoom > 1.01f)
            {
                // The cursor must move more than 5 pixels from the press point before it counts as
                // a drag, so small jitter still ends as a click on release.
                if (!dragged && mm.Position.DistanceTo(pressAt) > 5f) dragged = true;
                if (dragged && View(out _, out _, out float w, out _))
                {
                    // w divided by MapW is pixels per cell, so this turns the cursor's pixel
                    // motion into cells; subtracting makes the map follow the cursor.
                    Pan -= mm.Relative / (w / Math.Max(1, MapW));
                    ClampPan();
                }
            }
            QueueRedraw(); AcceptEvent();
            return;
        }
        if (@event is not InputEventMouseButton b) return;
        if (b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {
            // Only the pressed half of a wheel notch zooms, by 1.18 either way; the released half
            // is still accepted so it goes no further.
            if (b.Pressed) ZoomAt(b.Position, b.ButtonIndex == MouseButton.WheelUp ? 1.18f : 1f / 1.18f);
            AcceptEvent(); return;
        }
        if (b.ButtonIndex == MouseButton.Right && b.Pressed)
        {
            Pressed?.Invoke(b.Position, true);
            AcceptEvent(); return;
        }
        if (b.ButtonIndex != MouseButton.Left) return;
        if (b.Pressed)
        {
            // At fit zoom or with PanMode off, a left press is a click at once; otherwise it is
            // held until release to tell a click from a drag.
            if (!PanMode || Zoom <= 1.01f) { Pressed?.Invoke(b.Position, false); AcceptEvent(); }
            else { pressing = true; dragged = false; pressAt = b.Position; AcceptEvent(); }
        }
        else
        {
            // A release with no tracked press, such as after leaving the control reset pressing,
            // is ignored.
            if (!pressing) return;
            pressing = false;
            if (!dragged) Pressed?.Invoke(b.Position, false);
            AcceptEvent();
        }
    }

    void ZoomAt(Vector2 mouse, float factor)
    {
        if (!View(out float ox, out float oy, out float drawW, out _)) return;
        int cellsW = Math.Max(1, MapW), cellsH = Math.Max(1, MapH);
        // Taken from the old view, so the cursor's cell is measured before Zoom changes.
        float f = drawW / cellsW; // pixels per cell at the current zoom
        // Cell under the cursor stays put while the map scales around it.
        float cellX = (mouse.X - ox) / f, cellY = (mouse.Y - oy) / f;
        Zoom = Mathf.Clamp(Zoom * factor, 1f, 14f);
        HasPan = true;
        // Back at fit zoom, the map is recentred instead of staying anchored to the cursor.
        if (Zoom <= 1.001f) { Zoom = 1f; Pan = new Vector2(cellsW * 0.5f, cellsH * 0.5f); QueueRedraw(); return; }
        float pxCell = Mathf.Min(Size.X / cellsW, Size.Y / cellsH) * Zoom;
        // Solves View's origin formula for Pan so the same cell lands under the mouse. Example: a
        // 400x200 control on a 100x50 map at Zoom 1 puts mouse x 300 on cell 75; at Zoom 1.18,
        // pxCell is 4.72 and Pan.X is 75 − 100/4.72 ≈ 53.8.
        Pan = new Vector2(cellX - (mouse.X - Size.X * 0.5f) / pxCell,
                          cellY - (mouse.Y - Size.Y * 0.5f) / pxCell);
        ClampPan(); QueueRedraw();
    }

    void ClampPan()
    {
        // Keeps the centred point on the map, so at most half the view on either axis falls past
        // an edge.
        Pan = new Vector2(Mathf.Clamp(Pan.X, 0f, Math.Max(1, MapW)),
                          Mathf.Clamp(Pan.Y, 0f, Math.Max(1, MapH)));
    }

    public override void _Draw()
    {
        int cellsW = Math.Max(1, MapW), cellsH = Math.Max(1, MapH);
        if (!View(out float ox, out float oy, out float drawW, out float drawH)) return;
        var filter = Shown ?? new MapFilter();
        if (Blips != null)
            foreach (var b in Blips)
            {
                if (!filter.Allows(b.Rank)) continue;
                // The +0.5 puts the glyph at the cell's centre; glyphs more than 8 pixels
                // off-screen are skipped.
                var at = new Vector2(ox + (b.X + 0.5f) / cellsW * drawW, oy + (b.Y + 0.5f) / cellsH * drawH);
                if (at.X < -8 || at.Y < -8 || at.X > Size.X + 8 || at.Y > Size.Y + 8) continue;
                MapGlyph.Draw(this, at, b.Rank, 1.15f);
            }
        if (ShowPlayer)
            DrawCircle(new Vector2(ox + Player.X * drawW, oy + Player.Y * drawH), 5f, new Color(0.95f, 0.86f, 0.35f));
        var font = UiSkin.RegularFont();
        float cell = drawW / cellsW;
        // Draws every visible link and NPC and in the same pass returns the one nearest the
        // cursor, or null when there is no hover.
        var dot = DrawLinks(ox, oy, drawW, drawH, cell, filter, hoverOn ? hover : (Vector2?)null);
        if (Pins != null && filter.Marks)
            foreach (var p in Pins)
            {
                var at = new Vector2(ox + (p.X + 0.5f) / cellsW * drawW, oy + (p.Y + 0.5f) / cellsH * drawH);
                if (at.X < -20 || at.Y < -20 || at.X > Size.X + 20 || at.Y > Size.Y + 20) continue;
                // Pin labels are drawn only at 4 or more pixels per cell; below that pins show
                // just their icon.
                string label = cell >= 4f ? p.Label : "";
                MapGlyph.DrawMark(this, at, p.Icon, p.Color, 1.3f, label, font);
            }
        if (dot != null)
        {
            // A dot's X and Y are sums over its folded sites, so dividing by Count gives their
            // mean cell.
            var v = new Vector2(ox + (dot.X / dot.Count + 0.5f) / cellsW * drawW,
                                oy + (dot.Y / dot.Count + 0.5f) / cellsH * drawH);
            string kind = dot.Kind ?? "";
            // NPC dots show their display name; links fall back to their kind.
            string name = dot.Spot ? NpcNames.Display(dot.Name)
                : string.IsNullOrEmpty(dot.Name) ? kind : dot.Name;
            if (string.IsNullOrEmpty(name)) name = kind;
            // For links, the kind is appended after two spaces unless the name already contains
            // it, ignoring case; "North" with kind "cave" becomes "North  cave".
            if (!dot.Spot && !string.IsNullOrEmpty(kind)
                && !name.Contains(kind, StringComparison.OrdinalIgnoreCase))
                name = name + "  " + kind;
            var textSize = font.GetStringSize(name, HorizontalAlignment.Left, -1, 15);
            // The tip sits 10 pixels right of the dot and above it, or below it if it would pass
            // the top. It is then clamped to the bottom, right and left edges in that order, so
            // the left edge wins on a very narrow control.
            var tipAt = v + new Vector2(10f, -textSize.Y - 6f);
            if (tipAt.Y < 4f) tipAt.Y = v.Y + 10f;
            if (tipAt.Y + textSize.Y > Size.Y - 4f) tipAt.Y = Mathf.Max(4f, Size.Y - 4f - textSize.Y);
            if (tipAt.X + textSize.X > Size.X - 6f) tipAt.X = Size.X - 6f - textSize.X;
            if (tipAt.X < 6f) tipAt.X = 6f;
            DrawStringOutline(font, tipAt, name, HorizontalAlignment.Left, -1, 15, 6, Colors.Black);
            DrawString(font, tipAt, name, HorizontalAlignment.Left, -1, 15, Colors.White);
        }
    }

    // Entrance links show only with the entrance toggle on; doors also need
    // at least 3.2 pixels per cell.
    static bool EntranceVisible(LinkDot dot, float cell, MapFilter filter)
    {
        // Only these three kinds count as entrances; any other link kind is never drawn by this
        // path or hit.
        if (dot.Kind is not ("province" or "cave" or "door")) return false;
        if (!filter.Entrances) return false;
        if (dot.Kind == "door" && cell < 3.2f) return false;
        return true;
    }

    // Left click near an entrance dot: which node does this warp lead to.
    public bool HitEntrance(Vector2 local, out string destination)
    {
        destination = "";
        if (!View(out float ox, out float oy, out float drawW, out float drawH)) return false;
        int cellsW = Math.Max(1, MapW), cellsH = Math.Max(1, MapH);
        float cell = drawW / cellsW;
        var filter = Shown ?? new MapFilter();
        LinkDot best = null;
        // Only dots within 18 screen pixels of the click count, the same radius the hover uses.
        float bestDistance = 18f;
        foreach (var dot in Gather())
        {
            if (!EntranceVisible(dot, cell, filter)) continue;
            if (string.IsNullOrEmpty(dot.To)) continue; // a point, not a warp
            float sx = dot.X / dot.Count, sy = dot.Y / dot.Count;
            var v = new Vector2(ox + (sx + 0.5f) / cellsW * drawW, oy + (sy + 0.5f) / cellsH * drawH);
            float distance = v.DistanceTo(local);
            if (distance < bestDistance) { best = dot; bestDistance = distance; }
        }
        if (best == null) return false;
        destination = best.To;
        return true;
    }

    LinkDot DrawLinks(float ox, float oy, float drawW, float drawH, float cell, MapFilter filter,
        Vector2? hoverAt)
    {
        int cellsW = Math.Max(1, MapW), cellsH = Math.Max(1, MapH);
        LinkDot best = null;
        float bestDistance = 18f;
        foreach (var dot in Gather())
        {
            // NPC dots follow the NPC toggle and hide below 3.2 pixels per cell.
            if (dot.Spot)
            {
                if (!filter.Npcs || cell < 3.2f) continue;
            }
            else if (!EntranceVisible(dot, cell, filter)) continue;
            float sx = dot.X / dot.Count, sy = dot.Y / dot.Count;
            var v = new Vector2(ox + (sx + 0.5f) / cellsW * drawW, oy + (sy + 0.5f) / cellsH * drawH);
            // A 20 pixel margin lets dots partly on screen still draw.
            if (v.X < -20 || v.Y < -20 || v.X > Size.X + 20 || v.Y > Size.Y + 20) continue;
            // Node art when available, otherwise the matching site glyph.
            if (!MapLinkArt.Draw(this, v, dot.Icon, dot.Kind == "cave" ? 28f : 22f))
            {
                bool major = dot.Kind is "province" or "cave";
                MapGlyph.DrawSite(this, v, dot.Kind, major ? 1.45f : 1.05f);
            }
            // Quest marker over NPC dots.
            if (dot.Spot)
                MapGlyph.DrawBang(this, v,
                    MapGlyph.QuestKind(Quests, MapId, dot.Name, (int)dot.X, (int)dot.Y));
            if (hoverAt == null) continue;
            float d = v.DistanceTo(hoverAt.Value);
            if (d < bestDistance) { best = dot; bestDistance = d; }
        }
        return best;
    }

    // Warps landing on the same point fold into one dot with a count.
    sealed class LinkDot
    {
        /// <summary>
        /// Sums of the member sites' coordinates; divide by Count for the position.
        /// </summary>
        public float X, Y;
        public int Count;
        public string Kind = "";
        public string Name = "";
        public string To = "";
        /// <summary>
        /// -1 means no node icon.
        /// </summary>
        public int Icon = -1;
        public bool Spot;
    }

    // Links of the same kind and destination within eight cells fold into
    // one dot; named points and NPCs each keep their own dot.
    List<LinkDot> Gather()
    {
        if (gathered != null && ReferenceEquals(gatheredFrom, Sites)) return gathered;
        var list = new List<LinkDot>();
        gatheredFrom = Sites;
        gathered = list;
        // A null Sites caches an empty list against null, so it stays empty until Sites is
        // assigned.
        if (Sites == null) return list;
        foreach (var s in Sites)
        {
            bool link = s.Kind is "province" or "cave" or "door";
            if (!link && !s.Spot) continue;
            // Caves and doors get their node icon; sailor NPCs get theirs.
            int icon = s.Kind switch { "cave" => MapLinkArt.Cave, "door" => MapLinkArt.Door, _ => -1 };
            if (s.Spot && s.Name != null && s.Name.StartsWith("Sailor", StringComparison.OrdinalIgnoreCase)) icon = MapLinkArt.Ship;
            if (link)
            {
                LinkDot hit = null;
                foreach (var d in list)
                {
                    // Folding needs the same kind and destination, with a null To treated as
                    // empty; NPC dots are never merge targets.
                    if (d.Spot || d.Kind != s.Kind || d.To != (s.To ?? "")) continue;
                    float dx = d.X / d.Count - s.X, dy = d.Y / d.Count - s.Y;
                    // Distance is measured from the dot's current mean in cells. For example,
                    // doors to the same place at (10,10) and (14,13) are 5 apart, so they fold
                    // into X=24, Y=23, Count=2, with a mean of (12, 11.5).
                    if (dx * dx + dy * dy > 8 * 8) continue;
                    hit = d; break;
                }
                // The first dot within range absorbs the site and keeps the name and icon of its
                // first site.
                if (hit != null) { hit.X += s.X; hit.Y += s.Y; hit.Count++; continue; }
            }
            list.Add(new LinkDot {
                X = s.X, Y = s.Y, Count = 1,
                Kind = s.Kind ?? "", Name = s.Name ?? "", To = s.To ?? "",
                Icon = icon, Spot = s.Spot });
        }
        return list;
    }
}
